/*
 * Tests the Freeze Ray against missiles, rocket engines and heat sources. Each test builds a fresh
 * level with Range, fires the ray through StandInScene, advances fixed ticks, then checks frozen
 * state, positions, explosions and melt sounds. Frozen state is read through FreezeManager. Melt
 * sounds are counted from the list of played clips, so tests compare a count taken before acting
 * with one taken after.
 */
using System;
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
using Xunit;
using static Game;

// Jobs 5 and 6: missiles and rocket engines hit by the Freeze Ray, heat near ice.
public class MissileHeatTests
{
    static GameObject shooter;
    static IGun ray;

    /// <summary>A level with the Freeze Ray's holder on a small platform at (-6, 0.5).</summary>
    static void Range()
    {
        NewLevel();
        StandInScene.Platform(V(-6, -1), V(1.5, 0.5));
        shooter = PlayerHandler.SpawnPlayer(1, V(-6, 0.5));
        StandInScene.Tick();
        ray = StandInScene.Equip(shooter, "Freeze Ray");
    }

    static void Shoot(double x, double y) => StandInScene.Fire(ray, shooter, V(x, y));
    static Vec2 Pos(Component c) => c.GetComponent<FixTransform>().position;
    static bool Frozen(Component c) => FreezeManager.IsFrozen(c.gameObject);
    /// <summary>
    /// The count covers every matching clip played so far, so callers read it before acting and
    /// compare afterwards.
    /// </summary>
    static int Melts() => AudioSource.PlayedStandIn.Count(p => p.clip != null && p.clip.name.StartsWith("MitarelIceMelt"));
    /// <summary>
    /// The condition is checked before each tick, so no tick runs if it already holds. The loop
    /// stops at the first true check or after max ticks and never fails on its own, so each caller
    /// asserts the condition afterwards.
    /// </summary>
    static void TickUntil(Func<bool> done, int max) { for (int i = 0; i < max && !done(); i++) StandInScene.Tick(); }

    [Fact]
    public void FrozenMissileHoldsFlameOutThenFallsDeadAndExplodesAtTheWaterLine()
    {
        Range();
        var m = StandInScene.FlyingMissile(V(0, 0.5), (Fix)20);
        var at = Pos(m);
        Shoot(1, 0);
        // After 60 ticks the missile must still sit at its spawn point with its flame hidden: the
        // ice holds it in place.
        StandInScene.Tick(60);
        Assert.True(Frozen(m));
        Assert.False(m.flameAnimator.gameObject.activeSelf);
        Assert.Equal(at, Pos(m));

        // Waits up to 200 ticks for the thaw. The ten extra ticks below give it time to drop, and
        // the flame must still be off once the ice is gone.
        TickUntil(() => !Frozen(m), 200);
        Assert.False(Frozen(m));
        StandInScene.Tick(10);
        Assert.False(m.flameAnimator.gameObject.activeSelf);
        Assert.True(Pos(m).y < at.y);          // its engine is dead: it falls

        // After falling from y 0.5 it must be destroyed within 120 ticks, leaving one explosion
        // whose y lies between -10.5 and -9.5.
        TickUntil(() => m == null, 120);
        Assert.True(m == null);
        var boom = Assert.Single(UnityEngine.Object.FindObjectsOfType<Explosion>());
        Assert.InRange((float)Pos(boom).y, -10.5f, -9.5f);
    }

    [Fact]
    public void RayPutsOutARocketEngine()
    {
        Range();
        var engine = StandInScene.Engine(V(0, 0.5), body: true);
        var anim = engine.GetComponentInChildren<SpriteAnimator>();
        var smoke = engine.GetComponentInChildren<ParticleSystem>();
        Shoot(1, 0);
        // The engine goes out at once, before any tick, and gains an EngineFrost child, yet the
        // engine object itself is not counted as frozen.
        Assert.False(engine.IsEngineOn());
        Assert.NotNull(engine.GetComponentInChildren<EngineFrost>());
        Assert.False(Frozen(engine));
        // Thirty ticks let the animator play its end frames and the smoke stop.
        StandInScene.Tick(30);
        Assert.False(anim.enabled);            // its "end" frames ended in TurnOff
        Assert.False(smoke.isPlaying);
    }

    [Fact]
    public void IceNearHeatMeltsFasterAndEndsMelted()
    {
        Range();
        // hot sits one unit left of an engine at (1, 0.5), while cold is far from it, above the
        // shooter; the two shots freeze both rocks.
        var hot = StandInScene.Rock(V(0, 0.5));
        var cold = StandInScene.Rock(V(-6, 4));
        StandInScene.Engine(V(1, 0.5));
        Shoot(1, 0);
        Shoot(0, 1);
        Assert.True(Frozen(hot.transform) && Frozen(cold.transform));
        int melts = Melts();
        // After 120 ticks only the rock beside the engine has thawed, with exactly one new melt
        // sound.
        StandInScene.Tick(120);
        Assert.False(Frozen(hot.transform));
        Assert.True(Frozen(cold.transform));
        Assert.Equal(melts + 1, Melts());

        // The cold rock's ice runs out by time within 140 more ticks.
        TickUntil(() => !Frozen(cold.transform), 140);
        Assert.False(Frozen(cold.transform));
        Assert.Equal(melts + 1, Melts());      // no heat: it did not melt
    }

