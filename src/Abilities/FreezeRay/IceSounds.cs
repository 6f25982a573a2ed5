/*
 * Builds ice sound effects in code and plays them through a small pool of 2D audio sources. The
 * first Play call runs EnsureReady, which creates the pool on a persistent object and builds every
 * clip. Each Make method fills a sample buffer from sine tones, differenced noise and decay
 * envelopes. AddCrackles adds short noise bursts, and ToClip normalises the buffer into a mono
 * clip. Play then throttles each kind, picks a variant and the next pooled source, varies the
 * pitch slightly and scales the volume by the game's settings. Clip contents are the same on every
 * run because noise comes from generators with fixed seeds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    // Oyunda buz sesi yok; sesler PCM olarak kodla uretilir. Her tur icin
    // birkac varyant olusturulur, calinirken biri rastgele secilir ve perdesi
    // hafifce oynatilir.
    internal static class IceSounds
    {
        /// <summary>
        /// Every kind has entries in clips, baseVolume and minGap. Play reads clips and baseVolume
        /// directly, so a new kind without entries throws there and the error is only logged.
        /// </summary>
        public enum Kind { Freeze, Crack, Shatter, Drip, Melt, Bounce, Grind, Rumble }

        private const int SampleRate = 44100;
        /// <summary>
        /// HarmonyLib field reference to a non-public float on AudioManager; GameVolume reads it.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioManager, float> masterRef = AccessTools.FieldRefAccess<AudioManager, float>("currentMasterVolume");

        private static readonly Dictionary<Kind, AudioClip[]> clips = new Dictionary<Kind, AudioClip[]>();
        /// <summary>
        /// Unscaled time of each kind's last start, used to drop repeats that come sooner than
        /// minGap.
        /// </summary>
        private static readonly Dictionary<Kind, float> lastPlayed = new Dictionary<Kind, float>();
        private static readonly Dictionary<Kind, float> baseVolume = new Dictionary<Kind, float>
        {
            { Kind.Freeze, 0.55f }, { Kind.Crack, 0.6f }, { Kind.Shatter, 0.7f },
            { Kind.Drip, 0.25f }, { Kind.Melt, 0.35f }, { Kind.Bounce, 0.5f },
            { Kind.Grind, 0.3f }, { Kind.Rumble, 0.8f }
        };
        /// <summary>
        /// Minimum seconds between two starts of the same kind. For example, a Crack 0.03 s after
        /// the last Crack is skipped silently, while a different kind can still play.
        /// </summary>
        private static readonly Dictionary<Kind, float> minGap = new Dictionary<Kind, float>
        {
            { Kind.Freeze, 0.05f }, { Kind.Crack, 0.04f }, { Kind.Shatter, 0.05f },
            { Kind.Drip, 0.09f }, { Kind.Melt, 0.25f }, { Kind.Bounce, 0.04f },
            { Kind.Grind, 0.12f }, { Kind.Rumble, 0.3f }
        };
        /// <summary>
        /// Unseeded, so the choice of variant and the pitch change from run to run, unlike the clip
        /// contents.
        /// </summary>
        private static readonly System.Random jitter = new System.Random();

        private static AudioSource[] pool;
        private static int next;

        public static void Play(Kind kind, float volume = 1f)
        {
            try
            {
                if (!EnsureReady())
                {
                    return;
                }
                // Unscaled time keeps the throttle working while the game's time scale is slowed
                // or zero.
                float now = Time.unscaledTime;
                if (lastPlayed.TryGetValue(kind, out float last) && now - last < minGap[kind])
                {
                    return;
                }
                lastPlayed[kind] = now;

                AudioClip[] set = clips[kind];
                // Round robin over the ten sources: the eleventh call reuses the first source and
                // cuts off whatever it was still playing.
                AudioSource src = pool[next++ % pool.Length];
                src.clip = set[jitter.Next(set.Length)];
                // Pitch falls in [0.94, 1.06): the random offset spans −0.5 to 0.5 and is scaled
                // by 0.12.
                src.pitch = 1f + ((float)jitter.NextDouble() - 0.5f) * 0.12f;
                // Example: a Crack (0.6) at volume 1, with effects volume 0.8 and master 1, gives
                // 0.48. Results above 1 are clamped.
                src.volume = Mathf.Clamp01(baseVolume[kind] * volume * GameVolume());
                src.Play();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Buz sesi calinamadi: {e.Message}");
            }
        }

        // Buz sesleri oyunun efekt ve ana ses ayarina uyar.
        private static float GameVolume()
        {
            AudioManager am = AudioManager.Get();
            if (am == null)
            {
                // With no manager, the volume falls back to half.
                return 0.5f;
            }
            float master = 1f;
            // If reading the field throws, master stays 1 and the effects volume alone applies.
            try { master = masterRef(am); } catch { }
            return am.sfxVolume * master;
        }

        private static bool EnsureReady()
        {
            // If the host object has been destroyed, Unity's null test on the first source fails
            // here and a new pool is built.
            if (pool != null && pool[0] != null)
            {
                return true;
            }
            GameObject host = new GameObject("MitarelMod_IceSounds");
            UnityEngine.Object.DontDestroyOnLoad(host);
            pool = new AudioSource[10];
            for (int i = 0; i < pool.Length; i++)
            {
                AudioSource src = host.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                pool[i] = src;
            }

            // Clips are built only once, so they outlive a pool rebuild.
            if (clips.Count == 0)
            {
                clips[Kind.Freeze] = new[] { MakeFreeze(1), MakeFreeze(2) };
                clips[Kind.Crack] = new[] { MakeCrack(3), MakeCrack(4), MakeCrack(5) };
                clips[Kind.Shatter] = new[] { MakeShatter(6), MakeShatter(7) };
                clips[Kind.Drip] = new[] { MakeDrip(8, 1f), MakeDrip(9, 1.25f) };
                clips[Kind.Melt] = new[] { MakeMelt(10) };
                clips[Kind.Bounce] = new[] { MakeBounce(11, 1f), MakeBounce(12, 1.12f) };
                clips[Kind.Grind] = new[] { MakeGrind(13), MakeGrind(14) };
                clips[Kind.Rumble] = new[] { MakeRumble(15), MakeRumble(16) };
            }

            return true;
        }

        private static AudioClip ToClip(string name, float[] data)
        {
            // Starting above zero keeps an all-silent buffer from dividing by zero.
            float peak = 0.0001f;
            foreach (float v in data)
            {
                peak = Mathf.Max(peak, Mathf.Abs(v));
            }
            for (int i = 0; i < data.Length; i++)
            {
                // Scales the buffer so the loudest sample lands at 0.9. For example, a peak of 2.0
                // multiplies every sample by 0.45. Crackles added earlier are counted in the peak.
                data[i] = data[i] / peak * 0.9f;
            }
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            // Keeps clips held only by the static dictionary from being freed when unused assets
            // are unloaded.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        private static float[] Buffer(float seconds)
        {
            // Example: 0.7 s gives 30870 samples. Rounding up keeps fractional lengths from being
            // cut short.
            return new float[Mathf.CeilToInt(seconds * SampleRate)];
        }

        // Donma: birbirinden hafif kacik, kisa omurlu bir ton demeti; perde
        // ilk ceyrek saniyede hafifce yukselir, ustune catirtilar eklenir.
        private static AudioClip MakeFreeze(int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] d = Buffer(0.7f);
            float[] partials = { 1760f, 2637f, 3520f, 4980f, 6270f };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                // Pitch rises from 1 to 1.06 over the first 0.25 s, then holds.
                float slide = 1f + 0.06f * Mathf.Clamp01(t / 0.25f);
                float tone = 0f;
                for (int p = 0; p < partials.Length; p++)
                {
                    // Higher partials fade faster and start quieter. The lowest decays at rate 5
                    // with gain 1; the highest (p = 4) decays at rate 15 with gain 1/3.4. p also
                    // shifts each partial's phase.
                    tone += Mathf.Sin(2f * Mathf.PI * partials[p] * slide * t + p)
                            * Mathf.Exp(-t * (5f + p * 2.5f)) / (1f + p * 0.6f);
                }
                // 10 ms linear fade-in, so the clip does not start with a jump.
                float env = Mathf.Clamp01(t / 0.01f);
                d[i] = tone * env * 0.6f;
            }
            AddCrackles(d, rng, 0f, 0.3f, 22, 0.5f);
            return ToClip("MitarelIceFreeze" + seed, d);
        }

        // Tek bir sert catlak: hizla sonen yuksek geciren gurultu ve kisa bir ton.
        private static AudioClip MakeCrack(int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] d = Buffer(0.16f);
            float prev = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                // Subtracting the previous noise sample is a first difference. It keeps the high
                // frequencies, so the noise hisses rather than rumbles.
                float hp = n - prev;
                prev = n;
                // The noise falls to about 10% by 50 ms (exp(−2.25)); the 140 Hz sine adds a low
                // knock under it.
                d[i] = hp * Mathf.Exp(-t * 45f) * 0.8f
                     + Mathf.Sin(2f * Mathf.PI * 140f * t) * Mathf.Exp(-t * 40f) * 0.5f;
            }
            // Four bursts between 10 and 80 ms.
            AddCrackles(d, rng, 0.01f, 0.08f, 4, 0.6f);
            return ToClip("MitarelIceCrack" + seed, d);
        }

        // Paramparca: sonen gurultu, ustune rastgele zamanlanmis parlak kisa tonlar.
        private static AudioClip MakeShatter(int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] d = Buffer(0.8f);
            float prev = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                float hp = n - prev;
                prev = n;
                d[i] = hp * Mathf.Exp(-t * 12f) * 0.7f;
            }
            // 26 pings, each 0.09 s long, starting within the first 0.55 s at 2200–7000 Hz. Later
            // pings are quieter: one starting at 0.5 s has amplitude 0.175, against 0.35 at the
            // start.
            for (int p = 0; p < 26; p++)
            {
                float start = (float)rng.NextDouble() * 0.55f;
                float f = 2200f + (float)rng.NextDouble() * 4800f;
                int s0 = Mathf.FloorToInt(start * SampleRate);
                int len = Mathf.FloorToInt(0.09f * SampleRate);
                float amp = 0.35f * (1f - start);
                for (int i = 0; i < len && s0 + i < d.Length; i++)
                {
                    float t = i / (float)SampleRate;
                    d[s0 + i] += Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-t * 45f) * amp;
                }
            }
            return ToClip("MitarelIceShatter" + seed, d);
        }

        // Damlama: perdesi yukselen bir ton, cok kisa omurlu.
        private static AudioClip MakeDrip(int seed, float pitch)
        {
            float[] d = Buffer(0.14f);
            float phase = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float f = Mathf.Lerp(700f, 1700f, Mathf.Clamp01(t / 0.05f)) * pitch;
                // Phase is added up sample by sample because the frequency keeps changing; this
                // keeps the sweep continuous. The sweep runs 700→1700 Hz over 50 ms, times pitch,
                // so 1.25 gives 875→2125 Hz.
                phase += 2f * Mathf.PI * f / SampleRate;
                d[i] = Mathf.Sin(phase) * Mathf.Exp(-t * 32f) * Mathf.Clamp01(t / 0.003f);
            }
            return ToClip("MitarelIceDrip" + seed, d);
        }

        // Erime: yumusatilmis gurultu; ara sira tek ornekler yukseltilir.
        private static AudioClip MakeMelt(int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] d = Buffer(0.6f);
            float prev = 0f;
            float lowpass = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                float hp = n - prev;
                prev = n;
                // A one-pole low-pass softens the differenced noise. The half-sine envelope below
                // peaks at 0.3 s and is back to zero at 0.6 s.
                lowpass += (hp - lowpass) * 0.35f;
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.6f));
                // About 0.2% of samples are boosted 1.5×, roughly 53 over the whole clip.
                bool drop = rng.NextDouble() < 0.002;
                d[i] = lowpass * env * 0.6f * (drop ? 1.5f : 1f);
            }
            return ToClip("MitarelIceMelt" + seed, d);
        }

        // Ziplama: biri digerine esit uzaklikta olmayan kisa metal ton demetleri.
        private static AudioClip MakeBounce(int seed, float pitch)
        {
            float[] d = Buffer(0.45f);
            // The upper partials sit at 2.76 and 5.4 times the lowest. These non-integer ratios
            // give an inharmonic, metallic ring. Each higher partial decays faster and starts
            // quieter (rates 7, 13, 19; gains 1, 1/2, 1/3).
            float[] freqs = { 2093f, 5776.68f, 11302.2f };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float tone = 0f;
                for (int p = 0; p < freqs.Length; p++)
                {
                    tone += Mathf.Sin(2f * Mathf.PI * freqs[p] * pitch * t)
                            * Mathf.Exp(-t * (7f + p * 6f)) / (1f + p);
                }
                d[i] = tone * Mathf.Clamp01(t / 0.002f);
            }
            return ToClip("MitarelIceBounce" + seed, d);
        }

        // Surtunme: genligi titresen gurultu ve catirtilar.
        private static AudioClip MakeGrind(int seed)
        {
            System.Random rng = new System.Random(seed);
            float[] d = Buffer(0.25f);
            float prev = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                float hp = n - prev;
                prev = n;
                // Gain swings between 0.1 and 1.0 thirty-eight times a second.
                float chatter = 0.55f + 0.45f * Mathf.Sin(2f * Mathf.PI * 38f * t);
                float env = Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 0.25f));
                d[i] = hp * chatter * env * 0.7f;
            }
            AddCrackles(d, rng, 0f, 0.22f, 8, 0.5f);
            return ToClip("MitarelIceGrind" + seed, d);
        }

        // Gumburtu: alcak geciren gurultu ve 55 Hz'lik bir ton; kisa bir
        // yukselisten sonra sonumlenir, ustune aralikli catirtilar eklenir.
        private static AudioClip MakeRumble(int seed)
        {
            System.Random rng = new System.Random(seed);
            const float secs = 1.1f;
            float[] d = Buffer(secs);
            float lp1 = 0f, lp2 = 0f;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)SampleRate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                // Two one-pole low-passes in a row leave mostly low frequencies, at a small level
                // that the gain of 6 below makes up for.
                lp1 += (n - lp1) * 0.02f;
                lp2 += (lp1 - lp2) * 0.05f;

                // Zarf: 40 ms'de tam guc, sonra ustel sonum.
                float env = Mathf.Clamp01(t / 0.04f) * Mathf.Exp(-t * 2.6f);
                // At 1 s the envelope is down to about 0.07 (exp(−2.6)).
                d[i] = lp2 * env * 6f + Mathf.Sin(2f * Mathf.PI * 55f * t) * env * 0.25f;
            }
            AddCrackles(d, rng, 0f, 0.7f, 18, 0.35f);
            return ToClip("MitarelIceRumble" + seed, d);
        }

        /// <summary>
        /// The random generator comes from the caller, so crackle positions depend on how many
        /// numbers the caller drew before this call.
        /// </summary>
        private static void AddCrackles(float[] d, System.Random rng, float from, float to,
                                        int count, float amp)
        {
            for (int i = 0; i < count; i++)
            {
                // Start is uniform in [from, to) seconds; each burst is 60 to 179 samples long.
                int start = Mathf.FloorToInt((from + (float)rng.NextDouble() * (to - from)) * SampleRate);
                int len = 60 + rng.Next(120);
                // Bursts near the end are cut at the buffer edge. Each burst fades linearly from
                // amp to zero and is added onto the buffer, so overlapping bursts stack before
                // ToClip normalises.
                for (int k = 0; k < len && start + k < d.Length; k++)
                {
                    d[start + k] += ((float)rng.NextDouble() * 2f - 1f) * amp * (1f - k / (float)len);
                }
            }
        }
    }
}
