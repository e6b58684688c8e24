// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, Event, Texture2D). Not a
// renderer: each Repaint's labels and textures are kept as a list the host can print.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each GUI.Label and GUI.DrawTexture call made while Event.current.type is Repaint is recorded
    /// with its rect, the current GUI.color and its text. Calls made in Layout are dropped.
    /// EndRepaint moves the recorded calls into LastRepaint and resets GUI.color to white, so the
    /// next frame starts empty.
    /// </summary>
    public enum EventType
    {
        Layout,
        Repaint
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type { get; internal set; }
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>
        /// Apply does nothing in this stub, whereas in Unity it uploads the pixels set with
        /// SetPixel to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public bool wordWrap;
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 12, normal = { textColor = Color.white } };
    }

    /// <summary>
    /// One thing drawn in a Repaint: a label with its text, or a texture (Text null).
    /// </summary>
    public sealed class GuiDrawCall
    {
        public Rect Rect;
        public Color Color;
        public string Text;
    }

    public static class GUI
    {
        private static readonly List<GuiDrawCall> Drawing = new List<GuiDrawCall>();

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// What the last finished Repaint drew, in order.
        /// </summary>
        public static IReadOnlyList<GuiDrawCall> LastRepaint { get; private set; } = new List<GuiDrawCall>();

        /// <summary>
        /// The style is ignored in this stub, unlike Unity, which lays the text out with it; only
        /// the rect, GUI.color and text are kept.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);

        public static void DrawTexture(Rect position, Texture image) => Record(position, null);

        private static void Record(Rect position, string text)
        {
            if (Event.current.type == EventType.Repaint)
            {
                Drawing.Add(new GuiDrawCall { Rect = position, Color = color, Text = text });
            }
        }

        internal static void EndRepaint()
        {
            LastRepaint = Drawing.ToArray();
            Drawing.Clear();
            color = Color.white;
        }
    }
}
