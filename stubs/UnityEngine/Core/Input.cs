// Stand-in for the engine's Input: keys, mouse, named buttons and axes, all set by the host (StandIn.Host).
// A key or button pressed by the host is "down" during the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, Space = 32, A = 97, D = 100, S = 115, W = 119, X = 120,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, F2 = 283, F3, F4, F5, F6, F7, F10 = 291,
        RightShift = 303, LeftShift, LeftControl = 306, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4,
        JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        class State
        {
            public bool held;
            public int downFrame = -1;
            public int upFrame = -1;
        }

        static readonly Dictionary<string, State> s_states = new Dictionary<string, State>();
        static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }

        internal static void Reset()
        {
            s_states.Clear();
            s_axes.Clear();
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
        }

        internal static void BeginFrame()
        {
        }

        internal static void Set(string id, bool pressed)
        {
            State s;
            if (!s_states.TryGetValue(id, out s))
                s_states[id] = s = new State();
            if (s.held == pressed)
                return;
            s.held = pressed;
            if (pressed)
                s.downFrame = Time.frameCount + 1;
            else
                s.upFrame = Time.frameCount + 1;
        }

        internal static void SetAxis(string name, float value)
        {
            s_axes[name] = value;
        }

        internal static string KeyId(KeyCode key)
        {
            return "key:" + key;
        }

        internal static string ButtonId(string name)
        {
            return "button:" + name;
        }

        static State Get(string id)
        {
            State s;
            s_states.TryGetValue(id, out s);
            return s;
        }

        static bool Held(string id)
        {
            State s = Get(id);
            return s != null && (s.held || s.upFrame == Time.frameCount && s.downFrame == Time.frameCount);
        }

        static bool Down(string id)
        {
            State s = Get(id);
            return s != null && s.downFrame == Time.frameCount;
        }

        static bool Up(string id)
        {
            State s = Get(id);
            return s != null && s.upFrame == Time.frameCount;
        }

        public static bool GetKey(KeyCode key) { return Held(KeyId(key)); }
        public static bool GetKeyDown(KeyCode key) { return Down(KeyId(key)); }
        public static bool GetKeyUp(KeyCode key) { return Up(KeyId(key)); }

        public static bool GetButton(string buttonName) { return Held(ButtonId(buttonName)); }
        public static bool GetButtonDown(string buttonName) { return Down(ButtonId(buttonName)); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        /// <summary>
        /// Returns the value the host last set, with no smoothing, and 0 for a name never set,
        /// unlike Unity, which smooths keyboard axes over time and throws an ArgumentException for
        /// an axis not set up in the input manager.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            float v;
            return s_axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        public static float GetAxisRaw(string axisName)
        {
            float v = GetAxis(axisName);
            // Any nonzero value becomes its sign, so a set value of 0.3 reads 1, unlike Unity's
            // raw value from an analog joystick axis, which keeps its fraction.
            return v > 0f ? 1f : v < 0f ? -1f : 0f;
        }

        public static bool anyKeyDown
        {
            get
            {
                foreach (var p in s_states)
                    if (p.Value.downFrame == Time.frameCount && !p.Key.StartsWith("button:"))
                        return true;
                return false;
            }
        }
    }
}
