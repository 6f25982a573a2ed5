/*
 * Paints every ice sprite in code by filling Color arrays pixel by pixel, uploading them as RGBA32
 * textures and wrapping them as sprites. Shape tests (InPolygon, EdgeDistance,
 * RoundedRectDistance) decide coverage and outline bands. Stroke and Star then layer anti-aliased
 * highlights on top, so each builder's draw order decides what ends up visible. Most public
 * sprites are built on first read and kept in a static field or dictionary, and are rebuilt if
 * Unity has destroyed them. Warmup reads most of them once so that this painting cost is paid up
 * front.
 */
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay;

/// <summary>
/// Procedurally drawn ice art (no image assets). Crystals are drawn as a three-shade
/// faceted shell so none of them reads as a flat white blob.
/// </summary>
internal static class IceArt
{
    // ---------------------------------------------------------------
    // Palette
    // ---------------------------------------------------------------

    public static readonly Color Outline       = new Color(0.22f, 0.56f, 1.00f, 1f);
    public static readonly Color FacetLight    = new Color(0.90f, 0.98f, 1.00f, 0.76f);
    public static readonly Color FacetDark     = new Color(0.44f, 0.75f, 1.00f, 0.64f);
    public static readonly Color FrontTop      = new Color(0.78f, 0.95f, 1.00f, 1f);
    public static readonly Color FrontBottom   = new Color(0.56f, 0.85f, 1.00f, 1f);
    public static readonly Color TopFace       = new Color(0.92f, 0.99f, 1.00f, 0.82f);
    public static readonly Color SideFace      = new Color(0.48f, 0.78f, 1.00f, 0.7f);
    public static readonly Color FrostTint     = new Color(0.62f, 0.88f, 1.00f, 1f);
    private static readonly Color Shine        = new Color(1f, 1f, 1f, 0.95f);
    private static readonly Color FacetLine    = new Color(1f, 1f, 1f, 0.42f);
    /// <summary>
    /// Light direction for facet shading, pointing up and to the left in texture space, where rows
    /// grow upward. Its length is already 1 (0.36 + 0.64), though callers still normalize it.
    /// </summary>
    private static readonly Vector2 LightDir   = new Vector2(-0.6f, 0.8f);

    // ---------------------------------------------------------------
    // Cubes
    // ---------------------------------------------------------------

    private static Sprite smallCube;
    /// <summary>
    /// Cube sprites keyed by texture size * 10 + stage, e.g. 2563 for the 256-px stage-3 cube. The
    /// Unity bool test on lookup makes a destroyed sprite count as a miss.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Sprite> cubes = new();
    /// <summary>
    /// Tip-down spike sprites keyed by the sprite they were sized to match, so each source sprite
    /// gets one replacement.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Sprite, Sprite> icicleLike = new();

    /// <summary>
    /// Pivot (0.375, 0.0625) lands on the front face of SmallCubeTexture. Its front spans pixels 8
    /// to 88 of 128, so 48/128 centres it horizontally and 8/128 puts the pivot on the front's
    /// bottom edge.
    /// </summary>
    public static Sprite SmallCube => smallCube != null ? smallCube : (smallCube = ToSprite(SmallCubeTexture(), new Vector2(0.375f, 0.0625f)));
    /// <summary>
    /// Side 1 picks the 256-px texture and stage 0 draws no cracks.
    /// </summary>
    public static Sprite IceCube => Cube(1f, 0);

