// Stand-in for Bopl Battle's Assembly-CSharp: deterministic physics (bodies, overlaps, casts, beams). Not the game's code.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public partial struct PhysicsBody
{
    public Vec2 position, velocity, force;
    public Fix rotation, angularVelocity, inverseMass, inverseMomentOfInertia, gravityScale, airDrag, rotationalDrag;
    public CompositeBody compositeParent;
}

/// <summary>Stand-in: several boxes moved as one body.</summary>
public class CompositeBody : MonoBehaviour
{
    public PhysicsBody combinedBody;
    public List<int> boxIds = new List<int>();
    public bool IsDestroyed => this == null;
}

public partial struct PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
    public MonoBehaviour monobehaviourCollider;
}

public partial struct CollisionManifold { public Vec2 contactPoint, normal; public Fix penetration; }

public partial struct CollisionInformation
{
    public IShape collider;
    public Vec2 colliderImpactVelocity, contactPoint, normal;
    public int layer;
    public Fix penetration;
    public PhysicsParent colliderPP, pp;
}

public partial struct RaycastInformation
{
    public PhysicsParent pp;
    public int layer;
    public Vec2 nearPos, farPos;
    public Fix nearDist, farDist;
    public static RaycastInformation Empty() => default;
    public static implicit operator bool(RaycastInformation r) => r.pp.fixTrans != null;
}

public partial interface IShape { int Layer(); Shape shape { get; } }

public partial interface IPhysicsCollider : IShape
{
    bool IsDestroyed { get; }
    bool initHasBeenCalled { get; }
    bool enabled { get; set; }
    Vec2 position { get; set; }
    Vec2 velocity { get; set; }
    Fix angularVelocity { get; set; }
    Fix inverseMass { get; set; }
    Fix Scale { get; set; }
    bool IsComposite();
    PhysicsParent GetPhysicsParent();
    PhysicsBody GetBody();
}

/// <summary>An oriented box, given by half-axes (right, up) scaled by the extents.</summary>
public struct Box
{
    public Vec2 center, right, up, inverseExtents;
    public int layer;
}

/// <summary>One list of registered bodies (circles, boxes or rounded rects).</summary>
public class PhysicsBodyList
{
    public PhysicsBody[] physicsBodies = new PhysicsBody[16];
    internal DPhysicsCollider[] colliders = new DPhysicsCollider[16];
    internal int count;
    readonly Dictionary<int, int> index = new Dictionary<int, int>();

    public int ColliderIndex(int instanceId) => index[instanceId];
    public bool ContainsParent(int instanceId) => index.TryGetValue(instanceId, out int i) && colliders[i] != null;

    internal int Add(DPhysicsCollider c, PhysicsBody body)
    {
        if (count == physicsBodies.Length)
        {
            System.Array.Resize(ref physicsBodies, count * 2);
            System.Array.Resize(ref colliders, count * 2);
        }
        physicsBodies[count] = body;
        colliders[count] = c;
        index[c.Id] = count;
        return count++;
    }

    internal void Remove(DPhysicsCollider c)
    {
        for (int i = 0; i < count; i++)
            if ((object)colliders[i] == c) { RemoveAt(i); return; }
    }

    void RemoveAt(int i)
    {
        var gone = colliders[i];
        count--;
        physicsBodies[i] = physicsBodies[count];
        colliders[i] = colliders[count];
        colliders[count] = null;
        index.Clear();
        for (int k = 0; k < count; k++) index[colliders[k].Id] = k;
        if ((object)gone != null) gone.initHasBeenCalledField = false;
    }

    internal void Purge()
    {
        for (int i = count - 1; i >= 0; i--) if (colliders[i] == null) RemoveAt(i);
    }
}

public partial class DetPhysics
{
    static DetPhysics instance;
    public static DetPhysics Get() => instance ?? (instance = new DetPhysics());

    /// <summary>Stand-in: gravity applied (times gravityScale) to every body with mass.</summary>
    public static Vec2 gravity = new Vec2(Fix.Zero, (Fix)(-20));

    public PhysicsBodyList circles = new PhysicsBodyList(), boxes = new PhysicsBodyList(), roundedRects = new PhysicsBodyList();
    List<CollisionInformation> ToMakeCallBacks = new List<CollisionInformation>();

