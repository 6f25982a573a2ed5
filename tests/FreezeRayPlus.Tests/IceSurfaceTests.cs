/*
 * Checks what the Freeze Ray does to ground, water and thrown boulders. Platforms turn to ice,
 * lose mass and break, water grows floes, and a Macho throw from ice gives an ice rock. Level must
 * run first, because it sets the shared shooter and ray that Shoot uses. Shoot places that player
 * over a spot, fires straight down and then parks it at (100, 40). Seconds turns seconds into
 * ticks at 60 per second, truncating, so Seconds(5.9) is 354 ticks. Mass reads a platform's
 * inverseMass to three decimals.
 */
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.FreezeRay.Combos;
using UnityEngine;
using Xunit;
using static Game;

/// <summary>Jobs 7, 8 and 16: ice platforms, ice floes, ice rocks and boulders.</summary>
public class IceSurfaceTests
{
    static GameObject shooter;
    static IGun ray;

    /// <summary>A new level with the Boulder prefab listed, and player 1 holding the Freeze Ray high up.</summary>
    static void Level()
    {
        // The Boulder prefab is listed before the level loads.
        StandInScene.BoulderPrefab();
        NewLevel();
        shooter = PlayerHandler.SpawnPlayer(1, V(0, 40));
        ray = StandInScene.Equip(shooter, "Freeze Ray");
    }

    /// <summary>Player 1 fires the Freeze Ray straight down from (x, y), then is put out of the way.</summary>
    static void Shoot(double x, double y)
    {
        shooter.GetComponent<PlayerBody>().position = V(x, y);
        StandInScene.Fire(ray, shooter, V(0, -1));
        shooter.GetComponent<PlayerBody>().position = V(100, 40);   // out of the way
    }

    static StickyRoundedRectangle Movable(double x, double y, double w = 3)
    {
        var p = StandInScene.Platform(V(x, y), V(w, 0.5));
        // An inverseMass of one makes the platform movable and gives the baseline for the Mass
        // checks.
        p.rr.inverseMass = Fix.One;
        return p;
    }

    static void Mass(double m, StickyRoundedRectangle p) => Assert.Equal(m, (double)p.rr.GetBody().inverseMass, 3);
    static StickyRoundedRectangle[] Floes() =>
        Object.FindObjectsOfType<StickyRoundedRectangle>().Where(p => p.platformType == PlatformType.SLIPPERY).ToArray();
    static void Seconds(double s) => StandInScene.Tick((int)(s * 60));

    // Job 7: a platform hit by the Freeze Ray turns to ice, heavier, and deeper with each hit.
    [Fact]
    public void RayHitPlatformTurnsToIceDeeperPerHit()
    {
        Level();
        var p = Movable(0, 0);
        Shoot(0, 3);
        Assert.Equal(PlatformType.ice, p.platformType);
        // After one hit, the inverse mass of 1 becomes 0.6.
        Mass(0.6, p);
        StandInScene.Tick();
        Shoot(0, 3);
        // After a second hit it is 0.4, at slip level two.
        Mass(0.4, p);
        Assert.Equal(2, IcePlatforms.SlipLevel(p));
    }

    [Fact]
    public void ThirdLevelBreaksAndRegrowsUnlessAPlayerStandsThere()
    {
        Level();
        var p = Movable(0, 0);
        // After three hits it is 0.25 and still present, and a fourth hit breaks it.
        for (int i = 0; i < 3; i++) Shoot(0, 3);
        Mass(0.25, p);
        Assert.True(p.gameObject.activeSelf);
        Shoot(0, 3);
        Assert.False(p.gameObject.activeSelf);
        Seconds(5.9);
        Assert.False(p.gameObject.activeSelf);
        // The platform is gone at 5.9 s and back by 6.1 s, so it regrows after about 6 s with the
        // type and mass it had before the ice.
        Seconds(0.2);
        Assert.True(p.gameObject.activeSelf);
        Assert.Equal(PlatformType.DEFAULT, p.platformType);
        Mass(1, p);

        for (int i = 0; i < 4; i++) Shoot(0, 3);
        Assert.False(p.gameObject.activeSelf);
        StandInScene.Platform(V(0, -2.5), V(6, 0.5));
        // Player 2 stands on a lower platform right under where the broken one was, at x 1, inside
        // its width of 3.
        var stander = PlayerHandler.SpawnPlayer(2, V(1, -1.5));
        Seconds(7);
        // Seven seconds on, past the usual six, the platform stays away while the player is below.
        Assert.False(p.gameObject.activeSelf);
        PlayerHandler.Get().GetPlayer(2).StandInInputs.horizontal = Fix.One;   // walks away
        Seconds(1.5);
        Assert.True(p.gameObject.activeSelf);
    }

