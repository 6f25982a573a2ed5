// Stand-in for Bopl Battle's Assembly-CSharp: platforms and their animations. Not the game's code.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public partial class StickyRoundedRectangle
{
    public PlatformType platformType = PlatformType.DEFAULT;
    public int pickupPlayerFrames;
    public DPhysicsRoundedRect rr => GetComponent<DPhysicsRoundedRect>();

    public Vec2 GetClosestPoint(Vec2 point)
    {
        var g = rr.Geo;
        return point - g.Normal(point) * g.Distance(point);
    }

    public bool ContainsPoint(Vec2 point) => rr.Geo.Distance(point) <= Fix.Zero;

    /// <summary>The surface normal under the body.</summary>
    public Vec2 currentNormal(PlayerBody body) => rr.Geo.Normal(body.GetComponent<FixTransform>().position);
}

public partial class ShakablePlatform
{
    public Fix shakeTime, shakeAmount;
    public int shakeFrequency;

    public void AddShake(Fix duration, Fix amount, int frequency)
    {
        shakeTime = Fix.Max(shakeTime, duration);
        shakeAmount = Fix.Max(shakeAmount, amount);
        shakeFrequency = frequency;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        shakeTime = Fix.Max(Fix.Zero, shakeTime - simDeltaTime);
        if (shakeTime == Fix.Zero) shakeAmount = Fix.Zero;
    }
}

/// <summary>Moves the platform from its start by moveBy and back, once per period; DelaySeconds holds it back.</summary>
public partial class AnimateGround
{
    public Fix DelaySeconds;
    public Vec2 moveBy = new Vec2((Fix)4, Fix.Zero);
    public Fix period = (Fix)4;
    Fix elapsed;
    Vec2 home;
    bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        var ft = GetComponent<FixTransform>();
        if (!started) { home = ft.position; started = true; }
        elapsed += simDeltaTime * GameTime.PlayerTimeScale;
        Fix t = elapsed - DelaySeconds;
        if (t < Fix.Zero) t = Fix.Zero;
        Fix phase = (t % period) / period * (Fix)2;
        if (phase > Fix.One) phase = (Fix)2 - phase;
        ft.position = home + moveBy * phase;
    }
}

/// <summary>Turns the platform at a constant speed; cTime is its running time.</summary>
public partial class AnimateRotation
{
    public Fix rotationSpeed = Fix.One;
    Fix cTime;
    Fix home;
    bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        var ft = GetComponent<FixTransform>();
        if (!started) { home = ft.rotation; started = true; }
        cTime += simDeltaTime * GameTime.PlayerTimeScale;
        ft.rotation = home + rotationSpeed * cTime;
    }
}
