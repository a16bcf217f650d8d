// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, Event, GUIStyle...), written from how
// PlanetFocus calls it. Not Unity's code: controls get plain deterministic rects, a click reaches
// the first control under the pointer, and each Repaint records what it drew so a host can read
// the screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// This enum has fewer members than Unity's EventType, which also has drag-and-drop, command
    /// and context-click events, among others.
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
        Used
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public class Event
    {
        // Where the pointer is, in screen pixels from the top left; mousePosition maps it into the
        // current GUI coordinates (window, group, scroll view and GUI.matrix).
        internal Vector2 screenPosition;

        public EventType type;
        public EventType rawType { get; internal set; }
        public int button;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;

        public static Event current { get; internal set; }

        public Vector2 mousePosition { get { return GUI.ScreenToGui(screenPosition); } }

        public void Use() { type = EventType.Used; }
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState onHover = new GUIStyleState();
        public GUIStyleState onActive = new GUIStyleState();
        public RectOffset border = new RectOffset();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public ImagePosition imagePosition;
        public float fixedWidth;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            onActive = Copy(other.onActive);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            imagePosition = other.imagePosition;
            fixedWidth = other.fixedWidth;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        /// <summary>A plain estimate: 7 pixels a character at the default size, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // This is a fixed estimate rather than Unity's font measurement: "Orbit" in the button
            // style gives 5*7+12 = 47 wide and max(20, 16+6) = 22 high.
            float scale = fontSize > 0 ? fontSize / 12f : 1f;
            int length = content != null && content.text != null ? content.text.Length : 0;
            return new Vector2(length * 7f * scale + padding.horizontal, Mathf.Max(20f, 16f * scale + padding.vertical));
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 2, 2) };
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15f };
    }

    public class GUIContent
    {
        public string text = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }

        public static GUIContent none { get { return new GUIContent(); } }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    /// <summary>One thing a Repaint drew: its kind, its rect on screen and its text or texture.</summary>
    public sealed class Drawn
    {
        public string Kind;
        public Rect Rect;
        public string Text;

        public override string ToString()
        {
            return Kind + " " + ((int)Rect.x) + "," + ((int)Rect.y) + "," + ((int)Rect.width) + "," + ((int)Rect.height) + " " + Text;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private sealed class Space
        {
            public Vector2 offset;
            public Rect clip;
        }

        private static readonly Stack<Space> spaces = new Stack<Space>();
        private static Space space = new Space { clip = new Rect(0f, 0f, 100000f, 100000f) };
        private static string nextControlName;
        private static string focusedControl;
        private static int textFieldCount;

        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        /// <summary>What the last Repaint drew, in drawing order.</summary>
        public static readonly List<Drawn> Screen = new List<Drawn>();

        internal static string Clipboard = "";

        /// <summary>A new game: no focus, an empty clipboard, no layout remembered.</summary>
        public static void Reset()
        {
            focusedControl = null;
            Clipboard = "";
            GUILayoutUtility.Forget();
        }

        /// <summary>Called by the host before each event's OnGUI pass.</summary>
        public static void BeginEvent(Event current)
        {
            Event.current = current;
            matrix = Matrix4x4.identity;
            spaces.Clear();
            space = new Space { clip = new Rect(0f, 0f, 100000f, 100000f) };
            textFieldCount = 0;
            GUILayoutUtility.Reset(-1, new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height), null);
            if (current.type == EventType.Repaint)
            {
                Screen.Clear();
            }
        }

        internal static Vector2 Offset { get { return space.offset; } }

        internal static Vector2 ScreenToGui(Vector2 screenPoint)
        {
            Vector3 local = matrix.inverse.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return new Vector2(local.x, local.y) - space.offset;
        }

        internal static Rect GuiToScreen(Rect rect)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(rect.x + space.offset.x, rect.y + space.offset.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax + space.offset.x, rect.yMax + space.offset.y, 0f));
            Vector3 c = matrix.MultiplyPoint3x4(new Vector3(rect.x + space.offset.x, rect.yMax + space.offset.y, 0f));
            Vector3 d = matrix.MultiplyPoint3x4(new Vector3(rect.xMax + space.offset.x, rect.y + space.offset.y, 0f));
            float xMin = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            float yMin = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            float xMax = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            float yMax = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        private static Rect Clip(Rect screenRect)
        {
            Rect clip = space.clip;
            float xMin = Mathf.Max(screenRect.xMin, clip.xMin);
            float yMin = Mathf.Max(screenRect.yMin, clip.yMin);
            float xMax = Mathf.Min(screenRect.xMax, clip.xMax);
            float yMax = Mathf.Min(screenRect.yMax, clip.yMax);
            return new Rect(xMin, yMin, Mathf.Max(0f, xMax - xMin), Mathf.Max(0f, yMax - yMin));
        }

        private static void Push(Vector2 offset, Rect clipRect)
        {
            spaces.Push(space);
            Rect clip = Clip(GuiToScreen(clipRect));
            space = new Space { offset = space.offset + offset, clip = clip };
        }

        private static void Pop()
        {
            space = spaces.Pop();
        }

        private static void Record(string kind, Rect rect, string text)
        {
            Event current = Event.current;
            if (current == null || current.rawType != EventType.Repaint)
            {
                return;
            }
            Rect visible = Clip(GuiToScreen(rect));
            if (visible.width <= 0f || visible.height <= 0f)
            {
                return;
            }
            Screen.Add(new Drawn { Kind = kind, Rect = visible, Text = text ?? "" });
        }

        /// <summary>True when the pointer of a mouse event is inside rect and inside the clip.</summary>
        private static bool Hit(Event current, Rect rect)
        {
            return enabled && rect.Contains(current.mousePosition) && space.clip.Contains(current.screenPosition);
        }

        /// <summary>MouseDown inside is taken; MouseUp inside is the click.</summary>
        private static bool Clicked(Rect rect)
        {
            Event current = Event.current;
            if (current == null)
            {
                return false;
            }
            // Any MouseUp inside the rect counts as a click, even when the press began elsewhere;
            // a Unity button needs the press on the same control first.
            if (current.type == EventType.MouseDown && Hit(current, rect))
            {
                current.Use();
            }
            else if (current.type == EventType.MouseUp && Hit(current, rect))
            {
                current.Use();
                return true;
            }
            return false;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            // The box is drawn and func runs at once, in place, whereas Unity queues windows and
            // runs them after the rest of OnGUI. The rect comes back unchanged, so a window never
            // moves here.
            Box(clientRect, content, style);
            Push(clientRect.position, clientRect);
            GUILayoutUtility.Begin(id, new Rect(0f, 0f, clientRect.width, clientRect.height), style);
            try
            {
                func(id);
            }
            finally
            {
                GUILayoutUtility.End();
                Pop();
            }
            return clientRect;
        }

        public static void BeginGroup(Rect position)
        {
            Push(position.position, position);
        }

        public static void EndGroup()
        {
            Pop();
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // No scrollbars are drawn or dragged, scrolling is vertical and by wheel only, and
            // both alwaysShow flags are ignored, unlike Unity. One forward notch from the host
            // gives a delta of -3, which scrolls 60 pixels up.
            scrollPosition = ScrollWheel(position, scrollPosition, viewRect.height);
            Push(position.position - scrollPosition, position);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            Pop();
        }

        /// <summary>A wheel event over the view scrolls it, 20 pixels a step of delta.</summary>
        private static Vector2 ScrollWheel(Rect position, Vector2 scrollPosition, float contentHeight)
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.ScrollWheel && Hit(current, position))
            {
                float maxScroll = Mathf.Max(0f, contentHeight - position.height);
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + current.delta.y * 20f, 0f, maxScroll);
                current.Use();
            }
            return scrollPosition;
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Box", position, content != null ? content.text : "");
        }


        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Button", position, content != null ? content.text : "");
            return Clicked(position);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", position, text);
            return Clicked(position);
        }


        public static void Label(Rect position, string text)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Record("Label", position, text);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record("Label", position, content != null ? content.text : "");
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("Toggle", position, text);
            return Clicked(position) ? !value : value;
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image != null && !string.IsNullOrEmpty(image.name))
            {
                Record("DrawTexture", position, image.name);
            }
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            // texCoords is ignored and the whole texture is recorded, whereas Unity draws only
            // that part of it.
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        public static void SetNextControlName(string name)
        {
            nextControlName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return focusedControl != null && !focusedControl.StartsWith("#", StringComparison.Ordinal) ? focusedControl : "";
        }

        public static void FocusControl(string name)
        {
            focusedControl = string.IsNullOrEmpty(name) ? null : name;
        }

        /// <summary>A click focuses the field; typed characters go to the focused field.</summary>
        public static string TextField(Rect position, string text, int maxLength)
        {
            string controlName = nextControlName ?? ("#" + textFieldCount);
            nextControlName = null;
            textFieldCount++;
            text = text ?? "";
            Record("TextField", position, text);
            Event current = Event.current;
            if (current == null)
            {
                return text;
            }
            if (current.type == EventType.MouseDown && Hit(current, position))
            {
                focusedControl = controlName;
                current.Use();
            }
            else if (current.type == EventType.KeyDown && focusedControl == controlName && current.character != '\0')
            {
                // Unlike Unity, there is no caret or selection: characters are appended at the
                // end, and backspace drops the last one.
                if (current.character == '\b')
                {
                    text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                }
                else if (text.Length < maxLength)
                {
                    text += current.character;
                }
                current.Use();
            }
            return text;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer
        {
            // Kept in memory only, while Unity reads and writes the system clipboard.
            get { return GUI.Clipboard; }
            set { GUI.Clipboard = value ?? ""; }
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 at = GUI.Offset + pivotPoint;
            Vector3 pivot = new Vector3(at.x, at.y, 0f);
            Matrix4x4 rotation = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);
            GUI.matrix = GUI.matrix * rotation;
        }
    }
}
