// Stand-in for the Unity engine (UnityEngine.dll): only the members that the plug-in and the
// example call. The maths is real; objects, components and messages work the way the engine's do;
// the immediate-mode GUI does no layout or drawing, it records what each pass draws and answers
// the clicks and the typing that the example queues for it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // As in the engine, two vectors closer than 1e-5 are equal.
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString("F1");
        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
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
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##} x {3:0.##})", x, y, width, height);
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum CursorLockMode { None, Locked }

    // The example advances the clock and presses the keys, one frame at a time.
    public static class Time
    {
        public static float unscaledTime;
        public static float deltaTime;
    }

    public static class Input
    {
        // Keys pressed this frame; a typed key is down, held and let go within its one frame.
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, while Unity reports the size of the
        /// actual game window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType;
    }

    public class Object
    {
        bool m_destroyed;

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            // The stub marks the object, and a game object's components, destroyed at once, so
            // they compare equal to null right after the call. Unity delays the destruction until
            // after the current frame's Update loop.
            obj.m_destroyed = true;
            if (obj is GameObject go) foreach (var c in go.m_components) c.m_destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            m_components.Add(c);
            // Only Awake is called here. Unity also calls OnEnable on an enabled behaviour right
            // away, and Start before its first Update.
            Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in m_components)
                if (c is T t) return t;
            return null;
        }

        // Calls the named method, of any visibility, on every component that has one.
        public void SendMessage(string methodName)
        {
            // A method name that no component has is silently ignored, and only methods without
            // parameters are found. Unity's SendMessage with default options logs an error when no
            // component receives it.
            foreach (var c in m_components.ToArray()) Call(c, methodName);
        }

        static void Call(Component c, string methodName)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }

    // Keeps its pixels row by row from the bottom, as floats, so a channel may hold a height.
    public class Texture2D : Object
    {
        public readonly int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        readonly Color[] m_pixels;

        public Texture2D(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture keeps float colours and has
        /// no mip levels. Unity stores pixels in the given format and allocates mip levels when
        /// mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);
        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < m_pixels.Length; i++)
                m_pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }
        public Color32[] GetPixels32()
        {
            var result = new Color32[m_pixels.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Color c = m_pixels[i];
                result[i] = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
            }
            return result;
        }
        static byte Byte(float f) => (byte)Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(m_pixels, (y + row) * width + x, result, row * blockWidth, blockWidth);
            return result;
        }
        // Nothing to upload: the pixels stay readable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, ScrollWheel, Repaint, Layout, Used }

    public class Event
    {
        // Set by the example for each GUI pass.
        public static Event current;
        public EventType type;
        public readonly EventType rawType;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public Vector2 delta;
        public int button;

        public Event(EventType type) { this.type = type; rawType = type; }
        public void Use() => type = EventType.Used;
    }

    public class ExitGUIException : Exception { }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperCenter, MiddleLeft, MiddleCenter }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public RectOffset padding;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; padding = other.padding;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), box = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUILayoutOption { }

    // One thing that a GUI pass drew: its kind, its text, its rect on the screen where one was
    // given, and for a texture the texture and the part of it shown.
    public class Drawn
    {
        public string Kind, Text;
        public Rect? Rect;
        public Texture2D Texture;
        public Rect? TexCoords;
    }

    // What the current GUI pass has drawn, and the input the example queued for it.
    public static class GUIPass
    {
        public static readonly List<Drawn> Drawn = new List<Drawn>();
        // The button, counted from 0 in drawing order, that a queued click lands on; -1 for none.
        public static int Click = -1;
        // Text typed into the focused text field, or null.
        public static string Typed;
        static int s_buttons;
        static readonly Stack<Vector2> s_groups = new Stack<Vector2>();

        public static void Begin(Event e)
        {
            Event.current = e;
            Drawn.Clear();
            s_buttons = 0;
            s_groups.Clear();
        }

        internal static void Add(string kind, string text, Rect? rect, Texture2D texture = null, Rect? texCoords = null)
        {
            if (rect is Rect r) { foreach (var g in s_groups) { r.x += g.x; r.y += g.y; } rect = r; }
            Drawn.Add(new Drawn { Kind = kind, Text = text, Rect = rect, Texture = texture, TexCoords = texCoords });
        }

        internal static bool Button(string text, Rect? rect)
        {
            Add("Button", text, rect);
            if (s_buttons++ != Click) return false;
            Click = -1;
            return true;
        }

        internal static void BeginGroup(Rect r)
        {
            s_groups.Push(new Vector2(r.x, r.y));
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x - r.x, Event.current.mousePosition.y - r.y);
        }

        internal static void EndGroup()
        {
            var g = s_groups.Pop();
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x + g.x, Event.current.mousePosition.y + g.y);
        }
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;

        public static void DrawTexture(Rect position, Texture2D image) => GUIPass.Add("Texture", null, position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture2D image, Rect texCoords, bool alphaBlend)
        {
            GUIPass.Add("Texture", null, position, image, texCoords);
        }
        public static void Label(Rect position, string text, GUIStyle style) => GUIPass.Add("Label", text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GUIPass.Add("Box", null, position);
        /// <summary>
        /// The style is ignored and nothing is drawn. The button counts as clicked only when
        /// GUIPass.Click equals its place in drawing order, not through a mouse event as in Unity.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => GUIPass.Button(text, position);
        public static void BeginGroup(Rect position) => GUIPass.BeginGroup(position);
        public static void EndGroup() => GUIPass.EndGroup();
        // The stand-in has one text field at a time, and typed text goes to it.
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
    }

    // No layout is done: what is drawn is recorded without a rect.
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// The scroll position comes back unchanged, whereas Unity's scroll view returns the
        /// position after scroll-wheel and drag input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUIPass.Add("Label", text, null);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUIPass.Button(text, null);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            if (GUIPass.Typed != null) { text = GUIPass.Typed; GUIPass.Typed = null; }
            if (text.Length > maxLength) text = text.Substring(0, maxLength);
            GUIPass.Add("TextField", text, null);
            return text;
        }
    }

    public static class GUILayoutUtility
    {
        // Without layout, a layout element has no rect.
        public static Rect GetLastRect() => new Rect();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11, Null }
}