    internal PhysicsBodyList ListOf(Shape s) => s == Shape.Circle ? circles : s == Shape.Box ? boxes : roundedRects;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Simulate(Fix deltaTime)
    {
        circles.Purge(); boxes.Purge(); roundedRects.Purge();
        var all = new List<(PhysicsBodyList list, int i)>();
        foreach (var list in new[] { circles, boxes, roundedRects })
            for (int i = 0; i < list.count; i++)
            {
                if (!list.colliders[i].Live) continue;
                Integrate(ref list.physicsBodies[i], list.colliders[i], deltaTime);
                all.Add((list, i));
            }

        for (int a = 0; a < all.Count; a++)
            for (int b = a + 1; b < all.Count; b++)
            {
                var ca = all[a].list.colliders[all[a].i];
                var cb = all[b].list.colliders[all[b].i];
                if (ca.gameObject == cb.gameObject) continue;
                if (!Overlap(ca.Geo, cb.Geo, out var manifold)) continue;
                PrepareCollisionCallBacks(manifold, ca, cb, ca.GetPhysicsParent(), cb.GetPhysicsParent(),
                    all[a].list.physicsBodies[all[a].i].velocity, all[b].list.physicsBodies[all[b].i].velocity);
            }

        var calls = new List<CollisionInformation>(ToMakeCallBacks);
        ToMakeCallBacks.Clear();
        foreach (var info in calls) Deliver(info);

        UpdateBeams();
    }

    static void Integrate(ref PhysicsBody b, DPhysicsCollider c, Fix dt)
    {
        if (b.compositeParent is null && b.inverseMass != Fix.Zero)
            b.velocity = b.velocity + (b.force * b.inverseMass + gravity * b.gravityScale) * dt;
        b.velocity = b.velocity * Fix.Max(Fix.Zero, Fix.One - b.airDrag * dt);
        b.angularVelocity = b.angularVelocity * Fix.Max(Fix.Zero, Fix.One - b.rotationalDrag * dt);
        b.force = Vec2.zero;
        var ft = c.FixTrans;
        ft.position = ft.position + b.velocity * dt;
        ft.rotation = ft.rotation + b.angularVelocity * dt;
        b.position = c.position;
        b.rotation = ft.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PrepareCollisionCallBacks(CollisionManifold manifold, IShape shapeA, IShape shapeB, PhysicsParent p1, PhysicsParent p2, Vec2 velA, Vec2 velB)
    {
        ToMakeCallBacks.Add(new CollisionInformation { collider = shapeB, colliderImpactVelocity = velB, contactPoint = manifold.contactPoint,
            layer = shapeB.Layer(), normal = manifold.normal, penetration = manifold.penetration, colliderPP = p2, pp = p1 });
        ToMakeCallBacks.Add(new CollisionInformation { collider = shapeA, colliderImpactVelocity = velA, contactPoint = manifold.contactPoint,
            layer = shapeA.Layer(), normal = -manifold.normal, penetration = manifold.penetration, colliderPP = p1, pp = p2 });
    }

    static readonly Dictionary<System.Type, MethodInfo> onCollide = new Dictionary<System.Type, MethodInfo>();

    /// <summary>Hands a collision to every component of the receiver that has OnCollide(CollisionInformation).</summary>
    static void Deliver(CollisionInformation info)
    {
        if (info.pp.fixTrans == null) return;
        foreach (var comp in info.pp.fixTrans.gameObject.GetComponents<MonoBehaviour>())
        {
            if (comp == null) continue;
            var t = comp.GetType();
            if (!onCollide.TryGetValue(t, out var m))
                onCollide[t] = m = t.GetMethod("OnCollide", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(CollisionInformation) }, null);
            m?.Invoke(comp, new object[] { info });
        }
    }

    // --- queries ---

    IEnumerable<DPhysicsCollider> Live(PhysicsBodyList list)
    {
        for (int i = 0; i < list.count; i++) if (list.colliders[i].Live) yield return list.colliders[i];
    }

    IEnumerable<DPhysicsCollider> AllLive(LayerMask mask)
    {
        foreach (var list in new[] { circles, boxes, roundedRects })
            foreach (var c in Live(list))
                if ((mask.value & (1 << c.gameObject.layer)) != 0) yield return c;
    }

