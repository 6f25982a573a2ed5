using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// Platform ice: a platform hit by the freeze beam turns into temporary ice that melts back after a while, faster under
/// heat. Hitting the ice again thickens it, up to three levels; hitting the thickest ice breaks it, and the broken
/// platform grows back once no player stands in the way. A level's own ice platform shakes for a moment and then breaks.
/// Drills burrowed in a platform are frozen together with it, and iced platforms slow their ground animations and the
/// players walking on them.
/// </summary>
internal static class IcePlatforms
{
    /// <summary>
    /// One entry per temporarily iced platform. OriginalType is restored when the ice melts or
    /// regrows, and MassFactor is the factor already applied to the body's inverse mass.
    /// </summary>
    private sealed class TempIce
    {
        public StickyRoundedRectangle? Platform;
        public PlatformType OriginalType;
        public Fix Remaining;
        public IcePlatformOverlay? Visual;
        public int Level = 1;
        /// <summary>
        /// One means the body's inverse mass is still unscaled; SetMass always scales relative to
        /// this value.
        /// </summary>
        public Fix MassFactor = Fix.One;
    }

    /// <summary>Broken ice that will come back once nothing stands in the way.</summary>
    private sealed class BrokenIce
    {
        public StickyRoundedRectangle? Platform;
        public GameObject? Go;
        public Fix Remaining;
        public PlatformType RestoreType;
    }

    /// <summary>A level's ice platform that is about to break; it breaks once this runs out.</summary>
    private sealed class Collapsing
    {
        public StickyRoundedRectangle? Platform;
        public Fix Remaining;
        public IcePlatformOverlay? Visual;
    }

    /// <summary>
    /// Entries are looked up by reference with a linear scan. OnPlatformHit checks FindTemp before
    /// adding, so a platform never has two TempIce entries.
    /// </summary>
    private static readonly List<TempIce> temps = new();
    private static readonly List<BrokenIce> broken = new();
    private static readonly List<Collapsing> collapsing = new();

    // Drill and platform membership are private in the game; read them to catch the drills standing inside a platform.
    private static readonly AccessTools.FieldRef<Drill, bool> drillUnderground =
        AccessTools.FieldRefAccess<Drill, bool>("isUnderground");
    private static readonly AccessTools.FieldRef<Drill, StickyRoundedRectangle> drillPlatform =
        AccessTools.FieldRefAccess<Drill, StickyRoundedRectangle>("currentPlatform");
    /// <summary>
    /// Reused buffer, cleared before and after each use so no drill reference outlives the call.
    /// </summary>
    private static readonly List<Drill> drillsInside = new();

    public static bool IsCollapsing(StickyRoundedRectangle platform)
    {
        foreach (Collapsing c in collapsing) if (c.Platform == platform) return true;
        return false;
    }

    public static bool IsTemporarilyIced(StickyRoundedRectangle platform) => FindTemp(platform) != null;

    public static IcePlatformOverlay? OverlayOf(StickyRoundedRectangle platform) => FindTemp(platform)?.Visual;

    /// <summary>
    /// The ice level of the given platform: 0 when it isn't temporarily iced, otherwise 1 to 3.
    /// </summary>
    public static int SlipLevel(StickyRoundedRectangle platform)
    {
        TempIce? temp = FindTemp(platform);
        return temp == null ? 0 : temp.Level;
    }

    public static bool IsBroken(StickyRoundedRectangle platform)
    {
        foreach (BrokenIce b in broken) if (b.Platform == platform) return true;
        return false;
    }

