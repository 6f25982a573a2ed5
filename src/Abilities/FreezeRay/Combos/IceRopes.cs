using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// A rope attached to a body pulls on it. While that body is frozen, the
    /// rope's anchor is treated as light: its air time is zeroed, its mass set
    /// to one and the frame's force emptied after each update. When the body
    /// thaws, the rope's vanilla mass and air time are put back.
    /// </summary>
    internal static class RopeAnchors
    {
        private static readonly AccessTools.FieldRef<RopeAttachment, FixTransform> parentRef =
            AccessTools.FieldRefAccess<RopeAttachment, FixTransform>("parentObject");

        private static readonly AccessTools.FieldRef<RopeAttachment, bool> isPlatformRef =
            AccessTools.FieldRefAccess<RopeAttachment, bool>("isPlatformAttachment");

        private static readonly List<RopeAttachment> attachments = new List<RopeAttachment>();

        /// <summary>
        /// Reference identity tracks which ropes were lightened, so the restore on thaw runs only
        /// for those and only once.
        /// </summary>
        private static readonly HashSet<RopeAttachment> heavy = new HashSet<RopeAttachment>(ReferenceComparer<RopeAttachment>.Instance);

        /// <summary>Cheap guard for the UpdateSim postfix: true once anything
        /// has attached, so rope-free scenes skip the work entirely.</summary>
        public static bool Any { get { return attachments.Count > 0; } }

        public static void OnAttached(RopeAttachment attachment)
        {
            // Guards against duplicates so a rope attached twice is not scanned twice.
            if (attachment != null && !attachments.Contains(attachment))
                attachments.Add(attachment);
        }

        /// <summary>Any live non-platform rope that has <c>ft</c> as its anchor.
        /// Derived from the rope rather than tracked separately, so ropes that
        /// are no longer live are dropped along the way.</summary>
        public static bool IsAnchored(FixTransform ft)
        {
            if (ft == null || attachments.Count == 0) return false;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = attachments.Count - 1; i >= 0; i--)
            {
                RopeAttachment att = attachments[i];
                if (!IsLive(att))
                {
                    attachments.RemoveAt(i);
                    // Also drops a dead rope from the lightened set so no stale entry is left
                    // behind.
                    heavy.Remove(att);
                    continue;
                }
                // Platform attachments never count as anchors.
                if (!isPlatformRef(att) && ReferenceEquals(parentRef(att), ft)) return true;
            }
            return false;
        }

        /// <summary>True when the body's transform is a live rope hook.</summary>
        public static bool IsHook(PhysicsParent pp)
        {
            FixTransform ft = pp.fixTrans;
            return ft != null && !ft.IsDestroyed && ft.GetComponent<RopeHook>() != null;
        }

        private static bool IsLive(RopeAttachment att)
        {
            if (att == null || att.IsDestroyed) return false;
            RopeBody body = att.GetInitializedRopeBody();
            return body != null && body.enabled && !body.hasBeenDettached;
        }

        /// <summary>Postfix on RopeAttachment.UpdateSim: runs after vanilla's
        /// own rope update for this attachment.</summary>
        public static void AfterUpdate(RopeAttachment att)
        {
            // Platform ropes are left to vanilla entirely.
            if (!IsLive(att) || isPlatformRef(att)) return;
            FixTransform ft = parentRef(att);
            if (ft == null || ft.IsDestroyed) return;

            RopeBody body = att.GetInitializedRopeBody();
            if (FreezeManager.IsFrozen(ft.gameObject))
            {
                // Set on every update while frozen, because this runs after vanilla's own rope
                // update for the frame.
                body.SetTimeInAir(Fix.Zero, att.topAttachment);
                body.SetMass01(Fix.One, att.topAttachment, Fix.One);
                // And the frame's accumulated force is emptied outright.
                body.SetForce(Vec2.zero, att.topAttachment);
                // Marks the rope so the next unfrozen update restores it.
                heavy.Add(att);
            }
            else if (heavy.Remove(att))
            {
                // Restores vanilla mass using the body's current scale, not the scale it had when
                // frozen.
                body.SetTimeInAir(Fix.One, att.topAttachment);
                body.SetMass01(att.nonPlatformMass, att.topAttachment, ft.Scale);
            }
        }

        public static void ResetAll()
        {
            attachments.Clear();
            heavy.Clear();
        }
    }

    [HarmonyPatch(typeof(RopeAttachment), "AttachToNonPlatform")]
    internal static class Patch_RopeAttachment_AttachToNonPlatform
    {
        private static void Postfix(RopeAttachment __instance)
        {
            RopeAnchors.OnAttached(__instance);
        }
    }

    [HarmonyPatch(typeof(RopeAttachment), "UpdateSim")]
    internal static class Patch_RopeAttachment_UpdateSim
    {
        private static void Postfix(RopeAttachment __instance)
        {
            // Skips the whole postfix until some rope has attached since the last reset.
            if (RopeAnchors.Any)
                RopeAnchors.AfterUpdate(__instance);
        }
    }
}
