/*
 * Launches grounded players off an ice stand. Bounce sweeps a circle around the stand on the
 * Player layer and keeps each unfrozen player whose PlayerPhysics is grounded on that exact stand.
 * Launch then sets the player's own velocity along the stand's normal, ungrounds them, spawns ice
 * effects at the feet, plays a sound and tells the stand owner's freeze entry to play its bounce
 * visual. The hit buffer and the layer mask are static and shared by every call.
 */
using BoplFixedMath;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos;

/// <summary>
/// A standing spot on an ice block: a grounded player attached to it is
/// launched away along its normal.
/// </summary>
internal static class IceTrampoline
{
    /// <summary>
    /// Shared hit buffer. It is passed to CircleCastAll by ref, so the cast may hand back a
    /// different array; the loop reads found, not buffer.
    /// </summary>
    private static readonly PhysicsParent[] buffer = new PhysicsParent[16];
    /// <summary>
    /// -1 means not looked up yet; the mask is filled on the first Bounce.
    /// </summary>
    private static int playerMask = -1;

    public static void Bounce(StickyRoundedRectangle stand)
    {
        if (stand == null || stand.IsDestroyed || stand.rr == null || !stand.rr.initHasBeenCalled) return;
        if (playerMask == -1) playerMask = LayerMask.GetMask("Player");

        Vec2 ext = stand.rr.CalcExtents();
        // The radius covers the stand's larger half-extent, its corner radius and 1.5 units of
        // slack; for example, extents 2 by 1 with radius 0.5 give 2 + 0.5 + 1.5 = 4.
        Fix reach = Fix.Max(ext.x, ext.y) + stand.rr.radius + (Fix)1.5;
        PhysicsParent[] found = buffer;
        int hits = DetPhysics.Get().CircleCastAll(stand.rr.position, reach, playerMask, ref found);
        for (int i = 0; i < hits; i++)
        {
            FixTransform ft = found[i].fixTrans;
            if (ft == null || ft.IsDestroyed || FreezeManager.IsFrozen(ft.gameObject)) continue;
            var pp = ft.GetComponent<PlayerPhysics>();
            var pb = ft.GetComponent<PlayerBody>();
            // Players standing on some other ground inside the circle are skipped, so only riders
            // of this stand are launched.
            if (pp == null || pb == null || !pp.IsGrounded() || pp.getAttachedGround() != stand) continue;

            Launch(pp, pb, stand);
        }
    }

    private static void Launch(PlayerPhysics physics, PlayerBody body, StickyRoundedRectangle stand)
    {
        Vec2 normal = Vec2.NormalizedSafe(stand.currentNormal(body));
        body.selfImposedVelocity = normal * FreezeTuning.TrampolineSpeed;
        // External velocity is zeroed so that earlier pushes do not add to the launch speed.
        body.externalVelocity = Vec2.zero;
        physics.UnGround(true, false);

        var sr = stand.GetComponent<SpriteRenderer>();
        int layer = sr != null ? sr.sortingLayerID : 0;
        // Effects draw 3 orders above the stand sprite, or at order 100 on the default layer when
        // the stand has no SpriteRenderer.
        int order = sr != null ? sr.sortingOrder + 3 : 100;
        // Contact point at the player's feet: the body position moved back against the normal by
        // the physics radius.
        Vector3 at = (Vector2)(body.position - normal * physics.radius);
        IceVisuals.RingPulse(at, 0.8f, 3.5f, layer, order);
        IceVisuals.IceDust(at, new Vector2(1.2f, 0.4f), 8, layer, order);
        for (int k = 0; k < 3; k++)
            IceVisuals.Twinkle(at + (Vector3)VisualRandom.InsideUnitCircle() * 0.8f, 0.5f, layer, order + 1);

        Sfx.Play("meteor_jump", "rockBounce");
        GameObject owner = IceStands.OwnerOf(stand);
        if (owner != null) FreezeManager.FindEntryFor(owner)?.BounceVisual();
    }
}
