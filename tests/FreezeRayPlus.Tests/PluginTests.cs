using System.Linq;
using BepInEx.Logging;
using MiraVia.Abilities.FreezeRay;
using Xunit;

public class PluginTests
{
    [Fact]
    public void FreezeRayFreezesThePlayerItHits()
    {
        var (shooter, ray, target) = Game.Duel();
        StandInScene.Fire(ray, shooter, Game.V(1, 0));
        StandInScene.Tick();
        Assert.True(FreezeManager.IsFrozen(target));
        Assert.False(target.GetComponent<PlayerBody>().IsEnabled());
    }
}
