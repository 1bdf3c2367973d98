// Stand-in for Unity: immediate-mode GUI. Calls made in OnGUI are recorded (EngineLoop.ScreenLabels / ScreenTextures).
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public static Event current { get; set; } = new Event();
        public void Use() { type = EventType.Used; }
    }

    public class Font : Object
    {
        public int fontSize { get; set; } = 14;
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    [Serializable]
    public sealed class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public Font font;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public float fixedWidth, fixedHeight;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; font = other.font; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public static GUIStyle none => new GUIStyle();
        public Vector2 CalcSize(GUIContent content) => new Vector2((content?.text?.Length ?? 0) * Math.Max(fontSize, 12) * 0.55f, Math.Max(fontSize, 12) * 1.3f);
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle textArea = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle window = new GUIStyle { name = "window" };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
    }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public string tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new GUIContent();
    }

    public static class GUI
    {
        private static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { name = "GameSkin" }); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4Stub matrix { get; set; }

        internal static void ResetState() { color = Color.white; backgroundColor = Color.white; contentColor = Color.white; enabled = true; }

        internal static void Record(string text) { if (EngineLoop.s_inGUI && !string.IsNullOrEmpty(text)) EngineLoop.s_guiLabels.Add(text); }
        internal static void RecordTexture(Texture t) { if (EngineLoop.s_inGUI && t != null) EngineLoop.s_guiTextures.Add(t.name); }

        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void Label(Rect position, GUIContent content) { Record(content?.text); RecordTexture(content?.image); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Label(position, content);
        public static void Label(Rect position, Texture image) => RecordTexture(image);
        public static void Box(Rect position, string text) => Record(text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(text);
        public static void Box(Rect position, GUIContent content) => Label(position, content);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Label(position, content);
        public static bool Button(Rect position, string text) { Record(text); return false; }
        public static bool Button(Rect position, string text, GUIStyle style) { Record(text); return false; }
        public static bool Button(Rect position, GUIContent content) { Label(position, content); return false; }
        public static bool Toggle(Rect position, bool value, string text) { Record(text); return value; }
        public static string TextField(Rect position, string text) { Record(text); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Record(text); return text; }
        public static string TextArea(Rect position, string text) { Record(text); return text; }
        public static void DrawTexture(Rect position, Texture image) => RecordTexture(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => RecordTexture(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => RecordTexture(image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => RecordTexture(image);
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }

    /// <summary>Placeholder type for GUI.matrix (no rendering transform here).</summary>
    public struct Matrix4x4Stub { }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Record(content?.text);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record(text); return false; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record(text); return false; }
        public static string TextField(string text, params GUILayoutOption[] options) { GUI.Record(text); return text; }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { GUI.Record(text); return value; }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption();
    }
}
