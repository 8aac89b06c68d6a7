/*
 * Blends environment settings across a stack of zone slots and drives a position-based time of
 * day, both applied from the physics update. ChangeEnv starts a timed fade in or out of a slot.
 * FixedUpdate then calls _Update_InterpolateEnvSettings, which rebuilds the current settings from
 * a base slot plus each zone slot weighted by its fade, and applies the result. When the scene has
 * distinct start and end times of day, the player's progress on the XZ plane from the checkpoint
 * towards the scene end sets a time that only moves forward; that time drives the sun rotation,
 * the lighting and the atmospheric scattering. Death and respawn hooks reset the stack, toggle the
 * zone colliders and snap fades over two update passes, while FogEnvSettings and CameraSettings
 * are serializable value groups with matching gather, copy, blend and apply steps.
 */
using UnityEngine;
using UnityEngine.Audio;
using System.Collections.Generic;
using UnityEngine.Assertions;

namespace BlackTheFall
{
    /// <summary>
    /// Keeps the zone stack in three parallel arrays indexed the same way: slot 0 is the base and
    /// slots 1 to 6 hold zones. Higher slots are blended over the result of lower ones.
    /// </summary>
    public class EnvManager : MonoBehaviour
    {
        public AudioMixer                audioMixer;

        /// <summary>
        /// Filled in Awake from AtmosphericScatteringSun.instance when one exists. sunLightSearched
        /// becomes true only when that instance was found.
        /// </summary>
        public Light            sunLight = null;
        public bool             sunLightSearched = false;
        public VolumetricLight  sunVolumetricLight = null;

        /// <summary>
        /// Forces a full re-application on the next pass even when no slot is mid-transition. It is
        /// set by ChangeEnv and by respawn handling, and cleared only after a dirty apply.
        /// </summary>
        bool _envChanged = false;
        protected string _envAgentTag;
        /// <summary>
        /// Respawn step counter. 0 means idle. 1 means the next pass snaps fades, recomputes the
        /// start time of day and returns early. 2 means the next pass snaps again, re-applies,
        /// forces the wind and goes back to 0.
        /// </summary>
        protected uint   _playerRespawned;
        /// <summary>
        /// While true, FixedUpdate skips all environment work, including time of day and wind.
        /// </summary>
        protected bool   _playerDead;

        /// <summary>
        /// Seven slots. Slot 0 is copied into _currEnvSettings at the start of every rebuild, and
        /// slots 1 to 6 are zones. After a reset, slots 1 to 6 share the default object.
        /// </summary>
        protected EnvSettings[] _envSettings = new EnvSettings[7];
        /// <summary>
        /// Per slot: float.MinValue means fully out and free, and float.MaxValue means fully in.
        /// Any other value is the Time.time a fade counts from, possibly back-dated so a reversed
        /// fade keeps its progress.
        /// </summary>
        protected float[] _envChangeTimes = new float[7];
        /// <summary>
        /// The sign gives the direction and the magnitude gives the duration in seconds: positive
        /// fades in, negative fades out.
        /// </summary>
        protected float[] _envTransitionTimes = new float[7];
        /// <summary>
        /// Working result rebuilt each changing pass and passed to Apply.
        /// </summary>
        protected EnvSettings _currEnvSettings = new EnvSettings();
        /// <summary>
        /// Gathered from the scene in Awake; slots are reset to it on Awake and on death.
        /// </summary>
        protected EnvSettings _defaultEnvSettings = new EnvSettings();

        /// <summary>
        /// Static and shared. Time of day runs only when this is set and the scene end reference
        /// was found.
        /// </summary>
        public static TimeOfDay timeOfDaySettings = null;
        public static AtmosphericScattering atmosphericScattering = null;

        /// <summary>
        /// Scene end transform. Non-null means time of day is active for the current scene;
        /// ComputeStartTimeOfDay clears it when the scene does not use time of day.
        /// </summary>
        protected static Transform _timeOfDayEndRef = null;
        /// <summary>
        /// Start point on the XZ plane, plus its straight-line distance to the end point, used to
        /// turn the player position into a fraction between the scene's start and end times.
        /// </summary>
        protected Vector2 _timeOfDayStartRef;
        protected float _distForTimeOfDayRef;
        protected SceneManager _currScene;
        /// <summary>
        /// Static and only ever raised by _ComputeTimeOfDay. It is set back to 0 in Awake and in
        /// the early exits of ComputeStartTimeOfDay that turn time of day off.
        /// </summary>
        protected static float _timeOfDay = 0;
        /// <summary>
        /// One scratch object reused for every blended keyframe result, so no allocation happens
        /// per step.
        /// </summary>
        protected TimeOfDayScatteringSettings _tempTimeOfDaySettings;

        private static EnvManager _instance = null;

        /// <summary>
        /// Looks up the first EnvManager in the loaded scenes on first use and caches it; returns
        /// null when none exists. Unity's null check makes a destroyed cached instance trigger a
        /// new lookup.
        /// </summary>
        public static EnvManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<EnvManager>();
                }
                
