// Stand-in for what Bopl Battle's scenes hold of missiles, rocket engines, explosions, beams, meteors and plain
// bodies, for the tests. Not the game's code.
using System.Reflection;
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    static Explosion explosionPrefab;

    /// <summary>A missile flying along its up direction, its flame on, exploding into the explosion prefab.</summary>
    public static Missile FlyingMissile(Vec2 at, Fix speed)
    {
        var m = Rock(at).AddComponent<Missile>();
        m.name = "Missile";
        m.speed = speed;
        var flame = new GameObject("Flame");
        flame.transform.SetParent(m.transform, false);
        m.flameAnimator = flame.AddComponent<SpriteAnimator>();
        m.onHitExplosionPrefab = ExplosionPrefab();
        return m;
    }

    public static Explosion ExplosionPrefab()
    {
        if (explosionPrefab != null) return explosionPrefab;
        var go = Prefab("Explosion");
        go.layer = LayerMask.NameToLayer("Explosion");
        go.AddComponent<FixTransform>();
        var c = go.AddComponent<DPhysicsCircle>();
        c.radius = Fix.One;
        c.gravityScale = Fix.Zero;
        return explosionPrefab = go.AddComponent<Explosion>();
    }

    public static Explosion Explode(Vec2 at, bool ignite)
    {
        var e = FixTransform.InstantiateFixed(ExplosionPrefab(), at);
        e.igniteFlammables = ignite;
        return e;
    }

    /// <summary>A running rocket engine (flame animation, smoke), bare, with its own body, or on a parent.</summary>
    public static RocketEngine Engine(Vec2 at, bool body = false, Transform parent = null)
    {
        var go = body ? Rock(at) : new GameObject("RocketEngine");
        if (!body) go.AddComponent<FixTransform>().position = at;
        if (parent != null) go.transform.SetParent(parent, true);
        var e = go.AddComponent<RocketEngine>();
        e.thrust = Fix.Zero;
        e.FireData = ScriptableObject.CreateInstance<AnimationData>();
        var flame = new GameObject("EngineFlame");
        flame.transform.SetParent(go.transform, false);
        flame.AddComponent<SpriteRenderer>();
        var f = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(RocketEngine).GetField("childAnimation", f).SetValue(e, flame.AddComponent<SpriteAnimator>());
        typeof(RocketEngine).GetField("particleSmoke", f).SetValue(e, flame.AddComponent<ParticleSystem>());
        return e;
    }

    /// <summary>A beam that starts charging at once (its player holds the button).</summary>
    public static Beam FiringBeam(Vec2 at, Vec2 direction)
    {
        var go = new GameObject("Beam");
        go.AddComponent<FixTransform>().position = at;
        var b = go.AddComponent<Beam>();
        b.direction = direction;
        b.Fire(new PlayerInfo { playerId = 7 });
        return b;
    }

    public static MeteorSmash Meteor(Vec2 at)
    {
        var go = new GameObject("Meteor");
        go.AddComponent<FixTransform>().position = at;
        return go.AddComponent<MeteorSmash>();
    }
}
