// Stand-in for what Bopl Battle's ability lists hold for the shrink, duplicator (with its boulder) and blink rays,
// and for a player turned into its ray gun, for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>Adds the Shrink, Duplicator and Blink rays to the ability lists, once.</summary>
    public static void RayAbilities()
    {
        var list = AbilityLists();
        if (list.IndexOf("Duplicator") >= 0) return;
        var grow = list.sprites[list.IndexOf("Grow")].associatedGameObject.GetComponent<ShootScaleChange>();
        // The boulder prefab sits under an inactive holder, so it is no body in the scene but its clones are.
        var boulder = new GameObject("Boulder");
        boulder.transform.SetParent(Prefab("Duplicator assets").transform, false);
        boulder.layer = LayerMask.NameToLayer("wall");
        boulder.AddComponent<FixTransform>();
        boulder.AddComponent<DPhysicsRoundedRect>();
        boulder.AddComponent<BoplBody>();
        boulder.AddComponent<StickyRoundedRectangle>();
        var rock = boulder.AddComponent<Boulder>();
        foreach (var l in new[] { main, demo })
        {
            l.sprites.Add(Entry("Shrink", Gun<ShootScaleChange>("Shrink", g =>
            {
                g.collisionMask = grow.collisionMask;
                g.collisionMaskNoWater = grow.collisionMaskNoWater;
                g.blackHoleGrowthInverse01 = -Fix.One;
            })));
            l.sprites.Add(Entry("Duplicator", Gun<ShootDuplicator>("Duplicator", g =>
            {
                g.collisionMask = grow.collisionMask;
                g.collisionMaskNoWater = grow.collisionMaskNoWater;
                g.boulderPrefab = rock;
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