    /// <summary>
    /// A platform gets hit by the freeze beam: temporary ice forms on it if it isn't ice already. Hitting temporary
    /// ice thickens it, and hitting the thickest ice breaks it. A level's own ice platform starts to collapse instead.
    /// </summary>
    public static void OnPlatformHit(StickyRoundedRectangle platform)
    {
        // This check must come before the platformType test below. Temporary ice also sets the
        // type to ice, so the other order would make a temp-iced platform collapse as if it were a
        // level's own ice.
        TempIce? temp = FindTemp(platform);
        if (temp != null)
        {
            if (temp.Level >= 3)
            {
                // The body's mass goes back to unscaled before the entry is dropped, since nothing
                // tracks its factor afterwards.
                SetMass(temp, Fix.One);
                temps.Remove(temp);
                temp.Visual?.Remove();
                // The broken platform regrows as its original ground, not as ice.
                Break(platform, temp.OriginalType);
            }
            else
            {
                temp.Level++;
                SetMass(temp, FreezeTuning.PlatformMass[temp.Level]);
                temp.Remaining = FreezeTuning.IcePlatformTime;            // touched again: fresh time
                temp.Visual?.SetLevel(temp.Level);                        // thicker ice
                IceSounds.Play(IceSounds.Kind.Freeze);
                FreezeDrillsInside(platform);
            }
            return;
        }

        if (platform.platformType == PlatformType.ice)
        {
            // A level's own ice platform shakes and then breaks.
            if (!IsCollapsing(platform)) StartCollapse(platform);
            return;
        }

        temp = new TempIce
        {
            Platform = platform,
            OriginalType = platform.platformType,
            Remaining = FreezeTuning.IcePlatformTime,
        };
        // OriginalType is captured above before this overwrite.
        platform.platformType = PlatformType.ice;
        temp.Visual = IcePlatformOverlay.Create(platform, IcePlatformOverlay.Mode.Frost);
        temps.Add(temp);
        // Level starts at 1, so the first hit uses the level-1 mass factor.
        SetMass(temp, FreezeTuning.PlatformMass[temp.Level]);
        IceSounds.Play(IceSounds.Kind.Freeze);
        FreezeDrillsInside(platform);
    }

    /// <summary>
    /// Drills burrowed in this platform that aren't frozen yet are frozen together with it.
    /// </summary>
    private static void FreezeDrillsInside(StickyRoundedRectangle platform)
    {
        drillsInside.Clear();
        foreach (Drill drill in UnityEngine.Object.FindObjectsOfType<Drill>())
        {
            if (drill == null || drill.IsDestroyed || !drill.gameObject.activeInHierarchy) continue;
            if (!drillUnderground(drill)) continue;
            // ReferenceEquals compares identity, not Unity's overloaded equality. Drills that are
            // already frozen are skipped, so a thickening hit does not freeze them again.
            if (ReferenceEquals(drillPlatform(drill), platform) && !FreezeManager.IsFrozen(drill.gameObject))
                drillsInside.Add(drill);
        }
        // A fixed order by hierarchy number, so the drills are always frozen the same way.
        drillsInside.Sort((a, b) => a.HierarchyNumber.CompareTo(b.HierarchyNumber));
        foreach (Drill drill in drillsInside) FreezeManager.FreezeTarget(drill.gameObject, true);
        drillsInside.Clear();
    }

    /// <summary>A level's ice platform is hit: it shakes for a while and then breaks.</summary>
    private static void StartCollapse(StickyRoundedRectangle platform)
    {
        ShakablePlatform? shake = platform.GetComponent<ShakablePlatform>();
        shake?.AddShake(FreezeTuning.IceMapCollapseTime, FreezeTuning.IceMapShake, 25);
        collapsing.Add(new Collapsing
        {
            Platform = platform,
            Remaining = FreezeTuning.IceMapCollapseTime,
            Visual = IcePlatformOverlay.Create(platform, IcePlatformOverlay.Mode.Collapse),
        });
        IceSounds.Play(IceSounds.Kind.Crack);
    }

    /// <summary>
    /// glacier is set only for a level's own ice. The platform is deactivated rather than
    /// destroyed, so the regrow step can switch it back on.
    /// </summary>
    private static void Break(StickyRoundedRectangle platform, PlatformType restoreType, bool glacier = false)
    {
        IcePlatformOverlay.Create(platform, IcePlatformOverlay.Mode.Flash);
        if (glacier)
        {
            IceVisuals.GlacierCollapse(platform);
            IceSounds.Play(IceSounds.Kind.Rumble);
            IceVisuals.ShakeCamera(0.5f);
        }
        else
        {
            IceVisuals.ShatterPlatform(platform);
            IceVisuals.ShakeCamera(0.35f);
        }
        IceSounds.Play(IceSounds.Kind.Shatter);
        platform.gameObject.SetActive(false);
        broken.Add(new BrokenIce
        {
            Platform = platform,
            Go = platform.gameObject,
            Remaining = FreezeTuning.IceRegrowTime,
            RestoreType = restoreType,
        });
    }

