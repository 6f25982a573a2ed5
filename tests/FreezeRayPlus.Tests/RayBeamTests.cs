using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
using Xunit;
using static Game;

public class RayBeamTests
{
    static GameObject Shoot(string ability, Vec2 at, Vec2 dir)
    {
        var gun = StandInScene.RayUser(ability, at);
        bool fired = false;
        gun.Shoot(at + Vec2.NormalizedSafe(dir) * (Fix)0.8, dir, ref fired, 1, false);
        return ((Component)gun).gameObject;
    }

    static double Scale(GameObject go) => (double)go.GetComponent<FixTransform>().Scale;

    [Fact]
    public void GrowRayBouncesOffAFrozenBlockAndGrowsWhatItHitsMore()
    {
        var (shooter, ray, target) = Duel();
        StandInScene.Fire(ray, shooter, V(1, 0));
        var third = PlayerHandler.SpawnPlayer(3, V(-2, 2.5));
        Shoot("Grow", V(-0.8, 0.8), V(1, 0.25));
        StandInScene.Tick();
        Assert.True(FreezeManager.IsFrozen(target));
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
        Assert.Equal(boost == 0 ? 1 : 1.25 * boost, Scale(target), 3);
        Assert.Equal(1.0, Scale(gun), 3);
    }

    static int Copies(string name) => Object.FindObjectsOfType<FixTransform>().Count(t => t.name.StartsWith(name)) - 1;

    static GameObject Thing(string layer, Vec2 at)
    {
        var go = new GameObject("Thing");
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<FixTransform>().position = at;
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

    // Transpiled counts (players 4, items their own, bodies 3) times the boost, and the postfix's extra round.
    [Theory]
    [InlineData("Player", 1, 4, 12)]
    [InlineData("Player", 1, 1, 4)]
    [InlineData("Projectile", 1, 4, 3)]
    [InlineData("RigidBodyAffector", 1, 4, 10)]
    public void CloneRayAfterABounceMakesMoreClones(string layer, int layers, double x, int clones)
    {
        Corridor(layers);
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
}
