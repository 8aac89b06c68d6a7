// Stand-in for the engine's Time: a fixed frame step of 1/60 s scaled by timeScale, fixed step 0.02 s.
namespace UnityEngine
{
    /// <summary>
    /// The clocks move only when the host calls BeginFrame; BeginFixed and EndFixed bracket a fixed
    /// step.
    /// </summary>
    public static class Time
    {
        internal const float FrameStep = 1f / 60f;

        static float s_deltaTime;
        static bool s_inFixed;
        static float s_levelLoadTime;

        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;

        public static float time { get; private set; }
        public static float fixedTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        public static float deltaTime { get { return s_inFixed ? fixedDeltaTime : s_deltaTime; } }
        /// <summary>
        /// Unity smooths this value; here it equals the frame's scaled step.
        /// </summary>
        public static float smoothDeltaTime { get { return s_deltaTime; } }
        public static float timeSinceLevelLoad { get { return time - s_levelLoadTime; } }

        internal static void Reset()
        {
            time = fixedTime = unscaledTime = realtimeSinceStartup = 0f;
            s_deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            s_levelLoadTime = 0f;
        }

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            s_deltaTime = FrameStep * timeScale;
            time += s_deltaTime;
            unscaledTime += FrameStep;
            realtimeSinceStartup += FrameStep;
        }

        internal static void BeginFixed()
        {
            fixedTime += fixedDeltaTime;
            s_inFixed = true;
        }

        internal static void EndFixed()
        {
            s_inFixed = false;
        }

        internal static void LevelLoaded()
        {
            s_levelLoadTime = time;
        }
    }
}
