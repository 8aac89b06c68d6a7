// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event):
// OnGUI draws nothing; labels and buttons record their text (GUIInput), controls hand back the values given to
// them unless the host clicked or typed into them, styles keep what is set and measure text plainly, and
// Event.current reports this frame's input.
using System;

namespace UnityEngine
{
    public enum FontStyle { Normal }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIContent
    {
        public string text = "";

        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            onHover = Copy(other.onHover);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
        }

        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { background = s.background, textColor = s.textColor }; }

        // plain text metrics: a character is half the font size wide, a line 1.2 font sizes high
        float Size { get { return fontSize > 0 ? fontSize : 13f; } }
        float LineHeight { get { return Mathf.Round(Size * 1.2f); } }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = content.text.Split('\n');
            int longest = 0;
            foreach (string l in lines)
                longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.5f, lines.Length * LineHeight);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float perLine = Math.Max(1, (int)(width / (Size * 0.5f)));
            int lines = 0;
            foreach (string l in content.text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length / perLine)) : 1;
            return lines * LineHeight;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle textArea = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Used = 12 }

    public sealed class Event
    {
        static Event s_current;
        static int s_frame = -1;

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag; } }

        public void Use() { type = EventType.Used; }

        // The one event of this frame's OnGUI, read from the host's input: a mouse press or release, a key
        // pressed or released, a drag while a mouse button is held, otherwise a repaint. GUI space has y down.
        public static Event current
        {
            get
            {
                // Unity calls OnGUI several times a frame, with separate layout, repaint and input
                // events; here every read in a frame shares one object, so Use() marks it Used for
                // all later readers in that frame.
                if (s_frame != Time.frameCount || s_current == null)
                {
                    s_frame = Time.frameCount;
                    s_current = FromInput();
                }
                return s_current;
            }
        }

        static Event FromInput()
        {
            Vector3 m = Input.mousePosition;
            var e = new Event { type = EventType.Repaint, mousePosition = new Vector2(m.x, Screen.height - m.y) };
            // Only the first change found is reported, mouse buttons before keys, so other presses
            // in the same frame make no event, unlike Unity's event queue.
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b))
                    return Mouse(e, EventType.MouseDown, b);
                if (Input.GetMouseButtonUp(b))
                    return Mouse(e, EventType.MouseUp, b);
            }
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2)
                    continue;
                if (Input.GetKeyDown(k) || Input.GetKeyUp(k))
                {
                    e.type = Input.GetKeyDown(k) ? EventType.KeyDown : EventType.KeyUp;
                    e.keyCode = k;
                    return e;
                }
            }
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButton(b))
                    return Mouse(e, EventType.MouseDrag, b);
            return e;
        }

        static Event Mouse(Event e, EventType type, int button)
        {
            e.type = type;
            e.button = button;
            return e;
        }
    }

    public class GUI
    {
        static GUISkin s_skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return s_skin ?? (s_skin = ScriptableObject.CreateInstance<GUISkin>()); }
            set { s_skin = value; }
        }

        public static void Label(Rect position, string text) { GUIInput.Draw(text); }
        public static void Label(Rect position, string text, GUIStyle style) { GUIInput.Draw(text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static bool Button(Rect position, string text) { return GUIInput.Click(text); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return GUIInput.Type(text); }
        public static void SetNextControlName(string name) { GUIInput.label = name; }
        /// <summary>
        /// This does nothing here, while Unity moves keyboard focus to the named control.
        /// </summary>
        public static void FocusControl(string name) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly float value;
        internal GUILayoutOption(float value) { this.value = value; }
    }

    public class GUILayout
    {
        /// <summary>
        /// Width and Height give the same option type, and the layout methods here ignore their
        /// options.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(height); }

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) { GUIInput.Draw(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUIInput.Click(text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUIInput.Type(text); }
        public static string TextArea(string text, params GUILayoutOption[] options) { return GUIInput.Type(text); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { return GUIInput.Pick(selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) { return GUIInput.Pick(selected, texts); }
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) { return GUIInput.Pick(selected, texts); }
    }

    public class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
