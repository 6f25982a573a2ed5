/*
 * Draws the animated ice coating over a frozen beam, with one child root per straight beam piece.
 * Create builds every sprite up front, hidden by zero alpha, zero scale or near-zero width.
 * LateUpdate then drives them all from a single age counter: the slab, core and shine grow from
 * each piece's start over WaveSeconds, and crystals, blocks and icicles pop in as that wave
 * reaches their spot. Crack stages are read each frame from the shared FrozenEntry and become
 * crack sprites, plus one sound per new stage. Shatter is the exit path: it spawns bursts along
 * each piece and destroys the whole hierarchy.
 */
using System.Collections.Generic;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// Donmuş ışının üstünde oturur.
    /// Işının çekirdek parlamasını, pürüzsüz bir buz plakasını, kristalleri,
    /// sarkıtları ve buz parçalarını çizer; donma ilerledikçe çatlaklar ekler.
    /// </summary>
    internal sealed class FrozenBeamVisual : MonoBehaviour
    {
        /// <summary>
        /// One straight beam segment in world units: Start is its first end, Dir its unit
        /// direction, Length its extent along Dir, Thick its full thickness and Color the beam's
        /// own tint.
        /// </summary>
        internal struct Piece
        {
            public Vector2 Start;
            public Vector2 Dir;
            public float Length;
            public float Thick;
            public Color Color;
        }

        /// <summary>
        /// Everything built for one Piece. Root sits at the piece's midpoint, rotated to the beam
        /// angle, so children use local x along the beam in the range -Length/2 to +Length/2 and
        /// local y across it.
        /// </summary>
        private sealed class Part
        {
            public Piece Piece;
            public Transform Root;
            public SpriteRenderer Slab;
            public SpriteRenderer Core;
            public SpriteRenderer Shine;
            public ColdAura Aura;
            public int CrackStage;
            /// <summary>
            /// Each tuple holds the sprite transform, its final scale and f, the 0..1 position
            /// along the piece that also sets when it appears.
            /// </summary>
            public readonly List<(Transform t, float scale, float delay)> Crystals = new List<(Transform, float, float)>();
            public readonly List<(Transform t, float scale, float delay)> Icicles = new List<(Transform, float, float)>();
            public readonly List<(Transform t, float scale, float delay)> Blocks = new List<(Transform, float, float)>();
            public readonly List<SpriteRenderer> Cracks = new List<SpriteRenderer>();
        }

        private readonly List<Part> parts = new List<Part>();
        private FrozenEntry entry;
        private int layer;
        private int order;

        private float age;
        private float twinkleTimer;
        private float mistTimer;
        /// <summary>
        /// Highest crack stage already voiced, so the crack sound plays once per new stage rather
        /// than once per part.
        /// </summary>
        private int crackStage;

        /// <summary>
        /// Time for the freeze wave to travel from a piece's start to its end; grow reaches 1 after
        /// this many seconds.
        /// </summary>
        private const float WaveSeconds = 0.3f;

        /// <summary>
        /// Sorting order 20 is the base; the other layers sit relative to it: aura -2, mist -1,
        /// core 0, slab +1, shine +2, cracks and shatter +3, twinkles +4.
        /// </summary>
        public static FrozenBeamVisual Create(List<Piece> pieces, FrozenEntry entry)
        {
            var host = new GameObject("MitarelMod_FrozenBeam");
            FrozenBeamVisual v = host.AddComponent<FrozenBeamVisual>();
            v.entry = entry;

            v.layer = SortingLayer.NameToID("effect");
            v.order = 20;

            foreach (Piece p in pieces) v.parts.Add(v.Build(p));
            return v;
        }

        private Part Build(Piece p)
        {
            var part = new Part { Piece = p };

            var root = new GameObject("FrozenBeamPart").transform;
            root.SetParent(transform, false);
            // Midpoint of the piece, e.g. Start (0,0), Dir (1,0), Length 4 gives (2,0), so local x
            // of -2 and +2 land on the two ends.
            root.position = p.Start + p.Dir * p.Length * 0.5f;
            root.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(p.Dir.y, p.Dir.x) * Mathf.Rad2Deg);
            part.Root = root;

            // ayaz halesi
            part.Aura = ColdAura.Add(root, new Vector2(p.Length, p.Thick * 1.3f),
                layer, order - 2, 0.38f);
            // The halo starts invisible and LateUpdate raises Fade with grow.
            part.Aura.Fade = 0f;

            // ---- 1) ışının çekirdeği: ışının kendi rengi + mavi ----
            part.Core = MakeSprite(root, "Core", IceArt.BeamGlow, order);
            // Stretches the glow sprite so its native length BeamGlowLength spans the whole piece.
            part.Core.transform.localScale = new Vector3(
                p.Length / IceArt.BeamGlowLength, p.Thick * 0.8f, 1f);
            Color col = Color.Lerp(p.Color, new Color(0.55f, 0.85f, 1f), 0.35f);
            // Core keeps a beam-and-blue blend tint but starts fully transparent; LateUpdate only
            // rewrites its alpha.
            part.Core.color = new Color(col.r, col.g, col.b, 0f);

            // ---- 2) pürüzsüz buz plakası ----
            part.Slab = MakeSprite(root, "Slab",
                IceArt.IceSlab(Mathf.Clamp(p.Thick * 0.3f, 0.08f, 0.5f)), order + 1);
            // Tiled continuous mode lets LateUpdate lengthen the slab through size without
            // stretching the texture; it starts 0.01 wide.
            part.Slab.drawMode = SpriteDrawMode.Tiled;
            part.Slab.tileMode = SpriteTileMode.Continuous;
            part.Slab.size = new Vector2(0.01f, p.Thick);

            // ---- 3) parlama çizgisi ----
            part.Shine = MakeSprite(root, "Shine", IceArt.BeamGlow, order + 2);
            part.Shine.transform.localPosition = new Vector3(0f, p.Thick * 0.22f, 0f);
            part.Shine.color = new Color(1f, 1f, 1f, 0f);

            // ---- 4) ışının iki yanında biten kristaller ----
            int count = Mathf.Clamp(Mathf.RoundToInt(p.Length / 0.55f), 3, 90);
            // The crystal count is Length/0.55 rounded and clamped to 3..90, e.g. Length 5.5 gives
            // 10 crystals.
            for (int i = 0; i < count; i++)
            {
                // Each crystal is jittered inside its own 1/count slot, so f stays ordered and
                // between 0 and 1; e.g. i = 3 of 10 gives f between 0.315 and 0.385.
                float f = (i + VisualRandom.Range(0.15f, 0.85f)) / count;
                bool above = (i % 2 == 0);

                // Every fifth crystal, at i = 2, 7, 12 and so on, uses the spike sprite; the
                // others are shards. Even indices sit above the beam and odd ones below.
                Sprite sprite = i % 5 == 2 ? IceArt.IcicleSpike : IceArt.Shard;

                SpriteRenderer sr = MakeSprite(root, "Crystal", sprite,
                    order + (above ? 2 : 0));
                sr.transform.localPosition = new Vector3((f - 0.5f) * p.Length,
                    (above ? 0.42f : -0.42f) * p.Thick, 0f);

                // aşağıdakiler ters çevrilir
                sr.transform.localRotation = Quaternion.Euler(0f, 0f,
                    (above ? 0f : 180f) + VisualRandom.Range(-30f, 30f));
                // Zero scale hides the crystal until the wave reaches it.
                sr.transform.localScale = Vector3.zero;

                float scale = VisualRandom.Range(0.55f, 0.95f) * Mathf.Clamp(p.Thick, 0.8f, 1.8f)
                              * (i % 4 == 1 ? 1.35f : 1f);
                // Spikes are shrunk to 35% of the rolled size; every i % 4 == 1 crystal is 1.35
                // times larger before that.
                if (sr.sprite == IceArt.IcicleSpike) scale *= 0.35f;

                part.Crystals.Add((sr.transform, scale, f));
            }

            // ---- 5) ışığın altında sarkan buz sarkıtları ----
            if (Mathf.Abs(p.Dir.x) > 0.3f)
            {
                int iciCount = Mathf.Clamp(Mathf.RoundToInt(p.Length / 0.6f), 2, 80);
                // Icicles are only built when the piece is not near vertical. Local -y is the
                // underside when the beam points right, but after the root's roughly 180° turn for
                // a leftward beam the underside is local +y.
                float undersideSign = p.Dir.x > 0f ? -1f : 1f;
                for (int i = 0; i < iciCount; i++)
                {
                    float f = (i + VisualRandom.Range(0.2f, 0.8f)) / iciCount;
                    SpriteRenderer sr = MakeSprite(root, "Icicle", IceArt.Icicle, order);
                    sr.transform.localPosition = new Vector3((f - 0.5f) * p.Length,
                        undersideSign * 0.47f * p.Thick, 0f);
                    // World rotation is reset so icicles hang straight down whatever the beam
                    // angle; LateUpdate repeats this each frame.
                    sr.transform.rotation = Quaternion.identity;
                    sr.transform.localScale = Vector3.zero;
                    part.Icicles.Add((sr.transform, VisualRandom.Range(0.9f, 1.5f), f));
                }
            }

            // ---- 6) ışın boyunca küçük buz parçaları ----
            {
                int blockCount = Mathf.Clamp(Mathf.RoundToInt(p.Length / 0.8f), 2, 100);
                for (int i = 0; i < blockCount; i++)
                {
                    float f = (i + VisualRandom.Range(0.1f, 0.9f)) / blockCount;
                    SpriteRenderer sr = MakeSprite(root, "Block",
                        i % 3 == 2 ? IceArt.RandomChunk() : IceArt.SmallCube, order + 2);
                    sr.transform.localPosition = new Vector3((f - 0.5f) * p.Length,
                        VisualRandom.Range(-0.28f, 0.28f) * p.Thick, 0f);
                    sr.transform.localRotation = Quaternion.Euler(0f, 0f, VisualRandom.Range(-30f, 30f));
                    sr.transform.localScale = Vector3.zero;
                    sr.color = new Color(1f, 1f, 1f, 0.75f);
                    part.Blocks.Add((sr.transform,
                        VisualRandom.Range(0.3f, 0.55f) * Mathf.Clamp(p.Thick, 0.8f, 1.8f), f));
                }
            }

            return part;
        }

        /// <summary>
        /// Every sprite lands on the shared sorting layer, so layer must be set before Build runs,
        /// as Create does.
        /// </summary>
        private SpriteRenderer MakeSprite(Transform parent, string name, Sprite sprite, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingLayerID = layer;
            sr.sortingOrder = sortOrder;
            return sr;
        }

        /// <summary>Donmuş ışık bitince efekti parçalayıp dağıtır.</summary>
        public void Shatter()
        {
            // Unity's overloaded null check makes this return when the component has already been
            // destroyed.
            if (this == null) return;

            foreach (Part part in parts)
            {
                Piece p = part.Piece;
                // Burst count is Length/2.2 rounded and clamped to 1..14, each burst centred in
                // its slot; e.g. Length 6.6 gives 3 bursts at 1.1, 3.3 and 5.5 along the piece,
                // each 2.2 long.
                int count = Mathf.Clamp(Mathf.RoundToInt(p.Length / 2.2f), 1, 14);
                for (int i = 0; i < count; i++)
                {
                    float f = (i + 0.5f) / count;
                    Vector2 at = p.Start + p.Dir * (p.Length * f);
                    IceVisuals.Shatter(at, new Vector2(p.Length / count, p.Thick), 5, layer, order + 3,
                        false, Mathf.Atan2(p.Dir.y, p.Dir.x) * Mathf.Rad2Deg);
                }
            }

            IceSounds.Play(IceSounds.Kind.Shatter, 1.1f);
            // Destroying the host removes every part, sprite and halo parented under it.
            Destroy(gameObject);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;

            // grow runs linearly from 0 to 1 over WaveSeconds and then stays at 1; pulse swings
            // between 0.7 and 1.0 about once per second.
            float grow = Mathf.Clamp01(age / WaveSeconds);

            // çekirdeğin hafif pırıltısı
            float pulse = 0.85f + 0.15f * Mathf.Sin(age * 6f);

            // The shared entry's crack stage is read each frame; with no entry it stays 0 and no
            // cracks appear.
            int crack = entry != null ? entry.CrackStage : 0;

            foreach (Part part in parts)
            {
                Piece p = part.Piece;
                float runLength = p.Length * grow;

                // plaka ışın boyunca büyüyerek uzar
                part.Slab.size = new Vector2(Mathf.Max(0.01f, runLength), p.Thick);
                // Keeps the slab's left edge pinned at the piece start while it lengthens, e.g.
                // Length 4, grow 0.5: runLength 2, centre -1, so it spans -2..0.
                part.Slab.transform.localPosition =
                    new Vector3(-p.Length * 0.5f + runLength * 0.5f, 0f, 0f);

                Color c = part.Core.color;
                // At full growth the core alpha pulses between 0.49 and 0.7.
                c.a = 0.7f * grow * pulse;
                part.Core.color = c;

                part.Aura.Fade = grow;

                // Shine follows the same pinned-start growth as the slab and sits above centre at
                // 0.22 of the thickness.
                part.Shine.transform.localScale =
                    new Vector3(Mathf.Max(0.01f, runLength) / IceArt.BeamGlowLength,
                        p.Thick * 0.18f, 1f);
                part.Shine.transform.localPosition =
                    new Vector3(-p.Length * 0.5f + runLength * 0.5f,
                        p.Thick * 0.22f,
                        0f);
                part.Shine.color = new Color(1f, 1f, 1f, 0.5f * grow);

                foreach (var (t, scale, f) in part.Crystals)
                {
                    // A crystal starts once age passes f·WaveSeconds and reaches full size 0.15 s
                    // later, overshooting on the way; e.g. f = 0.5 starts at 0.15 s and settles at
                    // 0.3 s. Blocks below do the same in 0.12 s.
                    float k = Mathf.Clamp01((age - f * WaveSeconds) / 0.15f);
                    float s = scale * EaseOutBack(k);
                    t.localScale = new Vector3(s, s, 1f);
                }

                foreach (var (t, scale, f) in part.Blocks)
                {
                    float k = Mathf.Clamp01((age - f * WaveSeconds) / 0.12f);
                    float s = scale * EaseOutBack(k);
                    t.localScale = new Vector3(s, s, 1f);
                }

                // Sarkıtlar her zaman dik durur ve biraz gecikmeyle uzar.
                foreach (var (t, scale, f) in part.Icicles)
                {
                    float end = f * WaveSeconds;
                    // Icicles start 0.08 s after the wave passes them and then take a full
                    // WaveSeconds to reach length; only their height grows, and their width is
                    // fixed at 1.5 times the scale.
                    float k = Mathf.Clamp01((age - end - 0.08f) / WaveSeconds);
                    t.rotation = Quaternion.identity;
                    t.localScale = new Vector3(scale * 1.5f, scale * k, 1f);
                }

                // Catches up one stage at a time, so a jump of several stages in one frame still
                // adds one crack batch per stage. Each batch holds Length/4 rounded cracks,
                // clamped to 1..8.
                while (part.CrackStage < crack)
                {
                    part.CrackStage++;
                    IceCracks.Add(part.Root, p.Length * 0.5f, p.Thick * 0.5f,
                        Mathf.Clamp(Mathf.RoundToInt(p.Length / 4f), 1, 8), layer, order + 3, part.Cracks);
                }
            }

            if (crack > crackStage)
            {
                crackStage = crack;

                // çatlama sesi her yeni adımda bir kez
                IceSounds.Play(IceSounds.Kind.Crack, 0.5f + 0.15f * crack);
            }

            twinkleTimer -= dt;
            if (twinkleTimer <= 0f && parts.Count > 0)
            {
                twinkleTimer = VisualRandom.Range(0.06f, 0.16f);
                // Picks a random part; Min keeps the index in range should the draw return
                // parts.Count itself.
                Part part = parts[Mathf.Min(parts.Count - 1, (int)VisualRandom.Range(0f, parts.Count))];
                Piece p = part.Piece;
                // Twinkles and mist only appear along the part of the piece already frozen, at
                // 0..grow of its length.
                Vector2 at = p.Start + p.Dir * (p.Length * VisualRandom.Range(0f, grow))
                             + VisualRandom.InsideUnitCircle() * p.Thick * 0.4f;
                IceVisuals.Twinkle(at, VisualRandom.Range(0.45f, 0.85f), layer, order + 4);
            }

            // ışın boyunca ayaz buharı
            mistTimer -= dt;
            if (mistTimer <= 0f && parts.Count > 0)
            {
                mistTimer = VisualRandom.Range(0.1f, 0.22f);
                Part part = parts[Mathf.Min(parts.Count - 1, (int)VisualRandom.Range(0f, parts.Count))];
                Piece p = part.Piece;
                IceVisuals.Mist(p.Start + p.Dir * (p.Length * VisualRandom.Range(0f, grow)), 1.2f, layer, order - 1);
            }
        }

        /// <summary>
        /// Ease-out-back: it returns 0 at t ≤ 0 and 1 at t = 1, and overshoots in between, e.g. t =
        /// 0.5 gives about 1.088, so items pop slightly past their size and settle.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            if (t <= 0f) return 0f;

            const float s = 1.70158f;
            float a = t - 1f;
            return 1f + (s + 1f) * a * a * a + s * a * a;
        }
    }
}
