// Stand-in for Unity's immediate-mode GUI (UnityEngine.dll): each control is drawn as a line of text into
// GUI.Drawn, and GUI.Click, set by the host, clicks the next control whose label starts with it.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2 { public float x, y; }

    public sealed class GUIStyle { }

    public sealed class GUISkin { public GUIStyle button = new GUIStyle(); }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static readonly List<string> Drawn = new List<string>();
        public static string Click;
        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        public static void DragWindow() { }

        internal static bool Clicked(string label)
        {
            if (!enabled || Click == null || !(label == Click || label.StartsWith(Click + " "))) return false;
            Click = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            GUI.Drawn.Add("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text) { GUI.Drawn.Add(text); }

        public static bool Toggle(bool value, string text, GUIStyle style = null)
        {
            GUI.Drawn.Add((value ? "[x] " : "[ ] ") + text);
            return GUI.Clicked(text) ? !value : value;
        }

        public static bool Button(string text)
        {
            GUI.Drawn.Add("<" + text + ">" + (GUI.enabled ? "" : " (disabled)"));
            return GUI.Clicked(text);
        }

        /// <summary>
        /// The width is ignored here, unlike Unity, where the returned option fixes the control's
        /// width.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// Returns the position unchanged, unlike Unity, which returns the position after any
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) { return scrollPosition; }
        public static void EndScrollView() { }
    }
}
