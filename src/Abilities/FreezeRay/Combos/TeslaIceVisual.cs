/*
 * Draws a frozen spark link: an ice beam and glow along a line box, ice chunks scattered along it,
 * and an ice cube shell over each spark node's first lit orb. Create builds the object with its
 * beam and glow children; Set attaches nodes and the line, tinting their renderers and choosing
 * the sorting layer and order that every part copies. Each LateUpdate follows the line, advances a
 * crack stage from Remaining01 that never goes back down, drops chunks as the stage rises, and
 * spawns sparkles, dust or water drops; Heat shifts the colours toward warm. Finish removes the
 * glazes, plays a shatter or steam ending, and destroys the object; once finished, Set and
 * LateUpdate do nothing.
 */
using BoplFixedMath;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

internal sealed class TeslaIceVisual : MonoBehaviour
{
    /// <summary>
    /// Blend factor toward warm colours. Color.Lerp clamps it, so values outside 0 to 1 act as the
    /// ends, and any value above 0.01 turns the dust into water drops.
    /// </summary>
    public float Heat;
    /// <summary>
    /// Stage thresholds: above 0.6 gives stage 0, above 0.35 gives 1, above 0.15 gives 2, and
    /// anything lower gives 3.
    /// </summary>
    public float Remaining01 = 1f;

    private SimpleSparkNode parent;
    private SimpleSparkNode child;
    private DPhysicsBox line;
    private SpriteRenderer beam;
    private SpriteRenderer glow;
    /// <summary>
    /// Base sorting layer and order; the glow uses order, and the beam, chunks and shells stack 1,
    /// 2 and 3 above it.
    /// </summary>
    private int layer;
    private int order;
    /// <summary>
    /// Set once the line's own renderer has supplied the sorting, after which node renderers no
    /// longer change the layer.
    /// </summary>
    private bool fromLine;
    /// <summary>
    /// Crack stage from 0 to 3; it only ever rises.
    /// </summary>
    private int stage;
    private float sparkleTimer;
    private float dustTimer;
    private bool finished;

    private readonly List<IceGlaze> glazes = new List<IceGlaze>();
    /// <summary>
    /// Makes each renderer get tinted at most once across the nodes and the line, so no renderer is
    /// glazed twice.
    /// </summary>
    private readonly HashSet<SpriteRenderer> glazed = new HashSet<SpriteRenderer>();
    private readonly List<Chunk> chunks = new List<Chunk>();
    private readonly List<Shell> shells = new List<Shell>();

    public static TeslaIceVisual Create()
    {
        var go = new GameObject("MitarelMod_TeslaIce");
        var v = go.AddComponent<TeslaIceVisual>();
        v.beam = new GameObject("IceBeam").AddComponent<SpriteRenderer>();
        v.beam.transform.SetParent(go.transform, false);
        v.beam.sprite = IceArt.Pixel;
        v.glow = new GameObject("IceGlow").AddComponent<SpriteRenderer>();
        v.glow.transform.SetParent(go.transform, false);
        v.glow.sprite = IceArt.Pixel;
        return v;
    }

    /// <summary>
    /// Can be called repeatedly; nodes or a line box already held are ignored, so a repeated call
    /// with the same arguments does nothing.
    /// </summary>
    public void Set(SimpleSparkNode parentNode, SimpleSparkNode childNode, DPhysicsBox lineBox)
    {
        if (finished) return;
        Track(ref parent, parentNode);
        Track(ref child, childNode);
        if (lineBox != null && lineBox != line)
        {
            line = lineBox;
            var lr = line.GetComponent<SpriteRenderer>();
            if (lr != null)
            {
                fromLine = true;
                layer = lr.sortingLayerID;
                order = lr.sortingOrder + 3;
            }

            // The line is passed without glazeIt, so its renderers are only recorded and not
            // glazed.
            Tint(line.gameObject);
        }
    }

    private void Track(ref SimpleSparkNode slot, SimpleSparkNode node)
    {
        // Skipping the node already in the slot keeps a second shell from being made for it.
        if (node == null || node == slot) return;
        slot = node;
        Tint(node.gameObject, true);
        var shell = new GameObject("IceShell").AddComponent<SpriteRenderer>();
        shell.transform.SetParent(transform, false);
        shell.sprite = IceArt.Cube(1f, 0);
        shell.color = new Color(1f, 1f, 1f, 0.7f);
        shells.Add(new Shell { Node = node, Ren = shell });
        ApplySorting();
    }

