using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.FreezeRay.Combos;
using UnityEngine;
using Xunit;
using static Game;

public class RayBeamTests
{
    static GameObject Shoot(string ability, Vec2 at, Vec2 dir)
    {
        var gun = StandInScene.RayUser(ability, at);
        bool fired = false;
        // The shot starts 0.8 units along the normalized aim, so aiming (1, 0.25) from (-0.8, 0.8)
        // starts at about (-0.02, 0.99).
        gun.Shoot(at + Vec2.NormalizedSafe(dir) * (Fix)0.8, dir, ref fired, 1, false);
        // The gun's GameObject is returned so callers can check its scale and whether it is still
        // active.
        return ((Component)gun).gameObject;
    }

    /// <summary>
    /// Scale is cast from Fix to double so the asserts can compare with a decimal precision.
    /// </summary>
    static double Scale(GameObject go) => (double)go.GetComponent<FixTransform>().Scale;

    [Fact]
    public void GrowRayBouncesOffAFrozenBlockAndGrowsWhatItHitsMore()
    {
        var (shooter, ray, target) = Duel();
        StandInScene.Fire(ray, shooter, V(1, 0));
        var third = PlayerHandler.SpawnPlayer(3, V(-2, 2.5));
        Shoot("Grow", V(-0.8, 0.8), V(1, 0.25));
        var glow = Object.FindObjectOfType<RayGlowLine>().transform.position; // the boosted segment, ice to third
        Assert.InRange(glow.x, -2f, 3f);
        Assert.InRange(glow.y, 0.5f, 2.5f);
        StandInScene.Tick();
        Assert.True(FreezeManager.IsFrozen(target));
        // The frozen target is not scaled; only the third player, behind the bounce, grows, by
        // 1.25 × 1.5 = 1.875.
        Assert.Equal(1.0, Scale(target), 3);
        Assert.Equal(1.25 * 1.5, Scale(third), 3);
    }

    /// <summary>A corridor between a floor (top at y 0) and a ceiling (bottom at y 4), both iced by the Freeze Ray.</summary>
    static void Corridor(int layers)
    {
        NewLevel();
        StandInScene.Platform(V(10, -0.75), V(12, 0.5));
        StandInScene.Platform(V(10, 4.75), V(12, 0.5));
        var icer = PlayerHandler.SpawnPlayer(1, V(-1, 2));
        var ray = StandInScene.Equip(icer, "Freeze Ray");
        // Each pass ices the floor and then the ceiling, so both surfaces always get the same
        // number of layers.
        for (int i = 0; i < layers; i++)
        {
            StandInScene.Fire(ray, icer, V(0, -1));
            StandInScene.Fire(ray, icer, V(0, 1));
        }
    }

    // From (0,2) down-right the ray meets the ice at x 2, 5.9, 9.8 and 13.6: a target at x 4 is hit after one bounce,
    // at 8 after two, at 12 after three; the fourth meeting stops the ray, so one at 16 is never hit.
    [Theory]
    [InlineData(1, 4, 1.5)]
    [InlineData(2, 4, 1.8)]
    [InlineData(3, 4, 2.0)]
    [InlineData(1, 8, 2.25)]
    [InlineData(1, 12, 3.375)]
    [InlineData(2, 12, 4.0)]
    [InlineData(1, 16, 0.0)]
    public void BoostGrowsPerLayerAndBounceUpToX4AndThreeBounces(int layers, double x, double boost)
    {
        Corridor(layers);
        var target = PlayerHandler.SpawnPlayer(2, V(x, x == 8 ? 1.8 : x == 12 ? 2.3 : 2));
        var gun = Shoot("Grow", V(-0.6, 2.6), V(1, -1));
        StandInScene.Tick();
        // A boost of 0 marks a miss, so the target keeps scale 1; otherwise it is Grow's 1.25
        // times the boost, so two layers at x 12 give 1.25 × 4.0 = 5.0.
        Assert.Equal(boost == 0 ? 1 : 1.25 * boost, Scale(target), 3);
        // The shooter, shown as a gun, must not be scaled by its own bounced shot.
        Assert.Equal(1.0, Scale(gun), 3);
    }

    // Blink shot straight down at the iced floor: the shooter, hidden from its own ray, is blinked by the bounce.
    [Fact]
    public void ABouncedRayPassingTheShooterTurnsToThem()
    {
        Corridor(1);
        var gun = StandInScene.RayUser("Blink", V(0, 2));
        var go = ((Component)gun).gameObject;
        go.AddComponent<PlayerBody>(); // the player turned gun keeps its body
        go.AddComponent<PlayerPhysics>();
        bool fired = false;
        gun.Shoot(V(0, 1.2), V(0, -1), ref fired, 1, false);
        Assert.False(go.activeSelf);
    }

    /// <summary>
    /// Subtracting 1 leaves the original out, so only copies whose names begin with the original's
    /// are counted; with no match at all the result is -1.
    /// </summary>
    static int Copies(string name) => Object.FindObjectsOfType<FixTransform>().Count(t => t.name.StartsWith(name)) - 1;

