// Stand-in for what Bopl Battle's levels spawn: explosions, grenades and black holes, for the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    static GameObject LayerCircle(string name, string layer, Vec2 position, Fix radius)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.AddComponent<FixTransform>().position = position;
        go.AddComponent<DPhysicsCircle>().radius = radius;
        return go;
    }

    /// <summary>A still blast of that owner on the Explosion layer; duration 0 keeps it.</summary>
    public static Explosion Explosion(Vec2 position, Fix radius, int owner, Fix duration)
    {
        var go = LayerCircle("Explosion", "Explosion", position, radius);
        go.GetComponent<DPhysicsCircle>().gravityScale = Fix.Zero;
        var ex = go.AddComponent<Explosion>();
        ex.PlayerOwnerId = owner;
        ex.duration = duration;
        return ex;
    }

    /// <summary>A thrown grenade (Projectile layer, a body and a sprite).</summary>
    public static GameObject Grenade(Vec2 position)
    {
        var go = LayerCircle("Grenade", "Projectile", position, (Fix)0.4);
        go.AddComponent<BoplBody>();
        go.AddComponent<SpriteRenderer>();
        go.AddComponent<Grenade>();
        return go;
    }

    /// <summary>A still black hole of that mass (negative: a white hole) on the RigidBodyAffector layer.</summary>
    public static BlackHole BlackHole(Vec2 position, Fix mass)
    {
        var go = LayerCircle("BlackHole", "RigidBodyAffector", position, Fix.One);
        var c = go.GetComponent<DPhysicsCircle>();
        c.inverseMass = Fix.Zero;
        c.gravityScale = Fix.Zero;
        var bh = go.AddComponent<BlackHole>();
        bh.mass = mass;
        return bh;
    }
}
