using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// The cold aura around a frozen player: a soft, gently pulsing glow.
    /// </summary>
    internal sealed class ColdAura : MonoBehaviour
    {
        private SpriteRenderer ren;
        private float baseAlpha;
        private float phase;

        public float Fade = 1f;
        private static readonly Color AuraColor = new Color(0.55f, 0.88f, 1f);

        /// <summary>
        /// Creates the aura as a child of <paramref name="parent"/>, sized to <paramref name="size"/>.
        /// </summary>
        public static ColdAura Add(Transform parent, Vector2 size, int layer, int order, float alpha = 0.30f)
        {
            GameObject go = new GameObject("ColdAura");
            go.transform.SetParent(parent, false);
            ColdAura aura = go.AddComponent<ColdAura>();
            aura.ren = go.AddComponent<SpriteRenderer>();
            aura.ren.sprite = IceArt.Glow;
            aura.ren.sortingLayerID = layer;
            aura.ren.sortingOrder = order;
            aura.baseAlpha = alpha;
            // A random start within one sine cycle keeps several auras from pulsing in step.
            aura.phase = VisualRandom.Range(0f, 6.28f);
            aura.SetSize(size);
            // Sets the colour now rather than waiting for the first Update.
            aura.Apply();
            return aura;
        }

        public void SetSize(Vector2 size)
        {
            // A halo somewhat larger than the target.
            Vector3 bounds = IceArt.Glow.bounds.size;
            float x = (size.x * 1.3f) + 1.1f;
            float y = (size.y * 1.6f) + 1.1f;
            // Dividing by the sprite's own bounds turns world size into scale; a 1×1 target gets a
            // 2.4×2.7 halo.
            base.transform.localScale = new Vector3(x / bounds.x, y / bounds.y, 1f);
        }

        private void Update()
        {
            phase += Time.deltaTime * 2.2f;
            Apply();
        }

        private void Apply()
        {
            Color c = AuraColor;
            // Alpha swings between 0.6 and 1.0 of baseAlpha, scaled by Fade clamped to 0..1; with
            // the default 0.30 it runs from 0.18 to 0.30.
            c.a = baseAlpha * Mathf.Clamp01(Fade) * (0.8f + 0.2f * Mathf.Sin(phase));
            ren.color = c;
        }
    }
}