    /// <summary>Warms up the painted sprites once at startup.</summary>
    public static void Warmup()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Four stages times two sides fills all eight cube cache slots: side 1 maps to 256 px and
        // side 5 to 512 px. Each size's uncracked base pixels are painted once and cloned per
        // stage.
        for (int stage = 0; stage < 4; stage++)
        {
            Cube(1f, stage);
            Cube(5f, stage);
        }
        // The discards only force the lazy getters to run.
        _ = SmallCube;
        _ = Shard; _ = Icicle; _ = IcicleSpike; AllChunks();
        _ = Sparkle; _ = Snowflake; _ = Drop;
        CoreGem(false); CoreGem(true);
        _ = Ring; _ = Dot; _ = Glow; _ = BeamGlow;
        // Radius 0.25 creates the shared frost and slab textures; later radii only add new Sprite
        // wrappers over them.
        PlatformFrost(0.25f);
        IceSlab(0.25f);
        // Logs how long the painting took, in milliseconds.
        Plugin.Log.LogInfo($"Buz cizimleri hazirlandi ({sw.ElapsedMilliseconds} ms)");
    }

    /// <summary>
    /// Share of the 128-px cube design taken by the front face, 98 px from 6 to 104. Since the
    /// sprite's longest side is one unit, the front is about 0.766 units wide.
    /// </summary>
    public const float CubeFrontFraction = 98f / 128f;
    /// <summary>
    /// Cube depth measured in front-face widths: 18/128 divided by 98/128 gives 18/98, about 0.184.
    /// </summary>
    public const float CubeDepthFraction = (18f / 128f) / CubeFrontFraction;

    /// <summary>
    /// Side only chooses the resolution, not the world size, because ToSprite always makes the
    /// longest side one unit.
    /// </summary>
    public static Sprite Cube(float side, int stage)
    {
        // Sides up to 3.5 use FrostSize (256) px and bigger ones use 512 px, so enlarged cubes
        // keep their detail.
        int size = side <= 3.5f ? FrostSize : 512;
        // Stage is clamped to 0..3 both here and below, so stage 9 shares the stage-3 entry. For
        // example, side 5 and stage 2 give key 5122.
        int key = size * 10 + Mathf.Clamp(stage, 0, 3);
        if (cubes.TryGetValue(key, out var cached) && cached) return cached;
        // Pivot 55/128 is the centre of the front face, halfway between 6 and 104 in the 128-px
        // design, so the top and side faces extend beyond the pivot's square.
        var made = ToSprite(CubeTexture(size, Mathf.Clamp(stage, 0, 3)), new Vector2(55f / 128f, 55f / 128f));
        cubes[key] = made;
        return made;
    }

    // ---------------------------------------------------------------
    // Lines / particles
    // ---------------------------------------------------------------

    private static Sprite snowflake;
    public static Sprite Snowflake => snowflake != null ? snowflake : (snowflake = ToSprite(SnowflakeTexture(), new Vector2(0.5f, 0.5f)));

    private static Sprite sparkle;
    public static Sprite Sparkle => sparkle != null ? sparkle : (sparkle = ToSprite(SparkleTexture(), new Vector2(0.5f, 0.5f)));

    private static Sprite icicle;
    private static Sprite shard;
    /// <summary>
    /// Icicle's flat base lies at the top of its texture and its tip near row 0, so a top pivot
    /// makes it hang from its position.
    /// </summary>
    public static Sprite Icicle => icicle != null ? icicle : (icicle = ToSprite(IcicleTexture(), new Vector2(0.5f, 1f)));
    /// <summary>
    /// Shard's base is at the bottom row and its point at the top, so its pivot sits on the bottom
    /// edge.
    /// </summary>
    public static Sprite Shard => shard != null ? shard : (shard = ToSprite(ShardTexture(), new Vector2(0.5f, 0f)));

    /// <summary>
    /// Width over height of IcicleSpike's 96x384 texture. At ppu 384 the spike is 0.25 units wide
    /// and 1 unit tall.
    /// </summary>
    public const float IcicleSpikeAspect = 0.25f;
    private static Sprite icicleSpike;
    private static Material defaultSpriteMaterial;

    public static Sprite IcicleSpike => icicleSpike != null ? icicleSpike : (icicleSpike = ToSprite(IcicleSpikeTexture(96, 384, false), new Vector2(0.5f, 0.5f), false));

    /// <summary>
    /// Paints a tip-down spike with the same aspect, relative pivot and world size as original, so
    /// it can stand in for that sprite.
    /// </summary>
    public static Sprite IcicleLike(Sprite original)
    {
        if (icicleLike.TryGetValue(original, out var cached) && cached) return cached;
        var r = original.rect;
        // Upscales so the longer side reaches 384 px but never shrinks. A 32x64 rect gives scale 6
        // and a 192x384 texture, while an 800x400 rect keeps scale 1; the inner Max guards a
        // zero-size rect.
        float scale = Mathf.Max(1f, 384f / Mathf.Max(1f, Mathf.Max(r.width, r.height)));
        // Each side is at least 16 px, which also keeps IcicleSpikeTexture's h - 1 divisor
        // positive.
        int w = Mathf.Max(16, Mathf.RoundToInt(r.width * scale));
        int h = Mathf.Max(16, Mathf.RoundToInt(r.height * scale));
        var tex = IcicleSpikeTexture(w, h, true);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Pivot is turned from pixels into a 0..1 fraction so it maps to the same relative point
        // on the new texture.
        float pivotU = original.pivot.x / r.width;
        float pivotV = original.pivot.y / r.height;
        // Pixels per unit grow by the same factor as the width. The 32x64 example at 100 ppu
        // becomes 600 ppu and keeps the original world size.
        float ppu = original.pixelsPerUnit * w / r.width;
        var s = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(pivotU, pivotV), ppu);
        s.hideFlags = HideFlags.HideAndDontSave;
        icicleLike[original] = s;
        return s;
    }

    /// <summary>
    /// Reads the material Unity assigns to a freshly added SpriteRenderer on a throwaway
    /// GameObject, then destroys that object at once. Later calls return the cached reference.
    /// </summary>
    public static Material DefaultSpriteMaterial
    {
        get
        {
            if (defaultSpriteMaterial != null) return defaultSpriteMaterial;
            var probe = new GameObject("MitarelMod_MaterialProbe");
            defaultSpriteMaterial = probe.AddComponent<SpriteRenderer>().sharedMaterial;
            Object.DestroyImmediate(probe);
            return defaultSpriteMaterial;
        }
    }

    /// <summary>
    /// Draws a tapered spike with a darker left half, a white core, soft glow bands, diagonal
    /// streaks and an outline. tipDown mirrors the rows so the tip ends at the bottom. h must be at
    /// least 2 because t divides by h - 1.
    /// </summary>
    private static Texture2D IcicleSpikeTexture(int w, int h, bool tipDown)
    {
        var pix = new Color[w * h];
        float cx = (w - 1) * 0.5f;
        // The fixed seed makes the base speckles the same on every call.
        var rng = new System.Random(77);
        for (int y = 0; y < h; y++)
        {
            float t = (float)y / (h - 1);                                          // 0 taban, 1 sivri uc
            // Half width shrinks as (1 - t)^0.85 from w/2 - 2 at the base, with a small sine
            // wobble. For w = 96 the base half width is 46 px, leaving 2 px of margin on each
            // side.
            float halfW = (w * 0.5f - 2f) * Mathf.Pow(1f - t, 0.85f) * (1f + 0.06f * Mathf.Sin(t * 9f));
            // Rows in the last 1.5% collapse to zero width, so the tip ends in a point.
            if (t > 0.985f) halfW = 0f;
            for (int x = 0; x < w; x++)
            {
                float dx = x - cx;
                float adx = Mathf.Abs(dx);
                // Pixels more than half a pixel beyond the edge stay transparent. Alpha then runs
                // from 0 to 1 across the one-pixel band around the edge, which anti-aliases it.
                if (adx > halfW + 0.5f) continue;
                float alpha = Mathf.Clamp01(halfW + 0.5f - adx);

                bool leftEdge = dx < 0;
                float lightMix = leftEdge ? 1f : 0f;
                // innerMix is the signed position across the row, from -1 at the left edge to 1 at
                // the right. Rows narrower than half a pixel use 0 to avoid dividing by a tiny
                // width.
                float innerMix = halfW > 0.5f ? dx / halfW : 0f;
                Color c = Color.Lerp(FacetLight, FacetDark, lightMix * 0.85f + 0.15f * (1f - t));
                c.a = 0.9f;
                // A narrow Gaussian around innerMix 0 whitens the centre line. The two bumps near
                // -0.55 and 0.5 below add fainter side highlights.
                float inner = Mathf.Exp(-innerMix * innerMix * 60f);
                c = Color.Lerp(c, new Color(1f, 1f, 1f, 0.97f), inner * 0.8f);
                float glow = Mathf.Exp(-(innerMix + 0.55f) * (innerMix + 0.55f) * 90f)
                             + Mathf.Exp(-(innerMix - 0.5f) * (innerMix - 0.5f) * 90f);
                c = Color.Lerp(c, new Color(0.93f, 0.99f, 1f, 0.95f), glow * 0.35f);
                // Streaks repeat every 70 units of y + 1.3 dx and cover 5% of each period (3.5
                // units). They stop above t 0.85, so the thin tip has none.
                if (Mathf.Repeat((y + dx * 1.3f) / 70f, 1f) < 0.05f && t < 0.85f) c = Color.Lerp(c, Color.white, 0.45f);
                // kenarlara ince koyu mavi kontur
                if (halfW - adx < 2.2f) c = Color.Lerp(c, Outline, 0.85f);
                // In the bottom 6% of rows, about a quarter of the pixels get a random white
                // fleck.
                if (t < 0.06f && rng.NextDouble() < 0.25) c = Color.Lerp(c, Color.white, 0.5f);
                c.a *= alpha;
                // When tipDown is set the row index is mirrored, which puts t = 1 at row 0, the
                // bottom of the texture.
                pix[(tipDown ? (h - 1 - y) : y) * w + x] = c;
            }
        }
        return NewTexture(w, h, pix);
    }

    // ---------------------------------------------------------------
    // Ice beam
    // ---------------------------------------------------------------

    private static Sprite beamGlow;
    public static Sprite BeamGlow => beamGlow != null ? beamGlow : (beamGlow = ToSprite(BeamGlowTexture(), new Vector2(0.5f, 0.5f)));

    /// <summary>
    /// Builds an 8x64 strip of white whose alpha varies only across its height.
    /// </summary>
    private static Texture2D BeamGlowTexture()
    {
        var pix = new Color[8 * 64];
        for (int y = 0; y < 64; y++)
        {
            float v = ((y + 0.5f) / 64f) * 2f - 1f;
            // Alpha is a Gaussian across the strip, forced to zero at both edges by the (1 - |v|)
            // * 4 ramp. v = 0 gives 1, v = 0.5 gives exp(-1.75), about 0.17, and v = ±1 gives 0.
            float a = Mathf.Exp(-v * v * 7f) * Mathf.Clamp01((1f - Mathf.Abs(v)) * 4f);
            for (int x = 0; x < 8; x++) pix[y * 8 + x] = new Color(1f, 1f, 1f, a);
        }
        return NewTexture(8, 64, pix);
    }

    /// <summary>
    /// World width of BeamGlow: the 8-px side of a sprite whose 64-px side is one unit.
    /// </summary>
    public const float BeamGlowLength = 1f / 8f;

    // ---------------------------------------------------------------
    // Ice line: one continuous quad from A to B
    // ---------------------------------------------------------------

    public const float LineThickness = 0.25f;

    private static Sprite line;
    /// <summary>
    /// Line's 64x16 texture at 64 ppu is one unit long and 0.25 units thick, which matches
    /// LineThickness.
    /// </summary>
    public static Sprite Line => line != null ? line : (line = ToSprite(LineTexture(), new Vector2(0.5f, 0.5f)));

    private static Texture2D LineTexture()
    {
        var pix = new Color[64 * 16];
        for (int y = 0; y < 16; y++)
        {
            float v = Mathf.Abs(((y + 0.5f) / 16f) * 2f - 1f);
            for (int x = 0; x < 64; x++)
            {
                // Alpha fades to 0 over the first and last 3 columns, so stretched ends stay soft.
                // Across rows, alpha is (1 - v) * 2.2 clamped: full while v is below about 0.55,
                // then falling to near 0 at the outer rows.
                float taper = Mathf.Clamp01(Mathf.Min(x + 0.5f, 64 - x - 0.5f) / 3f);
                pix[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - v) * 2.2f) * taper);
            }
        }
        return NewTexture(64, 16, pix);
    }

    // ---------------------------------------------------------------
    // Debris (kirilan kup parcacikları)
    // ---------------------------------------------------------------

    private static Sprite pixel;
    /// <summary>
    /// A 4-px white square with point filtering, so it stays hard-edged when scaled up.
    /// </summary>
    public static Sprite Pixel => pixel != null ? pixel : (pixel = ToSprite(SolidTexture(4, Color.white), new Vector2(0.5f, 0.5f), point: true));

    private static Sprite[] chunks;
    /// <summary>
    /// Chunk outlines in a 32-px design space, scaled by 4 onto 128-px textures. Index i here is
    /// the variant passed to ChunkTexture.
    /// </summary>
    private static readonly Vector2[][] ChunkShapes =
    {
        new[] { new Vector2(3, 16), new Vector2(12, 6), new Vector2(30, 13), new Vector2(14, 25) },
        new[] { new Vector2(16, 1), new Vector2(23, 12), new Vector2(17, 31), new Vector2(9, 14) },
        new[] { new Vector2(4, 6), new Vector2(18, 2), new Vector2(28, 10), new Vector2(26, 24), new Vector2(12, 29), new Vector2(3, 18) },
        new[] { new Vector2(6, 3), new Vector2(27, 7), new Vector2(24, 22), new Vector2(9, 28) },
        new[] { new Vector2(16, 1), new Vector2(29, 12), new Vector2(22, 30), new Vector2(6, 26), new Vector2(3, 10) },
        new[] { new Vector2(3, 4), new Vector2(29, 9), new Vector2(14, 30) }
    };
    /// <summary>Kırılan kup parcalarinda kullanilan her sekil gorseli.</summary>
    internal static Sprite[] AllChunks()
    {
        // Called only for its side effect of building the array; its random pick is discarded.
        RandomChunk();
        return chunks;
    }
    public static Sprite RandomChunk()
    {
        // Rebuilds every chunk if the array is missing or its first sprite was destroyed; only
        // element 0 is checked.
        if (chunks == null || !chunks[0])
        {
            chunks = new Sprite[ChunkShapes.Length];
            for (int i = 0; i < chunks.Length; i++)
                chunks[i] = ToSprite(ChunkTexture(i), new Vector2(0.5f, 0.5f));
        }
        // Min keeps the index in range should the random value equal the upper bound.
        return chunks[Mathf.Min(chunks.Length - 1, (int)VisualRandom.Range(0f, chunks.Length))];
    }

    // ---------------------------------------------------------------
    // Core gems
    // ---------------------------------------------------------------

    private static Sprite darkCore;
    private static Sprite brightCore;
    /// <summary>
    /// Bright and dark gems are cached in separate fields.
    /// </summary>
    public static Sprite CoreGem(bool bright) => bright
        ? (brightCore != null ? brightCore : (brightCore = ToSprite(GemTexture(true), new Vector2(0.5f, 0.5f))))
        : (darkCore != null ? darkCore : (darkCore = ToSprite(GemTexture(false), new Vector2(0.5f, 0.5f))));

    private static Sprite squareRing;
    public static Sprite Ring => squareRing != null ? squareRing : (squareRing = ToSprite(SquareRingTexture(), new Vector2(0.5f, 0.5f)));
    private static Sprite dot;
    /// <summary>
    /// Dot and Glow are radial falloffs of 16 and 32 px with exponents 1.5 and 2.2; the higher
    /// power makes Glow's alpha drop faster away from the centre.
    /// </summary>
    public static Sprite Dot => dot != null ? dot : (dot = ToSprite(RadialTexture(16, 1.5f), new Vector2(0.5f, 0.5f)));
    private static Sprite glow;
    public static Sprite Glow => glow != null ? glow : (glow = ToSprite(RadialTexture(32, 2.2f), new Vector2(0.5f, 0.5f)));
    private static Sprite drop;
    public static Sprite Drop => drop != null ? drop : (drop = ToSprite(DropTexture(), new Vector2(0.5f, 0.5f)));

    // ---------------------------------------------------------------
    // Ground frost (rounded rect, nine-sliced)
    // ---------------------------------------------------------------

    private const int FrostScale = 4;
    private const int FrostSize = 256;
    /// <summary>
    /// Corner radius in pixels of the frost rounded rect, and also the nine-slice border width, so
    /// the corners are not stretched.
    /// </summary>
    private const int FrostCorner = 80;
    private const int FacetCell = 12;
    private static Texture2D frostTexture;
    private static Texture2D slabTexture;
    /// <summary>
    /// One sprite per quantized radius. All entries of a dictionary share one texture and differ
    /// only in pixels per unit.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Sprite> frostByRadius = new();
    private static readonly System.Collections.Generic.Dictionary<int, Sprite> slabByRadius = new();

    /// <summary>
    /// Both kinds go through SlicedSprite. fillAlpha only matters when the texture is first
    /// painted, because the ref field holds it afterward.
    /// </summary>
    public static Sprite PlatformFrost(float radius) => SlicedSprite(radius, frostByRadius, ref frostTexture, 0.6f);
    public static Sprite IceSlab(float radius) => SlicedSprite(radius, slabByRadius, ref slabTexture, 0.8f);

    /// <summary>
    /// Paints the chosen texture if needed by requesting radius 0.25, then returns it.
    /// </summary>
    internal static Texture2D DebugFrostTexture(bool slab)
    {
        if (!slab) PlatformFrost(0.25f);
        else IceSlab(0.25f);
        return slab ? slabTexture : frostTexture;
    }

    private static Sprite SlicedSprite(float radius, System.Collections.Generic.Dictionary<int, Sprite> cache,
                                       ref Texture2D texture, float fillAlpha)
    {
        // Radius is quantized to 0.05 units with a minimum key of 1. So 0.25 gives key 5, 0.24
        // also rounds to 5, and 0 becomes 1, meaning 0.05 units.
        int key = Mathf.Max(1, Mathf.RoundToInt(radius * 20f));
        if (cache.TryGetValue(key, out var cached) && cached) return cached;
        if (!texture)
        {
            texture = SlabTexture(fillAlpha);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
        }
        float cornerUnits = key / 20f;
        const int margin = FrostCorner;
        // Pixels per unit make the 80-px corner span cornerUnits of world space. Radius 0.25 gives
        // 80 / 0.25 = 320 ppu, so the whole 256-px tile is 0.8 units before nine-slicing. A border
        // equal to FrostCorner keeps the corners at that size while the edges and centre stretch.
        var sprite = Sprite.Create(texture, new Rect(0, 0, FrostSize, FrostSize), new Vector2(0.5f, 0.5f),
            pixelsPerUnit: FrostCorner / cornerUnits, extrude: 0u, meshType: SpriteMeshType.FullRect,
            border: new Vector4(margin, margin, margin, margin));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        cache[key] = sprite;
        return sprite;
    }

    /// <summary>
    /// Paints the 256-px tile: transparent outside the rounded rect, a blue outline band, a stepped
    /// top edge, a vertical shade gradient with diagonal stripes inside, and a tinted bottom strip.
    /// </summary>
    private static Texture2D SlabTexture(float fillAlpha)
    {
        var pix = new Color[FrostSize * FrostSize];
        for (int y = 0; y < FrostSize; y++)
        {
            for (int x = 0; x < FrostSize; x++)
            {
                float d = RoundedRectDistance(x, y, FrostSize, FrostCorner);
                // RoundedRectDistance is negative inside; anything more than half a pixel outside
                // is cleared.
                if (d > 0.5f) { pix[y * FrostSize + x] = Color.clear; continue; }
                Color c;
                int period = x / 16;
                // Columns are grouped into 16-px periods whose top-edge depths cycle through 12,
                // 24 and 16 px, which gives the top a stepped outline.
                float depth = (period % 3 == 0 ? 3f : period % 3 == 1 ? 6f : 4f) * 4f;
                // ridge and groove measure height above two lines under the top. For x in 0..15
                // the depth is 12, so rows 228 and up take the bright ridge colour and rows 220 to
                // 227 the groove blend.
                float ridge = y - (FrostSize - 16 - depth), groove = y - (FrostSize - 24 - depth);
                // The outline band covers roughly the outer 7 px and takes precedence over every
                // other branch.
                if (d > -7.2f) c = Outline;
                else if (ridge > -1f)
                {
                    var edge = new Color(0.96f, 1f, 1f, Mathf.Max(fillAlpha, 0.9f));
                    c = Color.Lerp(new Color(0.72f, 0.92f, 1f, 0.95f), edge, Mathf.Clamp01(ridge + 1f));
                }
                else if (groove > -1f)
                {
                    var edge = new Color(0.72f, 0.92f, 1f, 0.95f);
                    var bottom = Color.Lerp(FacetDark, FacetLight, SlabShade(y, FrostSize) * 0.8f + 0.1f);
                    bottom.a = fillAlpha;
                    c = Color.Lerp(bottom, edge, Mathf.Clamp01(groove + 1f));
                }
                else
                {
                    c = Color.Lerp(FacetDark, FacetLight, SlabShade(y, FrostSize) * 0.8f + 0.1f);
                    c.a = fillAlpha;
                    // FrostCorner cancels out here, so the stripe index is (x - y) mod 96, made
                    // non-negative. Diagonals with index 0..7 get a strong white stripe and 36..39
                    // a faint one, each softened at its sides.
                    int stripe = (x - FrostCorner - (y - FrostCorner)) % 96; if (stripe < 0) stripe += 96;
                    if (stripe < 8) c = Color.Lerp(c, Color.white, 0.55f * Mathf.Clamp01(Mathf.Min(stripe + 1, 8 - stripe) / 1.5f));
                    else if (stripe >= 36 && stripe < 40) c = Color.Lerp(c, Color.white, 0.35f * Mathf.Clamp01(Mathf.Min(stripe - 36 + 1, 40 - stripe) / 1.5f));
                    // Rows below 24 (0.3 of FrostCorner) blend 55% toward SideFace.
                    if (y < FrostCorner * 0.3f) c = Color.Lerp(c, SideFace, 0.55f);
                }
                // Final alpha fades across the boundary: full at d = -0.5 and zero at d = 0.5.
                c.a *= Mathf.Clamp01(0.5f - d);
                pix[y * FrostSize + x] = c;
            }
        }
        return NewTexture(FrostSize, FrostSize, pix);
    }

    /// <summary>
    /// Returns 0 to 0.5 over the bottom FrostCorner rows, 0.5 through the middle, and 0.5 to 1 over
    /// the top FrostCorner rows. For 256 px, y = 40 gives 0.25 and y = 216 gives 0.75. Callers map
    /// the result to 0.1..0.9 before lerping from dark to light.
    /// </summary>
    private static float SlabShade(int y, int size)
    {
        if (y < FrostCorner) return 0.5f * y / FrostCorner;
        if (y >= size - FrostCorner) return 0.5f + 0.5f * (y - (size - FrostCorner)) / FrostCorner;
        return 0.5f;
    }

    /// <summary>
    /// Signed distance from a pixel centre to a centred rounded square, negative inside; the
    /// square's half-size is size/2 - 1. For size 256 and radius 80, pixel (127,127) gives -126.5,
    /// while corner pixel (0,0) gives about 33.8 and is cleared.
    /// </summary>
    private static float RoundedRectDistance(int x, int y, int size, float radius)
    {
        float half = size / 2f - 1f;
        float px = x + 0.5f - size / 2f;
        float py = y + 0.5f - size / 2f;
        float qx = Mathf.Abs(px) - (half - radius);
        float qy = Mathf.Abs(py) - (half - radius);
        float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
        float inside = Mathf.Min(Mathf.Max(qx, qy), 0f);
        return outside + inside - radius;
    }

    /// <summary>
    /// Uncracked cube pixels per texture size. CubeTexture clones them before drawing cracks, so
    /// the cached arrays stay unmarked.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Color[]> cubeBase = new();

    /// <summary>
    /// Crack polylines in the 128-px cube design. Each later line starts on a point of an earlier
    /// one, so any prefix forms a connected pattern.
    /// </summary>
    private static readonly UnityEngine.Vector2[][] CrackLines =
    {
        new[] { new Vector2(52, 58), new Vector2(40, 64), new Vector2(34, 78), new Vector2(22, 84), new Vector2(18, 96) },
        new[] { new Vector2(52, 58), new Vector2(66, 52), new Vector2(72, 40), new Vector2(86, 34), new Vector2(90, 20) },
        new[] { new Vector2(52, 58), new Vector2(48, 42), new Vector2(38, 34), new Vector2(36, 14) },
        new[] { new Vector2(66, 52), new Vector2(74, 66), new Vector2(88, 72), new Vector2(94, 90) },
        new[] { new Vector2(40, 64), new Vector2(54, 74), new Vector2(56, 96) },
        new[] { new Vector2(72, 40), new Vector2(64, 26), new Vector2(52, 20), new Vector2(50, 8) },
        new[] { new Vector2(22, 84), new Vector2(12, 74), new Vector2(10, 60) },
        new[] { new Vector2(88, 72), new Vector2(100, 70), new Vector2(102, 54) }
    };

    /// <summary>
    /// Number of crack lines drawn per stage, taken from the start of CrackLines: none, 2, 4 and
    /// all 8.
    /// </summary>
    private static readonly int[] CrackLinesByStage = { 0, 2, 4, 8 };

    private static Texture2D CubeTexture(int size, int stage)
    {
        float u = size / 128f;     // Koordinatlar 128px tasarima aitti
        if (!cubeBase.TryGetValue(size, out var basePix))
        {
            basePix = new Color[size * size];
            // For 256 px, u is 2, so the front spans 12 to 208 and the depth is 36 px.
            Vector2 start = new Vector2(6, 6) * u, end = new Vector2(104, 104) * u;
            DrawCrystalBlock(basePix, size, size, start, end, depth: 18f * u, edge: 2.2f * u, scale: u);
            cubeBase[size] = basePix;
        }
        // The clone keeps the cached base unchanged for the other stages.
        var pix = (Color[])basePix.Clone();
        int cracks = CrackLinesByStage[stage];
        // Every thick blue stroke is drawn before any thin white one, so the white cores sit on
        // top even where cracks cross. At 256 px the widths are 7.2 and 2.8 px.
        for (int pass = 0; pass < 2; pass++)
            for (int ci = 0; ci < cracks; ci++)
            {
                var l = CrackLines[ci];
                for (int i = 0; i + 1 < l.Length; i++)
                    Stroke(pix, size, size, l[i] * u, l[i + 1] * u, (pass == 0 ? 3.6f : 1.4f) * u, pass == 0 ? new Color(0.30f, 0.60f, 0.95f, 0.85f) : Color.white);
            }
        return NewTexture(size, size, pix);
    }

    /// <summary>
    /// Paints the small cube on 128 px with its front from 8 to 88, depth 28 and a 4.4-px outline.
    /// Scale 1.2 thickens its detail strokes.
    /// </summary>
    private static Texture2D SmallCubeTexture()
    {
        var pix = new Color[128 * 128];
        DrawCrystalBlock(pix, 128, 128, new Vector2(2, 2) * 4, new Vector2(22, 22) * 4, depth: 28, edge: 4.4f, scale: 1.2f);
        return NewTexture(128, 128, pix);
    }

    /// <summary>
    /// Fills a polygon split at ridgeX into a light left facet and a dark right facet. It adds an
    /// inner outline band of width edge and a one-pixel fading outline outside.
    /// </summary>
    private static void DrawPrism(Color[] px, int w, int h, Vector2[] poly, float ridgeX, float edge)
    {
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float de = EdgeDistance(p, poly);
                if (!InPolygon(p, poly))
                {
                    if (de < 1f)
                    {
                        var o = Outline;
                        o.a *= 1f - de;
                        px[y * w + x] = o;
                    }
                }
                else if (de < edge) px[y * w + x] = Outline;
                else
                {
                    bool top = p.x < ridgeX;
                    var c = top ? FacetLight : FacetDark;
                    // Above 60% of the height each facet blends toward TopFace or SideFace,
                    // reaching 40% at the top row: (1 - 0.6) * 2 = 0.8, clamped, times 0.5.
                    c = Color.Lerp(c, top ? TopFace : SideFace, Mathf.Clamp01((p.y / h - 0.6f) * 2f) * 0.5f);
                    px[y * w + x] = c;
                }
            }
        }
    }

    /// <summary>
    /// The shard is 128x256, with the polygon in a 32x64 design scaled by 4; at ppu 256 the sprite
    /// is 0.5 by 1 unit. The strokes are layered after the fill, so their order decides what shows.
    /// </summary>
    private static Texture2D ShardTexture()
    {
        var pix = new Color[128 * FrostSize];
        // Flat bottom from x 6 to 26, straight sides up to y 40, then a taper to the point at (16,
        // 63.5).
        Vector2[] poly = { new(6, 0), new(26, 0), new(26, 40), new(16, 63.5f), new(6, 40) };
        DrawPrism(pix, 128, FrostSize, Scaled(poly, 4f), ridgeX: 64f, edge: 4f + 1.2f);
        // Ridge: the slender bright "needle" in the middle
        Stroke(pix, 128, FrostSize, new Vector2(16f, 1) * 4, new Vector2(16f, 62) * 4, 4f + 1.6f, new Color(1, 1, 1, 0.75f));
        // Horizontal seam
        Stroke(pix, 128, FrostSize, new Vector2(6f, 40) * 4, new Vector2(26f, 40) * 4, 4f + 0.4f, FacetLine);
        Stroke(pix, 128, FrostSize, new Vector2(10f, 4) * 4, new Vector2(10f, 37) * 4, 8f + 0.8f, new Color(1, 1, 1, 0.5f));
        Stroke(pix, 128, FrostSize, new Vector2(6.8f, 41) * 4, new Vector2(15.5f, 61) * 4, 4f + 1.6f, Shine);
        Stroke(pix, 128, FrostSize, new Vector2(21, 44) * 4, new Vector2(17.5f, 56) * 4, 4f + 0.8f, new Color(0.6f, 1, 0.95f, 0.5f));
        Star(pix, 128, FrostSize, new Vector2(12, 30) * 4, 12);
        return NewTexture(128, FrostSize, pix);
    }

    private static Texture2D IcicleTexture()
    {
        var pix = new Color[96 * FrostSize];
        // Same 4x design as the shard but 96 px wide and inverted: the flat base is at the top and
        // the point near the bottom row.
        Vector2[] poly = { new(3, 63.5f), new(21, 63.5f), new(21, 42), new(12, 0.5f), new(3, 42) };
        DrawPrism(pix, 96, FrostSize, Scaled(poly, 4f), ridgeX: 48f, edge: 4f + 0.8f);
        Stroke(pix, 96, FrostSize, new Vector2(12, 1) * 4, new Vector2(12, 62) * 4, 4.8f, new Color(1, 1, 1, 0.7f));
        Stroke(pix, 96, FrostSize, new Vector2(3, 42) * 4, new Vector2(21, 42) * 4, 4f, FacetLine);
        Stroke(pix, 96, FrostSize, new Vector2(6.5f, 45) * 4, new Vector2(6.5f, 61) * 4, 8f, new Color(1, 1, 1, 0.5f));
        // Small gold glint next to the ridge
        Stroke(pix, 96, FrostSize, new Vector2(14, 30) * 4, new Vector2(12.5f, 8) * 4, 4.4f, new Color(1, 0.9f, 0.6f, 0.45f));
        return NewTexture(96, FrostSize, pix);
    }

    /// <summary>Broken crystal chunk: flat facets divided by cracks.</summary>
    private static Texture2D ChunkTexture(int variant)
    {
        var pix = new Color[128 * 128];
        var facets = Scaled(ChunkShapes[variant], 4f);
        var center = Vector2.zero;
        foreach (var v in facets) center += v;
        // The centre is the plain average of the vertices. The facet centre is then shifted 6 px
        // left and 6 px up from it.
        center /= facets.Length;
        DrawFaceted(pix, 128, 128, facets, center + new Vector2(-1.5f, 1.5f) * 4, edge: 4f + 0.4f, alphaScale: 1.1f);
        // Long crack: the segment that connects the two farthest vertices of the shape
        Vector2 ca = facets[0], cb = facets[0]; float far = 0f;
        // Tests every vertex pair for the largest squared distance, keeping the first pair on
        // ties. For variant 5, scaled to (12,16), (116,36) and (56,120), the pair (12,16)-(56,120)
        // wins with 12752 over 11216 and 10656.
        for (int i = 0; i < facets.Length; i++)
            for (int j = i + 1; j < facets.Length; j++)
            {
                float d = (facets[i] - facets[j]).sqrMagnitude;
                if (d > far) { far = d; ca = facets[i]; cb = facets[j]; }
            }
        // The crack is trimmed by 8% at each end, so it stops short of the outline.
        Stroke(pix, 128, 128, Vector2.Lerp(ca, cb, 0.08f), Vector2.Lerp(ca, cb, 0.92f), 3f + 0.2f, new Color(1, 1, 1, 0.8f));
        // The glint colour cycles through three tints by variant % 3.
        var glint = variant % 3 == 0 ? new Color(1f, 0.65f, 0.85f, 0.55f) : variant % 3 == 1 ? new Color(1f, 0.92f, 0.55f, 0.55f) : new Color(0.55f, 1f, 0.92f, 0.55f);
        Stroke(pix, 128, 128, Vector2.Lerp(center, ca, 0.3f), Vector2.Lerp(center, ca, 0.75f), 2.8f, glint);
        Star(pix, 128, 128, Vector2.Lerp(center, cb, 0.35f), 10f);
        return NewTexture(128, 128, pix);
    }

    /// <summary>Two versions of a faceted gem (bright/dark).</summary>
    private static Texture2D GemTexture(bool bright)
    {
        // Gem on 192 px: a hexagon of radius 30 in a 64-px design, scaled by 3. It is faceted,
        // then recoloured by brightness, and a star is added last.
        var pix = new Color[192 * 192];
        const int s = 3;
        Vector2[] poly = new Vector2[6];
        for (int i = 0; i < 6; i++)
        {
            float ang = Mathf.PI / 2 + i * Mathf.PI / 3;
            // Starting at PI/2 puts a vertex straight up, so the hexagon has points at the top and
            // bottom.
            poly[i] = new Vector2(32 + Mathf.Cos(ang) * 30, 32 + Mathf.Sin(ang) * 30) * s;
        }
        DrawFaceted(pix, 192, 192, poly, new Vector2(29f, 35f) * s, edge: 4f + 0.8f, alphaScale: 1.3f);
        // Recolouring replaces each painted pixel's colour with a tint chosen by its mean RGB, so
        // the facet shading pattern carries over. Fully transparent pixels are skipped.
        for (int i = 0; i < pix.Length; i++)
        {
            var c = pix[i];
            if (c.a <= 0f) continue;
            float brightness = (c.r + c.g + c.b) / 3f;
            // Dark gems map brightness 0.5..1 onto navy through mid-blue. Because Color.Lerp
            // clamps t, any brightness at or below 0.5 becomes pure navy. Alpha is then boosted by
            // 1.25 and clamped.
            var tint = bright
                ? Color.Lerp(new Color(0.8f, 0.92f, 1f), Color.white, brightness)
                : Color.Lerp(new Color(0.04f, 0.06f, 0.16f), new Color(0.35f, 0.5f, 0.85f), (brightness - 0.5f) * 2f);
            pix[i] = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(c.a * 1.25f));
        }
        // Drawn after the recolour, so its Shine stays white.
        Star(pix, 192, 192, new Vector2(22, 44) * s, 18f);
        return NewTexture(192, 192, pix);
    }

    /// <summary>Four thin lines + one radial glow draw from the center.</summary>
    private static Texture2D SparkleTexture()
    {
        var pix = new Color[64 * 64];
        var c = new Vector2(32, 32);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                var d = new Vector2(x + 0.5f, y + 0.5f) - c;
                float a = d.magnitude / 32f, glow = Mathf.Exp(-a * a * 18f) * 0.9f;
                // The horizontal and vertical arms have a Gaussian cross-section whose width term
                // narrows from 2.8 at the centre to 0.6 at the ends, and they fade to zero 31 px
                // out. The diagonals are thinner and vanish at about 0.45 of the radius.
                float horizontal = Mathf.Exp(-(d.y * d.y) / (0.6f + 2.2f * (1f - Mathf.Abs(d.x) / 32f))) * Mathf.Clamp01(1f - Mathf.Abs(d.x) / 31f);
                float vertical = Mathf.Exp(-(d.x * d.x) / (0.6f + 2.2f * (1f - Mathf.Abs(d.y) / 32f))) * Mathf.Clamp01(1f - Mathf.Abs(d.y) / 31f);
                float diagA = Mathf.Exp(-((d.x - d.y) * (d.x - d.y)) / 2f) * Mathf.Clamp01(1f - a * 2.2f);
                float diagB = Mathf.Exp(-((d.x + d.y) * (d.x + d.y)) / 2f) * Mathf.Clamp01(1f - a * 2.2f);
                float alpha = Mathf.Clamp01(glow + horizontal + vertical + 0.6f * (diagA + diagB));
                var col = Color.Lerp(new Color(0.62f, 0.9f, 1f, 1f), Color.white, Mathf.Clamp01(glow * 1.5f + Mathf.Max(horizontal, vertical) * 0.6f));
                col.a = alpha;
                pix[y * 64 + x] = col;
            }
        return NewTexture(64, 64, pix);
    }
    /// <summary>Six-armed snowflake.</summary>
    private static Texture2D SnowflakeTexture()
    {
        var pix = new Color[64 * 64];
        var c = new Vector2(32, 32);
        Color deep = new Color(0.55f, 0.85f, 1f, 1), core = new Color(0.95f, 1f, 1f, 1);
        // Pass 0 draws every arm and branch wide in deep blue, and pass 1 retraces them thin in
        // near white. Each stroke therefore gets a light core with a blue rim.
        for (int pass = 0; pass < 2; pass++)
        {
            float w = pass == 0 ? 5f : 2.4f;
            for (int i = 0; i < 6; i++)
            {
                float ang = i * Mathf.PI / 3 + Mathf.PI / 2;
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Stroke(pix, 64, 64, c, c + dir * 28, w, pass == 0 ? deep : core);
                // pine tree branches at two points
                for (int b = 1; b <= 2; b++)
                {
                    // Branches start 15 and 22 px from the centre with lengths 7 and 5, angled
                    // about 56 degrees to either side of the arm.
                    var from = c + dir * (8f + b * 7);
                    float len = 9f - b * 2;
                    float a1 = ang + Mathf.PI / 3.2f, a2 = ang - Mathf.PI / 3.2f;
                    Stroke(pix, 64, 64, from, from + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * len, w * 0.85f, pass == 0 ? deep : core);
                    Stroke(pix, 64, 64, from, from + new Vector2(Mathf.Cos(a2), Mathf.Sin(a2)) * len, w * 0.85f, pass == 0 ? deep : core);
                }
            }
        }
        return NewTexture(64, 64, pix);
    }

    /// <summary>Drop shape: big rounded head, pointed tail.</summary>
    private static Texture2D DropTexture()
    {
        // The drop is 32x48. Texture rows grow upward, so the round head sits near the bottom
        // around (16,15) and the tail points up to y 46.
        var pix = new Color[32 * 48];
        var lit = new Color(0.62f, 0.9f, 1f, 0.92f);
        var shade = new Color(0.35f, 0.68f, 1f, 0.95f);
        var head = new Vector2(16, 15);
        for (int y = 0; y < 48; y++)
            for (int x = 0; x < 32; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float d;
                // Below the head centre the distance is to a circle of radius 12. Above it, it is
                // the horizontal distance to a half width that shrinks to 0 at y 46; halfway (t
                // 0.5) that half width is 12 * 0.5 * 0.925 = 5.55.
                if (p.y <= head.y) d = Vector2.Distance(p, head) - 12f;
                else
                {
                    float t = Mathf.Clamp01((p.y - head.y) / (46f - head.y));
                    float halfW = 12f * (1f - t) * (1f - t * 0.15f);
                    d = Mathf.Abs(p.x - head.x) - halfW;
                    // At and above y 46 the vertical distance also counts, which closes the tip.
                    if (t >= 1f) d = Mathf.Max(d, p.y - 46f);
                }
                if (d > 1f) continue;
                float a = Mathf.Clamp01(1f - d);
                // The outer 2.5 px form a darker rim; everything inside uses the lighter colour.
                var c = d > -2.5f ? shade : lit;
                c.a *= a;
                pix[y * 32 + x] = c;
            }
        Stroke(pix, 32, 48, new Vector2(11, 12), new Vector2(11, 20), 3.2f, new Color(1f, 1f, 1f, 0.9f));
        Stroke(pix, 32, 48, new Vector2(12, 25), new Vector2(13.5f, 31), 1.6f, new Color(1f, 1f, 1f, 0.6f));
        return NewTexture(32, 48, pix);
    }

    private static Texture2D SquareRingTexture()
    {
        var pix = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float ax = Mathf.Abs((x + 0.5f) / 64f * 2 - 1), ay = Mathf.Abs((y + 0.5f) / 64f * 2 - 1);
                float ring = Mathf.Max(ax, ay);
                // Chebyshev distance from the centre makes the ring square. Alpha peaks at 0.85
                // and falls to 0 at 0.80 and 0.90.
                float a = Mathf.Clamp01(1f - Mathf.Abs(ring - 0.85f) / 0.05f);
                pix[y * 64 + x] = new Color(0.82f, 0.96f, 1f, a);
            }
        return NewTexture(64, 64, pix);
    }

    /// <summary>
    /// Alpha is (1 - distance)^power: 1 at the centre and 0 on and beyond the inscribed circle. A
    /// larger power concentrates the alpha toward the centre.
    /// </summary>
    private static Texture2D RadialTexture(int size, float power)
    {
        var pix = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f) / size * 2 - 1, dy = (y + 0.5f) / size * 2 - 1;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(1f - d);
                pix[y * size + x] = new Color(1, 1, 1, Mathf.Pow(a, power));
            }
        return NewTexture(size, size, pix);
    }

    // ---------------------------------------------------------------
    // Pixel helpers
    // ---------------------------------------------------------------

    private static Sprite ToSprite(Texture2D tex, Vector2 pivot, bool point = false)
    {
        tex.filterMode = point ? FilterMode.Point : FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        // HideAndDontSave keeps these generated assets out of the hierarchy, out of saved scenes
        // and out of unused-asset unloading.
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Pixels per unit equal the longer side, so each sprite made here is one world unit along
        // its longest side; Drop at 32x48 is 0.667 by 1 unit.
        var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot,
            pixelsPerUnit: Mathf.Max(tex.width, tex.height));
        s.hideFlags = HideFlags.HideAndDontSave;
        return s;
    }

    private static Texture2D NewTexture(int w, int h, Color[] pixels)
    {
        // No mipmaps. SetPixels reads row-major data starting at the bottom row, and Apply uploads
        // it to the GPU.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    private static Texture2D SolidTexture(int size, Color color)
    {
        var pix = new Color[size * size];
        for (int i = 0; i < pix.Length; i++) pix[i] = color;
        return NewTexture(size, size, pix);
    }

    /// <summary>
    /// Even-odd ray cast to the right: each edge that straddles p.y and crosses to the right of p
    /// flips the result. The straddle test guarantees pj.y != pi.y, so the division never has a
    /// zero denominator.
    /// </summary>
    private static bool InPolygon(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var pi = poly[i]; var pj = poly[j];
            if ((pi.y > p.y) != (pj.y > p.y) && p.x < (pj.x - pi.x) * (p.y - pi.y) / (pj.y - pi.y) + pi.x)
                inside = !inside;
        }
        return inside;
    }

    private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // Projects p onto the segment and clamps to its ends. The 1e-6 floor stops a zero-length
        // segment from dividing by zero and reduces it to the distance to point a.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
        return Vector2.Distance(p, a + ab * t);
    }

    private static float EdgeDistance(Vector2 p, Vector2[] poly)
    {
        // Includes the closing edge from the last vertex back to the first.
        float best = float.MaxValue;
        for (int i = 0; i < poly.Length; i++)
            best = Mathf.Min(best, SegmentDistance(p, poly[i], poly[(i + 1) % poly.Length]));
        return best;
    }

    /// <summary>Draws an anti-aliased line on the pixel buffer.</summary>
    private static void Stroke(Color[] px, int w, int h, Vector2 a, Vector2 b, float thickness, Color color)
    {
        // Only the segment's bounding box is visited, padded by the thickness plus one pixel and
        // clipped to the buffer.
        int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - thickness - 1));
        int maxX = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + thickness + 1));
        int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - thickness - 1));
        int maxY = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + thickness + 1));
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                float d = SegmentDistance(new Vector2(x + 0.5f, y + 0.5f), a, b);
                // Coverage is 1 within thickness/2 - 0.5 of the segment and falls to 0 at
                // thickness/2 + 0.5, scaled by the colour's alpha. For thickness 4, d = 1.5 gives
                // 1 and d = 2 gives 0.5.
                float cov = Mathf.Clamp01(thickness * 0.5f + 0.5f - d) * color.a;
                if (cov <= 0f) continue;
                var cur = px[y * w + x];
                var blend = Color.Lerp(cur, color, cov);
                // Colour blends by coverage, but alpha only ever rises, so a stroke never lowers
                // the opacity beneath it.
                blend.a = Mathf.Max(cur.a, cov);
                px[y * w + x] = blend;
            }
    }

    /// <summary>Straight 4-pointed star.</summary>
    private static void Star(Color[] px, int w, int h, Vector2 c, float r)
    {
        // Arm thickness is 28% of r, at least 1 px.
        Stroke(px, w, h, c + new Vector2(-r, 0), c + new Vector2(r, 0), Mathf.Max(1f, r * 0.28f), Shine);
        Stroke(px, w, h, c + new Vector2(0, -r), c + new Vector2(0, r), Mathf.Max(1f, r * 0.28f), Shine);
    }

    /// <summary>Small diagonal cross.</summary>
    private static void DiagStar(Color[] px, int w, int h, Vector2 c, float r)
    {
        // Arms run 0.7 r along each diagonal, with thickness 22% of r and at least 1 px.
        var d = new Vector2(r, r) * 0.7f;
        var e = new Vector2(r, -r) * 0.7f;
        Stroke(px, w, h, c - d, c + d, Mathf.Max(1f, r * 0.22f), new Color(1, 1, 1, 0.7f));
        Stroke(px, w, h, c - e, c + e, Mathf.Max(1f, r * 0.22f), new Color(1, 1, 1, 0.7f));
    }

    private static Vector2[] Scaled(Vector2[] poly, float k)
    {
        var r = new Vector2[poly.Length];
        for (int i = 0; i < poly.Length; i++) r[i] = poly[i] * k;
        return r;
    }

    /// <summary>
    /// Maps the cosine between a facet's outward direction and LightDir from -1..1 onto 0..1
    /// between FacetDark and FacetLight. Facing (-1, 0) gives a cosine of 0.6 and so t 0.8; a zero
    /// vector gives cosine 0, the midpoint.
    /// </summary>
    private static Color FacetColor(Vector2 facing, float alphaScale = 1f)
    {
        float lit = facing.sqrMagnitude > 1e-6f ? Vector2.Dot(facing.normalized, LightDir.normalized) : 0f;
        var c = Color.Lerp(FacetDark, FacetLight, lit * 0.5f + 0.5f);
        c.a *= alphaScale;
        return c;
    }

    /// <summary>Fills the outline with facets; each pixel takes the facet whose edge midpoint lies closest in direction from the center.</summary>
    private static void DrawFaceted(Color[] px, int w, int h, Vector2[] poly, Vector2 center, float edge, float alphaScale)
    {
        // Each facet is represented by the midpoint of one polygon edge, so a polygon with n
        // vertices gets n facets.
        int n = poly.Length;
        var mid = new Vector2[n];
        for (int i = 0; i < n; i++) mid[i] = (poly[i] + poly[(i + 1) % n]) * 0.5f;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var pt = new Vector2(x + 0.5f, y + 0.5f);
                float de = EdgeDistance(pt, poly);
                if (!InPolygon(pt, poly))
                {
                    if (de < 1f)
                    {
                        var o = Outline;
                        o.a *= 1f - de;
                        px[y * w + x] = o;
                    }
                    continue;
                }
                if (de < edge) { px[y * w + x] = Outline; continue; }
                // Picks the edge midpoint whose direction from center has the largest cosine with
                // the pixel's direction. A pixel exactly at center normalizes to zero, so every
                // dot is 0 and facet 0 wins.
                int best = 0; float bestDot = float.MinValue;
                var dir = pt - center;
                for (int i = 0; i < n; i++)
                {
                    float d = Vector2.Dot((mid[i] - center).normalized, dir.normalized);
                    if (d > bestDot) { bestDot = d; best = i; }
                }
                px[y * w + x] = FacetColor(mid[best] - center, alphaScale);
            }
        // Thin lines from center to each vertex are drawn over the fill.
        for (int i = 0; i < n; i++) Stroke(px, w, h, center, poly[i], Mathf.Max(1f, edge * 0.6f), FacetLine);
        for (int i = 0; i < n; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % n];
            // The edge normal is flipped to point away from center. Edges whose outward normal
            // lies within about 75 degrees of LightDir (cosine above 0.25) get a white highlight
            // along their middle 80%.
            var normal = new Vector2(b.y - a.y, a.x - b.x);
            if (Vector2.Dot((a + b) * 0.5f - center, normal) < 0f) normal = -normal;
            if (Vector2.Dot(normal.normalized, LightDir.normalized) > 0.25f)
                Stroke(px, w, h, Vector2.Lerp(a, b, 0.1f), Vector2.Lerp(a, b, 0.9f), Mathf.Max(1f, edge * 0.8f), new Color(1f, 1f, 1f, 0.8f));
        }
    }
    /// <summary>Crystal block: faceted front face + slanted top/side faces + mouth ring.</summary>
    private static void DrawCrystalBlock(Color[] px, int w, int h, Vector2 frontMin, Vector2 frontMax, float depth, float edge, float scale)
    {
        // Oblique box in pixel space. The top face is the front's top edge shifted up and right by
        // depth, the side face is its right edge shifted the same way, and outer is the six-point
        // silhouette of all three.
        var top = new[]
        {
            new Vector2(frontMin.x, frontMax.y), frontMax,
            new Vector2(frontMax.x + depth, frontMax.y + depth), new Vector2(frontMin.x + depth, frontMax.y + depth),
        };
        var side = new[]
        {
            new Vector2(frontMax.x, frontMin.y), new Vector2(frontMax.x + depth, frontMin.y + depth),
            new Vector2(frontMax.x + depth, frontMax.y + depth), frontMax,
        };
        var outer = new[]
        {
            frontMin, new Vector2(frontMax.x, frontMin.y), new Vector2(frontMax.x + depth, frontMin.y + depth),
            new Vector2(frontMax.x + depth, frontMax.y + depth), new Vector2(frontMin.x + depth, frontMax.y + depth),
            new Vector2(frontMin.x, frontMax.y),
        };
        var size = frontMax - frontMin;
        // The facet centre sits at 42% across and 60% up the front face; for the 256-px cube that
        // is (94.3, 129.6).
        var center = frontMin + new Vector2(size.x * 0.42f, size.y * 0.6f);
        // Eight rim points, including uneven mid-edge points, give eight irregular front facets;
        // their directions come from outerMid.
        var rim = new[]
        {
            frontMin, new Vector2(frontMin.x + size.x * 0.55f, frontMin.y), new Vector2(frontMax.x, frontMin.y),
            new Vector2(frontMax.x, frontMin.y + size.y * 0.45f), frontMax, new Vector2(frontMin.x + size.x * 0.4f, frontMax.y),
            new Vector2(frontMin.x, frontMax.y), new Vector2(frontMin.x, frontMin.y + size.y * 0.52f),
        };
        var outerMid = new Vector2[rim.Length];
        for (int i = 0; i < rim.Length; i++) outerMid[i] = (rim[i] + rim[(i + 1) % rim.Length]) * 0.5f;
        var topMid = (top[0] + top[2]) * 0.5f;
        // Mouth is an octagon of radius 20% of the front size around center, rotated half a step
        // so no vertex lies on an axis.
        var mouth = new Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            float a = (i + 0.5f) * Mathf.PI * 2f / 8f;
            mouth[i] = center + new Vector2(Mathf.Cos(a) * size.x * 0.2f, Mathf.Sin(a) * size.y * 0.2f);
        }

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var pt = new Vector2(x + 0.5f, y + 0.5f);
                // Same outside fade and inner outline as DrawPrism, measured against the full
                // silhouette.
                float de = EdgeDistance(pt, outer);
                if (!InPolygon(pt, outer))
                {
                    if (de < 1f)
                    {
                        var o = Outline;
                        o.a *= 1f - de;
                        px[y * w + x] = o;
                    }
                    continue;
                }
                Color c;
                if (de < edge) c = Outline;
                else if (InPolygon(pt, top)) c = (pt - topMid).x + (pt - topMid).y * 0.3f < 0 ? TopFace : Color.Lerp(TopFace, FacetDark, 0.25f);
                else if (InPolygon(pt, side)) c = pt.y - frontMin.y - depth * 0.5f > pt.x - frontMax.x + size.y * 0.5f ? SideFace : Color.Lerp(SideFace, FacetDark, 0.4f);
                else
                {
                    // Front-face pixels get a facet through the same max-cosine pick as
                    // DrawFaceted. Each then leans 18% lighter or darker by which side of the
                    // facet direction it falls on (sign of the 2D cross product), which splits
                    // every facet into two tones.
                    int best = 0; float bestDot = float.MinValue;
                    var dir = (pt - center).normalized;
                    for (int i = 0; i < outerMid.Length; i++)
                    {
                        float d = Vector2.Dot((outerMid[i] - center).normalized, dir);
                        if (d > bestDot) { bestDot = d; best = i; }
                    }
                    c = FacetColor(outerMid[best] - center, 0.85f);
                    var facing = outerMid[best] - center;
                    float cross = facing.x * dir.y - facing.y * dir.x;
                    c = Color.Lerp(c, cross > 0 ? FacetLight : FacetDark, 0.18f);
                    // Pixels inside the mouth octagon are overwritten with a pale translucent
                    // fill.
                    if (InPolygon(pt, mouth)) c = new Color(0.95f, 1f, 1f, 0.5f);
                }
                px[y * w + x] = c;
            }
        // Rim and mouth both have eight points, so spoke i joins mouth vertex i to rim point i. A
        // fainter spoke also joins it to the rim edge midpoint.
        for (int i = 0; i < rim.Length; i++)
        {
            var m = mouth[i % 8];
            Stroke(px, w, h, m, rim[i], Mathf.Max(1f, 1.1f * scale), FacetLine);
            Stroke(px, w, h, m, outerMid[i], Mathf.Max(1f, 0.8f * scale), new Color(1f, 1f, 1f, 0.15f));
        }
        for (int i = 0; i < 8; i++) Stroke(px, w, h, mouth[i], mouth[(i + 1) % 8], Mathf.Max(1f, 1.2f * scale), new Color(1f, 1f, 1f, 0.6f));
        // Four tinted streaks start at the odd mouth vertices and run outward from 3 to 11 scaled
        // px.
        var core = new[] { new Color(1, 0.62f, 0.85f, 0.55f), new Color(1, 0.92f, 0.5f, 0.55f), new Color(0.55f, 1, 0.92f, 0.55f), new Color(0.75f, 0.7f, 1, 0.5f) };
        for (int i = 0; i < 4; i++)
        {
            var a = mouth[(i * 2 + 1) % 8];
            var dir = (a - center).normalized;
            Stroke(px, w, h, a + dir * 3 * scale, a + dir * 11 * scale, Mathf.Max(1f, 1.6f * scale), core[i]);
        }
        // The remaining strokes are highlights laid over everything above, so they stay on top:
        // face diagonals, the top and right front edges, the left edge, two diagonal glints and
        // the stars.
        Stroke(px, w, h, top[0], top[2], Mathf.Max(1f, 1.1f * scale), FacetLine);
        Stroke(px, w, h, side[0], side[2], Mathf.Max(1f, 1.1f * scale), new Color(1, 1, 1, 0.3f));
        Stroke(px, w, h, new Vector2(frontMin.x + edge, frontMax.y), frontMax, Mathf.Max(1.5f, 2.2f * scale), Shine);
        Stroke(px, w, h, top[3], top[2], Mathf.Max(1f, 1.4f * scale), new Color(1, 1, 1, 0.85f));
        Stroke(px, w, h, new Vector2(frontMax.x, frontMin.y + edge), frontMax, Mathf.Max(1.5f, 1.8f * scale), new Color(0.75f, 0.94f, 1, 0.95f));
        Stroke(px, w, h, new Vector2(frontMin.x, frontMin.y + edge), new Vector2(frontMin.x, frontMax.y), Mathf.Max(1f, 1.4f * scale), new Color(1, 1, 1, 0.7f));
        Stroke(px, w, h, frontMin + new Vector2(size.x * 0.12f, size.y * 0.5f), frontMin + new Vector2(size.x * 0.45f, size.y * 0.86f), Mathf.Max(1.5f, 4.5f * scale), new Color(1, 1, 1, 0.55f));
        Stroke(px, w, h, frontMin + new Vector2(size.x * 0.2f, size.y * 0.32f), frontMin + new Vector2(size.x * 0.68f, size.y * 0.84f), Mathf.Max(1f, 2f * scale), new Color(1, 1, 1, 0.4f));
        Star(px, w, h, frontMin + new Vector2(size.x * 0.78f, size.y * 0.76f), 6f * scale);
        DiagStar(px, w, h, frontMin + new Vector2(size.x * 0.78f, size.y * 0.76f), 3f * scale);
        Star(px, w, h, frontMin + new Vector2(size.x * 0.24f, size.y * 0.2f), 3.5f * scale);
        Star(px, w, h, center + new Vector2(-size.x * 0.06f, size.y * 0.08f), 4f * scale);
    }
}
