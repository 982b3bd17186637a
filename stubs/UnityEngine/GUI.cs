// Stand-in for the Unity engine: immediate-mode GUI. It draws nothing and keeps the text of each
// label drawn in the last frame, which Engine.Labels hands to the start and the tests.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        private readonly int m_width;

        public Texture2D(int width, int height)
        {
            m_pixels = new Color[width * height];
            m_width = width;
        }

        public void SetPixel(int x, int y, Color color) => m_pixels[y * m_width + x] = color;

        /// <summary>
        /// Does nothing here; Unity's Apply uploads the set pixels to the graphics card.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only these four settings, where Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture2D image)
        {
        }
    }

    public static class GUILayout
    {
        internal static readonly List<string> s_labels = new List<string>();

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Label(string text, GUIStyle style) => s_labels.Add(text);

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }
    }
}
