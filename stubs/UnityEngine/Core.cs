// Stand-in for the Unity engine (UnityEngine.dll): value types, objects, components, input and
// the frame loop, with only the members that ModHub, its host and its tests call. It renders
// nothing; Engine.Frame does the host's part of driving a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        CapsLock, Numlock, ScrollLock, Pause, Print,
        Minus, Equals, Comma, Period, Slash, Semicolon, Quote, BackQuote, LeftBracket, RightBracket, Backslash,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, LeftCommand, RightCommand,
        Mouse0, Mouse1, Mouse2
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, KeyDown, KeyUp, ScrollWheel, Repaint, Used }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum HideFlags { None, HideAndDontSave }
    public enum ScaleMode { StretchToFill, ScaleToFit }
    public enum CursorLockMode { None, Locked }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => Mathf.Sqrt(x * x + y * y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}x{height:0.#})";
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Matrix4x4
    {
        // ModHub only scales the GUI, so the diagonal is all that is kept.
        private float _x, _y;
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { _x = v.x, _y = v.y };
        internal Vector2 Apply(Vector2 p) => new Vector2(p.x * _x, p.y * _y);
        internal Vector2 Invert(Vector2 p) => new Vector2(p.x / _x, p.y / _y);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        /// <summary>
        /// A fixed tolerance of 1e-5 is used here, while Unity scales its tolerance with the size
        /// of the operands.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f;
    }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        private bool _destroyed;

        public string name;
        public HideFlags hideFlags;

        protected Object() { All.Add(this); }

        // A destroyed object equals null, as in the engine.
        private static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction happens at once in this stub, unlike Unity, which destroys the object at
            // the end of the current frame.
            obj._destroyed = true;
            All.Remove(obj);
            if (obj is GameObject go)
                foreach (var c in go.Components) Destroy(c);
            if (obj is MonoBehaviour b)
            {
                Engine.Behaviours.Remove(b);
                Engine.Call(b, "OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component
        {
            var c = Activator.CreateInstance<T>();
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                // Only Awake is called in this stub. Unity also calls OnEnable, and Start before
                // the first Update, and this stub never runs either.
                Engine.Call(b, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object { }
    public class MonoBehaviour : Component { }

    public class Texture2D : Object
    {
        private Color[] _pixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int anisoLevel;

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Reinitialize(width, height); }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
            return true;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        /// <summary>
        /// Empty in this stub, where Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920x1080 in this stub, unlike Unity, which reports the current
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        internal static void Next() => frameCount++;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    /// <summary>Stand-in only: what the engine does for the host each frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static Vector2 _mouse;

        /// <summary>What the last frame's Repaint pass drew, in screen pixels.</summary>
        public static readonly List<(string kind, Rect rect, string text)> Drawn = new List<(string, Rect, string)>();

        internal static void Call(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The engine logs a behaviour's exception and goes on with the frame.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.Error.WriteLine(e.InnerException); }
        }

        /// <summary>
        /// One frame: keys of KeyDown events go down (their modifiers held), Update and LateUpdate run
        /// on every live behaviour, then OnGUI once for each event and once more for Repaint.
        /// </summary>
        public static void Frame(params Event[] events)
        {
            Time.Next();
            Input.Down.Clear();
            // Held keys are cleared every frame, so GetKey is true only in the frame of the key's
            // KeyDown event. In Unity it stays true until the key is released.
            Input.Held.Clear();
            foreach (var e in events)
            {
                if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
                {
                    Input.Down.Add(e.keyCode);
                    Input.Held.Add(e.keyCode);
                }
                if (e.control) Input.Held.Add(KeyCode.LeftControl);
                if (e.shift) Input.Held.Add(KeyCode.LeftShift);
                if (e.alt) Input.Held.Add(KeyCode.LeftAlt);
            }
            foreach (var b in Behaviours.ToArray()) if (b != null) Call(b, "Update");
            foreach (var b in Behaviours.ToArray()) if (b != null) Call(b, "LateUpdate");

            // Unity also calls OnGUI with a Layout event before each event, and this stub never
            // sends Layout.
            foreach (var e in events.Append(new Event { type = EventType.Repaint }))
            {
                if (e.type == EventType.KeyDown || e.type == EventType.Repaint) e.screen = _mouse;
                else _mouse = e.screen;
                if (e.type == EventType.MouseDown) GUI.Focus = null;
                if (e.type == EventType.Repaint) Drawn.Clear();
                Event.current = e;
                foreach (var b in Behaviours.ToArray())
                {
                    if (b == null) continue;
                    GUI.Begin(b);
                    Call(b, "OnGUI");
                }
            }
            Event.current = null;
        }
    }
}
