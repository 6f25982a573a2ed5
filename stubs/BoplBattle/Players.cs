// Stand-in for Bopl Battle's Assembly-CSharp: players (Player, PlayerHandler, bodies, physics, collision, slime,
// abilities). Not the game's code; written from Freeze Ray Plus's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public enum ReviveStatus { None, HasSecondLife }
public enum CauseOfDeath { Other, Spiked }

public partial interface IPlayerIdHolder { int GetPlayerId(); }

public partial class Player
{
    public partial class InputProfile
    {
        public bool jumpButton_IS_DOWN, firstAbilityButton_IS_DOWN, secondAbilityButton_IS_DOWN, thirdAbilityButton_IS_DOWN;
        public Fix horizontal; // stand-in: walk input, -1..1
    }

    public int Id;
    public ReviveStatus ExtraLife;
    public bool IsAlive = true;
    public Fix Scale = Fix.One;
    public SlimeController Slime; // stand-in: the player's slime object
    private InputProfile Inputs = new InputProfile();
    public InputProfile StandInInputs => Inputs; // stand-in: tests press buttons here

    public Vec2 Position
    {
        get
        {
            var b = Slime != null ? Slime.GetComponent<PlayerBody>() : null;
            return b != null ? b.position : Vec2.zero;
        }
    }
}

public partial class PlayerHandler
{
    static PlayerHandler instance;
    readonly List<Player> players = new List<Player>();

    public static PlayerHandler Get() => instance ?? (instance = new PlayerHandler());
    public List<Player> PlayerList()
    {
        players.RemoveAll(p => p.Slime == null); // stand-in: players of an unloaded scene are gone
        return players;
    }
    public Player GetPlayer(int id)
    {
        foreach (var p in players) if (p.Id == id) return p;
        return null;
    }

    // Stand-in: builds a player on layer "Player" (FixTransform, DPhysicsCircle, PlayerBody, PlayerPhysics,
    // PlayerCollision, SlimeController) and lists it under its id, replacing an older one with that id.
    public static GameObject SpawnPlayer(int id, Vec2 position, ReviveStatus extraLife = ReviveStatus.None)
    {
        var go = new GameObject("Player" + id);
        go.layer = LayerMask.NameToLayer("Player");
        var ft = go.AddComponent<FixTransform>();
        ft.position = position;
        var circle = go.AddComponent<DPhysicsCircle>();
        circle.radius = (Fix)0.5;
        circle.gravityScale = Fix.Zero; // PlayerPhysics gives the player its gravity
        var body = go.AddComponent<PlayerBody>();
        body.prevPosition = position;
        go.AddComponent<PlayerPhysics>();
        go.AddComponent<PlayerCollision>().playerId = id;
        var slime = go.AddComponent<SlimeController>();
        slime.playerNumber = id;
        var h = Get();
        h.players.RemoveAll(p => p.Id == id);
        h.players.Add(new Player { Id = id, Slime = slime, ExtraLife = extraLife });
        return go;
    }
}

public partial class PlayerInfo
{
    public int playerId;
    public int AbilityButtonUsedIndex012;
}

public partial class PlayerBody
{
    public Vec2 selfImposedVelocity, externalVelocity, prevPosition;
    Vec2 pos;
    FixTransform ft;
    FixTransform Ft => ft != null ? ft : (ft = GetComponent<FixTransform>());