    static GameObject Thing(string layer, Vec2 at)
    {
        var go = new GameObject("Thing");
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<FixTransform>().position = at;
        // With no gravity the thing stays where it was placed, in the ray's path.
        go.AddComponent<DPhysicsCircle>().gravityScale = Fix.Zero;
        return go;
    }

    // Ice immunity: a frozen player hit by each ray, and a bodiless gun fired from inside an iced platform.
    [Theory]
    [InlineData("Grow")]
    [InlineData("Shrink")]
    [InlineData("Duplicator")]
    [InlineData("Blink")]
    public void TheIceItselfIsNotScaledClonedOrBlinked(string ability)
    {
        var (shooter, ray, target) = Duel();
        StandInScene.Fire(ray, shooter, V(1, 0));
        StandInScene.Fire(ray, shooter, V(0, -1)); // ices the duel's own floor
        Shoot(ability, V(-0.8, 0.8), V(1, 0.25));
        var gun = StandInScene.Equip(shooter, ability);
        bool fired = false;
        gun.Shoot(V(2, -1), V(1, 0), ref fired, 1, false);
        StandInScene.Tick();
        var ground = Object.FindObjectsOfType<StickyRoundedRectangle>().First(p => p.name == "Platform");
        Assert.True(target.activeSelf && ground.gameObject.activeSelf);
        Assert.Equal(1.0, Scale(target), 3);
        Assert.Equal(1.0, Scale(ground.gameObject), 3);
        // Neither a copy of Player2 nor a boulder may appear from any ray meeting ice.
        Assert.Equal(0, Copies("Player2") + Object.FindObjectsOfType<Boulder>().Length);
    }

    // A player turned gun fires from inside the iced floor: the boosted shot hits the shooter.
    [Theory]
    [InlineData("Grow", 1.875)]
    [InlineData("Shrink", 1 / 1.875)]
    [InlineData("Duplicator", 1.0)]
    [InlineData("Blink", 1.0)]
    public void FiringFromInsideIceHitsTheShooter(string ability, double scale)
    {
        Corridor(1);
        var gun = Shoot(ability, V(0, -0.75), V(1, 0));
        StandInScene.Tick();
        Assert.Equal(scale, Scale(gun), 3);
        if (ability == "Duplicator") Assert.Equal(12, Copies(ability));
        Assert.Equal(ability != "Blink", gun.activeSelf);
    }

    // Transpiled counts (players 4, items their own 2, bodies 3) times the x1.5 boost, then the postfix's extra
    // round for players and bodies; a target at x 1 is hit before the bounce (plain 4).
    [Theory]
    [InlineData("Player", 4, 12)]
    [InlineData("Player", 1, 4)]
    [InlineData("Projectile", 4, 3)]
    [InlineData("RigidBodyAffector", 4, 10)]
    public void CloneRayAfterABounceMakesMoreClones(string layer, double x, int clones)
    {
        Corridor(1);
        var y = x == 1 ? 1 : 2;
        var target = layer == "Player" ? PlayerHandler.SpawnPlayer(2, V(x, y)) : Thing(layer, V(x, y));
        if (layer == "Projectile") target.AddComponent<Item>();
        Shoot("Duplicator", V(-0.6, 2.6), V(1, -1));
        Assert.Equal(clones, Copies(target.name));
        Assert.True(Logged("Klon sayisi yamasi: 3 yer"));
    }

    [Fact]
    public void BlinkAfterABounceLastsLonger()
    {
        Corridor(1);
        var target = PlayerHandler.SpawnPlayer(2, V(4, 2));
        Shoot("Blink", V(-0.6, 2.6), V(1, -1));
        StandInScene.Tick(85);
        Assert.False(target.activeSelf); // 1 s for a player, x1.5
        StandInScene.Tick(10);
        Assert.True(target.activeSelf);
    }

    // --- beams ---

    static DetPhysics.BeamBody Body(int i) => DetPhysics.Get().beamBodies[i];

    /// <summary>
    /// GetField on the runtime type finds only that type's own non-public instance fields, not a
    /// base class's private ones, and returns null for a wrong name, so GetValue then throws.
    /// </summary>
    static object Private(object o, string field) =>
        o.GetType().GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(o);

    /// <summary>The duel's second player takes up a beam aimed along dir, the ability button held.</summary>
    static Beam Beamer(GameObject player, Vec2 dir)
    {
        StandInScene.RayAbilities(); // the duplicator holds the boulder that bridges are made of
        var beam = player.AddComponent<Beam>();
        beam.direction = Vec2.NormalizedSafe(dir);
        beam.Fire(new PlayerInfo { playerId = 2 });
        // The button is held after firing so the beam keeps charging instead of being released at
        // once.
        Button(true);
        return beam;
    }

    /// <summary>
    /// Beamer always fires as player 2, so this is the only input that has to be held or released.
    /// </summary>
    static void Button(bool down) => PlayerHandler.Get().GetPlayer(2).StandInInputs.firstAbilityButton_IS_DOWN = down;

