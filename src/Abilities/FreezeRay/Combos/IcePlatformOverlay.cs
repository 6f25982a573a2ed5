/*
 * Draws a frost layer over a rounded platform and keeps it matched to the platform's size, rim
 * radius, position and rotation on every LateUpdate. Create builds the overlay. For Frost it also
 * adds a cold aura, a platform tint, icicles under the rim, crystals on top and a burst. Regrow
 * and Flash are short pulses that destroy themselves, and Collapse is driven from outside through
 * SetCollapse. Callers steer a Frost overlay with SetLevel, SetRemaining, SetHeat and AddDigMark,
 * and end it with Finish (a timed fade) or Remove. Follow must run before UpdateLook, because the
 * sizes, sprite and edge placement it sets are what UpdateLook and BottomEdge read.
 */
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    internal sealed class IcePlatformOverlay : MonoBehaviour
    {
        /// <summary>
        /// Frost lives until Finish or Remove. Regrow lasts RegrowSeconds and Flash lasts
        /// FlashSeconds, after which LateUpdate destroys them. Collapse only changes when
        /// SetCollapse is called.
        /// </summary>
        public enum Mode { Frost, Regrow, Flash, Collapse }

        /// <summary>
        /// Besides the length of the fade after Finish, SetLevel also uses this value to widen the
        /// spacing of the extra crystals it adds.
        /// </summary>
        private const float FadeOutSeconds = 0.4f;
        private const float RegrowSeconds = 0.80f;
        private const float FlashSeconds = 0.18f;
        private const float IcicleGrowSeconds = 0.35f;

        private StickyRoundedRectangle platform;
        private SpriteRenderer platformRenderer;
        private Color platformOriginalColor;
        private bool tinted;
        private SpriteRenderer ren;
        private SpriteRenderer sheen;
        /// <summary>
        /// A negative value means no fade is running. Finish sets it to 0, LateUpdate advances it,
        /// and at FadeOutSeconds the overlay is destroyed.
        /// </summary>
        private float fadeOut = -1f;
        private Mode mode;
        private float age;
        /// <summary>
        /// The rim radius the current frost sprite was built for. While it is still -1, before
        /// Follow has read a radius, BottomEdge falls back to 0.05.
        /// </summary>
        private float lastRadius = -1f;
        private float halfW;
        private float halfH;
        private float twinkleTimer;
        private float dripTimer;
        /// <summary>
        /// Heat value set by SetHeat and used as a 0..1 blend factor. Above 0.01 it drives dripping
        /// and steam; below 0.3 it allows mist. It also warms the tint, shrinks the crystals and
        /// dims the aura.
        /// </summary>
        private float heat;
        /// <summary>
        /// How many of the three time-out crack stages from SetRemaining have been added. It only
        /// ever rises.
        /// </summary>
        private int timeCrackStage;
        private int level = 1;
        /// <summary>
        /// Starts well past IcicleGrowSeconds, so at level 1 no grow-in runs: the lerp in
        /// UpdateLook is already at its end, giving scale 1.
        /// </summary>
        private float levelAge = 10f;
        private float icicleFrom = 1f;
        /// <summary>
        /// along is the icicle's x divided by halfW, so PlaceEdgeIce can stretch the icicles with
        /// the platform. baseScale is a random per-icicle size.
        /// </summary>
        private readonly System.Collections.Generic.List<(Transform t, float baseScale, float along)> icicles = new System.Collections.Generic.List<(Transform, float, float)>();
        /// <summary>
        /// delay is the age at which the crystal starts to pop in. Until then its scale stays zero.
        /// </summary>
        private readonly System.Collections.Generic.List<(Transform t, float size, float delay, float along)> crystals = new System.Collections.Generic.List<(Transform, float, float, float)>();
        private Transform marks;
        /// <summary>
        /// The half sizes the marks layer had at creation. Follow scales the marks layer by the
        /// current half size over these, so cracks and dig marks stretch with the platform.
        /// </summary>
        private float marksHalfW;
        private float marksHalfH;
        /// <summary>
        /// The sizes the edge ice was last laid out for. Follow compares against them so
        /// PlaceEdgeIce runs only when the shape changes.
        /// </summary>
        private float placedHalfW = -1f;
        private float placedHalfH = -1f;
        private float placedRadius = -1f;
        private ColdAura aura;
        private float mistTimer;
        private readonly System.Collections.Generic.List<SpriteRenderer> cracks = new System.Collections.Generic.List<SpriteRenderer>();
        private readonly System.Collections.Generic.List<SpriteRenderer> digMarks = new System.Collections.Generic.List<SpriteRenderer>();
        /// <summary>
        /// Cap on dig marks. When it is reached, AddDigMark destroys the oldest mark first.
        /// </summary>
        private const int MaxDigMarks = 160;
        private int collapseCracks;
        private float collapse01;
        /// <summary>
        /// Both tables are indexed by level clamped to 0..3. Levels 0 and 1 have no sheen, so the
        /// sheen child is only created from level 2 up.
        /// </summary>
        private static readonly float[] SheenByLevel = { 0f, 0f, 0.22f, 0.38f };
        private static readonly float[] IcicleByLevel = { 1.0f, 1.0f, 1.35f, 1.70f };

        public static IcePlatformOverlay Create(StickyRoundedRectangle platform,
                                                Mode mode)
        {
            // The overlay is its own object rather than a child of the platform. Follow copies the
            // platform's position and rotation every frame instead.
            var go = new GameObject("MitarelMod_IcePlatform");
            var overlay = go.AddComponent<IcePlatformOverlay>();
            overlay.platform = platform;
            overlay.platformRenderer = platform.GetComponent<SpriteRenderer>();
            overlay.mode = mode;

            overlay.ren = go.AddComponent<SpriteRenderer>();
            overlay.ren.drawMode = SpriteDrawMode.Sliced;
            overlay.ren.tileMode = SpriteTileMode.Continuous;
            // Drawn two orders above the platform so the frost covers it. With no platform
            // renderer it falls back to layer 0, order 50.
            overlay.ren.sortingLayerID = overlay.platformRenderer != null
                ? overlay.platformRenderer.sortingLayerID : 0;
            overlay.ren.sortingOrder = overlay.platformRenderer != null
                ? overlay.platformRenderer.sortingOrder + 2 : 50;

            // Follow runs now so halfW, halfH, the sprite and the radius are set before the marks,
            // aura and edge ice are sized from them.
            overlay.Follow();

            var marksGo = new GameObject("Marks");
            marksGo.transform.SetParent(go.transform, worldPositionStays: false);
            overlay.marks = marksGo.transform;
            // Floored at 0.05 so the scale ratio Follow computes never divides by zero.
            overlay.marksHalfW = Mathf.Max(0.05f, overlay.halfW);
            overlay.marksHalfH = Mathf.Max(0.05f, overlay.halfH);

            if (mode == Mode.Frost)
            {
                // The aura sits one order below the platform so it glows from behind it. Without a
                // platform renderer it goes four orders below the frost.
                overlay.aura = ColdAura.Add(go.transform,
                    new Vector2(overlay.halfW * 2f, overlay.halfH * 2f),
                    overlay.ren.sortingLayerID,
                    overlay.platformRenderer != null
                        ? overlay.platformRenderer.sortingOrder - 1
                        : overlay.ren.sortingOrder - 4,
                    0.34f);
                overlay.TintPlatform(true);
                overlay.AddIcicles();
                overlay.AddTopCrystals();
                IceVisuals.FreezeBurst(go.transform.position,
                    new Vector2(overlay.halfW * 2f, overlay.halfH * 2f),
                    overlay.ren.sortingLayerID, overlay.ren.sortingOrder + 2,
                    go.transform.eulerAngles.z);
            }
            overlay.UpdateLook();
            return overlay;
        }

        public void Finish(bool melted)
        {
            // Unity's overloaded == makes a destroyed component compare equal to null, so calls
            // after destruction do nothing. A second Finish is ignored because fadeOut is already
            // running.
            if (this == null || fadeOut >= 0f) return;
            fadeOut = 0f;
            if (!melted)
            {
                // Not melted: the ice shatters.
                if (mode == Mode.Frost && platform != null
                    && !platform.IsDestroyed)
                    IceVisuals.ShatterPlatform(platform);
                return;
            }
            // Melting releases four steam puffs near the upper part of the ice and eight drops
            // along the bottom. Offsets are rotated by the overlay's rotation so they follow a
            // tilted platform.
            var t = transform;
            for (int i = 0; i < 4; i++)
                IceVisuals.SteamPuff(t.position + t.rotation
                    * new Vector3(VisualRandom.Range(-halfW, halfW) * 0.8f,
                                  halfH * 0.3f, 0f),
                    0.6f, ren.sortingLayerID, ren.sortingOrder + 2);
            for (int i = 0; i < 8; i++)
                IceVisuals.WaterDrop(t.position + t.rotation
                    * new Vector3(VisualRandom.Range(-halfW, halfW) * 0.8f,
                                  -halfH, 0f),
                    ren.sortingLayerID, ren.sortingOrder + 1);
        }

        public void Remove()
        {
            // Destroying the object also destroys every child (edge ice, marks, sheen, aura), and
            // OnDestroy puts back the platform's colour.
            if (this != null) Destroy(gameObject);
        }

        public void SetLevel(int newLevel)
        {
            if (this == null || newLevel == level) return;
            // The old icicle size is where the grow-in starts.
            icicleFrom = IcicleByLevel[Mathf.Clamp(level, 0, 3)];
            // Compares the unclamped request with the old level; only then is level clamped to
            // 1..3.
            bool grew = newLevel > level;
            level = Mathf.Clamp(newLevel, 1, 3);
            levelAge = 0f;
            // Only a rise adds crystals, larger and sparser with each level, and timed from the
            // current age so they pop in now. Level 2 gives size x1.35 and spacing 2.1; level 3
            // gives x1.7 and 2.5, matching IcicleByLevel.
            if (grew) AddTopCrystals(1f + IcicleGrowSeconds * (level - 1), 1.3f + FadeOutSeconds * level, age);
            if (level >= 3) AddCracks();
            IceVisuals.FreezeBurst(transform.position,
                new Vector2(halfW * 2f, halfH * 2f),
                ren.sortingLayerID, ren.sortingOrder + 2,
                transform.eulerAngles.z);
        }

        public void SetCollapse(float progress01)
        {
            if (this == null || mode != Mode.Collapse) return;
            collapse01 = progress01;
            // Progress maps to a crack stage from 1 to 3. For example 0 gives 1, 0.4 gives 1 + 1 =
            // 2, and 0.7 or more gives 3. Stages are only ever added.
            int needed = Mathf.Min(3, 1 + Mathf.FloorToInt(progress01 * 3f));
            while (collapseCracks < needed)
            {
                collapseCracks += 1;
                // Each new stage adds a crack set with more strands (3, then 4, then 5) and a
                // crack sound whose second argument rises with the stage.
                IceCracks.Add(MarksParent(), marksHalfW, marksHalfH, 2 + collapseCracks,
                    ren.sortingLayerID, ren.sortingOrder + 2, cracks);
                IceSounds.Play(IceSounds.Kind.Crack, 0.6f + 0.2f * collapseCracks);
                // Chunks shaking off the rim as it gives way, falling off.
                var pt = transform;
                // Sheds 6, 8, then 10 pieces at stages 1, 2 and 3. They alternate between small
                // cubes and random chunks, start on the bottom rim and fall with gravity, spin and
                // fade.
                for (int i = 0; i < 4 + collapseCracks * 2; i++)
                {
                    float along = VisualRandom.Range(-halfW, halfW) * 0.9f;
                    var shake = Debris.Spawn(i % 2 == 0 ? IceArt.SmallCube : IceArt.RandomChunk(),
                        pt.position + pt.rotation * new Vector3(along, BottomEdge(along), 0f),
                        VisualRandom.Range(0.15f, 0.3f), Color.white,
                        ren.sortingLayerID, ren.sortingOrder + 1);
                    shake.Velocity = new Vector2(VisualRandom.Range(-1f, 1f),
                                                 VisualRandom.Range(-2f, 0f));
                    shake.Gravity = 18f;
                    shake.Spin = VisualRandom.Range(-120f, 120f);
                    shake.MaxLife = 0.7f;
                    shake.FadeStart = 0.6f;
                }
            }
        }

        /// <summary>
        /// Returns zero when every icicle and crystal sits exactly where PlaceEdgeIce would put it.
        /// Otherwise it returns the largest miss found, either the distance from the rim-based
        /// height or how far a piece sits past the side.
        /// </summary>
        internal float DebugEdgeGap()
        {
            float worst = 0f;
            foreach (var (t, _, along) in icicles)
            {
                if (t == null) continue;
                var lp = t.localPosition;
                // The worse of how far it sits off its edge and how far it
                // pokes past the side.
                float distFromEdge = Mathf.Abs(lp.y - (BottomEdge(lp.x) + 0.08f));
                worst = Mathf.Max(worst, distFromEdge,
                                  Mathf.Abs(lp.x) - halfW);
            }
            foreach (var (t, _, __, ___) in crystals)
            {
                if (t == null) continue;
                var lp = t.localPosition;
                // Crystals are measured against the top rim, which is the bottom rim mirrored,
                // lifted by 0.06.
                worst = Mathf.Max(worst, Mathf.Abs(lp.y - (-BottomEdge(lp.x) - 0.06f)),
                                  Mathf.Abs(lp.x) - halfW);
            }
            return worst;
        }

        private Transform MarksParent()
            => marks != null ? marks : transform;

        public void SetRemaining(float remaining01)
        {
            if (this == null || mode != Mode.Frost) return;
            // Maps remaining time to a stage. Above 0.6 gives 0, 0.5 gives 1, 0.2 gives 2, and
            // 0.15 or below gives 3. Each stage reached adds a two-strand crack set once.
            int needed = remaining01 > 0.6f ? 0 : remaining01 > 0.35f ? 1 : remaining01 > 0.15f ? 2 : 3;
            while (timeCrackStage < needed)
            {
                timeCrackStage += 1;
                IceCracks.Add(MarksParent(), marksHalfW, marksHalfH, 2, ren.sortingLayerID,
                    ren.sortingOrder + 2, cracks);
            }
        }

        public void SetHeat(float value)
        {
            if (this != null) heat = value;
        }

        private void TintPlatform(bool on)
        {
            if (platformRenderer == null) return;
            if (on && !tinted)
            {
                // The original colour is saved only on the first tint, so turning it on twice
                // can't save an already frosted colour. Turning it off restores exactly that saved
                // colour.
                platformOriginalColor = platformRenderer.color;
                platformRenderer.color = IceVisuals.Frosted(platformOriginalColor,
                    RegrowSeconds);
                tinted = true;
            }
            else if (!on && tinted)
            {
                platformRenderer.color = platformOriginalColor;
                tinted = false;
            }
        }

        private void AddIcicles()
        {
            float width = halfW * 2f;
            // One icicle per 0.45 units of width, between 2 and 80. For example, width 3 gives
            // round(6.67) = 7.
            int count = Mathf.Clamp(Mathf.RoundToInt(width / 0.45f), 2, 80);
            for (int i = 0; i < count; i++)
            {
                // The icicles are spread evenly over the middle 80% of the width, using the 0.8
                // held in RegrowSeconds as the factor, with a jitter of ±0.15.
                float along = Mathf.Lerp(-halfW * RegrowSeconds, halfW * RegrowSeconds,
                    count == 1 ? 0.5f : i / (float)(count - 1))
                    + VisualRandom.Range(-0.15f, 0.15f);
                var go = new GameObject("Icicle");
                go.transform.SetParent(transform, worldPositionStays: false);
                // Hung 0.08 above the rim's height at that x, so their tops tuck under the frost
                // edge.
                go.transform.localPosition =
                    new Vector3(along, BottomEdge(along) + 0.08f, 0f);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = IceArt.Icicle;
                sr.sortingLayerID = ren.sortingLayerID;
                sr.sortingOrder = ren.sortingOrder - 1;
                // along is divided by halfW here, floored at 0.05, so it is stored as a fraction
                // of the width.
                icicles.Add((go.transform, VisualRandom.Range(0.7f, 1.25f), along / Mathf.Max(0.05f, halfW)));
            }
        }

        private void AddTopCrystals(float sizeMul = 1f, float spacing = 0.85f, float delayFrom = 0f)
        {
            float width = halfW * 2f;
            // One crystal per spacing units of width, between 2 and 48. For example, width 3 at
            // the default 0.85 gives round(3.53) = 4.
            int count = Mathf.Clamp(Mathf.RoundToInt(width / spacing), 2, 48);
            for (int i = 0; i < count; i++)
            {
                float t = count == 1 ? 0.5f : i / (float)(count - 1);
                float along = Mathf.Lerp(-halfW * 0.82f, halfW * 0.82f, t)
                    + VisualRandom.Range(-0.2f, 0.2f);
                var go = new GameObject("Crystal");
                go.transform.SetParent(transform, worldPositionStays: false);
                // The top rim is the bottom rim mirrored, so negating BottomEdge and subtracting
                // 0.06 seats the crystal on the top edge.
                go.transform.localPosition = new Vector3(
                    along, -BottomEdge(along) - 0.06f, 0f);
                go.transform.localRotation =
                    Quaternion.Euler(0f, 0f, VisualRandom.Range(-28f, 28f));
                // Starts at zero scale. UpdateLook pops it in once age passes its delay.
                go.transform.localScale = Vector3.zero;
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = IceArt.Shard;
                sr.sortingLayerID = ren.sortingLayerID;
                sr.sortingOrder = ren.sortingOrder + 1;
                // Every third crystal (i % 3 == 1) is 1.3 times larger. Delays run left to right
                // over 0.25 s, plus a random 0 to 0.08.
                crystals.Add((go.transform, VisualRandom.Range(0.2f, 0.36f)
                    * (i % 3 == 1 ? 1.3f : 1f) * sizeMul,
                    delayFrom + t * 0.25f + VisualRandom.Range(0f, 0.08f), along / Mathf.Max(0.05f, halfW)));
            }
        }

        public void AddDigMark(Vector3 world, float angleDeg, float width)
        {
            // Marks are only added to live Frost ice, not once it has started to fade.
            if (this == null || mode != Mode.Frost || fadeOut >= 0f) return;
            // Works as a ring buffer. Only the dot renderer is stored, but destroying its object
            // also removes its edge lines and any crack, since those are its children.
            if (digMarks.Count >= MaxDigMarks)
            {
                if (digMarks[0] != null) Destroy(digMarks[0].gameObject);
                digMarks.RemoveAt(0);
            }

            var go = new GameObject("DigMark");
            // The world position is kept while parenting, so the mark stays where the cut was even
            // though the marks layer is scaled. z is then forced to 0.
            go.transform.SetParent(MarksParent(), worldPositionStays: true);
            go.transform.position = new Vector3(world.x, world.y, 0f);
            go.transform.rotation =
                Quaternion.Euler(0f, 0f, angleDeg + VisualRandom.Range(-6f, 6f));
            go.transform.localScale =
                new Vector3(width * 1.5f, width * 1.25f, 1f);

            // A dark blue dot where the icing was carved.
            var mark = go.AddComponent<SpriteRenderer>();
            mark.sprite = IceArt.Dot;
            // Only the first frame shows this colour, because UpdateLook repaints every dig mark
            // each frame.
            mark.color = new Color(0.06f, 0.24f, 0.62f, 0.75f);
            mark.sortingLayerID = ren.sortingLayerID;
            mark.sortingOrder = ren.sortingOrder + 1;
            digMarks.Add(mark);

            // Two small white lines either side of where the icing was carved.
            for (int side = -1; side <= 1; side += 2)
            {
                var edge = new GameObject("DigEdge");
                edge.transform.SetParent(go.transform, worldPositionStays: false);
                // In the mark's own space the lines sit 0.36 above and below centre, so they scale
                // with the mark's width.
                edge.transform.localPosition = new Vector3(0f, side * 0.36f, 0f);
                edge.transform.localScale = new Vector3(
                    VisualRandom.Range(0.5f, 0.8f), 0.32f, 1f);
                var lr = edge.AddComponent<SpriteRenderer>();
                lr.sprite = IceArt.Line;
                lr.color = new Color(0.9f, 0.98f, 1f, 0.7f);
                lr.sortingLayerID = ren.sortingLayerID;
                lr.sortingOrder = ren.sortingOrder + 2;
            }

            // Now and then the cut makes a crack running out from under it.
            if (VisualRandom.Range(0f, 1f) < 0.35f)
            {
                // The crack points 40 to 140 degrees to one side of the cut, or mirrored to the
                // other side, so it never runs along the cut.
                float crackAngle = VisualRandom.Range(0f, 1f) < 0.5f
                           ? VisualRandom.Range(40f, 140f)
                           : VisualRandom.Range(-140f, -40f);
                var crack = new GameObject("DigCrack");
                crack.transform.SetParent(go.transform, worldPositionStays: false);
                Vector2 dir = new Vector2(
                    Mathf.Cos(crackAngle * Mathf.Deg2Rad),
                    Mathf.Sin(crackAngle * Mathf.Deg2Rad));
                float len = VisualRandom.Range(0.6f, 1.2f);
                // Moved out by half its length along its direction, so the line starts at the
                // mark's centre.
                crack.transform.localPosition =
                    dir * (len * 0.5f);
                crack.transform.localRotation = Quaternion.Euler(0f, 0f, crackAngle);
                crack.transform.localScale = new Vector3(len, 0.22f, 1f);
                var cr = crack.AddComponent<SpriteRenderer>();
                cr.sprite = IceArt.Line;
                cr.color = new Color(0.85f, 0.96f, 1f, 0.75f);
                cr.sortingLayerID = ren.sortingLayerID;
                cr.sortingOrder = ren.sortingOrder + 2;
            }
        }

        private void AddCracks()
        {
            IceCracks.Add(MarksParent(), marksHalfW, marksHalfH, 5, ren.sortingLayerID, ren.sortingOrder + 2, cracks);
        }

        /// <summary>Height of the bottom edge (the capsule rim) at this point along.</summary>
        private float BottomEdge(float x)
        {
            float r = Mathf.Max(0.05f, lastRadius);
            float dx = Mathf.Max(0f, Mathf.Abs(x) - (halfW - r));
            return -(halfH - r) - Mathf.Sqrt(Mathf.Max(0f, r * r - dx * dx));
        }

        private void OnDestroy()
        {
            // Puts back the platform's colour however the overlay ends, including Remove and the
            // platform vanishing.
            TintPlatform(false);
        }

        private void LateUpdate()
        {
            if (platform == null || platform.IsDestroyed)
            {
                // The overlay can't outlive its platform: it removes itself as soon as the
                // platform is gone.
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime;
            age += dt;
            levelAge += dt;
            if (fadeOut >= 0f)
            {
                fadeOut += dt;
                if (fadeOut >= FadeOutSeconds)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            // The short pulses end by age alone, without Finish.
            if ((mode == Mode.Regrow && age >= RegrowSeconds)
                || (mode == Mode.Flash && age >= FlashSeconds))
            {
                Destroy(gameObject);
                return;
            }

            Follow();
            UpdateLook();

            // Everything below is Frost-only ambience and stops once the fade begins.
            if (mode != Mode.Frost || fadeOut >= 0f) return;

            // Little flecks of light going over the frost now and then.
            twinkleTimer -= dt;
            if (twinkleTimer <= 0f)
            {
                // Higher levels twinkle more often. At level 3 the gap is 0.04 to 0.1 s.
                twinkleTimer = VisualRandom.Range(0.12f, 0.30f) / level;
                var pt = transform;
                IceVisuals.Twinkle(pt.position + pt.rotation * new Vector3(
                        VisualRandom.Range(-halfW, halfW) * 0.9f,
                        VisualRandom.Range(-halfH, halfH) * 0.8f, 0f),
                    VisualRandom.Range(0.45f, 0.8f),
                    ren.sortingLayerID, ren.sortingOrder + 3);
            }

            // Cold breath: a puff now and then rolling along the platform.
            mistTimer -= dt;
            if (mistTimer <= 0f && heat < 0.3f)
            {
                // Wider platforms mist more often. For example, halfW 6 divides the gap by 2.1.
                // The divisor stays between 1 and 4.
                mistTimer = VisualRandom.Range(0.2f, 0.4f) / Mathf.Clamp(halfW * 0.35f, 1f, 4f);
                var mt = transform;
                float along = VisualRandom.Range(-halfW, halfW) * 0.85f;
                IceVisuals.Mist(mt.position + mt.rotation *
                                new Vector3(along, BottomEdge(along), 0f),
                    1.1f, ren.sortingLayerID, ren.sortingOrder - 1);
            }

            // Melt water while the beam plays on it, or once the time-out
            // cracks have spread.
            if (heat > 0.01f || timeCrackStage >= 2)
            {
                dripTimer -= dt;
                if (dripTimer <= 0f)
                {
                    // When heated, the gap shrinks from 0.2 to 0.04 as heat rises (heat 0.5 gives
                    // 0.12). Otherwise it is 0.25 at crack stage 3 or 0.55 at stage 2, and only
                    // that value is divided by max(1, halfW*0.4).
                    dripTimer = heat > 0.01f
                        ? Mathf.Lerp(0.2f, 0.04f, heat)
                        : (timeCrackStage >= 3 ? 0.25f : 0.55f)
                          / Mathf.Max(1f, halfW * 0.4f);
                    var t = transform;
                    float along = VisualRandom.Range(-halfW, halfW) * 0.8f;
                    IceVisuals.WaterDrop(t.position + t.rotation *
                                         new Vector3(along,
                                             BottomEdge(along), 0f),
                                         ren.sortingLayerID, ren.sortingOrder + 1);
                    // Heated ice also lets off a steam wisp from the top on about 40% of drips.
                    if (heat > 0.01f && VisualRandom.Range(0f, 1f) < 0.4f)
                        IceVisuals.SteamWisp(t.position + t.rotation *
                                             new Vector3(VisualRandom.Range(-halfW, halfW) * 0.8f,
                                                         halfH, 0f), 1.2f,
                                             ren.sortingLayerID, ren.sortingOrder + 2);
                }
            }
        }

        private void Follow()
        {
            var rr = platform.rr;
            if (rr == null) return;
            var extents = rr.CalcExtents();
            // Floored at 0.05 so the sprite and rim maths never work with a zero or negative
            // radius.
            float radius = Mathf.Max(0.05f, (float)rr.radius);
            // The frost sprite depends on the radius, so it is only rebuilt when the radius
            // actually changes. The sheen shares the same sprite.
            if (!Mathf.Approximately(radius, lastRadius))
            {
                ren.sprite = IceArt.PlatformFrost(radius);
                if (sheen != null) sheen.sprite = ren.sprite;
                lastRadius = radius;
            }
            // The extents exclude the rounding, so the radius is added to get the full half size.
            halfW = (float)extents.x + radius;
            halfH = (float)extents.y + radius;
            ren.size = new Vector2(halfW * 2f, halfH * 2f);
            if (sheen != null) sheen.size = ren.size;

            var pt = platform.transform;
            transform.SetPositionAndRotation(
                new Vector3(pt.position.x, pt.position.y, 0f), pt.rotation);
            if (marks != null)
                marks.localScale = new Vector3(halfW / marksHalfW,
                                               halfH / marksHalfH, 1f);
            if (aura != null) aura.SetSize(new Vector2(halfW * 2f, halfH * 2f));
            // The edge ice is laid out again only when width, height or radius has changed.
            if (!Mathf.Approximately(halfW, placedHalfW)
                || !Mathf.Approximately(halfH, placedHalfH)
                || !Mathf.Approximately(radius, placedRadius))
                PlaceEdgeIce();
        }

        /// <summary>Keeps the icicles and crystals on the edge as it moves.</summary>
        private void PlaceEdgeIce()
        {
            placedHalfW = halfW;
            placedHalfH = halfH;
            // This records the radius the sprite was built for, which Follow has just set.
            placedRadius = lastRadius;
            foreach (var (t, _, along) in icicles)
            {
                if (t == null) continue;
                // Turns the stored fraction back into x at the current width before looking up the
                // rim height.
                float along2 = along * halfW;
                t.localPosition = new Vector3(along2,
                    BottomEdge(along2) + 0.08f, 0f);
            }
            foreach (var (t, _, __, along) in crystals)
            {
                if (t == null) continue;
                float along2 = along * halfW;
                t.localPosition = new Vector3(along2,
                    -BottomEdge(along2) - 0.06f, 0f);
            }
        }

        private void UpdateLook()
        {
            switch (mode)
            {
                case Mode.Regrow:
                {
                    // Regrow scales up from 0.8 to 1 in its first third while alpha falls as 1 -
                    // t². Halfway, alpha is 0.75.
                    float t = Mathf.Clamp01(age / RegrowSeconds);
                    float alpha = 1f - t * t;
                    transform.localScale = Vector3.one
                        * Mathf.Lerp(0.80f, 1.0f, Mathf.Clamp01(t * 3f));
                    // Colour values above 1 brighten the sprite.
                    ren.color = new Color(1.3f, 1.3f, 1.3f, alpha);
                    return;
                }
                case Mode.Flash:
                {
                    // Flash swells by 12% and fades linearly over its 0.18 s.
                    float t = Mathf.Clamp01(age / FlashSeconds);
                    transform.localScale = Vector3.one * Mathf.Lerp(1.0f, 1.12f, t);
                    ren.color = new Color(1.5f, 1.5f, 1.5f, 1f - t);
                    return;
                }
                case Mode.Collapse:
                {
                    // The top is melting away as it caves in.
                    float p = collapse01;
                    // As progress goes from 0 to 1, alpha rises from 0.25 to 0.8 and the colour
                    // brightens to 1.4.
                    ren.color = new Color(1f + 0.4f * p, 1f + 0.4f * p, 1f + 0.4f * p,
                                          0.25f + 0.55f * p);
                    return;
                }
            }
            // Frost: grows when the hit starts, twinkles, then everything
            // fades when the freeze ends.
            float growT = Mathf.Clamp01(age / IcicleGrowSeconds);
            // Fades in over 0.25 s, then shimmers between 0.84 and 1.0. During a fade it is scaled
            // down to zero by the end of FadeOutSeconds.
            float live = Mathf.Clamp01(age / 0.25f) * (0.92f + 0.08f * Mathf.Sin(age * 5f));
            if (fadeOut >= 0f) live *= 1f - fadeOut / FadeOutSeconds;
            // Heat blends the frost toward a warm tint and dims the aura by up to 70%.
            var warm = Color.Lerp(Color.white, new Color(1f, 0.88f, 0.78f, 1f), heat);
            ren.color = new Color(warm.r, warm.g, warm.b, live);
            if (aura != null) aura.Fade = live * (1f - heat * 0.7f);

            float sheenA = SheenByLevel[Mathf.Clamp(level, 0, 3)] * live;
            // The sheen is created the first time its alpha is positive, which means level 2 or
            // above. It is never removed, just set transparent.
            if (sheenA > 0f && sheen == null)
            {
                var sgo = new GameObject("Sheen");
                sgo.transform.SetParent(transform, worldPositionStays: false);
                sheen = sgo.AddComponent<SpriteRenderer>();
                sheen.drawMode = SpriteDrawMode.Sliced;
                sheen.tileMode = SpriteTileMode.Continuous;
                sheen.sprite = ren.sprite;
                sheen.size = ren.size;
                sheen.sortingLayerID = ren.sortingLayerID;
                sheen.sortingOrder = ren.sortingOrder + 1;
            }
            if (sheen != null) sheen.color = new Color(1f, 1f, 1f, sheenA);

            float t2 = Mathf.Clamp01(levelAge / IcicleGrowSeconds);
            float levelScale = Mathf.Lerp(icicleFrom, IcicleByLevel[Mathf.Clamp(level, 0, 3)], t2);
            // Counter-rotates the icicles against the platform's tilt, up to 50 degrees, so they
            // keep hanging roughly downward.
            float freezeAng = Mathf.Clamp(Mathf.DeltaAngle(transform.eulerAngles.z, 0f), -50f, 50f);
            int index = 0;
            foreach (var (t, baseScale, _) in icicles)
            {
                if (t == null) continue;
                t.localRotation = Quaternion.Euler(0f, 0f,
                    freezeAng + (index++ * 37 % 9 - 4));
                t.localScale = new Vector3(
                    baseScale * 1.5f, baseScale * growT * levelScale, 1f);
                t.GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, live);
            }
            float crystalLevel = Mathf.Lerp(icicleFrom, IcicleByLevel[Mathf.Clamp(level, 0, 3)], t2);
            foreach (var (t, baseSize, delay, _) in crystals)
            {
                if (t == null) continue;
                // Each crystal pops in over 0.2 s once age passes its delay, and overshoots
                // through EaseOutBack. Heat shrinks it to as little as half size.
                float pop = Mathf.Clamp01((age - delay) / 0.2f);
                float s = baseSize * (pop <= 0f ? 0f : EaseOutBack(pop)) * crystalLevel
                          * Mathf.Lerp(1f, 0.5f, heat);
                t.localScale = new Vector3(s * 1.6f, s, 1f);
                t.GetComponent<SpriteRenderer>().color = new Color(1f, 1f, 1f, live);
            }
            foreach (var c in cracks)
            {
                if (c == null) continue;
                // Cracks whose red channel is above 0.9 keep 0.95 of live as alpha, and others
                // 0.85, so all of them fade together with the frost.
                var col = c.color; col.a = (col.r > 0.9f ? 0.95f : 0.85f) * live; c.color = col;
            }
            // The cuts in the icing fade along with it.
            foreach (var c in digMarks)
            {
                if (c != null) c.color = new Color(0.15f, 0.42f, 0.9f, 0.55f * live);
            }
            // The platform tint is removed halfway through the 0.4 s fade, before the frost has
            // fully disappeared.
            if (fadeOut >= 0f && fadeOut >= 0.2f) TintPlatform(false);
        }

        /// <summary>
        /// Goes from 0 to 1 with an overshoot that peaks near 1.1 at about t 0.58, then settles
        /// back to 1.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            const float s = 1.70158f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }
    }
}