                return _instance;
            }
        }

        /// <summary>
        /// Replaces sunVolumetricLight with the VolumetricLight on the given light, which is null
        /// when the light has none.
        /// </summary>
        public void ObtainVolumetricLight(Light light)
        {
            sunVolumetricLight = light.GetComponent<VolumetricLight>();
        }

        public string EnvAgentTag { get { return _envAgentTag; } set { _envAgentTag = value; }  }

        /// <summary>
        /// Starts a zone fading in (enter) or out over transitionTime seconds. Entering reuses the
        /// slot already holding these settings; otherwise it takes the first free slot after
        /// packing away zones that are fading or faded out. Leaving only looks the settings up.
        /// Nothing changes when no slot matches, or when all six slots hold zones that are in or
        /// coming in. The blend itself happens later in _Update_InterpolateEnvSettings, which reads
        /// the times written here.
        /// </summary>
        public void ChangeEnv(EnvSettings settings, bool enter, float transitionTime)
        {
            uint id;
            uint numEnvSettings = (uint)_envSettings.Length;

            if (enter)
            {
                // id only advances past slots that stay. A removal shifts later slots down and
                // shrinks the range, so id ends on the first free slot. Example: slot 1 fully in
                // and slots 2 to 6 out: slot 1 is kept and id becomes 2; five shifts then shrink
                // the range to 2, and the loop exits with id 2.
                for (id = 1; id < numEnvSettings; )
                {
                    // The match is tested before the going-out check, so a matching zone that is
                    // fading out is found and reversed instead of removed.
                    if (_envSettings[id] == settings)
                    {
                        break;
                    }

                    // When changing rooms sometimes the physic system will first bind a new zone and only later release the previous one when not needed anymore,
                    // because of small overlapping of the 2 zones. When this happens, we don't want to make the previous one go OUT with
                    // the current zone going IN as it cause a bad transition.
                    // We can detect this situation as we have a zone that has not yet finished going OUT while a new zone ready to be switched to (goint IN).
                    // we need to always give higher prority to going IN. So these stuffy zones that have not finished going OUT need to be either removed
                    // or directly go to their full value.
                    if (_envChangeTimes[id] == float.MinValue || _envTransitionTimes[id] < 0) // going OUT
                    {
                        // Closes the gap by moving each later slot down one position, keeping the
                        // three arrays aligned.
                        for (uint i = id; i < numEnvSettings - 1; ++i)
                        {
                            _envSettings[i] = _envSettings[i + 1];
                            _envChangeTimes[i] = _envChangeTimes[i + 1];
                            _envTransitionTimes[i] = _envTransitionTimes[i + 1];
                        }
                        numEnvSettings--;
                    }
                    else
                    {
                        id++;
                    }
                }
            }
            else
            {
                // Leaving needs an exact match; without one, id ends at 7.
                for (id = 1; id < numEnvSettings; ++id)
                {
                    if (_envSettings[id] == settings)
                    {
                        break;
                    }
                }
            }

            // 7 is the array length. It is reached only when the search covered the full range
            // without a match or a freed slot.
            if (id == 7) // no zone found
            {
                return;
            }

            _envChanged = true;

            // For a slot mid-transition, the new start is back-dated so the blend continues from
            // its current weight, rescaled to the new duration. Example: a 2 s fade in, 0.5 s
            // along (weight 0.25), then left with 4 s: offset = (2 - 0.5) * 4/2 = 3, start = now -
            // 3, and the fade-out weight 1 - 3/4 is 0.25. Slots that are fully in or out start
            // from now.
            float changeOffset = 0;
            if (_envChangeTimes[id] != float.MinValue && _envChangeTimes[id] != float.MaxValue)
            {
                changeOffset = Time.time - _envChangeTimes[id];
                float absTrans = System.Math.Abs(_envTransitionTimes[id]);
                if (changeOffset < absTrans)
                {
                    changeOffset = absTrans - changeOffset;
                }
                else
                {
                    changeOffset = 0;
                }

                changeOffset *= System.Math.Abs(transitionTime / _envTransitionTimes[id]);
            }
            _envChangeTimes[id] = Time.time - changeOffset;

            if (!enter) // leaving the zone
            {
                // The negative sign marks a fade out. The settings stay in the slot until a later
                // pass sees the fade finish and marks the slot fully out.
                _envTransitionTimes[id] = -transitionTime;
            }
            else
            {
                _envSettings[id] = settings;
                _envTransitionTimes[id] = transitionTime;

                // Slot 0 is the base that each rebuild starts from, so a zone landing in slot 1
                // also becomes the base under any higher slots.
                if (id == 1)
                {
                    _envSettings[id].CopyMembers(ref _envSettings[0]); // we won't detect collision on the player as trigger so always make id=1 as the stiffer collider to hit
                }
            }

            // A zero duration would otherwise wait for the next FixedUpdate. Running the pass now
            // ends the fade at once, because elapsed 0 >= duration 0 marks the slot fully in or
            // out. The exception is a pending respawn step that returns early.
            if (transitionTime == 0.0f)
            {
                _Update_InterpolateEnvSettings();
            }
        }

        /// <summary>
        /// Resets the sun references and switches reflections to a custom mode with no cubemap. It
        /// takes the sun from AtmosphericScatteringSun.instance if present, resets time of day and
        /// rebuilds the stack from values read from the scene.
        /// </summary>
        void Awake()
        {
            OnGameStart();

            sunLightSearched = false;
            sunLight = null;
            sunVolumetricLight = null;

            RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
            RenderSettings.customReflection = null;

            if (AtmosphericScatteringSun.instance)
            {
                sunLight = AtmosphericScatteringSun.instance.light;
                if (sunLight)
                {
                    sunVolumetricLight = sunLight.GetComponent<VolumetricLight>();
                }

                sunLightSearched = true;
            }
            
            _envAgentTag = "PlayerTrigger";
            _timeOfDay = 0;

            _ResetEnvs(true);
        }

        /// <summary>
        /// Restores the agent tag set in Awake, since EnvAgentTag can change it in between.
        /// </summary>
        public void OnBeforeRespawnPlayer()
        {
            _envAgentTag = "PlayerTrigger";
        }

        /// <summary>
        /// Toggles every env collider of the scene that the player's current spline belongs to. A
        /// null collider list is ignored.
        /// </summary>
        protected void _EnableZones(bool enable)
        {
            ObtainCurrScene(null);
            List<Collider> envColliders = _currScene.EnvColliders;
            if (envColliders != null)
            {
                for (int c = 0; c < envColliders.Count; ++c)
                {
                    envColliders[c].enabled = enable;
                }
            }
        }

        /// <summary>
        /// Undoes OnPlayerDied: the zone colliders come back on and FixedUpdate resumes its work.
        /// </summary>
        public void OnAfterRespawnPlayer()
        {
            _EnableZones(true);
            _playerDead = false;
            _playerRespawned = 1; // give the EnvTrigger a chance to disable itself until the next scene update
        }

        /// <summary>
        /// Resets the slots to the stored defaults without reading the scene again, turns off the
        /// zone colliders and stops all updates until OnAfterRespawnPlayer.
        /// </summary>
        public void OnPlayerDied()
        {
            _ResetEnvs(false);
            _EnableZones(false);
            _playerDead = true;
        }

        public void OnGameStart()
        {
            
        }

        /// <summary>
        /// Back-dates each mid-transition slot by its full duration. The next rebuild then sees
        /// elapsed &gt;= duration and marks the slot fully in (MaxValue) or fully out (MinValue),
        /// so fades snap instead of running on after a respawn.
        /// </summary>
        protected void _ForceTransitions()
        {
            for (uint i = 1; i < _envSettings.Length; ++i)
            {
                if (_envChangeTimes[i] != float.MinValue && _envChangeTimes[i] != float.MaxValue)
                {
                    _envChangeTimes[i] = Time.time - System.Math.Abs(_envTransitionTimes[i]);
                }
            }
        }

        /// <summary>
        /// Only the change times are reset here; the transition durations keep old values. They are
        /// read again only after ChangeEnv rewrites them, because every reader skips MinValue slots
        /// first.
        /// </summary>
        void _FillDefaultEnvSettings(bool fromScene)
        {
            // With fromScene false (on death), the defaults gathered earlier are kept.
            if (fromScene)
            {
                _defaultEnvSettings.GatherSettings();
            }
            
            for (uint i = 0; i < _envSettings.Length; ++i)
            {
                // Slots 1 to 6 point at the same default object, not a copy. Slot 0 is given its
                // own copy below, as its members are written into.
                _envSettings[i] = _defaultEnvSettings;
                _envChangeTimes[i] = float.MinValue;
            }
            _envSettings[0] = new EnvSettings();
            _defaultEnvSettings.CopyMembers(ref _envSettings[0]);
        }

        protected void _ResetEnvs(bool fromScene)
        {
            _FillDefaultEnvSettings(fromScene);
        }

        public static float TimeOfDay { get { return _timeOfDay; } }

        /// <summary>
        /// Uses Unity object truthiness: both the settings and the scene end reference must exist.
        /// FogEnvSettings.Apply turns fog off while this returns true.
        /// </summary>
        public static bool IsUsingTimeOfDay()
        {
            if (timeOfDaySettings && _timeOfDayEndRef)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves the scene from the checkpoint's spline, or from the spline the player
        /// controller is on when checkpoint is null.
        /// </summary>
        void ObtainCurrScene(PlayerCheckpoint checkpoint)
        {
            if (checkpoint)
            {
                _currScene = GameManager.Instance.GetScene(checkpoint.spline.gameObject.scene);
            }
            else
            {
                _currScene = GameManager.Instance.GetScene(GameManager.Instance.PlayerController.CurrentSpline.gameObject.scene);
            }
        }

        // At the start of the scene this will be called before the fistst _ApplyTimeOfDay to make sure everything is computed properly
        // something where palyer goes for a checkpoint in the middle of a scene that means the _timeOfDayStartRef is different
        public void ComputeStartTimeOfDay(PlayerCheckpoint checkpoint)
        {
            // A zero day duration would make the sun fraction _timeOfDay / dayDuration undefined,
            // so it is treated as no time of day.
            if (timeOfDaySettings == null || timeOfDaySettings.dayDuration == 0)
            {
                _timeOfDayEndRef = null; // should never have been set anyway
                _timeOfDay = 0;
                return;
            }

            ObtainCurrScene(checkpoint);

            _timeOfDayEndRef = _currScene.sceneEndPos; // we rely on the first exit spline switch - meaning we reach the end of the scene
            
            if (_timeOfDayEndRef == null)
            {
                Debug.Log("TIME OF THE DAY CANNOT BE USED AS THERE IS NO SCENE END POSITION (no exit spline switch)!");
                _timeOfDay = 0;
                return;
            }

            // Equal start and end times leave nothing to blend, so time of day is turned off for
            // this scene.
            if (_currScene.startTimeOfDay == _currScene.endTimeOfDay)
            {
                Debug.Log("Scene not using time of day.");
                _timeOfDayEndRef = null; // should never have been set anyway
                _timeOfDay = 0;
                return;
            }

            // Without a current checkpoint, the start point and the reference distance keep their
            // previous values and _timeOfDay is left as is. _timeOfDayEndRef has already been
            // updated above.
            if (GameManager.Instance.CurrentCheckpoint == null)
            {
                Debug.Log("Keep the same time of day: " + _timeOfDay);
                return;
            }

            // The checkpoint's mainCheckpoint position is used when one is linked. Only X and Z
            // are kept, so height differences never change the progress.
            if (GameManager.Instance.CurrentCheckpoint.mainCheckpoint == null)
                _timeOfDayStartRef = new Vector2(GameManager.Instance.CurrentCheckpoint.transform.position.x, GameManager.Instance.CurrentCheckpoint.transform.position.z);
            else
                _timeOfDayStartRef = new Vector2(GameManager.Instance.CurrentCheckpoint.mainCheckpoint.transform.position.x, GameManager.Instance.CurrentCheckpoint.mainCheckpoint.transform.position.z);

            Vector2 endPos = new Vector2(_timeOfDayEndRef.position.x, _timeOfDayEndRef.position.z);
            // If start and end coincide this is 0, and _ComputeTimeOfDay then always takes the
            // start time without dividing.
            _distForTimeOfDayRef = (endPos - _timeOfDayStartRef).magnitude;

            // _timeOfDay is not reset here. Because _ComputeTimeOfDay only raises it, respawning
            // earlier in the scene keeps the later time of day.
            Debug.Log("Start time of day: " + _timeOfDay);
        }

        /// <summary>
        /// Maps the player's XZ position to a time between the scene's start and end times, by its
        /// distance from the start point relative to the start-to-end distance. The stored time is
        /// then raised to that value.
        /// </summary>
        protected void _ComputeTimeOfDay()
        {
            if (timeOfDaySettings == null || _timeOfDayEndRef == null)
            {
                // should never happen (should only call here if timeOfDaySettings)
                return;
            }

            // player pos
            Vector3 playerPos = GameManager.Instance.PlayerController.transform.position;
            Vector2 currPos = new Vector2(playerPos.x, playerPos.z);
            float time;

            // check within range
            float distance = (currPos - new Vector2(_timeOfDayEndRef.position.x, _timeOfDayEndRef.position.z)).magnitude;
            // At or beyond the reference distance from the end point, the player counts as being
            // at the start.
            if (distance >= _distForTimeOfDayRef)
            {
                time = _currScene.startTimeOfDay;
            }
            else
            {
                distance = (currPos - _timeOfDayStartRef).magnitude;
                // This is the straight-line distance from the start point, not a projection onto
                // the start-to-end line. Reaching the reference distance counts as being at the
                // end.
                if (distance >= _distForTimeOfDayRef)
                {
                    time = _currScene.endTimeOfDay;
                }
                else
                {
                    // Example: start (0,0), end (100,0), player at (30,0). The player is 70 from
                    // the end and 30 from the start, giving a fraction of 0.3; with times 6 and 10
                    // the result is 6*0.7 + 10*0.3 = 7.2.
                    distance = distance / _distForTimeOfDayRef;
                    time = _currScene.startTimeOfDay * (1.0f - distance) + _currScene.endTimeOfDay * distance;
                }
            }

            // Time only moves forward and is capped at dayDuration, so walking back never rewinds
            // the sky.
            if (time > _timeOfDay)
            {
                _timeOfDay = time;

                if (_timeOfDay > timeOfDaySettings.dayDuration)
                {
                    _timeOfDay = timeOfDaySettings.dayDuration;
                }
            }
        }

        /// <summary>
        /// Rotates the sun between sunStart and sunEnd by _timeOfDay / dayDuration. It then blends
        /// the two scattering keyframes around the current time and writes the result to
        /// RenderSettings, the sun light and the scattering component. The caller checks
        /// dayDuration is non-zero before calling.
        /// </summary>
        protected void _ApplyTimeOfDay()
        {
            if (timeOfDaySettings == null || _timeOfDayEndRef == null)
            {
                return;
            }

            Light dirLight = SkySettings.GetSunLight();
            if (dirLight != null)
            {
                dirLight.transform.rotation = Quaternion.Slerp(timeOfDaySettings.sunStart.rotation, timeOfDaySettings.sunEnd.rotation, _timeOfDay / timeOfDaySettings.dayDuration);
                dirLight.enabled = true;

                if (timeOfDaySettings.timeOfDaySettings.Count > 0) 
                { 
                    int tIndex;
                    // Finds the first key whose time is at or after the current time; past the
                    // last key, the last one is used. With keys in ascending order, this brackets
                    // the current time between tIndex-1 and tIndex.
                    for (tIndex = 0; tIndex < timeOfDaySettings.timeOfDaySettings.Count; ++tIndex)
                    {
                        if (TimeOfDay <= timeOfDaySettings.timeOfDaySettings[tIndex].timeOfDay)
                        {
                            break;
                        }
                    }
                    if (tIndex == timeOfDaySettings.timeOfDaySettings.Count)
                    {
                        tIndex = timeOfDaySettings.timeOfDaySettings.Count - 1;
                    }

                    TimeOfDayScatteringSettings newSettings = null;
                    // At or before the first key, that key is used as is, with no blending.
                    if (tIndex == 0)
                    {
                        newSettings = timeOfDaySettings.timeOfDaySettings[0];
                    }
                    else
                    {
                        TimeOfDayScatteringSettings tOD2 = timeOfDaySettings.timeOfDaySettings[tIndex];
                        TimeOfDayScatteringSettings tOD1 = timeOfDaySettings.timeOfDaySettings[tIndex-1];
                        float timeRange = tOD2.timeOfDay - tOD1.timeOfDay;
                        // A negative range, from keys out of order, leaves newSettings null, so
                        // only the sun rotation is applied.
                        if (timeRange >= 0.0)
                        {
                            if (_tempTimeOfDaySettings == null)
                            {
                                _tempTimeOfDaySettings = new TimeOfDayScatteringSettings();
                            }
                            newSettings = _tempTimeOfDaySettings;

                            // Example: keys at 2 and 6, time 3: inRange = (3 - 2) / 4 = 0.25, so
                            // each value is 75% of the earlier key plus 25% of the later one.
                            float inRange = (TimeOfDay - tOD1.timeOfDay) / timeRange;

                            newSettings.ambientIntensity = (1.0f - inRange) * tOD1.ambientIntensity + inRange * tOD2.ambientIntensity;
                            newSettings.ambientColor = Color.Lerp(tOD1.ambientColor, tOD2.ambientColor, inRange);
                            newSettings.sunColor = Color.Lerp(tOD1.sunColor, tOD2.sunColor, inRange);
                            newSettings.sunIntensity = (1.0f - inRange) * tOD1.sunIntensity + inRange * tOD2.sunIntensity;
                            newSettings.sunBounceIntensity = (1.0f - inRange) * tOD1.sunBounceIntensity + inRange * tOD2.sunBounceIntensity;
                            // there is no way to lerp single shadow type, if we change it it will always pop
                            if (inRange != 0)
                            {
                                newSettings.shadowType = tOD2.shadowType;
                                newSettings.ambientMode = tOD2.ambientMode;
                            }
                            else
                            {
                                newSettings.shadowType = tOD1.shadowType;
                                newSettings.ambientMode = tOD1.ambientMode;
                            }
                            newSettings.shadowStrength = (1.0f - inRange) * tOD1.shadowStrength + inRange * tOD2.shadowStrength;
                            newSettings.shadowBias = (1.0f - inRange) * tOD1.shadowBias + inRange * tOD2.shadowBias;
                            newSettings.shadowNormalBias = (1.0f - inRange) * tOD1.shadowNormalBias + inRange * tOD2.shadowNormalBias;

                            newSettings.worldRayleightColorIntensity = (1.0f - inRange) * tOD1.worldRayleightColorIntensity + inRange * tOD2.worldRayleightColorIntensity;
                            newSettings.worldRayleighDensity = (1.0f - inRange) * tOD1.worldRayleighDensity + inRange * tOD2.worldRayleighDensity;
                            newSettings.worldRayleighExtinctionFactor = (1.0f - inRange) * tOD1.worldRayleighExtinctionFactor + inRange * tOD2.worldRayleighExtinctionFactor;
                            newSettings.worldMieColorIntensity = (1.0f - inRange) * tOD1.worldMieColorIntensity + inRange * tOD2.worldMieColorIntensity;
                            newSettings.worldNearScatterPush = (1.0f - inRange) * tOD1.worldNearScatterPush + inRange * tOD2.worldNearScatterPush;

                            newSettings.heightRayleightColor = Color.Lerp(tOD1.heightRayleightColor, tOD2.heightRayleightColor, inRange);
                            newSettings.heightRayleightIntensity = (1.0f - inRange) * tOD1.heightRayleightIntensity + inRange * tOD2.heightRayleightIntensity;
                            newSettings.heightRayleighDensity = (1.0f - inRange) * tOD1.heightRayleighDensity + inRange * tOD2.heightRayleighDensity;
                            newSettings.heightExtinctionFactor = (1.0f - inRange) * tOD1.heightExtinctionFactor + inRange * tOD2.heightExtinctionFactor;
                            newSettings.heightNearScatterPush = (1.0f - inRange) * tOD1.heightNearScatterPush + inRange * tOD2.heightNearScatterPush;
                            newSettings.skyDomeExposure = (1.0f - inRange) * tOD1.skyDomeExposure + inRange * tOD2.skyDomeExposure;
                        }
                    }
                    if (newSettings != null)
                    {
                        // While time of day is active, the skybox is dropped and the camera clears
                        // to a solid color.
                        RenderSettings.skybox = null;
                        if (CameraSettings.CameraScript)
                        {
                            CameraSettings.CameraScript.clearFlags = CameraClearFlags.SolidColor;
                        }
                        RenderSettings.ambientMode = newSettings.ambientMode;
                        RenderSettings.ambientIntensity = newSettings.ambientIntensity;
                        RenderSettings.ambientLight = newSettings.ambientColor;

                        dirLight.color = newSettings.sunColor;
                        dirLight.intensity = newSettings.sunIntensity;
                        // A blended intensity of zero turns the sun light off entirely.
                        if (dirLight.intensity == 0)
                        {
                            dirLight.enabled = false;
                        }
                        dirLight.bounceIntensity = newSettings.sunBounceIntensity;
                        dirLight.shadows = newSettings.shadowType;
                        dirLight.shadowResolution = UnityEngine.Rendering.LightShadowResolution.High;
                        dirLight.shadowStrength = newSettings.shadowStrength;
                        dirLight.shadowBias = newSettings.shadowBias;
                        dirLight.shadowNormalBias = newSettings.shadowNormalBias;

                        if (atmosphericScattering)
                        {
                            atmosphericScattering.worldRayleighColorIntensity = newSettings.worldRayleightColorIntensity;
                            // Four density and near-scatter values are scaled by factors from the
                            // player camera; the rest are written as blended.
                            atmosphericScattering.worldRayleighDensity = newSettings.worldRayleighDensity * GameManager.Instance.PlayerCamera.worldRayleighDensityFactor;
                            atmosphericScattering.worldRayleighExtinctionFactor = newSettings.worldRayleighExtinctionFactor;
                            atmosphericScattering.worldMieColorIntensity = newSettings.worldMieColorIntensity;
                            atmosphericScattering.worldNearScatterPush = newSettings.worldNearScatterPush * GameManager.Instance.PlayerCamera.worldNearScatterPushFactor;

                            atmosphericScattering.heightRayleighColor = newSettings.heightRayleightColor;
                            atmosphericScattering.heightRayleighIntensity = newSettings.heightRayleightIntensity;
                            atmosphericScattering.heightRayleighDensity = newSettings.heightRayleighDensity * GameManager.Instance.PlayerCamera.heightRayleighDensityFactor;
                            atmosphericScattering.heightExtinctionFactor = newSettings.heightExtinctionFactor;
                            atmosphericScattering.heightNearScatterPush = newSettings.heightNearScatterPush * GameManager.Instance.PlayerCamera.heightNearScatterPushFactor;

                            atmosphericScattering.skyDomeExposure = newSettings.skyDomeExposure;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The whole environment update runs on the physics step and is skipped while the player is
        /// dead.
        /// </summary>
        void FixedUpdate()
        {
            if (_playerDead)
            {
                return;
            }

            _Update_InterpolateEnvSettings();
        }

        /// <summary>
        /// One pass has four steps. First, respawn handling. Second, time of day, with the
        /// scattering objects switched on or off to match. Third, the zone stack rebuilt from slot
        /// 0 upward and applied. Last, the wind update, which must come after the apply.
        /// </summary>
        protected void _Update_InterpolateEnvSettings()
        {
            // zone monitoring
            if (_playerRespawned != 0)
            {
                _ForceTransitions();

                // The first pass after a respawn only snaps fades and recomputes the start point.
                // The environment is applied and the wind forced on the next pass, in state 2.
                if (_playerRespawned == 1)
                {
                    // we recompute start time of day from nearest checkpoint - even if autocheckpoint was active (player crossed scene after last checkpoint), changing scene should reset the base startTimeOfDay
                    ComputeStartTimeOfDay(null);

                    _playerRespawned = 2;
                    return;
                }
                else
                {
                    _envChanged = true; // also force update the wind using player's spline velocity 
                }
            }

            // time of day
            if (timeOfDaySettings && timeOfDaySettings.dayDuration != 0 && _timeOfDayEndRef != null)
            {
                // Time of day is active, so the deferred scattering component, its sphere and
                // scattering objects, and the sun's scattering component are switched on. The
                // activeSelf checks avoid redundant SetActive calls.
                AtmosphericScatteringDeferred atmosScat = GameManager.Instance.PlayerCamera.AtmosfericScatter;
                if (atmosScat)
                {
                    if (!atmosScat.enabled)
                    {
                        atmosScat.enabled = true;
                    }
                    if (atmosScat.bigSphere && !atmosScat.bigSphere.activeSelf)
                    {
                        atmosScat.bigSphere.SetActive(true);
                    }
                    if (atmosScat.scatteringScript && !atmosScat.scatteringScript.activeSelf)
                    {
                        atmosScat.scatteringScript.SetActive(true);
                    }
                    Light sun = SkySettings.GetSunLight();
                    if (sun)
                    {
                        AtmosphericScatteringSun atmosScatSun = sun.GetComponent<AtmosphericScatteringSun>();
                        if (atmosScatSun)
                        {
                            atmosScatSun.enabled = true;
                        }
                    }
                }

                // The time must be computed before it is applied, because _ApplyTimeOfDay reads
                // _timeOfDay.
                _ComputeTimeOfDay();
                _ApplyTimeOfDay();
            }
            else
            {
                // Without time of day, the same scattering objects are switched off.
                AtmosphericScatteringDeferred atmosScat = GameManager.Instance.PlayerCamera.AtmosfericScatter;
                if (atmosScat)
                {
                    if (atmosScat.enabled)
                    {
                        atmosScat.enabled = false;
                    }
                    if (atmosScat.bigSphere && atmosScat.bigSphere.activeSelf)
                    {
                        atmosScat.bigSphere.SetActive(false);
                    }
                    if (atmosScat.scatteringScript && atmosScat.scatteringScript.activeSelf)
                    {
                        atmosScat.scatteringScript.SetActive(false);
                    }
                    Light sun = SkySettings.GetSunLight();
                    if (sun)
                    {
                        AtmosphericScatteringSun atmosScatSun = sun.GetComponent<AtmosphericScatteringSun>();
                        if (atmosScatSun)
                        {
                            atmosScatSun.enabled = false;
                        }
                    }
                }
            }

            // check if any is changing
            bool envChanged = _envChanged;
            // Fully-in slots (MaxValue) need no rebuild. Only a slot mid-transition or an explicit
            // change forces one.
            if (!envChanged)
            {
                for (uint s = 1; s < _envSettings.Length; ++s)
                {
                    if (_envSettings[s] != null && _envChangeTimes[s] != float.MinValue && _envChangeTimes[s] != float.MaxValue)
                    {
                        envChanged = true;
                        break;
                    }
                }
            }

            // update envs
            bool dynamicSettings = false;
            if (envChanged)
            {
                // Each rebuild starts again from the base, so blends never pile up on the previous
                // pass's result.
                _envSettings[0].CopyMembers(ref _currEnvSettings);

                // Slots are processed upward and each one works on the accumulated result, so a
                // higher slot blends over, or replaces, what lower slots produced.
                for (uint s = 1; s < _envSettings.Length; ++s)
                {
                    float envChangeTime = _envChangeTimes[s];
                    if (envChangeTime != float.MinValue && envChangeTime != float.MaxValue)
                    {
                        dynamicSettings = true;

                        EnvSettings settings = _envSettings[s];

                        float currentTime = Time.time - envChangeTime;
                        float transitionTime = System.Math.Abs(_envTransitionTimes[s]);

                        float interpolate;
                        // A positive duration fades in: the weight rises from 0 to 1, and then the
                        // slot is marked fully in. Example: a 2 s fade in that is 0.5 s along
                        // gives a weight of 0.25.
                        if (_envTransitionTimes[s] > 0)
                        {
                            if (currentTime >= transitionTime)
                            {
                                interpolate = 1.0f;
                                _envChangeTimes[s] = float.MaxValue;
                            }
                            else
                            {
                                interpolate = currentTime / transitionTime;
                            }
                        }
                        else
                        {
                            // A fade out mirrors the fade in: the weight falls from 1 to 0, and
                            // then the slot is marked fully out. It is cleared on a later rebuild.
                            if (currentTime >= transitionTime)
                            {
                                interpolate = 0.0f;
                                _envChangeTimes[s] = float.MinValue;
                            }
                            else
                            {
                                interpolate = 1.0f - currentTime / transitionTime;
                            }
                        }

                        _Update_InterpolateEnvSetting(interpolate, settings, this._currEnvSettings, transitionTime);
                    }
                    else if (envChangeTime == float.MaxValue)
                    {
                        // A fully-in zone overwrites the accumulated result with its own values.
                        _envSettings[s].CopyMembers(ref this._currEnvSettings);
                    }
                    else
                    {
                        // A fully-out slot is dropped. ChangeEnv treats its MinValue time as a
                        // free slot.
                        _envSettings[s] = null;

                        // deal with the fact that the stack is top pushed
                        if (s == 1) // main zone, lift the computation to zone 0 level
                        {
                            // Each later slot still holding a zone is copied into the base in
                            // turn, so the highest such slot ends up as the new base and current
                            // result.
                            for (uint j = s + 1; j < _envSettings.Length; ++j)
                            {
                                if (_envSettings[j] != null && _envChangeTimes[j] != float.MinValue)
                                {
                                    _envSettings[j].CopyMembers(ref _envSettings[0]);
                                    _envSettings[0].CopyMembers(ref _currEnvSettings);
                                    dynamicSettings = true; // update wind compared to static
                                }
                            }
                        }
                    }
                }
            }
            
            // dirty tells Apply whether values changed this pass. _envChanged is cleared only
            // after a dirty apply.
            if (_envChanged || dynamicSettings)
            {
                _Update_ApplyEnvSettings(_currEnvSettings, true);
                _envChanged = false;
            }
            else
            {
                _Update_ApplyEnvSettings(_currEnvSettings, false);
            }

            if (_playerRespawned != 0) // after applying env
            {
                // After a respawn, the wind is forced to the applied values instead of stepped.
                _currEnvSettings.weatherSettings.ForceUpdateWind();
                _playerRespawned = 0;
            }
            else
            {
                _currEnvSettings.weatherSettings.UpdateWind();
            }
        }

        /// <summary>
        /// Blends the accumulated result envSettings toward one zone by weight f; duration is
        /// passed on unchanged.
        /// </summary>
        protected void _Update_InterpolateEnvSetting(float f, EnvSettings stackSettings, EnvSettings envSettings, float duration)
        {
            envSettings.Interpolate(f, stackSettings, duration);
        }

        protected void _Update_ApplyEnvSettings(EnvSettings envSettings, bool dirty)
        {
            envSettings.Apply(dirty);
        }
    }

    /// <summary>
    /// Serializable fog values covering Unity's built-in fog and the GlobalFog height fog on the
    /// player camera.
    /// </summary>
    [System.Serializable]
    public class FogEnvSettings
    {
        public float fogDensity = 1.0f;
        public Color fogColor = Color.gray;
        public float fogStartDistance = 10.0f;
        public float fogEndDistance = 100.0f;

        public float fogHeight = 25;
        public float fogHeightDensity;

        public FogEnvSettings()
        {
        }

        /// <summary>
        /// Writes this object's values into the existing object o, which must be non-null.
        /// </summary>
        public void CopyMembers(ref FogEnvSettings o)
        {
            o.fogDensity = fogDensity;
            o.fogColor = fogColor;
            o.fogStartDistance = fogStartDistance;
            o.fogEndDistance = fogEndDistance;

            o.fogHeight = fogHeight;
            o.fogHeightDensity = fogHeightDensity;
        }

        /// <summary>
        /// Blends in place toward s: f 0 keeps these values and f 1 takes s. Example: density 0.02
        /// toward 0.06 at f 0.25 gives 0.03.
        /// </summary>
        public void Interpolate(float f, FogEnvSettings s)
        {
            fogDensity = (1.0f - f) * fogDensity + f * s.fogDensity;
            fogColor = Color.Lerp(fogColor, s.fogColor, f);
            fogStartDistance = (1.0f - f) * fogStartDistance + f * s.fogStartDistance;
            fogEndDistance = (1.0f - f) * fogEndDistance + f * s.fogEndDistance;

            fogHeight = (1.0f - f) * fogHeight + f * s.fogHeight;
            fogHeightDensity = (1.0f - f) * fogHeightDensity + f * s.fogHeightDensity;
        }

        /// <summary>
        /// Reads the current fog from RenderSettings and, when the player camera has a GlobalFog,
        /// its height values. Without a GlobalFog, the height fields keep their old values.
        /// </summary>
        public void GatherSettings()
        {
            fogDensity = RenderSettings.fogDensity;
            fogColor = RenderSettings.fogColor;
            fogStartDistance = RenderSettings.fogStartDistance;
            fogEndDistance = RenderSettings.fogEndDistance;
            

            PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
            if (cameraController)
            {
                UnityStandardAssets.ImageEffects.GlobalFog fog = cameraController.GetComponent<UnityStandardAssets.ImageEffects.GlobalFog>();
                if (fog)
                {
                    fogHeight = fog.height;
                    fogHeightDensity = fog.heightDensity;
                }
            }
        }

        public void Apply()
        {
            // Zero density or an active time of day turns off both the built-in fog and the
            // camera's GlobalFog.
            if (fogDensity == 0.0f || EnvManager.IsUsingTimeOfDay())
            {
                RenderSettings.fog = false;

                PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
                if (cameraController)
                {
                    UnityStandardAssets.ImageEffects.GlobalFog fog = cameraController.GetComponent<UnityStandardAssets.ImageEffects.GlobalFog>();
                    if (fog)
                    {
                        fog.enabled = false;
                    }
                }
            }
            else
            {
                RenderSettings.fog = true;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.fogColor = fogColor;
                RenderSettings.fogStartDistance = fogStartDistance;
                RenderSettings.fogEndDistance = fogEndDistance;

                PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
                if (cameraController)
                {
                    UnityStandardAssets.ImageEffects.GlobalFog fog = cameraController.GetComponent<UnityStandardAssets.ImageEffects.GlobalFog>();
                    if (fog)
                    {
                        fog.height = fogHeight;
                        fog.heightDensity = fogHeightDensity;
                        fog.enabled = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Serializable field of view, clip planes, shadow distance and camera light values, gathered
    /// from and applied to the player camera's components.
    /// </summary>
    [System.Serializable]
    public class CameraSettings
    {
        public float fov = 50.0f;
        public float nearPlane = 0.3f;
        public float farPlane = 250;

        /// <summary>
        /// In Apply, globalShadowDistance is multiplied by shadowDistanceFactorPC.
        /// </summary>
        public float globalShadowDistance = 150.0f;
        public float shadowDistanceFactorPC = 1.0f;
        public float shadowDistanceFactorXBoxPS4 = 0.54f;

        public float lightRange = 200.0f;
        public Color lightColor = Color.white;
        public float lightIntensity;
        public float lightInFront;
        public float lightHeight;
        public float lightFromSpline = 100.0f;
        public float lightHorizLook;
        public float lightVertLook;

        /// <summary>
        /// Derived in Apply from the light offsets rather than edited directly.
        /// </summary>
        [HideInInspector]
        public Vector3 lightPosBias;
        [HideInInspector]
        public Vector3 lightLookBias;

        /// <summary>
        /// Static caches shared by every CameraSettings, filled lazily by the properties below.
        /// </summary>
        protected static Camera _cameraScript = null;
        protected static CameraLight _cameraLight = null;

        public CameraSettings()
        {
        }

        public void CopyMembers(ref CameraSettings o)
        {
            o.fov = fov;
            o.nearPlane = nearPlane;
            o.farPlane = farPlane;

            o.globalShadowDistance = globalShadowDistance;
            o.shadowDistanceFactorPC = shadowDistanceFactorPC;

            o.lightIntensity = lightIntensity;
            o.lightRange = lightRange;
            o.lightColor = lightColor;
            o.lightInFront = lightInFront;
            o.lightHeight = lightHeight;
            o.lightFromSpline = lightFromSpline;
            o.lightHorizLook = lightHorizLook;
            o.lightVertLook = lightVertLook;
            o.lightPosBias = lightPosBias;
            o.lightLookBias = lightLookBias;
        }
        
        /// <summary>
        /// Uses the same in-place blend as FogEnvSettings.Interpolate. The bias vectors are not
        /// blended, because Apply derives them from the blended offsets.
        /// </summary>
        public void Interpolate(float f, CameraSettings s)
        {
            fov = (1.0f - f) * fov + f * s.fov;
            nearPlane = (1.0f - f) * nearPlane + f * s.nearPlane;
            farPlane = (1.0f - f) * farPlane + f * s.farPlane;

            globalShadowDistance = (1.0f - f) * globalShadowDistance + f * s.globalShadowDistance;
            shadowDistanceFactorPC = (1.0f - f) * shadowDistanceFactorPC + f * s.shadowDistanceFactorPC;

            lightIntensity = (1.0f - f) * lightIntensity + f * s.lightIntensity;
            lightRange = (1.0f - f) * lightRange + f * s.lightRange;
            lightColor = Color.Lerp(lightColor, s.lightColor, f);
            lightInFront = (1.0f - f) * lightInFront + f * s.lightInFront;
            lightHeight = (1.0f - f) * lightHeight + f * s.lightHeight;
            lightFromSpline = (1.0f - f) * lightFromSpline + f * s.lightFromSpline;
            lightHorizLook = (1.0f - f) * lightHorizLook + f * s.lightHorizLook;
            lightVertLook = (1.0f - f) * lightVertLook + f * s.lightVertLook;
        }

        /// <summary>
        /// x comes from lightFromSpline, y from lightHeight or lightVertLook, and z from
        /// lightInFront or lightHorizLook. Example: in front 2, height 3 and from spline 100 give
        /// (100, 3, 2). With zero intensity the previous biases are kept.
        /// </summary>
        private void _UpdateLightPos()
        {
            if (lightIntensity == 0)
            {
                return;
            }

            lightPosBias = Vector3.forward * lightInFront + Vector3.up * lightHeight + Vector3.right * lightFromSpline;
            lightLookBias = Vector3.forward * lightHorizLook + Vector3.up * lightVertLook;
        }
        
        /// <summary>
        /// Looked up once from the player camera and cached. Unity's null check makes a destroyed
        /// camera trigger a new lookup.
        /// </summary>
        static public Camera CameraScript
        {
            get
            {
                if (_cameraScript == null)
                {
                    PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
                    if (cameraController)
                    {
                        _cameraScript = cameraController.GetComponent<Camera>();
                    }
                }

                return _cameraScript;
            }
        }

        static public CameraLight CameraLight
        {
            get
            {
                if (_cameraLight == null)
                {
                    PlayerCameraController cameraController = GameManager.Instance.PlayerCamera;
                    if (cameraController)
                    {
                        _cameraLight = cameraController.GetComponent<CameraLight>();
                    }
                }

                return _cameraLight;
            }
        }

        /// <summary>
        /// Camera and light values change only when those components exist; the shadow distance is
        /// read from QualitySettings regardless.
        /// </summary>
        public void GatherSettings()
        {
            if (CameraScript)
            {
                fov = _cameraScript.fieldOfView;
                nearPlane = _cameraScript.nearClipPlane;
                farPlane = _cameraScript.farClipPlane;
            }

            globalShadowDistance = QualitySettings.shadowDistance;

            if (CameraLight)
            {
                lightIntensity = _cameraLight.light.intensity;
                lightRange = _cameraLight.light.range;
                lightColor = _cameraLight.light.color;
            }
        }

        /// <summary>
        /// Applies only when the camera exists. _cameraLight is read directly, so it must already
        /// have been cached through the CameraLight property, as GatherSettings does.
        /// </summary>
        public void Apply()
        {
            if (CameraScript)
            {
                _cameraScript.fieldOfView = fov;
                _cameraScript.nearClipPlane = nearPlane;
                _cameraScript.farClipPlane = farPlane;

                // A zero distance leaves QualitySettings untouched. Example: 150 with a factor of
                // 0.5 sets 75.
                if (globalShadowDistance != 0)
                {
                    QualitySettings.shadowDistance = globalShadowDistance * shadowDistanceFactorPC;
                }

                _cameraLight.light.intensity = lightIntensity;
                // Zero or negative intensity switches the light off and skips the range, color and
                // bias updates.
                if (_cameraLight.light.intensity > 0)
                {
                    _cameraLight.light.enabled = true;
                    _cameraLight.light.range = lightRange;
                    _cameraLight.light.color = lightColor;
                    _UpdateLightPos();
                    _cameraLight.splinePosBias = lightPosBias;
                    _cameraLight.splineLookBias = lightLookBias;
                }
                else
                {
                    _cameraLight.light.enabled = false;
                }
            }
        }
    }
}