    /// <summary>Is any player touching or on top of the platform? Used to delay the regrowth until the platform is free.</summary>
    private static bool PlayerInTheWay(StickyRoundedRectangle platform)
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        // Players within 1.2 units of the platform's closest point count as in the way.
        Fix proximity = (Fix)1.2;
        for (int i = 0; i < players.Count; i++)
        {
            if (!players[i].IsAlive) continue;
            Vec2 pos = players[i].Position;
            if (platform.ContainsPoint(pos) ||
                Vec2.Distance(platform.GetClosestPoint(pos), pos) < proximity)
                return true;
        }
        return false;
    }

    public static void Tick(Fix dt, bool timeStopped)
    {
        // Backwards loops in Tick let RemoveAt(i) run without skipping the next entry. Entries for
        // destroyed platforms are dropped even while time is stopped.
        for (int i = temps.Count - 1; i >= 0; i--)
        {
            TempIce temp = temps[i];
            if (temp.Platform == null || temp.Platform.IsDestroyed)
            {
                temp.Visual?.Finish(false);
                SetMass(temp, Fix.One);
                temps.RemoveAt(i);
                continue;
            }

            if (timeStopped) continue;

            Fix heat = Heat.Any ? Heat.AtPlatform(temp.Platform) : Fix.Zero;
            // Heat adds extra melt on top of normal time. With an IcePlatformTime of 10 and heat
            // 0.5, one second takes 1 + 0.5 * 10 = 6 off Remaining.
            temp.Remaining -= dt + heat * FreezeTuning.IcePlatformTime * dt;
            // A heat blast into the ice melts it at once.
            if (Heat.Any && Heat.IsPlatformBlasted(temp.Platform))
            {
                // Heat is raised to at least One so the finish below counts as a melt and plays
                // the melt sound.
                heat = Fix.Max(heat, Fix.One);
                temp.Remaining = Fix.Zero;
            }

            // Heat 1 shows as half strength; heat 2 or more shows as full.
            temp.Visual?.SetHeat(Mathf.Clamp01((float)heat / 2f));
            temp.Visual?.SetRemaining(Mathf.Clamp01((float)(temp.Remaining / FreezeTuning.IcePlatformTime)));
            if (temp.Remaining <= Fix.Zero)
            {
                // The type is restored only if it is still ice, so a change made by something else
                // is kept.
                if (temp.Platform.platformType == PlatformType.ice)
                    temp.Platform.platformType = temp.OriginalType;   // back to ordinary ground
                temp.Visual?.Finish(heat > Fix.Zero);
                if (heat > Fix.Zero) IceSounds.Play(IceSounds.Kind.Melt);
                SetMass(temp, Fix.One);
                temps.RemoveAt(i);
            }
        }

        for (int i = collapsing.Count - 1; i >= 0; i--)
        {
            Collapsing c = collapsing[i];
            // A platform deactivated by other means drops out of the collapse without breaking
            // again.
            if (c.Platform == null || c.Platform.IsDestroyed || !c.Platform.gameObject.activeInHierarchy)
            {
                c.Visual?.Remove();
                collapsing.RemoveAt(i);
                continue;
            }

            if (timeStopped) continue;

            c.Remaining -= dt;
            // Progress runs from 0 at the start to 1 when Remaining reaches zero.
            c.Visual?.SetCollapse(1f - Mathf.Clamp01((float)(c.Remaining / FreezeTuning.IceMapCollapseTime)));
            if (c.Remaining <= Fix.Zero)
            {
                collapsing.RemoveAt(i);
                c.Visual?.Remove();
                // A level's own ice comes back as ice after it regrows.
                Break(c.Platform, PlatformType.ice, true);
            }
        }

        for (int i = broken.Count - 1; i >= 0; i--)
        {
            BrokenIce b = broken[i];
            if (b.Go == null || b.Platform == null || b.Platform.IsDestroyed)
            {
                broken.RemoveAt(i);
                continue;
            }

            // The countdown pauses while time is stopped, but an entry already at zero can still
            // regrow.
            if (!timeStopped) b.Remaining -= dt;
            if (b.Remaining > Fix.Zero) continue;

            if (PlayerInTheWay(b.Platform)) { b.Remaining = FreezeTuning.IceRegrowRetry; continue; }

            // The type is set before reactivating, so the platform never appears with the wrong
            // type.
            b.Platform.platformType = b.RestoreType;
            b.Go.SetActive(true);
            IcePlatformOverlay.Create(b.Platform, IcePlatformOverlay.Mode.Regrow);
            IceSounds.Play(IceSounds.Kind.Freeze);
            broken.RemoveAt(i);
        }
    }

    /// <summary>Lets the melt finish right now without the wait (debug).</summary>
    internal static void DebugThaw(StickyRoundedRectangle platform)
    {
        TempIce? temp = FindTemp(platform);
        if (temp != null) temp.Remaining = Fix.Zero;
    }

    /// <summary>
    /// The motion factor used by Patch_AnimateGround_IceSlow and Patch_AnimateRotation_IceSlow: One for a platform
    /// that isn't temporarily iced, otherwise the factor of its ice level.
    /// </summary>
    public static Fix MotionFactor(StickyRoundedRectangle? platform)
    {
        if (temps.Count == 0 || platform == null) return Fix.One;
        TempIce? temp = FindTemp(platform);
        // Level is clamped to 0..3 before indexing the table.
        return temp == null ? Fix.One : FreezeTuning.PlatformMotion[Mathf.Clamp(temp.Level, 0, 3)];
    }

    /// <summary>
    /// Scales an iced platform's inverse mass to <paramref name="factor"/>, relative to the factor it carries now.
    /// Bodies at or below the pinned limit are left alone.
    /// </summary>
    private static void SetMass(TempIce temp, Fix factor)
    {
        // Returning early on an equal factor keeps repeated calls from compounding the scale.
        if (temp.MassFactor == factor) return;
        DPhysicsRoundedRect? body = temp.Platform != null && !temp.Platform.IsDestroyed
            ? temp.Platform.GetComponent<DPhysicsRoundedRect>() : null;
        if (body == null || !PhysicsUtil.IsAlive(body) || body.IsComposite())
        {
            temp.MassFactor = factor;   // no body of its own: nothing to scale
            return;
        }
        // For example, going from factor 0.5 to 0.25 multiplies the inverse mass by 0.5, and going
        // back from 0.25 to One multiplies it by 4.
        Fix ratio = factor / temp.MassFactor;
        PhysicsUtil.EditBody(body, (ref PhysicsBody b) =>
        {
            if (b.inverseMass > PhysicsUtil.PinnedInverseMassLimit)
                b.inverseMass = b.inverseMass * ratio;
        });
        temp.MassFactor = factor;
    }

    /// <summary>
    /// While time is stopped, the thickest iced platforms have their velocities and forces zeroed every frame, so
    /// they stay where they are.
    /// </summary>
    public static void HoldStopped()
    {
        foreach (TempIce temp in temps)
        {
            if (temp.Level < 3 || temp.Platform == null || temp.Platform.IsDestroyed) continue;
            DPhysicsRoundedRect? body = temp.Platform.GetComponent<DPhysicsRoundedRect>();
            if (body == null || !PhysicsUtil.IsAlive(body)) continue;
            PhysicsUtil.EditBody(body, (ref PhysicsBody b) =>
            {
                b.velocity = Vec2.zero;
                b.angularVelocity = Fix.Zero;
                b.force = Vec2.zero;
            });
        }
    }

    public static void ResetAll()
    {
        // Mass is restored before the list is cleared, because afterwards nothing knows each
        // body's factor.
        foreach (TempIce t in temps) SetMass(t, Fix.One);
        temps.Clear();
        collapsing.Clear();
        broken.Clear();
    }

    private static TempIce? FindTemp(StickyRoundedRectangle platform)
    {
        foreach (TempIce t in temps) if (t.Platform == platform) return t;
        return null;
    }
}

