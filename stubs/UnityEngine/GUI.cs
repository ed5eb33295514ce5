// Stand-in for Unity's immediate-mode GUI: GUI, GUILayout, GUISkin, GUIStyle, GUILayoutOption and FontStyle
// (engine core), written for this project. Nothing is drawn: each item is noted for EngineHost.GuiDrawn.
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text) =>
            EngineHost.GuiDraw(string.Format(CultureInfo.InvariantCulture, "Box {0} \"{1}\"", position, text));
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) => EngineHost.GuiDraw($"Area {screenRect}");

        public static void EndArea()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) =>
            EngineHost.GuiDraw($"Label \"{text}\"");
    }
}
