/*
 * Draws an icicle as a sprite that follows a simulated body. Create builds the sprite hidden,
 * sorted just above a reference renderer, and plays a freeze burst; Set then moves, rotates and
 * scales it to the body. AddLayer widens the drawing for each charge layer and plays a pulse.
 * Detached reveals the sprite and starts a short flash, while LateUpdate adds twinkles and, during
 * a fall, a snow trail. Finish plays a shatter or a splash and destroys the object.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    internal sealed class IcicleVisual : MonoBehaviour
    {
        public static IcicleVisual Create(Vec2 center, Fix rotation, Vec2 half, SpriteRenderer like)
        {
            GameObject root = new GameObject("MitarelMod_Icicle");
            IcicleVisual visual = root.AddComponent<IcicleVisual>();
            visual.half = new Vector2((float)half.x, (float)half.y);
            visual.ren = root.AddComponent<SpriteRenderer>();
            visual.ren.sprite = IceArt.IcicleSpike;
            // Starts hidden; shown once it is detached.
            visual.ren.enabled = false;
            // With no reference renderer, layer and order stay 0, so the sprite uses the default
            // sorting layer at order 1.
            if (like != null)
            {
                visual.layer = like.sortingLayerID;
                visual.order = like.sortingOrder;
            }
            visual.ren.sortingLayerID = visual.layer;
            visual.ren.sortingOrder = visual.order + 1;
            // Set runs before FreezeBurst so that the burst is placed at the icicle's center
            // instead of the world origin.
            visual.Set(center, rotation, false);
            IceVisuals.FreezeBurst(root.transform.position, visual.half * 2f, visual.layer, visual.order + 2, 0f);
            return visual;
        }

        /// <summary>Keeps the drawing on the icicle's center and orientation.</summary>
        public void Set(Vec2 center, Fix rotation, bool isFalling)
        {
            // Unity overloads == for destroyed objects, so a call on an icicle that Finish has
            // already removed does nothing.
            if (this == null)
            {
                return;
            }
            falling = isFalling;
            transform.position = new Vector3((float)center.x, (float)center.y, 0f);
            // Rotation arrives in radians; the extra 180 degrees turns the sprite half a turn from
            // the body's angle.
            transform.rotation = Quaternion.Euler(0f, 0f, (float)rotation * Mathf.Rad2Deg + 180f);
            float span = half.x * 2f;
            // Drawn a little wider than the body
            float widthScale = span * 1.35f * width / IceArt.IcicleSpikeAspect;
            transform.localScale = new Vector3(widthScale, half.y * 2f * 1.08f, 1f);
        }

        public void SetHidden(bool value)
        {
            if (this != null)
            {
                hidden = value;
            }
        }

        /// <summary>Another full charge layer: grows a touch and twinkles.</summary>
        public void AddLayer(int layers)
        {
            // One layer gives 1.0, three layers give 1.16, and six or more are capped at 1.4. The
            // new width only shows on the next Set call.
            width = 1f + 0.08f * Mathf.Min(layers - 1, 5);
            IceVisuals.RingPulse(transform.position, Mathf.Max(half.x, half.y) * 1.6f, 2.5f, layer, order + 2);
            IceVisuals.Twinkle(transform.position, 0.8f, layer, order + 2);
        }

        /// <summary>The icicle was fired loose: flung ice everywhere.</summary>
        public void Detached()
        {
            // detachAge stays at -1 until this point; setting it to 0 starts the flash in
            // LateUpdate.
            detachAge = 0f;
            hidden = false;
            ren.enabled = true;
            Vector3 p = transform.position;
            IceVisuals.IceDust(p, half * 2f, 12, layer, order + 2);
            IceVisuals.SteamPuff(p, 0.8f, layer, order + 3);
        }

        private void LateUpdate()
        {
            if (ren == null || hidden)
            {
                return;
            }
            // transform.up is the icicle's long axis, because half.y sets the y scale, so twinkles
            // and the trail are placed along the spike.
            Vector2 along = transform.up;
            twinkleTimer -= Time.deltaTime;
            if (twinkleTimer <= 0f)
            {
                twinkleTimer = VisualRandom.Range(0.5f, 1.1f);
                IceVisuals.Twinkle(transform.position + (Vector3)(along * VisualRandom.Range(-half.y, half.y)),
                    VisualRandom.Range(0.3f, 0.5f), layer, order + 2);
            }
            // A bright flash right after detaching, fading back to normal
            if (detachAge >= 0f)
            {
                detachAge += Time.deltaTime;
                // The flash fades from 1 to 0 over the first 0.25 s. At 0.1 s it is 0.6, so the
                // color is over-bright and settles back to white.
                float flash = 1f - Mathf.Clamp01(detachAge / 0.25f);
                ren.color = Color.Lerp(Color.white, new Color(1.3f, 1.3f, 1.3f, 1f), flash);
            }
            if (!falling)
            {
                return;
            }
            // A thin snow trail behind the falling tip
            trailTimer -= Time.deltaTime;
            if (trailTimer > 0f)
            {
                return;
            }
            // A flake appears about every 0.04 s, roughly 25 a second, 0.6 of the half-length
            // behind the center.
            trailTimer = 0.04f;
            IceVisuals.SnowFlake(transform.position - (Vector3)(along * half.y * 0.6f), 0.3f,
                layer, order);
        }

        /// <summary>Removes it for good, shattering or splashing.</summary>
        public void Finish(End end)
        {
            if (this == null)
            {
                return;
            }
            Vector3 p = transform.position;
            Vector2 size = new Vector2(half.x * 2f, half.y * 2f);
            switch (end)
            {
                case End.Shatter:
                    // The piece count is 10 times width plus height, clamped to 14 to 50. For
                    // example, a 1 by 3 icicle gives 40.
                    IceVisuals.Shatter(p, size, Mathf.Clamp(Mathf.RoundToInt(10f * (size.x + size.y)), 14, 50),
                        layer, order + 1, true, 0f);
                    IceVisuals.ShakeCamera(0.3f);
                    IceSounds.Play(IceSounds.Kind.Shatter, 1f);
                    break;
                case End.Splash:
                    IceVisuals.Splash(p, layer, order + 1);
                    IceSounds.Play(IceSounds.Kind.Drip, 1f);
                    break;
            }
            Destroy(gameObject);
        }

        private SpriteRenderer ren;
        private Vector2 half;
        private float width = 1f;
        private float twinkleTimer;
        private float trailTimer;
        private float detachAge = -1f;
        private bool falling;
        private bool hidden;
        private int layer;
        private int order;

        public enum End
        {
            Shatter,
            Splash
        }
    }
}
