// Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUIContent, GUIStyle, Event): nothing
// is drawn; each call is recorded as a control of the current OnGUI pass and answers the editor
// host's input.
using System;
using UnityStandIn;

namespace UnityEngine
{
    public enum EventType
    {
        KeyDown = 4,
        Repaint = 7
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27
    }

    [Flags]
    public enum EventModifiers
    {
        None = 0,
        Control = 2,
        Command = 8
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleToFit = 2
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
    }

    public class GUIContent
    {
        public GUIContent()
        {
        }

        public GUIContent(string text) : this(text, null, "")
        {
        }

        public GUIContent(string text, string tooltip) : this(text, null, tooltip)
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text;
            this.image = image;
            this.tooltip = tooltip;
        }

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Alignment and padding are not copied in this stub, unlike Unity's copy constructor,
        /// which copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            richText = other.richText;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            font = other.font;
        }

        public GUIStyle(string styleName)
        {
        }

        public static GUIStyle none => new GUIStyle();

        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; }

        /// <summary>
        /// Lines of the text, wrapped at about 7 pixels a character when wordWrap is on, at 16
        /// pixels each.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            var charsPerLine = Math.Max(1, (int)(width / 7));
            var lines = 0;
            foreach (var line in (content.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (line.Length + charsPerLine - 1) / charsPerLine) : 1;
            return lines * 16f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            return Recorder.Button(content);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
        }

        /// <summary>
        /// In this stub, keyboard focus does not move, unlike Unity, which gives focus to the
        /// control of that name.
        /// </summary>
        public static void FocusControl(string name)
        {
        }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Recorder.Button(new GUIContent(text));
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return Recorder.Button(content);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Recorder.Button(new GUIContent(text));
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return Recorder.Button(content);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Recorder.Label(text);
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            Recorder.Label(text);
        }

        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options)
        {
            return Recorder.Popup("", selected, texts);
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// These options carry no value in this stub and change no size, whereas in Unity they set
        /// the size of the control they are passed to.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// In this stub the rectangle always sits at the origin with the asked size; Unity reserves
        /// space in the current layout and returns where it was placed.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return new Rect(0, 0, width, height);
        }

        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options)
        {
            return new Rect(0, 0, maxWidth, maxHeight);
        }
    }
}
