/*
 * Tests the plugin's setup and the Freeze Ray's basic effects. The ray must be added to the main
 * ability list exactly once, across scene loads and new managers. Its icon comes from a file in
 * icons or, failing that, a placeholder matched to an existing template. It freezes players,
 * crossed beams and water, and draws with icy copies of particles. The icon test writes a small
 * PNG by hand with Png and Chunk, then forces a rebuild through Rebuilt.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx.Logging;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class PluginTests
{
    /// <summary>
    /// demo true picks a list whose name contains "demo", false one whose name does not; First
    /// throws if none matches.
    /// </summary>
    static NamedSpriteList List(bool demo) =>
        Resources.FindObjectsOfTypeAll<NamedSpriteList>().First(l => l.name.Contains("demo") == demo);

    static Color Tint(ParticleSystem p) => p.GetComponent<ParticleSystemRenderer>().sharedMaterial.GetColor("_Color");

    /// <summary>
    /// Returns every Freeze Ray entry, so a duplicate shows up as a second element.
    /// </summary>
    static NamedSprite[] Rays(NamedSpriteList list) => list.sprites.Where(s => s.name == "Freeze Ray").ToArray();

    [Fact]
    public void PluginLoadsAndAddsTheFreezeRayOnce()
    {
        Game.NewLevel();
        Assert.True(Game.Logged("yuklendi"));
        Assert.DoesNotContain(ManualLogSource.LinesStandIn, l => l.text.Contains("Patch uygulanamadi"));

        var main = List(false);
        var steam = SteamManager.instance.gameObject;
        // The state that must hold after every step below: one ray in the main list, Grow still
        // there, none in the demo list, and a ray prefab carrying an IGun but no ShootScaleChange.
        void Once()
        {
            var ray = Assert.Single(Rays(main)).associatedGameObject;
            Assert.True(main.IndexOf("Grow") >= 0);
            Assert.Empty(Rays(List(true)));
            Assert.Null(ray.GetComponent<ShootScaleChange>());
            Assert.NotNull(ray.GetComponent<IGun>());
        }
        Once();
        // A scene load, a new SteamManager and a new AbilityGrid could each add the ray again, so
        // each is followed by the same check.
        SceneManager.LoadSceneStandIn("Level");
        Once();
        Object.DontDestroyOnLoad(Object.Instantiate(steam)); // a new SteamManager wakes with the same list
        Once();
        new GameObject("Grid", typeof(RectTransform)).AddComponent<AbilityGrid>();
        Once();

        // The table gives the German name for the ray and falls back to the key for a language
        // value one past the enum's last. It also returns Grow unchanged for Grow.
        var table = ScriptableObject.CreateInstance<LocalizationTable>();
        Assert.Equal("Gefrierstrahl", table.GetText("Freeze Ray", Language.DE));
        Assert.Equal("Freeze Ray", table.GetText("Freeze Ray", (Language)System.Enum.GetValues(typeof(Language)).Length)); // a newer language
        Assert.Equal("Grow", table.GetText("Grow", Language.DE));
    }

    // The built ray is gone (its prefab destroyed, its entry dropped): the next scene load builds it again.
    static Sprite Rebuilt()
    {
        var main = List(false);
        var entry = Rays(main).Single();
        // Destroying the prefab and removing its entry makes the next scene load build a new ray,
        // whose sprite is returned.
        Object.Destroy(entry.associatedGameObject);
        main.sprites.Remove(entry);
        SceneManager.LoadSceneStandIn("Level");
        return Rays(main).Single().sprite;
    }

    [Fact]
    public void IconIsTheFileInIconsElseAPlaceholderShapedLikeTheTemplates()
    {
        Game.NewLevel();
        var template = List(false).sprites.First(s => s.name == "Grow").sprite;
        string dir = Path.Combine(Path.GetDirectoryName(typeof(MiraVia.Plugin).Assembly.Location), "icons");
        // Notes whether the directory existed, so the finally block deletes it only if this test
        // created it.
        bool made = !Directory.Exists(dir);
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "FreezeRay.png");
        try
        {
            // An 8 by 4 icon of one colour, so pixel 31 is the last of its 32. Its pixels per unit
            // is scaled by 8/64, so it spans the same width as the 64-pixel template.
            File.WriteAllBytes(file, Png(8, 4, 255, 0, 128));
            var icon = Rebuilt();
            Assert.Equal((8, 4), (icon.texture.width, icon.texture.height));
            Assert.Equal(new Color32(255, 0, 128, 255), icon.texture.GetPixels32()[31]);
            Assert.Equal(template.pixelsPerUnit * 8 / 64, icon.pixelsPerUnit, 3);
        }
        finally
        {
            File.Delete(file);
            if (made) Directory.Delete(dir);
        }
        // With the file deleted, the rebuild falls back to a 64 by 64 square of one colour that
        // copies the template's rect, pivot and pixels per unit.
        var square = Rebuilt();
        Assert.Equal((64, 64), (square.texture.width, square.texture.height));
        Assert.All(square.texture.GetPixels32(), p => Assert.Equal(new Color32(140, 217, 255, 255), p));
        Assert.Equal(template.rect, square.rect);
        Assert.Equal(template.pivot, square.pivot);
        Assert.Equal(template.pixelsPerUnit, square.pixelsPerUnit);
    }

    /// <summary>
    /// Builds a w by h image of one opaque colour as a PNG: each row is a 0 filter byte followed by
    /// four bytes per pixel, zlib-compressed, then wrapped in IHDR, IDAT and IEND chunks after the
    /// signature.
    /// </summary>
    static byte[] Png(int w, int h, byte r, byte g, byte b)
    {
        var raw = new MemoryStream();
        // leaveOpen true keeps raw readable after the zlib stream is disposed, which flushes it.
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                for (int x = 0; x < w; x++) z.Write(new byte[] { r, g, b, 255 });
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // w and h are each cast to a single byte, so both must be under 256.
        Chunk(png, "IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, 8, 6, 0, 0, 0 });
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        // The checksum covers the four type characters and the data but not the length, computed
        // bit by bit as the standard CRC-32.
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        crc = ~crc;
        // The big-endian length counts only the data bytes.
        foreach (uint v in new[] { (uint)data.Length })
            s.Write(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        s.Write(body);
        s.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
    }

    [Fact]
    public void FreezeRayFreezesThePlayerItHits()
    {
        // The shot goes along +x from the shooter toward the duel's target, and one tick applies
        // it.
        var (shooter, ray, target) = Game.Duel();
        StandInScene.Fire(ray, shooter, Game.V(1, 0));
        StandInScene.Tick();
        Assert.True(FreezeManager.IsFrozen(target));
        // A frozen player's body is disabled as well as flagged frozen.
        Assert.False(target.GetComponent<PlayerBody>().IsEnabled());
    }

    [Fact]
    public void RayFreezesWaterAndCrossedBeamsAndIsDrawnIcy()
    {
        // A beam crossing the ray above the target: the beam's player freezes.
        var (shooter, ray, target) = Game.Duel();
        var beam = target.AddComponent<Beam>();
        beam.direction = Game.V(0, 1);
        // Player 2's ability button is held before the beam fires, and 40 ticks pass before the
        // ray is shot up-right across it.
        PlayerHandler.Get().GetPlayer(2).StandInInputs.firstAbilityButton_IS_DOWN = true;
        beam.Fire(new PlayerInfo { playerId = 2 });
        StandInScene.Tick(40);
        StandInScene.Fire(ray, shooter, Game.V(1, 1));
        Assert.True(FreezeManager.IsFrozen(target));

        // Drawn with icy copies of the template's particles; the template keeps its colours.
        var drawn = Object.FindObjectsOfType<ParticleSystem>();
        // Every particle system in the scene must be bluer than red, in start colour and in
        // material tint. Grow's template particles keep their own colours, so the ray draws with
        // copies rather than edited templates.
        Assert.NotEmpty(drawn);
        Assert.All(drawn, p => Assert.True(p.main.startColor.color.b > p.main.startColor.color.r));
        Assert.All(drawn, p => Assert.True(Tint(p).b > Tint(p).r));
        var grow = List(false).sprites.First(s => s.name == "Grow").associatedGameObject.GetComponent<ShootScaleChange>();
        Assert.Equal(new Color(1f, 0.5f, 0.1f), grow.RaycastParticlePrefab.main.startColor.color);
        Assert.Equal(new Color(1f, 0.5f, 0.1f), Tint(grow.RaycastParticlePrefab));
        Assert.Equal(new Color(1f, 0.8f, 0.2f), grow.rayHitParticle.main.startColor.color);

        // Straight down into the water: a slippery floe at the water line.
        Game.NewLevel();
        // Fired straight down from (5, 0) over water, the ray leaves one slippery platform centred
        // at x 5, whose closest point lies between y -10 and -9.5.
        StandInScene.Water();
        var diver = PlayerHandler.SpawnPlayer(1, Game.V(5, 0));
        StandInScene.Fire(StandInScene.Equip(diver, "Freeze Ray"), diver, Game.V(0, -1));
        StandInScene.Tick();
        var floe = Assert.Single(Object.FindObjectsOfType<StickyRoundedRectangle>(), p => p.platformType == PlatformType.SLIPPERY);
        Assert.Equal(5.0, (double)floe.GetComponent<FixTransform>().position.x, 2);
        Assert.InRange((double)floe.GetClosestPoint(Game.V(5, 0)).y, -10.0, -9.5);
    }
}
