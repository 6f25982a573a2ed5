// Stand-in for Bopl Battle's Assembly-CSharp: spikes, tesla coils, smoke and ropes. Not the game's code.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

// A spike sticking out of a platform; its box hitbox is lethal.
public partial class SpikeAttack
{
    private StickyRoundedRectangle attachedGround;
    public Fix LocalPlatformPosition;
    public Fix lifetime = (Fix)10L;
    private Fix age;

    public DPhysicsBox GetHitbox() => GetComponent<DPhysicsBox>();

    public void AttachTo(StickyRoundedRectangle ground, Fix localPlatformPosition)
    {
        attachedGround = ground;
        LocalPlatformPosition = localPlatformPosition;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        age += simDeltaTime;
        if (age >= lifetime) Updater.DestroyFix(gameObject);
    }
}

// The spike ability: each cast replaces the spike it cast before.
public partial class Spike
{
    public SpikeAttack spikePrefab;
    private SpikeAttack currentSpike;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpike(StickyRoundedRectangle ground, Vec2 position, Fix localPlatformPosition)
    {
        if (currentSpike != null && !currentSpike.IsDestroyed) Updater.DestroyFix(currentSpike.gameObject);
        currentSpike = null;
        if (spikePrefab == null) return;
        currentSpike = FixTransform.InstantiateFixed(spikePrefab, position);
        currentSpike.AttachTo(ground, localPlatformPosition);
    }
}

// A tesla node; a parent node draws a lethal bolt (lightningLine) to its childNode.
public partial class SimpleSparkNode
{
    public SimpleSparkNode childNode;
    private SimpleSparkNode parentNode;
    private DPhysicsBox lightningLine;
    private DPhysicsCircle hitbox;
    public SpriteAnimator OrbAnimation;
    public SpriteRenderer[] LitOrbs = new SpriteRenderer[0];

    public void Connect(SimpleSparkNode child, DPhysicsBox line)
    {
        childNode = child;
        lightningLine = line;
        if (child != null) child.parentNode = this;
    }

    private void Awake() { hitbox = GetComponent<DPhysicsCircle>(); }

    // The bolt sits halfway between the two nodes.
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (childNode == null || childNode.IsDestroyed || lightningLine == null || lightningLine.IsDestroyed) return;
        FixTransform a = GetComponent<FixTransform>(), b = childNode.GetComponent<FixTransform>();
        FixTransform line = lightningLine.GetComponent<FixTransform>();
        if (a != null && b != null && line != null) line.position = (a.position + b.position) * (Fix)0.5;
    }
}

// The visible bolt of a tesla coil.
public partial class StretchableLightning
{
}

// A smoke cloud; fire turns it into a burning cloud.
public partial class FlammableSmoke
{
    public int playerOwnerId;
    public bool isIgnited;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Ignite() { isIgnited = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerOwnerId(int playerId) { playerOwnerId = playerId; }
}

// A smoke grenade: when its fuse ends it spawns clouds around it.
public partial class SmokeGrenadeExplode2
{
    public FlammableSmoke smokePrefab;
    public int cloudCount = 3;
    public Fix fuse = (Fix)2L;
    public int playerId;

    public override void UpdateSim(Fix simDeltaTime)
    {
        fuse -= simDeltaTime;
        if (fuse > Fix.Zero) return;
        SpawnCloud();
        Updater.DestroyFix(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCloud()
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (smokePrefab == null || ft == null) return;
        for (int i = 0; i < cloudCount; i++)
        {
            FlammableSmoke cloud = FixTransform.InstantiateFixed(smokePrefab, ft.position + new Vec2((Fix)(long)(i - cloudCount / 2), Fix.Zero));
            cloud.SetPlayerOwnerId(playerId);
        }
    }
}

// A rope's simulated body; each end (top or bottom) has its air time, mass and force.
public partial class RopeBody
{
    public bool hasBeenDettached;
    public Fix[] timeInAir = { Fix.One, Fix.One }, mass01 = { Fix.One, Fix.One };
    public Vec2[] force = new Vec2[2];

    static int End(bool top) => top ? 0 : 1;
    public void SetTimeInAir(Fix time, bool top) { timeInAir[End(top)] = time; }
    public void SetMass01(Fix mass, bool top, Fix scale) { mass01[End(top)] = mass * scale; }
    public void SetForce(Vec2 f, bool top) { force[End(top)] = f; }
    public Vec2 GetForce(bool top) => force[End(top)];

    // The rope pulls its ends towards each other, harder for light ends in the air.
    public override void UpdateSim(Fix simDeltaTime)
    {
        for (int i = 0; i < 2; i++) force[i] = new Vec2(Fix.Zero, -timeInAir[i] * mass01[i]);
    }
}

// One end of a rope, hooked to a platform or to a loose body (parentObject) that the rope pulls; hooking a body
// gives that end its air time and mass.
public partial class RopeAttachment
{
    public bool topAttachment;
    public Fix nonPlatformMass = (Fix)0.5;
    public RopeBody ropeBody;
    private FixTransform parentObject;
    private bool isPlatformAttachment;

    public RopeBody GetInitializedRopeBody() => ropeBody;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToNonPlatform(FixTransform parent)
    {
        parentObject = parent;
        isPlatformAttachment = false;
        if (ropeBody == null) return;
        ropeBody.hasBeenDettached = false;
        ropeBody.SetTimeInAir(Fix.One, topAttachment);
        ropeBody.SetMass01(nonPlatformMass, topAttachment, parent.Scale);
    }

    public void AttachToPlatform(FixTransform platform)
    {
        parentObject = platform;
        isPlatformAttachment = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (ropeBody == null || ropeBody.hasBeenDettached || parentObject == null || parentObject.IsDestroyed) return;
        if (isPlatformAttachment) return;
        IPhysicsCollider col = parentObject.GetComponent<IPhysicsCollider>();
        if (col != null) col.velocity = col.velocity + ropeBody.GetForce(topAttachment) * simDeltaTime;
    }
}

// The flying hook of a rope: it holds on to the first thing it touches.
public partial class RopeHook
{
    public RopeAttachment attachment;
    bool holding;

    public void OnCollide(CollisionInformation collision)
    {
        FixTransform other = collision.colliderPP.fixTrans;
        if (attachment == null || other == null || holding) return;
        holding = true;
        if (other.gameObject.layer == LayerMask.NameToLayer("wall")) attachment.AttachToPlatform(other);
        else attachment.AttachToNonPlatform(other);
    }
}
