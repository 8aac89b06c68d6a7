// Stand-in for the engine's Screen, Resolution, Cursor and SystemInfo: a 1920x1080 screen by default that keeps
// what is set, and plain device values.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public sealed class Screen
    {
        static readonly Resolution[] s_resolutions =
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1366, height = 768, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };

        static int s_width = 1920, s_height = 1080, s_refresh = 60;

        public static int width { get { return s_width; } }
        public static int height { get { return s_height; } }
        public static bool fullScreen { get; set; } = true;
        public static Resolution[] resolutions { get { return (Resolution[])s_resolutions.Clone(); } }
        public static Resolution currentResolution { get { return new Resolution { width = s_width, height = s_height, refreshRate = s_refresh }; } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen, 0);
        }

        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            // The new size reads back at once through width, height and pixel-based camera values.
            // In Unity the switch happens only after the current frame ends, so the old size is
            // still read until then.
            s_width = width;
            s_height = height;
            if (preferredRefreshRate > 0)
                s_refresh = preferredRefreshRate;
            fullScreen = fullscreen;
        }

        internal static void Reset()
        {
            s_width = 1920;
            s_height = 1080;
            s_refresh = 60;
            fullScreen = true;
        }
    }

    public enum CursorLockMode { None, Confined }

    public sealed class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public sealed class SystemInfo
    {
        public static string graphicsDeviceName { get { return "Stand-in Graphics Device"; } }
        public static string graphicsDeviceVersion { get { return "OpenGL 4.5 (stand-in)"; } }
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.OpenGLCore; } }
        public static int graphicsMemorySize { get { return 4096; } }
        public static int graphicsShaderLevel { get { return 50; } }
        public static int maxTextureSize { get { return 16384; } }
        public static bool supportsImageEffects { get { return true; } }
        public static string operatingSystem { get { return System.Runtime.InteropServices.RuntimeInformation.OSDescription; } }
        public static int processorCount { get { return System.Environment.ProcessorCount; } }
        public static int processorFrequency { get { return 3000; } }
        public static string processorType { get { return System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString(); } }
        public static int systemMemorySize { get { return 16384; } }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGLCore = 17 }
}
