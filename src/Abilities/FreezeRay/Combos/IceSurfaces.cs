/*
 * Manages up to six slippery ice sheets that the freeze ray creates where it hits water, and draws
 * them. OnWaterHit either refreshes a sheet whose x position lies within the half-width of the
 * hit, or spawns a new pinned boulder there. Tick runs each sheet's countdown, which heat speeds
 * up. When a sheet runs out, it melts or shatters and is destroyed. Each sheet's SurfaceVisual
 * reads the Heat and Remaining01 values that Tick writes, then redraws the slab, cracks, glints
 * and steam every frame.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    // A thin slippery ice floe forms on the water where the ray hits and lasts for a while.
    // At most six exist at once; `SurfaceVisual` draws the slab down to the water line.
    internal static class IceSurfaces
    {
        private const int MaxSheets = 6;
        /// <summary>
        /// Kept in creation order, so index 0 is the oldest sheet and the last entry is the one
        /// Newest returns.
        /// </summary>
        private static readonly List<Sheet> sheets = new List<Sheet>();

        private sealed class Sheet
        {
            public StickyRoundedRectangle Platform;
            public FixTransform FixTrans;
            public Fix Remaining;
            public SurfaceVisual Visual;
            public int Layers = 1; // stacked hits, capped at 12
        }

        public static int Count => sheets.Count;

        public static StickyRoundedRectangle Newest =>
            sheets.Count > 0 ? sheets[sheets.Count - 1].Platform : null;

        // True for a platform that is one of these ice surfaces.
        public static bool IsSurface(StickyRoundedRectangle platform) => Find(platform) != null;

        // Re-fills a surface's time and stacks an ice layer (capped).
        // Returns false if `platform` isn't one.
        public static bool TryRefresh(StickyRoundedRectangle platform)
        {
            Sheet s = Find(platform);
            if (s == null) return false;
            // Refreshing resets the timer to the full IceSurfaceTime rather than adding to what is
            // left.
            s.Remaining = FreezeTuning.IceSurfaceTime;
            s.Layers = Mathf.Min(s.Layers + 1, RayBounce.MaxLayers);
            return true;
        }

        // How many ice layers this surface has accumulated (0 if `platform` isn't one).
        public static int LayersOf(StickyRoundedRectangle platform) => Find(platform)?.Layers ?? 0;

        public static void OnWaterHit(Vec2 waterHitPos)
        {
            // Space levels get no floes; the hit is ignored.
            if (Constants.isSpaceLevel) return;
            for (int i = 0; i < sheets.Count; i++)
            {
                Sheet s = sheets[i];
                if (s.FixTrans == null || s.FixTrans.IsDestroyed) continue;
                // Only horizontal distance is compared, and the first sheet in list order that
                // matches wins. A hit anywhere within IceSurfaceHalfWidth of a sheet's centre x
                // counts as the same sheet.
                if (Fix.Abs(s.FixTrans.position.x - waterHitPos.x) < FreezeTuning.IceSurfaceHalfWidth)
                {
                    s.Remaining = FreezeTuning.IceSurfaceTime;
                    s.Layers = Mathf.Min(s.Layers + 1, RayBounce.MaxLayers);   // each hit stacks a layer
                    return;
                }
            }
            // Reached only when no existing sheet was near enough to absorb the hit.
            Spawn(waterHitPos);
        }

        private static void Spawn(Vec2 waterHitPos)
        {
            // The oldest sheet is removed before the new one is created. If creation then fails,
            // the total drops by one.
            if (sheets.Count >= MaxSheets) Remove(sheets[0], false); // oldest one shatters to make room
            Fix h = FreezeTuning.IceSurfaceHalfHeight;
            // The centre sits h below WaterHeight + IceSurfaceTop, so that height is where the top
            // of the 2h-tall box lands.
            Vec2 center = new Vec2(waterHitPos.x, SceneBounds.WaterHeight + FreezeTuning.IceSurfaceTop - h);
            Boulder b = IceBoulders.Create(center, FreezeTuning.IceSurfaceHalfWidth, h,
                h * (Fix)0.5, pinned: true, PlatformType.SLIPPERY);
            if (b == null) return;
            Sheet sheet = new Sheet
            {
                Platform = b.GetComponent<StickyRoundedRectangle>(),
                FixTrans = b.GetComponent<FixTransform>(),
                Remaining = FreezeTuning.IceSurfaceTime,
            };
            // AddComponent runs SurfaceVisual.Awake at once, which finds the platform on the same
            // object and places the slab before the first frame.
            sheet.Visual = b.gameObject.AddComponent<SurfaceVisual>();
            sheets.Add(sheet);
            IceVisuals.FreezeBurst((Vector2)center, new Vector2((float)FreezeTuning.IceSurfaceHalfWidth * 2f, 1f),
                SurfaceVisual.Layer, 7);
            IceSounds.Play(IceSounds.Kind.Freeze);
        }

        private static void Remove(Sheet sheet, bool melted)
        {
            // The entry is dropped first, so a sheet whose platform is already gone still leaves
            // the list without effects.
            sheets.Remove(sheet);
            if (sheet.Platform == null || sheet.FixTrans == null || sheet.FixTrans.IsDestroyed) return;
            // Sheets that ran out under heat melt; all others shatter.
            if (melted)
            {
                IceVisuals.FloeMelt(sheet.Platform.transform.position, SurfaceVisual.Layer, 7);
                IceSounds.Play(IceSounds.Kind.Melt);
            }
            else
            {
                IceVisuals.ShatterPlatform(sheet.Platform);
                IceSounds.Play(IceSounds.Kind.Shatter);
            }
            IceBoulders.Destroy(sheet.Platform, pinned: true);
        }

        public static void Tick(Fix dt, bool timeStopped)
        {
            // Iterates backwards because both RemoveAt and Remove can delete the current entry
            // during the loop.
            for (int i = sheets.Count - 1; i >= 0; i--)
            {
                Sheet s = sheets[i];
                if (s.FixTrans == null || s.FixTrans.IsDestroyed) { sheets.RemoveAt(i); continue; }
                // While time is stopped, sheets keep their timers but destroyed ones are still
                // pruned.
                if (timeStopped) continue;
                // Heat at the sheet's spot speeds up its countdown.
                Fix heat = Heat.Any ? Heat.AtPlatform(s.Platform) : Fix.Zero;
                // Each step costs dt scaled by (1 + heat × IceSurfaceTime). For example, if
                // IceSurfaceTime were 4, heat 0.5 would drain 3·dt per step, so the sheet lasts a
                // third as long.
                s.Remaining -= dt + heat * FreezeTuning.IceSurfaceTime * dt;
                if (Heat.Any && Heat.IsPlatformBlasted(s.Platform))
                {   // blasted -> runs out at once and melts
                    // Raising heat to at least 1 makes the removal below count as a melt and
                    // pushes the visual tint to at least halfway.
                    heat = Fix.Max(heat, Fix.One);
                    s.Remaining = Fix.Zero;
                }
                if (s.Visual != null)
                {
                    // Heat of 2 or more maps to full melting tint; heat of 1 gives 0.5.
                    s.Visual.Heat = Mathf.Clamp01((float)heat / 2f);
                    s.Visual.Remaining01 = Mathf.Clamp01((float)(s.Remaining / FreezeTuning.IceSurfaceTime));
                }
                // A sheet that runs out with any heat melts; a sheet that simply expires cold
                // shatters.
                if (s.Remaining <= Fix.Zero) Remove(s, melted: heat > Fix.Zero);
            }
        }

        // Forgets all sheets (the platforms themselves are not destroyed).
        public static void ResetAll() => sheets.Clear();

        private static Sheet Find(StickyRoundedRectangle platform)
        {
            if (platform == null) return null;
            for (int i = 0; i < sheets.Count; i++)
                if (sheets[i].Platform == platform) return sheets[i];
            return null;
        }
    }

    // Renders a thin icy slab over its surface: a tiled bar that reaches from the platform's
    // top down to just below the water line, follows the platform and tints with heat.
    internal sealed class SurfaceVisual : MonoBehaviour
    {
        /// <summary>
        /// Base sorting order for the slab. The shine and edge bits draw at +1, and the glints and
        /// steam at +2.
        /// </summary>
        public const int Order = 5;
        public float Heat;              // 0 frozen .. 1 melting
        public float Remaining01 = 1f;
        private StickyRoundedRectangle platform;
        private SpriteRenderer slab;
        private SpriteRenderer shine;
        private readonly List<EdgeBit> edgeBits = new List<EdgeBit>();
        private readonly List<SpriteRenderer> cracks = new List<SpriteRenderer>();
        private int crackStage;
        private float halfW, halfH, twinkleTimer, steamTimer;
        /// <summary>
        /// A negative value means the slab sprite has not been assigned yet; Follow builds it on
        /// the first successful call.
        /// </summary>
        private float lastRadius = -1f;

        public static int Layer => SortingLayer.NameToID("Default");

        private void Awake()
        {
            platform = GetComponent<StickyRoundedRectangle>();
            // The slab object is not parented to the platform. Follow therefore sets its world
            // pose every frame, and OnDestroy has to remove it by hand.
            var go = new GameObject("MitarelMod_IceSurface");
            slab = go.AddComponent<SpriteRenderer>();
            slab.drawMode = SpriteDrawMode.Tiled;
            slab.tileMode = SpriteTileMode.Continuous;
            slab.sortingLayerID = Layer;
            slab.sortingOrder = Order;

            // A thin bright line along the top face.
            GameObject sg = new GameObject("Shine");
            shine = sg.AddComponent<SpriteRenderer>();
            // Child of the slab, so it moves with it and is destroyed with it.
            sg.transform.SetParent(go.transform, false);
            shine.sprite = IceArt.Pixel;
            shine.sortingLayerID = Layer;
            shine.sortingOrder = Order + 1;
            // Small ice bits along both side edges, three per side.
            for (int e = 0; e < 6; e++)
            {
                GameObject eb = new GameObject("EdgeBit");
                var er = eb.AddComponent<SpriteRenderer>();
                er.transform.SetParent(go.transform, false);
                // Even-numbered bits use the small cube sprite and odd-numbered ones a random
                // chunk. Bits 0–2 sit on the left edge and 3–5 on the right.
                er.sprite = e % 2 == 0 ? IceArt.SmallCube : IceArt.RandomChunk();
                er.sortingLayerID = Layer;
                er.sortingOrder = Order + 1;
                edgeBits.Add(new EdgeBit
                {
                    Ren = er,
                    Side = e < 3 ? -1f : 1f,
                    Up = VisualRandom.Range(-0.2f, 0.8f),
                    Scale = VisualRandom.Range(0.3f, 0.45f),
                    Angle = VisualRandom.Range(-30f, 30f),
                });
            }

            Follow();
        }

        private void OnDestroy()
        {
            if (slab != null) Destroy(slab.gameObject);
        }

        private void Follow()
        {
            var rr = platform != null ? platform.rr : null;
            if (rr == null || slab == null || platform.IsDestroyed || rr.IsDestroyed) return;
            Vec2 extents = rr.CalcExtents();
            float radius = Mathf.Max(0.05f, (float)rr.radius);
            if (lastRadius < 0f)
            {   // the slab sprite is built once
                slab.sprite = IceArt.IceSlab(0.25f);
                lastRadius = radius;
            }
            // The full half-width includes the rounded corner radius, so the slab covers the
            // platform's visible outline.
            halfW = (float)extents.x + radius;

            Transform rt = transform;
            float topWorld = rt.position.y + (float)extents.y + radius;
            // The bottom is forced at least 0.25 below the water line. For example, with water at
            // 0 and the platform spanning 0 to 0.2, the slab runs from −0.25 to 0.2, giving halfH
            // 0.225 and a centre y of −0.025.
            float bottomWorld = Mathf.Min(rt.position.y - (float)extents.y - radius,
                (float)SceneBounds.WaterHeight - 0.25f);
            halfH = (topWorld - bottomWorld) * 0.5f;
            slab.size = new Vector2(2 * halfW, 2 * halfH);
            slab.transform.SetPositionAndRotation(
                new Vector3(rt.position.x, (topWorld + bottomWorld) * 0.5f, 0f),
                rt.rotation);
            // At Heat 0 the tint is slightly brighter than white; at Heat 1 it turns warm and 15%
            // transparent.
            var tint = Color.Lerp(new Color(1.15f, 1.15f, 1.15f, 1f), new Color(1f, 0.85f, 0.72f, 0.85f), Heat);
            slab.color = tint;
            if (shine != null)
            {
                shine.transform.localPosition = new Vector3(0f, halfH - 0.06f, 0f);
                shine.transform.localScale = new Vector3(2 * halfW * 0.94f, 0.07f, 1f);
                shine.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.9f, 0.5f, Heat));
            }
            foreach (var eb in edgeBits)
            {
                // Up is a fraction of halfH measured from the slab centre, so bits range from just
                // below the middle to near the top.
                eb.Ren.transform.localPosition = new Vector3(eb.Side * (halfW - 0.1f), halfH * eb.Up, 0f);
                eb.Ren.transform.localRotation = Quaternion.Euler(0f, 0f, eb.Angle);
                eb.Ren.transform.localScale = Vector3.one * eb.Scale;
                eb.Ren.color = tint;
            }
        }

        private void LateUpdate()
        {
            if (slab == null) return;
            // Follow resets the slab's position each frame, so the trembling offset below never
            // builds up.
            Follow();   // after FixedUpdate moved the platform

            // A crack appears as the remaining time drops below 60%, 35% and 15%;
            // below 15% the slab also trembles.
            int stage = Remaining01 > 0.6f ? 0 : Remaining01 > 0.35f ? 1 : Remaining01 > 0.15f ? 2 : 3;
            // The loop catches up when several thresholds are crossed in one frame. For example, a
            // drop from 0.7 to 0.3 adds stages 1 and 2 together.
            while (crackStage < stage)
            {
                crackStage++;
                IceCracks.Add(slab.transform, halfW, halfH, 2,
                    slab.sortingLayerID, slab.sortingOrder + 1, cracks);
            }
            if (stage >= 3)
                slab.transform.position += (Vector3)(VisualRandom.InsideUnitCircle() * 0.03f);

            twinkleTimer -= Time.deltaTime;   // lively surface glints
            if (twinkleTimer <= 0f)
            {
                // Glints appear every 0.15–0.35 s at a random x within 85% of the half-width,
                // halfway up the upper half of the slab.
                twinkleTimer = VisualRandom.Range(0.15f, 0.35f);
                IceVisuals.Twinkle(slab.transform.position +
                    new Vector3(VisualRandom.Range(-0.85f, 0.85f) * halfW, halfH * 0.5f, 0f),
                    VisualRandom.Range(0.35f, 0.6f), slab.sortingLayerID, slab.sortingOrder + 2);
            }
            // Without meaningful heat the steam timer is left as it is, so the first wisp appears
            // on the first heated frame once the timer has run out.
            if (Heat <= 0.01f) return;
            // While heat melts it, steam wisps rise off its surface (faster the hotter it gets).
            steamTimer -= Time.deltaTime;
            if (steamTimer <= 0f)
            {
                // The interval shrinks from 0.2 s when cold toward 0.05 s at full heat.
                steamTimer = Mathf.Lerp(0.2f, 0.05f, Heat);
                IceVisuals.SteamWisp(slab.transform.position +
                    new Vector3(VisualRandom.Range(-0.8f, 0.8f) * halfW, halfH, 0f), 1f,
                    slab.sortingLayerID, slab.sortingOrder + 2);
            }
        }

        /// <summary>
        /// Random placement of one decorative bit, fixed when it is created. Side is ±1 for the
        /// edge, and Up is a fraction of halfH.
        /// </summary>
        private sealed class EdgeBit
        {
            public SpriteRenderer Ren;
            public float Side, Up, Scale, Angle;
        }
    }
}
