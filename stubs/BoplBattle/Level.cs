// Stand-in for Bopl Battle's Assembly-CSharp: revive flags, teleport indicators, Macho throws, boulders and drills.
// Not the game's code; written from Freeze Ray Plus's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

// A dead player's revive flag: its animation (Update, frame time) runs, then End respawns the player there.
public partial class RevivePositionIndicator : IPlayerIdHolder
{
    public int playerId;
    public float animationTime = 1f;
    bool ended;

    public int GetPlayerId() => playerId;

    // Stand-in: the flag the kill path puts down (FixTransform, DPhysicsCircle, BoplBody, this).
    public static RevivePositionIndicator Spawn(int playerId, Vec2 position)
    {
        var go = new GameObject("RevivePositionIndicator") { layer = LayerMask.NameToLayer("Projectile") };
        go.AddComponent<FixTransform>().position = position;
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.5;
        go.AddComponent<BoplBody>();
        var flag = go.AddComponent<RevivePositionIndicator>();
        flag.playerId = playerId;
        return flag;
    }

    void Update()
    {
        if (ended) return;
        animationTime -= Time.deltaTime;
        if (animationTime <= 0f) End();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        if (ended) return;
        ended = true;
        var player = PlayerHandler.Get().GetPlayer(playerId);
        var slime = player != null ? player.Slime : null;
        var ft = GetComponent<FixTransform>();
        if (slime != null)
        {
            var body = slime.GetComponent<PlayerBody>();
            if (body != null && ft != null) body.position = body.prevPosition = ft.position;
            slime.ReSpawn();
        }
        Destroy(gameObject);
    }
}

// Teleports what is near it and what is near its owner: both vanish for arrivalDelay, then appear swapped.
public partial class TeleportIndicator
{
    public int ownerId;
    public Fix teleportRadius = (Fix)2, timeUntilTeleport = (Fix)1, arrivalDelay = (Fix)0.5;
    public LayerMask teleportableThings = LayerMask.GetMask("Player", "Projectile", "Default");
    private bool teleportEveryoneThisFrame;
    private Vec2 playerTeleportPosition;
    private Fix playerTeleportRadius = (Fix)1;
    private Fix scale = Fix.One;
    private FixTransform fixTrans;
    readonly List<GameObject> travellers = new List<GameObject>();
    readonly List<Vec2> destinations = new List<Vec2>();
    Fix arriving = -Fix.One;
    static readonly PhysicsParent[] buf = new PhysicsParent[64];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (fixTrans == null) fixTrans = GetComponent<FixTransform>();
        if (fixTrans == null) return;
        if (teleportEveryoneThisFrame)
        {
            teleportEveryoneThisFrame = false;
            var owner = PlayerHandler.Get().GetPlayer(ownerId);
            Fix ps = owner != null ? owner.Scale : Fix.One;
            Collect(playerTeleportPosition, playerTeleportRadius * ps, fixTrans.position);
            Collect(fixTrans.position, teleportRadius * scale, playerTeleportPosition);
            foreach (var go in travellers) go.SetActive(false);
            arriving = arrivalDelay;
        }
        else if (arriving >= Fix.Zero)
        {
            arriving -= simDeltaTime;
            if (arriving >= Fix.Zero) return;
            for (int i = 0; i < travellers.Count; i++)
            {
                if (travellers[i] == null) continue;
                travellers[i].SetActive(true);
                var body = travellers[i].GetComponent<PlayerBody>();
                if (body != null) body.position = body.prevPosition = destinations[i];
                else travellers[i].GetComponent<FixTransform>().position = destinations[i];
                var phys = travellers[i].GetComponent<PlayerPhysics>();
                if (phys != null) phys.UnGround(false, false); // arrives off its old ground
            }
            Destroy(gameObject);
        }
        else if (timeUntilTeleport > Fix.Zero)
        {
            timeUntilTeleport -= simDeltaTime;
            if (timeUntilTeleport > Fix.Zero) return;
            var owner = PlayerHandler.Get().GetPlayer(ownerId);
            playerTeleportPosition = owner != null ? owner.Position : fixTrans.position;
            teleportEveryoneThisFrame = true;
        }
    }

    void Collect(Vec2 from, Fix radius, Vec2 to)
    {
        PhysicsParent[] hits = buf;
        int n = DetPhysics.Get().CircleCastAll(from, radius, teleportableThings, ref hits);
        for (int i = 0; i < n; i++)
        {
            var ft = hits[i].fixTrans;
            if (ft == null || ft.IsDestroyed || ft.gameObject == gameObject || travellers.Contains(ft.gameObject)) continue;
            travellers.Add(ft.gameObject);
            destinations.Add(to + (ft.position - from));
        }
    }
}

