// Stand-in for Unity's rendering types (renderers, particle systems, materials, shaders, gradients, sorting layers)
// as Freeze Ray Plus uses them. Not Unity's code: renderers only keep the values set on them.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer
    {
        static Material defaultMaterial;
        Material shared = defaultMaterial ?? (defaultMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" });
        bool instanced;
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public Material sharedMaterial { get => shared; set { shared = value; instanced = false; } }
        public Material material
        {
            get { if (!instanced && shared != null) { shared = new Material(shared); instanced = true; } return shared; }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Only position and lossyScale are used, so rotation is ignored, z size is 0, and a
        /// renderer that is not a SpriteRenderer with a sprite gets zero size. Unity's bounds
        /// enclose the rotated, rendered geometry.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Vector3 p = transform.position, s = transform.lossyScale;
                Vector2 c = default, size = default;
                if (this is SpriteRenderer sr && sr.sprite != null)
                {
                    Bounds b = sr.sprite.bounds;
                    c = new Vector2(b.center.x, b.center.y);
                    size = sr.drawMode == SpriteDrawMode.Simple ? new Vector2(b.size.x, b.size.y) : sr.size;
                }
                return new Bounds(new Vector3(p.x + c.x * s.x, p.y + c.y * s.y, p.z),
                                  new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), 0f));
            }
        }
    }

    public partial class SpriteRenderer
    {
        Vector2 sizeValue;
        bool sizeSet;
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteTileMode tileMode { get; set; }
        public Vector2 size
        {
            get => sizeSet || sprite == null ? sizeValue : new Vector2(sprite.bounds.size.x, sprite.bounds.size.y);
            set { sizeValue = value; sizeSet = true; }
        }
    }

    public enum SpriteTileMode { Continuous, Adaptive }
    public enum SpriteMeshType { FullRect, Tight }

    public partial class ParticleSystemRenderer { }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    // Each module is a view on its particle system, so values set through a copy persist, as in Unity.
    public partial class ParticleSystem
    {
        MinMaxGradient startColor = new MinMaxGradient(new Color(1f, 1f, 1f, 1f));
        bool lifeOn, speedOn, trailsOn;
        MinMaxGradient lifeColor, speedColor, trailColor;
        public bool isPlaying { get; private set; } = true;

        public MainModule main => new MainModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule { ps = this };
        public TrailModule trails => new TrailModule { ps = this };

        public void Play() => isPlaying = true;
        /// <summary>
        /// The stop behaviour is ignored and isPlaying turns false at once, unlike Unity, where
        /// StopEmitting keeps the system playing until its live particles die.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (withChildren) foreach (ParticleSystem c in GetComponentsInChildren<ParticleSystem>(true)) c.isPlaying = false;
        }

        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.lifeOn; set => ps.lifeOn = value; }
            public MinMaxGradient color { get => ps.lifeColor; set => ps.lifeColor = value; }
        }
        public struct ColorBySpeedModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.speedOn; set => ps.speedOn = value; }
            public MinMaxGradient color { get => ps.speedColor; set => ps.speedColor = value; }
        }
        public struct TrailModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.trailsOn; set => ps.trailsOn = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailColor; set => ps.trailColor = value; }
        }

        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }
    }

    public partial class Material
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; colors["_Color"] = new Color(1f, 1f, 1f, 1f); }
        public Material(Material source) { shader = source.shader; name = source.name; colors = new Dictionary<string, Color>(source.colors); }
        /// <summary>
        /// True only for "_Color" and for names passed to SetColor, unlike Unity, which answers
        /// from the shader's own properties.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public partial class Shader
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        // Every shader name is known to the stand-in; each name gives one shared Shader.
        public static Shader Find(string name)
        {
            // Unlike Unity, which returns null for a shader it cannot find, this stub never
            // returns null.
            if (!known.TryGetValue(name, out Shader s) || s == null) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public enum GradientMode { Blend, Fixed }

    public partial class Gradient
    {
        GradientColorKey[] colorKeysValue = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        GradientAlphaKey[] alphaKeysValue = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colorKeysValue.Clone(); set => colorKeysValue = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphaKeysValue.Clone(); set => alphaKeysValue = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        public Color Evaluate(float time)
        {
            Color c = default;
            float a = 1f;
            Sample(colorKeysValue.Length, i => colorKeysValue[i].time, time, (i, j, t) => c = Color.Lerp(colorKeysValue[i].color, colorKeysValue[j].color, t));
            Sample(alphaKeysValue.Length, i => alphaKeysValue[i].time, time, (i, j, t) => a = Mathf.Lerp(alphaKeysValue[i].alpha, alphaKeysValue[j].alpha, t));
            c.a = a;
            return c;
        }

        void Sample(int n, System.Func<int, float> at, float time, System.Action<int, int, float> mix)
        {
            if (n == 0) return;
            int j = 0;
            while (j < n && at(j) < time) j++;
            if (j == 0 || j == n) { int k = j == 0 ? 0 : n - 1; mix(k, k, 0f); return; }
            float t0 = at(j - 1), t1 = at(j);
            mix(j - 1, j, mode == GradientMode.Fixed ? 1f : (t1 > t0 ? (time - t0) / (t1 - t0) : 1f));
        }
    }

    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Sorting layers get ids in the order their names are first asked for; "Default" is 0.
    public partial struct SortingLayer
    {
        static readonly List<string> names = new List<string> { "Default" };
        public static int NameToID(string name)
        {
            int i = names.IndexOf(name);
            if (i < 0) { names.Add(name); i = names.Count - 1; }
            return i;
        }
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "";
    }
}
