// Stand-in for the Unity engine: IMGUI. Nothing is drawn; each Label, Button and TextField
// is recorded in EngineHost.Drawn with its rectangle in screen pixels.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    public enum ScaleMode { StretchToFill, ScaleToFit }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        // A copy owns its own state, so `new GUIStyle(s) { normal = { textColor = c } }` leaves s alone.
        public GUIStyle(GUIStyle o) => (fontSize, fontStyle, alignment, wordWrap, normal) =
            (o.fontSize, o.fontStyle, o.alignment, o.wordWrap, new GUIStyleState { textColor = o.normal.textColor, background = o.normal.background });
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white }, wordWrap = true };
    }

    public struct GuiItem
    {
        public string Kind, Text;
        public Rect Rect;

        public override string ToString() => Kind + " \"" + Text + "\" " + Rect;
    }

    public static class GUI
    {
        private static Rect slider, focus;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        internal static void Reset()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            skin = new GUISkin();
            slider = focus = default;
        }

        private static Rect ToScreen(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        private static Rect Record(string kind, Rect r, string text)
        {
            Rect s = ToScreen(r);
            EngineHost.DrawnItems.Add(new GuiItem { Kind = kind, Text = text, Rect = s });
            return s;
        }

        public static void Label(Rect r, string text, GUIStyle style) => Record("Label", r, text);
        /// <summary>
        /// True on the frame the pointer goes down inside the button. Unity's button fires only
        /// when a press that began on it is released over it.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) => Record("Button", r, text).Contains(EngineHost.Pointer) && EngineHost.PointerPressed;

        public static string TextField(Rect r, string text)
        {
            Rect s = ToScreen(r);
            if (EngineHost.PointerPressed)
            {
                focus = s.Contains(EngineHost.Pointer) ? s : focus.Equals(s) ? default : focus;
            }
            // Typed text is only ever appended, and the pending text is consumed. Unity's field
            // also handles backspace, caret movement and selection.
            if (focus.Equals(s) && s.width > 0f && EngineHost.Typed.Length > 0)
            {
                text += EngineHost.Typed;
                EngineHost.Typed = "";
            }
            EngineHost.DrawnItems.Add(new GuiItem { Kind = "TextField", Text = text, Rect = s });
            return text;
        }

        // Follows the pointer while it is held after a press inside the slider.
        public static float HorizontalSlider(Rect r, float value, float left, float right)
        {
            Rect s = ToScreen(r);
            if (EngineHost.PointerPressed && s.Contains(EngineHost.Pointer))
            {
                slider = s;
            }
            if (!EngineHost.PointerHeld)
            {
                slider = default;
            }
            if (slider.Equals(s) && s.width > 0f)
            {
                value = Mathf.Lerp(left, right, (EngineHost.Pointer.x - s.x) / s.width);
            }
            return value;
        }

        public static void DrawTexture(Rect r, Texture image)
        {
        }

        public static void DrawTexture(Rect r, Texture image, ScaleMode mode, bool alphaBlend = true)
        {
        }

        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords)
        {
        }
    }
}
