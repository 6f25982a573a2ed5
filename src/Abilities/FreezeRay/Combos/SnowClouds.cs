/*
 * Turns smoke clouds into snow clouds that slow bodies inside them until they expire, are
 * destroyed, or melt. SnowClouds keeps a static list pairing each converted FlammableSmoke with
 * its physics circle, remaining time and visual; Convert adds or refreshes an entry and Tick,
 * called with the sim step, removes dead, heated or expired clouds and slows the rest. A body
 * overlapped by several clouds is slowed once per tick through a shared id set. The Ignite prefix
 * routes ignition into TryMelt, so a snow cloud melts instead of burning. SnowCloudVisual tints
 * the smoke's sprites and spawns flakes each frame, and Finish restores the tint and removes
 * itself.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// A smoke cloud turned to snow: every body inside is slowed each tick for
    /// the cloud's lifetime. Igniting a snow cloud melts it instead of lighting
    /// it, and enough heat nearby melts it too.
    /// </summary>
    internal static class SnowClouds
    {
        private sealed class SnowCloud
        {
            public FlammableSmoke Smoke;
            public DPhysicsCircle Circle;
            public Fix Remaining;
            public SnowCloudVisual Visual;
        }

        private static readonly List<SnowCloud> clouds = new List<SnowCloud>();
        /// <summary>
        /// Reused for every circle cast and passed by ref to CircleCastAll.
        /// </summary>
        private static readonly PhysicsParent[] hitBuffer = new PhysicsParent[16];
        /// <summary>
        /// Cleared at the start of each Tick and shared by all clouds, so a body inside two
        /// overlapping clouds is slowed once, not twice.
        /// </summary>
        private static readonly HashSet<int> slowedThisTick = new HashSet<int>();
        /// <summary>
        /// -1 means the "Player" layer mask has not been looked up yet; Tick resolves it on first
        /// use.
        /// </summary>
        private static int playerMask = -1;

        public static int Count { get { return clouds.Count; } }

        /// <summary>
        /// Linear scan comparing by equality against the tracked smoke objects.
        /// </summary>
        public static bool IsSnow(FlammableSmoke smoke)
        {
            foreach (SnowCloud c in clouds)
                if (c.Smoke == smoke) return true;
            return false;
        }

        /// <summary>
        /// Converting a cloud that is already snow only resets its timer, with no new visual or
        /// sound; smoke without a DPhysicsCircle is never converted.
        /// </summary>
        public static void Convert(FlammableSmoke smoke)
        {
            foreach (SnowCloud c in clouds)
                if (c.Smoke == smoke)
                {
                    c.Remaining = FreezeTuning.SnowCloudTime;
                    return;
                }

            DPhysicsCircle circle = smoke.GetComponent<DPhysicsCircle>();
            if (circle == null) return;
            clouds.Add(new SnowCloud
            {
                Smoke = smoke,
                Circle = circle,
                Remaining = FreezeTuning.SnowCloudTime,
                Visual = SnowCloudVisual.Create(smoke),
            });
            IceSounds.Play(IceSounds.Kind.Freeze, 1f);
        }

        /// <summary>Melts a snow cloud if <c>smoke</c> is one; returns true when
        /// it did, so the caller can skip lighting the smoke.</summary>
        public static bool TryMelt(FlammableSmoke smoke)
        {
            // Removes only the first matching entry; ordinary smoke returns false so Ignite runs
            // normally.
            for (int i = 0; i < clouds.Count; i++)
            {
                if (clouds[i].Smoke != smoke) continue;
                clouds[i].Visual?.Finish(melted: true);
                clouds.RemoveAt(i);
                return true;
            }
            return false;
        }

        public static void Tick(Fix dt, bool timeStopped)
        {
            // Rope-free, cloud-free ticks return before any mask lookup or set clearing.
            if (clouds.Count == 0) return;
            if (playerMask == -1) playerMask = LayerMask.GetMask("Player");
            slowedThisTick.Clear();

            // Walks backwards so RemoveAt does not shift unvisited entries.
            for (int i = clouds.Count - 1; i >= 0; i--)
            {
                SnowCloud cloud = clouds[i];
                // Destroyed smoke or circles are dropped even while time is stopped, ending their
                // visual without a steam puff.
                if (cloud.Smoke == null || cloud.Smoke.IsDestroyed || cloud.Circle == null || cloud.Circle.IsDestroyed)
                {
                    cloud.Visual?.Finish(melted: false);
                    clouds.RemoveAt(i);
                    continue;
                }
                // While time is stopped the cloud neither slows anyone nor runs down.
                if (timeStopped) continue;
                // A circle whose init has not run yet neither slows anyone nor loses time this
                // tick.
                if (!cloud.Circle.initHasBeenCalled) continue;

                // Melts when the heat at the cloud's center is strictly above SnowMeltHeat, or
                // when that point is blasted; Heat.Any skips both queries when there is no heat at
                // all.
                if (Heat.Any && (Heat.At(cloud.Circle.position) > FreezeTuning.SnowMeltHeat
                              || Heat.IsBlasted(cloud.Circle.position)))
                {
                    cloud.Visual?.Finish(melted: true);
                    clouds.RemoveAt(i);
                    continue;
                }

                SlowPlayersInside(cloud);
                // Slowing happens before the countdown, so a cloud still slows on the tick its
                // timer reaches zero.
                cloud.Remaining -= dt;
                if (cloud.Remaining <= Fix.Zero)
                {
                    cloud.Visual?.Finish(melted: false);
                    clouds.RemoveAt(i);
                }
            }
        }

        /// <summary>Slows every body overlapping the cloud by the snow-cloud
        /// rate, at most once per tick.</summary>
        private static void SlowPlayersInside(SnowCloud cloud)
        {
            // A disabled circle slows nothing, but Tick still runs its timer down.
            if (!cloud.Circle.enabled) return;
            PhysicsParent[] buffer = hitBuffer;
            int hits = DetPhysics.Get().CircleCastAll(cloud.Circle.position, cloud.Circle.radius,
                                                      playerMask, ref buffer);
            Fix slow = FreezeTuning.SnowSlowPerTick;

            for (int i = 0; i < hits; i++)
            {
                FixTransform ft = buffer[i].fixTrans;
                if (ft == null || ft.IsDestroyed) continue;
                // HashSet.Add returns false for an id already slowed this tick, which skips the
                // body.
                if (!slowedThisTick.Add(buffer[i].instanceId)) continue;

                GameObject go = ft.gameObject;
                if (FreezeManager.IsFrozen(go)) continue; // a block cannot get colder

                PlayerPhysics pp = go.GetComponent<PlayerPhysics>();
                PlayerBody pb = go.GetComponent<PlayerBody>();
                // One rule per body, in order: a grounded PlayerPhysics has its grounded speed
                // scaled, otherwise a PlayerBody its self-imposed velocity, otherwise a live
                // non-composite BoplBody collider its velocity; the factor compounds, so a factor
                // of 0.9 would leave 0.729 after three ticks.
                if (pp != null && pp.IsGrounded())
                    pp.groundedSpeed *= slow;
                else if (pb != null)
                    pb.selfImposedVelocity *= slow;
                else
                {
                    IPhysicsCollider ipc = go.GetComponent<IPhysicsCollider>();
                    if (go.GetComponent<BoplBody>() != null && PhysicsUtil.IsAlive(ipc) && !ipc.IsComposite())
                        ipc.velocity *= slow;
                }
            }
        }

        /// <summary>
        /// Clears only the cloud list; the cached player mask stays.
        /// </summary>
        public static void ResetAll()
        {
            clouds.Clear();
        }
    }

    /// <summary>
    /// The snow cloud's look: a cold tint over the smoke's sprites, snowflakes
    /// and twinkles drifting over the cloud's circle, and a steam puff when it
    /// melts. The tint is removed when the cloud ends.
    /// </summary>
    internal sealed class SnowCloudVisual : MonoBehaviour
    {
        private FlammableSmoke smoke;
        private DPhysicsCircle circle;
        private readonly List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        private readonly List<Color> originalColors = new List<Color>();
        private float flakeTimer;
        private int sortingLayerId;
        private int sortingOrder;
        private bool finished;

        /// <summary>
        /// The visual lives on its own object, not under the smoke, and records each child
        /// renderer's color so the tint can be undone.
        /// </summary>
        public static SnowCloudVisual Create(FlammableSmoke smoke)
        {
            GameObject go = new GameObject("MitarelMod_SnowCloud");
            SnowCloudVisual v = go.AddComponent<SnowCloudVisual>();
            v.smoke = smoke;
            v.circle = smoke.GetComponent<DPhysicsCircle>();
            foreach (SpriteRenderer r in smoke.GetComponentsInChildren<SpriteRenderer>())
            {
                v.renderers.Add(r);
                v.originalColors.Add(r.color);
                // The layer comes from the last renderer and the order ends one above the highest
                // renderer, so flakes draw over the smoke; with no renderers both stay 0.
                v.sortingLayerId = r.sortingLayerID;
                v.sortingOrder = Mathf.Max(v.sortingOrder, r.sortingOrder + 1);
            }
            v.ApplyTint(1f);
            return v;
        }

        private void ApplyTint(float amount)
        {
            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] == null) continue;
                Color o = originalColors[i];
                // The cold color keeps each sprite's own alpha, so only the hue changes; amount 1
                // is fully cold and 0 restores the recorded color.
                Color cold = new Color(0.72f, 0.88f, 1f, o.a);
                renderers[i].color = Color.Lerp(o, cold, amount);
            }
        }

        public void Finish(bool melted)
        {
            // Unity's overloaded null check makes a call on an already-destroyed visual a no-op,
            // and the finished flag stops a second Finish.
            if (this == null || finished) return;
            finished = true;
            ApplyTint(0f);
            if (melted && smoke != null)
                IceVisuals.SteamPuff(smoke.transform.position, 1.2f, sortingLayerId, sortingOrder);
            Destroy(gameObject);
        }

        /// <summary>
        /// Runs after Update each frame, so the cold tint is reapplied over any color the smoke's
        /// renderers were given earlier that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (smoke == null)
            {
                Destroy(gameObject);
                return;
            }
            ApplyTint(1f);
            flakeTimer -= Time.deltaTime;
            if (flakeTimer > 0f) return;
            // At most one flake per frame and no more than one per 0.035s: at 60 fps about every
            // other frame, at 20 fps every frame.
            flakeTimer = 0.035f;

            // Radius falls back to 2 without a circle; flake size is 12% of it clamped to
            // 0.25..0.5, so radius 3 gives 0.36 and radius 5 gives 0.5.
            float r = circle != null ? (float)circle.radius : 2f;
            IceVisuals.SnowFlake(smoke.transform.position + (Vector3)(VisualRandom.InsideUnitCircle() * r * 0.9f),
                                 Mathf.Clamp(r * 0.12f, 0.25f, 0.5f), sortingLayerId, sortingOrder);
            // About 15% of flake spawns also add a twinkle one order higher.
            if (VisualRandom.Range(0f, 1f) < 0.15f)
                IceVisuals.Twinkle(smoke.transform.position + (Vector3)(VisualRandom.InsideUnitCircle() * r * 0.8f),
                                   0.6f, sortingLayerId, sortingOrder + 1);
        }
    }

    [HarmonyPatch(typeof(FlammableSmoke), "Ignite")]
    internal static class Patch_FlammableSmoke_Ignite
    {
        // A snow cloud melts instead of igniting.
        private static bool Prefix(FlammableSmoke __instance)
        {
            // Returning false from a Harmony prefix skips the game's Ignite, so a melted snow
            // cloud is never lit.
            return !SnowClouds.TryMelt(__instance);
        }
    }
}
