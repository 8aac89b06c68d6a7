// Stand-in for the engine's Debug: the log goes to the console (and to the host's listeners).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error, Warning, Log, Exception
    }

    public static class Debug
    {
        internal static bool debugBuild = true;
        internal static event Action<string, LogType> logged;

        public static bool isDebugBuild { get { return debugBuild; } }

        internal static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            if (logged != null)
                logged(text, type);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        // drawing in the editor's scene view: nothing is drawn here
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
