/*
 * BepInEx entry point. On Awake it stores the logger and plugin folder for the rest of the code
 * and registers the freeze ray ability. It then applies every Harmony patch class in the assembly
 * and calls EnsureRegistered, both immediately and after each scene load.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Core;
using UnityEngine.SceneManagement;

namespace MiraVia
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.mitarel.freezerayplus";
        public const string Name = "Freeze Ray Plus";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static string PluginDir;

        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Registration must come before EnsureRegistered and before the patches that call it,
            // so the first call already knows the ability.
            FreezeRayAbility.Register();
            var harmony = new Harmony(Guid);
            PatchAll(harmony);
            SceneManager.sceneLoaded += OnSceneLoaded;
            AbilityRegistry.EnsureRegistered();
            Log.LogInfo(Name + " " + Version + " yuklendi.");
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => AbilityRegistry.EnsureRegistered();

        /// <summary>
        /// Each class carrying HarmonyPatch is patched on its own, so a class whose target cannot
        /// be patched is logged and the others still apply.
        /// </summary>
        private static void PatchAll(Harmony harmony)
        {
            var patchedTypes = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
            foreach (var type in patchedTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Patch uygulanamadi: " + type.FullName + "\n" + ex);
                }
            }
        }
    }
}