    private void Tint(GameObject go, bool glazeIt = false)
    {
        foreach (var r in go.GetComponentsInChildren<SpriteRenderer>(true))
        {
            if (IceGlaze.IsGlaze(r) || !glazed.Add(r)) continue;
            // Node renderers set the sorting only until the line has supplied it, and renderers on
            // the PostProcessing and MaskedEffect layers are never used.
            if (!fromLine && r.sortingLayerName != "PostProcessing" && r.sortingLayerName != "MaskedEffect")
            {
                layer = r.sortingLayerID;
                // The order keeps the highest value seen; a renderer at order 5 lifts it to at
                // least 8.
                order = Mathf.Max(order, r.sortingOrder + 3);
            }

            if (glazeIt) glazes.Add(IceGlaze.Add(r, 0.55f));
        }

        ApplySorting();
    }

    /// <summary>
    /// Re-stacks the existing parts after layer or order changes; chunks built later read the
    /// values directly.
    /// </summary>
    private void ApplySorting()
    {
        beam.sortingLayerID = glow.sortingLayerID = layer;
        glow.sortingOrder = order;
        beam.sortingOrder = order + 1;
        foreach (var c in chunks)
        {
            c.Ren.sortingLayerID = layer;
            c.Ren.sortingOrder = order + 2;
        }

        foreach (var s in shells)
        {
            s.Ren.sortingLayerID = layer;
            s.Ren.sortingOrder = order + 3;
        }
    }

    private void UpdateShells()
    {
        foreach (var shell in shells)
        {
            // The shell is hidden while its node is gone or has no lit orbs, and it reappears when
            // one returns.
            if (shell.Node == null || shell.Node.IsDestroyed || shell.Node.LitOrbs == null ||
                shell.Node.LitOrbs.Length == 0)
            {
                shell.Ren.enabled = false;
                continue;
            }

            SpriteRenderer orb = shell.Node.LitOrbs[0];
            Bounds b = orb.bounds;
            // Cube edge is 0.8 of the orb's larger side, clamped to 0.6 to 2.5: an orb 1.5 wide
            // gives 1.2, one 4 wide gives 2.5, and one 0.5 wide gives 0.6.
            float cube = Mathf.Clamp(Mathf.Max(b.size.x, b.size.y) * 0.8f, 0.6f, 2.5f);
            shell.Ren.enabled = true;
            shell.Ren.sprite = IceArt.Cube(cube, stage);
            Vector3 pos = orb.transform.position;
            if (stage >= 3) pos += (Vector3)VisualRandom.InsideUnitCircle() * 0.04f;
            shell.Ren.transform.SetPositionAndRotation(
                new Vector3(pos.x, pos.y, 0f), Quaternion.identity);
            shell.Ren.transform.localScale = Vector3.one * (cube / IceArt.CubeFrontFraction);
            shell.Ren.color = Color.Lerp(new Color(1f, 1f, 1f, 0.7f), new Color(1f, 0.85f, 0.72f, 0.6f), Heat);
        }
    }

    private void BuildChunks(float length)
    {
        int count = Mathf.Clamp(Mathf.RoundToInt(length / 0.42f), 3, 40);
        for (int i = 0; i < count; i++)
        {
            var ren = new GameObject("IceChunk").AddComponent<SpriteRenderer>();
            ren.transform.SetParent(transform, false);
            ren.sprite = i % 3 == 0 ? IceArt.SmallCube : IceArt.RandomChunk();
            ren.sortingLayerID = layer;
            ren.sortingOrder = order + 2;
            // Along places chunk i at a random point inside its own slot, mapped to -0.5 to 0.5 of
            // the length, so positions stretch with the line each frame.
            chunks.Add(new Chunk
            {
                Ren = ren,
                Along = (i + VisualRandom.Range(0.2f, 0.8f)) / count - 0.5f,
                Side = VisualRandom.Range(-0.12f, 0.12f),
                Angle = VisualRandom.Range(-35f, 35f),
                Scale = VisualRandom.Range(0.32f, 0.5f)
            });
        }
    }

