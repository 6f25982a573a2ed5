using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using MiraVia.Core;

namespace MiraVia.Abilities.FreezeRay.Combos;

// A beam that meets an iceberg reflects off it. The incoming cast is cut at the ice and
// marked as reflected; the reflected body that the game spawns afterwards gets the
// mirrored direction and the ice's boost written into it before it is drawn.
[HarmonyPatch]
internal static class BeamBounce
{
    private static readonly AccessTools.FieldRef<DetPhysics, bool[]> reflectedRef =
        AccessTools.FieldRefAccess<DetPhysics, bool[]>("beamIsReflected");
    private static readonly AccessTools.FieldRef<DetPhysics, Fix[]> reflectDistRef =
        AccessTools.FieldRefAccess<DetPhysics, Fix[]>("beamReflectionDistance");
    private static readonly AccessTools.FieldRef<DetPhysics, FixTransform[]> hitRef =
        AccessTools.FieldRefAccess<DetPhysics, FixTransform[]>("beamRaycastHitRRs");
    private static readonly AccessTools.FieldRef<DetPhysics, int> countRef =
        AccessTools.FieldRefAccess<DetPhysics, int>("beamsThisFrame");

    // Keyed by beam body id; the reflected body carries the negated id.
    private static readonly Dictionary<int, Bounce> byId = new Dictionary<int, Bounce>();

    private struct Bounce
    {
        public Vec2 Dir;
        public Fix Boost;
        public Vec2 Point;
        public Vec2 Normal;
        public FrozenEntry Entry;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(DetPhysics), "UpdateBeams")]
    private static void BeforeUpdate()
    {
        // Bounces are only valid for the frame they were cast in; clearing here keeps a stale
        // entry from steering a later reflected body.
        byId.Clear();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(DetPhysics), "RaycastBeam", new System.Type[] { typeof(int) })]
    private static void AfterRaycast(DetPhysics __instance, int ind)
    {
        var reflected = reflectedRef(__instance);
        if (reflected[ind]) return;   // spent on its way out

        ref var body = ref __instance.beamBodies[ind];
        Vec2 origin = body.position;
        Vec2 dir = Vec2.NormalizedSafe(body.direction);
        var length = body.distance;
        // A zero-length cast or a zero direction has nothing to reflect.
        if (length <= Fix.Zero || dir == Vec2.zero) return;

        var hits = hitRef(__instance);
        if (!RayBounce.FindIceAlong(origin, dir, length, hits[ind], out var ice)) return;

        var boost = RayBounce.Multiplier(ice.Layers);

        // Off the near face, far enough out that the outgoing cast doesn't read the
        // surface it left as a hit at 0.
        Vec2 bounceFrom = ice.Point + ice.Normal * RayBounce.StartOffset;
        // Mirror about the normal, r = d - 2(d·n)n. E.g. d = (0.6, -0.8) on n = (0, 1): the dot is
        // -0.8, so r = (0.6, 0.8).
        Vec2 bounceDir = Vec2.NormalizedSafe(dir - ice.Normal * ((Fix)2 * Vec2.Dot(dir, ice.Normal)));
        var range = __instance.maxBeamDistance;
        var after = __instance.RaycastToClosest(bounceFrom, bounceDir, range, __instance.beamHitMask);
        var far = after ? Fix.Min(after.nearDist, range) : range;

        // Outside space levels a downward leg stops at the water line.
        if (Constants.leveltype != LevelType.space && bounceDir.y < Fix.Zero)
        {
            // Distance along the leg until it reaches the water height: starting 5 above it with
            // dir.y = -0.5 gives 10. A negative result means the start is already below the water,
            // and it is ignored.
            var aboveWater = (bounceFrom.y - Constants.WATER_HEIGHT) / -bounceDir.y;
            if (aboveWater >= Fix.Zero && aboveWater < far) far = aboveWater;
        }

        reflected[ind] = true;
        reflectDistRef(__instance)[ind] = far;
        // RaycastBeam left the incoming cast's hit in this slot; replace it with the
        // outgoing cast's hit.
        hits[ind] = after ? after.pp.fixTrans : null;
        // The body now spans the incoming leg up to the ice plus the outgoing leg.
        body.distance = ice.Dist + far;
        byId[body.id] = new Bounce { Dir = bounceDir, Boost = boost, Point = ice.Point, Normal = ice.Normal, Entry = ice.Entry };
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(DetPhysics), "renderBeams")]
    private static void BeforeRender(DetPhysics __instance, int reflectedBeamsThisFrame)
    {
        if (byId.Count == 0) return;

        var all = __instance.beamBodies;
        var beamsThisFrame = countRef(__instance);
        // Reflected bodies sit right after this frame's regular beams; the bound is clamped to the
        // array length.
        int end = Mathf.Min(beamsThisFrame + reflectedBeamsThisFrame, all.Length);
        for (int i = beamsThisFrame; i < end; i++)
        {
            // Bodies with no bounce recorded under their negated id are left alone.
            if (!byId.TryGetValue(-all[i].id, out var bounce)) continue;
            all[i].direction = bounce.Dir;
            all[i].scale *= bounce.Boost;
            Contact(bounce);
        }
    }

    private static float lastFx;

    private static void Contact(Bounce bounce)
    {
        // A beam bounces every frame it stays on the ice, so the effect is throttled.
        if (Time.unscaledTime - lastFx < 0.12f) return;
        lastFx = Time.unscaledTime;
        var beamColor = new Color(1f, 0.55f, 0.2f);
        RayFx.OnBeamContact((Vector2)bounce.Point, (Vector2)bounce.Normal, (Vector2)bounce.Dir, beamColor, (float)bounce.Boost, bounce.Entry);
    }
}
