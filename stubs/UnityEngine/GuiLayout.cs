// Stand-in for Unity's automatic GUI layout (GUILayout, GUILayoutUtility), written from how
// PlanetFocus calls it. Not Unity's algorithm: a cursor moves down in vertical groups and right in
// horizontal ones; sizes come from Width/Height/Min/Max options, else the style's fixed size, else
// a default. Flexible widths in a horizontal group share what the group's fixed children left on
// the previous pass (the Layout event runs first each frame).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        private sealed class Group
        {
            public Group parent;
            public bool horizontal;
            public Rect rect;
            public float? fixedHeight;
            public RectOffset padding;
            public float cursor;
            public float extent;
            public float fixedTotal;
            public int flexibleCount;
            public int key;
        }

        private sealed class Pass
        {
            public int windowId;
            public int counter;
            public Group group;
            public Rect lastRect;
        }

        private static readonly Stack<Pass> passes = new Stack<Pass>();
        private static Pass pass;
        // Per group, from the previous pass: fixed width taken, flexible children, content height.
        private static readonly Dictionary<int, float[]> memory = new Dictionary<int, float[]>();
        private static readonly Stack<Rect> scrollViewRects = new Stack<Rect>();

        private const float DefaultHeight = 20f;
        private const float ScrollbarWidth = 16f;

        internal static void Forget()
        {
            memory.Clear();
        }

        internal static void Reset(int windowId, Rect rect, GUIStyle style)
        {
            passes.Clear();
            pass = NewPass(windowId, rect, style);
        }

        internal static void Begin(int windowId, Rect rect, GUIStyle style)
        {
            passes.Push(pass);
            pass = NewPass(windowId, rect, style);
        }

        internal static void End()
        {
            pass = passes.Pop();
        }

        private static Pass NewPass(int windowId, Rect rect, GUIStyle style)
        {
            RectOffset padding = style != null ? style.padding : new RectOffset();
            Group root = new Group
            {
                rect = new Rect(rect.x + padding.left, rect.y + padding.top, rect.width - padding.horizontal, rect.height - padding.vertical),
                fixedHeight = rect.height - padding.vertical,
                padding = new RectOffset(),
                key = windowId * 100000
            };
            return new Pass { windowId = windowId, group = root };
        }

        private struct Size
        {
            public float? width;
            public float? height;
            public float minWidth;
            public float minHeight;
            public float maxHeight;
            public bool? expandWidth;
            public bool? expandHeight;
        }

        private static Size Read(GUILayoutOption[] options, GUIStyle style)
        {
            Size size = new Size { maxHeight = float.MaxValue };
            // Only the style's fixedWidth is read here; its fixedHeight and margins are not.
            // Unity's layout honors a style's fixed height and keeps controls apart by their
            // margins.
            if (style != null && style.fixedWidth > 0f) size.width = style.fixedWidth;
            if (options == null) return size;
            foreach (GUILayoutOption option in options)
            {
                switch (option.kind)
                {
                    case GUILayoutOption.Kind.Width: size.width = option.value; break;
                    case GUILayoutOption.Kind.Height: size.height = option.value; break;
                    case GUILayoutOption.Kind.MinWidth: size.minWidth = option.value; break;
                    case GUILayoutOption.Kind.MinHeight: size.minHeight = option.value; break;
                    case GUILayoutOption.Kind.MaxHeight: size.maxHeight = option.value; break;
                    case GUILayoutOption.Kind.ExpandWidth: size.expandWidth = option.value != 0f; break;
                    case GUILayoutOption.Kind.ExpandHeight: size.expandHeight = option.value != 0f; break;
                }
            }
            return size;
        }

        private static float Remaining(Group group)
        {
            if (group.fixedHeight.HasValue)
            {
                return group.fixedHeight.Value - (group.horizontal ? 0f : group.cursor);
            }
            return group.parent != null ? Remaining(group.parent) - (group.horizontal ? 0f : group.cursor) : 0f;
        }

        /// <summary>Width and position of a child; a vertical group's cursor moves at Advance.</summary>
        private static Rect Reserve(Size size, float naturalWidth, float height)
        {
            Group group = pass.group;
            float width;
            bool flexible = false;
            if (size.width.HasValue)
            {
                width = size.width.Value;
            }
            else if (size.expandWidth == false)
            {
                width = naturalWidth;
            }
            else if (group.horizontal)
            {
                float[] last;
                flexible = true;
                width = memory.TryGetValue(group.key, out last)
                    ? (group.rect.width - last[0]) / Mathf.Max(1f, last[1])
                    : naturalWidth;
            }
            else
            {
                width = group.rect.width;
            }
            width = Mathf.Max(size.minWidth, width);

            Rect rect;
            if (group.horizontal)
            {
                rect = new Rect(group.rect.x + group.cursor, group.rect.y, width, height);
                group.cursor += width;
                if (flexible) group.flexibleCount++;
                else group.fixedTotal += width;
            }
            else
            {
                rect = new Rect(group.rect.x, group.rect.y + group.cursor, width, height);
            }
            return rect;
        }

        private static void Advance(Rect rect)
        {
            Group group = pass.group;
            if (group.horizontal)
            {
                group.extent = Mathf.Max(group.extent, rect.height);
            }
            else
            {
                group.cursor += rect.height;
                group.extent = Mathf.Max(group.extent, rect.width);
            }
            pass.lastRect = rect;
        }

        private static float Height(Size size, float natural)
        {
            float height = size.height ?? (size.expandHeight == true ? Mathf.Max(natural, Remaining(pass.group)) : natural);
            return Mathf.Max(size.minHeight, Mathf.Min(size.maxHeight, height));
        }

        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Size size = Read(options, style);
            Vector2 natural = (style ?? GUI.skin.label).CalcSize(content);
            // Each control here is at least DefaultHeight (20) pixels tall, even when its style
            // measures less. Unity uses the height the style measures.
            Rect rect = Reserve(size, natural.x, Height(size, Mathf.Max(DefaultHeight, natural.y)));
            Advance(rect);
            return rect;
        }

        internal static void Space(float pixels)
        {
            Group group = pass.group;
            group.cursor += pixels;
            if (group.horizontal)
            {
                group.fixedTotal += pixels;
            }
        }

        internal static void BeginGroup(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            Size size = Read(options, style);
            Group parent = pass.group;
            Rect rect = Reserve(size, 0f, 0f);
            // Only the group style's padding is used; nothing is drawn for the group. Unity paints
            // the style's background behind a group begun with a style.
            RectOffset padding = style != null ? style.padding : new RectOffset();
            float? fixedHeight = size.height;
            if (!fixedHeight.HasValue && size.expandHeight == true)
            {
                fixedHeight = Remaining(parent);
            }
            Group group = new Group
            {
                parent = parent,
                horizontal = horizontal,
                rect = new Rect(rect.x + padding.left, rect.y + padding.top, rect.width - padding.horizontal, 0f),
                fixedHeight = fixedHeight.HasValue ? fixedHeight.Value - padding.vertical : (float?)null,
                padding = padding,
                key = pass.windowId * 100000 + ++pass.counter
            };
            pass.group = group;
        }

        internal static void EndGroup()
        {
            Group group = pass.group;
            memory[group.key] = new float[] { group.fixedTotal, group.flexibleCount, group.horizontal ? group.extent : group.cursor };
            float content = group.horizontal ? group.extent : group.cursor;
            float height = (group.fixedHeight ?? content) + group.padding.vertical;
            Rect rect = new Rect(group.rect.x - group.padding.left, group.rect.y - group.padding.top, group.rect.width + group.padding.horizontal, height);
            pass.group = group.parent;
            Advance(rect);
        }

        internal static Vector2 BeginScroll(Vector2 scrollPosition, GUILayoutOption[] options)
        {
            Size size = Read(options, null);
            Group parent = pass.group;
            Rect view = Reserve(size, 0f, 0f);
            view.height = size.height ?? Mathf.Max(size.minHeight, Mathf.Min(size.maxHeight, Mathf.Max(DefaultHeight, Remaining(parent))));
            int key = pass.windowId * 100000 + ++pass.counter;
            float[] last;
            float contentHeight = memory.TryGetValue(key, out last) ? last[2] : 0f;
            // The vertical scrollbar is always requested and the horizontal one never is, whatever
            // the caller passed. Unity honors the alwaysShowHorizontal and alwaysShowVertical
            // flags.
            scrollPosition = GUI.BeginScrollView(view, scrollPosition, new Rect(0f, 0f, view.width, contentHeight), false, true);
            pass.group = new Group
            {
                parent = parent,
                rect = new Rect(0f, 0f, view.width - ScrollbarWidth, 0f),
                padding = new RectOffset(),
                key = key
            };
            scrollViewRects.Push(view);
            return scrollPosition;
        }

        internal static void EndScroll()
        {
            Group group = pass.group;
            memory[group.key] = new float[] { 0f, 0f, group.cursor };
            GUI.EndScrollView();
            pass.group = group.parent;
            Advance(scrollViewRects.Pop());
        }

        public static Rect GetLastRect()
        {
            // Here the last placed rect comes back on every event. Unity returns a 1 by 1
            // placeholder rect at the origin during the Layout event.
            return pass.lastRect;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            Size size = Read(options, null);
            Rect rect = Reserve(size, width, Height(size, height));
            Advance(rect);
            return rect;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }
        public static GUILayoutOption MinWidth(float width) { return new GUILayoutOption(GUILayoutOption.Kind.MinWidth, width); }
        public static GUILayoutOption MinHeight(float height) { return new GUILayoutOption(GUILayoutOption.Kind.MinHeight, height); }
        public static GUILayoutOption MaxHeight(float height) { return new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f); }

        public static void Space(float pixels) { GUILayoutUtility.Space(pixels); }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true, null, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true, style, options); }
        public static void EndHorizontal() { GUILayoutUtility.EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(false, null, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(false, style, options); }
        public static void EndVertical() { GUILayoutUtility.EndGroup(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return GUILayoutUtility.BeginScroll(scrollPosition, options);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            // The two scrollbar styles are ignored here, as are both alwaysShow flags, while Unity
            // draws the scrollbars with the given styles.
            return GUILayoutUtility.BeginScroll(scrollPosition, options);
        }

        public static void EndScrollView() { GUILayoutUtility.EndScroll(); }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.Place(new GUIContent(text), style, options), text, style);
        }

        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.Place(content, style, options), content, style);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.Place(new GUIContent(text), style, options), text, style);
        }


        public static void Label(GUIContent content, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.Place(content, GUI.skin.label, options), content, GUI.skin.label);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Toggle(GUILayoutUtility.Place(new GUIContent(text), GUI.skin.toggle, options), value, text);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            return GUI.TextField(GUILayoutUtility.Place(new GUIContent(text), GUI.skin.textField, options), text, maxLength);
        }
    }
}
