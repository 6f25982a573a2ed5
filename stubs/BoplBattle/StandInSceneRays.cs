// Stand-in for what Bopl Battle's ability lists hold for the shrink, clone and blink rays,
// and for a player turned into its ray gun, for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>Adds the Shrink and Blink rays to the ability lists, once, and aims the Duplicator like the Grow ray.</summary>
    public static void RayAbilities()
    {
        var list = AbilityLists();
        if (list.IndexOf("Blink") >= 0) return;
        var grow = list.sprites[list.IndexOf("Grow")].associatedGameObject.GetComponent<ShootScaleChange>();
        foreach (var l in new[] { main, demo })
        {
            var clone = l.sprites[l.IndexOf("Duplicator")].associatedGameObject.GetComponent<ShootDuplicator>();
            clone.collisionMask = grow.collisionMask;
            clone.collisionMaskNoWater = grow.collisionMaskNoWater;
            l.sprites.Add(Entry("Shrink", Gun<ShootScaleChange>("Shrink", g =>
            {
                g.collisionMask = grow.collisionMask;
                g.collisionMaskNoWater = grow.collisionMaskNoWater;
                g.blackHoleGrowthInverse01 = -Fix.One;
            })));
            l.sprites.Add(Entry("Blink", Gun<ShootQuantum>("Blink", g => g.collisionMask = grow.collisionMask)));
        }
    }

    /// <summary>A player turned into its ray gun, as when a ray ability is used: the gun on a player-layer box.</summary>
    public static IGun RayUser(string ability, Vec2 at)
    {
        RayAbilities();
        var go = Object.Instantiate(main.sprites[main.IndexOf(ability)].associatedGameObject);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<FixTransform>().position = at;
        go.AddComponent<DPhysicsBox>().gravityScale = Fix.Zero;
        go.SetActive(true);
        return go.GetComponent<IGun>();
    }
}
