using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
using Xunit;

public class FrozenTests
{
    static Vec2 V(double x, double y) => Game.V(x, y);
    static Vec2 At(GameObject go) => go.GetComponent<FixTransform>().position;
    static PlayerCollision Pc(GameObject go) => go.GetComponent<PlayerCollision>();
    /// <summary>
    /// Single throws unless the object has exactly one FrozenPlayer entry, so every call also
    /// asserts that.
    /// </summary>
    static FrozenPlayer Entry(GameObject go) => FreezeManager.Entries.OfType<FrozenPlayer>().Single(e => e.Go == go);
    static Player.InputProfile Inputs(int id) => PlayerHandler.Get().GetPlayer(id).StandInInputs;

    /// <summary>A duel where both players have landed on the platform.</summary>
    static (GameObject shooter, IGun ray, GameObject target) Landed()
    {
        var d = Game.Duel();
        // The 30 ticks let both spawned players settle on the platform before anything is fired.
        StandInScene.Tick(30);
        return d;
    }

    /// <summary>
    /// The aim is the offset from the shooter to the point, not the point itself.
    /// </summary>
    static void Shoot((GameObject shooter, IGun ray, GameObject target) d, Vec2 at)
        => StandInScene.Fire(d.ray, d.shooter, at - At(d.shooter));

    /// <summary>Player 1's still bullet.</summary>
    static void Bullet(Vec2 at)
    {
        var bullet = StandInScene.Rock(at);
        // Zero gravity keeps the rock where it was placed, and a Projectile owned by player 1
        // makes it act as a bullet.
        bullet.GetComponent<DPhysicsCircle>().gravityScale = Fix.Zero;
        bullet.AddComponent<Projectile>().ownerId = 1;
    }

    [Fact]
    public void FrozenPlayerIsHeldUntilPlayerFreezeTime()
    {
        var d = Game.Duel(); // the target is still in the air, jumping
        var body = d.target.GetComponent<PlayerBody>();
        // This jump velocity is set before the hit, so the test can check that it is kept and
        // handed back.
        body.selfImposedVelocity = V(2, 5);
        var held = At(d.target);
        Shoot(d, held);
        // After 179 ticks the target is still held, and two ticks later it is free, so the release
        // comes at about 180 ticks.
        StandInScene.Tick(179);
        Assert.True(FreezeManager.IsFrozen(d.target));
        Assert.False(body.IsEnabled());
        Assert.False(d.target.GetComponent<PlayerPhysics>().IsEnabled());
        Assert.Equal(held, At(d.target));
        Assert.True(Pc(d.target).IsInvulnerable);
        Assert.NotEmpty(Object.FindObjectsOfType<IceBlock>());
        StandInScene.Tick(2);
        Assert.False(FreezeManager.IsFrozen(d.target));
        Assert.True(body.IsEnabled());
        Assert.False(Pc(d.target).IsInvulnerable);
        // The velocity from before the hit comes back unchanged.
        Assert.Equal(V(2, 5), body.selfImposedVelocity);
        StandInScene.Tick();
        Assert.True(At(d.target).x > held.x && At(d.target).y > held.y); // the jump goes on
        // The ice block outlives the release and is gone 301 ticks after the hit.
        StandInScene.Tick(119);
        Assert.Empty(Object.FindObjectsOfType<IceBlock>());
    }

    [Fact]
    public void FrozenObjectIsHeldAndTintedUntilObjectFreezeTime()
    {
        var d = Landed();
        var rock = StandInScene.Rock(V(-3, 4));
        var col = rock.GetComponent<IPhysicsCollider>();
        col.velocity = V(1, 0);
        var sprite = rock.GetComponent<SpriteRenderer>();
        var colour = sprite.color;
        // held is read after the shot, so it is the frozen position.
        Shoot(d, At(rock));
        var held = At(rock);
        // The rock is still frozen at 230 ticks and free by 245, which is longer than a player's
        // 180.
        StandInScene.Tick(230);
        Assert.True(FreezeManager.IsFrozen(rock));
        Assert.Equal(held, At(rock));
        Assert.NotEqual(colour, sprite.color);
        var block = Object.FindObjectOfType<IceBlock>().transform.position; // drawn at the rock
        Assert.True(Vector2.Distance(block, rock.transform.position) < 0.1f);
        StandInScene.Tick(15);
        Assert.False(FreezeManager.IsFrozen(rock));
        Assert.Equal(colour, sprite.color);
        // Once free, the rock picks up its velocity of (1, 0) again and gravity pulls it down.
        Assert.True(At(rock).x > held.x && At(rock).y < held.y);
    }