// Macho: after OnEnterAbility, the next step tears up the ground the user stands on as a thrown Boulder.
public partial class MachoThrow2
{
    public NamedSpriteList boulders;
    public Vec2 throwVelocity = new Vec2(Fix.Zero, (Fix)15);
    public Boulder thrownBoulder; // stand-in: the last boulder thrown
    public StickyRoundedRectangle pickedUpFrom; // stand-in: the ground pickUpNearbyAttachables got
    public Fix pickedUpAt;                      // stand-in: the user's LocalPlatformPos it used
    private PlayerPhysics physics;
    public bool IsThrowing { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility()
    {
        physics = GetComponent<PlayerPhysics>();
        IsThrowing = true;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!IsThrowing) return;
        IsThrowing = false;
        var ground = physics != null ? physics.getAttachedGround() : null;
        var prefab = FindBoulderPrefab();
        if (ground == null || ground.IsDestroyed || prefab == null) return;
        pickUpNearbyAttachables(ground);
        shrinkPlatform();
        var body = GetComponent<PlayerBody>();
        Vec2 at = (body != null ? body.position : ground.GetClosestPoint(ground.rr.position)) + new Vec2(Fix.Zero, (Fix)2);
        thrownBoulder = FixTransform.InstantiateFixed(prefab, at);
        attachPickupedAttachableToBoulder(thrownBoulder.GetComponent<StickyRoundedRectangle>());
        var bb = thrownBoulder.GetComponent<BoplBody>();
        if (bb != null) bb.velocity = throwVelocity;
    }

    // The boulder prefab, read the way the game's ability list holds it (ShootDuplicator.boulderPrefab).
    static Boulder FindBoulderPrefab()
    {
        var icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        if (icons == null) return null;
        foreach (var s in icons.sprites)
        {
            var d = s.associatedGameObject != null ? s.associatedGameObject.GetComponent<ShootDuplicator>() : null;
            if (d != null && d.boulderPrefab != null) return d.boulderPrefab;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void pickUpNearbyAttachables(StickyRoundedRectangle srr)
    {
        pickedUpFrom = srr;
        pickedUpAt = physics.LocalPlatformPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void shrinkPlatform()
    {
        var col = physics.getAttachedGround().GetComponent<IPhysicsCollider>();
        if (col != null) col.Scale = col.Scale * (Fix)0.8;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void attachPickupedAttachableToBoulder(StickyRoundedRectangle boulderSrr) { }
}

public partial class Boulder
{
    public DPhysicsRoundedRect hitbox => GetComponent<DPhysicsRoundedRect>();
}

// A drill moves by its PlayerBody; inside ground (wall layer) it digs at digSpeed along its heading.
public partial class Drill
{
    public Fix digSpeed = (Fix)8;
    private bool isUnderground;
    private StickyRoundedRectangle currentPlatform;
    private PlayerBody body;
    static readonly PhysicsParent[] buf = new PhysicsParent[16];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (body == null) body = GetComponent<PlayerBody>();
        if (body == null) return;
        currentPlatform = null;
        PhysicsParent[] hits = buf;
        int n = DetPhysics.Get().CircleCastAll(body.position, (Fix)0.1, LayerMask.GetMask("wall"), ref hits);
        for (int i = 0; i < n && currentPlatform == null; i++)
        {
            var srr = hits[i].fixTrans != null ? hits[i].fixTrans.GetComponent<StickyRoundedRectangle>() : null;
            if (srr != null && !srr.IsDestroyed) currentPlatform = srr;
        }
        isUnderground = currentPlatform != null;
        if (!isUnderground) return;
        var dir = Vec2.NormalizedSafe(body.selfImposedVelocity);
        if (dir == Vec2.zero) dir = new Vec2(Fix.Zero, -Fix.One);
        body.selfImposedVelocity = dir * digSpeed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}
