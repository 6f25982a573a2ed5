/*
 * Turns the clouds of marked smoke bombs into snow. IcySmokeBomb marks a bomb and tints its
 * sprites once. A Harmony prefix on SpawnCloud checks for the mark and opens a collection window
 * in the static IcySmoke. A postfix on FlammableSmoke.SetPlayerOwnerId adds each cloud made during
 * the window, and a finalizer closes the window and converts the clouds still alive. The list and
 * flag are shared static state, so a nested Begin would discard clouds that were already
 * collected.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    /// <summary>
    /// Marks a smoke bomb whose clouds turn to snow, and tints the bomb icy blue.
    /// </summary>
    internal sealed class IcySmokeBomb : MonoBehaviour
    {
        // The icy blue blended into the bomb's sprites
        private static readonly Color Blue = new Color(0.4f, 0.75f, 1f, 1f);
        /// <summary>
        /// Both Awake and Mark call Apply, and this flag stops a second blend. Because it is
        /// serialized, an instantiated copy of a tinted bomb keeps the flag.
        /// </summary>
        [SerializeField] private bool tinted;

        /// <summary>Marks a bomb as icy smoke.</summary>
        public static void Mark(GameObject bomb)
        {
            IcySmokeBomb mark = bomb.GetComponent<IcySmokeBomb>();
            if (mark == null)
            {
                mark = bomb.AddComponent<IcySmokeBomb>();
            }
            mark.Apply();
        }

        /// <summary>
        /// AddComponent inside Mark runs Awake first, so the Apply call in Mark then returns early.
        /// </summary>
        private void Awake()
        {
            Apply();
        }

        private void Apply()
        {
            if (tinted)
            {
                return;
            }
            tinted = true;
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>(true))
            {
                // Glaze renderers are skipped, so the glaze overlays themselves are never tinted
                // or glazed again.
                if (!IceGlaze.IsGlaze(r))
                {
                    Color c = r.color;
                    // Each channel moves 75% of the way toward the blue. White becomes (0.55,
                    // 0.8125, 1), and alpha is kept.
                    r.color = new Color(
                        Mathf.Lerp(c.r, Blue.r, 0.75f),
                        Mathf.Lerp(c.g, Blue.g, 0.75f),
                        Mathf.Lerp(c.b, Blue.b, 0.75f), c.a);
                    IceGlaze.Add(r, 0.55f).Tint = new Color(0.45f, 0.8f, 1f, 1f);
                }
            }
        }
    }

    /// <summary>
    /// Clouds spawned by SmokeGrenadeExplode2.SpawnCloud each pass through
    /// SetPlayerOwnerId: while an icy bomb is spawning, they are collected
    /// there and converted to snow once spawning ends.
    /// </summary>
    internal static class IcySmoke
    {
        private static readonly List<FlammableSmoke> collected = new List<FlammableSmoke>();
        private static bool collecting;

        public static void Begin()
        {
            collecting = true;
            // Clearing here drops anything left over from an earlier window.
            collected.Clear();
        }

        public static void Collect(FlammableSmoke smoke)
        {
            // Outside a window, SetPlayerOwnerId calls on any other smoke are ignored.
            if (collecting && smoke != null)
            {
                collected.Add(smoke);
            }
        }

        public static void End()
        {
            collecting = false;
            foreach (FlammableSmoke smoke in collected)
            {
                // Clouds destroyed while spawning was still going on are skipped.
                if (smoke != null && !smoke.IsDestroyed)
                {
                    SnowClouds.Convert(smoke);
                }
            }
            collected.Clear();
        }
    }

    [HarmonyPatch(typeof(SmokeGrenadeExplode2), "SpawnCloud")]
    internal static class Patch_SmokeGrenadeExplode2_SpawnCloud
    {
        private static void Prefix(SmokeGrenadeExplode2 __instance, out bool __state)
        {
            // __state carries "this bomb is icy" from the prefix to the finalizer.
            __state = __instance.GetComponent<IcySmokeBomb>() != null;
            if (__state)
            {
                IcySmoke.Begin();
            }
        }

        /// <summary>
        /// A finalizer also runs when SpawnCloud throws, so collecting is always switched off.
        /// Returning __exception passes the original error on unchanged.
        /// </summary>
        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state)
            {
                IcySmoke.End();
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(FlammableSmoke), "SetPlayerOwnerId")]
    internal static class Patch_FlammableSmoke_SetPlayerOwnerId
    {
        private static void Postfix(FlammableSmoke __instance)
        {
            IcySmoke.Collect(__instance);
        }
    }
}
