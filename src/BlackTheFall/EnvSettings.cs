/*
 * Holds serializable snapshots of environment state (fog, camera, colour grading, sky and sun
 * lighting, wind) and moves them between the scene and stored data. Each settings class follows
 * the same cycle: GatherSettings reads the live scene into fields, Interpolate blends those fields
 * toward another snapshot by weight f, CopyMembers copies fields into another instance, and Apply
 * pushes fields back to render settings, lights and effects. EnvSettings forwards each call to its
 * five parts in a fixed order. Sun lookups share a cached light and search flag on
 * EnvManager.Instance, and the wind itself lives in static fields readable from anywhere, advanced
 * by UpdateWind or ForceUpdateWind.
 */
using UnityEngine;
using System;
using UnityEngine.Rendering;

namespace BlackTheFall
{
    /// <summary>
    /// Sky, ambient and sun-light snapshot: ambient fields map to RenderSettings, sun fields to the
    /// directional light from GetSunLight, and volumetric fields to
    /// EnvManager.Instance.sunVolumetricLight.
    /// </summary>
    [Serializable]
    public class SkySettings
    {
        public Material skybox;

        /// <summary>
        /// Defaults to Flat; Interpolate switches the mode outright rather than blending it.
        /// </summary>
        public AmbientMode ambientMode = AmbientMode.Flat;
        public float ambientIntensity;
        public Color ambientColor;

        public Vector3 sunRotation;
        public Color sunColor;
        public bool disableSunLight;
        public float sunIntensity;
        public float sunBounceIntensity;
        public LightShadows shadowType;
        public LightShadowResolution shadowResolution = LightShadowResolution.High;
        public float shadowStrength, shadowBias, shadowNormalBias;

        /// <summary>
        /// When the scattering, extinction, Mie and skybox extinction coefficients are all zero,
        /// Apply disables the volumetric light instead of writing these values; GatherSettings
        /// zeroes exactly those four.
        /// </summary>
        public float volLightScatteringCoef;
        public float volLightExtinctionCoef;
        public float volLightMieG;
        public float volLightSkyboxExtinctionCoef;
        public float volLightNoiseScale;
        public float volLightNoiseIntensity;
        public float volLightNoiseIntensityOffset;
        public Vector2 volLightNoiseVelocity = new Vector2(0, 0);
        public float volLightMaxRayLength;

        /// <summary>
        /// Set by Interpolate from its duration argument and carried over by CopyMembers.
        /// </summary>
        protected float _interpolateDuration;


        /// <summary>
        /// Copies every field of this instance into o, including the protected duration; o must be
        /// non-null. The ref only lets a caller pass a field by reference; the existing object is
        /// filled, not replaced.
        /// </summary>
        public void CopyMembers(ref SkySettings o)
        {
            o.skybox = this.skybox;
            o.ambientMode = this.ambientMode;
            o.ambientIntensity = this.ambientIntensity;
            o.ambientColor = this.ambientColor;
            o.sunRotation = this.sunRotation;
            o.sunColor = this.sunColor;
            o.disableSunLight = this.disableSunLight;
            o.sunIntensity = this.sunIntensity;
            o.sunBounceIntensity = this.sunBounceIntensity;
            o.shadowType = this.shadowType;
            o.shadowResolution = this.shadowResolution;
            o.shadowStrength = this.shadowStrength;
            o.shadowBias = this.shadowBias;
            o.shadowNormalBias = this.shadowNormalBias;
            o.volLightScatteringCoef = this.volLightScatteringCoef;
            o.volLightExtinctionCoef = this.volLightExtinctionCoef;
            o.volLightMieG = this.volLightMieG;
            o.volLightSkyboxExtinctionCoef = this.volLightSkyboxExtinctionCoef;
            o.volLightNoiseScale = this.volLightNoiseScale;
            o.volLightNoiseIntensity = this.volLightNoiseIntensity;
            o.volLightNoiseIntensityOffset = this.volLightNoiseIntensityOffset;
            o.volLightNoiseVelocity = this.volLightNoiseVelocity;
            o.volLightMaxRayLength = this.volLightMaxRayLength;

            o._interpolateDuration = _interpolateDuration;
        }

