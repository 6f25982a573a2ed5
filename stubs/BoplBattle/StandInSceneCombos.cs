// Stand-in for what Bopl Battle's scenes hold: spikes, tesla coils, smoke and smoke bombs, ropes, loose bodies and
// teleport indicators, for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    // A still simulated thing: FixTransform and a collider that ignores gravity.
    static GameObject Thing<T>(GameObject go, string layer, Vec2 at, Fix rotation, Vec2 size) where T : DPhysicsCollider
    {
        go.layer = LayerMask.NameToLayer(layer);
        var ft = go.AddComponent<FixTransform>();
        ft.position = at;
        ft.rotation = rotation;
        var col = go.AddComponent<T>();
        col.gravityScale = Fix.Zero;
        if (col is DPhysicsCircle c) c.radius = size.x;
        if (col is DPhysicsBox b) b.extents = size;
        return go;
    }

    /// <summary>A lethal spike (box hitbox, rotation 0 points its tip down) stuck to `ground`; an asset when `prefab`.</summary>
    public static SpikeAttack Spike(StickyRoundedRectangle ground, Vec2 at, Fix rotation, Vec2 half, bool prefab = false)
    {
        var go = Thing<DPhysicsBox>(prefab ? Prefab("Spike") : new GameObject("Spike"), "Explosion", at, rotation, half);
        go.AddComponent<Hitbox>();
        var spike = go.AddComponent<SpikeAttack>();
        spike.AttachTo(ground, Fix.Zero);
        return spike;
    }

    /// <summary>A tesla coil: two nodes and the lethal bolt between them.</summary>
    public static (SimpleSparkNode parent, StretchableLightning bolt) Tesla(Vec2 a, Vec2 b)
    {
        var nodes = new SimpleSparkNode[2];
        for (int i = 0; i < 2; i++)
            nodes[i] = Thing<DPhysicsCircle>(new GameObject("SparkNode"), "RigidBodyAffector", i == 0 ? a : b, Fix.Zero, new Vec2((Fix)0.3, Fix.Zero))
                .AddComponent<SimpleSparkNode>();
        var line = Thing<DPhysicsBox>(new GameObject("Lightning"), "Explosion", (a + b) * (Fix)0.5,
            Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(b - a)), new Vec2(Vec2.Distance(a, b) * (Fix)0.5, (Fix)0.15));
        line.AddComponent<Hitbox>();
        nodes[0].Connect(nodes[1], line.GetComponent<DPhysicsBox>());
        return (nodes[0], line.AddComponent<StretchableLightning>());
    }

    /// <summary>A smoke cloud of that radius; an asset when `prefab`.</summary>
    public static FlammableSmoke Smoke(Vec2 at, Fix radius, bool prefab = false) =>
        Thing<DPhysicsCircle>(prefab ? Prefab("Smoke") : new GameObject("Smoke"), "RigidBodyAffector", at, Fix.Zero, new Vec2(radius, Fix.Zero))
            .AddComponent<FlammableSmoke>();

    /// <summary>A loose body (BoplBody) on the Projectile layer.</summary>
    public static GameObject Body(string name, Vec2 at)
    {
        var go = Thing<DPhysicsCircle>(new GameObject(name), "Projectile", at, Fix.Zero, new Vec2((Fix)0.4, Fix.Zero));
        go.AddComponent<BoplBody>();
        return go;
    }

    /// <summary>A smoke bomb whose fuse spawns smoke clouds.</summary>
    public static SmokeGrenadeExplode2 SmokeBomb(Vec2 at)
    {
        var bomb = Body("SmokeGrenade", at).AddComponent<SmokeGrenadeExplode2>();
        bomb.smokePrefab = Smoke(Vec2.zero, (Fix)1.5, true);
        return bomb;
    }

    /// <summary>A rope whose flying hook (Projectile layer) is at `at`.</summary>
    public static RopeHook Rope(Vec2 at)
    {
        var rope = new GameObject("Rope");
        var att = rope.AddComponent<RopeAttachment>();
        att.ropeBody = rope.AddComponent<RopeBody>();
        var hook = Thing<DPhysicsCircle>(new GameObject("RopeHook"), "Projectile", at, Fix.Zero, new Vec2((Fix)0.2, Fix.Zero))
            .AddComponent<RopeHook>();
        hook.attachment = att;
        return hook;
    }

    /// <summary>A thrown teleport indicator of that owner.</summary>
    public static TeleportIndicator Portal(int ownerId, Vec2 at)
    {
        var portal = Body("TeleportIndicator", at).AddComponent<TeleportIndicator>();
        portal.ownerId = ownerId;
        return portal;
    }
}
