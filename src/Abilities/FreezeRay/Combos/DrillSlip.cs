/*
 * Two Harmony patches act on a drill that is underground in a platform that isn't destroyed. After
 * each UpdateSim tick, the first scales the drill body's self-imposed velocity by a factor chosen
 * from the platform's slip level and records the result. Before the next tick it divides that
 * factor back out, so the slowdown never compounds. The second runs after each Update on iced
 * platforms: it shakes the drill, plays a grind sound and spawns cracks, twinkles and chips at the
 * tip on timers that shorten on thicker ice, and lays dig marks in the platform's overlay. Each
 * keeps per-drill state in its own dictionary, which its ResetAll empties.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

// Slick ground under a drill slows it down.
[HarmonyPatch(typeof(Drill), "UpdateSim")]
internal static class Patch_Drill_IceSlow
{
    private static readonly AccessTools.FieldRef<Drill, bool> undergroundRef =
        AccessTools.FieldRefAccess<Drill, bool>("isUnderground");
    private static readonly AccessTools.FieldRef<Drill, StickyRoundedRectangle> platformRef =
        AccessTools.FieldRefAccess<Drill, StickyRoundedRectangle>("currentPlatform");
    private static readonly AccessTools.FieldRef<Drill, PlayerBody> bodyRef =
        AccessTools.FieldRefAccess<Drill, PlayerBody>("body");

    // The slowdown is applied after each tick and undone before the next one (if the
    // velocity is still what we left), so it never compounds from tick to tick.
    private static readonly Dictionary<Drill, Slowed> slowed =
        new Dictionary<Drill, Slowed>(MiraVia.Core.ReferenceComparer<Drill>.Instance);

    private struct Slowed
    {
        public Fix Factor;
        public Vec2 Velocity;
    }

    [HarmonyPrefix]
    private static void Prefix(Drill __instance)
    {
        // The entry is removed whether or not the velocity is restored, so a stale record never
        // outlives one tick.
        if (slowed.Count == 0 || !slowed.TryGetValue(__instance, out var s)) return;
        slowed.Remove(__instance);
        var body = bodyRef(__instance);
        // A velocity the game has rewritten since the postfix is left alone. The Factor check
        // guards the division. Example: factor 0.5 turns 4 into 2 and stores 2; finding 2 here
        // restores 2 / 0.5 = 4.
        if (body != null && body.selfImposedVelocity == s.Velocity && s.Factor > Fix.Zero)
            body.selfImposedVelocity = s.Velocity / s.Factor;
    }

    [HarmonyPostfix]
    private static void Postfix(Drill __instance)
    {
        if (!undergroundRef(__instance)) return;
        var platform = platformRef(__instance);
        if (platform == null || platform.IsDestroyed) return;

        // The slip level indexes DrillSpeed directly. A factor of one or more means no slowdown,
        // and nothing is recorded.
        var factor = FreezeTuning.DrillSpeed[IcePlatforms.SlipLevel(platform)];
        if (factor >= Fix.One) return;

        var body = bodyRef(__instance);
        if (body == null) return;
        body.selfImposedVelocity = body.selfImposedVelocity * factor;
        // The stored velocity is the scaled one, which is what the prefix compares against.
        slowed[__instance] = new Slowed { Factor = factor, Velocity = body.selfImposedVelocity };
    }

    /// <summary>
    /// Clearing drops pending restores, so any velocity scaled in the last tick stays scaled.
    /// </summary>
    public static void ResetAll() => slowed.Clear();
}

// Chips, cracks and a lingering dig line while a drill works ice.
[HarmonyPatch(typeof(Drill), "Update")]
internal static class Patch_Drill_IceDigVisual
{
    private static readonly AccessTools.FieldRef<Drill, bool> undergroundRef =
        AccessTools.FieldRefAccess<Drill, bool>("isUnderground");
    private static readonly AccessTools.FieldRef<Drill, StickyRoundedRectangle> platformRef =
        AccessTools.FieldRefAccess<Drill, StickyRoundedRectangle>("currentPlatform");

    private static readonly Dictionary<Drill, State> states =
        new Dictionary<Drill, State>(MiraVia.Core.ReferenceComparer<Drill>.Instance);

    private sealed class State
    {
        public Vector3 LastMark;
        public float ChipTimer;
        public float CrackTimer;
        public float GrindTimer;
    }

    [HarmonyPostfix]
    private static void Postfix(Drill __instance)
    {
        if (!undergroundRef(__instance)) return;
        var platform = platformRef(__instance);
        if (platform == null || platform.IsDestroyed) return;
        var overlay = IcePlatforms.OverlayOf(platform);
        if (overlay == null) return;

        // A new state starts LastMark at the current position, so no dig mark lands at once. Its
        // timers start at zero, so sound, crack and chip all fire on the first frame.
        if (!states.TryGetValue(__instance, out var st))
            states[__instance] = st = new State { LastMark = __instance.transform.position };

        var drillT = __instance.transform;
        var scale = Mathf.Abs(drillT.lossyScale.x);
        // The tip is 0.75 scaled units behind the drill along its negative up axis.
        Vector3 tip = drillT.position - drillT.up * 0.75f * scale;

        var anchor = __instance.GetComponent<SpriteRenderer>();
        int layer = anchor != null ? anchor.sortingLayerID : 0;
        // Without a SpriteRenderer, effects fall back to layer 0, order 100.
        int order = anchor != null ? anchor.sortingOrder + 2 : 100;

        int level = IcePlatforms.SlipLevel(platform);
        // Level 0 gives 0, level 3 gives 1, and higher levels clamp to 1.
        float thickness = Mathf.Clamp01(level / 3f);     // 0 Frost … 1 BlackIce

        float dt = Time.deltaTime;

        // Small, tight shake so it reads as a machine working.
        drillT.position += (Vector3)(VisualRandom.InsideUnitCircle() * (0.04f + 0.06f * thickness) * scale);

        // Grinding sound, throttled.
        st.GrindTimer -= dt;
        if (st.GrindTimer <= 0f)
        {
            st.GrindTimer = 0.16f;
            IceSounds.Play(IceSounds.Kind.Grind, 0.7f + 0.5f * thickness);
        }

        // Crack under the bit — a thin bright line that fades quickly.
        st.CrackTimer -= dt;
        if (st.CrackTimer <= 0f)
        {
            // At thickness 0 a crack appears every 0.16 s; at thickness 1, every 0.07 s.
            st.CrackTimer = Mathf.Lerp(0.16f, 0.07f, thickness);
            float a = VisualRandom.Range(0f, 360f);
            var d = new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad));
            float len = VisualRandom.Range(0.35f, 0.8f) * scale * (1f + thickness * 0.6f);

            var line = Debris.Spawn(IceArt.Line, tip + (Vector3)(d * len * 0.5f), 1f,
                new Color(1f, 1f, 1f, 0.9f), layer, order - 1);
            line.transform.rotation = Quaternion.Euler(0f, 0f, a);
            // Dividing by LineThickness makes the drawn width 0.05 × 1.6 = 0.08 × scale whatever
            // the sprite's own thickness.
            line.transform.localScale = new Vector3(len, 0.05f * scale / IceArt.LineThickness * 1.6f, 1f);
            line.MaxLife = 0.35f;
            line.FadeStart = 0.3f;
            line.HangTime = 10f;   // on the ice — must not float off or tumble

            if (VisualRandom.Range(0f, 1f) < 0.4f + 0.4f * thickness)
                IceVisuals.Twinkle(tip + (Vector3)(d * len), VisualRandom.Range(0.25f, 0.4f), layer, order + 1);
        }

        // Flecks kicked back off the bit.
        st.ChipTimer -= dt;
        if (st.ChipTimer <= 0f)
        {
            // The interval runs from 0.06 s on frost to 0.025 s at thickness 1.
            st.ChipTimer = Mathf.Lerp(0.06f, 0.025f, thickness);
            bool shard = VisualRandom.Range(0f, 1f) < 0.2f;
            Vector2 v = (Vector2)drillT.up * VisualRandom.Range(3f, 6f) +
                        (Vector2)drillT.right * VisualRandom.Range(-2.5f, 2.5f);
            var chip = Debris.Spawn(shard ? IceArt.RandomChunk() : IceArt.Pixel,
                tip + (Vector3)(VisualRandom.InsideUnitCircle() * 0.25f * scale),
                shard ? VisualRandom.Range(0.12f, 0.2f) * scale : VisualRandom.Range(0.07f, 0.12f),
                shard ? Color.white : new Color(0.85f, 0.97f, 1f, 1f), layer, order);
            if (!shard) chip.transform.rotation = Quaternion.Euler(0f, 0f, 45f);
            chip.Velocity = v;
            chip.Gravity = 18f;
            chip.Spin = VisualRandom.Range(-400f, 400f);
            chip.MaxLife = VisualRandom.Range(0.2f, 0.32f);
            chip.FadeStart = 0.4f;
        }

        // Lay a dig mark each time the drill has moved far enough; a larger drill leaves
        // a wider trench.
        if ((drillT.position - st.LastMark).sqrMagnitude >= 0.09f * scale * scale)
        {
            // The squared test against 0.09 × scale² means a mark every 0.3 × scale units moved,
            // for example every 0.6 at scale 2.
            st.LastMark = drillT.position;
            // The mark's angle is the drill's up vector in degrees.
            var drillAngle = Mathf.Atan2(drillT.up.y, drillT.up.x) * Mathf.Rad2Deg;
            overlay.AddDigMark(drillT.position, drillAngle, 0.75f * scale);
        }
    }

    /// <summary>
    /// Clearing forgets each drill's last mark, so the next frame on ice starts fresh.
    /// </summary>
    public static void ResetAll() => states.Clear();
}