    [Fact]
    public void LevelChangeReleasesEverythingAndTheNextLevelStartsClean()
    {
        var d = Landed();
        var rock = StandInScene.Rock(V(-3, 4));
        var sprite = rock.GetComponent<SpriteRenderer>();
        var colour = sprite.color;
        Shoot(d, At(rock));
        Shoot(d, At(d.target));
        StandInScene.Tick();
        // PreLevelLoad on its own has to undo both freezes at once.
        Updater.PreLevelLoad();
        Assert.False(FreezeManager.IsFrozen(d.target) || FreezeManager.IsFrozen(rock));
        Assert.True(d.target.GetComponent<PlayerBody>().IsEnabled());
        Assert.False(Pc(d.target).IsInvulnerable);
        Assert.Equal(colour, sprite.color);
        // A gravity scale of one again shows that the physics change made by the freeze was
        // undone.
        Assert.Equal(Fix.One, rock.GetComponent<IPhysicsCollider>().GetBody().gravityScale);
        d = Landed();
        Shoot(d, At(d.target));
        // One layer and a single entry after a fresh hit show that no entry carried over from the
        // last level.
        Assert.Equal(1, Entry(d.target).IceLayers);
        Assert.Single(FreezeManager.Entries);
    }

    [Fact]
    public void JumpPressesFreeTheFrozenPlayerSooner()
    {
        var d = Landed();
        var jump = Inputs(2);
        jump.jumpButton_IS_DOWN = true; // held when hit: not a press
        Shoot(d, At(d.target));
        StandInScene.Tick(5);
        // The button was already held when the hit landed, so it counted as no mash.
        Assert.Equal(0, Entry(d.target).MashCount);
        // Each round lets go for two ticks and then holds for two, which makes one fresh press per
        // round.
        for (int i = 0; i < 6; i++)
        {
            jump.jumpButton_IS_DOWN = false;
            StandInScene.Tick(2);
            jump.jumpButton_IS_DOWN = true;
            StandInScene.Tick(2);
        }
        Assert.Equal(6, Entry(d.target).MashCount);
        // The ticks add up as 5 + 6×4 + 91 = 120. The presses take off 0.15×(1 + 1.1 + … + 1.1^5)
        // ≈ 0.15×7.72 ≈ 1.16 s, which leaves about 1.84 s, or about 110 ticks.
        StandInScene.Tick(91); // 2 s in all: six presses (0.15 s, each x1.1) took 1.16 s off the 3
        Assert.False(FreezeManager.IsFrozen(d.target));
    }

    [Fact]
    public void SecondHitAddsALayerAndRefreshes()
    {
        var d = Landed();
        Shoot(d, At(d.target));
        StandInScene.Tick(120);
        // At 120 ticks the first hit still holds, and this second shot lands on the same entry.
        Shoot(d, At(d.target));
        // That is 240 ticks in all, past 180, so the target is still frozen only because the
        // second hit restarted the timer.
        StandInScene.Tick(120);
        Assert.Single(FreezeManager.Entries);
        Assert.Equal(2, Entry(d.target).IceLayers);
        Assert.True(FreezeManager.IsFrozen(d.target));
    }

    [Fact]
    public void BounceBallPlayerFreezesAsRockThatNeitherRefreshesNorMashes()
    {
        var d = Landed();
        // With a BounceBall on the player, the freeze becomes the Rock kind.
        d.target.AddComponent<BounceBall>();
        Shoot(d, At(d.target));
        var rock = Entry(d.target);
        Assert.Equal(FrozenPlayer.Kind.Rock, rock.Type);
        StandInScene.Tick(120);
        // This second hit comes at 120 ticks, and for a rock it must not restart the timer.
        Shoot(d, At(d.target));
        for (int i = 0; i < 4; i++)
        {
            // Jump alternates between down and up over four ticks, which would count as two
            // presses for an ice freeze.
            Inputs(2).jumpButton_IS_DOWN = i % 2 == 0;
            StandInScene.Tick(1);
        }
        Assert.Equal(0, rock.MashCount);
        // The total is 120 + 4 + 58 = 182 ticks from the first hit, so the target going free shows
        // the timer was never refreshed.
        StandInScene.Tick(60 - 4 + 2);
        Assert.False(FreezeManager.IsFrozen(d.target));
    }

