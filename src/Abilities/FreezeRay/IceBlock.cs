/*
 * Builds and animates an ice casing around a frozen game object. Create makes a new root object,
 * and Init measures the target, picks a cube or ring shape and spawns child sprite renderers for
 * the block, glow, skin copy and pop-in decorations. Each LateUpdate re-centres on the target,
 * advances age and calls UpdateVisual. UpdateVisual stacks grow-in easing, ice scale, melt or
 * heat, and short struggle, ray and bounce effects onto one position, scale and tint, then writes
 * them to the body and decorations. The shared FrozenEntry supplies duration, remaining time,
 * heat, crack stage and ice scale, read every frame. Struggle, SetLayers, RayHit and Bounce
 * trigger one-off effects, and Finish spawns an end effect once and destroys the object, after
 * which all of them return early.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay.Combos;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Unity drives LateUpdate on this component; the `this == null` checks in the public methods
    /// catch a component that has already been destroyed.
    /// </summary>
    internal sealed class IceBlock : MonoBehaviour
    {
        /// <summary>
        /// Object targets get a glaze on their own renderer and a cube size from the entry; Player
        /// and Melting get a translucent copy of the target sprite; Melting ties melting to
        /// remaining time instead of heat.
        /// </summary>
        public enum Style { Player, Object, Melting }
        /// <summary>
        /// None matches no case in Finish, so it only destroys the ice without spawning anything.
        /// </summary>
        public enum EndEffect { None, Shatter, Thaw, Melted, BigShatter }
        /// <summary>
        /// Ring is chosen only for teleport indicators; every other target gets Cube.
        /// </summary>
        private enum Shape { Cube, Ring }

        /// <summary>
        /// Cube width finishes at 45% of this (about 0.144 s) while height uses the full 0.32 s;
        /// Ambient effects wait until it has passed.
        /// </summary>
        private const float GrowSeconds = 0.32f;
        /// <summary>
        /// Also reused in HeatLook as the slowest drip interval at low heat.
        /// </summary>
        private const float DecoPopSeconds = 0.18f;
        /// <summary>
        /// Reused beyond the skin: glaze and aura alpha, glow base alpha, fastest steam interval
        /// and the height spread of final water drops.
        /// </summary>
        private const float SkinAlpha = 0.30f;

        private FrozenEntry entry;
        private Transform target;
        private SpriteRenderer targetRenderer;
        private Style style;
        private Shape shape;
        private Vector2 size;
        /// <summary>
        /// Last known centre; kept unchanged once the target is destroyed so the ice stays where it
        /// was.
        /// </summary>
        private Vector3 center;

        /// <summary>
        /// Seconds since creation; drives grow-in easing, decoration pop timing and the sine
        /// pulses.
        /// </summary>
        private float age;
        private float dripTimer;
        private float twinkleTimer;
        private float mistTimer;
        /// <summary>
        /// Eased toward entry.Heat01 at 4 per second so glow and tint fade rather than snap.
        /// </summary>
        private float heatShown;
        /// <summary>
        /// Only ever increases, so a block that started melting under heat stays shrunk after the
        /// heat goes away.
        /// </summary>
        private float meltShown;
        private float steamTimer;
        /// <summary>
        /// Eased toward entry.IceScale at 3 per second; a change from 1 to 2 takes about a third of
        /// a second.
        /// </summary>
        private float iceScaleShown = 1f;
        /// <summary>
        /// Set once by Finish; stops LateUpdate and makes every public method a no-op.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Sampled once in Init; decides whether water drops get a floor height and whether melting
        /// leaves a puddle.
        /// </summary>
        private bool grounded;
        private int sortingLayerId;
        /// <summary>
        /// Base order; other renderers are offset from it, e.g. aura -4, skin -2, glow +2, dust +3,
        /// twinkles +4.
        /// </summary>
        private int sortingOrder;

        /// <summary>
        /// Parent of the block and decorations; its localScale carries the animated scale, while
        /// glow and skin hang off the root and are not squashed by it.
        /// </summary>
        private Transform body;
        private SpriteRenderer block;
        private SpriteRenderer glow;
        private SpriteRenderer skin;
        /// <summary>
        /// One translucent copy of the block per extra layer, at most four.
        /// </summary>
        private readonly List<SpriteRenderer> layerShells = new List<SpriteRenderer>();
        private readonly List<Deco> decorations = new List<Deco>();
        private readonly List<SpriteRenderer> cracks = new List<SpriteRenderer>();
        private readonly List<IceGlaze> glazes = new List<IceGlaze>();
        /// <summary>
        /// Number of crack sets already added by AddCrystalCracks.
        /// </summary>
        private int crackStageShown;
        /// <summary>
        /// Highest crack stage whose sound has played, so each stage sounds once and only when the
        /// stage rises.
        /// </summary>
        private int crackStageHeard;

        /// <summary>
        /// -1 means inactive; a trigger sets it to 0, UpdateVisual advances it by dt and resets it
        /// to -1 when the effect ends.
        /// </summary>
        private float bounceAge = -1f;
        private float struggleAge = -1f;
        private float rayAge = -1f;
        private RayBounce.Kind rayKind;
        private Color rayColor;
        private float rayPower;

        /// <summary>
        /// Scale is the full size, Delay the age at which popping starts, OnTop makes it shrink
        /// with melt, and Width stretches x only.
        /// </summary>
        private sealed class Deco
        {
            public SpriteRenderer Ren;
            public float Scale, Delay;
            public bool OnTop;
            public float Width = 1f;
        }

        /// <summary>
        /// The ice is a separate root object, not a child of the target; it follows the target by
        /// repositioning itself every LateUpdate.
        /// </summary>
        public static IceBlock Create(FrozenEntry entry, GameObject target, Style style)
        {
            var go = new GameObject("MitarelMod_Ice");
            var ice = go.AddComponent<IceBlock>();
            ice.Init(entry, target, style);
            return ice;
        }

        private void Init(FrozenEntry entry, GameObject targetGo, Style style)
        {
            this.entry = entry;
            this.style = style;
            target = targetGo.transform;
            targetRenderer = FindMainRenderer(targetGo);
            var hole = targetGo.GetComponent<BlackHole>();
            bool isTeleport = targetGo.GetComponent<TeleportIndicator>() != null;
            bool isRevive = targetGo.GetComponent<RevivePositionIndicator>() != null;
            // Shape must be known before CurrentCenter, since rings centre on the transform
            // instead of the sprite bounds.
            shape = isTeleport ? Shape.Ring : Shape.Cube;
            size = MeasureSize(entry, targetGo, targetRenderer, style);
            center = CurrentCenter();
            var phys = targetGo.GetComponent<PlayerPhysics>();
            grounded = phys != null && phys.IsGrounded();
            // Sorting values are set before any NewRenderer call because NewRenderer copies them
            // onto each new renderer.
            sortingLayerId = targetRenderer != null ? targetRenderer.sortingLayerID : 0;
            // +20 draws the ice above the target; without a renderer a fixed order of 100 is used.
            sortingOrder = targetRenderer != null ? targetRenderer.sortingOrder + 20 : 100;
            transform.position = center;

            body = new GameObject("Body").transform;
            body.SetParent(transform, false);

            // Players and melting blocks get a sprite copy that follows the target; black holes
            // are skipped.
            if (style != Style.Object && targetRenderer != null && hole == null)
            {
                skin = NewRenderer("Skin", transform, targetRenderer.sprite, sortingOrder - 2);
                if (IceGlaze.Silhouette != null) skin.sharedMaterial = IceGlaze.Silhouette;
                skin.color = new Color(0.8f, 0.95f, 1f, SkinAlpha);
            }
            // Objects glaze their own renderer instead; black holes and revive indicators get
            // neither skin nor glaze.
            if (style == Style.Object && hole == null && !isRevive && targetRenderer != null)
            {
                glazes.Add(IceGlaze.Add(targetRenderer, SkinAlpha));
            }

            // Glow starts fully transparent; only heat or the Melting style raise its alpha.
            glow = NewRenderer("Glow", transform, IceArt.Glow, sortingOrder + 2);
            glow.color = new Color(1f, 0.55f, 0.15f, 0f);
            if (shape == Shape.Cube && hole == null)
                ColdAura.Add(transform, size, sortingLayerId, sortingOrder - 4, SkinAlpha);

            switch (shape)
            {
                case Shape.Cube:
                    block = NewRenderer("Block", body, IceArt.IceCube, sortingOrder);
                    // Dividing by IceArt.CubeFrontFraction makes that fraction of the sprite span
                    // the measured size.
                    block.transform.localScale = new Vector3(size.x / IceArt.CubeFrontFraction,
                                                             size.y / IceArt.CubeFrontFraction, 1f);
                    AddCubeDecorations();
                    break;
                case Shape.Ring:
                    // Twelve shards on a radius of 0.55 of the width, each about a fifth of the
                    // width.
                    AddRing(size.x * 0.55f, 12, size.x * 0.2f, true);
                    break;
            }

            if (hole != null)
            {
                // The core gem is white when the hole's mass is negative.
                AddHoleCore(hole.GetMass() < Fix.Zero);
            }
            if (targetGo.GetComponent<Missile>() != null)
            {
                AddFrozenFlame();
            }

            IceVisuals.FreezeBurst(center, size, sortingLayerId, sortingOrder + 3);
            // Applies the first frame at age 0: cube width 0, height 0.12 of full, and dt 0 skips
            // drips, steam and ambient effects.
            UpdateVisual(0f);
        }

        /// <summary>
        /// Decorations start at zero scale; UpdateDecorations grows them once age passes Delay.
        /// Icicles are stretched 1.35 wide, shards 1.7, others 1.
        /// </summary>
        private Deco AddDeco(Sprite sprite, Vector3 localPos, float angle, float scale,
                             float delay, int orderOffset, bool onTop)
        {
            var r = NewRenderer(sprite == IceArt.Icicle ? "Icicle" : "Shard",
                                body, sprite, sortingOrder + orderOffset);
            r.transform.localPosition = localPos;
            r.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            r.transform.localScale = Vector3.zero;
            var deco = new Deco
            {
                Ren = r, Scale = scale, Delay = delay, OnTop = onTop,
                Width = sprite == IceArt.Icicle ? 1.35f : sprite == IceArt.Shard ? 1.7f : 1f
            };
            decorations.Add(deco);
            return deco;
        }

        private void AddCubeDecorations()
        {
            float shortest = Mathf.Min(size.x, size.y);
            // Caps decoration size at 4 so very large blocks do not get oversized shards.
            float unit = Mathf.Min(shortest, 4f);
            // Sits just above the top edge, 40% into the depth band of the cube sprite.
            float topY = size.y * 0.5f + size.y * IceArt.CubeDepthFraction * 0.4f;

            // Shards along the top; e.g. a width of 3 gives round(3.16) = 3, clamped to 3..14. t
            // spreads them left to right and fans their angle from 22° to -22°.
            int top = Mathf.Clamp(Mathf.RoundToInt(size.x / 0.95f), 3, 14);
            for (int i = 0; i < top; i++)
            {
                float t = top == 1 ? 0.5f : (float)i / (top - 1);
                float fx = Mathf.Lerp(-0.4f, 0.38f, t) + VisualRandom.Range(-0.03f, 0.03f);
                float angle = Mathf.Lerp(22f, -22f, t) + VisualRandom.Range(-12f, 12f);
                // Every third shard starting at index 1 is 30% larger.
                float scale = unit * VisualRandom.Range(0.26f, 0.48f) * (i % 3 == 1 ? 1.3f : 1f);
                AddDeco(IceArt.Shard, new Vector3(fx * size.x, topY - scale * 0.05f, 0f), angle, scale,
                        0.1f + t * DecoPopSeconds, 1, true);
            }

            // Side shards, left (-1) then right (+1), pointing outward; the right side is placed
            // farther out than the left.
            for (int side = -1; side <= 1; side += 2)
            {
                // Two shards per side when the shorter dimension exceeds 2.5, otherwise one.
                int count = shortest > 2.5f ? 2 : 1;
                for (int i = 0; i < count; i++)
                {
                    float fy = VisualRandom.Range(-0.25f, 0.3f) * size.y;
                    float fx = side * (side > 0 ? 0.59183675f : 0.5f) * size.x;
                    AddDeco(IceArt.Shard, new Vector3(fx, fy, 0f),
                            side > 0 ? -90f + VisualRandom.Range(-25f, 25f)
                                     : 90f + VisualRandom.Range(-25f, 25f),
                            unit * VisualRandom.Range(0.16f, 0.28f), DecoPopSeconds + i * 0.05f, -1, false);
                }
            }

            // Small cubes on top; e.g. a width of 3 gives round(2.73) = 3, clamped to 2..8.
            int topCubes = Mathf.Clamp(Mathf.RoundToInt(size.x / 1.1f), 2, 8);
            for (int i = 0; i < topCubes; i++)
            {
                float fx = VisualRandom.Range(-0.38f, 0.3f);
                AddDeco(IceArt.SmallCube,
                        new Vector3(fx * size.x, topY - 0.08f * unit, 0f),
                        VisualRandom.Range(-12f, 12f), unit * VisualRandom.Range(0.32f, 0.52f),
                        0.12f + VisualRandom.Range(0f, 0.15f), 2, true);
            }
            // One small cube at each bottom corner, popping early at 0.08 s.
            for (int side = -1; side <= 1; side += 2)
            {
                AddDeco(IceArt.SmallCube,
                        new Vector3(side * (0.5f + VisualRandom.Range(0f, 0.08f)) * size.x,
                                    -0.5f * size.y, 0f),
                        VisualRandom.Range(-8f, 8f), unit * VisualRandom.Range(0.3f, 0.42f), 0.08f, 2, false);
            }

            // Icicles along the bottom edge; e.g. a width of 3 gives 5, clamped to 3..32.
            int hang = Mathf.Clamp(Mathf.RoundToInt(size.x / 0.6f), 3, 32);
            for (int i = 0; i < hang; i++)
            {
                float t = hang == 1 ? 0.5f : (float)i / (hang - 1);
                float fx = Mathf.Lerp(-0.42f, 0.42f, t) + VisualRandom.Range(-0.02f, 0.02f);
                AddDeco(IceArt.Icicle, new Vector3(fx * size.x, -0.47f * size.y, 0f),
                        VisualRandom.Range(-5f, 5f), unit * VisualRandom.Range(0.2f, 0.42f),
                        0.15f + VisualRandom.Range(0f, 0.2f), -1, false);
            }
        }

        /// <summary>
        /// Angles are offset by half a step, so 12 shards sit at 15°, 45°, and so on. Each rotates
        /// by angle-90 when outward, or angle+90 otherwise, and pops 0.02 s after the previous one.
        /// </summary>
        private void AddRing(float radius, int count, float scale, bool outward)
        {
            for (int i = 0; i < count; i++)
            {
                float angle = (i + 0.5f) / count * 360f;
                Vector2 dir = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                AddDeco(IceArt.Shard, dir * radius, outward ? angle - 90f : angle + 90f,
                        scale * VisualRandom.Range(0.85f, 1.15f), 0.05f + i * 0.02f, 2, false);
            }
        }

        /// <summary>
        /// The core is registered as a Deco so it pops in and takes the tint like the other
        /// decorations; UpdateDecorations overwrites the scale set here.
        /// </summary>
        private void AddHoleCore(bool white)
        {
            var core = NewRenderer("Core", body, IceArt.CoreGem(white), sortingOrder - 1);
            core.transform.localScale = Vector3.one * size.x * 0.48f;
            decorations.Add(new Deco { Ren = core, Scale = size.x * 0.48f, Delay = 0f });
            // Eight outward shards around the core, their size clamped to 0.3..2.
            AddRing(size.x * 0.78f, 8, Mathf.Clamp(size.x * 0.18f, 0.3f, 2f), true);
        }

        /// <summary>
        /// Points the shards along the flame: by default the target's down direction, or the
        /// direction to the flame animator when it is offset noticeably. Three shards fan ±22° and
        /// are spaced sideways, with the middle one larger.
        /// </summary>
        private void AddFrozenFlame()
        {
            if (target == null) return;
            var m = target.GetComponent<Missile>();
            Vector2 dir = -(Vector2)target.up;
            if (m != null && m.flameAnimator != null)
            {
                var d = (Vector2)m.flameAnimator.transform.position - (Vector2)target.position;
                if (d.sqrMagnitude > 0.0001f) dir = d.normalized;
            }
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            Vector2 outward = dir * size.y * 0.42f;
            float gap = Mathf.Min(size.x, 4f);
            for (int i = -1; i <= 1; i++)
                AddDeco(IceArt.Shard,
                        outward + new Vector2(-dir.y, dir.x) * i * gap * 0.12f,
                        angle - 90f + i * 22f, gap * (i == 0 ? 0.4f : 0.28f), 0.12f, 2, false);
        }

        /// <summary>
        /// Copies the current sortingLayerId, so it must not be called before Init sets that field.
        /// </summary>
        private SpriteRenderer NewRenderer(string name, Transform parent, Sprite sprite, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sortingLayerID = sortingLayerId;
            r.sortingOrder = order;
            return r;
        }

        /// <summary>
        /// Preference order: a renderer tagged PlayerSprite (the object itself included), then the
        /// object's own renderer, then the first renderer with a sprite that is not an ice glaze;
        /// null if none match.
        /// </summary>
        private static SpriteRenderer FindMainRenderer(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<SpriteRenderer>())
                if (r.CompareTag("PlayerSprite")) return r;
            var own = go.GetComponent<SpriteRenderer>();
            if (own != null) return own;
            foreach (var r in go.GetComponentsInChildren<SpriteRenderer>())
                if (r.sprite != null && !IceGlaze.IsGlaze(r)) return r;
            return null;
        }

        /// <summary>
        /// Frozen objects use the entry's cube side divided by IceScale, since the scale is applied
        /// again at draw time. Other objects use the largest collider side ×1.7, clamped 0.9..4
        /// (radius 1 → 3.4). Players take the larger of sprite and collider per axis, ×1.6 and
        /// ×1.65, clamped; e.g. 1×1.5 gives 2.1×2.475.
        /// </summary>
        private static Vector2 MeasureSize(FrozenEntry entry, GameObject go, SpriteRenderer ren, Style style)
        {
            if (style == Style.Object && entry is FrozenObject frozen)
            {
                float side = (float)frozen.CubeSide / Mathf.Max(0.01f, (float)frozen.IceScale);
                return new Vector2(side, side);
            }
            // Collider lookup order is circle, then box, then rounded rect; zero when none is
            // present.
            Vector2 collider = Vector2.zero;
            var circle = go.GetComponent<DPhysicsCircle>();
            var box = go.GetComponent<DPhysicsBox>();
            var rounded = go.GetComponent<DPhysicsRoundedRect>();
            if (circle != null)
            {
                float d = (float)circle.radius * 2f;
                collider = new Vector2(d, d);
            }
            else if (box != null)
            {
                Vec2 ext = box.CalcExtents();
                collider = new Vector2((float)ext.x * 2f, (float)ext.y * 2f);
            }
            else if (rounded != null)
            {
                Vec2 ext = rounded.CalcExtents();
                float inset = (float)rounded.radius;
                // A rounded rect reaches its extents plus the corner radius on each side.
                collider = new Vector2(((float)ext.x + inset) * 2f, ((float)ext.y + inset) * 2f);
            }

            if (style == Style.Object)
            {
                // Falls back to the sprite bounds when there is no collider, then to 1×1.
                Vector2 obj = collider.sqrMagnitude > 0.0001f ? collider :
                    (ren != null && ren.sprite != null ? (Vector2)ren.bounds.size : Vector2.one);
                float s = Mathf.Clamp(Mathf.Max(obj.x, obj.y) * 1.7f, 0.9f, 4f);
                return new Vector2(s, s);
            }

            Vector2 visual = ren != null && ren.sprite != null ? (Vector2)ren.bounds.size
                                                               : collider;
            Vector2 span = new Vector2(Mathf.Max(visual.x, collider.x), Mathf.Max(visual.y, collider.y));
            return new Vector2(Mathf.Clamp(span.x * 1.6f, 2.1f, 6.5f),
                               Mathf.Clamp(span.y * 1.65f, 2f, 6.5f));
        }

        /// <summary>
        /// Cubes centre on the sprite bounds, rings on the transform; a destroyed target leaves the
        /// last centre in place.
        /// </summary>
        private Vector3 CurrentCenter()
        {
            if (target == null) return center;
            if (targetRenderer != null && targetRenderer.sprite != null && shape != Shape.Ring)
                return targetRenderer.bounds.center;
            return target.position;
        }

        /// <summary>
        /// Returns 0, read as fully melted, when the duration is not positive.
        /// </summary>
        private float Remaining01()
        {
            float d = (float)entry.Duration;
            return d > 0f ? Mathf.Clamp01((float)entry.Remaining / d) : 0f;
        }

        /// <summary>
        /// Running in LateUpdate lets the ice follow the target after its own movement in the same
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            if (finished) return;
            center = CurrentCenter();
            age += Time.deltaTime;
            UpdateVisual(Time.deltaTime);
        }

        /// <summary>
        /// Effects stack in a fixed order on pos, scale and tint: grow-in, ice scale, melt or heat,
        /// struggle, ray, bounce. The results are written once at the end.
        /// </summary>
        private void UpdateVisual(float dt)
        {
            float grow = Mathf.Clamp01(age / GrowSeconds);
            // Cube width snaps out with a cubic ease while height overshoots with a back ease from
            // 12%; rings scale both axes with the back ease.
            float sx = shape == Shape.Cube ? EaseOutCubic(Mathf.Clamp01(age / (GrowSeconds * 0.45f)))
                                           : EaseOutBack(grow);
            float sy = shape == Shape.Cube ? Mathf.Lerp(0.12f, 1f, EaseOutBack(grow))
                                           : EaseOutBack(grow);
            var pos = center;
            var scale = new Vector3(sx, sy, 1f);
            // Shifts down by half the missing height so the cube's bottom stays put while it grows
            // upward.
            if (shape == Shape.Cube) pos.y -= size.y * (1f - sy) * 0.5f;
            var tint = Color.white;

            iceScaleShown = Mathf.MoveTowards(iceScaleShown, (float)entry.IceScale, dt * 3f);
            scale *= iceScaleShown;

            int displayStage = entry.CrackStage;
            float melt = 0f;
            if (style == Style.Melting)
            {
                // Rises from 0 to 1 as remaining time runs out.
                melt = 1f - Remaining01();
                ApplyMelt(melt, ref pos, ref scale, ref tint);
                float pulse = 0.85f + 0.15f * Mathf.Sin(age * 18f);
                glow.transform.position = new Vector3(pos.x, pos.y, 0f);
                glow.transform.localScale = Vector3.one *
                    Mathf.Lerp(0.8f, 1.8f, melt) * Mathf.Max(size.x, size.y);
                glow.color = new Color(1f, 0.5f, 0.1f, (SkinAlpha + 0.6f * melt) * pulse);
                Drip(dt, pos, scale, Mathf.Lerp(0.2f, 0.04f, melt), 0.5f);
                // A melting block shows stage 2 cracks after the halfway point and never plays
                // crack sounds.
                displayStage = melt > 0.5f ? 2 : 0;
                // Past 75% melt the block shakes harder, up to 0.075 at full melt.
                if (melt > 0.75f)
                    pos += (Vector3)(VisualRandom.InsideUnitCircle() * (melt - 0.75f) * 0.3f);
            }
            else
            {
                // Cracked blocks tremble: 0.06 at stage 3, 0.025 at stage 2.
                if (displayStage >= 2)
                    pos += (Vector3)(VisualRandom.InsideUnitCircle() *
                                     (displayStage == 3 ? 0.06f : 0.025f));
                melt = HeatLook(dt, ref pos, ref scale, ref tint);
                if (displayStage > crackStageHeard)
                {
                    crackStageHeard = displayStage;
                    IceSounds.Play(IceSounds.Kind.Crack, 0.45f + 0.15f * displayStage);
                }
            }

            // A 0.2 s squash that decays linearly: up to 7% wider, 7% shorter and jittering 0.14.
            if (struggleAge >= 0f)
            {
                struggleAge += dt;
                float k = 1f - Mathf.Clamp01(struggleAge / 0.2f);
                pos += (Vector3)(VisualRandom.InsideUnitCircle() * 0.14f * k);
                scale.x *= 1f + 0.07f * k;
                scale.y *= 1f - 0.07f * k;
                if (k <= 0f) struggleAge = -1f;
            }

            // A 0.45 s effect whose pop peaks at 0.225 s; e.g. Grow with power 2 peaks at 1.24×
            // scale.
            if (rayAge >= 0f)
            {
                rayAge += dt;
                float t = Mathf.Clamp01(rayAge / 0.45f);
                float pop = Mathf.Sin(t * Mathf.PI);
                float fade = 1f - t;
                float power = Mathf.Clamp(rayPower, 1f, 2.5f);
                switch (rayKind)
                {
                    case RayBounce.Kind.Grow: scale *= 1f + 0.12f * power * pop; break;
                    case RayBounce.Kind.Shrink: scale *= 1f - 0.10f * power * pop; break;
                    case RayBounce.Kind.Quantum:
                        if (VisualRandom.Range(0f, 1f) < 0.6f * fade)
                            pos += (Vector3)(VisualRandom.InsideUnitCircle() * 0.15f);
                        if (VisualRandom.Range(0f, 1f) < 0.35f * fade) tint.a *= 0.35f;
                        break;
                    case RayBounce.Kind.Clone:
                        pos.x += Mathf.Sin(rayAge * 70f) * 0.06f * fade; break;
                }
                // Pulls the tint halfway toward a lightened ray colour, fading over the effect
                // while keeping alpha.
                var hue = Color.Lerp(rayColor, Color.white, 0.35f);
                tint = Color.Lerp(tint, new Color(hue.r, hue.g, hue.b, tint.a), 0.5f * fade);
                if (t >= 1f) rayAge = -1f;
            }

            // One damped sine period over 0.35 s: first shorter and wider, then taller and
            // narrower.
            if (bounceAge >= 0f)
            {
                bounceAge += dt;
                float t = Mathf.Clamp01(bounceAge / 0.35f);
                float wobble = Mathf.Sin(t * Mathf.PI * 2f) * (1f - t);
                scale.y *= 1f - 0.28f * wobble;
                scale.x *= 1f + 0.18f * wobble;
                if (t >= 1f) bounceAge = -1f;
            }

            // Ambient effects wait for the grow-in to finish and skip zero-length frames.
            if (dt > 0f && grow >= 1f) Ambient(dt, pos);

            transform.position = new Vector3(pos.x, pos.y, 0f);
            body.localScale = scale;
            if (block != null)
            {
                if (shape == Shape.Cube)
                    block.sprite = IceArt.Cube(size.x * iceScaleShown, displayStage);
                else AddCrystalCracks(displayStage);
                block.color = tint;
                // Shells copy the block sprite each frame so their cracks match, with a bluish
                // tint at 32% of the block alpha.
                foreach (var shell in layerShells)
                {
                    if (shell == null) continue;
                    shell.sprite = block.sprite;
                    shell.color = new Color(0.8f * tint.r, 0.95f * tint.g, tint.b,
                                            0.32f * tint.a);
                }
            }
            UpdateDecorations(tint, melt);
            UpdateSkin();
        }

        /// <summary>
        /// Restarts the squash and throws dust, three chunks flung outward and upward, and a
        /// twinkle.
        /// </summary>
        public void Struggle()
        {
            if (this == null || finished) return;
            struggleAge = 0f;
            Vector3 at = transform.position;
            IceVisuals.IceDust(at, size, 10, sortingLayerId, sortingOrder + 3);
            for (int i = 0; i < 3; i++)
            {
                Vector2 dir = VisualRandom.InsideUnitCircle().normalized;
                var chunk = Debris.Spawn(IceArt.RandomChunk(),
                    at + (Vector3)(dir * size.x * 0.45f),
                    VisualRandom.Range(0.25f, 0.4f), Color.white,
                    sortingLayerId, sortingOrder + 3);
                chunk.Velocity = dir * VisualRandom.Range(3f, 6f) + Vector2.up * 2f;
                chunk.Gravity = 20f;
                chunk.Spin = VisualRandom.Range(-300f, 300f);
                chunk.MaxLife = 0.5f;
                chunk.FadeStart = 0.5f;
            }
            IceVisuals.Twinkle(at + (Vector3)(VisualRandom.InsideUnitCircle() * size.x * 0.4f),
                               0.7f, sortingLayerId, sortingOrder + 4);
        }

        /// <summary>
        /// Keeps layers-1 shells, capped at 4, and only ever adds. Each shell is 7.5% larger per
        /// index and, for cubes, shifted down-left in step with its growth. The pulse, dust and
        /// twinkle play on every call even when no shell is added.
        /// </summary>
        public void SetLayers(int layers)
        {
            // Only cubes create a block, so rings return here.
            if (this == null || finished || block == null) return;
            int want = Mathf.Clamp(layers - 1, 0, 4);
            while (layerShells.Count < want)
            {
                int k = layerShells.Count + 1;
                float scale = 1f + 0.075f * k;
                var shell = NewRenderer("LayerShell", block.transform, block.sprite,
                                        block.sortingOrder - 1);
                float shift = shape == Shape.Cube ? 0.0703125f : 0f;
                shell.transform.localPosition = new Vector3(-shift * (scale - 1f),
                                                            -shift * (scale - 1f), 0f);
                shell.transform.localScale = new Vector3(scale, scale, 1f);
                layerShells.Add(shell);

                if (shape == Shape.Cube)
                {
                    float unit = Mathf.Min(Mathf.Min(size.x, size.y), 4f);
                    float topY = size.y * 0.5f + size.y * IceArt.CubeDepthFraction * 0.4f;
                    for (int i = 0; i < 2; i++)
                    {
                        float fx = VisualRandom.Range(-0.35f, 0.35f);
                        AddDeco(IceArt.Shard, new Vector3(fx * size.x, topY + 0.05f * k, 0f),
                                -fx * 50f + VisualRandom.Range(-10f, 10f),
                                unit * VisualRandom.Range(0.3f, 0.5f), 0f, 1, true).Delay =
                            age + i * 0.06f;
                    }
                }
            }
            Vector3 at = transform.position;
            IceVisuals.RingPulse(at, Mathf.Max(size.x, size.y) * 0.9f, 2.5f,
                                 sortingLayerId, sortingOrder + 3);
            IceVisuals.IceDust(at, size, 8, sortingLayerId, sortingOrder + 3);
            IceVisuals.Twinkle(at + (Vector3)(VisualRandom.InsideUnitCircle() * size.x * 0.4f),
                               0.8f, sortingLayerId, sortingOrder + 4);
        }

        /// <summary>
        /// A new hit replaces any ray effect still running.
        /// </summary>
        public void RayHit(RayBounce.Kind kind, Color color, float power)
        {
            if (this == null || finished) return;
            rayAge = 0f;
            rayKind = kind;
            rayColor = color;
            rayPower = power;
        }

        public void Bounce()
        {
            if (this != null && !finished) bounceAge = 0f;
        }

        /// <summary>
        /// Catches up one stage at a time, so a jump from 0 to 2 adds two crack sets of growing
        /// count, each with its own dust.
        /// </summary>
        private void AddCrystalCracks(int stage)
        {
            while (crackStageShown < stage && block != null)
            {
                crackStageShown++;
                float span = block.transform.localScale.x;
                IceCracks.Add(block.transform, 0.45f, 0.1f, 1 + crackStageShown, sortingLayerId,
                              sortingOrder + 1, cracks);
                IceVisuals.IceDust(block.transform.position,
                                   new Vector2(span, span * 0.3f),
                                   4 + crackStageShown * 2, sortingLayerId, sortingOrder + 2);
            }
        }

        private void UpdateDecorations(Color tint, float melt)
        {
            foreach (var deco in decorations)
            {
                if (deco.Ren == null) continue;
                // Zero before Delay, then eased with overshoot; e.g. Delay 0.1 at age 0.19 gives k
                // = 0.5 and EaseOutBack ≈ 1.088, so the decoration briefly exceeds its Scale.
                float k = Mathf.Clamp01((age - deco.Delay) / DecoPopSeconds);
                float s = deco.Scale * (k <= 0f ? 0f : EaseOutBack(k));
                // Top decorations shrink to 25% of their size at full melt.
                if (deco.OnTop) s *= 1f - melt * 0.75f;
                deco.Ren.transform.localScale = new Vector3(s * deco.Width, s, 1f);
                deco.Ren.color = tint;
            }
        }

        /// <summary>
        /// At full melt the height drops to 45% and the width to 90%, with the bottom kept in
        /// place, alpha down to 0.7 and a small ±0.08 shimmer.
        /// </summary>
        private void ApplyMelt(float melt, ref Vector3 pos, ref Vector3 scale, ref Color tint)
        {
            float height = Mathf.Lerp(1f, 0.45f, melt);
            scale.y *= height;
            pos.y -= size.y * iceScaleShown * (1f - height) * 0.5f;
            scale.x *= Mathf.Lerp(1f, 0.9f, melt);
            float brighten = 0.08f * Mathf.Sin(age * 6f) * melt;
            tint = new Color(1f + brighten, Mathf.Lerp(1f, 0.92f, melt) + brighten,
                             Mathf.Lerp(1f, 0.85f, melt) + brighten,
                             Mathf.Lerp(1f, 0.7f, melt));
        }

        private void Drip(float dt, Vector3 pos, Vector3 scale, float interval, float steamChance)
        {
            dripTimer -= dt;
            // The timer runs down even on frames that do not drip, and zero-length frames never
            // spawn drops.
            if (dt <= 0f || dripTimer > 0f) return;
            dripTimer = interval;
            float w = size.x * scale.x;
            float h = size.y * scale.y;
            // Drops start below the centre by 48% of the current height; on the ground they stop
            // 0.25 lower, otherwise NaN is passed as the floor.
            float topY = pos.y - h * 0.48f;
            IceVisuals.WaterDrop(new Vector3(pos.x + VisualRandom.Range(-0.42f, 0.42f) * w, topY, 0f),
                                 sortingLayerId, sortingOrder + 1, grounded ? topY - 0.25f : float.NaN);
            if (VisualRandom.Range(0f, 1f) < 0.35f) IceSounds.Play(IceSounds.Kind.Drip, 0.6f);
            if (VisualRandom.Range(0f, 1f) < steamChance)
                IceVisuals.SteamWisp(pos + new Vector3(VisualRandom.Range(-0.4f, 0.4f) * w,
                                                       h * 0.35f, 0f), Mathf.Max(w, h) * 0.5f,
                                     sortingLayerId, sortingOrder + 2);
        }

        /// <summary>
        /// Melt is shown only while heat is present but is then kept, because meltShown never
        /// falls. Below 0.01 heat the glow is hidden. Otherwise the drip interval shortens from
        /// 0.18 s to 0.03 s and steam puffs come every 0.8 s down to 0.3 s as heat rises.
        /// </summary>
        private float HeatLook(float dt, ref Vector3 pos, ref Vector3 scale, ref Color tint)
        {
            heatShown = Mathf.MoveTowards(heatShown, entry.Heat01, dt * 4f);
            if (entry.Heat01 > 0f) meltShown = Mathf.Max(meltShown, 1f - Remaining01());
            if (meltShown > 0f) ApplyMelt(meltShown, ref pos, ref scale, ref tint);
            if (heatShown <= 0.01f)
            {
                glow.color = new Color(1f, 0.5f, 0.1f, 0f);
                return meltShown;
            }
            float pulse = 0.8f + 0.2f * Mathf.Sin(age * 20f);
            glow.transform.position = new Vector3(pos.x, pos.y, 0f);
            glow.transform.localScale = Vector3.one *
                Mathf.Lerp(1.1f, 1.9f, heatShown) * Mathf.Max(size.x, size.y) * iceScaleShown;
            glow.color = new Color(1f, 0.45f, 0.08f, (0.35f + 0.55f * heatShown) * pulse);
            tint = Color.Lerp(tint, new Color(1f, 0.85f, 0.7f, 0.75f), heatShown * 0.7f);
            Drip(dt, pos, scale, Mathf.Lerp(DecoPopSeconds, 0.03f, heatShown), 0.7f);
            steamTimer -= dt;
            if (dt > 0f && steamTimer <= 0f)
            {
                steamTimer = Mathf.Lerp(0.8f, SkinAlpha, heatShown);
                float w = size.x * iceScaleShown;
                IceVisuals.SteamPuff(pos + new Vector3(0f, size.y * scale.y * 0.4f, 0f),
                                     Mathf.Max(0.4f, w * 0.25f), sortingLayerId, sortingOrder + 2);
            }
            return meltShown;
        }

        /// <summary>
        /// Twinkles spawn every 0.15–0.35 s for all styles; mist and crack drips are skipped while
        /// melting.
        /// </summary>
        private void Ambient(float dt, Vector3 pos)
        {
            twinkleTimer -= dt;
            if (twinkleTimer <= 0f)
            {
                twinkleTimer = VisualRandom.Range(0.15f, 0.35f);
                IceVisuals.Twinkle(pos + new Vector3(VisualRandom.Range(-0.4f, 0.4f) * size.x,
                                                     VisualRandom.Range(-0.4f, 0.4f) * size.y, 0f),
                                   Mathf.Clamp(Mathf.Min(size.x, size.y) * 0.35f, 0.35f, 0.9f),
                                   sortingLayerId, sortingOrder + 4);
            }
            if (style == Style.Melting) return;
            mistTimer -= dt;
            if (mistTimer <= 0f)
            {
                mistTimer = VisualRandom.Range(0.25f, 0.45f);
                IceVisuals.Mist(pos + new Vector3(VisualRandom.Range(-0.35f, 0.35f) * size.x,
                                                  -0.45f * size.y, 0f), Mathf.Max(size.x, size.y) * 0.45f,
                                sortingLayerId, sortingOrder - 3);
            }
            if (entry.CrackStage >= 2 && heatShown <= 0.01f && style != Style.Melting)
                Drip(dt, pos, body.localScale, entry.CrackStage >= 3 ? 0.35f : 0.7f, 0f);
        }

        /// <summary>
        /// Mirrors the target's sprite, flips and world pose every frame. The root is never scaled,
        /// so lossyScale can be used as localScale. The alpha follows the target's own fade.
        /// </summary>
        private void UpdateSkin()
        {
            if (skin == null) return;
            if (targetRenderer == null || !targetRenderer.enabled || targetRenderer.sprite == null)
            {
                skin.enabled = false;
                return;
            }
            skin.enabled = true;
            skin.sprite = targetRenderer.sprite;
            skin.flipX = targetRenderer.flipX;
            skin.flipY = targetRenderer.flipY;
            Transform t = targetRenderer.transform;
            skin.transform.SetPositionAndRotation(t.position, t.rotation);
            skin.transform.localScale = t.lossyScale;
            var c = skin.color;
            c.a = SkinAlpha * targetRenderer.color.a;
            skin.color = c;
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, overshooting to about 1.1 in between.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            const float s = 1.70158f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        private static float EaseOutCubic(float t)
        {
            float u = 1f - t;
            return 1f - u * u * u;
        }

        /// <summary>
        /// Runs once. Glazes sit on the target's renderer, so they are destroyed explicitly.
        /// Shatter and Thaw use the scaled size, BigShatter the unscaled size ×1.8, Melted gives
        /// steam, ten drops and a puddle when grounded. Destroying the root removes every child
        /// renderer.
        /// </summary>
        public void Finish(EndEffect effect)
        {
            if (this == null || finished) return;
            finished = true;
            foreach (var glaze in glazes)
                if (glaze != null) Destroy(glaze.gameObject);
            glazes.Clear();
            Vector2 final = size * iceScaleShown;
            switch (effect)
            {
                case EndEffect.Shatter:
                    // e.g. a final width of 6 gives 16 × 2 = 32 pieces, clamped to 16..90.
                    int pieces = Mathf.Clamp(Mathf.RoundToInt(16f * Mathf.Max(1f, final.x / 3f)), 16, 90);
                    IceVisuals.Shatter(center, final, pieces, sortingLayerId, sortingOrder, false);
                    break;
                case EndEffect.Thaw:
                    IceVisuals.Shatter(center, final * 0.8f, 9, sortingLayerId, sortingOrder, false);
                    break;
                case EndEffect.BigShatter:
                    IceVisuals.Shatter(center, size * 1.8f, 34, sortingLayerId, sortingOrder, true);
                    break;
                case EndEffect.Melted:
                    IceVisuals.SteamPuff(center, Mathf.Max(0.6f, final.x * 0.5f),
                                         sortingLayerId, sortingOrder + 2);
                    // Uses the body's current scale so drops start at the lower edge of the block
                    // as last drawn.
                    float bottomY = transform.position.y - size.y * body.localScale.y * 0.45f;
                    for (int i = 0; i < 10; i++)
                        IceVisuals.WaterDrop(new Vector3(center.x + VisualRandom.Range(-0.45f, 0.45f) * final.x,
                                                         bottomY + VisualRandom.Range(0f, SkinAlpha) * final.y,
                                                         0f), sortingLayerId, sortingOrder + 1,
                                             grounded ? bottomY - 0.25f : float.NaN);
                    if (grounded)
                        IceVisuals.Puddle(new Vector3(center.x, bottomY - 0.2f, 0f),
                                          final.x * 0.9f, sortingLayerId, sortingOrder - 4);
                    break;
            }
            Destroy(gameObject);
        }
    }
}
