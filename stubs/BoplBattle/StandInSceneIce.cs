// Stand-in for what Bopl Battle's scenes and asset lists hold for ice surfaces (the Duplicator's Boulder prefab,
// water, a Macho user, a drill), for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>The game's Boulder prefab, held by the Duplicator ray in the ability list.</summary>
    public static Boulder BoulderPrefab()
        => AbilityLists().sprites.Find(s => s.name == "Duplicator").associatedGameObject.GetComponent<ShootDuplicator>().boulderPrefab;

    /// <summary>The player's Macho ability, with its boulder palette (grass, snow, ice).</summary>
    public static MachoThrow2 Macho(GameObject player)
    {
        BoulderPrefab();
        var macho = player.AddComponent<MachoThrow2>();
        macho.boulders = ScriptableObject.CreateInstance<NamedSpriteList>();
        foreach (var n in new[] { "grass", "snow", "ice" }) macho.boulders.sprites.Add(Entry(n, null));
        return macho;
    }

    /// <summary>A player's drill (layer Player) at a place, heading along a direction.</summary>
    public static Drill Drill(int playerId, Vec2 position, Vec2 heading)
    {
        var go = new GameObject("Drill");
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<FixTransform>().position = position;
        var c = go.AddComponent<DPhysicsCircle>();
        c.radius = (Fix)0.3;
        c.gravityScale = Fix.Zero;
        go.AddComponent<PlayerBody>().selfImposedVelocity = heading;
        go.AddComponent<PlayerCollision>().playerId = playerId;
        return go.AddComponent<Drill>();
    }
}