    [Fact]
    public void TimeoutGivesTypeAndMassBackAndAHitRefreshesIt()
    {
        Level();
        var p = Movable(0, 0);
        p.platformType = PlatformType.Big;
        Shoot(0, 3);
        Seconds(5);
        // The second hit at 5 s restarts the timer.
        Shoot(0, 3);
        Seconds(7.9);
        // 7.9 s after the last hit the platform is still ice, and by 8.1 s it is Big again with
        // mass 1.
        Assert.Equal(PlatformType.ice, p.platformType);
        Seconds(0.2);
        Assert.Equal(PlatformType.Big, p.platformType);
        Mass(1, p);
    }

    [Fact]
    public void LevelIcePlatformShakesCollapsesAndRegrows()
    {
        Level();
        var p = Movable(0, 0);
        // This platform is already ice in the level and can shake.
        p.platformType = PlatformType.ice;
        var shake = p.gameObject.AddComponent<ShakablePlatform>();
        Shoot(0, 3);
        // Hitting level ice makes it shake and leaves its mass at one rather than adding a layer.
        Assert.True(shake.shakeTime > Fix.Zero);
        Mass(1, p);
        Seconds(1.4);
        Assert.True(p.gameObject.activeSelf);
        Seconds(0.2);
        // It collapses between 1.4 and 1.6 s after the hit and is back about 6 s later, still as
        // ice.
        Assert.False(p.gameObject.activeSelf);
        Seconds(6.1);
        Assert.True(p.gameObject.activeSelf);
        Assert.Equal(PlatformType.ice, p.platformType);
    }

    [Fact]
    public void PlayerOnLevelTwoOrThreeIceSlidesFurther()
    {
        Level();
        var slid = new Fix[4];
        for (int level = 1; level <= 3; level++)
        {
            var p = StandInScene.Platform(V(0, level * 10), V(40, 0.5));
            // The platform at height level×10 gets that many hits.
            for (int i = 0; i < level; i++) Shoot(0, level * 10 + 3);
            var go = PlayerHandler.SpawnPlayer(1 + level, V(-20, level * 10 + 1));
            var physics = go.GetComponent<PlayerPhysics>();
            Seconds(0.3);
            Assert.Same(p, physics.getAttachedGround());
            physics.groundedSpeed = physics.Speed;       // arrives at full speed, lets go of the stick
            Fix from = physics.LocalPlatformPos;
            // slid is how far along the platform the player moves in one second.
            Seconds(1);
            slid[level] = physics.LocalPlatformPos - from;
            Assert.Equal((Fix)20, physics.accel);        // the game's own values come back after each step
        }
        // Each level slides more than 1.2 times as far as the level below it.
        Assert.True(slid[2] > slid[1] * (Fix)1.2 && slid[3] > slid[2] * (Fix)1.2, $"{slid[1]} {slid[2]} {slid[3]}");
    }

    [Fact]
    public void AnimatedPlatformMovesSlowerOnIce()
    {
        Level();
        var iced = StandInScene.Platform(V(-10, 0), V(2, 0.5)).gameObject.AddComponent<AnimateGround>();
        var plain = StandInScene.Platform(V(10, 0), V(2, 0.5)).gameObject.AddComponent<AnimateGround>();
        Shoot(-10, 3);
        Seconds(1);
        Fix movedIced = iced.GetComponent<FixTransform>().position.x + (Fix)10;
        Fix movedPlain = plain.GetComponent<FixTransform>().position.x - (Fix)10;
        // The plain platform moves more than one unit, and the iced one less than 80% of that.
        Assert.True(movedPlain > Fix.One && movedIced < movedPlain * (Fix)0.8, $"{movedIced} {movedPlain}");
    }

    [Fact]
    public void DrillInIcedGroundFreezesBrieflyAndDigsSlower()
    {
        Level();
        StandInScene.Platform(V(0, -3), V(40, 2));
        var drill = StandInScene.Drill(3, V(-30, -3), V(1, 0));
        var ft = drill.GetComponent<FixTransform>();
        // Speed takes the change in x over 6 ticks, a tenth of a second, and multiplies it by ten
        // to give units per second.
        Fix Speed() { Fix x = ft.position.x; StandInScene.Tick(6); return (ft.position.x - x) * (Fix)10; }
        StandInScene.Tick();
        // Before the ground is hit, the drill digs at 8 per second.
        Assert.True(Fix.Abs(Speed() - (Fix)8) < (Fix)0.2);
        Shoot(0, 3);
        // Hitting the ground at x 0 freezes the drill inside it.
        Assert.True(FreezeManager.IsFrozen(drill.gameObject));
        Assert.Equal(Fix.Zero, Speed());
        Seconds(1.3);
        Assert.False(FreezeManager.IsFrozen(drill.gameObject));
        // Free after 1.3 s, the drill digs at 5.6, which is 0.7 of 8.
        Assert.True(Fix.Abs(Speed() - (Fix)5.6) < (Fix)0.2);
        Shoot(0, 3);
        Seconds(1.3);
        // After a second hit it digs at 4, half of 8.
        Assert.True(Fix.Abs(Speed() - (Fix)4) < (Fix)0.2);
    }

