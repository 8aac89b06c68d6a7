// Stand-in for the engine's lights and scene lighting settings (Light, LensFlare, ReflectionProbe, RenderSettings,
// QualitySettings): they keep what is set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None, Soft = 2 }
    public enum ShadowResolution { High = 2 }
    public enum ShadowQuality { All = 2 }
    public enum ShadowProjection { StableFit = 1 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public Texture cookie { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
    }

    public sealed class LensFlare : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    // Probes render at once: a requested render is finished on the next query.
    public sealed class ReflectionProbe : Behaviour
    {
        int _renders;
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public float intensity { get; set; } = 1f;

        public int RenderProbe(RenderTexture targetTexture = null) { return ++_renders; }
        public bool IsFinishedRendering(int renderId) { return renderId <= _renders; }
    }

    public sealed class RenderSettings : Object
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Cubemap customReflection { get; set; }

        internal static void Reset()
        {
            fog = false;
            fogColor = Color.gray;
            fogDensity = 0.01f;
            fogStartDistance = 0f;
            fogEndDistance = 300f;
            ambientMode = AmbientMode.Skybox;
            ambientLight = new Color(0.2f, 0.2f, 0.2f, 1f);
            ambientIntensity = 1f;
            skybox = null;
            customReflection = null;
            defaultReflectionMode = DefaultReflectionMode.Skybox;
        }
    }

    public sealed class QualitySettings : Object
    {
        /// <summary>
        /// Always 3 here, and nothing in this class can change it. Unity returns the index of the
        /// quality level in use from the project's list, which changes when a level is set.
        /// </summary>
        public static int GetQualityLevel() { return 3; }
        public static int vSyncCount { get; set; } = 1;
        public static int pixelLightCount { get; set; } = 4;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static bool softParticles { get; set; } = true;
        public static int particleRaycastBudget { get; set; } = 1024;
    }

}

namespace UnityEngine.Rendering
{
    public enum LightShadowResolution { FromQualitySettings = -1, High = 2 }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}
