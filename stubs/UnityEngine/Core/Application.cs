// Stand-in for the engine's Application: data folders set by the host, Quit and language.
using System;
using System.IO;

namespace UnityEngine
{
    public enum SystemLanguage
    {
        Chinese, Dutch, English, French, German, Italian, Japanese, Korean, Portuguese, Romanian, Russian, Spanish,
        ChineseSimplified, ChineseTraditional, Unknown
    }

    public enum ThreadPriority
    {
        Low = 0, High = 4
    }

    public static class Application
    {
        public static void CaptureScreenshot(string filename, int superSize = 0) { ScreenShots.Write(filename, superSize); }

        static string s_persistentDataPath;
        static string s_dataPath;

        internal static bool quitRequested;
        internal static SystemLanguage language = SystemLanguage.English;

        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                    s_persistentDataPath = Path.Combine(AppContext.BaseDirectory, "PersistentData");
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            internal set { s_persistentDataPath = value; }
        }

        public static string dataPath
        {
            get
            {
                if (s_dataPath == null)
                    s_dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
                Directory.CreateDirectory(s_dataPath);
                return s_dataPath;
            }
            internal set { s_dataPath = value; }
        }

        public static bool isPlaying { get { return true; } }
        public static SystemLanguage systemLanguage { get { return language; } }
        public static ThreadPriority backgroundLoadingPriority { get; set; }

        /// <summary>
        /// Quit here only broadcasts OnApplicationQuit, saves PlayerPrefs and sets a flag; unlike
        /// Unity's player, where Quit ends the application, the process keeps running and later
        /// calls return at once.
        /// </summary>
        public static void Quit()
        {
            if (quitRequested)
                return;
            Runtime.BroadcastAll("OnApplicationQuit", null);
            PlayerPrefs.Save();
            quitRequested = true;
        }
    }
}
