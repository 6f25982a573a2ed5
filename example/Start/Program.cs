// The start: does the host's part. BepInEx loads the plug-in, then the game sets up its ability list, two
// players on a platform, and player 1 fires the Freeze Ray at player 2 while the game ticks.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BoplFixedMath;

Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "FreezeRayPlus.dll"));
var abilities = StandInScene.AbilityLists();
Console.WriteLine("Ability list: " + string.Join(", ", abilities.sprites.ConvertAll(s => s.name)));

StandInScene.LoadLevel();
StandInScene.Platform(new Vec2(Fix.Zero, (Fix)(-1)), new Vec2((Fix)8, (Fix)0.5));
var p1 = PlayerHandler.SpawnPlayer(1, new Vec2((Fix)(-3), (Fix)0.5));
var p2 = PlayerHandler.SpawnPlayer(2, new Vec2((Fix)3, (Fix)0.5));
StandInScene.Tick();

StandInScene.Fire(StandInScene.Equip(p1, "Freeze Ray"), p1, new Vec2(Fix.One, Fix.Zero));
var body = p2.GetComponent<PlayerBody>();
bool wasFrozen = false;
for (int tick = 1; tick <= 600; tick++)
{
    StandInScene.Tick();
    bool frozen = !body.IsEnabled();
    if (frozen && !wasFrozen) Console.WriteLine($"tick {tick}: player 2 is frozen (invulnerable: {p2.GetComponent<PlayerCollision>().IsInvulnerable})");
    if (!frozen && wasFrozen) { Console.WriteLine($"tick {tick}: player 2 is free again"); break; }
    wasFrozen = frozen;
}
