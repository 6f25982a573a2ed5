// Stand-in for Bopl Battle's Assembly-CSharp: the ray guns (grow/shrink, clone, blink) and ScaleChanger. Not the game's code.
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public partial interface IGun
{
    void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater);
}

public partial class ShootScaleChange : IGun
{
    public LayerMask collisionMask, collisionMaskNoWater;
    public ParticleSystem RaycastParticlePrefab, rayHitParticle;
    public GameObject WaterRing;
    private ParticleSystem rayParticle;
    public Fix maxDistance = (Fix)100L;
    // > 0 grows, < 0 shrinks (also the growth handed to a black hole).
    public Fix blackHoleGrowthInverse01 = Fix.One;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = RayGun.Cast(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask, Fix.Zero);
        spawnRayCastEffect(firepointFIX, directionFIX, hit ? hit.nearDist : maxDistance, hit, alreadyHitWater);
        hasFired = true;
        if (hit) ApplyScaleChange(hit, playerId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void spawnRayCastEffect(Vec2 start, Vec2 dir, Fix dist, bool didHit, bool reflected)
    {
        if (rayParticle != null) rayParticle.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyScaleChange(RaycastInformation hit, int playerId)
    {
        FixTransform target = hit.pp.fixTrans;
        if (target == null) return;
        BlackHole hole = target.GetComponent<BlackHole>();
        if (hole != null) { hole.Grow(blackHoleGrowthInverse01, Fix.Zero); return; }
        // Awake runs in AddComponent, before the settings below.
        ScaleChanger changer = new GameObject("ScaleChanger").AddComponent<ScaleChanger>();
        changer.isShrink = blackHoleGrowthInverse01 < Fix.Zero;
        changer.victim = target;
    }
}

public partial class ScaleChanger
{
    public Fix multiplier = (Fix)1.5, PlayerMultiplier = (Fix)1.25, smallNonPlayersMultiplier = (Fix)1.5;
    public bool isShrink;
    public FixTransform victim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (victim != null && !victim.IsDestroyed)
        {
            IPhysicsCollider col = victim.GetComponent<IPhysicsCollider>();
            if (col != null)
            {
                Fix m = victim.gameObject.layer == LayerMask.NameToLayer("Player") ? PlayerMultiplier
                      : col.Scale < Fix.One ? smallNonPlayersMultiplier : multiplier;
                col.Scale = isShrink ? col.Scale / m : col.Scale * m;
            }
        }
        Updater.DestroyFix(gameObject);
    }
}

public partial class ShootDuplicator : IGun
{
    public LayerMask collisionMask, collisionMaskNoWater;
    public ParticleSystem RaycastParticlePrefab;
    private ParticleSystem rayParticle;
    public Fix maxDistance = (Fix)100L, tripleRaycastRadius = (Fix)0.3;
    public Boulder boulderPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = RayGun.Cast(firepointFIX, directionFIX, maxDistance, alreadyHitWater ? collisionMaskNoWater : collisionMask, tripleRaycastRadius, alreadyHitWater ? null : gameObject);
        spawnRayCastEffect(firepointFIX, directionFIX, hit ? hit.nearDist : maxDistance, hit, alreadyHitWater);
        hasFired = true;
        if (!hit || hit.pp.fixTrans == null) return;
        GameObject obj = hit.pp.fixTrans.gameObject;
        ApplyDuplicationEffect(hit, hit.pp.fixTrans.position, hit.nearPos, obj, directionFIX, firepointFIX, hit.layer, playerId, ref hasFired, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void spawnRayCastEffect(Vec2 start, Vec2 dir, Fix dist, bool didHit, bool reflected)
    {
        if (rayParticle != null) rayParticle.Play();
    }

    // Players get 4 copies, bodies 3, items their own count (1 each when forceSingleClone).
    // The mod's transpiler finds the two constants and the field load below: keep their shape.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDuplicationEffect(RaycastInformation hit, Vec2 objPos, Vec2 hitPos, GameObject obj, Vec2 dir,
        Vec2 firepointFIX, int layer, int playerId, ref bool hasFired, bool forceSingleClone)
    {
        if (obj == null) return;
        Item item = obj.GetComponent<Item>();
        int clones;
        if (layer == LayerMask.NameToLayer("Player"))
        {
            clones = 4;
            if (forceSingleClone) clones = 1;
        }
        else if (item != null)
        {
            clones = item.nrOfClonesWhenDuplicated;
            if (forceSingleClone) clones = 1;
        }
        else if (layer == LayerMask.NameToLayer("RigidBodyAffector"))
        {
            clones = 3;
            if (forceSingleClone) clones = 1;
        }
        else
        {
            if (boulderPrefab != null) Object.Instantiate(boulderPrefab.gameObject).GetComponent<FixTransform>().position = hitPos;
            hasFired = true;
            return;
        }
        for (int i = 0; i < clones; i++)
        {
            GameObject copy = Object.Instantiate(obj);
            FixTransform ft = copy.GetComponent<FixTransform>();
            if (ft != null) ft.position = objPos + dir * (Fix)(long)(i + 1);
        }
        hasFired = true;
    }
}

public partial class ShootQuantum : IGun
{
    public LayerMask collisionMask;
    public ParticleSystem RaycastParticlePrefab;
    public Fix maxDistance = (Fix)100L, WallDuration = (Fix)3L, minPlayerDuration = (Fix)1L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Vec2 firepointFIX, Vec2 directionFIX, ref bool hasFired, int playerId, bool alreadyHitWater)
    {
        RaycastInformation hit = RayGun.Cast(firepointFIX, directionFIX, maxDistance, collisionMask, Fix.Zero, alreadyHitWater ? null : gameObject);
        spawnRayCastEffect(firepointFIX, directionFIX, hit ? hit.nearDist : maxDistance, hit, -directionFIX, alreadyHitWater);
        hasFired = true;
        if (hit) BlinkObject(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void spawnRayCastEffect(Vec2 start, Vec2 dir, Fix dist, bool didHit, Vec2 normal, bool reflected) { }

    // The hit object leaves the world for a while (players minPlayerDuration, the rest WallDuration).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BlinkObject(RaycastInformation hit)
    {
        FixTransform target = hit.pp.fixTrans;
        if (target == null) return;
        var blink = new GameObject("Blink").AddComponent<Blink>();
        blink.target = target.gameObject;
        blink.remaining = target.gameObject.layer == LayerMask.NameToLayer("Player") ? minPlayerDuration : WallDuration;
        target.gameObject.SetActive(false);
    }

    public class Blink : MonoUpdatable
    {
        public GameObject target;
        public Fix remaining;

        public override void UpdateSim(Fix simDeltaTime)
        {
            remaining -= simDeltaTime;
            if (remaining > Fix.Zero) return;
            if (target != null) target.SetActive(true);
            Updater.DestroyFix(gameObject);
        }
    }
}

static class RayGun
{
    // A barrel inside a platform hits that platform; else the closest hit along the ray.
    // The shooter (when given) is hidden during the cast so the ray leaves it.
    public static RaycastInformation Cast(Vec2 origin, Vec2 dir, Fix dist, LayerMask mask, Fix tripleRadius, GameObject shooter = null)
    {
        DetPhysics det = DetPhysics.Get();
        RaycastInformation hit = det.PointCheckAllRoundedRects(origin);
        if (hit) return hit;
        bool hide = shooter != null && shooter.activeSelf;
        if (hide) shooter.SetActive(false);
        try
        {
            return tripleRadius > Fix.Zero ? det.RaycastToClosestTriple(origin, dir, dist, mask, tripleRadius)
                                           : det.RaycastToClosest(origin, dir, dist, mask);
        }
        finally { if (hide) shooter.SetActive(true); }
    }
}
