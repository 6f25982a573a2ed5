/*
 * Plays a game sound by name through AudioManager's private static instance, which is read by
 * reflection. Callers pass several candidate names, and only the first one the game has is played.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Oyunun AudioManager örneği üzerinden isimle ses çalar.
    /// </summary>
    internal static class Sfx
    {
        private static readonly System.Reflection.FieldInfo instanceField =
            AccessTools.Field(typeof(AudioManager), "instance");

        /// <summary>
        /// Sound names are cached on the first call that finds a non-empty list; while the cache is
        /// empty it is rebuilt on every call.
        /// </summary>
        private static HashSet<string> known;

        /// <summary>
        /// Null when the field is missing or not yet set, in which case Play and LogAllSoundNames
        /// simply return.
        /// </summary>
        public static AudioManager Audio => instanceField?.GetValue(null) as AudioManager;

        /// <summary>Verilen adaylardan oyunda bulunan ilk sesi çalar.</summary>
        public static void Play(params string[] candidates)
        {
            var audio = Audio;
            if (audio == null || audio.sounds == null) return;
            if (known == null || known.Count == 0)
                known = new HashSet<string>(audio.sounds.Where(s => s.name != null).Select(s => s.name));
            // At most one sound plays; if no candidate matches, nothing plays.
            foreach (var name in candidates)
                if (known.Contains(name)) { audio.Play(name); return; }
        }

        public static void LogAllSoundNames()
        {
            var audio = Audio;
            if (audio == null || audio.sounds == null) return;
            Plugin.Log.LogInfo("Oyundaki sesler: " + string.Join(", ", audio.sounds.Select(s => s.name)));
        }
    }
}