    // Job 8: the Freeze Ray hitting water makes a slippery floe at the water line that players stand on.
    [Fact]
    public void RayHitWaterMakesAFloePlayersStandOn()
    {
        Level();
        StandInScene.Water();
        Shoot(5, 0);
        var floe = Assert.Single(Floes());
        Vec2 top = floe.GetClosestPoint(V(5, 0));
        // The floe's top at x 5 lies 0.25 above the water height.
        Assert.True(Fix.Abs(top.x - (Fix)5) < (Fix)0.01 && Fix.Abs(top.y - (SceneBounds.WaterHeight + (Fix)0.25)) < (Fix)0.01);
        var player = PlayerHandler.SpawnPlayer(2, V(5, -8));
        Seconds(1);
        // Player 2 ends up standing on the floe within a second.
        Assert.Same(floe, player.GetComponent<PlayerPhysics>().getAttachedGround());
    }

    [Fact]
    public void FloeIsRefreshedByAHitAtMostSixNoneInSpace()
    {
        Level();
        StandInScene.Water();
        Shoot(0, 0);
        var first = Floes()[0];
        Seconds(7);
        Shoot(1.5, 0);                                   // a hit on the floe: fresh time, one more layer
        Assert.Single(Floes());
        Assert.Equal(2, IceSurfaces.LayersOf(first));
        Seconds(7.9);
        // Unity's bool test on an object is false once it is destroyed. The floe is alive 7.9 s
        // after the refresh and gone by 8.1 s.
        Assert.True(first);
        Seconds(0.2);
        Assert.False(first);

        for (int i = 0; i < 7; i++) Shoot(i * 6, 0);     // the seventh: the oldest shatters
        var floes = Floes();
        Assert.Equal(6, floes.Length);
        // The floe at x 0 was the oldest, so it is the one gone, leaving six.
        Assert.DoesNotContain(floes, f => f.GetComponent<FixTransform>().position.x == Fix.Zero);

        NewLevel();
        Constants.leveltype = LevelType.space;
        // In space no floe forms, and the finally restores grass so later tests get a normal
        // level.
        try { Shoot(0, 0); Assert.Empty(Floes()); }
        finally { Constants.leveltype = LevelType.grass; }
    }

    // Job 16: a Macho throw begun on frozen ground throws an ice rock.
    [Fact]
    public void MachoThrowFromIceThrowsAnIceRock()
    {
        Level();
        var ground = StandInScene.Platform(V(0, 0), V(4, 0.5));
        Shoot(0, 3);
        var player = PlayerHandler.SpawnPlayer(2, V(2, 1));
        var macho = StandInScene.Macho(player);
        Seconds(0.3);
        // Entering the ability after landing on the frozen ground starts the throw.
        macho.OnEnterAbility();
        StandInScene.Tick();
        var rock = macho.thrownBoulder.GetComponent<StickyRoundedRectangle>();
        Assert.Equal(PlatformType.ice, rock.platformType);
        // The thrown rock uses the third sprite of the boulder sprites and gets an IceRockVisual.
        Assert.Same(macho.boulders.sprites[2].sprite, rock.GetComponent<SpriteRenderer>().sprite);
        Assert.NotNull(rock.GetComponent<IceRockVisual>());
    }

    [Fact]
    public void MachoNeverShrinksModIceButShrinksPlainGround()
    {
        Level();
        StandInScene.Water();
        Shoot(0, 0);
        var floe = Floes()[0];
        var plain = StandInScene.Platform(V(20, 0), V(4, 0.5));
        var a = StandInScene.Macho(PlayerHandler.SpawnPlayer(2, V(0, -8)));
        var b = StandInScene.Macho(PlayerHandler.SpawnPlayer(3, V(20, 1)));
        Seconds(0.5);
        a.OnEnterAbility();
        b.OnEnterAbility();
        StandInScene.Tick();
        // The floe's scale stays at 1 while plain ground shrinks to 0.8. Only a's rock, thrown
        // from the floe, is ice.
        Assert.Equal(Fix.One, floe.rr.Scale);
        Assert.Equal((Fix)0.8, plain.rr.Scale);
        Assert.Equal(PlatformType.ice, a.thrownBoulder.GetComponent<StickyRoundedRectangle>().platformType);
        Assert.Equal(PlatformType.DEFAULT, b.thrownBoulder.GetComponent<StickyRoundedRectangle>().platformType);
    }
}
