/*
 * Injects custom abilities into the game's ability lists. Each registered CustomAbility is built
 * once by cloning the first list entry that its IsTemplate accepts. It is then appended to every
 * non-demo NamedSpriteList that already holds that template. EnsureRegistered can be called
 * repeatedly and runs from plugin start, scene loads, SteamManager.Awake and before
 * AbilityGrid.Awake, so abilities appear whichever list loads first. Ability names are also
 * matched case-insensitively in LocalizationTable.GetText, which then returns the ability's own
 * translation or its English name instead of the game's lookup.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Describes one custom ability; the first block of fields is filled by the registering code,
    /// while Prefab, Icon, IsOffensive and the template fields are set by Build.
    /// </summary>
    internal class CustomAbility
    {
        public string Name;
        public string IconFile;
        public System.Func<NamedSprite, bool> IsTemplate;
        public System.Action<GameObject, NamedSprite> Setup;

        public Dictionary<Language, string> Translations = new Dictionary<Language, string>();
        public Color PlaceholderColor = Color.white;

        public GameObject Prefab;
        public Sprite Icon;
        public bool IsOffensive;
        /// <summary>
        /// TemplateName and TemplateSource record which entry was cloned, letting ContainsTemplate
        /// match a list by either the entry name or the shared GameObject.
        /// </summary>
        internal string TemplateName;
        internal GameObject TemplateSource;
        /// <summary>
        /// Set when cloning or Setup throws; a failed ability is never rebuilt, so it is never
        /// added to any list.
        /// </summary>
        internal bool BuildFailed;
    }

    internal static class AbilityRegistry
    {
        private static readonly List<CustomAbility> abilities = new List<CustomAbility>();

        public static IReadOnlyList<CustomAbility> All => abilities;

        /// <summary>
        /// With duplicate names both entries stay in the list, but the lookup used for translation
        /// points at the last one added.
        /// </summary>
        public static void Add(CustomAbility ability)
        {
            abilities.Add(ability);
            byLowerName[ability.Name.ToLowerInvariant()] = ability;
        }

        /// <summary>
        /// Returns false for null or unknown text so the game's own table is used; for a known
        /// ability name it returns true with that language's translation, falling back to the
        /// English text when the language has none.
        /// </summary>
        public static bool TryTranslate(string enText, Language lang, out string result)
        {
            result = null;
            if (enText == null || !byLowerName.TryGetValue(enText.ToLowerInvariant(), out var ability)) return false;
            if (!ability.Translations.TryGetValue(lang, out result)) result = enText;
            return true;
        }

        /// <summary>
        /// Does nothing until NamedSpriteList assets exist. Building runs before insertion, so
        /// abilities built on this call are inserted in the same pass, and the IndexOf check keeps
        /// repeated calls from adding an ability twice.
        /// </summary>
        public static void EnsureRegistered()
        {
            NamedSpriteList[] lists;
            try { lists = Resources.FindObjectsOfTypeAll<NamedSpriteList>(); }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Yetenek listeleri bulunamadi: " + e);
                return;
            }
            if (lists == null || lists.Length == 0) return;

            foreach (var ability in abilities)
            {
                if (ability.Prefab == null && !ability.BuildFailed) TryBuild(ability, lists);
            }

            foreach (var list in lists)
            {
                if (list == null || list.sprites == null) continue;
                // Lists whose name contains "demo" in any letter case are never extended.
                if (list.name.IndexOf("demo", System.StringComparison.OrdinalIgnoreCase) >= 0) continue;

                foreach (var ability in abilities)
                {
                    if (ability.Prefab == null) continue;
                    if (list.IndexOf(ability.Name) >= 0) continue;
                    // An ability only joins lists that already offer its template; a list without
                    // the cloned entry gets nothing.
                    if (!ContainsTemplate(list, ability)) continue;

                    list.sprites.Add(new NamedSprite(ability.Name, ability.Icon, ability.Prefab, ability.IsOffensive));
                    Plugin.Log.LogInfo($"'{ability.Name}' yetenegi '{list.name}' listesine eklendi (sira: {list.sprites.Count - 1}).");
                }
            }
        }

        static bool ContainsTemplate(NamedSpriteList list, CustomAbility ability)
        {
            foreach (var ns in list.sprites)
            {
                if (ns.name == ability.TemplateName) return true;
                if (ability.TemplateSource != null && ns.associatedGameObject == ability.TemplateSource) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the first entry, scanning lists in order, that has a GameObject and passes
        /// IsTemplate, then stops whether Build succeeds or fails; if no entry matches, the ability
        /// stays unbuilt and is retried on the next call.
        /// </summary>
        static void TryBuild(CustomAbility ability, NamedSpriteList[] lists)
        {
            foreach (var list in lists)
            {
                if (list == null || list.sprites == null) continue;
                foreach (var ns in list.sprites)
                {
                    if (ns.associatedGameObject == null) continue;
                    if (!ability.IsTemplate(ns)) continue;

                    try { Build(ability, ns); }
                    catch (System.Exception e)
                    {
                        ability.BuildFailed = true;
                        Plugin.Log.LogError($"'{ability.Name}' olusturulamadi:\n{e}");
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Clones go under one shared holder that is inactive and kept across scene loads, so each
        /// clone stays inactive and survives scene changes.
        /// </summary>
        static void Build(CustomAbility ability, NamedSprite source)
        {
            if (templateHolder == null)
            {
                templateHolder = new GameObject("MiraVia_Templates");
                templateHolder.SetActive(false);
                Object.DontDestroyOnLoad(templateHolder);
            }

            var prefab = Object.Instantiate(source.associatedGameObject, templateHolder.transform);
            prefab.name = ability.Name;
            // Setup runs before any field is recorded, so an exception here leaves Prefab null and
            // TryBuild marks the ability as failed.
            ability.Setup(prefab, source);

            ability.TemplateName = source.name;
            ability.TemplateSource = source.associatedGameObject;
            ability.IsOffensive = source.isOffensiveAbility;
            ability.Icon = IconLoader.LoadOrPlaceholder(
                ability.IconFile, ability.PlaceholderColor, source.sprite);
            // Prefab is assigned last because EnsureRegistered treats a non-null Prefab as a
            // finished ability.
            ability.Prefab = prefab;

            var sp = source.sprite;
            Plugin.Log.LogInfo("'" + ability.Name + "' olusturuldu ('" + source.name + "' kopyalandi). Ikon boyutu: " + (sp != null ? $"{(int)sp.rect.width}x{(int)sp.rect.height}" : "?"));
        }

        private static GameObject templateHolder;
        private static readonly Dictionary<string, CustomAbility> byLowerName = new Dictionary<string, CustomAbility>();
    }

    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_SteamManager_Awake
    {
        private static void Postfix() => AbilityRegistry.EnsureRegistered();
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        /// <summary>
        /// Runs before the grid's own Awake so the grid already sees custom abilities in its lists.
        /// </summary>
        private static void Prefix() => AbilityRegistry.EnsureRegistered();
    }

    [HarmonyPatch(typeof(LocalizationTable), "GetText")]
    internal static class Patch_LocalizationTable_GetText
    {
        /// <summary>
        /// Returning false skips the original GetText and keeps the __result set by TryTranslate;
        /// returning true lets the game translate any non-ability text.
        /// </summary>
        private static bool Prefix(string enText, Language lang, ref string __result)
            => !AbilityRegistry.TryTranslate(enText, lang, out __result);
    }
}
