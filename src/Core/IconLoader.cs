using System.IO;
using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>
    /// Icon loader. Icons are read from the plugin's "icons" folder; missing files simply show
    /// a solid colored square.
    /// </summary>
    internal static class IconLoader
    {
        /// <summary>
        /// The sprite takes its size, pixels per unit and pivot from <paramref name="reference"/>,
        /// so it fits the original icon's place.
        /// </summary>
        public static Sprite LoadOrPlaceholder(string fileName, Color placeholderColor, Sprite reference)
        {
            int width = 128, height = 128;
            float pixelsPerUnit = 100f;
            Vector2 pivot = new Vector2(0.5f, 0.5f);
            if (reference != null)
            {
                // The casts truncate, and Max keeps each side at least 1 so SolidTexture and the
                // division below never get zero.
                width = Mathf.Max(1, (int)reference.rect.width);
                height = Mathf.Max(1, (int)reference.rect.height);
                pixelsPerUnit = reference.pixelsPerUnit;
                // The in-game icon can have an offset pivot; otherwise our emblem would be placed off-center.
                pivot = new Vector2(reference.pivot.x / reference.rect.width, reference.pivot.y / reference.rect.height);
            }

            Texture2D texture = null;
            // A null or empty fileName goes straight to the placeholder.
            string path = string.IsNullOrEmpty(fileName) ? null : Path.Combine(Plugin.PluginDir, "icons", fileName);
            if (path != null && File.Exists(path))
            {
                try
                {
                    // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                    // image it decodes.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // If decoding fails, the placeholder is used. For example, a 256 px file over
                    // a 128 px reference at 100 ppu gets 200 ppu, so it takes the same world size.
                    if (!texture.LoadImage(File.ReadAllBytes(path))) texture = null;
                    else pixelsPerUnit *= texture.width / (float)width; // render custom icon at original size
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Ikon okunamadi (" + path + "): " + e.Message);
                    texture = null;
                }
            }
            if (texture == null) texture = SolidTexture(width, height, placeholderColor);

            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps the texture through Resources.UnloadUnusedAssets while
            // the sprite is still held.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, pixelsPerUnit);
            // A null fileName names the sprite "icon".
            sprite.name = Path.GetFileNameWithoutExtension(fileName ?? "icon");
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        private static Texture2D SolidTexture(int width, int height, Color color)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[width * height];
            Color32 c = color;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
