// Stand-in for what Bopl Battle's scenes and asset lists hold for ice surfaces (the Duplicator's Boulder prefab,
// water, a Macho user, a drill), for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>The Duplicator ray in the ability list, holding the game's Boulder prefab (made once).</summary>
    public static Boulder BoulderPrefab()
    {
        var list = AbilityLists();
        foreach (var s in list.sprites)
        {
            var d = s.associatedGameObject != null ? s.associatedGameObject.GetComponent<ShootDuplicator>() : null;
            if (d != null && d.boulderPrefab != null) return d.boulderPrefab;
        }
        var go = Prefab("Boulder");
        go.layer = LayerMask.NameToLayer("wall");
        go.AddComponent<FixTransform>();
        go.AddComponent<DPhysicsRoundedRect>().gravityScale = Fix.One;
        go.AddComponent<StickyRoundedRectangle>();
        go.AddComponent<BoplBody>();
        go.AddComponent<SpriteRenderer>().sprite = Entry("rock", null).sprite;
        var boulder = go.AddComponent<Boulder>();
        list.sprites.Add(Entry("Duplicator", Gun<ShootDuplicator>("Duplicator", g => g.boulderPrefab = boulder)));
        return boulder;
    }

    /// <summary>The sea: a wide body on the Water layer whose top is the water line.</summary>
    public static GameObject Water()
    {
        var go = new GameObject("Water");
        go.layer = LayerMask.NameToLayer("Water");
        go.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, SceneBounds.WaterHeight - (Fix)5);
        var box = go.AddComponent<DPhysicsBox>();
        box.extents = new Vec2((Fix)200, (Fix)5);
        box.inverseMass = Fix.Zero;
        return go;
    }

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