        /// <summary>
        /// Moves this snapshot toward s by weight f, where 0 keeps the current values and 1 takes
        /// those of s. Continuous values blend linearly; discrete ones (skybox, modes, shadow type
        /// and resolution, disableSunLight) switch to s as soon as f is nonzero. Example:
        /// ambientIntensity 1 toward 3 at f = 0.25 gives 0.75*1 + 0.25*3 = 1.5.
        /// </summary>
        public void Interpolate(float f, SkySettings s, float duration)
        {
            // With time of day active, lighting is left to that system and only the sun's disable
            // flag follows s.
            if (EnvManager.IsUsingTimeOfDay())
            {
                if (f != 0)
                {
                    this.disableSunLight = s.disableSunLight;
                }
                return;
            }

            this._interpolateDuration = duration;

            if (f != 0)
            {
                this.skybox = s.skybox;
                this.ambientMode = s.ambientMode;
            }

            this.ambientIntensity = (1 - f) * this.ambientIntensity + f * s.ambientIntensity;
            // Color.Lerp clamps f to 0..1, while the float blends here use f as given.
            this.ambientColor = Color.Lerp(this.ambientColor, s.ambientColor, f);

            // Sun and volumetric fields are blended only when a directional light exists; without
            // one they keep their old values.
            Light sunLight = SkySettings.GetSunLight();
            if (sunLight)
            {
                // Rotations go through quaternion Slerp rather than a lerp of Euler angles so the
                // shortest arc is taken: 350° to 10° on one axis at f = 0.5 gives 0°, not 180°.
                Quaternion q0 = Quaternion.Euler(this.sunRotation);
                Quaternion q1 = Quaternion.Euler(s.sunRotation);
                Quaternion q = Quaternion.Slerp(q0, q1, f);
                this.sunRotation = q.eulerAngles;
                this.sunColor = Color.Lerp(this.sunColor, s.sunColor, f);
                this.sunIntensity = (1 - f) * this.sunIntensity + f * s.sunIntensity;
                this.sunBounceIntensity = (1 - f) * this.sunBounceIntensity + f * s.sunBounceIntensity;
                if (f != 0)
                {
                    this.disableSunLight = s.disableSunLight;
                    this.shadowType = s.shadowType;
                    this.shadowResolution = s.shadowResolution;
                }
                this.shadowStrength = (1 - f) * this.shadowStrength + f * s.shadowStrength;
                this.shadowBias = (1 - f) * this.shadowBias + f * s.shadowBias;
                this.shadowNormalBias = (1 - f) * this.shadowNormalBias + f * s.shadowNormalBias;

                this.volLightScatteringCoef = (1 - f) * this.volLightScatteringCoef + f * s.volLightScatteringCoef;
                this.volLightMieG = (1 - f) * this.volLightMieG + f * s.volLightMieG;
                this.volLightExtinctionCoef = (1 - f) * this.volLightExtinctionCoef + f * s.volLightExtinctionCoef;
                this.volLightSkyboxExtinctionCoef = (1 - f) * this.volLightSkyboxExtinctionCoef + f * s.volLightSkyboxExtinctionCoef;
                this.volLightNoiseScale = (1 - f) * this.volLightNoiseScale + f * s.volLightNoiseScale;
                this.volLightNoiseIntensity = (1 - f) * this.volLightNoiseIntensity + f * s.volLightNoiseIntensity;
                this.volLightNoiseIntensityOffset = (1 - f) * this.volLightNoiseIntensityOffset + f * s.volLightNoiseIntensityOffset;
                this.volLightNoiseVelocity = (1 - f) * this.volLightNoiseVelocity + f * s.volLightNoiseVelocity;
                this.volLightMaxRayLength = (1 - f) * this.volLightMaxRayLength + f * s.volLightMaxRayLength;
            }
        }

