// Stand-in for the engine's immediate-mode GUI (IMGUI): the controls answer to the frame's events,
// and what the Repaint pass draws is recorded in Engine.Drawn instead of rendered.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public KeyCode keyCode;
        public char character;
        public bool control, shift, alt;
        public Vector2 delta;
        internal Vector2 screen;

        /// <summary>Set in screen pixels; read in the GUI coordinates of the control being drawn.</summary>
        public Vector2 mousePosition
        {
            get => GUI.ToGui(screen);
            set => screen = value;
        }

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset border, padding;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            border = other.border; padding = other.padding; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            // The four states are shared with the source here, so editing the copy's textColor
            // changes both; Unity's copy constructor gives the copy its own states.
            normal = other.normal; hover = other.hover; active = other.active; focused = other.focused;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUILayoutOption
    {
        internal bool Expand;
    }

    public static class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption { Expand = expand };
        public static void Space(float pixels) => GUI.LayoutY += pixels;
    }

    public static class GUILayoutUtility
    {
        /// <summary>Rows top to bottom; an expanding one takes the width of the GUI.</summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (var o in options) if (o.Expand) width = GUI.ToGui(new Vector2(Screen.width, 0f)).x;
            // Rows are handed out at once in every event, whereas Unity first computes the layout
            // in a separate Layout event.
            var r = new Rect(0f, GUI.LayoutY, width, height);
            GUI.LayoutY += height;
            return r;
        }
    }

    public static class GUI
    {
        private static readonly List<(Vector2 offset, Rect clip)> _views = new List<(Vector2, Rect)>();
        private static object _owner;
        private static int _fieldCount;
        internal static float LayoutY;
        /// <summary>The text field that has keyboard focus: its behaviour and its place among the fields.</summary>
        internal static (object owner, int index)? Focus;

        public static Matrix4x4 matrix { get; set; }

        internal static void Begin(object owner)
        {
            _owner = owner;
            _fieldCount = 0;
            _views.Clear();
            LayoutY = 0f;
            matrix = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
        }

        private static Vector2 Offset => _views.Count > 0 ? _views[_views.Count - 1].offset : new Vector2(0f, 0f);
        private static Rect Clip => _views.Count > 0 ? _views[_views.Count - 1].clip : new Rect(0f, 0f, Screen.width, Screen.height);

        internal static Vector2 ToGui(Vector2 screen) => matrix.Invert(screen) - Offset;

        private static Rect ToScreen(Rect r)
        {
            Vector2 a = matrix.Apply(new Vector2(r.x, r.y) + Offset), b = matrix.Apply(new Vector2(r.xMax, r.yMax) + Offset);
            return new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        private static void Record(string kind, Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            Rect s = ToScreen(r), shown = Intersect(s, Clip);
            // What a scroll view clips away is not drawn.
            if (shown.width <= 0f || shown.height <= 0f) return;
            Engine.Drawn.Add((kind, s, text));
        }

        private static bool Clicked(Rect r)
        {
            var e = Event.current;
            return e.type == EventType.MouseDown && r.Contains(e.mousePosition) && Clip.Contains(e.screen);
        }

        public static void Box(Rect r, GUIContent content, GUIStyle style) => Record("box", r, "");
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text);
        public static void DrawTexture(Rect r, Texture2D texture) => Record("texture", r, texture?.name);
        public static void DrawTexture(Rect r, Texture2D texture, ScaleMode mode) => Record("texture", r, texture?.name);
        public static void DrawTextureWithTexCoords(Rect r, Texture2D texture, Rect texCoords) => Record("texture", r, texture?.name);

        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Button(r, "", style);

        public static bool Button(Rect r, string text, GUIStyle style)
        {
            Record("button", r, text);
            // Returns true on the mouse-down itself, whereas Unity's button fires on the mouse-up
            // over the button after a press on it.
            if (!Clicked(r)) return false;
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// A click focuses the field. As in the engine, it shows the text it is given on each call,
        /// and the focused one returns that text edited by the event.
        /// </summary>
        public static string TextField(Rect r, string text, GUIStyle style)
        {
            var id = (_owner, _fieldCount++);
            var e = Event.current;
            if (Clicked(r))
            {
                Focus = id;
                e.Use();
            }
            if (Focus == id && e.type == EventType.KeyDown)
            {
                // Only Backspace at the end and printable characters edit the text here; Unity's
                // field also has a cursor, selection, Delete, arrow keys and clipboard.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character >= ' ') text += e.character;
                e.Use();
            }
            Record("textfield", r, text);
            return text;
        }

        public static float HorizontalSlider(Rect r, float value, float min, float max, GUIStyle slider, GUIStyle thumb)
        {
            // Only a click moves the value here; Unity's slider can also be dragged.
            if (Clicked(r))
            {
                value = min + (max - min) * Mathf.Clamp01((Event.current.mousePosition.x - r.x) / r.width);
                Event.current.Use();
            }
            Record("slider", r, value.ToString("0.##", CultureInfo.InvariantCulture));
            return value;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical)
        {
            var e = Event.current;
            Rect clip = Intersect(Clip, ToScreen(position));
            if (e.type == EventType.ScrollWheel && clip.Contains(e.screen))
            {
                // One wheel step scrolls 20 units.
                scroll.y += e.delta.y * 20f;
                e.Use();
            }
            scroll.x = Mathf.Clamp(scroll.x, 0f, Mathf.Max(0f, view.width - position.width));
            scroll.y = Mathf.Clamp(scroll.y, 0f, Mathf.Max(0f, view.height - position.height));
            // No scrollbars are drawn and the scrollbar styles and always-show flags are ignored,
            // unlike Unity.
            _views.Add((Offset + new Vector2(position.x, position.y) - scroll, clip));
            return scroll;
        }

        public static void EndScrollView() => _views.RemoveAt(_views.Count - 1);
    }
}