    [Theory, InlineData(false), InlineData(true)]
    public void DeadMissileExplodesOnceAtTheWaterLineButNotInSpace(bool space)
    {
        Range();
        // The level type is shared static state, so the finally block puts grass back for the
        // tests that follow.
        Constants.leveltype = space ? LevelType.space : LevelType.grass;
        try
        {
            var m = StandInScene.FlyingMissile(V(0, 0.5), (Fix)20);
            // Setting a scale of 1.5 lets the explosion be checked for taking on the missile's
            // scale.
            m.GetComponent<FixTransform>().Scale = (Fix)1.5;
            Shoot(1, 0);
            TickUntil(() => !Frozen(m), 260);
            // Stops once the missile is gone or has fallen below y -12. In space it must still
            // exist with no explosion; on grass it must be gone, leaving exactly one.
            TickUntil(() => m == null || Pos(m).y < (Fix)(-12), 120);
            var booms = UnityEngine.Object.FindObjectsOfType<Explosion>();
            Assert.Equal(space, m != null);
            Assert.Equal(space ? 0 : 1, booms.Length);
            if (!space) Assert.Equal((Fix)1.5, booms[0].GetComponent<IPhysicsCollider>().Scale);
        }
        finally { Constants.leveltype = LevelType.grass; }
    }

    [Fact]
    public void SparkShotDoesNotSteerAFrozenOrEngineDeadMissile()
    {
        Range();
        var m = StandInScene.FlyingMissile(V(0, 0.5), (Fix)20);
        var live = StandInScene.FlyingMissile(V(10, 0.5), (Fix)20);
        // Each missile gets its own spark, aimed four units ahead of it in x.
        foreach (var (missile, x) in new[] { (m, 4.0), (live, 14.0) })
        {
            var spark = new GameObject("Spark").AddComponent<SparkShot>();
            spark.SetBody(missile.GetComponent<BoplBody>());
            spark.target = V(x, 0.5);
        }
        Shoot(1, 0);
        // Both sparks act during the 30 ticks after the shot has frozen m.
        StandInScene.Tick(30);
        Assert.Equal(Fix.Zero, Pos(m).x);      // frozen: not steered
        Assert.True(Pos(live).x > (Fix)10);    // the same spark steers a live one

        TickUntil(() => !Frozen(m), 220);
        StandInScene.Tick(10);
        Assert.Equal(Fix.Zero, Pos(m).x);      // engine dead: not steered either
    }

    [Theory, InlineData(true), InlineData(false)]
    public void ExplosionBlastEndsIceAtOnceIfItIgnites(bool ignites)
    {
        Range();
        var m = StandInScene.FlyingMissile(V(0, 0.5), (Fix)20);
        Shoot(1, 0);
        StandInScene.Tick();
        int melts = Melts();
        // The blast is one unit above the frozen missile. Only an igniting blast ends the ice by
        // the next tick, adding one melt sound.
        StandInScene.Explode(V(0, 1.5), ignites);
        StandInScene.Tick();
        Assert.Equal(!ignites, Frozen(m));
        Assert.Equal(ignites ? melts + 1 : melts, Melts());
    }

    [Theory, InlineData("beam", true), InlineData("dash", true), InlineData("idle", false)]
    public void BeamsAndDashingMeteorsMeltIce(string source, bool hot)
    {
        Range();
        var rock = StandInScene.Rock(V(0, 0.5));
        Shoot(1, 0);
        // The heat sources are a beam fired from (6, 0.5) back along -x, or a meteor beside the
        // rock that is either dashing (Smash) or idle. After 150 ticks the rock has thawed only
        // for the beam and the dash.
        if (source == "beam") StandInScene.FiringBeam(V(6, 0.5), V(-1, 0));
        else
        {
            var meteor = StandInScene.Meteor(V(1, 0.5));
            if (source == "dash") meteor.Smash();
        }
        StandInScene.Tick(150);
        Assert.Equal(!hot, Frozen(rock.transform));
    }

    [Fact]
    public void OnlyEnginesNearTheHitPointOfAPlatformGoOut()
    {
        Range();
        var platform = StandInScene.Platform(V(2, -3), V(4, 0.5));
        var near = StandInScene.Engine(V(1.5, -3), parent: platform.transform);
        var far = StandInScene.Engine(V(5.5, -3), parent: platform.transform);
        // Both engines ride the same platform, four units apart, and the ray is aimed down-right
        // at it; only the engine near where the ray strikes goes out.
        Shoot(7, -3);
        Assert.False(near.IsEngineOn());
        Assert.True(far.IsEngineOn());
    }
}
