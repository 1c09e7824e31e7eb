// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event) (the engine can't be had here):
// each control drawn in OnGUI is recorded by StandIn.Ui, which also answers the host's clicks and typing.
using StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { KeyDown = 4, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public Font font;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), focused = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; font = other.font; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); focused = Copy(other.focused); active = Copy(other.active);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }

        public static void Box(Rect position, string text) => Ui.Control("Box", text, position);
        public static void Label(Rect position, string text) => Ui.Control("Label", text, position);
        /// <summary>
        /// The style is ignored in this stub, as in the other overloads that take one; Unity draws
        /// and sizes the control with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Ui.Control("Label", text, position);
        public static bool Button(Rect position, string text) => Ui.Control("Button", text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Ui.Control("Button", text, position);
        public static bool Toggle(Rect position, bool value, string text) => Ui.Control(value ? "On" : "Off", text, position) != value;
        public static string TextField(Rect position, string text, int maxLength) => Ui.Field(false, text, position, maxLength);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Ui.Field(false, text, position, maxLength);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Ui.Field(true, text, position, maxLength);
        /// <summary>
        /// Draws nothing in this stub, unlike Unity's GUI.DrawTexture, and the texture is not
        /// recorded either.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// The scroll position comes back unchanged in this stub, so the wheel and scrollbars never
        /// scroll; Unity returns the position the user has scrolled to.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => scrollPosition;
        public static void EndScrollView() { }
        public static void SetNextControlName(string name) => Ui.NextName = name;
        public static void FocusControl(string name) => Ui.Focus = name;
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        /// <summary>
        /// No layout is done here: the button is recorded with an empty Rect and the options are
        /// ignored, while Unity places it within the current layout group.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) => Ui.Control("Button", text, default);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
