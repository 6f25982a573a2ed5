// Stand-in for Bopl Battle's Assembly-CSharp: ability lists, the ability-select grid, localisation, audio, camera
// and sprite animation. Not the game's code; written from Freeze Ray Plus's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public partial class NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}

public partial class NamedSpriteList
{
    public List<NamedSprite> sprites = new List<NamedSprite>();
    public int IndexOf(string name) => sprites.FindIndex(s => s.name == name);
}

public partial class SteamManager
{
    public static SteamManager instance;
    public NamedSpriteList abilityIcons;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;
}

public partial class AbilityGridEntry
{
    public RectTransform rectTrans;
    public NamedSprite ability; // stand-in: the ability shown in this slot
}

// Builds one entry per ability of SteamManager.instance.abilityIcons, `columns` per row, on its own RectTransform.
public partial class AbilityGrid
{
    public int columns = 5;
    public RectTransform selectionCircle;
    public float selectedScale = 1.2f, nonSelectedScale = 0.9f;
    public int SelectedIcon { get; set; }
    private AbilityGridEntry[] grid;
    private int rows;
    private float entrySize = 100f;
    internal bool usesKeyboardAndMouse = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        var list = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
        var area = transform as RectTransform;
        if (list == null || list.sprites.Count == 0 || area == null) return;
        if (area.rect.width <= 0f) area.sizeDelta = new Vector2(1000f, 800f);
        int n = list.sprites.Count;
        rows = (n + columns - 1) / columns;
        grid = new AbilityGridEntry[n];
        for (int i = 0; i < n; i++)
        {
            var rt = NewRect("Entry" + i, area);
            rt.anchoredPosition = new Vector2(i % columns * entrySize, -(i / columns) * entrySize);
            var e = rt.gameObject.AddComponent<AbilityGridEntry>();
            e.rectTrans = rt;
            e.ability = list.sprites[i];
            grid[i] = e;
        }
        selectionCircle = NewRect("SelectionCircle", area);
    }

    RectTransform NewRect(string name, RectTransform parent)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(entrySize, entrySize);
        return rt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init() => SelectedIcon = 0;
}

public partial class LocalizationTable
{
    /// <summary>
    /// Returns the English text unchanged for every language, so lang is ignored here, unlike the
    /// game's table, which looks the text up for the chosen language.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText(string enText, Language lang) => enText;
}

public partial class AudioManager
{
    public class Sound { public string name; public AudioClip clip; }

    private static AudioManager instance;
    public Sound[] sounds = new Sound[0];
    public float sfxVolume = 1f;
    internal float currentMasterVolume = 1f;
    public readonly List<string> played = new List<string>(); // stand-in: names played, in order
    InterruptableAudio lastInterruptable;
    int interruptablePlays;

    public static AudioManager Get() => instance;
    void Awake() => instance = this;

    /// <summary>
    /// Only records the name in played. This stub plays no clip and ignores sfxVolume and the
    /// sounds array, unlike the game's AudioManager, which plays the named sound.
    /// </summary>
    public void Play(string soundName) => played.Add(soundName);

    // Stand-in: the way a beam plays its loading sound.
    public void Play(InterruptableAudio audio)
    {
        lastInterruptable = audio;
        audio.timesPlayed = ++interruptablePlays;
        if (audio.source != null) audio.source.Play();
    }

    public int TimesSoundsPlayed(InterruptableAudio audio) => audio == lastInterruptable ? interruptablePlays : -1;
}

public partial class InterruptableAudio
{
    public AudioSource source;
    public int timesPlayed;
}

public partial class ShakableCamera
{
    public float trauma;
    public void AddTrauma(float amount) => trauma = Mathf.Clamp01(trauma + amount);
}

// Plays an animation for a short while, then runs its action.
public partial class SpriteAnimator
{
    public SpriteRenderer spriteRen;
    public Fix animationLength = (Fix)0.3;
    System.Action then;
    Fix left;

    public void beginAnimThenDoAction(object animation, System.Action action)
    {
        if (spriteRen == null) spriteRen = GetComponent<SpriteRenderer>();
        then = action;
        left = animationLength;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (then == null) return;
        left -= simDeltaTime;
        if (left > Fix.Zero) return;
        var a = then;
        then = null;
        a();
    }
}
