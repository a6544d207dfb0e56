// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUIStyleState, GUIContent,
// GUISkin, RectOffset, Font, Event): nothing is drawn; every Label/Box/DrawTexture of the last OnGUI
// pass is recorded as a line of text in GUI.Drawn so the host can print the screen.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum ScaleMode
    {
        StretchToFill = 0
    }

    public enum EventType
    {
        Repaint = 7,
        Layout = 8
    }

    public sealed class Event
    {
        private static readonly Event repaint = new Event { type = EventType.Repaint };

        public EventType type { get; private set; }

        // OnGUI runs once a frame here, as the repaint pass.
        public static Event current
        {
            get { return repaint; }
        }
    }

    public sealed class Font : Object
    {
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }

        public int horizontal
        {
            get { return left + right; }
        }

        public int vertical
        {
            get { return top + bottom; }
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public sealed class GUIStyle
    {
        private static readonly Regex tags = new Regex("<[^>]*>");

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            font = other.font;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public Font font { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public RectOffset padding { get; set; } = new RectOffset();

        // A plain estimate: each character 0.55 font sizes wide, each line 1.2 font sizes high
        // (font size 0 is the default 13), plus the padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content != null && content.text != null ? content.text : "";
            if (richText)
            {
                text = tags.Replace(text, "");
            }
            float fs = fontSize > 0 ? fontSize : 13f;
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string l in lines)
            {
                longest = Mathf.Max(longest, l.Length);
            }
            return new Vector2(longest * 0.55f * fs + padding.horizontal, lines.Length * 1.2f * fs + padding.vertical);
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white }, wordWrap = true };
    }

    public static class GUIUtility
    {
        // Scales everything drawn afterwards around the given screen point.
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector3 pivot = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        private static GUISkin m_skin;

        // One line per Label/Box/DrawTexture call of the last OnGUI pass.
        public static readonly List<string> Drawn = new List<string>();

        public static Color color = Color.white;

        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get
            {
                if (m_skin == null)
                {
                    m_skin = new GUISkin();
                }
                return m_skin;
            }
        }

        // Called by the frame loop before the OnGUI pass.
        internal static void BeginPass()
        {
            Drawn.Clear();
            matrix = Matrix4x4.identity;
            color = Color.white;
        }

        /// <summary>
        /// Unlike Unity, which draws the styled text inside the rect, this ignores the rect and the
        /// style. Only the raw string is recorded, so rich-text tags stay in the line, and
        /// GUI.color and GUI.matrix do not affect it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(text ?? "");
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Drawn.Add(content != null && content.text != null ? content.text : "");
        }

        /// <summary>
        /// Unlike Unity, which draws the image into the rect, this records the same fixed line for
        /// any rect or image, null included.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            Drawn.Add("[texture]");
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            Drawn.Add("[texture]");
        }
    }
}
