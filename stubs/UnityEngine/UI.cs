// Stand-in for Unity's UI (UnityEngine.UI Image, RectMask2D) and input (UnityEngine.InputSystem Mouse)
// as Freeze Ray Plus uses them. Not Unity's code: nothing is drawn, the mouse is whatever a test sets.
namespace UnityEngine.UI
{
    public partial class Image
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public partial class RectMask2D
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    // Stand-in: Mouse.current always exists; a test sets the wheel with `Mouse.current.scroll.value = new Vector2(0, -120)`.
    public partial class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        public Controls.Vector2Control scroll { get; } = new Controls.Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        public Vector2 value; // stand-in only: what ReadValue returns
        public Vector2 ReadValue() => value;
    }
}
