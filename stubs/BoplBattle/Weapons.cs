// Stand-in for Bopl Battle's Assembly-CSharp: beams, missiles, rocket engines, explosions and other weapons. Not the game's code.
using System.Reflection;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

// The player's beam: charges (CreatingBeam), fires while the ability button is held (ContinuousBeam), then shrinks away.
public partial class Beam
{
    public Fix chargeTime = (Fix)0.5, maxBeamTime = (Fix)3L, shrinkTime = (Fix)0.3, beamScale = Fix.One;
    public Fix firepointDistance = (Fix)1.5;
    public Vec2 direction = new Vec2(Fix.One, Fix.Zero);
    private BeamState state = BeamState.CreatingBeam;
    private bool onFirstFrame = true;
    private Fix timeSinceBeamStart;
    private int beamIndex = -1;
    private PlayerInfo playerInfo;
    private InterruptableAudio loadingSound;

    static readonly FieldInfo inputsField = typeof(Player).GetField("Inputs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

    // The game's beam always has its loading sound.
    void Awake()
    {
        loadingSound = gameObject.AddComponent<InterruptableAudio>();
        loadingSound.source = gameObject.AddComponent<AudioSource>();
        loadingSound.source.clip = AudioClip.Create("BeamLoading", 44100, 1, 44100, false);
    }

    // Stand-in entry for a start: the player begins using the beam.
    public void Fire(PlayerInfo info)
    {
        playerInfo = info;
        state = BeamState.CreatingBeam;
        onFirstFrame = true;
        timeSinceBeamStart = Fix.Zero;
        AudioManager audio = AudioManager.Get();
        if (audio != null) audio.Play(loadingSound);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (playerInfo == null) return;
        timeSinceBeamStart += simDeltaTime;
        switch (state)
        {
            case BeamState.CreatingBeam:
                onFirstFrame = false;
                if (timeSinceBeamStart >= chargeTime) StartBeam();
                break;
            case BeamState.ContinuousBeam:
                if (!ButtonHeld() || timeSinceBeamStart >= maxBeamTime) Stop();
                else UpdateBeam();
                break;
            case BeamState.ShrinkingBeam:
                if (timeSinceBeamStart >= shrinkTime) { playerInfo = null; beamIndex = -1; }
                break;
        }
    }

    bool ButtonHeld()
    {
        Player player = PlayerHandler.Get().GetPlayer(playerInfo.playerId);
        var inputs = player != null ? inputsField?.GetValue(player) as Player.InputProfile : null;
        if (inputs == null) return true;
        switch (playerInfo.AbilityButtonUsedIndex012)
        {
            case 0: return inputs.firstAbilityButton_IS_DOWN;
            case 1: return inputs.secondAbilityButton_IS_DOWN;
            default: return inputs.thirdAbilityButton_IS_DOWN;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartBeam()
    {
        state = BeamState.ContinuousBeam;
        timeSinceBeamStart = Fix.Zero;
        if (loadingSound != null && loadingSound.source != null) loadingSound.source.Stop();
        UpdateBeam();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Stop()
    {
        state = BeamState.ShrinkingBeam;
        timeSinceBeamStart = Fix.Zero;
    }

    // Writes this frame's beam body into DetPhysics, which casts and draws it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBeam()
    {
        FixTransform ft = GetComponent<FixTransform>();
        Vec2 origin = (ft != null ? ft.position : Vec2.zero) + direction * firepointDistance;
        beamIndex = DetPhysics.Get().AddBeam(new DetPhysics.BeamBody
        {
            id = HierarchyNumber, ownerId = playerInfo.playerId, position = origin, direction = direction, scale = beamScale,
            colors = new DetPhysics.BeamColors { orange = new Color(1f, 0.5f, 0f), yellow = new Color(1f, 0.9f, 0.2f) }
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public partial class BeamObject
{
    public int beamId;
}

public partial class Missile
{
    public SpriteAnimator flameAnimator;
    private ParticleSystem particleSmoke;
    public Explosion onHitExplosionPrefab;
    public string soundEffectOnCol = "explosion";
    public Fix speed = (Fix)20L;

    // Flies where its nose points.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        FixTransform ft = GetComponent<FixTransform>();
        IPhysicsCollider col = GetComponent<IPhysicsCollider>();
        if (ft != null && col != null) col.velocity = ft.up * speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (flameAnimator != null && !flameAnimator.gameObject.activeSelf) flameAnimator.gameObject.SetActive(true);
    }

    public void OnCollide(CollisionInformation collision)
    {
        if (IsDestroyed) return;
        FixTransform ft = GetComponent<FixTransform>();
        if (onHitExplosionPrefab != null && ft != null) FixTransform.InstantiateFixed(onHitExplosionPrefab, ft.position);
        Updater.DestroyFix(gameObject);
    }
}

// An engine on a body pushes the body along its up direction until it is turned off.
public partial class RocketEngine
{
    private bool isEngineOn = true;
    private bool inStoppingAnimation;
    private SpriteAnimator childAnimation;
    private ParticleSystem particleSmoke;
    public AnimationData FireData;
    public Vec2 offset;
    public Fix thrust = (Fix)30L;

    public bool IsEngineOn() => isEngineOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!isEngineOn) return;
        FixTransform ft = GetComponent<FixTransform>();
        IPhysicsCollider body = transform.parent != null ? transform.parent.GetComponent<IPhysicsCollider>() : GetComponent<IPhysicsCollider>();
        if (ft != null && body != null) body.velocity = body.velocity + ft.up * (thrust * simDeltaTime);
    }

    private void TurnOff()
    {
        isEngineOn = false;
        inStoppingAnimation = false;
        if (childAnimation != null) childAnimation.enabled = false;
        if (particleSmoke != null) particleSmoke.Stop();
    }
}

// Steers a body (usually a missile) towards its target point at its speed.
public partial class SparkShot
{
    private BoplBody sparkBody;
    public Vec2 target;
    public Fix turnRate = (Fix)4L, speed = (Fix)15L;

    public void SetBody(BoplBody body) { sparkBody = body; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (sparkBody == null || sparkBody.IsDestroyed) return;
        FixTransform ft = sparkBody.GetComponent<FixTransform>();
        IPhysicsCollider col = sparkBody.GetComponent<IPhysicsCollider>();
        if (ft == null || col == null) return;
        Vec2 want = Vec2.NormalizedSafe(target - ft.position) * speed;
        col.velocity = col.velocity + (want - col.velocity) * Fix.Min(Fix.One, turnRate * simDeltaTime);
    }
}

// A lethal area on the Explosion layer for a short time; igniting ones light smoke they cover.
public partial class Explosion
{
    public int PlayerOwnerId;
    public bool canHurtOwner = true, igniteFlammables = true;
    public Fix duration = (Fix)0.25;
    private IPhysicsCollider hitbox;
    private Fix age;

    private void Awake() { hitbox = GetComponent<IPhysicsCollider>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (hitbox == null) hitbox = GetComponent<IPhysicsCollider>();
        if (age == Fix.Zero && igniteFlammables && hitbox != null)
        {
            Fix r = hitbox is DPhysicsCircle c ? c.radius : (Fix)2L;
            FixTransform ft = GetComponent<FixTransform>();
            foreach (FlammableSmoke smoke in Object.FindObjectsOfType<FlammableSmoke>())
            {
                FixTransform sft = smoke.GetComponent<FixTransform>();
                if (ft != null && sft != null && Vec2.Distance(sft.position, ft.position) < r + (Fix)1L) smoke.Ignite();
            }
        }
        age += simDeltaTime;
        if (duration > Fix.Zero && age >= duration) Updater.DestroyFix(gameObject);
    }
}

public partial class MeteorSmash
{
    public enum SmashState { Idle, Dash, Landed }
    private SmashState state;
    public Fix dashSpeed = (Fix)40L;

    // Stand-in entry for a start: the player dashes down.
    public void Smash() { state = SmashState.Dash; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (state != SmashState.Dash) return;
        IPhysicsCollider col = GetComponent<IPhysicsCollider>();
        if (col != null) col.velocity = new Vec2(Fix.Zero, -dashSpeed);
    }

    public void OnCollide(CollisionInformation collision)
    {
        if (state == SmashState.Dash) state = SmashState.Landed;
    }
}

public partial class Projectile
{
    public bool canHurtOwner;
    public int ownerId;
    public int GetPlayerId() => ownerId;
}

public partial class Hitbox
{
    public int ownerId;
    public int GetPlayerId() => ownerId;
}

public partial class Orb
{
    public bool lethal = true;
    public bool killsOnContact() => lethal;
}

public partial class Item
{
    public int nrOfClonesWhenDuplicated = 2;
}

// A fused explosive; at the end of the fuse its GrenadeExplode goes off.
public partial class Grenade
{
    public Fix fuse = (Fix)3L;

    public override void UpdateSim(Fix simDeltaTime)
    {
        fuse -= simDeltaTime;
        if (fuse > Fix.Zero) return;
        GrenadeExplode ex = GetComponent<GrenadeExplode>();
        if (ex != null) ex.Explode(); else Updater.DestroyFix(gameObject);
    }
}

public partial class GrenadeExplode
{
    public Explosion explosionPrefab;

    public void Explode()
    {
        if (IsDestroyed) return;
        FixTransform ft = GetComponent<FixTransform>();
        if (explosionPrefab != null && ft != null) FixTransform.InstantiateFixed(explosionPrefab, ft.position);
        Updater.DestroyFix(gameObject);
    }
}

// Goes off when something touches it.
public partial class Mine
{
    public void OnCollide(CollisionInformation collision)
    {
        GrenadeExplode ex = GetComponent<GrenadeExplode>();
        if (ex != null) ex.Explode();
    }
}

public partial class Arrow
{
    public bool stuck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsEnabled() => !stuck && base.IsEnabled();

    public void OnCollide(CollisionInformation collision)
    {
        if (collision.layer == LayerMask.NameToLayer("wall")) stuck = true;
    }
}

// Grows with what it eats or with a grow ray; its mass may be negative (a white hole).
public partial class BlackHole
{
    public Fix mass = Fix.One, baseGrowth = (Fix)0.5;

    public Fix GetMass() => mass;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Grow(Fix inverseMass, Fix extra)
    {
        if (inverseMass == Fix.Zero) return;
        Fix grow = Fix.One / inverseMass + (inverseMass > Fix.Zero ? baseGrowth : -baseGrowth) + extra;
        mass += mass < Fix.Zero ? -grow : grow;
    }
}

// A named set of sprite animations (a rocket engine's "start", "loop", "end").
public partial class AnimationData : ScriptableObject
{
    public string[] names = new string[0];
    public SpriteAnimation[] animations = new SpriteAnimation[0];

    public SpriteAnimation GetAnimation(string name)
    {
        for (int i = 0; i < names.Length && i < animations.Length; i++) if (names[i] == name) return animations[i];
        return new SpriteAnimation { name = name };
    }
}

public partial class SpriteAnimation
{
    public string name;
    public Sprite[] frames = new Sprite[0];
}
