/*
 * Recolours a particle effect and all its child particle systems toward ice blue. MakeIcy walks
 * the systems and passes each colour setting through Icy. The start colour is always converted,
 * while colour over lifetime, colour by speed and trail colour are converted only when their
 * module is enabled. The renderer material's colour properties are converted too. Single colours,
 * colour pairs and gradients are each rebuilt with converted keys, and alpha is kept. The first
 * call also logs every system before changing it.
 */
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    // Isin parcaciklarinin renklerini buza cevirir: HSV uzayinda tonu buz
    // mavisine kaydirir, doygunlugun cogunu korur ve parlakligi biraz yukseltir.
    internal static class IceRayColors
    {
        /// <summary>
        /// Target hue on the 0–1 HSV circle; every converted colour takes this hue, whatever its
        /// original hue.
        /// </summary>
        private const float IceHue = 0.56f;
        private const float SaturationKeep = 0.9f;

        // Donuk rengin kaybolup griye donmesine izin verme.
        private const float MinSaturation = 0.22f;
        private const float Whiten = 0.1f;

        /// <summary>
        /// Set only after the first full pass, so the first call logs every system in the hierarchy
        /// and later calls log none.
        /// </summary>
        private static bool logged;

        public static void MakeIcy(ParticleSystem root)
        {
            // Passing true includes inactive children, so parts switched off right now are
            // recoloured too.
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!logged)
                {
                    Describe(ps);
                }

                ParticleSystem.MainModule main = ps.main;
                main.startColor = Icy(main.startColor);

                ParticleSystem.ColorOverLifetimeModule overLife = ps.colorOverLifetime;
                if (overLife.enabled)
                {
                    overLife.color = Icy(overLife.color);
                }

                ParticleSystem.ColorBySpeedModule bySpeed = ps.colorBySpeed;
                if (bySpeed.enabled)
                {
                    bySpeed.color = Icy(bySpeed.color);
                }

                ParticleSystem.TrailModule trails = ps.trails;
                if (trails.enabled)
                {
                    trails.colorOverLifetime = Icy(trails.colorOverLifetime);
                }

                // Isigin malzemesi de renk tasiyabilir.
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    // Reading through material gives this renderer its own material instance, so
                    // the change does not reach other renderers that share the asset.
                    Material mat = renderer.material;
                    string[] props = { "_Color", "_TintColor", "_BaseColor" };
                    foreach (string prop in props)
                    {
                        if (mat.HasProperty(prop))
                        {
                            mat.SetColor(prop, Icy(mat.GetColor(prop)));
                        }
                    }
                }
            }
            logged = true;
        }

        public static Color Icy(Color c)
        {
            // Example: mid grey (0.5, 0.5, 0.5) has saturation 0, so it gets saturation 0.22 and
            // value 0.55 (0.5 moved 10% toward 1). Pure red (saturation 1, value 1) gets
            // saturation 0.9 at value 1. Both end at hue 0.56.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            Color icy = Color.HSVToRGB(IceHue, Mathf.Max(s * SaturationKeep, MinSaturation),
                                        Mathf.Lerp(v, 1f, Whiten));
            icy.a = c.a; // saydamliga dokunulmaz
            return icy;
        }

        private static ParticleSystem.MinMaxGradient Icy(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Icy(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Icy(g.colorMin), Icy(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Icy(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Icy(g.gradientMin), Icy(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                {
                    // Renk havuzunun buza donuk bir halini olustur.
                    ParticleSystem.MinMaxGradient icy = new ParticleSystem.MinMaxGradient(Icy(g.gradient));
                    // Building from a gradient sets Gradient mode, so the mode is switched back to
                    // RandomColor. Random colours are then still drawn from the converted
                    // gradient.
                    icy.mode = ParticleSystemGradientMode.RandomColor;
                    return icy;
                }
                // Modes not listed above are returned unchanged.
                default:
                    return g;
            }
        }

        private static Gradient Icy(Gradient source)
        {
            if (source == null)
            {
                return null;
            }
            GradientColorKey[] keys = source.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Icy(keys[i].color);
            }
            // The new gradient keeps the source's blend mode and alpha keys, so only the colour
            // changes and transparency over lifetime stays as it was.
            Gradient g = new Gradient { mode = source.mode };
            g.SetKeys(keys, source.alphaKeys);
            return g;
        }

        private static void Describe(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            Material mat = renderer != null ? renderer.sharedMaterial : null;
            // Runs before MakeIcy recolours this system, so the log shows the original colours.
            Plugin.Log.LogInfo($"Isin parcacigi '{ps.name}': baslangic rengi {main.startColor.mode} {main.startColor.color}, " +
                               $"omur boyu renk {(ps.colorOverLifetime.enabled ? "var" : "yok")}, " +
                               $"malzeme {(mat != null ? $"{mat.name} / {mat.shader.name}" : "yok")}");
        }
    }
}
