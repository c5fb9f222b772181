// Stand-in for the Unity engine: the members the plugin calls, a clock and keyboard that the host's
// part sets each frame, and an immediate-mode GUI that records the text of each control it draws.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class MonoBehaviour : Object
    {
        /// <summary>Calls the named method, private or not, as Unity calls Awake, Update, OnGUI and OnDestroy.</summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        public static float value => (float)source.NextDouble();
    }

    public enum KeyCode
    {
        None,
        Alpha1, Alpha2, Alpha3, Alpha4,
        Keypad1, Keypad2, Keypad3, Keypad4,
        LeftAlt, RightAlt,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>The keys the host's part holds down for the current frame.</summary>
        public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum TextureFormat { RGBA32 }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public struct Color
    {
        public Color(float r, float g, float b, float a = 1f) { }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public RectOffset padding { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        /// <summary>The text of each control drawn since the host's part cleared it, a control a line.</summary>
        public static readonly List<string> drawn = new List<string>();
        /// <summary>The number, counted from 1 among this frame's buttons, that the host's part clicks; 0 for none.</summary>
        public static int clickedButton;
        private static int buttonCount;

        /// <summary>Starts a frame's drawing: clears what was drawn and numbers buttons from 1 again.</summary>
        public static void BeginFrame()
        {
            drawn.Clear();
            buttonCount = 0;
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style) { }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            drawn.Add(text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int number = ++buttonCount;
            drawn.Add("[button " + number + (enabled ? "" : ", disabled") + "] " + text);
            return enabled && number == clickedButton;
        }
    }
}
