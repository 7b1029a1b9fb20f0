// Stand-in for the Unity engine (not Unity's code): immediate GUI without a screen. Every pass
// records what it drew, in order; a driver reads that record, clicks a control by its text, sets
// what a field or slider returns in the next pass, focuses a control and sends a key event.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// BeginPass moves the queued click, field and slider values into the pass and builds its
    /// Event. Each control then records itself and takes what matches it, by text or by its running
    /// index. EndPass publishes the record, so values queued after a pass apply only to the next
    /// one.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public class GUIStyle
    {
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        /// <summary>
        /// Unity looks a string style up by name in the skin; here every name gives a new default
        /// style.
        /// </summary>
        public static implicit operator GUIStyle(string name) { return new GUIStyle(); }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public bool isKey { get; internal set; }
        public KeyCode keyCode { get; internal set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        private static List<string> s_drawing = new List<string>();
        private static List<string> s_drawn = new List<string>();
        private static int s_clickCount, s_nextClickCount;
        private static string s_click, s_nextClick, s_focused = string.Empty, s_nextName;
        private static Dictionary<int, string> s_fields = new Dictionary<int, string>(), s_nextFields = new Dictionary<int, string>();
        private static Dictionary<int, float> s_sliders = new Dictionary<int, float>(), s_nextSliders = new Dictionary<int, float>();
        private static int s_fieldIndex, s_sliderIndex;
        private static KeyCode? s_nextKey;

        /// <summary>Driver: what the last pass drew, in order.</summary>
        public static IReadOnlyList<string> Drawn { get { return s_drawn; } }
        /// <summary>Driver: the first (or the Nth) button or toggle of the next pass with this text is clicked.</summary>
        public static void Click(string text, int occurrence = 1) { s_nextClick = text; s_nextClickCount = occurrence; }
        /// <summary>Driver: the Nth text or password field (from 0) of the next pass returns this text.</summary>
        public static void SetField(int index, string text) { s_nextFields[index] = text; }
        /// <summary>Driver: the Nth slider (from 0) of the next pass returns this value.</summary>
        public static void SetSlider(int index, float value) { s_nextSliders[index] = value; }
        /// <summary>Driver: the next pass is a key event.</summary>
        public static void SendKey(KeyCode key) { s_nextKey = key; }
        public static void FocusControl(string name) { s_focused = name ?? string.Empty; }
        public static string GetNameOfFocusedControl() { return s_focused; }
        public static void SetNextControlName(string name) { s_nextName = name; }

        internal static void Reset()
        {
            s_drawn = new List<string>(); s_drawing = new List<string>();
            s_click = s_nextClick = s_nextName = null; s_focused = string.Empty; s_nextKey = null;
            s_nextFields.Clear(); s_nextSliders.Clear(); s_fields.Clear(); s_sliders.Clear();
        }
        internal static void BeginPass()
        {
            s_drawing = new List<string>();
            s_click = s_nextClick; s_nextClick = null; s_clickCount = s_nextClickCount;
            (s_fields, s_nextFields) = (s_nextFields, s_fields); s_nextFields.Clear();
            (s_sliders, s_nextSliders) = (s_nextSliders, s_sliders); s_nextSliders.Clear();
            s_fieldIndex = s_sliderIndex = 0;
            Event.current = new Event() { isKey = s_nextKey.HasValue, keyCode = s_nextKey ?? KeyCode.None };
            s_nextKey = null;
        }
        internal static void EndPass() { s_drawn = s_drawing; Event.current = new Event(); }

        internal static void Record(string kind, string text)
        {
            Color c = color;
            s_drawing.Add("[" + kind + "] " + text + (c.r == 1 && c.g == 1 && c.b == 1 ? string.Empty : " <" + c + ">"));
            s_nextName = null;
        }
        internal static bool Pressed(string kind, string text)
        {
            Record(kind, text);
            if (s_click == null || s_click != text || --s_clickCount > 0) return false;
            s_click = null;
            return true;
        }
        internal static string Field(string kind, string text)
        {
            if (s_fields.TryGetValue(s_fieldIndex++, out string typed)) text = typed;
            Record(kind, text);
            return text;
        }
        internal static float Slider(float value, float min, float max)
        {
            if (s_sliders.TryGetValue(s_sliderIndex++, out float moved)) value = Mathf.Clamp(moved, min, max);
            Record("slider", value.ToString(CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// The window function runs at once and the rect comes back unchanged, where Unity returns
        /// the moved rect after a drag.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record("window", text);
            func(id);
            return clientRect;
        }
        public static bool Button(Rect position, string text) { return Pressed("button", text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Pressed("button", text); }
        public static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) Record("box", text); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static void Box(string text, params GUILayoutOption[] options) { if (!string.IsNullOrEmpty(text)) GUI.Record("box", text); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("label", text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressed("button", text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field("field", text); }
        /// <summary>
        /// The mask character is ignored, so the record shows the password as typed.
        /// </summary>
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options) { return GUI.Field("password", password); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Pressed(value ? "toggle on" : "toggle off", text) ? !value : value;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.Slider(value, leftValue, rightValue);
        }

        /// <summary>
        /// Layout options are empty here, so widths and heights have no effect.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
    }
}
