/*
 * Collects the heat given off during a simulation tick into a two-list buffer and answers heat
 * queries against the last completed tick. Harmony postfixes on rocket engines, missiles,
 * explosions and meteor smashes add point or blast sources into the pending list while their
 * UpdateSim runs. EndTick then adds the physics engine's beams as line sources and swaps the
 * lists, so readers see a whole tick and sources added afterwards wait for the next swap. At and
 * AtPlatform sum a falloff over point and line sources, while IsBlasted and IsPlatformBlasted only
 * test blast circles.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using Multiplayer;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    // Heat sources are recorded during a tick and become readable after EndTick swaps the buffers.
    internal static class Heat
    {
        /// <summary>
        /// A capsule shape made of segment A to B widened by Radius; point sources have A equal to
        /// B.
        /// </summary>
        struct Source
        {
            public Vec2 A;
            public Vec2 B;
            public Fix Radius;
            public Fix Power;
            public bool Blast;       // explosion: all-or-nothing inside Radius
        }

        /// <summary>
        /// Adds go into pending and queries read current; EndTick swaps the two lists rather than
        /// allocating new ones.
        /// </summary>
        static List<Source> pending = new List<Source>();
        static List<Source> current = new List<Source>();

        /// <summary>
        /// True when the last completed tick had any source, blasts included.
        /// </summary>
        public static bool Any => current.Count > 0;

        public static void AddPoint(Vec2 center, Fix radius, Fix power)
        {
            pending.Add(new Source { A = center, B = center, Radius = radius, Power = power });
        }

        public static void AddLine(Vec2 a, Vec2 b, Fix radius, Fix power)
        {
            pending.Add(new Source { A = a, B = b, Radius = radius, Power = power });
        }

        /// <summary>
        /// Power stays at its default zero, because Contribution ignores blasts and only Radius is
        /// tested.
        /// </summary>
        public static void AddBlast(Vec2 center, Fix radius)
        {
            pending.Add(new Source { A = center, B = center, Radius = radius, Blast = true });
        }

        /// <summary>
        /// Reads the private beam count field of DetPhysics.
        /// </summary>
        static readonly AccessTools.FieldRef<DetPhysics, int> beamCountRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("totalBeamsLastFrame");

        // Beams are read from DetPhysics' beam bodies and added as line sources.
        static void CollectBeams()
        {
            DetPhysics phys = DetPhysics.Get();
            if (phys == null) return;
            // The count is clamped to the array length so that a count larger than the array
            // cannot index past its end.
            int count = System.Math.Min(beamCountRef(phys), phys.beamBodies.Length);
            for (int i = 0; i < count; i++)
            {
                DetPhysics.BeamBody beam = phys.beamBodies[i];
                // Tip is the start plus the unit direction times the distance, with a negative
                // distance clamped to zero; for example start (0,0), direction (3,4) and distance
                // 10 give tip (6,8).
                Vec2 tip = beam.position + Vec2.NormalizedSafe(beam.direction) * Fix.Max(beam.distance, Fix.Zero);
                AddLine(beam.position, tip, beam.scale + FreezeTuning.BeamHeatMargin, FreezeTuning.BeamHeatPower);
            }
        }

        public static void EndTick()
        {
            // Beams go into pending before the swap, so they join the sources recorded this tick.
            CollectBeams();
            var swap = current;
            current = pending;
            pending = swap;
            // After the swap pending holds the older list, and clearing it drops that tick's
            // sources.
            pending.Clear();
        }

        // Point and line sources sum; blasts are only reported by IsBlasted.
        public static Fix At(Vec2 point)
        {
            Fix total = Fix.Zero;
            // Sources add independently, so overlapping sources stack.
            for (int i = 0; i < current.Count; i++) total += Contribution(current[i], point);
            return total;
        }

        public static bool IsBlasted(Vec2 point)
        {
            for (int i = 0; i < current.Count; i++)
            {
                Source s = current[i];
                // The test uses strict less-than, so a point exactly at Radius is not blasted.
                if (s.Blast && Vec2.Distance(point, s.A) < s.Radius) return true;
            }
            return false;
        }

        public static bool IsPlatformBlasted(StickyRoundedRectangle platform)
        {
            // A null or destroyed platform is never blasted.
            if (platform == null || platform.IsDestroyed) return false;
            for (int i = 0; i < current.Count; i++)
            {
                Source s = current[i];
                // The platform point nearest the blast centre is measured, so a platform whose
                // edge reaches the circle counts even if its middle is outside.
                if (s.Blast && Vec2.Distance(platform.GetClosestPoint(s.A), s.A) < s.Radius) return true;
            }
            return false;
        }

        // Each source is sampled at the platform point closest to it rather than at the platform's middle.
        public static Fix AtPlatform(StickyRoundedRectangle platform)
        {
            Fix total = Fix.Zero;
            // A null, destroyed or shapeless platform gets zero heat.
            if (platform == null || platform.IsDestroyed || platform.rr == null) return total;

            Vec2 mid = platform.rr.position;
            for (int i = 0; i < current.Count; i++)
            {
                Source s = current[i];
                // First the segment point nearest the platform middle is found, then the platform
                // point nearest that; for a point source this is simply A.
                Vec2 on = ClosestOnSegment(mid, s.A, s.B);
                total += Contribution(s, platform.GetClosestPoint(on));
            }
            return total;
        }

        public static void ResetAll()
        {
            pending.Clear();
            current.Clear();
        }

        /// <summary>
        /// Gives full Power within half the radius and falls off linearly to zero at the radius;
        /// with Radius 4 and Power 10, distance 1 gives 10, distance 3 gives 10*(4-3)/2 = 5, and
        /// distance 4 or more gives 0.
        /// </summary>
        static Fix Contribution(Source s, Vec2 p)
        {
            if (s.Blast) return Fix.Zero;
            Fix dist = Vec2.Distance(p, ClosestOnSegment(p, s.A, s.B));
            if (dist >= s.Radius) return Fix.Zero;
            Fix full = s.Radius * (Fix)0.5;    // inside this is the source's full strength
            if (dist <= full) return s.Power;
            return s.Power * (s.Radius - dist) / full;
        }

        static Vec2 ClosestOnSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 ab = b - a;
            Fix abSq = Vec2.SqrMagnitude(ab);
            // A zero-length segment returns its single point, which also avoids dividing by zero.
            if (abSq == Fix.Zero) return a;
            // The projection is clamped to 0..1 so the result stays between the ends; a=(0,0),
            // b=(4,0), p=(6,3) give t=24/16=1.5, clamped to 1, so the result is (4,0).
            Fix t = Fix.Clamp01(Vec2.Dot(p - a, ab) / abSq);
            return a + ab * t;
        }
    }

    // A running rocket engine is a heat point at its offset.
    [HarmonyPatch(typeof(RocketEngine), "UpdateSim")]
    static class Patch_RocketEngine_Heat
    {
        static void Postfix(RocketEngine __instance)
        {
            // Only a running engine gives off heat.
            if (!__instance.IsEngineOn()) return;
            FixTransform ft = __instance.GetComponent<FixTransform>();
            if (ft == null) return;

            Fix scale = ft.Scale;
            // The local offset is scaled and placed along the transform's up and right axes; for
            // example offset (0,-1) at scale 2 sits 2 units against up. The radius scales but the
            // power does not.
            Heat.AddPoint(ft.position + ft.up * (__instance.offset.y * scale) + ft.right * (__instance.offset.x * scale),
                FreezeTuning.RocketHeatRadius * scale, FreezeTuning.RocketHeatPower);
        }
    }

    [HarmonyPatch(typeof(Missile), "UpdateSim")]
    static class Patch_Missile_Heat
    {
        // The heat point sits one scaled length behind the missile.
        static void Postfix(Missile __instance)
        {
            // Harmony still runs this postfix when the prefix in the missile-freeze code skips
            // UpdateSim, so engine-dead missiles must be filtered here.
            if (MissileFreeze.IsDead(__instance)) return;
            FixTransform ft = __instance.GetComponent<FixTransform>();
            if (ft == null) return;

            Heat.AddPoint(ft.position - ft.up * ft.Scale,
                FreezeTuning.MissileHeatRadius * ft.Scale, FreezeTuning.MissileHeatPower);
        }
    }

    // Igniting explosions count as blasts, except those on beams, lightning, spark nodes and spike attacks.
    [HarmonyPatch(typeof(Explosion), "UpdateSim")]
    static class Patch_Explosion_Heat
    {
        /// <summary>
        /// Reads the private hitbox collider of Explosion.
        /// </summary>
        static readonly AccessTools.FieldRef<Explosion, IPhysicsCollider> hitboxRef =
            AccessTools.FieldRefAccess<Explosion, IPhysicsCollider>("hitbox");

        internal static bool IsHeatSource(Explosion e)
        {
            // Needs igniteFlammables, and none of the excluded components on the explosion; the
            // spike attack is also searched in its parents.
            return e.igniteFlammables
                && e.GetComponent<BeamObject>() == null
                && e.GetComponent<StretchableLightning>() == null
                && e.GetComponent<SimpleSparkNode>() == null
                && e.GetComponentInParent<SpikeAttack>() == null;
        }

        static void Postfix(Explosion __instance)
        {
            if (!IsHeatSource(__instance)) return;
            IPhysicsCollider col = hitboxRef(__instance);
            // A missing or disabled hitbox adds no blast, so only ticks with an enabled hitbox
            // count.
            if (col == null || !col.enabled) return;
            FixTransform ft = __instance.GetComponent<FixTransform>();
            if (ft == null) return;

            // A circle hitbox gives its own radius; any other collider shape uses 2.
            Fix radius = col is DPhysicsCircle circle ? circle.radius : (Fix)2;
            Heat.AddBlast(ft.position, radius + FreezeTuning.ExplosionHeatMargin);
        }
    }

    // A meteor smash in its dash state is a heat point.
    [HarmonyPatch(typeof(MeteorSmash), "UpdateSim")]
    static class Patch_MeteorSmash_Heat
    {
        /// <summary>
        /// The private state enum is read through reflection; when the field is absent dashState is
        /// -1 and the postfix returns at once.
        /// </summary>
        static readonly System.Reflection.FieldInfo stateField = AccessTools.Field(typeof(MeteorSmash), "state");
        static readonly int dashState = stateField != null
            ? (int)System.Enum.Parse(stateField.FieldType, "Dash")
            : -1;

        static void Postfix(MeteorSmash __instance)
        {
            // Convert.ToInt32 turns the boxed enum into its numeric value for comparison with
            // dashState.
            if (stateField == null || System.Convert.ToInt32(stateField.GetValue(__instance)) != dashState) return;
            FixTransform ft = __instance.GetComponent<FixTransform>();
            if (ft != null) Heat.AddPoint(ft.position, FreezeTuning.MeteorHeatRadius * ft.Scale, FreezeTuning.MeteorHeatPower);
        }
    }
}