        /// <summary>
        /// Returns the scene's sun light, searching at most once per EnvManager instance. A sun
        /// already assigned on EnvManager is kept; otherwise the first directional light from
        /// FindObjectsOfType is cached and passed to EnvManager.ObtainVolumetricLight. If none is
        /// found, null is returned now and on every later call.
        /// </summary>
        public static Light GetSunLight()
        {
            if (EnvManager.Instance.sunLightSearched)
            {
                return EnvManager.Instance.sunLight;
            }

            // Set before searching so a scene without a directional light costs one search rather
            // than one per call.
            EnvManager.Instance.sunLightSearched = true;

            if (EnvManager.Instance.sunLight)
            {
                return EnvManager.Instance.sunLight;
            }

            // look for all directional lights in the scene and use the first available one
            Light[] lights = GameObject.FindObjectsOfType<Light>();
            if (lights != null)
            {
                foreach (Light light in lights)
                {
                    if (light.type == LightType.Directional)
                    {
                        EnvManager.Instance.sunLight = light;
                        EnvManager.Instance.ObtainVolumetricLight(light);
                        return light;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Captures the live ambient settings and sun light into this snapshot; sun fields stay
        /// untouched when no directional light exists. The four volumetric coefficients are zeroed,
        /// which makes Apply switch the volumetric light off; noise and ray-length fields keep
        /// their prior values.
        /// </summary>
        public void GatherSettings()
        {
            this.skybox = RenderSettings.skybox;
            this.ambientMode = RenderSettings.ambientMode;
            this.ambientIntensity = RenderSettings.ambientIntensity;
            this.ambientColor = RenderSettings.ambientLight;

            Light sunLight = SkySettings.GetSunLight();
            if (sunLight != null)
            {
                this.sunRotation = sunLight.transform.rotation.eulerAngles;
                this.sunColor = sunLight.color;
                this.sunIntensity = sunLight.intensity;
                this.sunBounceIntensity = sunLight.bounceIntensity;
                this.shadowType = sunLight.shadows;
                this.shadowResolution = sunLight.shadowResolution;
                this.shadowStrength = sunLight.shadowStrength;
                this.shadowBias = sunLight.shadowBias;
                this.shadowNormalBias = sunLight.shadowNormalBias;
            }

            this.volLightScatteringCoef = 0;
            this.volLightMieG = 0;
            this.volLightExtinctionCoef = 0;
            this.volLightSkyboxExtinctionCoef = 0;
        }

        // called when smooth interpolation has finished
        public void Apply(bool dirty)
        {
            // In time-of-day mode only switch-off actions run: a dirty apply disables the
            // volumetric light, and a sun flagged as disabled is turned off; nothing on this path
            // turns either back on.
            if (EnvManager.IsUsingTimeOfDay())
            {
                Light sunLight = SkySettings.GetSunLight();

                if (dirty && EnvManager.Instance.sunVolumetricLight)
                {
                    EnvManager.Instance.sunVolumetricLight.enabled = false;
                }

                if (sunLight && this.disableSunLight)
                {
                    sunLight.enabled = false;
                }
                return;
            }

            // Outside time-of-day mode nothing is written unless dirty is true.
            if (!dirty)
            {
                return;
            }

            RenderSettings.skybox = this.skybox;

            // With no skybox material the camera clears to a solid colour instead.
            if (CameraSettings.CameraScript)
            {
                if (this.skybox)
                {
                    CameraSettings.CameraScript.clearFlags = CameraClearFlags.Skybox;
                }
                else
                {
                    CameraSettings.CameraScript.clearFlags = CameraClearFlags.SolidColor;
                }
            }


            RenderSettings.ambientMode = this.ambientMode;
            RenderSettings.ambientIntensity = this.ambientIntensity;
            RenderSettings.ambientLight = this.ambientColor;

            Light sunLight2 = SkySettings.GetSunLight();
            if (sunLight2 != null)
            {
                // A zero intensity is treated like disableSunLight: the light is switched off and
                // none of the other sun fields are written, so the light keeps whatever values it
                // last had.
                if (this.sunIntensity == 0 || this.disableSunLight)
                {
                    sunLight2.enabled = false;
                }
                else
                {
                    sunLight2.enabled = true;
                    sunLight2.transform.rotation = Quaternion.Euler(this.sunRotation);
                    sunLight2.color = this.sunColor;
                    sunLight2.intensity = this.sunIntensity;
                    sunLight2.bounceIntensity = this.sunBounceIntensity;
                    sunLight2.shadows = this.shadowType;
                    sunLight2.shadowResolution = this.shadowResolution;
                    sunLight2.shadowStrength = this.shadowStrength;
                    sunLight2.shadowBias = this.shadowBias;
                    sunLight2.shadowNormalBias = this.shadowNormalBias;
                    sunLight2.shadowResolution = this.shadowResolution;
                }

                // The volumetric light stays off while the four main coefficients are all zero, as
                // right after GatherSettings; any nonzero one enables it and writes all nine
                // parameters.
                if (EnvManager.Instance.sunVolumetricLight)
                {
                    if (this.volLightScatteringCoef == 0 && this.volLightMieG == 0
                        && this.volLightExtinctionCoef == 0 && this.volLightSkyboxExtinctionCoef == 0)
                    {
                        EnvManager.Instance.sunVolumetricLight.enabled = false;
                    }
                    else
                    {
                        EnvManager.Instance.sunVolumetricLight.enabled = true;
                        EnvManager.Instance.sunVolumetricLight.ScatteringCoef = this.volLightScatteringCoef;
                        EnvManager.Instance.sunVolumetricLight.MieG = this.volLightMieG;
                        EnvManager.Instance.sunVolumetricLight.ExtinctionCoef = this.volLightExtinctionCoef;
                        EnvManager.Instance.sunVolumetricLight.SkyboxExtinctionCoef = this.volLightSkyboxExtinctionCoef;
                        EnvManager.Instance.sunVolumetricLight.NoiseScale = this.volLightNoiseScale;
                        EnvManager.Instance.sunVolumetricLight.NoiseIntensity = this.volLightNoiseIntensity;
                        EnvManager.Instance.sunVolumetricLight.NoiseIntensityOffset = this.volLightNoiseIntensityOffset;
                        EnvManager.Instance.sunVolumetricLight.NoiseVelocity = this.volLightNoiseVelocity;
                        EnvManager.Instance.sunVolumetricLight.MaxRayLength = this.volLightMaxRayLength;
                    }
                }
            }
        } //Apply
    }; //SkySettings

    /// <summary>
    /// Carries the depth-mask flag of the AmplifyColorEffect component on the player camera.
    /// </summary>
    [Serializable]
    public class AmplifyColorSettings
    {
        public bool useDepthMask;

        /// <summary>
        /// Shared by all instances; the getter retries the component lookup on every access while
        /// it is still null, for example before the player camera exists.
        /// </summary>
        protected static AmplifyColorEffect _amplifyColorScript;
        public static AmplifyColorEffect AmplifyColorScript
        {
            get
            {
                if (_amplifyColorScript == null)
                {
                    PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
                    if (cameraController)
                    {
                        _amplifyColorScript = cameraController.GetComponent<AmplifyColorEffect>();
                    }
                }
                return _amplifyColorScript;
            }
        }

        public void CopyMembers(ref AmplifyColorSettings o)
        {
            o.useDepthMask = this.useDepthMask;
        }

        /// <summary>
        /// A bool cannot be blended, so it takes the value from s as soon as f is nonzero.
        /// </summary>
        public void Interpolate(float f, AmplifyColorSettings s)
        {
            if (f != 0)
            {
                this.useDepthMask = s.useDepthMask;
            }
        }

        /// <summary>
        /// Both GatherSettings and Apply do nothing when no effect component is found.
        /// </summary>
        public void GatherSettings()
        {
            AmplifyColorEffect colorScript = AmplifyColorScript;
            if (!colorScript)
            {
                return;
            }

            this.useDepthMask = colorScript.UseDepthMask;
        }

        public void Apply()
        {
            AmplifyColorEffect colorScript = AmplifyColorScript;
            if (!colorScript)
            {
                return;
            }

            colorScript.UseDepthMask = this.useDepthMask;
        }
    }; //AmplifyColorSettings

    /// <summary>
    /// Random wind generator. Instance fields are ranges that shape each newly drawn wind; the
    /// static current, prev and next fields hold the wind itself and are shared by every instance.
    /// </summary>
    [Serializable]
    public class WeatherSettings
    {
        // I just have static wind that I can access from anywhere
        public static Vector3 windDir = new Vector3(1, 0, 0);
        public static float windStrength = 0.0f;
        public static float windShakeSpeed = 0.0f;
        public static Vector2 windTurbulence = new Vector2(0, 0);

        /// <summary>
        /// prev holds the wind at the moment a new target was drawn and next holds the target;
        /// _TransitionToNewWind blends between them into the current fields.
        /// </summary>
        public static Vector3 prevWindDir = new Vector3(1, 0, 0);
        public static float prevWindStrength = 0.0f;
        public static float prevWindShakeSpeed = 0.0f;
        public static Vector2 prevWindTurbulence = new Vector2(0, 0);

        public static Vector3 nextWindDir = new Vector3(1, 0, 0);
        public static float nextWindStrength = 0.0f;
        public static float nextWindShakeSpeed = 0.0f;
        public static Vector2 nextWindTurbulence = new Vector2(0, 0);

        public float windChangeProbability = 1.0f; // percentage
        /// <summary>
        /// Direction bounds: each new direction draws x and z independently between the matching
        /// components of these two vectors, then normalises.
        /// </summary>
        public Vector3 windDirStart = new Vector3(-1, 0, -1);
        public Vector3 windDirEnd = new Vector3(1, 0, 1);
        
        public float windStrengthMin = 0.0f;
        public float windStrengthMax = 0.6f;
        /// <summary>
        /// Exponent applied to the random weight for strength; values above 1 shrink the weight and
        /// so push strengths toward windStrengthMax.
        /// </summary>
        public float windStrengthExp = 1.0f;
        
        public float windShakeSpeedMin = 100.0f;
        public float windShakeSpeedMax = 300.0f;
        public float windStrengthShakeSpeedFactor = 4.0f; // the bigger this number the more the speed will be affected by changes in strength
        
        public float windTurbulenceMinX = 0.07f;
        public float windTurbulenceMaxX = 0.1f;
        public float windTurbulenceMinZ = 0.07f;
        public float windTurbulenceMaxZ = 0.1f;
        /// <summary>
        /// Turbulence is multiplied by a factor running from 1 at minimum strength up to this value
        /// at maximum strength.
        /// </summary>
        public float windStrengthTurbulenceFactor = 2.0f;

        public float windDirChangeDurationMin = 0.5f; // min and max duration it will take to transition to new wind
        public float windDirChangeDurationMax = 1.0f;
        /// <summary>
        /// At maximum strength the direction change duration is divided by this factor, so stronger
        /// wind turns faster when it exceeds 1.
        /// </summary>
        public float windStrengthDirChangeDurationFactor = 2.0f;

        public float windShakeChangeDurationMin = 0.5f; // min and max duration it will take to transition to new wind
        public float windShakeChangeDurationMax = 1.0f;
        public float windStrengthShakeChangeDurationFactor = 2.0f;

        /// <summary>
        /// Static start time of the current transition; float.MaxValue means no transition is
        /// running. Starting at 0 means the first transition call sees the change as long finished
        /// and snaps to the next values.
        /// </summary>
        protected static float _windChangeTime = 0.0f;
        /// <summary>
        /// Durations are per instance while the start time is static, so the elapsed shared time is
        /// compared against the calling instance's durations.
        /// </summary>
        protected float _windDirChangeDuration = 1.0f;
        protected float _windShakeChangeDuration = 2.0f;

        /// <summary>
        /// Copies the range fields into o; windStrengthShakeChangeDurationFactor and both protected
        /// durations receive the constants 2, 1 and 2.
        /// </summary>
        public void CopyMembers(ref WeatherSettings o)
        {
            o.windChangeProbability = this.windChangeProbability;
            o.windDirStart = this.windDirStart;
            o.windDirEnd = this.windDirEnd;
            o.windStrengthMin = this.windStrengthMin;
            o.windStrengthMax = this.windStrengthMax;
            o.windStrengthExp = this.windStrengthExp;
            o.windShakeSpeedMin = this.windShakeSpeedMin;
            o.windShakeSpeedMax = this.windShakeSpeedMax;
            o.windStrengthShakeSpeedFactor = this.windStrengthShakeSpeedFactor;
            o.windTurbulenceMinX = this.windTurbulenceMinX;
            o.windTurbulenceMaxX = this.windTurbulenceMaxX;
            o.windTurbulenceMinZ = this.windTurbulenceMinZ;
            o.windTurbulenceMaxZ = this.windTurbulenceMaxZ;
            o.windStrengthTurbulenceFactor = this.windStrengthTurbulenceFactor;
            o.windDirChangeDurationMin = this.windDirChangeDurationMin;
            o.windDirChangeDurationMax = this.windDirChangeDurationMax;
            o.windStrengthDirChangeDurationFactor = this.windStrengthDirChangeDurationFactor;
            o.windShakeChangeDurationMin = this.windShakeChangeDurationMin;
            o.windShakeChangeDurationMax = this.windShakeChangeDurationMax;
            o.windStrengthShakeChangeDurationFactor = 2.0f;
            o._windDirChangeDuration = 1.0f;
            o._windShakeChangeDuration = 2.0f;
        }

        /// <summary>
        /// Blends the min/max ranges toward s by weight f; the exponent, factor and duration fields
        /// are not blended, and the wind currently blowing is unaffected until a new wind is drawn.
        /// </summary>
        public void Interpolate(float f, WeatherSettings s)
        {
            this.windChangeProbability = (1 - f) * this.windChangeProbability + f * s.windChangeProbability;
            // windDirStart and windDirEnd are direction bounds, so they are blended component by
            // component and keep their signs.
            this.windDirStart = Vector3.Lerp(this.windDirStart, s.windDirStart, f);
            this.windDirEnd = Vector3.Lerp(this.windDirEnd, s.windDirEnd, f);
            this.windStrengthMin = (1 - f) * this.windStrengthMin + f * s.windStrengthMin;
            this.windStrengthMax = (1 - f) * this.windStrengthMax + f * s.windStrengthMax;
            this.windShakeSpeedMin = (1 - f) * this.windShakeSpeedMin + f * s.windShakeSpeedMin;
            this.windShakeSpeedMax = (1 - f) * this.windShakeSpeedMax + f * s.windShakeSpeedMax;
            this.windTurbulenceMinX = (1 - f) * this.windTurbulenceMinX + f * s.windTurbulenceMinX;
            this.windTurbulenceMaxX = (1 - f) * this.windTurbulenceMaxX + f * s.windTurbulenceMaxX;
            this.windTurbulenceMinZ = (1 - f) * this.windTurbulenceMinZ + f * s.windTurbulenceMinZ;
            this.windTurbulenceMaxZ = (1 - f) * this.windTurbulenceMaxZ + f * s.windTurbulenceMaxZ;
        }

        /// <summary>
        /// Wind ranges are neither read from nor written to the scene, so gathering and applying do
        /// nothing.
        /// </summary>
        public void GatherSettings()
        {
        }

        public void Apply()
        {
        }


        /// <summary>
        /// Meant to be called repeatedly; windChangeProbability is a percent chance per call, so
        /// the default 1 draws a new target wind on about 1 call in 100. The transition step runs
        /// on every call so an ongoing change keeps progressing.
        /// </summary>
        public void UpdateWind()
        {
            // based on probability change wind
            float randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            if (randomValue < (this.windChangeProbability / 100.0f))
            {
                _GenerateNewWind();
            }

            _TransitionToNewWind();
        }

        /// <summary>
        /// Draws a new wind and snaps to it at once, leaving the transition marked finished.
        /// </summary>
        public void ForceUpdateWind()
        {
            _GenerateNewWind();
            _TransitionToNewWind(true);
        }

        /// <summary>
        /// Saves the current wind as prev, draws a new next wind from this instance's ranges and
        /// restarts the transition clock. Example with defaults and windStrengthExp 2: weight 0.5
        /// becomes 0.25, strength = 0.25*0 + 0.75*0.6 = 0.45, strengthFactor = 0.45/0.6 = 0.75,
        /// shake multiplier = 0.25 + 0.75*4 = 3.25, turbulence multiplier = 0.25 + 0.75*2 = 1.75,
        /// and both durations are divided by 1.75.
        /// </summary>
        protected void _GenerateNewWind()
        {
            WeatherSettings.prevWindDir = WeatherSettings.windDir;
            WeatherSettings.prevWindStrength = WeatherSettings.windStrength;
            WeatherSettings.prevWindShakeSpeed = WeatherSettings.windShakeSpeed;
            WeatherSettings.prevWindTurbulence = WeatherSettings.windTurbulence;

            // Next generate new wind settings
            float randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            // A random weight r gives r*start + (1-r)*end, so r = 1 returns the start bound. Only
            // x and z are drawn; y keeps its previous value before normalising.
            WeatherSettings.nextWindDir.x = randomValue * this.windDirStart.x + (1 - randomValue) * this.windDirEnd.x;
            
            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            WeatherSettings.nextWindDir.z = randomValue * this.windDirStart.z + (1 - randomValue) * this.windDirEnd.z;
            WeatherSettings.nextWindDir.Normalize();

            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            randomValue = Mathf.Pow(randomValue, this.windStrengthExp);
            WeatherSettings.nextWindStrength = randomValue * this.windStrengthMin + (1 - randomValue) * this.windStrengthMax;
            float strengthFactor;
            // strengthFactor is the new strength's position within its range, 0 at min and 1 at
            // max; equal bounds would divide by zero, so they give 0.
            if (this.windStrengthMax != this.windStrengthMin)
            {
                strengthFactor = (WeatherSettings.nextWindStrength - this.windStrengthMin) / (this.windStrengthMax - this.windStrengthMin);
            }
            else
            {
                strengthFactor = 0;
            }

            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            WeatherSettings.nextWindShakeSpeed = randomValue * this.windShakeSpeedMin + (1 - randomValue) * this.windShakeSpeedMax;
            // The multiplier runs from 1 at minimum strength to windStrengthShakeSpeedFactor at
            // maximum strength.
            WeatherSettings.nextWindShakeSpeed *= (1.0f - strengthFactor + strengthFactor * this.windStrengthShakeSpeedFactor);

            float turbulenceMultiplier = 1.0f - strengthFactor + strengthFactor * this.windStrengthTurbulenceFactor;
            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            // The y component of turbulence holds the value drawn from the Z range.
            WeatherSettings.nextWindTurbulence.x = randomValue * this.windTurbulenceMinX + (1 - randomValue) * this.windTurbulenceMaxX;
            WeatherSettings.nextWindTurbulence.x *= turbulenceMultiplier;
            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            WeatherSettings.nextWindTurbulence.y = randomValue * this.windTurbulenceMinZ + (1 - randomValue) * this.windTurbulenceMaxZ;
            WeatherSettings.nextWindTurbulence.y *= turbulenceMultiplier;

            // Marks the start of the transition that _TransitionToNewWind measures from.
            _windChangeTime = Time.time;

            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            this._windDirChangeDuration = randomValue * this.windDirChangeDurationMin + (1 - randomValue) * this.windDirChangeDurationMax;
            this._windDirChangeDuration /= (1.0f - strengthFactor + strengthFactor * this.windStrengthDirChangeDurationFactor);
            randomValue = UnityEngine.Random.Range(0.0f, 1.0f);
            this._windShakeChangeDuration = randomValue * this.windShakeChangeDurationMin + (1 - randomValue) * this.windShakeChangeDurationMax;
            this._windShakeChangeDuration /= (1.0f - strengthFactor + strengthFactor * this.windStrengthShakeChangeDurationFactor);
        }
        /// <summary>
        /// Advances the current wind from prev toward next. Direction with strength, and shake
        /// speed with turbulence, use separate durations, and each pair snaps to next once its
        /// duration has passed. Only when both have finished is the clock set to float.MaxValue, so
        /// later calls return at once. With force the elapsed time is treated as infinite and both
        /// pairs snap immediately.
        /// </summary>
        protected void _TransitionToNewWind(bool force = false)
        {
            if (_windChangeTime == float.MaxValue)
            {
                return;
            }

            // start transitioning to new settings
            float timeSinceLastSettingsChange;
            if (force)
            {
                timeSinceLastSettingsChange = float.MaxValue;
                _windChangeTime = float.MaxValue;
            }
            else
            {
                timeSinceLastSettingsChange = Time.time - _windChangeTime;
            }

            bool dirDoneInterpolating = false;
            if (timeSinceLastSettingsChange > this._windDirChangeDuration)
            {
                WeatherSettings.windDir = WeatherSettings.nextWindDir;
                WeatherSettings.windStrength = WeatherSettings.nextWindStrength;
                dirDoneInterpolating = true;
            }
            else
            {
                // Linear fraction of elapsed time: with a 1.0 s duration and 0.25 s elapsed,
                // windDir = 0.25*next + 0.75*prev; the blended vector is not renormalised.
                float f = timeSinceLastSettingsChange / this._windDirChangeDuration;
                WeatherSettings.windDir = f * WeatherSettings.nextWindDir + (1 - f) * WeatherSettings.prevWindDir;
                WeatherSettings.windStrength = f * WeatherSettings.nextWindStrength + (1 - f) * WeatherSettings.prevWindStrength;
            }

            if (timeSinceLastSettingsChange > this._windShakeChangeDuration)
            {
                WeatherSettings.windShakeSpeed = WeatherSettings.nextWindShakeSpeed;
                WeatherSettings.windTurbulence = WeatherSettings.nextWindTurbulence;
                if (dirDoneInterpolating)
                {
                    _windChangeTime = float.MaxValue;
                }
            }
            else
            {
                float f = (timeSinceLastSettingsChange / this._windShakeChangeDuration);
                WeatherSettings.windShakeSpeed = f * WeatherSettings.nextWindShakeSpeed + (1 - f) * WeatherSettings.prevWindShakeSpeed;
                WeatherSettings.windTurbulence = f * WeatherSettings.nextWindTurbulence + (1 - f) * WeatherSettings.prevWindTurbulence;
            }
        }
    }; // WeatherSettings

    /// <summary>
    /// Groups one settings object per environment aspect; every method forwards to the parts in the
    /// order fog, camera, colour grading, sky, weather.
    /// </summary>
    [Serializable]
    public class EnvSettings
    {
        // settings for each aspect of the environment
        public FogEnvSettings fogSettings = new FogEnvSettings();
        public CameraSettings cameraSettings = new CameraSettings();
        public AmplifyColorSettings amplifyColorSettings = new AmplifyColorSettings();
        public SkySettings skySettings = new SkySettings();
        public WeatherSettings weatherSettings = new WeatherSettings();

        /// <summary>
        /// Copies this instance's parts into the matching parts of newSettings, whose parts must
        /// already be non-null.
        /// </summary>
        public void CopyMembers(ref EnvSettings newSettings)
        {
            this.fogSettings.CopyMembers(ref newSettings.fogSettings);
            this.cameraSettings.CopyMembers(ref newSettings.cameraSettings);
            this.amplifyColorSettings.CopyMembers(ref newSettings.amplifyColorSettings);
            this.skySettings.CopyMembers(ref newSettings.skySettings);
            this.weatherSettings.CopyMembers(ref newSettings.weatherSettings);
        }

        /// <summary>
        /// Only the sky part receives duration.
        /// </summary>
        public void Interpolate(float f, EnvSettings s, float duration)
        {
            this.fogSettings.Interpolate(f, s.fogSettings);
            this.cameraSettings.Interpolate(f, s.cameraSettings);
            this.amplifyColorSettings.Interpolate(f, s.amplifyColorSettings);
            this.skySettings.Interpolate(f, s.skySettings, duration);
            this.weatherSettings.Interpolate(f, s.weatherSettings);
        }

        public void GatherSettings()
        {
            this.fogSettings.GatherSettings();
            this.cameraSettings.GatherSettings();
            this.amplifyColorSettings.GatherSettings();
            this.skySettings.GatherSettings();
            this.weatherSettings.GatherSettings();
        }

        /// <summary>
        /// A dirty apply pushes every part; otherwise only the sky part runs, since in time-of-day
        /// mode it still acts when not dirty.
        /// </summary>
        public void Apply(bool dirty)
        {
            if (dirty)
            {
                this.fogSettings.Apply();
                this.cameraSettings.Apply();
                this.amplifyColorSettings.Apply();
                this.skySettings.Apply(dirty);
                this.weatherSettings.Apply();
            }
            else
            {
                this.skySettings.Apply(dirty);
            }
        }
    }
} //namespace
