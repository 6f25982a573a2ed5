// Stand-in for Unity's textures and sprites as Freeze Ray Plus uses them: a Texture2D keeps its pixels
// (bottom row first) and LoadImage decodes PNG/JPG through StbImageSharp. Not Unity's code.
namespace UnityEngine
{
    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D
    {
        Color[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, unlike Unity, which clamps or repeats
        /// them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new System.ArgumentException("Texture2D.SetPixels: array too small");
            System.Array.Copy(colors, pixels, pixels.Length);
        }
        public Color32[] GetPixels32()
        {
            var r = new Color32[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new System.ArgumentException("Texture2D.SetPixels32: array too small");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Empty here because pixels live only in the array. Unity's Apply uploads pixel changes to
        /// the GPU.
        /// </summary>
        public void Apply() { }

        internal bool Decode(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null || img.Data == null) return false;
            width = img.Width; height = img.Height; format = TextureFormat.RGBA32;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4; // the image's rows run top-down, Unity's bottom-up
                    pixels[y * width + x] = new Color(img.Data[s] / 255f, img.Data[s + 1] / 255f, img.Data[s + 2] / 255f, img.Data[s + 3] / 255f);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => data != null && tex.Decode(data);
    }


    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; } // in pixels from the rect's lower left corner
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
                                    SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }
}