    static RaycastInformation Hit(DPhysicsCollider c, Vec2 origin, Vec2 dir, Fix near, Fix far) => new RaycastInformation
    {
        pp = c.GetPhysicsParent(), layer = c.gameObject.layer,
        nearDist = near, farDist = far, nearPos = origin + dir * near, farPos = origin + dir * far
    };

    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 direction, Fix maxDist, LayerMask layerMask)
    {
        var dir = Vec2.NormalizedSafe(direction);
        var best = RaycastInformation.Empty();
        foreach (var c in AllLive(layerMask))
        {
            var g = c.Geo;
            if (!g.Trace(origin, dir, maxDist, out Fix near)) continue;
            if (best && near >= best.nearDist) continue;
            Fix span = (Vec2.Magnitude(g.ext) + g.radius) * (Fix)2 + Fix.One;
            g.Trace(origin + dir * (near + span), -dir, span, out Fix back);
            best = Hit(c, origin, dir, near, near + span - back);
        }
        return best;
    }

    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 direction, Fix maxDist, LayerMask layerMask, Fix radius)
    {
        var side = Vec2.MulByI(Vec2.NormalizedSafe(direction)) * radius;
        var best = RaycastToClosest(origin, direction, maxDist, layerMask);
        foreach (var o in new[] { origin + side, origin - side })
        {
            var r = RaycastToClosest(o, direction, maxDist, layerMask);
            // A side ray that starts inside a shape (next to a surface the ray leaves) does not hit it.
            if (r && r.nearDist > Fix.Zero && (!best || r.nearDist < best.nearDist)) best = r;
        }
        return best;
    }

    /// <summary>The rounded rect (platform) that contains the point, if any.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastInformation PointCheckAllRoundedRects(Vec2 origin)
    {
        foreach (var c in Live(roundedRects))
            if (c.Geo.Distance(origin) <= Fix.Zero) return Hit(c, origin, Vec2.zero, Fix.Zero, Fix.Zero);
        return RaycastInformation.Empty();
    }

    public int CircleCastAll(Vec2 center, Fix radius, LayerMask layerMask, ref PhysicsParent[] results)
    {
        var circle = new Geo { center = center, axis = Vec2.right, radius = radius };
        return Collect(circle, layerMask, ref results);
    }

    public int CollideBox(Box box, ref PhysicsParent[] results, LayerMask layerMask)
    {
        var e = new Vec2(Vec2.Magnitude(box.right), Vec2.Magnitude(box.up));
        var g = new Geo { center = box.center, axis = Vec2.NormalizedSafe(box.right), ext = e };
        return Collect(g, layerMask, ref results);
    }

    int Collect(Geo g, LayerMask mask, ref PhysicsParent[] results)
    {
        int n = 0;
        foreach (var c in AllLive(mask))
        {
            if (!Overlap(g, c.Geo, out _)) continue;
            if (n == results.Length) System.Array.Resize(ref results, n * 2 + 1);
            results[n++] = c.GetPhysicsParent();
        }
        return n;
    }

    public void RemoveBoxFromComposite(int boxId, CompositeBody composite)
    {
        composite.boxIds.Remove(boxId);
        if (boxes.ContainsParent(boxId)) boxes.physicsBodies[boxes.ColliderIndex(boxId)].compositeParent = null;
    }

    internal static bool Overlap(Geo a, Geo b, out CollisionManifold m)
    {
        m = default;
        Fix best = Fix.MaxValue;
        bool flip = false;
        foreach (var (from, to, f) in new[] { (a, b, false), (b, a, true) })
            foreach (var p in to.Samples())
            {
                Fix d = from.Distance(p) - to.radius;
                if (d >= best) continue;
                best = d; flip = f;
                var n = from.Normal(p);
                m = new CollisionManifold { normal = f ? -n : n, penetration = -d, contactPoint = p - n * (d + to.radius) };
            }
        return best < Fix.Zero;
    }

    // --- beams ---

    public struct BeamColors { public Color orange, yellow; }

    public struct BeamBody
    {
        public int id, ownerId;
        public Vec2 position, direction;
        public Fix distance, scale;
        public BeamColors colors;
    }

    public BeamBody[] beamBodies = new BeamBody[64];
    public Fix beamWidth = (Fix)0.5, maxBeamDistance = (Fix)200;
    public LayerMask beamHitMask = -1;
    int beamsThisFrame, totalBeamsLastFrame;
    bool[] beamIsReflected = new bool[64];
    Fix[] beamReflectionDistance = new Fix[64];
    FixTransform[] beamRaycastHitRRs = new FixTransform[64];

    /// <summary>Stand-in: a beam puts its body here each tick (before Simulate); returns its index in beamBodies.</summary>
    public int AddBeam(BeamBody body)
    {
        if (beamsThisFrame >= beamBodies.Length / 2) return -1;
        beamBodies[beamsThisFrame] = body;
        return beamsThisFrame++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBeams()
    {
        int reflected = 0;
        for (int i = 0; i < beamsThisFrame; i++)
        {
            beamIsReflected[i] = false;
            beamReflectionDistance[i] = Fix.Zero;
            RaycastBeam(i);
            if (!beamIsReflected[i]) continue;
            ref var b = ref beamBodies[i];
            var dir = Vec2.NormalizedSafe(b.direction);
            var r = b;
            r.id = -b.id;
            b.distance = b.distance - beamReflectionDistance[i];
            r.position = b.position + dir * b.distance;
            r.distance = beamReflectionDistance[i];
            beamBodies[beamsThisFrame + reflected++] = r;
        }
        renderBeams(reflected);
        totalBeamsLastFrame = beamsThisFrame + reflected;
        beamsThisFrame = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaycastBeam(int ind)
    {
        ref var b = ref beamBodies[ind];
        var hit = RaycastToClosest(b.position, b.direction, maxBeamDistance, beamHitMask);
        b.distance = hit ? hit.nearDist : maxBeamDistance;
        beamRaycastHitRRs[ind] = hit ? hit.pp.fixTrans : null;
    }

    /// <summary>Draws the beams (the stand-in draws nothing).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void renderBeams(int reflectedBeamsThisFrame) { }

    internal void ResetLevel()
    {
        beamsThisFrame = totalBeamsLastFrame = 0;
        ToMakeCallBacks.Clear();
        circles.Purge(); boxes.Purge(); roundedRects.Purge();
    }
}

/// <summary>Stand-in geometry: an oriented box with rounded corners (a circle has zero extents).</summary>
internal struct Geo
{
    public Vec2 center, axis, ext;
    public Fix radius;

    Vec2 Local(Vec2 p) { var d = p - center; return new Vec2(Vec2.Dot(d, axis), Vec2.Dot(d, Vec2.MulByI(axis))); }
    Vec2 World(Vec2 v) => axis * v.x + Vec2.MulByI(axis) * v.y;

    public Fix Distance(Vec2 p)
    {
        var q = Local(p);
        Fix dx = Fix.Abs(q.x) - ext.x, dy = Fix.Abs(q.y) - ext.y;
        return Vec2.Magnitude(new Vec2(Fix.Max(dx, Fix.Zero), Fix.Max(dy, Fix.Zero))) + Fix.Min(Fix.Max(dx, dy), Fix.Zero) - radius;
    }

    /// <summary>Outward normal at the surface point nearest p.</summary>
    public Vec2 Normal(Vec2 p)
    {
        var q = Local(p);
        Fix dx = Fix.Abs(q.x) - ext.x, dy = Fix.Abs(q.y) - ext.y;
        Vec2 n = dx > Fix.Zero || dy > Fix.Zero
            ? new Vec2(Fix.Sign(q.x) * Fix.Max(dx, Fix.Zero), Fix.Sign(q.y) * Fix.Max(dy, Fix.Zero))
            : dx > dy ? new Vec2(Fix.Sign(q.x), Fix.Zero) : new Vec2(Fix.Zero, Fix.Sign(q.y));
        if (n == Vec2.zero) n = Vec2.up;
        return Vec2.NormalizedSafe(World(n));
    }

    public IEnumerable<Vec2> Samples()
    {
        yield return center;
        if (ext == Vec2.zero) yield break;
        var r = axis * ext.x;
        var u = Vec2.MulByI(axis) * ext.y;
        foreach (var p in new[] { r + u, r - u, -r + u, -r - u, r, -r, u, -u }) yield return center + p;
    }

    /// <summary>Sphere-traces a ray; a start inside counts as a hit at 0.</summary>
    public bool Trace(Vec2 origin, Vec2 dir, Fix maxDist, out Fix t)
    {
        t = Fix.Zero;
        Fix eps = (Fix)0.002;
        for (int i = 0; i < 200 && t <= maxDist; i++)
        {
            Fix d = Distance(origin + dir * t);
            if (d < eps) return true;
            t += Fix.Max(d, eps);
        }
        return false;
    }
}

/// <summary>Stand-in for the game's physics helpers the mod calls.</summary>
public static class PhysTools
{
    public static Vec2 NormalAtPoint(IPhysicsCollider collider, Vec2 point) =>
        collider is DPhysicsCollider c ? c.Geo.Normal(point) : Vec2.zero;

    /// <summary>Segment (p, dirP, lenP) against segment (q, dirQ, lenQ); result.x = distance along the first.</summary>
    public static bool LineToLineIntersection(Vec2 p, Vec2 dirP, Fix lenP, Vec2 q, Vec2 dirQ, Fix lenQ, ref Vec2 result)
    {
        Fix cross = dirP.x * dirQ.y - dirP.y * dirQ.x;
        if (cross == Fix.Zero) return false;
        var d = q - p;
        Fix t = (d.x * dirQ.y - d.y * dirQ.x) / cross, u = (d.x * dirP.y - d.y * dirP.x) / cross;
        if (t < Fix.Zero || t > lenP || u < Fix.Zero || u > lenQ) return false;
        result = new Vec2(t, u);
        return true;
    }
}

/// <summary>Stand-in for the game's level constants.</summary>
public static class Constants
{
    public static LevelType leveltype = LevelType.grass;
    public static bool isSpaceLevel => leveltype == LevelType.space;
    public static readonly Fix WATER_HEIGHT = (Fix)(-10);
    public const int ENVIRONMENTAL_PLAYER_ID = 255;
}

public static class SceneBounds
{
    public static Fix WaterHeight => Constants.WATER_HEIGHT;
}