    /// <summary>
    /// Only boulders on an ice platform count as bridges, so other boulders do not change the
    /// count.
    /// </summary>
    static Boulder[] Bridges() => Object.FindObjectsOfType<Boulder>()
        .Where(b => b.GetComponent<StickyRoundedRectangle>().platformType == PlatformType.ice).ToArray();

    [Fact]
    public void FreezingAFiringBeamLeavesAnIceBridgeAlongIt()
    {
        var (shooter, ray, target) = Duel();
        StandInScene.Platform(V(3, 6.75), V(2, 0.5));
        var beam = Beamer(target, V(0, 1));
        StandInScene.Tick(40);
        var seg = Body(0);
        StandInScene.Fire(ray, shooter, V(1, 0));
        Assert.True(FreezeManager.IsFrozen(target));
        var bridge = Assert.Single(Bridges());
        // This is the midpoint of the first beam segment: its start plus half its length along its
        // direction.
        var mid = seg.position + seg.direction * (seg.distance / (Fix)2);
        Assert.True(bridge.gameObject.activeInHierarchy);
        Assert.True((double)Vec2.Magnitude(bridge.GetComponent<FixTransform>().position - mid) < 0.05);
    }

    /// <summary>A wall right of the duel, its face at x 7.25, iced layers times by the Freeze Ray over the target's head.</summary>
    static void IcedWall(GameObject shooter, IGun ray, int layers)
    {
        StandInScene.Platform(V(8, 3), V(0.5, 4));
        for (int i = 0; i < layers; i++) StandInScene.Fire(ray, shooter, V(1, 0.5));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1.5)]
    [InlineData(2, 1.8)]
    public void BeamReflectsOffIceWithTheLayersBoost(int layers, double scale)
    {
        var (shooter, ray, target) = Duel();
        IcedWall(shooter, ray, layers);
        Beamer(target, V(1, 1));
        StandInScene.Tick(40);
        var reflected = (bool[])Private(DetPhysics.Get(), "beamIsReflected");
        Assert.Equal(layers > 0, reflected[0]);
        // Without ice there is no reflected leg, so there is no second body to check.
        if (layers == 0) return;
        Assert.Equal(7.25, (double)(Body(0).position + Body(0).direction * Body(0).distance).x, 2);
        // The reflected leg carries the first leg's id negated, which ties the two bodies
        // together.
        Assert.Equal(-Body(0).id, Body(1).id);
        // Aim (1, 1) reflected off a vertical face flips only x: (-0.7071, 0.7071), with 0.7071
        // being 1/√2.
        Assert.Equal(-0.7071, (double)Body(1).direction.x, 3);
        Assert.Equal(0.7071, (double)Body(1).direction.y, 3);
        // The reflected leg takes the same per-layer boost as the rays: 1.5 for one layer, 1.8 for
        // two.
        Assert.Equal(scale, (double)Body(1).scale, 3);
    }

    [Fact]
    public void BridgesOnEveryLegStandUntilTheIceEnds()
    {
        var (shooter, ray, target) = Duel();
        IcedWall(shooter, ray, 1);
        Beamer(target, V(1, 1));
        StandInScene.Tick(40);
        StandInScene.Fire(ray, shooter, V(1, 0));
        Assert.Equal(2, Bridges().Length);
        StandInScene.Tick(170); // BeamFrozenTime 3 s
        Assert.Equal(2, Bridges().Length);
        StandInScene.Tick(15);
        Assert.False(FreezeManager.IsFrozen(target));
        Assert.Empty(Bridges());
    }

    [Fact]
    public void AChargingBeamThawsIntoAnOverchargedBeam()
    {
        var (shooter, ray, target) = Duel();
        StandInScene.Audio(1f, 1f);
        var beam = Beamer(target, V(0, 1));
        StandInScene.Tick(10);
        var loading = ((InterruptableAudio)Private(beam, "loadingSound")).source;
        Assert.True(loading.isPlaying);
        StandInScene.Fire(ray, shooter, V(1, 0));
        Assert.False(loading.isPlaying);
        Button(false); // the player lets go
        StandInScene.Tick(140); // BeamMeltTime 2.5 s
        // Still creating after 140 ticks, so the thaw has not yet happened.
        Assert.Equal(BeamState.CreatingBeam, Private(beam, "state"));
        StandInScene.Tick(20);
        Assert.False(FreezeManager.IsFrozen(target));
        Assert.Equal(BeamState.ContinuousBeam, Private(beam, "state"));
        var early = (double)Body(0).scale;
        StandInScene.Tick(40);
        Assert.Equal(BeamState.ContinuousBeam, Private(beam, "state"));
        Assert.InRange((double)Body(0).scale, early + 0.5, 2.5); // 1 -> 2.5 over 1.5 s
        Button(true); // the overcharge ends it even if held
        StandInScene.Tick(45);
        Assert.Equal(BeamState.ShrinkingBeam, Private(beam, "state"));
    }
}