/// <summary>
/// An iced platform's ground animation is held back by the part of the motion its ice takes away.
/// </summary>
[HarmonyPatch(typeof(AnimateGround), "UpdateSim")]
internal static class Patch_AnimateGround_IceSlow
{
    private static void Prefix(AnimateGround __instance, Fix simDeltaTime)
    {
        Fix factor = IcePlatforms.MotionFactor(__instance.GetComponent<StickyRoundedRectangle>());
        // With factor 0.25 and a 0.02 step at player time scale 1, DelaySeconds grows by 0.015,
        // the share of motion the ice takes away.
        if (factor < Fix.One)
            __instance.DelaySeconds += simDeltaTime * GameTime.PlayerTimeScale * (Fix.One - factor);
    }
}

/// <summary>
/// An iced platform's rotation animation is held back the same way, by winding its running time back.
/// </summary>
[HarmonyPatch(typeof(AnimateRotation), "UpdateSim")]
internal static class Patch_AnimateRotation_IceSlow
{
    private static readonly AccessTools.FieldRef<AnimateRotation, Fix> timeRef =
        AccessTools.FieldRefAccess<AnimateRotation, Fix>("cTime");

    private static void Prefix(AnimateRotation __instance, Fix simDeltaTime)
    {
        Fix factor = IcePlatforms.MotionFactor(__instance.GetComponent<StickyRoundedRectangle>());
        if (factor < Fix.One)
        {
            // This runs before UpdateSim, so the game's update starts from the wound-back time.
            ref Fix runTime = ref timeRef(__instance);
            runTime -= simDeltaTime * GameTime.PlayerTimeScale * (Fix.One - factor);
        }
    }
}

