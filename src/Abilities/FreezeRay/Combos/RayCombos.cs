/*
 * Draws the cosmetic side of powered and ice-hitting rays, and touches no sim state. Two Harmony
 * postfixes on the segment-drawing methods of ShootDuplicator and ShootQuantum read the static
 * RayBounce.Boost at the moment each segment is drawn, and when it is above one they ask
 * RayFx.Glow for a glow line. RayFx.OnIceHit and OnBeamContact spawn sound, debris sparkles and
 * rings at the impact point, then hand the hit to the frozen entry if one is given. RayGlowLine is
 * a short-lived MonoBehaviour that stretches two sprites along one segment, fades them and
 * destroys itself. All effects share one lazily looked-up sorting layer and a base sorting order.
 */
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    // ---------------------------------------------------------------------------
    // Orb-to-orb delivery (ShootDuplicator.spawnRayCastEffect)
    // ---------------------------------------------------------------------------
    //
    // We observe each drawn segment, and when it carries extra power we light a
    // wide glow behind the beam's own renderer: pure sprite output, no sim state,
    // no extra raycasts.
    //
    // Base segments (power 1) draw no glow, so vanilla play is visually untouched.

    [HarmonyPatch(typeof(ShootDuplicator), "spawnRayCastEffect")]
    internal static class Patch_ShootDuplicator_Glow
    {
        /// <summary>
        /// Boost is read from RayBounce at call time, not passed in, so the glow matches whatever
        /// power is current while this segment is drawn.
        /// </summary>
        private static void Postfix(ShootDuplicator __instance, Vec2 start, Vec2 dir, Fix dist)
        {
            // A boost of exactly one, or less, adds nothing, leaving the segment as drawn by the
            // game.
            if (RayBounce.Boost > Fix.One)
                RayFx.Glow((Vector2)start, (Vector2)dir, (float)dist, RayBounce.ColorOf(__instance), (float)RayBounce.Boost);
        }
    }

    /// <summary>
    /// Same postfix as the duplicator one, for quantum rays, with the color taken from the
    /// ShootQuantum instance.
    /// </summary>
    [HarmonyPatch(typeof(ShootQuantum), "spawnRayCastEffect")]
    internal static class Patch_ShootQuantum_Glow
    {
        private static void Postfix(ShootQuantum __instance, Vec2 start, Vec2 dir, Fix dist)
        {
            if (RayBounce.Boost > Fix.One)
                RayFx.Glow((Vector2)start, (Vector2)dir, (float)dist, RayBounce.ColorOf(__instance), (float)RayBounce.Boost);
        }
    }

    // ---------------------------------------------------------------------------
    // Ray visuals (RayFx)
    // ---------------------------------------------------------------------------
    //
    // Leave the ray alone, and light up around the impact with ice sprites in
    // the ray's color.

    internal static class RayFx
    {
        /// <summary>
        /// Base sorting order; effects stack around it, glow lines at Order - 2 and Order - 1,
        /// ghost cubes at Order - 1, rings at Order, sparkles at Order + 1 and twinkles at Order +
        /// 2.
        /// </summary>
        private const int Order = 20;

        /// <summary>
        /// int.MinValue marks "not looked up yet", so the name lookup runs once on first use.
        /// </summary>
        private static int layer = int.MinValue;

        private static int Layer
        {
            get
            {
                // Looks up the sorting layer named "effect" and caches its id for every later
                // effect.
                if (layer == int.MinValue)
                    layer = SortingLayer.NameToID("effect");
                return layer;
            }
        }

        // -----------------------------------------------------------------------
        // On an ice entry
        // -----------------------------------------------------------------------

        public static void OnIceHit(RayBounce.Kind kind, Color color, Vector2 point, Vector2 normal, Vector2 outDir,
                                    float power, FrozenEntry entry)
        {
            // The second argument rises with power and caps at power 2: power 0 gives 0.8, power 1
            // gives 1.0, power 2 or 3 gives 1.2.
            IceSounds.Play(IceSounds.Kind.Bounce, 0.8f + 0.2f * Mathf.Min(power, 2f));
            // Size factor for the scaled effects; powers at or below one give 1, and it grows as a
            // square root, so power 4 gives 2 and power 9 gives 3.
            float k = Mathf.Sqrt(Mathf.Max(1f, power));

            // The central flash is the ray color pushed 45% toward white, drawn at alpha 0.85 and
            // sized 1.1 times k.
            Color bright = Color.Lerp(color, Color.white, 0.45f);
            Debris glow = Debris.Spawn(IceArt.Glow, point, 1.1f * k, new Color(bright.r, bright.g, bright.b, 0.85f),
                        Layer, Order);
            glow.Growth = 2.5f;
            glow.MaxLife = 0.22f;
            IceVisuals.Twinkle(point, 0.9f * k, Layer, Order + 2);

            // Five sparkles burst along the outgoing direction; each direction is outDir plus a
            // random offset up to 0.6 long, renormalized, so when outDir has length one the spray
            // stays in its forward half.
            for (int i = 0; i < 5; i++)
            {
                Vector2 d = (outDir + VisualRandom.InsideUnitCircle() * 0.6f).normalized;
                Debris s = Debris.Spawn(IceArt.Sparkle, point + d * 0.2f, VisualRandom.Range(0.25f, 0.45f),
                                        Color.Lerp(Color.white, color, 0.4f), Layer, Order + 1);
                s.Velocity = d * VisualRandom.Range(5f, 10f);
                s.Drag = 4f;
                s.Spin = VisualRandom.Range(-400f, 400f);
                s.MaxLife = VisualRandom.Range(0.25f, 0.4f);
                s.FadeStart = 0.3f;
            }
            // Each kind adds its own flourish on top of the shared flash and sparkles; a kind not
            // listed here gets only the shared part.
            switch (kind)
            {
                case RayBounce.Kind.Grow:    GrowFx(point, color, k); break;
                case RayBounce.Kind.Shrink:  ShrinkFx(point, color, k); break;
                case RayBounce.Kind.Clone:   CloneFx(point, normal, color, entry); break;
                case RayBounce.Kind.Quantum: QuantumFx(point, color, k); break;
                case RayBounce.Kind.Beam:    BeamFx(point, normal); break;
            }

            // entry can be null, in which case only the world-space effects play.
            entry?.RayHitVisual(kind, color, power);
        }

        private static void GrowFx(Vector2 p, Color c, float k)
        {
            for (int i = 0; i < 2; i++)
            {
                // Two rings: the first starts at size 0.4 and lives 0.35s, the second at 0.7 and
                // 0.45s, both growing at 7 times k.
                Debris ring = Debris.Spawn(IceArt.Ring, p, 0.4f + i * 0.3f,
                                           new Color(c.r, c.g, c.b, 0.8f), Layer, Order);
                ring.Growth = 7f * k;
                ring.MaxLife = 0.35f + i * 0.1f;
            }
            for (int i = 0; i < 6; i++)
            {
                // Six sparkles fly outward in random directions and grow as they slow.
                Vector2 d = VisualRandom.InsideUnitCircle().normalized;
                Debris s = Debris.Spawn(IceArt.Sparkle, p, 0.15f, Color.Lerp(c, Color.white, 0.3f),
                                        Layer, Order + 1);
                s.Velocity = d * VisualRandom.Range(3f, 6f);
                s.Growth = 3f;
                s.Drag = 3f;
                s.MaxLife = 0.45f;
                s.FadeStart = 0.4f;
            }
        }

        private static void ShrinkFx(Vector2 p, Color c, float k)
        {
            for (int i = 0; i < 2; i++)
            {
                // Shrink runs the grow effect backwards: rings start large, at 2.2k and 3.0k, and
                // have negative growth, with a short fade-in so they do not pop in at full size.
                Debris ring = Debris.Spawn(IceArt.Ring, p, (2.2f + i * 0.8f) * k,
                                           new Color(c.r, c.g, c.b, 0.75f), Layer, Order);
                ring.Growth = -2.6f;
                ring.MaxLife = 0.3f + i * 0.08f;
                ring.FadeIn = 0.06f;
            }
            // Debris flying inward.
            for (int i = 0; i < 6; i++)
            {
                Vector2 d = VisualRandom.InsideUnitCircle().normalized;
                // Each sparkle starts on a circle of radius 1.6k around the hit and moves toward
                // it at speed 5k, so with k = 1 it arrives in about 0.32s, near its 0.3s life.
                Debris s = Debris.Spawn(IceArt.Sparkle, p + d * 1.6f * k, 0.3f, Color.Lerp(c, Color.white, 0.3f),
                                        Layer, Order + 1);
                s.Velocity = -d * 5f * k;
                s.Growth = -2f;
                s.MaxLife = 0.3f;
                s.FadeStart = 0.5f;
            }
        }

        private static void CloneFx(Vector2 p, Vector2 normal, Color c, FrozenEntry entry)
        {
            // Two translucent ghost cubes flying out abreast of the bounce.
            Vector2 side = new Vector2(-normal.y, normal.x);
            // Ghost size follows the frozen cube's side, clamped to 0.8..3, so a side of 5 draws
            // at 3; without an entry a fixed 1.2 is used and the ghosts start at the hit point.
            float s = entry != null ? Mathf.Clamp((float)entry.CubeSide, 0.8f, 3f) : 1.2f;
            Vector2 center = entry != null ? (Vector2)entry.Position : p;
            // sgn takes only -1 and 1, giving two ghosts that fly in opposite directions along the
            // surface, both drifting out along the normal.
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                Debris ghost = Debris.Spawn(IceArt.Cube(s, 0), center, s / IceArt.CubeFrontFraction,
                                            new Color(c.r, c.g, c.b, 0.45f), Layer, Order - 1);
                ghost.Velocity = side * sgn * 3.5f + normal * 1.5f;
                ghost.Drag = 5f;
                ghost.MaxLife = 0.45f;
                ghost.FadeStart = 0.2f;
            }
        }

        private static void QuantumFx(Vector2 p, Color c, float k)
        {
            for (int i = 0; i < 12; i++)
            {
                // Twelve pixels scattered in a disc of radius 1.3k; every third one (i = 0, 3, 6,
                // 9) is white and the even-indexed ones pulse.
                Vector2 d = p + VisualRandom.InsideUnitCircle() * 1.3f * k;
                Debris px = Debris.Spawn(IceArt.Pixel, d, VisualRandom.Range(0.12f, 0.3f),
                                         i % 3 == 0 ? Color.white : new Color(c.r, c.g, c.b, 0.9f),
                                         Layer, Order + 1);
                px.MaxLife = VisualRandom.Range(0.08f, 0.3f);
                px.HangTime = 10f;
                px.Pulse = i % 2 == 0;
            }
        }

        private static void BeamFx(Vector2 p, Vector2 normal)
        {
            // The beam kind adds three steam puffs set 0.3 off the surface along the normal, each
            // jittered by up to 0.3.
            for (int i = 0; i < 3; i++)
                IceVisuals.SteamPuff(p + normal * 0.3f + VisualRandom.InsideUnitCircle() * 0.3f,
                                     0.7f, Layer, Order);
        }

        // -----------------------------------------------------------------------
        // Beam contact
        // -----------------------------------------------------------------------

        public static void OnBeamContact(Vector2 point, Vector2 normal, Vector2 outDir, Color color,
                                         float power, FrozenEntry entry)
        {
            // A lighter version of the ice-hit burst: melt sound, one steam puff, two sparks that
            // fall under gravity, and a water drop half the time.
            IceSounds.Play(IceSounds.Kind.Melt, 0.7f);
            IceVisuals.SteamPuff(point + normal * 0.3f + VisualRandom.InsideUnitCircle() * 0.25f, 0.6f, Layer, Order);
            for (int i = 0; i < 2; i++)
            {
                Vector2 dir = (outDir + VisualRandom.InsideUnitCircle() * 0.8f).normalized;
                Debris spark = Debris.Spawn(IceArt.Sparkle, point, VisualRandom.Range(0.2f, 0.35f),
                                            Color.Lerp(color, Color.white, 0.4f), Layer, Order + 1);
                spark.Velocity = dir * VisualRandom.Range(4f, 8f);
                spark.Gravity = 10f;
                spark.MaxLife = 0.3f;
                spark.FadeStart = 0.3f;
            }
            if (VisualRandom.Range(0f, 1f) < 0.5f)
                IceVisuals.WaterDrop(point + VisualRandom.InsideUnitCircle() * 0.3f, Layer, Order);

            // Reported to the entry as a Beam-kind hit, the same kind OnIceHit uses for beams.
            entry?.RayHitVisual(RayBounce.Kind.Beam, color, power);
        }

        // -----------------------------------------------------------------------
        // Beam glow
        // -----------------------------------------------------------------------

        /// <summary>
        /// Spawns a short-lived wide glow behind a powered ray segment. Fire and
        /// forget: nothing here touches sim state, and the object destroys itself.
        /// </summary>
        public static void Glow(Vector2 start, Vector2 dir, float dist, Color color, float power)
        {
            // Segments of length 0.01 or less get no glow object.
            if (dist <= 0.01f) return;
            // A fresh root object per segment; the RayGlowLine on it destroys the whole object
            // after its lifetime.
            GameObject go = new GameObject("MitarelMod_RayGlow");
            RayGlowLine line = go.AddComponent<RayGlowLine>();
            // Order - 2 places the glow beneath the impact debris, so it reads as light behind the
            // hit.
            line.Init(start, dir.normalized, dist, color, power, Layer, Order - 2);
        }
    }

    /// <summary>
    /// A wide bright stripe stretched along one beam segment, fading over
    /// ~0.4s. No raycast, no sim interaction — cosmetic only, auto-destroyed.
    /// </summary>
    internal sealed class RayGlowLine : MonoBehaviour
    {
        /// <summary>
        /// Lifetime in seconds, measured with scaled frame time.
        /// </summary>
        private const float Life = 0.4f;

        private SpriteRenderer outer;
        private SpriteRenderer core;
        private float age;
        private float thickness;
        private float outerAlpha;
        private float coreAlpha;
        private Color color;

        public void Init(Vector2 start, Vector2 dir, float dist, Color c, float power,
                         int layer, int order)
        {
            color = c;
            // Thicker with more power.
            thickness = 0.42f * (0.75f + 0.25f * power);
            // Alphas start at 0.18 and 0.32 for power 1 and add 0.12 per extra unit; the outer
            // caps at 0.45 from power 3.25 and the core at 0.6 from about power 3.33, and power
            // below 1 stays at the floor.
            outerAlpha = Mathf.Clamp(0.18f + 0.12f * (power - 1f), 0.18f, 0.45f);
            coreAlpha = Mathf.Clamp(0.32f + 0.12f * (power - 1f), 0.32f, 0.6f);
            // The object sits at the segment midpoint and is rotated to the direction's angle, so
            // the children's local x axis runs along the beam.
            transform.position = start + dir * dist * 0.5f;
            transform.rotation = Quaternion.Euler(0f, 0f,
                                                  Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);

            // Children scale x by dist over IceArt.BeamGlowLength; for example dist 6 with a
            // length of 2 gives a scale of 3.
            float length = dist / IceArt.BeamGlowLength;
            outer = Make("glow", layer, order, length);
            core = Make("core", layer, order + 1, length);
            // Applied once at age zero so the first rendered frame already has the right size and
            // color before Update runs.
            Apply();
        }

        private SpriteRenderer Make(string name, int layer, int order, float lengthScale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localScale = new Vector3(lengthScale, 1f, 1f);
            SpriteRenderer r = go.AddComponent<SpriteRenderer>();
            r.sprite = IceArt.BeamGlow;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            return r;
        }

        private void Apply()
        {
            // t runs from 0 to 1 over the lifetime and f = 1 - t² eases out: at 0.2s t is 0.5 and
            // the alphas are at 75%.
            float t = Mathf.Clamp01(age / Life);
            float f = 1f - t * t;
            // Only y is rewritten, keeping the length set in Make; the outer stripe thins to 70%
            // of thickness by the end, the core from 30% to 15%.
            Vector3 s = outer.transform.localScale;
            outer.transform.localScale = new Vector3(s.x, thickness * (1f - 0.3f * t), 1f);
            s = core.transform.localScale;
            core.transform.localScale = new Vector3(s.x, thickness * 0.3f * (1f - 0.5f * t), 1f);

            Color bright = Color.Lerp(color, Color.white, 0.25f);
            outer.color = new Color(bright.r, bright.g, bright.b, outerAlpha * f);
            // The core stays pure white, so its brightness comes only from its alpha.
            core.color = new Color(1f, 1f, 1f, coreAlpha * f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Once age reaches Life the object is destroyed without a final Apply.
            if (age >= Life)
            {
                Destroy(gameObject);
                return;
            }
            Apply();
        }
    }
}
