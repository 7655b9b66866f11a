// Stand-in for the Unity engine (UnityEngine): IMGUI that draws a text "screen" and takes queued clicks and typing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Lacks Unity's drag, command and context-click event types.
    /// </summary>
    public enum EventType
    {
        MouseDown,
        MouseUp,
        MouseMove,
        MouseDrag,
        KeyDown,
        KeyUp,
        ScrollWheel,
        Repaint,
        Layout,
        Used,
        Ignore,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic,
    }

    public class Event
    {
        private Event()
        {
        }

        // Never null; a Layout event outside OnGUI.
        public static Event current { get; } = new Event();

        public EventType type { get; set; } = EventType.Layout;

        // ScrollWheel: y is the wheel steps, positive down.
        public Vector2 delta { get; set; }
    }

    public class GUIContent
    {
        public GUIContent() : this("", "")
        {
        }

        public GUIContent(string text) : this(text, "")
        {
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public string text { get; set; }
        public string tooltip { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        private static GUIStyle s_none;

        // normal, onNormal, hover, onHover, active, onActive, focused, onFocused
        private readonly GUIStyleState[] m_states = new GUIStyleState[8];

        public GUIStyle()
        {
            for (int i = 0; i < m_states.Length; i++)
            {
                m_states[i] = new GUIStyleState();
            }
        }

        // A full copy: states and offsets are new objects.
        public GUIStyle(GUIStyle other) : this()
        {
            if (other == null)
            {
                return;
            }
            for (int i = 0; i < m_states.Length; i++)
            {
                GUIStyleState s = other.m_states[i];
                if (s != null)
                {
                    m_states[i].background = s.background;
                    m_states[i].textColor = s.textColor;
                }
            }
            border = Copy(other.border);
            padding = Copy(other.padding);
            margin = Copy(other.margin);
            richText = other.richText;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }

        public static GUIStyle none => s_none ?? (s_none = new GUIStyle());

        public GUIStyleState normal { get => m_states[0]; set => m_states[0] = value; }
        public GUIStyleState onNormal { get => m_states[1]; set => m_states[1] = value; }
        public GUIStyleState hover { get => m_states[2]; set => m_states[2] = value; }
        public GUIStyleState onHover { get => m_states[3]; set => m_states[3] = value; }
        public GUIStyleState active { get => m_states[4]; set => m_states[4] = value; }
        public GUIStyleState onActive { get => m_states[5]; set => m_states[5] = value; }
        public GUIStyleState focused { get => m_states[6]; set => m_states[6] = value; }
        public GUIStyleState onFocused { get => m_states[7]; set => m_states[7] = value; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }

        // Looks the style up by name in the current skin ("box" -> GUI.skin.box).
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str) ?? none;

        private static RectOffset Copy(RectOffset o) => o == null ? null : new RectOffset(o.left, o.right, o.top, o.bottom);
    }

    public class GUISkin : ScriptableObject
    {
        /// <summary>
        /// Only these ten styles; Unity's GUISkin also has slider and thumb styles and
        /// customStyles, none of which GetStyle here can find.
        /// </summary>
        private static readonly string[] s_styleNames =
        {
            "box", "button", "toggle", "label", "textfield", "textarea", "window", "scrollview",
            "verticalscrollbar", "horizontalscrollbar",
        };

        private GUIStyle[] m_styles = new GUIStyle[s_styleNames.Length];

        public GUISkin()
        {
            for (int i = 0; i < m_styles.Length; i++)
            {
                m_styles[i] = new GUIStyle();
            }
        }

        public GUIStyle box { get => m_styles[0]; set => m_styles[0] = value; }
        public GUIStyle button { get => m_styles[1]; set => m_styles[1] = value; }
        public GUIStyle toggle { get => m_styles[2]; set => m_styles[2] = value; }
        public GUIStyle label { get => m_styles[3]; set => m_styles[3] = value; }
        public GUIStyle textField { get => m_styles[4]; set => m_styles[4] = value; }
        public GUIStyle textArea { get => m_styles[5]; set => m_styles[5] = value; }
        public GUIStyle window { get => m_styles[6]; set => m_styles[6] = value; }
        public GUIStyle scrollView { get => m_styles[7]; set => m_styles[7] = value; }
        public GUIStyle verticalScrollbar { get => m_styles[8]; set => m_styles[8] = value; }
        public GUIStyle horizontalScrollbar { get => m_styles[9]; set => m_styles[9] = value; }

        // By style name, ignoring case; null when the skin has no such style.
        public GUIStyle GetStyle(string styleName)
        {
            int i = Array.FindIndex(s_styleNames, n => string.Equals(n, styleName, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? null : m_styles[i];
        }

        // An instantiated skin gets its own copies of the styles.
        internal override void OnCloned()
        {
            m_styles = Array.ConvertAll(m_styles, s => s == null ? null : new GUIStyle(s));
        }
    }

    /// <summary>
    /// Only records kind and value for the text screen, which reads Height alone, for scroll-view
    /// sizes; Unity's layout applies every option.
    /// </summary>
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string kind, float value)
        {
            Kind = kind;
            Value = value;
        }

        internal string Kind { get; }
        internal float Value { get; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        private static GUISkin s_defaultSkin;

        // Never null: null (or a destroyed skin) gives the default skin.
        public static GUISkin skin
        {
            get
            {
                if (s_skin == null)
                {
                    if (s_defaultSkin == null)
                    {
                        s_defaultSkin = ScriptableObject.CreateInstance<GUISkin>();
                        s_defaultSkin.name = "GameSkin";
                    }
                    s_skin = s_defaultSkin;
                }
                return s_skin;
            }
            set => s_skin = value;
        }

        /// <summary>
        /// The colours are stored but colour nothing on the text screen.
        /// </summary>
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        // Set in the Repaint pass by a control with a tooltip under the mouse (the last clicked one).
        public static string tooltip { get; set; } = "";

        // The window function runs in place; the window adds a "== TITLE ==" line.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            // Unity queues the window and calls func after the caller's OnGUI; here it runs at
            // once, style is ignored and the returned rect never moves.
            int depth = GuiPass.BeginWindow(text + " == " + clientRect.width + "x" + clientRect.height);
            try
            {
                func(id);
            }
            finally
            {
                GuiPass.EndWindow(depth);
            }
            return clientRect;
        }

        /// <summary>
        /// Does nothing, so windows cannot be dragged as in Unity.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }

        /// <summary>
        /// Draws nothing on the text screen.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        /// <summary>
        /// position is ignored; Unity draws the label inside it.
        /// </summary>
        public static void Label(Rect position, string text) => GuiPass.Label(text);

        /// <summary>
        /// position is ignored; true comes from a queued click on the same text, not from the mouse
        /// being inside the rect as in Unity.
        /// </summary>
        public static bool Button(Rect position, string text) => GuiPass.Button(text, null);

        internal static void Reset()
        {
            s_skin = null;
            s_defaultSkin = null;
            backgroundColor = color = contentColor = Color.white;
            tooltip = "";
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GuiPass.Label(text, options);
        /// <summary>
        /// The style argument is ignored in these overloads, as in the other GUILayout controls
        /// here.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiPass.Label(text, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GuiPass.Label(content?.text, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiPass.Label(content?.text, options);

        public static bool Button(string text, params GUILayoutOption[] options) => GuiPass.Button(text, null, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GuiPass.Button(text, null, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GuiPass.Button(content?.text, content?.tooltip, options);

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GuiPass.Button(content?.text, content?.tooltip, options);

        /// <summary>
        /// No keyboard focus or caret: a queued Type call replaces the whole text at once, where
        /// Unity edits the focused field key by key.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) => GuiPass.TextField(text, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GuiPass.TextField(text, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GuiPass.Toggle(value, text, null, options);

        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options)
            => GuiPass.Toggle(value, content?.text, content?.tooltip, options);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GuiPass.Choice(selected, texts, options);

        /// <summary>
        /// xCount is ignored; the entries stay on one line instead of forming a grid.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
            => GuiPass.Choice(selected, texts, options);

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiPass.BeginHorizontal(options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiPass.BeginHorizontal(options);
        public static void EndHorizontal() => GuiPass.EndHorizontal();

        // Vertical groups shape nothing on the text screen; scroll views and spaces only measure
        // heights, so the mouse wheel can move a scroll view within what it holds.
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => GuiPass.BeginScrollView(scrollPosition, options);

        public static void EndScrollView() => GuiPass.EndScrollView();

        public static void Space(float pixels) => GuiPass.Space(pixels);

        /// <summary>
        /// Adds no flexible space; Unity's layout would push neighbours apart.
        /// </summary>
        public static void FlexibleSpace()
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1f : 0f);
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Reserves no layout space and always starts at the origin, unlike Unity, which places the
        /// rect in the current layout group.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    // One GUI pass: builds the screen lines in Repaint, matches the queued click or typing in the input pass.
    internal static class GuiPass
    {
        private static readonly Regex s_tags = new Regex("</?[A-Za-z]+(=[^<>]*)?>");
        private static readonly List<string> s_lines = new List<string>();
        private static readonly List<string> s_parts = new List<string>();
        private static int s_depth;
        private static int s_fields;
        private static int s_clickSeen;
        private static int s_hoverSeen;

        internal static string ClickText;
        internal static int ClickOccurrence;
        internal static int TypeField;
        internal static string TypeText;
        internal static bool Matched;
        internal static string HoverText;
        internal static int HoverOccurrence;

        // The wheel moves a scroll view this many pixels per step; a line without a Height option
        // counts this high.
        internal const float PixelsPerWheelStep = 100f;
        internal const float DefaultLineHeight = 22f;

        // Content and view heights of the first scroll view drawn in the last Layout pass, the one
        // a ScrollWheel event goes to. Only the open (outermost) scroll view measures, at its own
        // horizontal depth.
        private static Vector2 s_firstScrollSize;
        private static int s_scrollCount;
        private static int s_scrollOpen;
        private static int s_scrollDepth;
        private static float s_content;
        private static float s_view;
        private static float s_line;

        // Rich-text tags stripped, then trimmed.
        internal static string Visible(string text) => text == null ? "" : s_tags.Replace(text, "").Trim();

        internal static void Reset()
        {
            ClickText = TypeText = HoverText = null;
            TypeField = 0;
            Begin(EventType.Layout);
        }

        internal static void Begin(EventType type)
        {
            Event.current.type = type;
            s_lines.Clear();
            s_parts.Clear();
            s_depth = s_fields = s_clickSeen = s_hoverSeen = 0;
            s_scrollCount = s_scrollOpen = 0;
            GUI.tooltip = "";
        }

        internal static string End()
        {
            EndBehaviour();
            return string.Join("\n", s_lines);
        }

        // Closes whatever one OnGUI call left open.
        internal static void EndBehaviour()
        {
            Flush();
            s_depth = 0;
        }

        internal static void BeginHorizontal(GUILayoutOption[] options)
        {
            // A line in the open scroll view is as high as its Height option or its highest control.
            if (s_scrollOpen > 0 && s_depth == s_scrollDepth)
            {
                s_line = Height(options, 0f);
            }
            else
            {
                Measure(options, 0f);
            }
            s_depth++;
        }

        internal static void EndHorizontal()
        {
            if (s_depth == 0)
            {
                return;
            }
            if (--s_depth == 0)
            {
                Flush();
            }
            if (s_scrollOpen > 0 && s_depth == s_scrollDepth)
            {
                s_content += s_line > 0f ? s_line : DefaultLineHeight;
            }
        }

        // A ScrollWheel event moves the first scroll view drawn, between its top and the end of
        // what it held in the last Layout pass, and is then used up.
        internal static Vector2 BeginScrollView(Vector2 position, GUILayoutOption[] options)
        {
            // Nested scroll views return their position untouched, so they never scroll, unlike
            // Unity.
            if (s_scrollOpen++ > 0)
            {
                return position;
            }
            s_scrollCount++;
            s_scrollDepth = s_depth;
            s_content = 0f;
            s_view = Height(options, 0f);
            // Only the first scroll view drawn takes the wheel, by a fixed step; Unity scrolls the
            // view under the mouse.
            if (Event.current.type == EventType.ScrollWheel)
            {
                Vector2 size = s_firstScrollSize;
                position.y = Mathf.Clamp(position.y + Event.current.delta.y * PixelsPerWheelStep, 0f, Mathf.Max(0f, size.x - size.y));
                Event.current.type = EventType.Used;
            }
            return position;
        }

        internal static void EndScrollView()
        {
            if (s_scrollOpen > 0 && --s_scrollOpen == 0 && Event.current.type == EventType.Layout && s_scrollCount == 1)
            {
                s_firstScrollSize = new Vector2(s_content, s_view);
            }
        }

        internal static void Space(float pixels)
        {
            if (s_scrollOpen > 0 && s_depth == s_scrollDepth)
            {
                s_content += pixels;
            }
        }

        // A laid-out control (options not null) in the open scroll view: a line of its own, or as
        // high as the line holding it.
        private static void Measure(GUILayoutOption[] options, float fallback)
        {
            if (options == null || s_scrollOpen == 0 || s_depth < s_scrollDepth)
            {
                return;
            }
            float h = Height(options, fallback);
            if (s_depth == s_scrollDepth)
            {
                s_content += h;
            }
            else
            {
                s_line = Mathf.Max(s_line, h);
            }
        }

        private static float Height(GUILayoutOption[] options, float fallback)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.Kind == "Height")
                {
                    return o.Value;
                }
            }
            return fallback;
        }

        internal static int BeginWindow(string title)
        {
            Flush();
            int depth = s_depth;
            s_depth = 0;
            Emit("== " + title);
            return depth;
        }

        internal static void EndWindow(int depth)
        {
            Flush();
            s_depth = depth;
        }

        internal static void Label(string text, GUILayoutOption[] options = null)
        {
            Measure(options, DefaultLineHeight);
            Emit(Visible(text));
        }

        internal static bool Button(string text, string tooltip, GUILayoutOption[] options = null)
        {
            Measure(options, DefaultLineHeight);
            string v = Visible(text);
            Emit("[" + v + "]");
            return Hit(v, tooltip);
        }

        internal static bool Toggle(bool value, string text, string tooltip, GUILayoutOption[] options)
        {
            Measure(options, DefaultLineHeight);
            string v = Visible(text);
            Emit(((value ? "[x] " : "[ ] ") + v).TrimEnd());
            return Hit(v, tooltip) ? !value : value;
        }

        // Toolbar and SelectionGrid: a clicked entry becomes the result.
        internal static int Choice(int selected, string[] texts, GUILayoutOption[] options)
        {
            Measure(options, DefaultLineHeight);
            texts = texts ?? new string[0];
            var shown = new string[texts.Length];
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                string v = Visible(texts[i]);
                shown[i] = i == selected ? "*" + v + "*" : v;
                if (Hit(v, null))
                {
                    result = i;
                }
            }
            Emit("{" + string.Join(" | ", shown) + "}");
            return result;
        }

        // Fields are numbered from 1 in drawing order in every pass.
        internal static string TextField(string text, GUILayoutOption[] options)
        {
            Measure(options, DefaultLineHeight);
            int n = ++s_fields;
            if (Event.current.type == EventType.KeyDown && n == TypeField)
            {
                Matched = true;
                text = TypeText;
            }
            text = text ?? "";
            Emit("#" + n + ":\"" + text + "\"");
            return text;
        }

        private static bool Hit(string visible, string tooltip)
        {
            EventType type = Event.current.type;
            // Controls match the queued click by shown text and occurrence, not by mouse position
            // as in Unity.
            if (type == EventType.MouseDown && visible == ClickText && ++s_clickSeen == ClickOccurrence)
            {
                Matched = true;
                return true;
            }
            if (type == EventType.Repaint && visible == HoverText && ++s_hoverSeen == HoverOccurrence
                && !string.IsNullOrEmpty(tooltip))
            {
                GUI.tooltip = tooltip;
            }
            return false;
        }

        private static void Emit(string element)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(element))
            {
                return;
            }
            s_parts.Add(element);
            if (s_depth == 0)
            {
                Flush();
            }
        }

        private static void Flush()
        {
            if (s_parts.Count > 0)
            {
                string line = string.Join("  ", s_parts);
                s_parts.Clear();
                if (line.Trim().Length > 0)
                {
                    s_lines.Add(line);
                }
            }
        }
    }
}
