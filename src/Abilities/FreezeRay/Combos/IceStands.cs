/*
 * Keeps a list that pairs pinned, cube-shaped ice platforms with the GameObject that owns each
 * one. Spawn creates the platform through IceBoulders and records the pairing. OwnerOf and
 * PlatformOf look up either side of a pairing with a linear scan. Place moves and turns an
 * existing platform. Remove deletes the entry and destroys the platform, while ResetAll only
 * empties the list.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    internal static class IceStands
    {
        private static readonly List<IceStands.Stand> stands = new List<IceStands.Stand>();

        /// <summary>
        /// Depth of the cube as a fraction of its side, 18/98 (about 0.18). Center uses it to push
        /// the body back from its front face.
        /// </summary>
        private static readonly Fix CubeDepthRatio = (Fix)18L / (Fix)98L;

        public static int Count => stands.Count;

        public static StickyRoundedRectangle Spawn(GameObject owner, Vec2 frontCenter, Fix side)
        {
            // Both half-extents equal half the side, and the corner radius is 0.15 of that. For
            // example, a side of 2 gives half-extents of 1 and a radius of 0.15.
            Fix half = side * (Fix)0.5;
            Boulder boulder = IceBoulders.Create(Center(frontCenter, side), half, half,
                half * (Fix)0.15, pinned: true, PlatformType.DEFAULT);
            // Nothing is recorded when creation fails, so callers get null and the count is
            // unchanged.
            if (boulder == null) return null;
            StickyRoundedRectangle platform = boulder.GetComponent<StickyRoundedRectangle>();
            stands.Add(new Stand { Platform = platform, Owner = owner });
            return platform;
        }

        public static void Place(StickyRoundedRectangle platform, Vec2 center, Fix rotation)
        {
            // Skips platforms that are gone or have no rounded-rect body, so calling it with a
            // stale platform does nothing.
            if (platform == null || platform.IsDestroyed || platform.rr == null) return;
            platform.rr.position = center;
            platform.rr.rotation = rotation;
        }

        private static Vec2 Center(Vec2 frontCenter, Fix side)
        {
            // Example: a side of 4.9 gives a depth of 0.9, so the centre ends up (0.45, 0.45) away
            // from frontCenter.
            Fix depth = side * CubeDepthRatio;
            return frontCenter + new Vec2(depth, depth) * (Fix)0.5;
        }

        public static GameObject OwnerOf(StickyRoundedRectangle platform)
        {
            for (int i = 0; i < stands.Count; i++)
                if (stands[i].Platform == platform) return stands[i].Owner;
            return null;
        }

        internal static StickyRoundedRectangle PlatformOf(GameObject owner)
        {
            for (int i = 0; i < stands.Count; i++)
                if (stands[i].Owner == owner) return stands[i].Platform;
            return null;
        }

        public static void Remove(StickyRoundedRectangle platform)
        {
            // Scans backwards so that RemoveAt does not shift an unvisited entry into the current
            // index.
            for (int i = stands.Count - 1; i >= 0; i--)
            {
                if (stands[i].Platform != platform) continue;
                stands.RemoveAt(i);
                IceBoulders.Destroy(platform, pinned: true);
            }
        }

        /// <summary>
        /// Only forgets the pairings; the platforms themselves stay in the scene.
        /// </summary>
        public static void ResetAll() => stands.Clear();

        private sealed class Stand
        {
            public StickyRoundedRectangle Platform;
            public GameObject Owner;
        }
    }
}
