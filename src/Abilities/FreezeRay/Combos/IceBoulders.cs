/*
 * Builds ice platforms by cloning the game's Boulder prefab, hiding its sprite, tagging it with
 * IceBoulderMark and reshaping its rounded-rect hitbox. Ghost blocks are recorded by the instance
 * id of their physics parent, so other code can recognise them through IsGhost without the
 * GameObject. Pinned blocks are fixed in place and registered with FreezeManager; Destroy reverses
 * both the ghost record and the pin registration. ResetAll only clears the ghost id set.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// Oyunun Boulder prefab'ından kendi buz bloklarımızı üretir.
    /// Hayalet bloklar fiziksel gövde kimlikleriyle takip edilir.
    /// </summary>
    internal static class IceBoulders
    {
        /// <summary>
        /// Holds physics parent instance ids of ghost blocks; Destroy and ResetAll remove them.
        /// </summary>
        private static readonly HashSet<int> ghostIds = new HashSet<int>();

        public static bool HasGhosts => ghostIds.Count > 0;

        /// <summary>Bu fiziksel gövde bizim hayalet bloklarımızdan biri mi?</summary>
        public static bool IsGhost(int instanceId)
        {
            return ghostIds.Contains(instanceId);
        }

        /// <param name="halfWidth">Yatay yarı uzunluk.</param>
        /// <param name="halfHeight">Dikey yarı yükseklik.</param>
        /// <param name="corner">Köşe yarıçapı.</param>
        public static Boulder Create(Vec2 center, Fix halfWidth, Fix halfHeight, Fix corner,
            bool pinned, PlatformType type, bool ghost = false)
        {
            Boulder prefab = GamePrefabs.Boulder;
            // Returns null when the prefab is unavailable; callers such as FrozenBeams.Freeze skip
            // that block.
            if (prefab == null) return null;

            Boulder boulder = FixTransform.InstantiateFixed(prefab, center);

            // Blok kendi sprite'ını göstermez.
            var renderer = boulder.GetComponent<SpriteRenderer>();
            if (renderer != null)
            {
                renderer.sprite = IceArt.IceCube;
                renderer.enabled = false;
            }

            var platform = boulder.GetComponent<StickyRoundedRectangle>();

            // Bloğu bizimki olarak işaretle.
            boulder.gameObject.AddComponent<IceBoulderMark>();

            platform.platformType = type;
            platform.pickupPlayerFrames = 0;
            boulder.GetComponent<BoplBody>().velocity = Vec2.zero;
            // The hitbox is initialised before SetShape and before the physics parent id is read
            // for ghosts.
            boulder.hitbox.ManualInit();

            SetShape(boulder.hitbox,
                halfWidth, halfHeight, corner);

            if (ghost) ghostIds.Add(boulder.hitbox.GetPhysicsParent().instanceId);

            if (pinned)
            {
                // A ghost gets the pinned inverse mass with its sign flipped, while a solid block
                // keeps it positive; both get the same pinned inverse moment of inertia.
                boulder.hitbox.inverseMass = ghost
                    ? -PhysicsUtil.PinnedInverseMass
                    : PhysicsUtil.PinnedInverseMass;
                boulder.hitbox.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;
                PhysicsUtil.Pin(boulder.hitbox);
                FreezeManager.RegisterPinned(boulder.hitbox);
            }

            return boulder;
        }

        public static bool IsOurs(StickyRoundedRectangle platform)
        {
            return platform != null &&
                   platform.GetComponent<IceBoulderMark>() != null;
        }

        // Köşe, yarı boyutların en küçüğünün %90'ı ile sınırlanır.
        public static void SetShape(DPhysicsRoundedRect rr,
            Fix halfWidth, Fix halfHeight, Fix corner)
        {
            // A rounded rect's half-size is its extent plus its radius, so the corner is capped
            // first and then subtracted. For example, half-sizes 2 × 0.5 with corner 0.8 give
            // radius 0.45 and extents (1.55, 0.05).
            corner = Fix.Min(corner, Fix.Min(halfWidth, halfHeight) * (Fix)0.9);
            rr.radius = corner;
            rr.SetExtents(new Vec2(halfWidth - corner, halfHeight - corner));
        }

        /// <summary>Buz bloğunu yok eder ve kayıtlarından siler.</summary>
        public static void Destroy(StickyRoundedRectangle platform, bool pinned)
        {
            // Already-destroyed or null platforms are ignored, so calling it twice is harmless.
            if (platform == null || platform.IsDestroyed) return;

            if (platform.rr != null)
                ghostIds.Remove(platform.rr.GetPhysicsParent().instanceId);
            // The pinned flag must match how the block was created for the FreezeManager
            // registration to be undone.
            if (pinned) FreezeManager.UnregisterPinned(platform.rr);
            Updater.DestroyFix(platform.gameObject);
        }

        public static void ResetAll()
        {
            ghostIds.Clear();
        }
    }

    /// <summary>Bizim buz bloklarımızı işaretler.</summary>
    internal sealed class IceBoulderMark : MonoBehaviour
    {
    }
}
