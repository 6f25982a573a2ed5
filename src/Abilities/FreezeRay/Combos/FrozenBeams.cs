/*
 * Turns live beam segments into frozen ice bridges and tracks them until they thaw. A Harmony
 * postfix on renderBeams copies each frame's beam segments into lastSegments. FindBeamAlong and
 * Freeze both work only from that copy, so they see the segments of the last rendered frame.
 * Freeze builds one pinned ghost ice platform and one visual piece per matching segment. Tick,
 * called externally, removes an entry once its FrozenEntry ends or its beam is destroyed. While
 * any beam is frozen, a prefix skips Beam.Update for it.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// Donmuş ışınları takip eder; ışının her parçasının üstüne tek parça bir iskele kurar.
    /// Işın yok olduğunda ya da donma bittiğinde bütün iskeleler bir kerede kaldırılır.
    /// </summary>
    internal static class FrozenBeams
    {
        /// <summary>
        /// Reads the beam's private state field so firing can be checked without changing the Beam
        /// class.
        /// </summary>
        private static readonly AccessTools.FieldRef<Beam, BeamState> stateRef =
            AccessTools.FieldRefAccess<Beam, BeamState>("state");

        private static readonly List<Segment> lastSegments = new List<Segment>();
        private static readonly List<Frozen> frozen = new List<Frozen>();

        public static int Count => frozen.Count;

        public static bool IsFiring(Beam beam)
        {
            // A beam counts as firing only while alive and in the continuous-beam state.
            return beam != null && !beam.IsDestroyed && stateRef(beam) == BeamState.ContinuousBeam;
        }

        public static bool IsFrozen(Beam beam)
        {
            foreach (Frozen f in frozen)
            {
                if (f.Beam == beam) return true;
            }
            return false;
        }

        /// <summary>Test için: donmuş ışının ilk iskelesi.</summary>
        internal static StickyRoundedRectangle DebugBridge(Beam beam)
        {
            foreach (Frozen f in frozen)
            {
                if (f.Beam == beam && f.Bridges.Count > 0) return f.Bridges[0];
            }
            return null;
        }

        /// <summary>
        /// Rebuilds lastSegments from the first count physics beam bodies. The count is clamped to
        /// the array length, and zero-length bodies are dropped.
        /// </summary>
        internal static void Snapshot(DetPhysics det, int count)
        {
            lastSegments.Clear();
            DetPhysics.BeamBody[] bodies = det.beamBodies;
            if (count > bodies.Length) count = bodies.Length;

            for (int i = 0; i < count; i++)
            {
                DetPhysics.BeamBody b = bodies[i];
                if (b.distance <= Fix.Zero) continue;

                lastSegments.Add(new Segment
                {
                    Id = b.id,
                    Owner = b.ownerId,
                    Position = b.position,
                    Direction = Vec2.NormalizedSafe(b.direction),
                    Distance = b.distance,
                    Scale = b.scale,
                    Color = b.colors.orange
                });
            }
        }

        /// <summary>Nişan yönündeki, atıcıya ait olmayan en yakın ışın.</summary>
        public static bool FindBeamAlong(Vec2 origin, Vec2 dir, Fix reach, int shooterId,
            out Beam beam, out Fix dist)
        {
            // dist starts at reach, so only hits closer than reach, and then closer than the best
            // so far, are kept; id 0 stands for no hit.
            beam = null;
            dist = reach;
            int id = 0;

            foreach (Segment s in lastSegments)
            {
                if (s.Owner == shooterId) continue;

                Vec2 intersection = new Vec2();
                bool hit = PhysTools.LineToLineIntersection(
                    origin, dir, reach,
                    s.Position, s.Direction, s.Distance, ref intersection);

                // The code treats intersection.x as the hit distance along the aim ray and
                // compares it with the nearest found so far.
                if (!hit || intersection.x >= dist) continue;

                dist = intersection.x;
                // Segment ids can be negative; their absolute value is matched against
                // Beam.HierarchyNumber.
                id = s.Id < 0 ? -s.Id : s.Id;
            }

            if (id == 0) return false;
            beam = FindBeam(id);
            return beam != null;
        }

        private static Beam FindBeam(int hierarchyNumber)
        {
            // Scans every Beam in the scene on each call and returns the first live, active one
            // with that hierarchy number.
            foreach (Beam b in Object.FindObjectsOfType<Beam>())
            {
                if (b != null && !b.IsDestroyed && b.gameObject.activeInHierarchy &&
                    b.HierarchyNumber == hierarchyNumber)
                {
                    return b;
                }
            }
            return null;
        }

        public static void Freeze(Beam beam, FrozenEntry entry)
        {
            // A beam is frozen at most once, and both it and its entry are required.
            if (beam == null || entry == null || IsFrozen(beam)) return;

            var f = new Frozen { Beam = beam, Entry = entry };

            int hn = beam.HierarchyNumber;
            DetPhysics det = DetPhysics.Get();
            // Falls back to a width of one when no physics instance is available.
            Fix beamWidth = det != null ? det.beamWidth : Fix.One;
            var pieces = new List<FrozenBeamVisual.Piece>();

            foreach (Segment s in lastSegments)
            {
                int id = s.Id < 0 ? -s.Id : s.Id;
                if (id != hn) continue;

                // The half thickness is the beam width × scale × the tuning factor, clamped
                // between the min and max tuning values.
                Fix halfBeam = Fix.Max(FreezeTuning.FrozenBeamMinHalf,
                    Fix.Min(FreezeTuning.FrozenBeamMaxHalf,
                        beamWidth * s.Scale * FreezeTuning.FrozenBeamThickness));

                Fix half = s.Distance * (Fix)0.5;
                Vec2 c = s.Position + s.Direction * half;

                // The bridge is centred on the segment and reaches halfBeam/2 past each end. For
                // example Distance 4 and halfBeam 0.4 give half-extents 2.2 × 0.4, with the corner
                // asked at 0.32.
                Boulder bridge = IceBoulders.Create(c,
                    half + halfBeam * (Fix)0.5, halfBeam, halfBeam * (Fix)0.8,
                    pinned: true, type: PlatformType.ice, ghost: true);
                if (bridge == null) continue;

                // The bridge is rotated to the segment angle after creation, since Create builds
                // it axis-aligned.
                bridge.hitbox.rotation = Vec2.NormalizedVectorAngle(s.Direction);
                f.Bridges.Add(bridge.GetComponent<StickyRoundedRectangle>());

                pieces.Add(new FrozenBeamVisual.Piece
                {
                    Start = (Vector2)s.Position, Dir = (Vector2)s.Direction,
                    Length = (float)s.Distance, Thick = (float)halfBeam * 2f,
                    Color = s.Color
                });
            }

            // Visual stays null when no segment matched this beam; Tick's null-conditional call
            // handles that.
            if (pieces.Count > 0) f.Visual = FrozenBeamVisual.Create(pieces, entry);

            frozen.Add(f);
            IceSounds.Play(IceSounds.Kind.Freeze, 1.2f);
            IceSounds.Play(IceSounds.Kind.Crack, 0.8f);
        }

        /// <summary>Iskele donmuş bir ışına aitse donmayı yeniler.</summary>
        public static bool TryRefresh(StickyRoundedRectangle platform)
        {
            // A platform from any frozen beam returns true, even if its entry has ended; a layer
            // is only added while the entry is still running.
            foreach (Frozen f in frozen)
            {
                if (f.Bridges.Contains(platform))
                {
                    if (!f.Entry.Ended) f.Entry.AddLayer();
                    return true;
                }
            }
            return false;
        }

        public static void Tick()
        {
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = frozen.Count - 1; i >= 0; i--)
            {
                Frozen f = frozen[i];

                bool ended = f.Entry.Ended;
                bool gone = f.Beam == null || f.Beam.IsDestroyed;
                if (!ended && !gone) continue;

                frozen.RemoveAt(i);
                foreach (StickyRoundedRectangle br in f.Bridges)
                {
                    // Bridges were created pinned, so they are destroyed with pinned set to true,
                    // which also unregisters them from FreezeManager.
                    IceBoulders.Destroy(br, true);
                }
                f.Visual?.Shatter();
            }
        }

        public static void ResetAll()
        {
            // Visuals are destroyed outright, with no shatter burst or sound.
            foreach (Frozen f in frozen)
            {
                if (f.Visual != null) Object.Destroy(f.Visual.gameObject);
            }
            frozen.Clear();
            lastSegments.Clear();
        }

        private sealed class Frozen
        {
            public Beam Beam;
            public FrozenEntry Entry;
            public FrozenBeamVisual Visual;
            public readonly List<StickyRoundedRectangle> Bridges = new List<StickyRoundedRectangle>();
        }

        internal struct Segment
        {
            public int Id;
            public int Owner;
            public Vec2 Position;
            public Vec2 Direction;
            public Fix Distance;
            public Fix Scale;
            public Color Color;
        }
    }

    /// <summary>
    /// renderBeams sonrasında ışın parçalarının anlık görüntüsünü alır;
    /// donmuş ışınların Update'i atlanır.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_FrozenBeams
    {
        private static readonly AccessTools.FieldRef<DetPhysics, int> countRef =
            AccessTools.FieldRefAccess<DetPhysics, int>("beamsThisFrame");

        [HarmonyPatch(typeof(DetPhysics), "renderBeams")]
        [HarmonyPostfix]
        private static void AfterRender(DetPhysics __instance, int reflectedBeamsThisFrame)
        {
            // Snapshot covers both the direct beams and the reflected beams of this frame.
            FrozenBeams.Snapshot(__instance, countRef(__instance) + reflectedBeamsThisFrame);
        }

        [HarmonyPatch(typeof(Beam), "Update")]
        [HarmonyPrefix]
        private static bool BeforeUpdate(Beam __instance)
        {
            // Returning false skips Beam.Update, so a frozen beam stops updating. The Count check
            // avoids the list scan when nothing is frozen.
            return FrozenBeams.Count == 0 || !FrozenBeams.IsFrozen(__instance);
        }
    }
}