    [Theory]
    [InlineData("Explosion")]
    [InlineData("Projectile")]
    public void LethalHitBreaksTheIceAndTheGraceKeepsThePlayerAlive(string what)
    {
        var d = Landed();
        Shoot(d, At(d.target));
        StandInScene.Tick(10);
        // The target is hit by either an explosion or a still bullet, and both are lethal.
        if (what == "Explosion") StandInScene.Explosion(At(d.target), Fix.One, 1, Fix.Zero);
        else Bullet(At(d.target));
        StandInScene.Tick();
        Assert.False(FreezeManager.IsFrozen(d.target));
        // The ice is gone one tick after the hit. The player is still active 59 ticks after it and
        // removed by 62, so the grace lasts about one second.
        StandInScene.Tick(58);
        Assert.True(d.target.activeInHierarchy);
        StandInScene.Tick(3);
        Assert.False(d.target.activeInHierarchy);
    }

    [Fact]
    public void WalkingPlayerPushesAFrozenOne()
    {
        var d = Landed();
        Shoot(d, At(d.target));
        var held = At(d.target);
        // Player 1 walks right into the frozen player for 36 ticks.
        Inputs(1).horizontal = Fix.One;
        StandInScene.Tick(36);
        Assert.True(FreezeManager.IsFrozen(d.target));
        Assert.True(At(d.target).x > held.x + Fix.One);
        // The frozen player is pushed sideways by more than one unit while its height stays the
        // same.
        Assert.Equal(held.y, At(d.target).y);
    }

    [Fact]
    public void WalkingIntoAFrozenObjectSlidesIt()
    {
        var d = Landed();
        var rock = StandInScene.Rock(V(0, 0.25));
        Shoot(d, At(rock));
        var held = At(rock);
        // Over 30 ticks with nothing touching it, the frozen rock does not move on its own.
        StandInScene.Tick(30);
        Assert.Equal(held, At(rock));
        Inputs(1).horizontal = Fix.One;
        StandInScene.Tick(30);
        Assert.True(FreezeManager.IsFrozen(rock));
        Assert.True(At(rock).x > held.x + Fix.One);
        Assert.Equal(held.y, At(rock).y);
    }

    [Fact]
    public void BulletNearbyBreaksAFrozenObjectButNotAFrozenBomb()
    {
        var d = Landed();
        var grenade = StandInScene.Grenade(V(-3, 4));
        // The grenade is the bomb in the test's name.
        Shoot(d, At(grenade));
        var rock = StandInScene.Rock(V(-6, 4));
        Shoot(d, At(rock));
        StandInScene.Tick(30);
        Assert.True(FreezeManager.IsFrozen(rock) && FreezeManager.IsFrozen(grenade));
        // Each bullet sits 0.6 to the right of its frozen object, close to it but not on it.
        Bullet(At(grenade) + V(0.6, 0));
        Bullet(At(rock) + V(0.6, 0));
        StandInScene.Tick();
        Assert.False(FreezeManager.IsFrozen(rock));
        Assert.True(FreezeManager.IsFrozen(grenade));
    }

    [Theory]
    [InlineData(1.0)]
    [InlineData(-1.0)]
    public void FrozenBlackHoleGetsAStandAWhiteHoleATrampoline(double mass)
    {
        var d = Landed();
        var hole = StandInScene.BlackHole(V(-3, 5), (Fix)mass);
        Shoot(d, At(hole.gameObject));
        // Player 3 drops from y 9 onto the frozen hole at (-3, 5).
        var jumper = PlayerHandler.SpawnPlayer(3, V(-3, 9));
        var phys = jumper.GetComponent<PlayerPhysics>();
        Fix top = Fix.Zero;
        // top keeps the highest y the jumper reaches over 120 ticks and is updated after each
        // tick.
        for (int i = 0; i < 120; i++, top = Fix.Max(top, At(jumper).y)) StandInScene.Tick();
        if (mass > 0) Assert.NotNull(phys.getAttachedGround().GetComponent<Boulder>()); // stands on the ice
        else Assert.True(top > (Fix)12); // landed at 7.5 and was thrown up
    }
}
