/*
 * Draws a tinted, see-through copy of a sprite over it, using a second SpriteRenderer on a child
 * object. Add finds or creates that child. Adding the component runs Awake at once, which sets up
 * the copy and syncs it. LateUpdate then re-syncs every frame, so the copy follows sprite and flip
 * changes made during Update, and removes itself once the parent renderer is gone.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MiraVia.Abilities.FreezeRay
{
    // Donmus stickmenin uzerine seffaf bir buz tabakasi cizer. Kopya, hedefin
    // bir alt cocugu olarak yasar; sprite, cevirme, cizim modu, gorunurluk ve
    // siralama her kare hedeften senkronlanir. Kopya sprite'in kendi rengi silinip
    // tekdüze buz tonlu bir silueta cevrilir.
    internal sealed class IceGlaze : MonoBehaviour
    {
        /// <summary>
        /// Add looks for a child with this name, so freezing the same target twice reuses its copy
        /// instead of stacking another one.
        /// </summary>
        private const string ObjectName = "MitarelMod_IceGlaze";

        private static readonly Color DefaultTint = new Color(0.78f, 0.94f, 1f, 1f);

        public float Alpha = 0.55f;
        public Color Tint = DefaultTint;

        /// <summary>
        /// One material is shared by every copy. silhouetteTried makes the shader lookup run only
        /// once, even when it fails and silhouette stays null.
        /// </summary>
        private static Material silhouette;
        private static bool silhouetteTried;

        private SpriteRenderer target;
        private SpriteRenderer glaze;

        public static bool IsGlaze(SpriteRenderer ren) =>
            ren != null && ren.GetComponent<IceGlaze>() != null;

        public static IceGlaze Add(SpriteRenderer target, float alpha)
        {
            Transform existing = target.transform.Find(ObjectName);
            IceGlaze glaze = existing != null ? existing.GetComponent<IceGlaze>() : null;
            if (glaze == null)
            {
                GameObject go = new GameObject(ObjectName);
                go.transform.SetParent(target.transform, false);
                // AddComponent runs Awake right away, after SetParent, so Awake can already see
                // the parent renderer. The alpha set below only reaches the colour at the next
                // LateUpdate, so the first frame draws with the default 0.55.
                glaze = go.AddComponent<IceGlaze>();
            }
            glaze.Alpha = alpha;
            return glaze;
        }

        internal static Material Silhouette
        {
            get
            {
                if (!silhouetteTried)
                {
                    silhouetteTried = true;
                    // Metin shader'i sprite'i tek renkli bir siluete cevirir.
                    // Sonuc onbellege alinir.
                    Shader font = Shader.Find("GUI/Text Shader");
                    if (font != null)
                    {
                        silhouette = new Material(font);
                    }
                }
                return silhouette;
            }
        }

        private void Awake()
        {
            target = transform.parent != null ? transform.parent.GetComponent<SpriteRenderer>() : null;
            glaze = GetComponent<SpriteRenderer>();
            if (glaze == null)
            {
                glaze = gameObject.AddComponent<SpriteRenderer>();
            }
            if (Silhouette != null)
            {
                glaze.sharedMaterial = Silhouette;
            }
            Sync();
        }

        private void LateUpdate()
        {
            Sync();
        }

        private void Sync()
        {
            if (target == null)
            {
                // Hedef yok edildiyse kopya da kalmaz.
                Destroy(gameObject);
                return;
            }
            glaze.sprite = target.sprite;
            glaze.flipX = target.flipX;
            glaze.flipY = target.flipY;
            glaze.drawMode = target.drawMode;
            // Size is copied only for sliced or tiled drawing; in Simple mode the sprite's own
            // bounds set the size.
            if (target.drawMode != SpriteDrawMode.Simple)
            {
                glaze.size = target.size;
            }
            glaze.enabled = target.enabled;
            glaze.sortingLayerID = target.sortingLayerID;
            // One step above the target within the same sorting layer, so the copy draws over it.
            glaze.sortingOrder = target.sortingOrder + 1;
            // Tint gives the colour and Alpha alone gives the opacity; Tint's own alpha is not
            // used.
            glaze.color = new Color(Tint.r, Tint.g, Tint.b, Alpha);
        }
    }
}
