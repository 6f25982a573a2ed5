using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// Portal freeze: when a frozen teleport indicator is about to teleport everyone around it, the things in its reach
/// are remembered and its own ice breaks. Whatever vanishes and then shows up again within a short wait is frozen
/// again on arrival.
/// </summary>
internal static class IcePortal
{
    private sealed class Traveler
    {
        public GameObject? Go;
        /// <summary>
        /// Arrival counts only after the object was seen inactive at least once; something that
        /// never vanishes is never frozen again.
        /// </summary>
        public bool SeenInactive;
        public Fix Wait;
    }

    private static readonly AccessTools.FieldRef<TeleportIndicator, bool> pendingRef =
        AccessTools.FieldRefAccess<TeleportIndicator, bool>("teleportEveryoneThisFrame");
    private static readonly AccessTools.FieldRef<TeleportIndicator, Vec2> playerPosRef =
        AccessTools.FieldRefAccess<TeleportIndicator, Vec2>("playerTeleportPosition");
    private static readonly AccessTools.FieldRef<TeleportIndicator, Fix> playerRadiusRef =
        AccessTools.FieldRefAccess<TeleportIndicator, Fix>("playerTeleportRadius");
    private static readonly AccessTools.FieldRef<TeleportIndicator, Fix> scaleRef =
        AccessTools.FieldRefAccess<TeleportIndicator, Fix>("scale");
    private static readonly AccessTools.FieldRef<TeleportIndicator, FixTransform> fixTransRef =
        AccessTools.FieldRefAccess<TeleportIndicator, FixTransform>("fixTrans");

    private static readonly List<Traveler> travelers = new();
    private static readonly PhysicsParent[] buffer = new PhysicsParent[100];

    /// <summary>Called from the portal patch right before the game's own teleport step.</summary>
    public static void BeforeTeleport(TeleportIndicator portal)
    {
        if (!pendingRef(portal)) return;                            // nothing teleports in this step

        FrozenEntry? entry = FreezeManager.FindEntryFor(portal.gameObject);
        if (entry == null) return;                                  // no ice on this indicator: leave it unchanged

        // Who gets captured: around the player's teleport position (scaled by the owner's size), and around the
        // portal itself (scaled by the portal).
        Player? player = PlayerHandler.Get().GetPlayer(portal.ownerId);
        // With no matching player the capture radius is used unscaled.
        Fix playerScale = player != null ? player.Scale : Fix.One;
        Collect(playerPosRef(portal), playerRadiusRef(portal) * playerScale, portal.teleportableThings);

        FixTransform fixTrans = fixTransRef(portal);
        if (fixTrans != null)
            Collect(fixTrans.position, portal.teleportRadius * scaleRef(portal), portal.teleportableThings);

        // Broken only after both reaches are recorded.
        entry.BreakIce();
    }

    private static void Collect(Vec2 position, Fix radius, LayerMask layers)
    {
        // Read through the local, since CircleCastAll takes the array by ref.
        PhysicsParent[] hits = buffer;
        int count = DetPhysics.Get().CircleCastAll(position, radius, layers, ref hits);
        for (int i = 0; i < count; i++)
        {
            FixTransform ft = hits[i].fixTrans;
            if (ft == null || ft.IsDestroyed) continue;

            GameObject go = ft.gameObject;
            // Both circles can overlap, and another portal may already hold it, so each object is
            // listed once.
            if (Find(go) != null) continue;                         // already on its way

            // The wait runs in the same units as the dt passed to Tick: with dt = 1/60 it lasts
            // 180 ticks.
            travelers.Add(new Traveler { Go = go, Wait = (Fix)3L });
        }
    }

    private static Traveler? Find(GameObject go)
    {
        foreach (Traveler t in travelers) if (t.Go == go) return t;
        return null;
    }

    public static void Tick(Fix dt)
    {
        // Walks backwards so RemoveAt inside the loop never skips the next traveler.
        for (int i = travelers.Count - 1; i >= 0; i--)
        {
            Traveler t = travelers[i];
            // A destroyed Unity object also compares equal to null here.
            if (t.Go == null) { travelers.RemoveAt(i); continue; }

            // Gone during the teleport, then back again: it has arrived and is frozen again.
            if (!t.Go.activeInHierarchy) t.SeenInactive = true;
            else if (t.SeenInactive)
            {
                travelers.RemoveAt(i);
                FreezeManager.FreezeTarget(t.Go, true);
                continue;
            }

            // The wait keeps counting while the object is inactive, so a slow return past the
            // limit is dropped.
            t.Wait -= dt;
            if (t.Wait <= Fix.Zero) travelers.RemoveAt(i);          // never arrived: forget it
        }
    }

    public static void ResetAll() => travelers.Clear();
}

/// <summary>Notes who a frozen portal is about to teleport, before the game's own step.</summary>
[HarmonyPatch(typeof(TeleportIndicator), "UpdateSim")]
internal static class Patch_TeleportIndicator_UpdateSim
{
    private static void Prefix(TeleportIndicator __instance)
    {
        IcePortal.BeforeTeleport(__instance);
    }
}
