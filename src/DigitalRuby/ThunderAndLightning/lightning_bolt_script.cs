using System;

using UnityEngine;

namespace DigitalRuby.ThunderAndLightning
{
    /// <summary>
    /// Both bounds are plain serialized fields with no ordering check; an unset range is 0 to 0.
    /// </summary>
    [Serializable]
    public struct RangeOfFloats
    {
        public float Minimum;
        public float Maximum;
    }

    /// <summary>
    /// Same as RangeOfFloats with integer bounds.
    /// </summary>
    [Serializable]
    public struct RangeOfIntegers
    {
        public int Minimum;
        public int Maximum;
    }

    /// <summary>
    /// Render mode for lightning bolt scripts
    /// </summary>
    public enum LightningBoltRenderMode
    {
        /// <summary>
        /// Use mesh renderers
        /// </summary>
        MeshRendererSquareBillboardGlow,

        /// <summary>
        /// Use mesh renderers with line glow
        /// </summary>
        MeshRendererLineGlow
    }

    /// <summary> 
    /// Quality setting mode
    /// </summary>
    public enum LightningBoltQualitySetting
    {
        /// <summary>
        /// UseScript is 0, so it is the default.
        /// </summary>
        UseScript,
        LimitToQualitySetting
    }
}
