// Stand-in for what Bopl Battle's scenes and asset lists hold: the clone ray's boulder prefab and the water.
// Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>The clone ray with its boulder prefab (an asset: it lives out of the scene, under an inactive holder).</summary>
    static GameObject Duplicator()
    {
        var go = Prefab("Boulder");
        go.layer = LayerMask.NameToLayer("wall");
        go.AddComponent<FixTransform>();
        go.AddComponent<DPhysicsRoundedRect>().gravityScale = Fix.One;
        go.AddComponent<BoplBody>();
        go.AddComponent<StickyRoundedRectangle>();
        go.AddComponent<SpriteRenderer>().sprite = Entry("rock", null).sprite;
        var boulder = go.AddComponent<Boulder>();
        return Gun<ShootDuplicator>("Duplicator", g => g.boulderPrefab = boulder);
    }

    /// <summary>The level's water: a still body on the Water layer whose top is the water line.</summary>
    public static GameObject Water()
    {
        var go = new GameObject("Water") { layer = LayerMask.NameToLayer("Water") };
        go.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, Constants.WATER_HEIGHT - (Fix)20);
        var box = go.AddComponent<DPhysicsBox>();
        box.extents = new Vec2((Fix)200, (Fix)20);
        box.inverseMass = Fix.Zero;
        box.gravityScale = Fix.Zero;
        return go;
    }
}
