using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// Ice rocks: a macho throw that starts on frozen ground makes a boulder of ice. The boulder becomes an ice platform,
/// gets the palette's ice rock sprite and carries an <see cref="IceRockVisual"/>.
/// </summary>
internal static class IceRocks
{
    /// <summary>
    /// Is this ground held by the player's ice? True for temporary platform ice, ice surfaces, iced slopes, icicle
    /// stands and ice rocks.
    /// </summary>
    public static bool IsFrozenGround(StickyRoundedRectangle? ground)
    {
        // The cheapest checks come first; null or destroyed ground is never frozen.
        if (ground == null || ground.IsDestroyed) return false;
        return IcePlatforms.IsTemporarilyIced(ground)
            || IceSurfaces.IsSurface(ground)                     // ice surfaces
            || IceStands.OwnerOf(ground) != null                 // icy slopes
            || Icicles.IsStand(ground)                           // icicle stands
            || ground.GetComponent<IceRockVisual>() != null;     // ice rocks
    }

    private static readonly AccessTools.FieldRef<MachoThrow2, PlayerPhysics> physicsRef =
        AccessTools.FieldRefAccess<MachoThrow2, PlayerPhysics>("physics");

    /// <summary>
    /// Macho users whose throw started on frozen ground.
    /// </summary>
    private static readonly HashSet<MachoThrow2> fromIce = new HashSet<MachoThrow2>(ReferenceComparer<MachoThrow2>.Instance);

    /// <summary>The macho throw begins: remember whether its user stands on frozen ground.</summary>
    public static void OnEnter(MachoThrow2 macho)
    {
        PlayerPhysics p = physicsRef(macho);
        // Removing the entry when the user is off ice keeps an earlier throw from ice from
        // carrying over to this one.
        if (IsFrozenGround(p != null ? p.getAttachedGround() : null)) fromIce.Add(macho);
        else fromIce.Remove(macho);
    }

    /// <summary>A fresh boulder was made: one thrown from ice becomes an ice rock.</summary>
    public static void OnBoulderMade(MachoThrow2 macho, StickyRoundedRectangle? boulder)
    {
        if (boulder == null || !fromIce.Contains(macho)) return;
        boulder.platformType = PlatformType.ice;
        var sr = boulder.GetComponent<SpriteRenderer>();
        var palette = macho.boulders != null ? macho.boulders.sprites : null;
        // The palette must have a third entry. Otherwise the boulder keeps its sprite but still
        // becomes ice.
        if (sr != null && palette != null && 2 < palette.Count)
            sr.sprite = palette[2].sprite;
        // The check keeps a second IceRockVisual from being added.
        if (boulder.GetComponent<IceRockVisual>() == null) boulder.gameObject.AddComponent<IceRockVisual>();
    }

    /// <summary>Level change: pending markers are gone with their users.</summary>
    public static void ResetAll() => fromIce.Clear();
}

/// <summary>
/// The macho throw begins: check the ground it starts on.
/// </summary>
[HarmonyPatch(typeof(MachoThrow2), "OnEnterAbility")]
internal static class Patch_MachoThrow2_OnEnterAbility
{
    private static void Postfix(MachoThrow2 __instance)
    {
        IceRocks.OnEnter(__instance);
    }
}

/// <summary>
/// A boulder is made: turn it into an ice rock when its throw started on ice.
/// </summary>
[HarmonyPatch(typeof(MachoThrow2), "attachPickupedAttachableToBoulder")]
internal static class Patch_MachoThrow2_NewBoulder
{
    /// <summary>
    /// As a prefix, this runs before the game attaches anything to the boulder.
    /// </summary>
    private static void Prefix(MachoThrow2 __instance, StickyRoundedRectangle boulderSrr)
    {
        IceRocks.OnBoulderMade(__instance, boulderSrr);
    }
}

/// <summary>
/// The look of an ice rock: a blue glaze, twinkles at random intervals, and a snowy trail while it moves fast.
/// </summary>
internal sealed class IceRockVisual : MonoBehaviour
{
    private SpriteRenderer? rock;
    private IceGlaze? glaze;
    private Vector3 lastPos;   // for the snowy trail
    private float twinkleTimer;

    private void Awake()
    {
        rock = GetComponent<SpriteRenderer>();
        if (rock == null) return;
        glaze = IceGlaze.Add(rock, 0.45f);
        glaze.Tint = new Color(0.62f, 0.88f, 1f, 1f);
        lastPos = transform.position;
    }

    private void LateUpdate()
    {
        if (rock == null) return;
        Vector3 pos = transform.position;
        // The radius is 40% of the sprite's larger side, or 0.6 when there is no sprite.
        float radius = rock.sprite != null ? Mathf.Max(rock.bounds.size.x, rock.bounds.size.y) * 0.4f : 0.6f;
        twinkleTimer -= Time.deltaTime;
        if (twinkleTimer <= 0f)
        {
            // Twinkles come at random intervals of 0.3 to 0.7 seconds.
            twinkleTimer = VisualRandom.Range(0.3f, 0.7f);
            IceVisuals.Twinkle(pos + (Vector3)(VisualRandom.InsideUnitCircle() * radius),
                VisualRandom.Range(0.3f, 0.5f), rock.sortingLayerID, rock.sortingOrder + 2);
        }

        // Snowy trail while the rock moves fast: sparse, so a fast throw doesn't flood the level.
        float speed = Time.deltaTime > 0f ? (pos - lastPos).magnitude / Time.deltaTime : 0f;
        // lastPos is updated even when the rock is slow, so speed always measures just the last
        // frame. A zero deltaTime gives speed 0 instead of a division by zero.
        lastPos = pos;
        if (speed < 6f) return;
        _trailTimer -= Time.deltaTime;
        if (_trailTimer > 0f) return;
        // At most one flake per 0.05 s, that is 20 a second.
        _trailTimer = 0.05f;
        IceVisuals.SnowFlake(pos + (Vector3)(VisualRandom.InsideUnitCircle() * radius),
            0.3f, rock.sortingLayerID, rock.sortingOrder + 1);
    }

    private float _trailTimer;
}
