// Stand-in for Unity: immediate-mode GUI. Calls made in OnGUI are recorded (EngineLoop.ScreenLabels).
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's immediate-mode GUI: Label only records its text while inside OnGUI, and
    /// DrawTexture does nothing, unlike Unity, which draws both.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        internal static void Record(string text) { if (EngineLoop.s_inGUI && !string.IsNullOrEmpty(text)) EngineLoop.s_guiLabels.Add(text); }
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