    public Vec2 position
    {
        get => Ft != null ? Ft.position : pos;
        set { pos = value; if (Ft != null) Ft.position = value; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsEnabled() => base.IsEnabled();

    public override void UpdateSim(Fix simDeltaTime)
    {
        prevPosition = position;
        var phys = GetComponent<PlayerPhysics>();
        if (phys != null && phys.IsGrounded()) return; // walking along ground is PlayerPhysics' part
        position += (selfImposedVelocity + externalVelocity) * simDeltaTime;
    }
}

public partial class PlayerPhysics
{
    public Fix radius = (Fix)0.5, Speed = (Fix)12, accel = (Fix)20, groundedSpeed, gravity = (Fix)30;
    private Fix IcePlatformSlipperyness01 = (Fix)0.9;
    private StickyRoundedRectangle attachedGround;
    public Fix LocalPlatformPos { get; private set; }
    Fix airTime;
    static readonly PhysicsParent[] hits = new PhysicsParent[16];

    PlayerBody Body => GetComponent<PlayerBody>();
    public bool IsGrounded() => attachedGround != null && !attachedGround.IsDestroyed;
    public StickyRoundedRectangle getAttachedGround() => attachedGround;

    public void UnGround(bool resetSpeed, bool jumped)
    {
        attachedGround = null;
        airTime = Fix.Zero;
        if (resetSpeed) groundedSpeed = Fix.Zero;
    }

    public void AttachToGround(StickyRoundedRectangle ground, Vec2 position)
    {
        Fix t = attachedGround == ground ? LocalPlatformPos : Fix.Zero;
        attachedGround = ground;
        // Finds the ground's local position nearest to `position` by a shrinking local search.
        Fix best = Vec2.Distance(ground.PositionFromLocalPlayerPos(t, radius), position);
        for (Fix step = (Fix)8; step > (Fix)0.001; step = step * (Fix)0.5)
            for (int i = 0; i < 64; i++)
            {
                Fix up = Vec2.Distance(ground.PositionFromLocalPlayerPos(t + step, radius), position);
                Fix down = Vec2.Distance(ground.PositionFromLocalPlayerPos(t - step, radius), position);
                if (up < best && up <= down) { best = up; t = t + step; }
                else if (down < best) { best = down; t = t - step; }
                else break;
            }
        LocalPlatformPos = t;
        var b = Body;
        if (b != null) b.position = ground.PositionFromLocalPlayerPos(t, radius);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        var b = Body;
        if (b == null) return;
        if (attachedGround != null && (attachedGround.IsDestroyed || !attachedGround.gameObject.activeInHierarchy)) UnGround(false, false);
        if (IsGrounded())
        {
            var macho = GetComponent<MachoThrow2>();
            if (macho != null && macho.IsThrowing) MachoMove(simDeltaTime); else Move(simDeltaTime);
            return;
        }
        b.selfImposedVelocity += new Vec2(Fix.Zero, -gravity * simDeltaTime);
        airTime += simDeltaTime;
        if (airTime < (Fix)0.1 || (b.selfImposedVelocity + b.externalVelocity).y > Fix.Zero) return;
        PhysicsParent[] buf = hits;
        int n = DetPhysics.Get().CircleCastAll(b.position, radius, LayerMask.GetMask("wall"), ref buf);
        for (int i = 0; i < n; i++)
        {
            var g = buf[i].fixTrans != null ? buf[i].fixTrans.GetComponent<StickyRoundedRectangle>() : null;
            if (g == null || g.gameObject == gameObject) continue;
            CollideWithGround(new RaycastInformation { pp = buf[i] });
            if (IsGrounded()) return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollideWithGround(RaycastInformation collision)
    {
        var g = collision.pp.fixTrans != null ? collision.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
        var b = Body;
        if (g == null || b == null) return;
        AttachToGround(g, b.position);
        b.selfImposedVelocity = Vec2.zero;
        b.externalVelocity = Vec2.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Move(Fix simDeltaTime) => Walk(simDeltaTime, Fix.One);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void MachoMove(Fix simDeltaTime) => Walk(simDeltaTime, (Fix)0.5);

    // Walks along the ground by the player's input; ice keeps IcePlatformSlipperyness01 of the old speed.
    void Walk(Fix dt, Fix speedScale)
    {
        var pc = GetComponent<PlayerCollision>();
        var player = pc != null ? PlayerHandler.Get().GetPlayer(pc.GetPlayerId()) : null;
        Fix target = (player != null ? player.StandInInputs.horizontal : Fix.Zero) * Speed * speedScale;
        var type = attachedGround.platformType;
        Fix keep = type == PlatformType.ice || type == PlatformType.SLIPPERY ? IcePlatformSlipperyness01 : Fix.Zero;
        Fix blend = Fix.Min(Fix.One, accel * dt) * (Fix.One - keep);
        groundedSpeed += (target - groundedSpeed) * blend;
        LocalPlatformPos += groundedSpeed * dt;
        Body.position = attachedGround.PositionFromLocalPlayerPos(LocalPlatformPos, radius);
    }
}

public partial class PlayerCollision : IPlayerIdHolder
{
    public int playerId;
    private int ignoredBeamId = -1;
    uint invulnerable;

    public int GetPlayerId() => playerId;
    public bool IsInvulnerable => invulnerable != 0;
    public void SetInvulnerable(bool value, uint flag)
    {
        if (value) invulnerable |= flag; else invulnerable &= ~flag;
    }

    // The game's kill path: something lethal touched the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        var ft = collision.colliderPP.fixTrans;
        if (ft == null || ft.IsDestroyed) return;
        var go = ft.gameObject;
        if (go == gameObject) return;
        int layer = go.layer;
        bool lethal;
        bool canHurtOwner = false;
        if (layer == LayerMask.NameToLayer("Explosion") || layer == LayerMask.NameToLayer("LethalTerrain"))
        {
            var ex = go.GetComponent<Explosion>();
            lethal = ex != null || go.GetComponent<Hitbox>() != null;
            canHurtOwner = ex == null || ex.canHurtOwner;
            var beam = go.GetComponent<BeamObject>();
            if (beam != null && Mathf.Abs(beam.beamId) == ignoredBeamId) return;
        }
        else if (layer == LayerMask.NameToLayer("Projectile")) lethal = go.GetComponent<RopeHook>() == null;
        else if (layer == LayerMask.NameToLayer("orb")) { var orb = go.GetComponent<Orb>(); lethal = orb != null && orb.killsOnContact(); }
        else if (layer == LayerMask.NameToLayer("Player"))
        {
            var ab = go.GetComponentInParent<Ability>();
            lethal = ab != null && ab.KillPlayersOnContact;
            canHurtOwner = true;
        }
        else lethal = false;
        if (!lethal) return;
        var holder = go.GetComponentInParent<IPlayerIdHolder>();
        int killer = holder != null ? holder.GetPlayerId() : -1;
        if (killer == playerId && !canHurtOwner) return;
        killPlayer(killer, true, true, CauseOfDeath.Other);
    }

    public void killPlayer(int idOfKiller, bool playSound, bool spawnParticles, CauseOfDeath causeOfDeath)
    {
        if (IsInvulnerable || !gameObject.activeInHierarchy) return;
        var player = PlayerHandler.Get().GetPlayer(playerId);
        var body = GetComponent<PlayerBody>();
        Vec2 at = body != null ? body.position : Vec2.zero;
        gameObject.SetActive(false);
        if (player == null) return;
        player.IsAlive = false;
        if (player.ExtraLife == ReviveStatus.HasSecondLife) RevivePositionIndicator.Spawn(playerId, at);
    }
}

public partial class SlimeController
{
    public int playerNumber;
    public int collisionsHandled; // stand-in: counts the collisions this slime processed

    public PlayerCollision GetPlayerCollision() => GetComponent<PlayerCollision>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision) => collisionsHandled++;

    // Brings the dead player back (a revive flag calls it).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReSpawn()
    {
        gameObject.SetActive(true);
        var p = PlayerHandler.Get().GetPlayer(playerNumber);
        if (p == null) return;
        p.IsAlive = true;
        p.ExtraLife = ReviveStatus.None;
    }
}

public partial class Ability
{
    public bool KillPlayersOnContact;
}

public partial class AbilityMonoBehaviour
{
    public SlimeController slimeController; // stand-in: the slime this ability object stands for
    public SlimeController GetSlimeController() => slimeController;
}
