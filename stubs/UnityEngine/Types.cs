// Stand-in for the Unity engine (UnityEngine.dll): the types Freeze Ray Plus uses, declared here;
// their members live in the other files of this folder. Not Unity's code.
namespace UnityEngine
{
    public partial class Object { }
    public sealed partial class GameObject : Object { }
    public partial class Component : Object { }
    public partial class Transform : Component { }
    public sealed partial class RectTransform : Transform { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class Renderer : Component { }
    public sealed partial class SpriteRenderer : Renderer { }
    public sealed partial class ParticleSystemRenderer : Renderer { }
    public sealed partial class ParticleSystem : Component { public partial struct MinMaxGradient { } }
    public sealed partial class AudioSource : Behaviour { }
    public partial class Texture : Object { }
    public sealed partial class Texture2D : Texture { }
    public sealed partial class Sprite : Object { }
    public partial class Material : Object { }
    public partial class ScriptableObject : Object { }
    public sealed partial class Shader : Object { }
    public sealed partial class AudioClip : Object { }
    public partial class Gradient { }
    public partial struct LayerMask { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Vector4 { }
    public partial struct Quaternion { }
    public partial struct Color { }
    public partial struct Color32 { }
    public partial struct Rect { }
    public partial struct Bounds { }
    public partial struct GradientColorKey { }
    public partial struct SortingLayer { }
    public static partial class Mathf { }
    public static partial class Time { }
    public static partial class Random { }
    public static partial class Resources { }
    public static partial class Debug { }
    public sealed class SerializeField : System.Attribute { }
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    /// <summary>
    /// Only four of Unity's texture formats are declared, with Unity's values.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
}
namespace UnityEngine.UI
{
    public sealed partial class Image : MonoBehaviour { }
    public sealed partial class RectMask2D : MonoBehaviour { }
}
namespace UnityEngine.SceneManagement
{
    public partial struct Scene { }
    public enum LoadSceneMode { Single, Additive }
    public static partial class SceneManager { }
}
namespace UnityEngine.InputSystem
{
    public partial class Mouse { }
}
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Unity's TwoSided and ShadowsOnly modes are not declared here.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}
