using System.Collections.Generic;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// Frozen revive flags keep their player frozen: when a frozen flag ends, its player (if it still has its second life)
/// is remembered and the flag's ice breaks; when that player respawns, it is frozen again through FreezeTarget.
/// </summary>
internal static class IceCoffin
{
    /// <summary>
    /// Ids of players waiting to respawn under ice, without duplicates.
    /// </summary>
    private static readonly List<int> pending = new();

    /// <summary>A revive flag finished its animation: if it is frozen, its player waits for the respawn.</summary>
    public static void OnFlagEnd(RevivePositionIndicator flag)
    {
        if (flag == null || flag.IsDestroyed) return;
        // Only frozen flags: an ordinary player's own revive must never be remembered.
        FrozenEntry? entry = FreezeManager.FindEntryFor(flag.gameObject);
        if (entry == null) return;
        int id = flag.GetPlayerId();
        Player? player = PlayerHandler.Get().GetPlayer(id);
        // Only a player that still has its second life will respawn, so only that player is
        // remembered.
        if (player != null && player.ExtraLife == ReviveStatus.HasSecondLife && !pending.Contains(id))
            pending.Add(id);
        // The ice breaks on every frozen flag, whether or not its player was remembered.
        entry.BreakIce();
    }

    /// <summary>A player respawns: if it is one the flag remembered, put it back under the ice.</summary>
    public static void OnRespawn(SlimeController slime)
    {
        // Remove both checks and consumes the id, so each remembered player is frozen again only
        // once.
        if (slime == null || !pending.Remove(slime.playerNumber)) return;
        FreezeManager.FreezeTarget(slime.gameObject, true);
    }

    /// <summary>Level change: pending revivals are gone.</summary>
    public static void ResetAll() => pending.Clear();
}

/// <summary>A revive flag ends: remember its player if the flag is frozen.</summary>
[HarmonyPatch(typeof(RevivePositionIndicator), "End")]
internal static class Patch_RevivePositionIndicator_End
{
    /// <summary>
    /// Runs before End, so the flag's frozen entry is looked up before End runs.
    /// </summary>
    private static void Prefix(RevivePositionIndicator __instance)
    {
        IceCoffin.OnFlagEnd(__instance);
    }
}

/// <summary>A remembered player respawns: it is frozen again.</summary>
[HarmonyPatch(typeof(SlimeController), "ReSpawn")]
internal static class Patch_SlimeController_ReSpawn
{
    private static void Postfix(SlimeController __instance)
    {
        IceCoffin.OnRespawn(__instance);
    }
}
