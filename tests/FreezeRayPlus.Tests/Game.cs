using BepInEx.Bootstrap;
using BepInEx.Logging;
using BoplFixedMath;
using UnityEngine;

// Harmony's patches and the mod's registries are process-wide: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game around the tests: BepInEx loads the plug-in once, each test starts from a level load.</summary>
static class Game
{
    /// <summary>
    /// The plug-in and its patches live for the whole process, so it is loaded only on the first
    /// call; later calls only reset the level.
    /// </summary>
    static bool loaded;

    public static void NewLevel()
    {
        if (!loaded)
        {
            Chainloader.LoadPlugin(typeof(MiraVia.Plugin).Assembly.Location);
            StandInScene.AbilityLists();
            loaded = true;
        }
        StandInScene.LoadLevel();
    }

    public static Vec2 V(double x, double y) => new Vec2((Fix)x, (Fix)y);

    /// <summary>Two players on a platform, the first holding the Freeze Ray.</summary>
    public static (GameObject shooter, IGun ray, GameObject target) Duel()
    {
        NewLevel();
        StandInScene.Platform(V(0, -1), V(8, 0.5));
        var shooter = PlayerHandler.SpawnPlayer(1, V(-3, 0.5));
        var target = PlayerHandler.SpawnPlayer(2, V(3, 0.5));
        StandInScene.Tick();
        return (shooter, StandInScene.Equip(shooter, "Freeze Ray"), target);
    }

    /// <summary>
    /// Nothing here clears the captured lines, so this also finds text logged during earlier tests.
    /// </summary>
    public static bool Logged(string text) => ManualLogSource.LinesStandIn.Exists(l => l.text.Contains(text));
}
