using UnityEngine;

namespace MiraVia.Abilities.FreezeRay.Combos
{
    // Gives a spike's renderer the icicle look. Kept apart from the icicle code so a scene
    // can take the same look without standing one up.
    internal static class IcicleLook
    {
        public static void Apply(SpriteRenderer spikeRenderer)
        {
            // A missing renderer or sprite leaves everything unchanged.
            if (spikeRenderer == null || spikeRenderer.sprite == null) return;
            spikeRenderer.sprite = IceArt.IcicleLike(spikeRenderer.sprite);
            spikeRenderer.sharedMaterial = IceArt.DefaultSpriteMaterial;
            // White leaves the icicle sprite's own colours untinted, since the renderer colour
            // multiplies them.
            spikeRenderer.color = Color.white;
        }
    }
}
