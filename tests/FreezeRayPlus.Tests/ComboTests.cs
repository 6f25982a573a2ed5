using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.FreezeRay.Combos;
using UnityEngine;
using Xunit;
using static Game;

/// <summary>Jobs 9 to 13: icicles, frozen tesla coils, snow clouds, ropes, portals and revive flags.</summary>
public class ComboTests
{
    GameObject me;
    IGun ray;
    StickyRoundedRectangle floor;

    // A floor and player 1 holding the Freeze Ray.
    void Level()
    {
        NewLevel();
        floor = StandInScene.Platform(V(0, -1), V(10, 0.5));
        me = PlayerHandler.SpawnPlayer(1, V(-6, 0.5));
        StandInScene.Tick();
        ray = StandInScene.Equip(me, "Freeze Ray");
    }

    /// <summary>
    /// The direction is the target minus the shooter's current position, so moving me changes the
    /// side the ray comes from: from (-6, 0.5) a shot at (0, 2) goes along (6, 1.5).
    /// </summary>
    void Shoot(Vec2 at) => StandInScene.Fire(ray, me, at - Pos(me));
    static void Tick(int n = 1) => StandInScene.Tick(n);
    static Vec2 Pos(GameObject g) => g.GetComponent<FixTransform>().position;
    /// <summary>
    /// This is the velocity the player was spawned with, so a slowing check compares it against the
    /// value the test set.
    /// </summary>
    static Vec2 Vel(GameObject p) => p.GetComponent<PlayerBody>().selfImposedVelocity;

    static GameObject Player(int id, Vec2 at, Vec2 velocity)
    {
        var p = PlayerHandler.SpawnPlayer(id, at);
        p.GetComponent<PlayerBody>().selfImposedVelocity = velocity;
        return p;
    }

    // The live T on that layer around a point, as the game's physics finds it.
    static T[] At<T>(Vec2 at, string layer, double r = 0.1) where T : Component
    {
        // The buffer holds eight hits, and only the first n that the cast reports are read.
        var hits = new PhysicsParent[8];
        int n = DetPhysics.Get().CircleCastAll(at, (Fix)r, LayerMask.GetMask(layer), ref hits);
        return hits.Take(n).Select(h => h.fixTrans.GetComponent<T>()).Where(t => t != null).ToArray();
    }

    /// <summary>
    /// A bare heat source: a one-unit circle on the Explosion layer carrying an Explosion, built
    /// here rather than taken from StandInScene's shared prefab.
    /// </summary>
    static void Blast(Vec2 at)
    {
        var go = new GameObject("Explosion") { layer = LayerMask.NameToLayer("Explosion") };
        go.AddComponent<FixTransform>().position = at;
        go.AddComponent<DPhysicsCircle>().radius = Fix.One;
        go.AddComponent<Explosion>();
    }

    // A spike lying flat in the air at (0, 2), its tip pointing right at (0.8, 2).
    SpikeAttack Icicle()
    {
        // Fix.PiTimes2 / 4 is a quarter turn. The spike is shot as soon as it is made, so it is
        // frozen before any tick runs.
        var spike = StandInScene.Spike(floor, V(0, 2), Fix.PiTimes2 / (Fix)4, V(0.2, 0.8));
        Shoot(V(0, 2));
        return spike;
    }

    [Fact]
    public void HitSpikeBecomesAnInertPausedStandableIcicleThickerPerHit()
    {
        Level();
        var spike = Icicle();
        // The toucher sits against the spike's body. The lander starts above it and must fall onto
        // the icicle within the 40 ticks.
        var toucher = Player(3, V(0.3, 1.5), Vec2.zero);
        var lander = Player(2, V(-0.5, 3.5), Vec2.zero);
        Tick(40);
        Assert.True(toucher.activeInHierarchy);
        Assert.False(spike.IsEnabled());
        // Single() demands that exactly one wall-layer stand exists at the spike, and that stand
        // must be the ground the lander is attached to.
        var stand = At<StickyRoundedRectangle>(V(0, 2), "wall").Single();
        Assert.Same(stand, lander.GetComponent<PlayerPhysics>().getAttachedGround());
        Assert.True(lander.activeInHierarchy);
        me.GetComponent<FixTransform>().position = V(5, 2); // from the right: the players stand on the left
        Shoot(V(0, 2));
        // The second shot hits the same spike, so its ice goes from one layer to two.
        Assert.Equal(2, Icicles.LayersOf(spike.gameObject));
    }

