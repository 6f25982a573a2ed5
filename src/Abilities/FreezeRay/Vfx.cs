using System;
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>Reusable particle bursts/rings for the freeze's visuals.</summary>
    internal static class IceVisuals
    {
        private static ShakableCamera cachedCamera;

        /// <summary>A tint color washed toward the icy blue palette (used for the shatter debris).</summary>
        public static Color Frosted(Color c, float amount = 0.65f)
        {
            // Mathf.Lerp clamps amount to 0..1. The default 0.65 moves each channel 65% of the way
            // to the frost tint, and alpha is kept.
            Color ice = IceArt.FrostTint;
            return new Color(
                Mathf.Lerp(c.r, ice.r, amount),
                Mathf.Lerp(c.g, ice.g, amount),
                Mathf.Lerp(c.b, ice.b, amount),
                c.a);
        }

        /// <summary>One crystalline spike erupting OUTWARD along angleDeg (a tapered shard, the same
        /// direct/unsmoothed way the platform crystals are drawn).</summary>
        public static Debris CrystalSpike(Vector3 pos, float angleDeg, float scale, int layer, int order, float life = 0.5f)
        {
            Debris shard = Debris.Spawn(IceArt.Shard, pos, scale, Color.white, layer, order);
            // Rotate so the shard's tall +y (tip) axis points along angleDeg.
            shard.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg - 90f);
            shard.transform.localScale = new Vector3(scale, scale * 1.5f, 1f); // taller than wide
            shard.PopIn = 0.12f;
            shard.MaxLife = life;
            shard.FadeStart = 0.6f;
            return shard;
        }

        /// <summary>A broad ice FREEZE BURST around a body: a crown of crystal spikes erupting in all
        /// directions, a soft icy glow, snow flecks, twinkles, a ring, and small ice cubes popping off the edge.</summary>
        public static void FreezeBurst(Vector3 center, Vector2 size, int layer, int order, float angleDeg = 0f)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, angleDeg);
            float major = Mathf.Max(size.x, size.y);
            float minor = Mathf.Min(size.x, size.y);

            // Crown spikes starting on the body's edge.
            int spikes = Mathf.Clamp(Mathf.RoundToInt((size.x + size.y) * 2f / 0.7f), 8, 26);
            // Spike size follows the shorter side, so a thin body does not get spikes larger than
            // itself.
            float scale = Mathf.Clamp(minor * 0.32f, 0.35f, 1.1f);
            for (int i = 0; i < spikes; i++)
            {
                // The jitter is at most ±0.3 of a slot, so spikes stay roughly evenly spaced and
                // never swap order.
                float angle = (i + VisualRandom.Range(-0.3f, 0.3f)) / spikes * 360f;
                Vector2 d = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                // This is the distance from the centre to the edge of the body's box along d: the
                // smaller of halfW/|d.x| and halfH/|d.y|. The 0.0001 guard avoids dividing by
                // zero, and MaxValue lets the other axis decide. For size (2,1) at 45°, tx is
                // 1.414 and ty is 0.707, so the spike starts 0.707 * 0.85 ≈ 0.6 out.
                float tx = Mathf.Abs(d.x) > 0.0001f ? (size.x * 0.5f) / Mathf.Abs(d.x) : float.MaxValue;
                float ty = Mathf.Abs(d.y) > 0.0001f ? (size.y * 0.5f) / Mathf.Abs(d.y) : float.MaxValue;
                // The offset is worked out in the body's own frame and then rotated by q, so a
                // tilted body still gets spikes on its real edge. The factor 0.85 starts them
                // slightly inside that edge.
                Vector2 startOff = (Vector2)(q * (Vector3)(d * Mathf.Min(tx, ty) * 0.85f));
                // The angle is relative to the body, so the body's own angleDeg is added to get
                // the world angle.
                Debris s = CrystalSpike(center + (Vector3)startOff, angle + angleDeg,
                    scale * VisualRandom.Range(0.7f, 1.25f),
                    layer, order, VisualRandom.Range(0.4f, 0.6f));
                s.Velocity = (Vector2)(q * (Vector3)d) * VisualRandom.Range(0.5f, 1.5f);
                s.Drag = 4f;
            }

            // A soft icy glow stretched to the body shape.
            Debris glow = Debris.Spawn(IceArt.Glow, center, 1f, new Color(0.9f, 0.98f, 1f, 0.5f), layer, order + 1);
            glow.transform.rotation = q;
            Vector3 glowSize = IceArt.Glow.bounds.size;
            // Dividing by the sprite's bounds turns the scale into world units. For size (2,1) the
            // glow is 3.0 wide and 2.3 tall.
            glow.transform.localScale = new Vector3((size.x * 1.3f + 0.4f) / glowSize.x, (size.y * 1.8f + 0.5f) / glowSize.y, 1f);
            glow.MaxLife = 0.16f;
            glow.Growth = 1.5f;

            // Snowflakes and ice chips flung outward.
            for (int i = 0; i < 8; i++)
            {
                Vector2 dir = VisualRandom.InsideUnitCircle().normalized;
                // Even indices give snowflakes and odd indices give chunks, four of each.
                bool snow = i % 2 == 0;
                Debris f = Debris.Spawn(snow ? IceArt.Snowflake : IceArt.RandomChunk(),
                    center + (Vector3)(dir * major * 0.3f),
                    snow ? VisualRandom.Range(0.25f, 0.4f) : VisualRandom.Range(0.25f, 0.45f),
                    Color.white, layer, order + 2);
                f.Velocity = dir * VisualRandom.Range(3f, 6f);
                f.Gravity = 2f;
                f.Spin = snow ? 0f : VisualRandom.Range(-160f, 160f);
                f.MaxLife = VisualRandom.Range(0.5f, 0.8f);
                f.Drag = 3f;
            }
            for (int i = 0; i < 4; i++)
            {
                Twinkle(center + (Vector3)(VisualRandom.InsideUnitCircle() * major * 0.5f), 0.8f, layer, order + 3);
            }

            // The ring's start size is capped at 2.1, so large bodies do not get huge rings.
            RingPulse(center, Mathf.Min(major, 3f) * 0.7f, 2.2f, layer, order).transform.rotation = q;

            // Small ice cubes popping off the body's edge.
            int chunks = Mathf.Clamp(Mathf.RoundToInt((size.x + size.y) * 1.6f), 6, 18);
            float chunkScale = Mathf.Clamp(minor * 0.32f, 0.3f, 0.8f);
            for (int i = 0; i < chunks; i++)
            {
                float angle = (i + VisualRandom.Range(-0.4f, 0.4f)) / chunks * 360f;
                Vector2 d = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                float tx = Mathf.Abs(d.x) > 0.0001f ? (size.x * 0.5f) / Mathf.Abs(d.x) : float.MaxValue;
                float ty = Mathf.Abs(d.y) > 0.0001f ? (size.y * 0.5f) / Mathf.Abs(d.y) : float.MaxValue;
                // Cubes start at 0.9 of the edge distance, a little further out than the spikes.
                Vector3 edge = center + q * (Vector3)(d * Mathf.Min(tx, ty) * 0.9f);
                Debris c = Debris.Spawn(IceArt.SmallCube, edge,
                    chunkScale * VisualRandom.Range(0.6f, 1.3f),
                    Color.white, layer, order + 1);
                // Cubes follow the body's angle with only ±20° of tilt, not the radial direction.
                c.transform.rotation = Quaternion.Euler(0f, 0f, angleDeg + VisualRandom.Range(-20f, 20f));
                c.PopIn = 0.1f;
                c.HangTime = 0.12f;
                // Cubes are flung outward and given an upward kick, then pulled down hard by a
                // gravity of 16.
                c.Velocity = (Vector2)(q * (Vector3)d) * VisualRandom.Range(1.5f, 3.5f) + Vector2.up * VisualRandom.Range(0.5f, 2.5f);
                c.Gravity = 16f;
                c.Spin = VisualRandom.Range(-140f, 140f);
                c.MaxLife = VisualRandom.Range(0.6f, 0.9f);
                c.FadeStart = 0.6f;
            }
        }

        /// <summary>A little 4-point sparkle that pops in, holds, and fades in place.</summary>
        public static void Twinkle(Vector3 pos, float size, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Sparkle, pos, size, Color.white, layer, order);
            d.MaxLife = VisualRandom.Range(0.3f, 0.5f);
            d.Pulse = true;
        }

        /// <summary>A long-lived, translucent icy-mist speck (snow dust) that drifts and lingers.</summary>
        public static void Mist(Vector3 pos, float size, int layer, int order)
        {
            // For size 1.4 the raw scale is 0.112..0.168, so the clamp lifts small specks to 0.12.
            Debris d = Debris.Spawn(IceArt.Snowflake, pos + new Vector3(VisualRandom.Range(-0.25f, 0.25f) * size, 0f, 0f), Mathf.Clamp(size * VisualRandom.Range(0.08f, 0.12f), 0.12f, 0.24f), new Color(1f, 1f, 1f, 0.85f), layer, order);
            d.Velocity = new Vector2(VisualRandom.Range(-0.35f, 0.35f), VisualRandom.Range(-1f, -0.4f));
            d.Spin = VisualRandom.Range(-60f, 60f);
            d.MaxLife = VisualRandom.Range(0.8f, 1.3f);
            d.FadeIn = 0.15f;
            d.FadeStart = 0.4f;
        }

        /// <summary>An expanding, fading ring — a hard outward "pop" that the
        /// shatter needs to feel like an ICE break, on top of the shard shower.</summary>
        public static Debris RingPulse(Vector3 pos, float startSize, float growth, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Ring, pos, startSize, new Color(0.85f, 0.97f, 1f, 0.9f), layer, order);
            d.Growth = growth;
            d.MaxLife = 0.35f;
            return d;
        }

        /// <summary>A radial burst of ice shards (mix of fine slivers and bigger chunks) around center at
        /// the given angle, plus dust + rings + glint — used to make a broken structure READ as shattered ice.</summary>
        public static void Shatter(Vector3 center, Vector2 size, int count, int layer, int order, bool big = false, float angleDeg = 0f)
        {
            Quaternion q = Quaternion.Euler(0f, 0f, angleDeg);
            float scale = Mathf.Clamp(Mathf.Max(size.x, size.y) * 0.3f, 0.3f, 1.4f);
            for (int i = 0; i < count; i++)
            {
                Vector2 off = q * new Vector2(VisualRandom.Range(-0.45f, 0.45f) * size.x, VisualRandom.Range(-0.45f, 0.45f) * size.y);
                // Near the centre, normalizing would give a zero direction, so a random direction
                // is used instead.
                Vector2 dir = off.sqrMagnitude > 0.0001f ? off.normalized : VisualRandom.InsideUnitCircle().normalized;
                // Every 4th piece is a Shard. Of the rest, indices divisible by 3 get the larger
                // "sharp" scale.
                bool bigChunk = (i % 4 == 0);
                bool sharp = (i % 3 == 0);
                Debris d = Debris.Spawn(bigChunk ? IceArt.Shard : IceArt.RandomChunk(),
                    (Vector3)((Vector2)center + off),
                    scale * (bigChunk ? VisualRandom.Range(0.6f, 0.9f) : (sharp ? VisualRandom.Range(1f, 1.4f) : VisualRandom.Range(0.5f, 0.8f))),
                    Color.white, layer, order + 2);
                d.transform.rotation = Quaternion.Euler(0f, 0f, VisualRandom.Range(0f, 360f));
                d.Velocity = dir * VisualRandom.Range(big ? 7f : 4f, big ? 15f : 9f) + Vector2.up * VisualRandom.Range(2f, 5f);
                d.Gravity = 26f;
                d.Spin = VisualRandom.Range(-320f, 320f);
                d.MaxLife = VisualRandom.Range(0.6f, 1f);
                d.FadeStart = 0.65f;
            }
            // Dust count is four more than the shard count.
            IceDust(center, size, count + 4, layer, order + 3);
            for (int i = 0; i < 5; i++)
            {
                Twinkle(center + (Vector3)(VisualRandom.InsideUnitCircle() * size.x * 0.5f), scale * 1.3f, layer, order + 4);
            }
            Debris flash = Debris.Spawn(IceArt.Pixel, center, 1f, new Color(1f, 1f, 1f, 0.6f), layer, order + 1);
            flash.transform.rotation = q;
            flash.transform.localScale = new Vector3(size.x, size.y, 1f);
            flash.MaxLife = 0.12f;
            flash.Growth = 2f;
            // Crisp ice POP: fast, tight rings OUT OF THE BREAK (not a big puffy glow ring).
            float major = Mathf.Max(size.x, size.y);
            // The second ring starts smaller but grows faster, so the two rings separate as they
            // expand.
            RingPulse(center, major * (big ? 1.4f : 0.85f), big ? 3.2f : 2.4f, layer, order + 1).transform.rotation = q;
            RingPulse(center, major * (big ? 0.9f : 0.5f), big ? 4.5f : 3.4f, layer, order + 1).transform.rotation = q;
        }

        /// <summary>Ice dust kicked up around the broken body — fine blue-white specks.</summary>
        public static void IceDust(Vector3 center, Vector2 size, int count, int layer, int order)
        {
            for (int i = 0; i < count; i++)
            {
                Debris d = Debris.Spawn(IceArt.Pixel,
                    center + (Vector3)(VisualRandom.InsideUnitCircle() * Mathf.Max(size.x, size.y) * 0.4f),
                    VisualRandom.Range(0.07f, 0.16f),
                    i % 2 == 0 ? DustWhite : DustBlue,
                    layer, order);
                // The 45° turn draws each dust pixel as a diamond.
                d.transform.rotation = Quaternion.Euler(0f, 0f, 45f);
                d.Velocity = VisualRandom.InsideUnitCircle() * 6f + Vector2.up * 2f;
                d.Gravity = 9f;
                d.MaxLife = VisualRandom.Range(0.4f, 0.8f);
            }
        }

        /// <summary>Shatter a crystal platform: ice shards burst from its whole face (sized to its own
        /// rect), with dust, twinkles and mist.</summary>
        public static void ShatterPlatform(StickyRoundedRectangle platform)
        {
            DPhysicsRoundedRect rr = platform.rr;
            Transform t = platform.transform;
            SpriteRenderer sr = platform.GetComponent<SpriteRenderer>();
            // Without a SpriteRenderer, layer 0 and order 100 are used. Otherwise the effects draw
            // 3 orders above the platform.
            int layer = sr != null ? sr.sortingLayerID : 0;
            int order = sr != null ? sr.sortingOrder + 3 : 100;

            // Without a rounded-rect body, the platform falls back to a generic big 2x2 shatter at
            // its position.
            if (rr == null)
            {
                Shatter(t.position, Vector2.one * 2f, 16, layer, order, true);
                return;
            }

            Vec2 e = rr.CalcExtents();
            // The corner radius is added to the extents to get the platform's full outer half
            // size. With e.x of 1.5 and a radius of 0.5, halfW is 2.
            float halfW = (float)e.x + (float)rr.radius;
            float halfH = (float)e.y + (float)rr.radius;

            // Shard SHOWER scaled to the platform's area (dense, bigger platforms shed dozens).
            int count = Mathf.Clamp(Mathf.RoundToInt(halfW * halfH * 4f * 6f), 18, 80);
            Vector3 center = t.position;
            for (int i = 0; i < count; i++)
            {
                Vector3 local = new Vector3(
                    VisualRandom.Range(-halfW, halfW),
                    VisualRandom.Range(-halfH, halfH),
                    0f);
                // Local samples are rotated by the platform's rotation, so shards cover a tilted
                // face.
                Vector3 world = center + t.rotation * local;
                Vector2 radial = (Vector2)(world - center);
                Vector2 dir = radial.sqrMagnitude > 0.0001f ? radial.normalized : VisualRandom.InsideUnitCircle().normalized;
                // Index 0, 15 and so on are both big and sharp. In that case sharp wins and a
                // Shard is used.
                bool big = (i % 3 == 0);
                bool sharp = (i % 5 == 0);

                Debris d = Debris.Spawn(sharp ? IceArt.Shard : IceArt.RandomChunk(),
                    world,
                    sharp ? VisualRandom.Range(0.6f, 0.9f) : (big ? VisualRandom.Range(0.8f, 1.3f) : VisualRandom.Range(0.4f, 0.7f)),
                    Color.white, layer, order);
                d.transform.rotation = Quaternion.Euler(0f, 0f, VisualRandom.Range(0f, 360f));
                d.Velocity = dir * VisualRandom.Range(3f, 9f) + Vector2.up * VisualRandom.Range(3f, 7f);
                d.Gravity = 26f;
                d.Spin = VisualRandom.Range(-280f, 280f);
                d.MaxLife = VisualRandom.Range(0.65f, 1.1f);
                d.FadeStart = 0.65f;
            }

            // Blue-white dust and twinkles over the broken face.
            IceDust(center, new Vector2(halfW * 2f, halfH * 2f), count, layer, order + 1);
            for (int i = 0; i < 6; i++)
            {
                Twinkle(center + t.rotation * new Vector3(
                    VisualRandom.Range(-halfW, halfW), VisualRandom.Range(-halfH, halfH)),
                    0.9f, layer, order + 2);
            }

            // Mist along the platform's width.
            for (int i = 0; i < 10; i++)
            {
                Mist(center + t.rotation * new Vector3(
                    VisualRandom.Range(-halfW, halfW), 0f, 0f),
                    1.4f, layer, order);
            }
        }

        /// <summary>DRAMATIC collapse: a subdued shard shower that rests on the water surface, plus chips,
        /// dust, twinkles, mist and steam puffs.</summary>
        public static void GlacierCollapse(StickyRoundedRectangle platform)
        {
            DPhysicsRoundedRect rr = platform.rr;
            Transform t = platform.transform;
            SpriteRenderer sr = platform.GetComponent<SpriteRenderer>();
            int layer = sr != null ? sr.sortingLayerID : 0;
            int order = sr != null ? sr.sortingOrder + 3 : 100;
            if (rr == null) { Shatter(t.position, Vector2.one * 2f, 16, layer, order, true); return; }

            Vec2 e = rr.CalcExtents();
            float halfW = (float)e.x + (float)rr.radius;
            float halfH = (float)e.y + (float)rr.radius;
            Vector3 center = t.position;

            // Shards still RISE a little, but on a smaller, shorter arc than the shatter.
            int count = Mathf.Clamp(Mathf.RoundToInt(halfW * halfH * 4f * 2.2f), 12, 44);
            // The fixed-point water height is cast to float and raised by 0.3.
            float surfaceY = (float)SceneBounds.WaterHeight + 0.3f; // shards rest ON the surface
            for (int i = 0; i < count; i++)
            {
                Vector3 local = new Vector3(VisualRandom.Range(-halfW, halfW) * 0.85f,
                                            VisualRandom.Range(-halfH, halfH) * 0.85f, 0f);
                Vector3 world = center + t.rotation * local;
                // Two of every three pieces use SmallCube.
                bool sharp = (i % 3 != 2);
                Debris d = Debris.Spawn(sharp ? IceArt.SmallCube : IceArt.RandomChunk(), world,
                    sharp ? VisualRandom.Range(0.5f, 1.3f) : VisualRandom.Range(0.6f, 1.1f),
                    Color.white, layer, order);
                d.transform.rotation = Quaternion.Euler(0f, 0f, VisualRandom.Range(-25f, 25f));
                // Sideways speed grows with the piece's distance from the platform's centre along
                // its local x, so the pile spreads outward.
                d.Velocity = new Vector2(local.x * VisualRandom.Range(0.6f, 1.4f), VisualRandom.Range(0.5f, 3.5f));
                d.Gravity = 22f;
                d.Spin = VisualRandom.Range(-90f, 90f);
                d.MaxLife = VisualRandom.Range(1.1f, 1.6f);
                d.FadeStart = 0.75f;
                // Only pieces that start above the surface are given a rest height. Pieces spawned
                // below it keep the default.
                if (world.y > surfaceY) d.SplashY = surfaceY; // come to rest ON the surface
            }
            // Smaller crystal chips.
            int chips = Mathf.Clamp(Mathf.RoundToInt(halfW * halfH * 8f), 12, 32);
            for (int i = 0; i < chips; i++)
            {
                Vector3 local = new Vector3(VisualRandom.Range(-halfW, halfW), VisualRandom.Range(-halfH, halfH), 0f);
                Debris d = Debris.Spawn(IceArt.RandomChunk(), center + t.rotation * local,
                    VisualRandom.Range(0.3f, 0.6f), Color.white, layer, order + 1);
                d.Velocity = new Vector2(local.x * 2f, VisualRandom.Range(1f, 6f));
                d.Gravity = 24f; d.Spin = VisualRandom.Range(-300f, 300f); d.MaxLife = VisualRandom.Range(0.6f, 1f); d.FadeStart = 0.6f;
            }

            IceDust(center, new Vector2(halfW * 2f, halfH * 2f), chips, layer, order + 2);
            for (int i = 0; i < 5; i++)
                Twinkle(center + t.rotation * new Vector3(VisualRandom.Range(-halfW, halfW), VisualRandom.Range(-halfH, halfH), 0f), 0.9f, layer, order + 3);
            for (int i = 0; i < 14; i++)
                Mist(center + t.rotation * new Vector3(VisualRandom.Range(-halfW, halfW), VisualRandom.Range(-halfH, halfH) * 0.5f, 0f), 2.2f, layer, order + 2);

            // Steam puffs along the platform as it goes.
            for (int i = 0; i < 5; i++)
                SteamPuff(center + t.rotation * new Vector3(VisualRandom.Range(-halfW, halfW) * 0.8f, 0f, 0f), 1.1f, layer, order + 2);
        }

        /// <summary>Falling meltwater: a dewdrop that gathers, then falls DOWN as it melts. Pass splashY to
        /// settle onto the surface (puddle) instead of hitting the seabed.</summary>
        public static void WaterDrop(Vector3 pos, int layer, int order, float splashY = float.NaN)
        {
            Debris drop = Debris.Spawn(IceArt.Drop,
                pos,
                VisualRandom.Range(0.2f, 0.3f), WaterColor, layer, order);
            drop.Velocity = new Vector2(VisualRandom.Range(-0.15f, 0.15f), 0f);
            drop.Gravity = 22f;
            drop.HangTime = VisualRandom.Range(0.05f, 0.25f); // bead hangs then drops to a slightly different height
            drop.MaxLife = 1.4f;
            drop.FadeStart = 0.75f;
            // A NaN default means no rest height was passed.
            drop.SplashY = splashY;
        }

        /// <summary>A small splash where meltwater lands — thin droplets and a ring.</summary>
        public static void Splash(Vector3 pos, int layer, int order)
        {
            for (int i = 0; i < 4; i++)
            {
                Debris d = Debris.Spawn(IceArt.Drop,
                    pos,
                    VisualRandom.Range(0.08f, 0.13f), WaterColor, layer, order);
                d.Velocity = new Vector2(VisualRandom.Range(-1.8f, 1.8f), VisualRandom.Range(1.5f, 3f));
                d.Gravity = 16f;
                d.MaxLife = 0.35f;
                d.FadeStart = 0.4f;
            }
            Debris rim = Debris.Spawn(IceArt.Pixel, pos, 1f,
                new Color(0.8f, 0.95f, 1f, 0.7f), layer, order);
            rim.transform.localScale = new Vector3(0.15f, 0.04f, 1f);
            // Only the rim's width grows, so it spreads flat along the surface.
            rim.GrowX = 5f;
            rim.MaxLife = 0.3f;
        }

        /// <summary>A thin wet highlight left on a landmass where water beaded off — pops in fast and fades.</summary>
        public static void Puddle(Vector3 pos, float width, int layer, int order)
        {
            Debris p = Debris.Spawn(IceArt.Pixel, pos, 1f,
                new Color(0.66f, 0.9f, 1f, 0.55f), layer, order);
            p.transform.localScale = new Vector3(width, 0.08f, 1f);
            p.MaxLife = 1.6f;
            p.FadeStart = 0.3f;
        }

        /// <summary>A soft puff of steam (a few drifting white wisps).</summary>
        public static void SteamPuff(Vector3 pos, float scale, int layer, int order)
        {
            for (int i = 0; i < 9; i++)
            {
                Debris w = Debris.Spawn(IceArt.Glow,
                    pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.4f * scale),
                    VisualRandom.Range(0.6f, 1.1f) * scale,
                    new Color(0.95f, 0.97f, 1f, 0.6f), layer, order);
                w.Velocity = new Vector2(VisualRandom.Range(-1.2f, 1.2f), VisualRandom.Range(1.5f, 3.5f));
                // The negative gravity has the opposite sign to falling debris, so the wisps keep
                // speeding upward.
                w.Gravity = -1.5f;
                w.Growth = 1.2f;
                w.MaxLife = VisualRandom.Range(0.6f, 1.1f);
            }
        }

        /// <summary>One lingering wisp of steam (a single soft ball) rising from a frosted body.</summary>
        public static void SteamWisp(Vector3 pos, float scale, int layer, int order)
        {
            Debris w = Debris.Spawn(IceArt.Glow,
                pos,
                scale * VisualRandom.Range(0.5f, 0.8f),
                new Color(1f, 0.97f, 0.93f, 0.45f), layer, order);
            w.Velocity = new Vector2(VisualRandom.Range(-0.4f, 0.4f), VisualRandom.Range(1.2f, 2.2f));
            w.Growth = 0.9f;
            w.MaxLife = VisualRandom.Range(0.6f, 0.9f);
            w.FadeIn = 0.2f;
        }

        /// <summary>A single snowflake drifting down with a slow tumble.</summary>
        public static void SnowFlake(Vector3 pos, float size, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Snowflake,
                pos, size * VisualRandom.Range(0.9f, 1.3f), Color.white, layer, order);
            d.Velocity = new Vector2(VisualRandom.Range(-0.6f, 0.6f), VisualRandom.Range(-1.6f, -0.7f));
            d.Spin = VisualRandom.Range(-40f, 40f);
            d.MaxLife = VisualRandom.Range(1.1f, 1.8f);
            d.FadeIn = 0.2f;
        }

        /// <summary>Water refreezing into a floe: droplets spray up and fall back, then a freeze burst.</summary>
        public static void FloeSplash(Vector3 pos, int layer, int order)
        {
            // Splash droplets that fly up and fall back.
            for (int i = 0; i < 14; i++)
            {
                Debris d = Debris.Spawn(IceArt.Drop, pos, VisualRandom.Range(0.12f, 0.22f),
                    WaterColor, layer, order);
                d.Velocity = new Vector2(VisualRandom.Range(-4f, 4f), VisualRandom.Range(3f, 8f)); // up then falls back (gravity)
                d.Gravity = 25f;
                d.MaxLife = VisualRandom.Range(0.4f, 0.7f);
            }
            // Refreezing always uses a fixed 2x2 body for the burst.
            FreezeBurst(pos, new Vector2(2f, 2f), layer, order + 1, 0f);
        }

        /// <summary>A refrozen floe MELTING back into water: steam rises, water beads off, and a puddle is left.</summary>
        public static void FloeMelt(Vector3 pos, int layer, int order)
        {
            SteamPuff(pos, 0.8f, layer, order);
            for (int i = 0; i < 6; i++)
                WaterDrop(pos + (Vector3)(VisualRandom.InsideUnitCircle() * 0.8f), layer, order);
            Puddle(pos, 1.6f, layer, order);
        }

        private static readonly Color DustWhite = new Color(0.95f, 1f, 1f, 1f);
        private static readonly Color DustBlue = new Color(0.66f, 0.9f, 1f, 1f);
        private static readonly Color WaterColor = new Color(0.66f, 0.9f, 1f, 0.9f);

        /// <summary>Adds camera trauma through the scene's shakable camera, if there is one.</summary>
        public static void ShakeCamera(float trauma)
        {
            // A destroyed Unity object compares equal to null, so after a scene change the search
            // runs again. If no camera exists, the search repeats on every call.
            if (cachedCamera == null)
                cachedCamera = UnityEngine.Object.FindObjectOfType<ShakableCamera>();
            if (cachedCamera != null)
                cachedCamera.AddTrauma(trauma);
        }
    }

    /// <summary>Crack fissures on frozen terrain: a blue line with a thinner white core on top.</summary>
    internal static class IceCracks
    {
        /// <summary>Adds count jagged fissures inside a halfW x halfH tile under parent; the created
        /// renderers go into into.</summary>
        public static void Add(Transform parent, float halfW, float halfH, int count, int layer, int order, List<SpriteRenderer> into)
        {
            // Thickness is 12% of the smaller half extent, held between 0.04 and 0.1.
            float maxThick = Mathf.Clamp(Mathf.Min(halfH, halfW) * 0.12f, 0.04f, 0.1f);
            int spinesPerCrack = halfH > 0.6f ? 3 : 2;
            // For halfH 0.2 and halfW 2, span is 0.3. For a narrow tile, it shrinks to halfW.
            float span = Mathf.Min(Mathf.Max(halfH, 0.3f), halfW); // the tile's height, capped by its width
            for (int c = 0; c < count; c++)
            {
                Vector2 start = new Vector2(
                    VisualRandom.Range(-0.8f, 0.8f) * halfW,
                    halfH * 0.6f);
                for (int s = 0; s < spinesPerCrack; s++)
                {
                    Vector2 end = start + new Vector2(
                        VisualRandom.Range(-0.5f, 0.5f) * span,
                        -1.2f * halfH / spinesPerCrack);
                    // Starts lie within 80% of halfW, and ends are clamped to 90%, so cracks never
                    // run past the tile's sides.
                    end.x = Mathf.Clamp(end.x, -0.9f * halfW, 0.9f * halfW);
                    // The blue line and its white core follow the same path. The core is 40% as
                    // thick and sits one sorting order higher, so it draws on top.
                    into.Add(Segment(parent, start, end, maxThick, layer, order, CrackBlue));
                    into.Add(Segment(parent, start, end, maxThick * 0.4f, layer, order + 1,
                        new Color(1f, 1f, 1f, 0.95f)));
                    // Each spine starts where the last one ended, so a crack is one connected
                    // jagged line.
                    start = end;
                }
            }
        }

        private static SpriteRenderer Segment(Transform parent, Vector2 a, Vector2 b, float thickness, int layer, int order, Color color)
        {
            // Each spine creates two GameObjects under parent. The caller receives their renderers
            // through into.
            GameObject o = new GameObject("Crack");
            o.transform.SetParent(parent, false);
            Vector2 d = b - a;
            o.transform.localPosition = (a + b) * 0.5f;
            o.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            // Adding the thickness to the length makes neighbouring segments overlap at their
            // joints, so no gaps show. The y scale divides by the sprite's own line thickness to
            // get a world thickness, then widens it by 1.6.
            o.transform.localScale = new Vector3(d.magnitude + thickness, thickness / IceArt.LineThickness * 1.6f, 1f);
            SpriteRenderer sr = o.AddComponent<SpriteRenderer>();
            sr.sprite = IceArt.Line;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order;
            sr.color = color;
            return sr;
        }

        private static readonly Color CrackBlue = new Color(0.28f, 0.6f, 1f, 0.85f);
    }

    internal static class VisualRandom
    {
        /// <summary>
        /// One shared System.Random is used for visuals only, so these effects never touch
        /// UnityEngine.Random's state. System.Random is not safe for concurrent use.
        /// </summary>
        private static readonly System.Random rng = new System.Random();

        /// <summary>
        /// The result lies in [min, max), because NextDouble never returns 1.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }

        public static Vector2 InsideUnitCircle()
        {
            float angle = Range(0f, Mathf.PI * 2f);
            // Taking the square root of the uniform sample spreads points evenly over the disc's
            // area. A plain uniform radius would crowd them toward the centre.
            float radius = Mathf.Sqrt((float)rng.NextDouble());
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
    }
}