    private void DropChunks(float fraction)
    {
        // Number to drop, rounded up; 10 chunks at 0.2 drop 2.
        int drops = Mathf.CeilToInt(chunks.Count * fraction);
        // Walks from the end taking every second chunk, so one pass reaches only about half of
        // them, and chunks that are already hidden are passed over without using up a drop.
        for (int i = chunks.Count - 1; i >= 0 && drops > 0; i -= 2)
        {
            Chunk c = chunks[i];
            if (!c.Ren.enabled) continue;
            c.Ren.enabled = false;
            Debris d = Debris.Spawn(c.Ren.sprite, c.Ren.transform.position, c.Ren.transform.lossyScale.x,
                Color.white, layer, order + 2);
            d.Velocity = new Vector2(VisualRandom.Range(-1.5f, 1.5f), VisualRandom.Range(0.5f, 2.5f));
            d.Gravity = 22f;
            d.Spin = VisualRandom.Range(-200f, 200f);
            d.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            d.FadeStart = 0.6f;
            drops--;
        }

        // A full drop that ran short sweeps every chunk still shown, so all of them fall.
        if (drops > 0 && fraction >= 1f)
        {
            foreach (Chunk c in chunks)
            {
                if (!c.Ren.enabled) continue;
                c.Ren.enabled = false;
                Debris d = Debris.Spawn(c.Ren.sprite, c.Ren.transform.position, c.Ren.transform.lossyScale.x,
                    Color.white, layer, order + 2);
                d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(1f, 3f));
                d.Gravity = 22f;
                d.MaxLife = VisualRandom.Range(0.5f, 0.9f);
                d.FadeStart = 0.6f;
            }
        }
    }

    private bool LineVisible => line != null && !line.IsDestroyed && line.gameObject.activeInHierarchy;

    private void LateUpdate()
    {
        if (finished) return;
        // While the line is hidden, the beam is off but the stage still rises and the shells keep
        // following their orbs; no dust or chunk drop happens here.
        if (!LineVisible)
        {
            beam.enabled = glow.enabled = false;
            stage = Mathf.Max(stage, Remaining01 > 0.6f ? 0 : Remaining01 > 0.35f ? 1 :
                Remaining01 > 0.15f ? 2 : 3);
            UpdateShells();
            return;
        }

        beam.enabled = glow.enabled = true;
        Vec2 ext = line.CalcExtents();
        // The extent's x is the half-length, so the beam spans twice that.
        float length = 2f * (float)ext.x;
        FixTransform ft = line.GetComponent<FixTransform>();
        // The centre is the transform's position plus its offset rotated by the right vector, and
        // the angle comes from that same right vector.
        Vector3 mid = (Vector2)(ft.position + Vec2.ComplexMul(ft.right, ft.offset));
        float angle = Mathf.Atan2((float)ft.right.y, (float)ft.right.x) * Mathf.Rad2Deg;

        // Chunks are built once, on the first frame the line is visible.
        if (chunks.Count == 0) BuildChunks(length);

        int want = Remaining01 > 0.6f ? 0 : Remaining01 > 0.35f ? 1 :
            Remaining01 > 0.15f ? 2 : 3;
        // Each rise in stage puffs dust along the line and drops 20% of the chunks; Remaining01 at
        // 0.3 raises the stage to 2.
        if (want > stage)
        {
            stage = want;
            IceVisuals.IceDust(mid, new Vector2(length, 0.6f), 6 + 4 * stage, layer, order + 2);
            DropChunks(0.2f);
        }

        Vector3 shakeOffset = stage >= 3 ? (Vector3)VisualRandom.InsideUnitCircle() * 0.05f : Vector3.zero;
        transform.SetPositionAndRotation(mid + shakeOffset, Quaternion.Euler(0f, 0f, angle));

        Color cold = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.72f, 0.85f), Heat);
        foreach (Chunk c in chunks)
        {
            c.Ren.transform.localPosition = new Vector3(c.Along * length, c.Side, 0f);
            c.Ren.transform.localRotation = Quaternion.Euler(0f, 0f, c.Angle);
            c.Ren.transform.localScale = Vector3.one * c.Scale;
            c.Ren.color = cold;
        }

        UpdateShells();

        // Flicker swings fully between 0 and 1 at stage 3, between 0 and 0.5 at stage 2, and is 0
        // below that.
        float flicker = stage >= 3 ? 0.5f + 0.5f * Mathf.Sin(Time.time * 30f) :
            stage == 2 ? 0.25f + 0.25f * Mathf.Sin(Time.time * 15f) : 0f;
        Color bright = Color.Lerp(new Color(0.82f, 0.97f, 1f, 0.95f), new Color(1f, 0.86f, 0.72f, 0.8f), Heat);
        beam.transform.localScale = new Vector3(length, 0.2f, 1f);
        beam.color = Color.Lerp(bright, Color.white, flicker);
        glow.transform.localScale = new Vector3(length + 0.3f, 0.5f, 1f);
        glow.color = new Color(0.55f, 0.85f, 1f, 0.28f + 0.2f * flicker);

        sparkleTimer -= Time.deltaTime;
        if (sparkleTimer <= 0f)
        {
            sparkleTimer = VisualRandom.Range(0.08f, 0.2f);
            // Random point along the line, converted to world space.
            Vector3 p = transform.TransformPoint(new Vector3(VisualRandom.Range(-0.5f, 0.5f) * length, 0f, 0f));
            if (VisualRandom.Range(0f, 1f) < 0.6f)
                IceVisuals.Twinkle(p, VisualRandom.Range(0.3f, 0.55f), layer, order + 2);
            else
                IceVisuals.SnowFlake(p, 0.3f, layer, order + 2);
        }

        // Dust appears only once the ice is cracked to stage 2 or warmed; it falls faster at stage
        // 3.
        if (stage >= 2 || Heat > 0.01f)
        {
            dustTimer -= Time.deltaTime;
            if (dustTimer <= 0f)
            {
                dustTimer = stage >= 3 ? 0.07f : 0.18f;
                Vector3 p = transform.TransformPoint(new Vector3(VisualRandom.Range(-0.5f, 0.5f) * length, 0f, 0f));
                if (Heat > 0.01f) IceVisuals.WaterDrop(p, layer, order + 1);
                else IceVisuals.IceDust(p, new Vector2(0.3f, 0.3f), 2, layer, order + 2);
            }
        }
    }

    public void Finish(IceBlock.EndEffect effect)
    {
        // Returns early if the object is already finished, or if Unity has already destroyed it.
        if (finished || this == null) return;
        finished = true;
        foreach (IceGlaze g in glazes)
        {
            if (g != null) Object.Destroy(g.gameObject);
        }

        glazes.Clear();

        // None and Melted leave the chunks in place to be destroyed with the object; every other
        // effect drops all of them as debris.
        switch (effect)
        {
            case IceBlock.EndEffect.None:
                break;
            case IceBlock.EndEffect.Melted:
                break;
            default:
                DropChunks(1f);
                break;
        }

        foreach (var s in shells)
        {
            // Only shells currently shown get an ending effect.
            if (effect == IceBlock.EndEffect.None || !s.Ren.enabled) continue;
            Vector3 p = s.Ren.transform.position;
            if (effect == IceBlock.EndEffect.Melted)
            {
                IceVisuals.SteamPuff(p, 0.5f, layer, order + 4);
            }
            else
            {
                IceVisuals.Shatter(p, new Vector2(1f, 1f), 10, layer, order + 2);
            }
        }

        if (effect != IceBlock.EndEffect.None && LineVisible)
        {
            Vec2 ext = line.CalcExtents();
            float length = 2f * (float)ext.x;
            int puffs = Mathf.Clamp(Mathf.RoundToInt(length / 1.5f), 2, 8);
            for (int i = 0; i < puffs; i++)
            {
                Vector3 p = transform.TransformPoint(
                    new Vector3(((i + 0.5f) / puffs - 0.5f) * length, 0f, 0f));
                if (effect == IceBlock.EndEffect.Melted)
                    IceVisuals.SteamPuff(p, 0.6f, layer, order + 2);
                else
                    IceVisuals.Shatter(p, new Vector2(1f, 0.5f), 8, layer, order);
            }

            if (effect != IceBlock.EndEffect.Melted) IceVisuals.ShakeCamera(0.15f);
        }

        // The beam, glow, chunks and shells are children of this object, so they go with it.
        Object.Destroy(gameObject);
    }

    /// <summary>
    /// Fixed random layout of one chunk: Along is a fraction of the line length, Side is a local y
    /// offset, and Angle is in degrees.
    /// </summary>
    private sealed class Chunk
    {
        public SpriteRenderer Ren;
        public float Along;
        public float Side;
        public float Angle;
        public float Scale;
    }

    private sealed class Shell
    {
        public SimpleSparkNode Node;
        public SpriteRenderer Ren;
    }
}