    [Fact]
    public void IcicleTipKillsOnlyWhatMovesIntoIt_AndAFreedIcicleFallsAndShatters()
    {
        Level();
        var spike = Icicle();
        // The runner moves left at 6 into the tip at (0.8, 2) and dies within two ticks. The
        // player beside it moves away at 8 and survives.
        var runner = Player(2, V(1.4, 2), V(-6, 0));
        var away = Player(3, V(1.2, 1.7), V(8, 0));
        var below = Player(4, V(1, 0.25), Vec2.zero);
        Tick(2);
        Assert.False(runner.activeInHierarchy);
        Assert.True(away.activeInHierarchy);
        Tick(60);
        Assert.True(below.activeInHierarchy);
        // Destroying the spike frees the icicle. After one tick its stand is gone, and 60 ticks
        // later the falling ice has killed the player below.
        Updater.DestroyFix(spike.gameObject);
        Tick();
        Assert.Empty(At<StickyRoundedRectangle>(V(0, 2), "wall"));
        Tick(60);
        Assert.False(below.activeInHierarchy);
    }

    [Fact]
    public void CastingASpikeAgainLeavesTheIcicleStanding()
    {
        Level();
        var ability = new GameObject("SpikeAbility").AddComponent<Spike>();
        // The final true makes this spike the ability's prefab, which CastSpike copies.
        ability.spikePrefab = StandInScene.Spike(floor, Vec2.zero, Fix.PiTimes2 / (Fix)4, V(0.2, 1.5), true);
        ability.CastSpike(floor, V(0, 2), Fix.Zero);
        // The first cast puts its spike on the Explosion layer at (0, 2), where it is then frozen.
        var first = At<SpikeAttack>(V(0, 2), "Explosion").Single();
        Shoot(V(0, 2));
        ability.CastSpike(floor, V(0, 5), Fix.Zero);
        Tick();
        // Casting again elsewhere must neither remove nor thaw the frozen spike, and it must
        // create exactly one new spike at (0, 5).
        Assert.True(first != null && Icicles.IsIcicle(first));
        Assert.Single(At<SpikeAttack>(V(0, 5), "Explosion"));
    }

    // Macho on an icicle picks up from the ground the spike is stuck in, at the spike's place, then walks on as before.
    [Fact]
    public void MachoOnAnIcicleGrabsItsPlatform()
    {
        Level();
        var spike = Icicle();
        // The spike's place on the floor is set to 3, so pickedUpAt must be 3 and not the lander's
        // own place.
        spike.LocalPlatformPosition = (Fix)3;
        var lander = Player(2, V(-0.5, 3.5), Vec2.zero);
        var macho = StandInScene.Macho(lander);
        Tick(40);
        var phys = lander.GetComponent<PlayerPhysics>();
        // The lander's position on its platform before Macho is used; it must be the same
        // afterwards.
        var own = phys.LocalPlatformPos;
        macho.OnEnterAbility();
        Tick();
        Assert.Same(floor, macho.pickedUpFrom);
        Assert.Equal((Fix)3, macho.pickedUpAt);
        Assert.Equal(own, phys.LocalPlatformPos);
    }