/// <summary>
/// A player standing on thickened platform ice or an iced tesla bridge, or touching held ice, slips: the game's own
/// ice slipperiness and acceleration are set for the step and restored after it.
/// </summary>
[HarmonyPatch]
internal static class Patch_PlayerPhysics_SlipLevels
{
    private static readonly AccessTools.FieldRef<PlayerPhysics, Fix> iceKeepRef =
        AccessTools.FieldRefAccess<PlayerPhysics, Fix>("IcePlatformSlipperyness01");
    private static readonly AccessTools.FieldRef<PlayerPhysics, StickyRoundedRectangle?> groundRef =
        AccessTools.FieldRefAccess<PlayerPhysics, StickyRoundedRectangle?>("attachedGround");

    /// <summary>
    /// Active stays false when nothing was changed, and then the finalizer restores nothing.
    /// </summary>
    private struct Saved { public bool Active; public Fix Keep; public Fix Accel; public Fix Speed; }

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerPhysics), "Move");
        yield return AccessTools.Method(typeof(PlayerPhysics), "MachoMove");
    }

    private static void Prefix(PlayerPhysics __instance, out Saved __state)
    {
        __state = default;
        StickyRoundedRectangle? ground = groundRef(__instance);
        bool bridge = ground != null && IceTesla.IsBridge(ground);
        bool held = bridge || IceTesla.IsTouching(__instance);
        // Levels below 2 keep the game's ordinary ice handling; only thicker ice or held ice
        // changes the values.
        if (ground == null && !held) return;

        int level = ground != null ? IcePlatforms.SlipLevel(ground) : 0;
        if (level < 2 && !held) return;

        // The originals are saved before any change, so the finalizer restores exactly these.
        __state = new Saved { Active = true, Keep = iceKeepRef(__instance), Accel = __instance.accel, Speed = __instance.Speed };
        if (bridge)
        {
            // Ice on the conducting piece: slips almost freely.
            iceKeepRef(__instance) = FreezeTuning.TeslaBridgeKeep;
            __instance.accel = __instance.accel * FreezeTuning.TeslaBridgeAccel;
        }
        else if (level >= 2)
        {
            iceKeepRef(__instance) = FreezeTuning.SlipKeep[level];
            __instance.accel = __instance.accel * FreezeTuning.SlipAccel[level];
        }
        // Held ice carries the walker too: slow what speed remains.
        if (held) __instance.Speed = __instance.Speed * FreezeTuning.TeslaSlowSpeed;
    }

    /// <summary>
    /// A finalizer runs even when Move or MachoMove throws, so the changed values are restored in
    /// every case.
    /// </summary>
    private static System.Exception? Finalizer(PlayerPhysics __instance, Saved __state, System.Exception? __exception)
    {
        if (__state.Active)
        {
            iceKeepRef(__instance) = __state.Keep;
            __instance.accel = __state.Accel;
            __instance.Speed = __state.Speed;
        }
        return __exception;                 // never swallow failures in the step
    }
}
