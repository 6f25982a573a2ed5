/*
 * Makes the scale-change, duplicator and quantum ray guns reflect off ice and grow stronger with
 * each reflection. A Harmony prefix on each gun's Shoot calls TryBounce, which finds the nearest
 * ice along the ray, reflects the direction about the surface normal and fires the same gun again
 * from just off the ice. Each shot fired this way goes back through the patched Shoot, so bounces
 * chain recursively. Static state is shared across that recursion: depth (capped by MaxBounces),
 * Boost (the product of layer multipliers, restored after each nested shot) and a pending self-hit
 * that the PointCheckAllRoundedRects postfix turns into a hit on the shooter. The remaining
 * patches keep ice immune to the guns' effects and scale clone counts, scale strength and ray glow
 * by Boost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    internal static class RayBounce
    {
        /// <summary>
        /// Nesting limit for re-fired shots. Once depth reaches 3, TryBounce still shows the ice
        /// hit and marks the shot fired, but it does not shoot again.
        /// </summary>
        public const int MaxBounces = 3;

        /// <summary>
        /// Upper bound on Boost, however many bounces multiply into it.
        /// </summary>
        static readonly Fix MaxBoost = 4L;

        /// <summary>
        /// Ray length used when the raycast hits nothing. It is also the cast distance passed to
        /// every gun's raycast here.
        /// </summary>
        static readonly Fix MaxDistance = 100L;

        // Isin yansimada tam yuzeyde baslarsa buz icinde vuruyormus gibi donuyor.
        internal static readonly Fix StartOffset = (Fix)0.12;

        /// <summary>
        /// Nearest ice found along a ray. Normal is a unit vector facing the incoming ray once
        /// TryBounce has flipped it. Layers feeds Multiplier.
        /// </summary>
        public struct IceHit
        {
            public Fix Dist;
            public Vec2 Point;
            public Vec2 Normal;
            public int Layers;
            public FrozenEntry Entry;
        }

        /// <summary>
        /// Layer counts above this are clamped in Multiplier.
        /// </summary>
        internal const int MaxLayers = 12;

        /// <summary>
        /// Stays at Fix.One outside any bounce. Only ShootBoosted changes it, for the length of one
        /// nested Shoot call, and then puts the old value back.
        /// </summary>
        public static Fix Boost { get; private set; } = Fix.One;

        /// <summary>
        /// Nesting level of ShootBoosted calls. It is 0 for the player's own trigger pull.
        /// </summary>
        static int depth;

        /// <summary>
        /// Non-null while a nested shot is meant to hit its shooter. While it is set, TryBounce
        /// returns false at once, so the original Shoot runs and its point check is redirected by
        /// TakeSelfHit.
        /// </summary>
        static Component selfHitGun;
        static Vec2 selfHitPoint;

        /// <summary>
        /// Diagnostics only. They are reset at the start of each top-level TryBounce.
        /// </summary>
        internal static int DebugLastChain;
        internal static Fix DebugShooterGap = -Fix.One;
        internal static bool DebugInsideIce;
        internal static string DebugExit = "";

        /// <summary>
        /// Records the reason only for the top-level shot, so that reasons from nested bounces do
        /// not overwrite it.
        /// </summary>
        static bool Exit(bool result, string why)
        {
            if (depth == 0) DebugExit = why;
            return result;
        }
        /// <summary>
        /// Field refs to the guns' private rayParticle, used to stop the looping ray particle after
        /// the incoming segment is drawn.
        /// </summary>
        static readonly AccessTools.FieldRef<ShootScaleChange, ParticleSystem> scaleRayRef =
            AccessTools.FieldRefAccess<ShootScaleChange, ParticleSystem>("rayParticle");
        static readonly AccessTools.FieldRef<ShootDuplicator, ParticleSystem> cloneRayRef =
            AccessTools.FieldRefAccess<ShootDuplicator, ParticleSystem>("rayParticle");

        public enum Kind { Grow, Shrink, Clone, Quantum, Beam }

        /// <summary>
        /// Per-Kind cache filled by ColorOf. The first gun of each kind decides the colour for all
        /// later calls.
        /// </summary>
        static readonly Dictionary<Kind, Color> colors = new Dictionary<Kind, Color>();

        /// <summary>
        /// Layers map to a multiplier of 1 for 0, 1.5 for 1, 1.8 for 2 and 2.0 for 3, then 0.2 more
        /// per layer up to 3.8 at 12 or more. For example, 5 layers give 1.8 + 0.2 * 3 = 2.4.
        /// </summary>
        public static Fix Multiplier(int layers)
        {
            if (layers <= 0) return Fix.One;
            if (layers == 1) return (Fix)1.5;
            layers = Mathf.Min(layers, MaxLayers);
            return (Fix)1.8 + (Fix)0.2 * (Fix)(long)(layers - 2);
        }

        /// <summary>
        /// Scales a clone count by Boost, adding 0.5 before the integer cast and never going below
        /// the input. Boost 1.8 and count 3 give 5.4, plus 0.5 is 5.9, which casts to 5.
        /// </summary>
        public static int CloneCount(int count)
        {
            if (Boost <= Fix.One || count <= 0) return count;
            return Mathf.Max(count, (int)(long)(Boost * (Fix)(long)count + (Fix)0.5));
        }

        /// <summary>
        /// A scale gun counts as Grow when its growth value is positive and as Shrink otherwise.
        /// Any gun that is not one of the three known types is Beam.
        /// </summary>
        public static Kind KindOf(Component gun)
        {
            if (gun is ShootScaleChange scale) return scale.blackHoleGrowthInverse01 > Fix.Zero ? Kind.Grow : Kind.Shrink;
            if (gun is ShootDuplicator) return Kind.Clone;
            if (gun is ShootQuantum) return Kind.Quantum;
            return Kind.Beam;
        }

        /// <summary>
        /// Square box used for ray tests. The centre is entry.Position shifted by CubeSide * 9/98
        /// on both axes, and the half-extent is half of CubeSide.
        /// </summary>
        public static void CubeBox(FrozenEntry entry, out Vec2 center, out Fix half)
        {
            Fix s = entry.CubeSide, b = s * (Fix)9L / (Fix)98L;
            center = entry.Position + new Vec2(b, b);
            half = s * (Fix)0.5;
        }

        /// <summary>
        /// Returns the closest box entry strictly nearer than limit. Dist starts at limit, so boxes
        /// beyond the wall or body the ray already hit are ignored, and each later hit must beat
        /// the current best.
        /// </summary>
        public static bool FindIceBox(Vec2 origin, Vec2 dir, Fix limit, out IceHit ice)
        {
            ice = default;
            ice.Dist = limit;
            bool any = false;
            foreach (FrozenEntry entry in FreezeManager.Entries)
            {
                // Skips entries that have ended, have no ice block or fail IsValid.
                if (entry.Ended || !entry.HasIceBlock || !entry.IsValid()) continue;
                CubeBox(entry, out Vec2 c, out Fix half);
                if (!RayBox(origin, dir, c, half, out Fix tEnter, out Vec2 normal)) continue;
                if (tEnter >= ice.Dist) continue; // daha yakinda baska bir sey varsa kutuya kadar bile gitmeseydi
                ice.Dist = tEnter;
                ice.Point = origin + dir * tEnter;
                ice.Normal = normal;
                ice.Entry = entry;
                ice.Layers = entry.IceLayers;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Tries ice boxes first. Otherwise it treats the object the ray hit (hitTransform) as ice
        /// at exactly length, taking the normal from its collider when it has one.
        /// </summary>
        public static bool FindIceAlong(Vec2 origin, Vec2 dir, Fix length, FixTransform hitTransform, out IceHit ice)
        {
            if (FindIceBox(origin, dir, length, out ice)) return true;

            if (hitTransform == null || hitTransform.IsDestroyed) return false;

            int layers = LayersOf(hitTransform.gameObject, out FrozenEntry entry);
            if (layers <= 0) return false;

            ice.Dist = length;
            ice.Point = origin + dir * length;
            ice.Layers = layers;
            ice.Entry = entry;
            if (hitTransform.GetComponent<IPhysicsCollider>() is IPhysicsCollider col && !col.IsDestroyed)
                ice.Normal = Vec2.NormalizedSafe(PhysTools.NormalAtPoint(col, ice.Point));
            if (ice.Normal == Vec2.zero) ice.Normal = -dir; // "ters donsun" (her sey kilitlendiginde yansima normali sifir kalip isini durduruyordu)
            if (Vec2.Dot(ice.Normal, dir) > Fix.Zero) ice.Normal = -ice.Normal; // ters donuk yazilmis normal isinin ICERI gecmesine yol aciyordu
            return true;
        }


        /// <summary>
        /// Resolves how many ice layers an object has; 0 means it is not ice, and null gives 0.
        /// Platforms are first mapped to their owner through IceStands and checked against the
        /// frozen entries. After that, the platform checks run in order and the first non-zero
        /// result wins; for a non-platform object only Icicles and then IceTesla parts are checked.
        /// </summary>
        public static int LayersOf(GameObject target, out FrozenEntry entry)
        {
            entry = null;
            if (target == null) return 0;
            var platform = target.GetComponent<StickyRoundedRectangle>();
            var owner = platform != null ? IceStands.OwnerOf(platform) : null;


            entry = FreezeManager.FindEntryFor(owner != null ? owner : target);
            if (entry != null) return entry.IceLayers;

            if (platform != null)
            {
                int l = Icicles.LayersOf(platform);
                if (l == 0) l = IceSurfaces.LayersOf(platform);
                if (l == 0) l = IceTesla.BridgeLayers(platform);
                if (l == 0) l = IcePlatforms.SlipLevel(platform);
                if (l > 0) return l;
            }
            int layer = Icicles.LayersOf(target);
            return layer > 0 ? layer : IceTesla.PartLayers(target);
        }

        public static bool IsIce(GameObject target)
        {
            return LayersOf(target, out _) > 0;
        }

        /// <summary>Eksen hizali kutu dilimleri: normal olan taraf yaziliyor ki yansima dogru olsun.</summary>
        static bool RayBox(Vec2 o, Vec2 d, Vec2 c, Fix half, out Fix tEnter, out Vec2 normal)
        {
            // Starting bounds for the slab intersection. Each slab only narrows them.
            Fix infinity = (Fix)100000L;
            Fix tmin = -infinity, tmax = infinity;
            normal = Vec2.zero;
            tEnter = Fix.Zero;

            // X slab. Origin (0,0), direction (1,0) and a box at (5,0) with half 1 give tmin 4 and
            // tmax 6, with the x face taken as near.
            if (!Slab(o.x, d.x, c.x - half, c.x + half, ref tmin, ref tmax, out bool nearSide))
                return false;
            // The normal points against the ray's x direction, because that is the face being
            // entered.
            if (nearSide) normal = new Vec2(d.x > Fix.Zero ? -Fix.One : Fix.One, Fix.Zero);
            // For a parallel y (near-zero d.y), the slab only checks that o.y lies inside it; tmin
            // is unchanged, so the x normal stays.
            if (!Slab(o.y, d.y, c.y - half, c.y + half, ref tmin, ref tmax, out nearSide))
                return false;
            // Overrides the x normal only when the y slab raised tmin further. The face entered
            // last is the real entry face.
            if (nearSide) normal = new Vec2(Fix.Zero, d.y > Fix.Zero ? -Fix.One : Fix.One);

            // Rejects misses. It also rejects tmin <= 0, which means the box is behind the ray or
            // the origin is inside it.
            if (tmax < tmin || tmin <= Fix.Zero) return false;
            tEnter = tmin;
            return true;
        }

        /// <summary>
        /// One-axis slab step. It narrows [tmin, tmax] to the part of the ray between min and max
        /// and reports whether tmin moved, so the caller knows which face set the entry.
        /// </summary>
        static bool Slab(Fix o, Fix d, Fix min, Fix max, ref Fix tmin, ref Fix tmax, out bool tookNear)
        {
            tookNear = false;
            // A near-parallel ray never crosses this slab, so it passes only if the origin already
            // lies between the planes.
            if (Fix.Abs(d) < (Fix)0.0001)
                return o >= min && o <= max;
            Fix t1 = (min - o) / d, t2 = (max - o) / d;
            if (t1 > t2) { Fix t = t1; t1 = t2; t2 = t; }
            if (t1 > tmin) { tmin = t1; tookNear = true; }
            if (t2 < tmax) tmax = t2;
            return tmin <= tmax;
        }

        /// <summary>
        /// Returns true when the shot has been handled here, so the prefix skips the original
        /// Shoot. Returns false to let the original fire, sometimes with shotDir and
        /// alreadyHitWater rewritten.
        /// </summary>
        public static bool TryBounce(Component gun, Vec2 origin, ref Vec2 shotDir, ref bool hasFired, int playerId, ref bool alreadyHitWater)
        {
            GameLayers.Init();
            // A self-hit is pending, so the original Shoot must run and have its point check
            // redirected.
            if (selfHitGun != null) return false;

            if (depth == 0) { DebugLastChain = 0; DebugShooterGap = -Fix.One; DebugInsideIce = false; }

            var dir = shotDir;

            // A shot starting below the water line that has not yet been flagged as past water is
            // left to the original Shoot.
            if (!alreadyHitWater && origin.y <= SceneBounds.WaterHeight)
                return Exit(false, "suyun alti");

            dir = Vec2.NormalizedSafe(dir);

            // Checks whether the barrel already sits inside a rounded-rect collider.
            var hit = DetPhysics.Get().PointCheckAllRoundedRects(origin);
            if (hit)
            {
                if (hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed ||
                    gun.GetComponent<DPhysicsBox>() == null ||
                    !gun.gameObject.activeInHierarchy)
                    return Exit(false, "namlu bir seyin icinde (silah/kutu yok)");

                // Only ice counts here. If the barrel is inside anything else, the original Shoot
                // handles it.
                int layers = LayersOf(hit.pp.fixTrans.gameObject, out FrozenEntry ownEntry);
                if (layers <= 0) return Exit(false, "namlu buz olmayan " + hit.pp.fixTrans.name + " icinde");

                var mult = Multiplier(layers);
                // The shot is shown bouncing straight back along -dir from inside the ice.
                RayFx.OnIceHit(KindOf(gun), ColorOf(gun), origin, -dir, -dir, (float)mult, ownEntry);
                hasFired = true;
                DebugInsideIce = true;
                if (depth >= MaxBounces) return true;

                // The nested shot finds selfHitGun set and falls through to the original Shoot.
                // Its point check at origin is then replaced with the shooter, so firing from
                // inside ice hits the shooter with the boosted multiplier.
                selfHitGun = gun;
                selfHitPoint = origin;
                // The finally clears the pending self-hit even if Shoot throws.
                try { ShootBoosted(gun, origin, dir, ref hasFired, playerId, false, mult); }
                finally { selfHitGun = null; }
                return true;
            }

            var info = Raycast(gun, origin, dir, alreadyHitWater);
            var length = info ? info.nearDist : MaxDistance;
            // Ice boxes nearer than whatever the raycast hit take priority over the hit collider.
            bool boxHit = FindIceBox(origin, dir, length, out IceHit ice);
            // Fallback: the collider the raycast hit is itself an ice object.
            if (!boxHit && info && info.pp.fixTrans != null && !info.pp.fixTrans.IsDestroyed)
            {
                int layers = LayersOf(info.pp.fixTrans.gameObject, out FrozenEntry e);
                if (layers > 0)
                {
                    boxHit = true;
                    ice.Dist = info.nearDist;
                    ice.Point = info.nearPos;
                    ice.Layers = layers;
                    ice.Entry = e;
                    ice.Normal = info.pp.monobehaviourCollider is IPhysicsCollider col
                        ? Vec2.NormalizedSafe(PhysTools.NormalAtPoint(col, info.nearPos))
                        : Vec2.zero;
                    if (ice.Normal == Vec2.zero) ice.Normal = -dir;
                }
            }

            // On a reflected shot that does not already hit the shooter but passes within reach of
            // them before the ice, the shot is steered at the shooter. If the shooter is close,
            // the self-hit path is used; otherwise the original Shoot fires toward the body.
            if (depth > 0 && !HitsShooter(gun, info) &&
                AimAtShooter(gun, origin, ref dir, boxHit ? ice.Dist : length, out bool selfHit))
            {
                if (selfHit)
                {
                    selfHitGun = gun;
                    selfHitPoint = origin;
                }
                else
                {
                    // Setting alreadyHitWater makes the original Shoot use the rewritten
                    // direction, and within this code it also skips the under-water rejection.
                    shotDir = dir; alreadyHitWater = true;
                }
                return false;
            }

            if (!boxHit)
                return Exit(false, info ? "buz yok, vurdugu: " + (info.pp.fixTrans != null ? info.pp.fixTrans.name : "?") : "buz yok, bosluk");
            // Makes the normal face the incoming ray, so the reflection points away from the ice.
            if (Vec2.Dot(ice.Normal, dir) > Fix.Zero) ice.Normal = -ice.Normal;

            var kind = KindOf(gun);
            var m = Multiplier(ice.Layers);
            // Reflection r = d - 2(d·n)n. With d = (0.707, -0.707) and n = (0, 1), d·n is -0.707,
            // so r = (0.707, 0.707).
            var next = Vec2.NormalizedSafe(dir - ice.Normal * ((Fix)2L * Vec2.Dot(dir, ice.Normal)));
            // Draws only the incoming segment up to the ice; the nested Shoot draws the outgoing
            // one.
            DrawIncoming(gun, origin, dir, ice.Dist, ice.Normal);
            RayFx.OnIceHit(kind, ColorOf(gun), ice.Point, ice.Normal, next, (float)m, ice.Entry);

            hasFired = true;
            if (depth >= MaxBounces) return true;

            // Starts the bounced ray StartOffset off the surface, on the ray's side.
            var start = ice.Point + ice.Normal * StartOffset;
            // If the new start is under water, the flag is passed as true so the nested TryBounce
            // does not reject it at the water check.
            ShootBoosted(gun, start, next, ref hasFired, playerId, start.y <= SceneBounds.WaterHeight, m);
            return true;
        }

        /// <summary>
        /// Fires the gun one level deeper with Boost multiplied by m and capped at MaxBoost. Layers
        /// 1, then 2, then 3 give 1.5, then 2.7, then 5.4, which is capped to 4.
        /// </summary>
        static void ShootBoosted(Component gun, Vec2 start, Vec2 dir, ref bool hasFired, int playerId, bool alreadyHitWater, Fix m)
        {
            var saved = Boost;
            depth++;
            DebugLastChain = Mathf.Max(DebugLastChain, depth);
            Boost = Fix.Min(Boost * m, MaxBoost);

            var quantum = gun as ShootQuantum;
            Fix saveWallDuration = Fix.Zero, savePlayerDuration = Fix.Zero;
            // Quantum durations are scaled by this bounce's m only, not by the whole Boost. Both
            // are restored in finally.
            if (quantum != null)
            {
                saveWallDuration = quantum.WallDuration;
                savePlayerDuration = quantum.minPlayerDuration;
                quantum.WallDuration = saveWallDuration * m;
                quantum.minPlayerDuration = savePlayerDuration * m;
            }


            try { ((IGun)gun).Shoot(start, dir, ref hasFired, playerId, alreadyHitWater); }
            finally
            {
                if (quantum != null)
                {
                    quantum.WallDuration = saveWallDuration;
                    quantum.minPlayerDuration = savePlayerDuration;
                }
                // Restoring Boost and depth in finally keeps outer levels correct even if the
                // nested Shoot throws.
                Boost = saved;
                depth--;
            }
            hasFired = true;
        }

        /// <summary>
        /// Called from each Shoot finalizer, so a pending self-hit never outlives the Shoot call
        /// that set it.
        /// </summary>
        internal static void ClearSelfHit()
        {
            selfHitGun = null;
        }

        /// <summary>
        /// Fires only for the exact point recorded when the self-hit was armed. It consumes the
        /// flag even when the gun has no DPhysicsBox.
        /// </summary>
        internal static bool TakeSelfHit(Vec2 point, ref RaycastInformation result)
        {
            if (selfHitGun == null || point != selfHitPoint) return false;

            var box = selfHitGun.GetComponent<DPhysicsBox>();
            selfHitGun = null;
            if (box == null) return false;

            var parent = box.GetPhysicsParent();
            // A fake hit on the shooter's physics parent on the Player layer, 0.1 away.
            result = new RaycastInformation
            {
                layer = LayerMask.NameToLayer("Player"),
                pp = parent,
                nearDist = (Fix)0.1,
                farDist = (Fix)0.1,
                nearPos = parent.fixTrans.position,
                farPos = parent.fixTrans.position
            };
            return true;
        }

        /// <summary>
        /// Multiplied by the player's radius to get the distance within which a bounced ray is
        /// steered at the shooter.
        /// </summary>
        static readonly Fix ShooterReach = (Fix)1.25;


        static bool HitsShooter(Component gun, RaycastInformation hit)
        {
            return hit && hit.pp.fixTrans != null && !hit.pp.fixTrans.IsDestroyed &&
                   hit.pp.fixTrans.gameObject == gun.gameObject;
        }

        /// <summary>
        /// dir is normalised, so ahead is the distance along the ray to the shooter's body and
        /// offAxis is its distance from the ray line. With radius 1, reach is 1.25, and close is
        /// true when the body is under 2.0 away (1.6 × reach).
        /// </summary>
        static bool AimAtShooter(Component gun, Vec2 origin, ref Vec2 dir, Fix before, out bool close)
        {
            close = false;
            if (!gun.gameObject.activeInHierarchy) return false;

            var body = gun.GetComponent<PlayerBody>();
            var phys = gun.GetComponent<PlayerPhysics>();
            if (body == null || phys == null) return false;

            var toward = body.position - origin;
            var ahead = Vec2.Dot(toward, dir);
            // A body behind the ray is never targeted.
            if (ahead <= Fix.Zero) return false;

            var offAxis = Fix.Abs(toward.x * dir.y - toward.y * dir.x);
            if (DebugShooterGap < Fix.Zero || offAxis < DebugShooterGap)
                DebugShooterGap = offAxis;
            var reach = phys.radius * ShooterReach;
            if (offAxis > reach) return false;
            // Skips the shooter when the ice or obstacle comes before the near edge of reach.
            if (ahead - reach > before) return false;

            close = Vec2.Magnitude(toward) < reach * (Fix)1.6;

            dir = Vec2.NormalizedSafe(toward);

            return true;
        }

        /// <summary>
        /// Casts with each gun's own masks, using the no-water mask once the shot is past water.
        /// Unknown guns get an empty result.
        /// </summary>
        static RaycastInformation Raycast(Component gun, Vec2 origin, Vec2 dir, bool alreadyHitWater)
        {
            var det = DetPhysics.Get();
            switch (gun)
            {
                case ShootScaleChange sc:
                    return det.RaycastToClosest(origin, dir, MaxDistance,
                        alreadyHitWater ? sc.collisionMaskNoWater : sc.collisionMask);

                case ShootDuplicator sd:
                    // The duplicator's own object is deactivated for the cast if it was active and
                    // restored in finally, even if the cast throws.
                    bool dupActive = !alreadyHitWater && sd.gameObject.activeSelf;
                    if (dupActive) sd.gameObject.SetActive(false);
                    try
                    {
                        return det.RaycastToClosestTriple(origin, dir, MaxDistance,
                            alreadyHitWater ? sd.collisionMaskNoWater : sd.collisionMask,
                            sd.tripleRaycastRadius);
                    }
                    finally
                    {
                        if (dupActive) sd.gameObject.SetActive(true);
                    }

                case ShootQuantum sq:
                    // Same for quantum, which always uses collisionMask whatever the water state.
                    bool quantumActive = !alreadyHitWater && sq.gameObject.activeSelf;
                    if (quantumActive) sq.gameObject.SetActive(false);
                    try { return det.RaycastToClosest(origin, dir, MaxDistance, sq.collisionMask); }
                    finally
                    {
                        if (quantumActive) sq.gameObject.SetActive(true);
                    }
            }
            return RaycastInformation.Empty();
        }

        /// <summary>
        /// Draws the gun's ray effect up to the ice and stops the looping ray particle. Quantum
        /// takes the normal instead.
        /// </summary>
        static void DrawIncoming(Component gun, Vec2 origin, Vec2 dir, Fix dist, Vec2 normal)
        {
            switch (gun)
            {
                case ShootScaleChange sc:
                    sc.spawnRayCastEffect(origin, dir, dist, true, true);
                    scaleRayRef(sc)?.Stop();
                    break;

                case ShootDuplicator sd:
                    sd.spawnRayCastEffect(origin, dir, dist, true, true);
                    cloneRayRef(sd)?.Stop();
                    break;

                case ShootQuantum sq:
                    sq.spawnRayCastEffect(origin, dir, dist, false,normal, true);
                    break;
            }
        }

        /// <summary>
        /// Takes the start colour from the gun's ray particle prefab: the single colour, the max of
        /// two colours or the gradient midpoint. It is used only if saturation is above 0.25 and
        /// value above 0.3; otherwise the fixed per-Kind fallback is used. Alpha is forced to 1 and
        /// the result is cached.
        /// </summary>
        public static Color ColorOf(Component gun)
        {
            var kind = KindOf(gun);
            if (colors.TryGetValue(kind, out Color color)) return color;

            Color fallback;
            switch (kind)
            {
                case Kind.Grow: fallback = new Color(1f, 0.82f, 0.3f); break;
                case Kind.Shrink: fallback = new Color(0.45f, 0.75f, 1f); break;
                case Kind.Clone: fallback = new Color(0.45f, 1f, 0.55f); break;
                case Kind.Quantum: fallback = new Color(0.8f, 0.45f, 1f); break;
                default: fallback = new Color(1f, 0.55f, 0.2f); break;
            }

            ParticleSystem ray = null;
            switch (gun)
            {
                case ShootScaleChange sc: ray = sc.RaycastParticlePrefab; break;
                case ShootDuplicator sd: ray = sd.RaycastParticlePrefab; break;
                case ShootQuantum sq: ray = sq.RaycastParticlePrefab; break;
            }

            Color chosen = fallback;
            if (ray != null)
            {
                var main = ray.main;
                var gradient = main.startColor;
                Color sample = gradient.mode == ParticleSystemGradientMode.Color ? gradient.color
                             : gradient.mode == ParticleSystemGradientMode.TwoColors ? gradient.colorMax
                             : gradient.gradient != null ? gradient.gradient.Evaluate(0.5f)
                             : fallback;
                Color.RGBToHSV(sample, out _, out float s, out float v);
                if (s > 0.25f && v > 0.3f)
                    chosen = new Color(sample.r, sample.g, sample.b, 1f);
            }

            Plugin.Log.LogDebug($"Isin rengi {kind}: {chosen}");
            colors[kind] = chosen;
            return chosen;
        }
    }

    /// <summary>
    /// Postfix that lets TakeSelfHit replace the point-check result with a hit on the shooter.
    /// </summary>
    [HarmonyPatch(typeof(DetPhysics), nameof(DetPhysics.PointCheckAllRoundedRects))]
    static class Patch_DetPhysics_PointCheck_SelfHit
    {
        static void Postfix(Vec2 origin, ref RaycastInformation __result)
        {
            RayBounce.TakeSelfHit(origin, ref __result);
        }
    }

    /// <summary>
    /// The original Shoot is skipped when TryBounce handled the shot. The same pattern applies to
    /// all three guns.
    /// </summary>
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.Shoot))]
    static class Patch_ShootScaleChange_Bounce
    {
        static bool Prefix(ShootScaleChange __instance, Vec2 firepointFIX, ref Vec2 directionFIX,
                           ref bool hasFired, int playerId, ref bool alreadyHitWater)
            => !RayBounce.TryBounce(__instance, firepointFIX, ref directionFIX, ref hasFired, playerId, ref alreadyHitWater);

        /// <summary>
        /// Harmony finalizers run even when Shoot throws, so a pending self-hit is always cleared.
        /// </summary>
        static void Finalizer() { RayBounce.ClearSelfHit(); }
    }

    [HarmonyPatch(typeof(ShootDuplicator), nameof(ShootDuplicator.Shoot))]
    static class Patch_ShootDuplicator_Bounce
    {
        static bool Prefix(ShootDuplicator __instance, Vec2 firepointFIX, ref Vec2 directionFIX,
                           ref bool hasFired, int playerId, ref bool alreadyHitWater)
            => !RayBounce.TryBounce(__instance, firepointFIX, ref directionFIX, ref hasFired, playerId, ref alreadyHitWater);

        static void Finalizer() { RayBounce.ClearSelfHit(); }
    }

    [HarmonyPatch(typeof(ShootQuantum), nameof(ShootQuantum.Shoot))]
    static class Patch_ShootQuantum_Bounce
    {
        static bool Prefix(ShootQuantum __instance, Vec2 firepointFIX, ref Vec2 directionFIX,
                           ref bool hasFired, int playerId, ref bool alreadyHitWater)
            => !RayBounce.TryBounce(__instance, firepointFIX, ref directionFIX, ref hasFired, playerId, ref alreadyHitWater);

        static void Finalizer() { RayBounce.ClearSelfHit(); }
    }

    /// <summary>
    /// The scale change is applied only to targets that are not ice.
    /// </summary>
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.ApplyScaleChange))]
    static class Patch_ShootScaleChange_IceImmune
    {
        static bool Prefix(RaycastInformation hit)
            => hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed ||
               !RayBounce.IsIce(hit.pp.fixTrans.gameObject);
    }

    /// <summary>
    /// The blink is applied only to targets that are not ice.
    /// </summary>
    [HarmonyPatch(typeof(ShootQuantum), "BlinkObject")]
    static class Patch_ShootQuantum_IceImmune
    {
        static bool Prefix(RaycastInformation hit)
            => hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed ||
               !RayBounce.IsIce(hit.pp.fixTrans.gameObject);
    }

    /// <summary>
    /// Stops duplication of ice and scales clone counts by Boost.
    /// </summary>
    [HarmonyPatch(typeof(ShootDuplicator), "ApplyDuplicationEffect")]
    static class Patch_ShootDuplicator_IceAndCount
    {
        static bool Prefix(GameObject obj)
            => obj == null || !RayBounce.IsIce(obj);

        /// <summary>
        /// Set while the Postfix runs extra duplications, so their own Postfix calls add nothing
        /// more.
        /// </summary>
        static bool extraRunning;

        /// <summary>
        /// Inserts a call to CloneCount after every load of Item.nrOfClonesWhenDuplicated, and
        /// after a constant 4 or 3 that is stored to a local and then followed by argument 10.
        /// Those counts therefore pass through CloneCount, which returns them unchanged when Boost
        /// is 1. The log reports how many places were patched.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var clones = AccessTools.Method(typeof(RayBounce), nameof(RayBounce.CloneCount));
            var cloneField = AccessTools.Field(typeof(Item), nameof(Item.nrOfClonesWhenDuplicated));
            int count = 0;
            for (int i = 0; i < list.Count; i++)
            {
                var ins = list[i];
                if (ins.opcode == OpCodes.Ldc_I4_4 || ins.opcode == OpCodes.Ldc_I4_3)
                {
                    if (i + 2 < list.Count && IsStore(list[i + 1]) && IsArg(list[i + 2], 10))
                    {
                        list.Insert(i + 1, new CodeInstruction(OpCodes.Call, clones));
                        i++; count++;
                    }
                }
                else if (ins.LoadsField(cloneField))
                {
                    list.Insert(i + 1, new CodeInstruction(OpCodes.Call, clones));
                    i++; count++;
                }
            }
            Plugin.Log.LogInfo($"Klon sayisi yamasi: {count} yer (beklenen 3)");
            return list;
        }

        static bool IsStore(CodeInstruction ins) => ins.opcode == OpCodes.Stloc || ins.opcode == OpCodes.Stloc_S
            || ins.opcode == OpCodes.Stloc_0 || ins.opcode == OpCodes.Stloc_1
            || ins.opcode == OpCodes.Stloc_2 || ins.opcode == OpCodes.Stloc_3;

        static bool IsArg(CodeInstruction ins, int index)
            => (ins.opcode == OpCodes.Ldarg_S || ins.opcode == OpCodes.Ldarg) && ins.operand != null
            && System.Convert.ToInt32(ins.operand) == index;

        /// <summary>
        /// For a boosted hit on the Player or RigidBodyAffector layer, adds extra duplications on
        /// alternating sides of dir. Boost 1.8 gives CloneCount(1) = 2, so one extra; Boost 4 gives
        /// 4, so three extra.
        /// </summary>
        static void Postfix(ShootDuplicator __instance, RaycastInformation hit, Vec2 objPos,
                            Vec2 hitPos, GameObject obj, Vec2 dir, Vec2 firepointFIX,
                            int layer, int playerId, ref bool hasFired, bool forceSingleClone)
        {
            if (extraRunning | forceSingleClone || RayBounce.Boost <= Fix.One || obj == null || RayBounce.IsIce(obj))
                return;
            GameLayers.Init();
            if (layer != GameLayers.Player && layer != GameLayers.RigidBodyAffector) return;

            int total = RayBounce.CloneCount(1);
            int extra = total - 1;

            extraRunning = true;
            try
            {
                for (int i = 0; i < extra; i++)
                {
                    // i = 0, 1, 2, 3 give angles 0.35, -0.35, 0.70 and -0.70.
                    Fix angle = (Fix)0.35 * (Fix)(long)(i % 2 == 0 ? i / 2 + 1 : -(i / 2 + 1));
                    var rot = Vec2.ComplexMul(dir, new Vec2(angle));
                    __instance.ApplyDuplicationEffect(hit, objPos, hitPos, obj, rot,
                                                      firepointFIX, layer, playerId, ref hasFired, false);
                }
            }
            finally { extraRunning = false; }
        }
    }

    /// <summary>
    /// A ScaleChanger created while a boosted shot is being fired gets its three multipliers scaled
    /// by Boost.
    /// </summary>
    [HarmonyPatch(typeof(ScaleChanger), "Awake")]
    static class Patch_ScaleChanger_Boost
    {
        static void Postfix(ScaleChanger __instance)
        {
            var boost = RayBounce.Boost;
            if (boost <= Fix.One) return;
            __instance.multiplier *= boost;
            __instance.PlayerMultiplier *= boost;
            __instance.smallNonPlayersMultiplier *= boost;
        }
    }

    /// <summary>
    /// Adds a glow to the ray only while a bounce is boosting it.
    /// </summary>
    [HarmonyPatch(typeof(ShootScaleChange), nameof(ShootScaleChange.spawnRayCastEffect))]
    static class Patch_ShootScaleChange_Glow
    {
        static void Postfix(ShootScaleChange __instance, Vec2 start, Vec2 dir, Fix dist)
        {
            if (RayBounce.Boost > Fix.One)
                RayFx.Glow((Vector2)start, (Vector2)dir, (float)dist, RayBounce.ColorOf(__instance), (float)RayBounce.Boost);
        }
    }
}