    [Fact]
    public void FrozenTeslaBoltIsHarmlessItsBridgeFollowsAndAirbornePlayersTouchingItSlow()
    {
        Level();
        var (node, _) = StandInScene.Tesla(V(-2, 3), V(2, 3));
        Shoot(V(0, 3));
        // The player starts at (1, 3) moving right at 4. It should survive touching the frozen
        // bolt and lose speed.
        var p = Player(2, V(1, 3), V(4, 0));
        Tick();
        Assert.True(p.activeInHierarchy);
        Assert.True(Vel(p).x < (Fix)4);
        var bridge = At<StickyRoundedRectangle>(V(0, 3), "wall").Single();
        // Moving the far node to (2, 5) puts the bolt's midpoint at (0, 4). The same bridge object
        // must then be found there.
        node.childNode.GetComponent<FixTransform>().position = V(2, 5);
        Tick(2);
        Assert.Same(bridge, At<StickyRoundedRectangle>(V(0, 4), "wall").Single());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FrozenTeslaEndsAtItsTimeOrByHeatAndTheCoilRunsAgain(bool heat)
    {
        Level();
        var (_, bolt) = StandInScene.Tesla(V(-2, 3), V(2, 3));
        Shoot(V(-2, 3.25)); // the ray meets a node and passes over its bolt
        // With heat, an explosion on the bolt ends the freeze early. Without heat, the bolt is
        // checked six ticks before TeslaFreezeTime runs out.
        if (heat) Blast(V(0, 3));
        else
        {
            // The (int) cast drops any fraction of a tick.
            Tick((int)(FreezeTuning.TeslaFreezeTime * (Fix)60) - 6);
            Assert.False(bolt.IsEnabled());
        }
        // The 20 more ticks end the freeze by time, at 14 ticks past its end, or come after the
        // blast. The bolt is then live, its bridge is gone, and a player placed on it dies.
        Tick(20);
        Assert.True(bolt.IsEnabled());
        Assert.Empty(At<StickyRoundedRectangle>(V(0, 3), "wall"));
        var p = Player(2, V(1, 3), Vec2.zero);
        Tick();
        Assert.False(p.activeInHierarchy);
    }

    [Fact]
    public void RaySmokeBecomesSnowThatSlowsPlayersAndIsSmokeAgainAtTimeout()
    {
        Level();
        var smoke = StandInScene.Smoke(V(0, 3), (Fix)2);
        Shoot(V(0, 3));
        var p = Player(2, V(0.5, 3), V(4, 0));
        Tick();
        Assert.True(Vel(p).x < (Fix)4);
        // The ticks run two past SnowCloudTime. A new player moving at 4 must then keep exactly 4,
        // and the cloud accepts ignition again.
        Tick((int)(FreezeTuning.SnowCloudTime * (Fix)60) + 2);
        var q = Player(3, V(0.5, 3), V(4, 0));
        Tick();
        Assert.Equal((Fix)4, Vel(q).x);
        smoke.Ignite();
        Assert.True(smoke.isIgnited);
    }

    [Fact]
    public void AFrozenSmokeBombsCloudsComeOutAsSnow()
    {
        Level();
        var bomb = StandInScene.SmokeBomb(V(0, 3));
        Shoot(V(0, 3));
        // After 150 ticks no cloud has come out within radius 3. By 390 ticks all the bomb's
        // clouds are out, and every one is snow.
        Tick(150);
        Assert.Empty(At<FlammableSmoke>(V(0, 3), "RigidBodyAffector", 3));
        Tick(240);
        var clouds = At<FlammableSmoke>(V(0, 3), "RigidBodyAffector", 3);
        Assert.Equal(bomb.cloudCount, clouds.Length);
        Assert.All(clouds, c => Assert.True(SnowClouds.IsSnow(c)));
    }

    [Fact]
    public void SnowRefusesIgnitionAndMeltsUnderHeat()
    {
        Level();
        var lit = StandInScene.Smoke(V(0, 3), (Fix)2);
        var heated = StandInScene.Smoke(V(0, 8), (Fix)2);
        Shoot(V(0, 3));
        Shoot(V(0, 8));
        // The ignite attempt is refused while the cloud is frozen. Two ticks later lit is plain
        // smoke again, just like the cloud heated by the engine at (1, 8).
        lit.Ignite();
        // A bare, running engine serves only as heat here: it has no body to push.
        var engine = new GameObject("RocketEngine");
        engine.AddComponent<FixTransform>().position = V(1, 8);
        engine.AddComponent<RocketEngine>();
        Tick(2);
        Assert.False(lit.isIgnited || heated.isIgnited);
        Assert.False(SnowClouds.IsSnow(lit) || SnowClouds.IsSnow(heated));
        lit.Ignite();
        Assert.True(lit.isIgnited);
    }

    // A loose body frozen by the ray, and a rope hook thrown onto it.
    (GameObject body, RopeBody rope) Hooked()
    {
        Level();
        var body = StandInScene.Body("Crate", V(0, 3));
        Shoot(V(0, 3));
        var hook = StandInScene.Rope(V(0, 3));
        Tick(2);
        return (body, hook.attachment.ropeBody);
    }

    [Fact]
    public void ARopeHookOnAFrozenBodyHoldsAndAnchorsIt()
    {
        var (body, rope) = Hooked();
        Assert.Equal(Fix.Zero, rope.timeInAir[1]);
        // While frozen and hooked, the body is all but immovable, with an inverse mass near zero.
        // On release the inverse mass returns to 1.
        Assert.True(body.GetComponent<IPhysicsCollider>().inverseMass < (Fix)0.001);
        Assert.True(FreezeManager.IsFrozen(body));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheRopeLetsGoOnThawOrWhenDetached(bool thaw)
    {
        var (body, rope) = Hooked();
        // Thawing waits two ticks past ObjectFreezeTime. Detaching sets the rope's own flag and
        // leaves the body frozen.
        if (thaw) Tick((int)(FreezeTuning.ObjectFreezeTime * (Fix)60) + 2);
        else rope.hasBeenDettached = true;
        Tick();
        Assert.Equal(Fix.One, body.GetComponent<IPhysicsCollider>().inverseMass);
        Assert.Equal(!thaw, FreezeManager.IsFrozen(body));
        // Only a thaw resets the rope's second mass entry, to 0.5.
        if (thaw) Assert.Equal((Fix)0.5, rope.mass01[1]);
    }

    [Fact]
    public void AFrozenPortalsTravellersArriveFrozen()
    {
        Level();
        var guest = PlayerHandler.SpawnPlayer(2, V(4, 0.5));
        // The guest starts under portal 1 and the shooter at x = -6. The frozen portal swaps them,
        // and each arrives frozen on the other side.
        StandInScene.Portal(1, V(4, 2));
        Shoot(V(4, 2));
        Tick(100);
        Assert.True(Pos(guest).x < (Fix)(-3) && Pos(me).x > (Fix)3);
        Assert.True(FreezeManager.IsFrozen(guest) && FreezeManager.IsFrozen(me));
        Tick(300); // they stay where they arrived once the ice ends
        Assert.False(FreezeManager.IsFrozen(guest) || FreezeManager.IsFrozen(me));
        Assert.True(Pos(guest).x < (Fix)(-3) && Pos(me).x > (Fix)3);
    }

    [Fact]
    public void APlayerWhoseFrozenReviveFlagEndsRespawnsFrozen()
    {
        Level();
        var guest = PlayerHandler.SpawnPlayer(2, V(3, 0.5), ReviveStatus.HasSecondLife);
        Tick();
        guest.GetComponent<PlayerCollision>().killPlayer(1, true, true, CauseOfDeath.Other);
        // The ray is aimed at the revive indicator that the killed player's second life leaves
        // behind.
        Shoot(Pos(Object.FindObjectOfType<RevivePositionIndicator>().gameObject));
        Tick(70);
        Assert.True(guest.activeInHierarchy);
        Assert.True(FreezeManager.IsFrozen(guest));
    }
}
