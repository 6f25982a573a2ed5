// Stand-in for Bopl Battle's scenes: the ability-select grid with many abilities, the game's audio manager and
// a loose rock, for the start and the tests. Not the game's code.
using BoplFixedMath;
using UnityEngine;

public static partial class StandInScene
{
    /// <summary>The ability-select grid opened over a list of that many abilities (Awake, then Init).</summary>
    public static AbilityGrid AbilityGrid(int abilities, bool keyboardAndMouse = true)
    {
        var steam = SteamManager.instance;
        var list = steam.abilityIcons;
        var many = ScriptableObject.CreateInstance<NamedSpriteList>();
        for (int i = 0; i < abilities; i++) many.sprites.Add(list.sprites[i % list.sprites.Count]);
        steam.abilityIcons = many;
        var go = new GameObject("AbilityGrid", typeof(RectTransform));
        ((RectTransform)go.transform).sizeDelta = new Vector2(1000f, 800f);
        var grid = go.AddComponent<AbilityGrid>();
        steam.abilityIcons = list;
        grid.usesKeyboardAndMouse = keyboardAndMouse;
        grid.Init();
        return grid;
    }

    /// <summary>The game's audio manager at these settings.</summary>
    public static AudioManager Audio(float sfx, float master)
    {
        var am = new GameObject("AudioManager").AddComponent<AudioManager>();
        am.sfxVolume = sfx;
        am.currentMasterVolume = master;
        return am;
    }

    /// <summary>A thrown rock (Projectile layer) with a body and a sprite.</summary>
    public static GameObject Rock(Vec2 position)
    {
        var go = new GameObject("Rock");
        go.layer = LayerMask.NameToLayer("Projectile");
        go.AddComponent<FixTransform>().position = position;
        go.AddComponent<DPhysicsCircle>().radius = (Fix)0.5;
        go.AddComponent<BoplBody>();
        go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
        return go;
    }
}
