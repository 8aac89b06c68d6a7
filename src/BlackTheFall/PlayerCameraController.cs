/*
 * Positions the player camera on every physics step in one of three modes. It can track the player
 * along a spline through authored trigger cubes, take the view a single isolated cube computes, or
 * keep a fixed offset from another transform. FixedUpdate picks the mode, or on the player's death
 * hands the camera to a death animation instead. Modes pass a target position and look-at point to
 * one of two apply methods: one eases the rigidbody toward it with inertia, the other snaps it,
 * and both add the current shake. Spline mode also blends scattering factors, turnaround views and
 * timed or faded cube transitions, carried between steps in fields.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
    /// <summary>
    /// Registers itself as the one player camera on the game manager. It reads a Rigidbody and a
    /// Camera on its own object without null checks, while Animator, AudioSource, AudioClipSet,
    /// ScreenFader and the scattering component are fetched and checked where used.
    /// </summary>
    public class PlayerCameraController : MonoBehaviour
    {

        #region Private Members

        /// <summary>
        /// Selects which update FixedUpdate runs; SetCameraTypeAsIsolated and
        /// SetCameraTypeAsFollowingTransform switch away from spline mode and switch back when
        /// given null.
        /// </summary>
        public enum CAMERA_UPDATE_TYPE
        {
            CAMERA_UPDATE_SPLINE_BASED = 0,
            CAMERA_UPDATE_ISOLATED,
            CAMERA_UPDATE_FOLLOW_TRANSFORM

        };
        private Transform			_player;
        private SplineCharController _playerController;
        /// <summary>
        /// Player's distance along the current spline in spline length units, refreshed at the
        /// start of each spline update; face detection and the turn blend compare it against face
        /// distances.
        /// </summary>
        private float				_playerDistanceOnSpline;
        private Rigidbody			_cameraRigidbody;
        /// <summary>
        /// Helper parent created on the first death and reused afterwards instead of being created
        /// again.
        /// </summary>
        private GameObject			_animParent;
        /// <summary>
        /// When set, PlayerPos returns this transform, and the spline update estimates the spline
        /// distance from it instead of taking the controller's own value.
        /// </summary>
        private Transform			_impersonatedPlayer;
        private AtmosphericScatteringDeferred _atmosfericScatter;
        /// <summary>
        /// Checked first in FixedUpdate; while true the camera does nothing at all, including the
        /// death handling.
        /// </summary>
        protected bool              _paused = false;

        // Cached variables to have a versatile player camera
        //###########################################################################################################
        private CAMERA_UPDATE_TYPE  _updateType = CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED;

        /// <summary>
        /// Kept as fields rather than locals: when a spline step finds no adjacent cubes, the apply
        /// calls reuse the view computed on an earlier step.
        /// </summary>
        private Vector3             lastUpdatePos;
        private Vector3             lastUpdateLookat;

        /// <summary>
        /// Last pose handed to an apply method, before shake is added. An all-zero _prevLookAt is
        /// read by the inertia apply as having no history, which is why ResetState zeroes it.
        /// </summary>
        private Vector3				_prevPos = new Vector3(0, 0, 0);
        private Vector3				_prevLookAt = new Vector3(0, 0, 0);

        /// <summary>
        /// Both inertia factors are clamped to 0..0.9999999 by the inertia apply and used once per
        /// reference-rate iteration, so a longer physics step runs more blend iterations.
        /// </summary>
        public float                posInertiaFactor = 0.99f;
        public float                rotInertiaFactor = 0.99f;
        /// <summary>
        /// Rate the inertia iterations are counted at: with a 0.02 second step, 300 * 0.02 = 6
        /// blend iterations run in that step.
        /// </summary>
        const float                 c_cam_inertia_reference_fps = 300.0f;
        /// <summary>
        /// Accumulates the fractional part of the iteration count across steps; ResetState clears
        /// it.
        /// </summary>
        private float               _inertiaRatioRemain = 0.0f;

        // To change inertia for a while and after that return to previous value
        protected float             _prevPosInertiaFactor = 0f;
        /// <summary>
        /// Saved factors restored both by _EndTeleport and by the UpdateCameraInertia coroutine.
        /// ActivateTeleport stops any timed change before saving, because both features read and
        /// write these same two fields.
        /// </summary>
        protected float             _prevRotInertiaFactor = 0f;

        // Camera Cull Distances
        public float[]              cullDistances;
        /// <summary>
        /// Multiplier applied to every entry of cullDistances when they are copied to the camera in
        /// Awake.
        /// </summary>
        public float                cullDistancesFactorPC = 1f;
        public float                cullDistancesFactorXboxPS4 = 1f;

        //Teleport
        protected bool              _teleport = false;
        //camera shake
        protected Vector2           _shakeReduction = new Vector2(0, 0);
        /// <summary>
        /// Current vertical shake offset; its sign flips while shaking and zero means no shake.
        /// </summary>
        protected float             _shakeHeight = 0f;
        /// <summary>
        /// Time.time at which _ApplyCameraShake drops the shake to zero.
        /// </summary>
        protected float             _shakeEndTime = 0f;
        /// <summary>
        /// Seconds between sign flips of the shake offset.
        /// </summary>
        protected float             _shakeChangeRate = 0.01f;
        /// <summary>
        /// Time.time of the last sign flip.
        /// </summary>
        protected float             _shakeChangeTime = 0f;

        // for inertia change of processing

        private float                                       _camInertiaChangeDuration = 0.0f;
        // time base transition interpolation height
        private float                                       _transitionTime;
        /// <summary>
        /// Length in seconds of the running time or fade transition; nonzero marks a transition
        /// still in progress and zero means none.
        /// </summary>
        private float                                       _timeBasedTransitionDuration = 0f;
        /// <summary>
        /// How long FadeOut waits before fading the screen back; zeroed when an already running
        /// fade-in is only re-timed.
        /// </summary>
        private float                                       _fadeBasedTransitionDuration = 0.3f;
        /// <summary>
        /// Segment cube the camera was leaving when the current transition began; entering it again
        /// before the transition ends counts as an interruption and shortens the new one.
        /// </summary>
        private CameraTriggerCube                           _timeBasedTransitionPrevSegmentCube;
        /// <summary>
        /// Transition type of the cube that last started a transition, used to keep advancing it on
        /// later steps when no segment change happens.
        /// </summary>
        private CameraTriggerCube.CAM_TRANSITION            _lastTransitionType;
        /// <summary>
        /// Direction, 1 or -1, the player moved along the spline when entering the current segment
        /// cube; it picks entry or exit durations and which cube's settings a transition uses.
        /// </summary>
        private int											_EnterCubeFacingDirection = 1;
        /// <summary>
        /// Trigger face on the player's rear side that the spline view is interpolated from; when
        /// null the spline update returns without moving the camera.
        /// </summary>
        private CameraTriggerFace                           _cameraTriggerFaceBehindPlayer;
        /// <summary>
        /// Cube owning the face behind the player; its entry and exit biases widen face1's bound in
        /// the spline update.
        /// </summary>
        private CameraTriggerCube                           _currCube = null;
        /// <summary>
        /// Cube whose transition settings govern the current segment; a change between steps starts
        /// a transition, and clearing it makes the next step snap.
        /// </summary>
        private CameraTriggerCube                           _currSegmentCube = null;
        /// <summary>
        /// True when the player lies between a face and its mirror face in the same cube, false
        /// when between faces of two neighbouring cubes.
        /// </summary>
        private bool										_insideCube = false;
        /// <summary>
        /// View captured when a time or fade transition starts, which the transition blends away
        /// from or holds.
        /// </summary>
        private Vector3                                     _timeBasedPrevPos = new Vector3(0, 0, 0);
        private Vector3                                     _timeBasedPrevLookat = new Vector3(0, 0, 0);

        // Turn interpolation
        private int                                         _playerFacingDirection = 1;
        /// <summary>
        /// Last value set through TurnFactor; only a value of exactly 1 triggers a turnaround.
        /// </summary>
        private float                                       _turnFactor = 0.0f;
        /// <summary>
        /// True while the camera blends from the old-direction view to the new one over a short
        /// spline distance.
        /// </summary>
        private bool                                        _inTurnInterpolation = false;
        /// <summary>
        /// Player spline distance at the previous turn-interpolation step, used to measure how far
        /// the player moved since.
        /// </summary>
        private float                                       _turnPlayerDistanceOnSpline;
        /// <summary>
        /// Spline distance where the turn blend starts; _turnDist2 is where it completes.
        /// </summary>
        private float                                       _turnDist1;
        private float                                       _turnDist2;

        // Camera Scattering
        public float                                        worldRayleighDensityFactor = 1.0f;
        /// <summary>
        /// Scattering values the apply methods move toward the spline targets while in spline mode;
        /// other modes leave them unchanged.
        /// </summary>
        public float                                        worldNearScatterPushFactor = 1.0f;
        public float                                        heightRayleighDensityFactor = 1.0f;
        public float                                        heightNearScatterPushFactor = 1.0f;

        /// <summary>
        /// Position 0..1 of the camera between _splineTracePrevCube and _splineTraceNextCube, set
        /// in the spline update; outside a cube it is 0, so the previous cube's scattering is used.
        /// </summary>
        private float                                       _splineTraceFactor = 0.0f;
        private CameraTriggerCube                           _splineTracePrevCube;
        private CameraTriggerCube                           _splineTraceNextCube;
        /// <summary>
        /// Targets interpolated from the two trace cubes; time transitions blend them with the
        /// _timeBased snapshot before the apply methods move the public factors toward them.
        /// </summary>
        private float                                       _splineWorldRayleighDensityFactor;
        private float                                       _splineWorldNearScatterPushFactor;
        private float                                       _splineHeightRayleighDensityFactor;
        private float                                       _splineHeightNearScatterPushFactor;
        /// <summary>
        /// Public scattering factors captured when a time or fade transition starts.
        /// </summary>
        private float                                       _timeBasedWorldRayleighDensityFactor;
        private float                                       _timeBasedWorldNearScatterPushFactor;
        private float                                       _timeBasedHeightRayleighDensityFactor;
        private float                                       _timeBasedHeightNearScatterPushFactor;

        // Time based transition
        protected bool										_inTimeBasedTransition = false;

        // Isolated camera
        private CameraTriggerCube                           _isolatedCamCube = null;
        /// <summary>
        /// How the isolated view is applied; a fade snaps once and then falls back to
        /// distance-based inertia.
        /// </summary>
        private CameraTriggerCube.CAM_TRANSITION            _isolatedTransition = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED;

        // Follow transform camera
        private Transform                                   _followTransform = null;
        /// <summary>
        /// Offsets of the camera position and look-at from the followed transform, fixed when
        /// following begins.
        /// </summary>
        private Vector3                                     _followTransformRelativePos;
        private Vector3                                     _followTransformRelativeLookAt;
        //###########################################################################################################


        #endregion

        #region Public Members

        public void                     SetPlayer(SplineCharController controller)
        {
            // Caches the controller, its transform and facing direction; FixedUpdate and PlayerPos
            // dereference these without null checks, so this must have run before the first camera
            // step.
            _playerController = controller;
            _player = _playerController.transform;
            _playerFacingDirection = _playerController.FacingDirection;

            _EnterCubeFacingDirection = _playerFacingDirection;

        }

        /// <summary>
        /// Point the camera frames: the ragdoll spine while dead, then an impersonating transform
        /// if one is set, otherwise the player's own transform.
        /// </summary>
        private Vector3                 PlayerPos()
        {
            if (_playerController.IsDead())
            {
                return _playerController.spine.transform.position;
            }

            if (_impersonatedPlayer)
            {
                return _impersonatedPlayer.position;
            }
			
			return _player.position;
        }
        
		/// <summary>
		/// Passing null ends impersonation, since both PlayerPos and the spline update test the
		/// field for truth.
		/// </summary>
		public void ImpersonatePlayer(Transform t)
		{
			_impersonatedPlayer = t;
		}

        #region Api for the state reset
        /// <summary>
        /// Returns the camera to a neutral state: facing direction 1, outside any cube, no inertia
        /// history or face, fade and death animation stopped, unparented, no transition, then
        /// teleport, inertia change and shake cleared.
        /// </summary>
        public void ResetState()
        {
            _playerFacingDirection = 1;
            _EnterCubeFacingDirection = _playerFacingDirection;
            _insideCube = false;
            // A zero look-at tells the next inertia apply to start from the target look-at rather
            // than the stale one, and its position from the rigidbody.
            _prevLookAt = new Vector3(0, 0, 0);

            _inertiaRatioRemain = 0.0f;
            _cameraTriggerFaceBehindPlayer = null;
            // Stops the fade coroutine by name, which only affects one started with
            // StartCoroutine("FadeOut") as the spline update does.
            var screenFader = gameObject.GetComponent<ScreenFader>();
            if (screenFader)
            {
                screenFader.enabled = false;
                StopCoroutine("FadeOut");
            }
            // Disabling the animator lets FixedUpdate run the death sequence again on a later
            // death, since it only starts it while the animator is off.
            Animator anim = GetComponent<Animator>();
            if (anim)
            {
                if(anim.enabled)
                        anim.enabled = false;
            }

            // Detaches the camera from any parent, such as the one set up for the death animation.
            if (transform.parent != null)
                transform.parent = null;

            
            _inTimeBasedTransition = false;
            


            // _EndTeleport runs before _ResetChangeInertia, so any factors restored from a
            // teleport are then overwritten with the 0.99 defaults.
            _EndTeleport();
            _ResetChangeInertia();
            _EndCameraShake();

        }

        /// <summary>
        /// Looked up once on first access and cached.
        /// </summary>
        public AtmosphericScatteringDeferred AtmosfericScatter
        {
            get
            {
                if (_atmosfericScatter == null)
                {
                    _atmosfericScatter = GetComponent<AtmosphericScatteringDeferred>();
                }
                return _atmosfericScatter;
            }
        }
        #endregion

        #endregion

        #region MonoBehaviour implementation

        /// <summary>
        /// Enforces a single camera: the first instance registers with the game manager, later ones
        /// destroy their own object, and a missing game manager throws.
        /// </summary>
        void Awake()
        {
            _cameraRigidbody = GetComponent<Rigidbody>();

            if (GameManager.Instance == null)
            {
                throw new System.Exception("PlayerCameraController cannot find the GameManager object!");
            }
            else if (GameManager.Instance.PlayerCamera != null)
            {
                Destroy(gameObject);
                return;
            }

            GameManager.Instance.PlayerCamera = this;

            // Layer cull distances are applied only when all 32 layer entries are provided; any
            // other length is replaced with 32 zeros and nothing is sent to the camera.
            if (cullDistances.Length == 32)
            {
                _SetCameraCullDistances();
            }
            else
            {
                cullDistances = new float[32];
            }

            //Set the main camera to the spherical culling mode before it's enabled (mostly)
            Camera cam = GetComponent<Camera>();
            cam.layerCullSpherical = true;
        }

        // Use this for initialization
        void Start()
        {
            // Start runs after every Awake, so the game manager's PlayerController is read here
            // rather than in Awake.
            SetPlayer(GameManager.Instance.PlayerController);
        }

        /// <summary>
        /// Pauses the whole camera update; the rigidbody keeps its last pose.
        /// </summary>
        public bool Pause
        {
            get
            {
                return _paused;
            }

            set
            {
                _paused = value;
            }
        }

        /// <summary>
        /// Moves the camera through its Rigidbody on the physics step, dispatching to the update
        /// for the current mode unless paused or the player is dead.
        /// </summary>
        void FixedUpdate()
        {
            if (_paused) return;

            // While the player is dead no mode update runs; the death sequence below starts once
            // and the animator drives the camera afterwards.
            if(_playerController.IsDead())
            {
                Animator anim = GetComponent<Animator>();
                if (anim)
                {
                    if (!anim.enabled)			// Just do this once
                    {
                        // The parent is placed at the camera's exact world pose before
                        // reparenting, so the death clip's local motion plays out from where the
                        // camera already is.
                        if(_animParent == null)
                        {
                            _animParent = new GameObject("PlayerCameraParent");
                        }

                        transform.parent = null;
                        _animParent.transform.rotation = transform.rotation;
                        _animParent.transform.position = transform.position;
                        transform.parent = _animParent.transform;

                        anim.enabled = true;
                        // Restarts the Death state from its beginning; layer -1 lets the animator
                        // pick the first state with that name.
                        anim.Play("Death", -1, 0);

                        AudioSource audio = GetComponent<AudioSource>();
                        if (audio)
                        {
                            // One clip from the camera's clip set is played once with the death,
                            // if both components exist.
                            AudioClipSet cam_sounds = GetComponent<AudioClipSet>();
                            if(cam_sounds)
                            {
                                AudioClip c = cam_sounds.GetNextClip();
                                if (c)
                                    audio.PlayOneShot(c);
                            }
                        }
                        // Drops any isolated cube so the camera returns to spline mode; if none
                        // was set this changes nothing.
                        SetCameraTypeAsIsolated(null, CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED);
                    }
                }
                    
                return;
            }

            // Each case builds a target view and applies it; the isolated and follow cases read
            // fields their setters must have filled.
            switch(_updateType)
            {
                case CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED:
                    _Update_SplineBased();
                    break;

                case CAMERA_UPDATE_TYPE.CAMERA_UPDATE_ISOLATED:
                    _Update_Isolated();
                    break;

                case CAMERA_UPDATE_TYPE.CAMERA_UPDATE_FOLLOW_TRANSFORM:
                    _Update_FollowTransform();
                    break;
            };
        }

        /// <summary>
        /// Runs one full camera step with both inertia factors forced to zero and restores the
        /// inspector values afterwards; when paused it does nothing.
        /// </summary>
        public void UpdateWithoutInertia()
        {
            // Updates the transforms etc of the camera without inertia so that
            // call situations are consistent
            float posInertiaSaved = posInertiaFactor;
            float rotInertiaSaved = rotInertiaFactor;
            posInertiaFactor = 0;
            rotInertiaFactor = 0;
            FixedUpdate();
            posInertiaFactor = posInertiaSaved;
            rotInertiaFactor = rotInertiaSaved;
        }

        #endregion

        #region Camera implementation
        /// <summary>
        /// Copies the inspector distances, scaled by the PC factor, into a fresh 32-entry array for
        /// the camera; the local array shadows the field, so the stored values stay unscaled.
        /// </summary>
        private void                    _SetCameraCullDistances()
        {
            Camera camera = GetComponent<Camera>();
            float factor = cullDistancesFactorPC;
            float[] cullDistances = new float[32];
            for (uint i = 0; i < 32; i++)
            {
                cullDistances[i] = this.cullDistances[i] * factor;
            }
            camera.layerCullDistances = cullDistances;
        }

        /// <summary>
        /// Zeroes both inertia factors until the next inertia apply, where _EndTeleport restores
        /// them. The timed inertia change is reset first, so the saved factors are the 0.99
        /// defaults, and repeated calls while active do nothing.
        /// </summary>
        public void                     ActivateTeleport()
        {
            if (!_teleport)
            {
                _ResetChangeInertia();
                _prevPosInertiaFactor = posInertiaFactor;
                _prevRotInertiaFactor = rotInertiaFactor;
                posInertiaFactor = 0.0f;
                rotInertiaFactor = 0.0f;
                _teleport = true;
            }
        }

        /// <summary>
        /// Called at the end of every inertia apply and by ResetState; does nothing unless a
        /// teleport is active.
        /// </summary>
        protected void                  _EndTeleport()
        {
            if (_teleport)
            {
                posInertiaFactor = _prevPosInertiaFactor;
                rotInertiaFactor = _prevRotInertiaFactor;
                _teleport = false;
            }
        }

        /// <summary>
        /// Zeroing the height is enough: _ApplyCameraShake returns a zero offset whenever the
        /// height is zero.
        /// </summary>
        private void                   _EndCameraShake()
        {
            _shakeHeight = 0.0f;
        }

        /// <summary>
        /// reference: http://answers.unity3d.com/questions/742677/i-need-to-create-a-sort-of-seismic-effect.html
        /// </summary>
        public bool                    CameraShake(Vector2 heightRange, Vector2 heightReduction, Vector2 durationRange, float changeRate, bool controllerVibration)
        {
            //Get the height to shake
            float t = UnityEngine.Random.Range(0.0f, 1.0f);
            // Height is picked uniformly between the range ends; for a range of (0.1, 0.5) and t =
            // 0.5 it is 0.3.
            float shake = Mathf.Lerp(heightRange.x, heightRange.y, t);
            // A new shake only replaces a weaker current one, otherwise returning false. The
            // comparison is against the signed height, so during a negative phase any positive
            // request wins.
            if (shake > _shakeHeight)
            {
                _shakeHeight = shake;
                _shakeReduction = heightReduction;

                //Get the duration of the shake
                t = UnityEngine.Random.Range(0.0f, 1.0f);
                float duration = Mathf.Lerp(durationRange.x, durationRange.y, t);

                // Sets the end time and restarts the sign-flip clock from now.
                _shakeEndTime = Time.time + duration;
                _shakeChangeTime = Time.time;
                _shakeChangeRate = changeRate;

                //Do some joystick vibration with the shake
                if (controllerVibration && JoystickUtility.Instance)
                {
                    const float MIN_SHAKE = 0.05f;
                    const float MIN_TIME = 0.05f;
                    
                    // Only shakes longer than 0.05 seconds vibrate the controller, with strength
                    // at least 0.05 even for smaller heights.
                    if (duration > MIN_TIME)
                    {
                        float minShake = Mathf.Max(MIN_SHAKE, _shakeHeight);
                        JoystickUtility.Instance.TimedVibration(minShake, duration);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Public access to the shake offset: pass false to only read it, or true to also advance
        /// decay, expiry and sign flips exactly as an apply does.
        /// </summary>
        public void                     GetCameraCurrShake(out Vector3 bias, bool decreaseShake)
        {
            _ApplyCameraShake(out bias, decreaseShake);
        }

        /// <summary>
        /// Returns a vertical vector of the current height, then, with decreaseShake, updates the
        /// height for the next call, so the value returned is the one from before that update.
        /// </summary>
        private void                    _ApplyCameraShake(out Vector3 pos, bool decreaseShake)
        {
            if (_shakeHeight == 0.0f)
            {
                pos.x = 0;
                pos.y = 0;
                pos.z = 0;
                return;
            }

            pos.x = 0;
            pos.z = 0;
            pos.y = _shakeHeight;

            //if information is needed only (for collision computation)
            if (!decreaseShake) { return; }

            //If the shake should be no more
            if (Time.time >= _shakeEndTime)
            {
                // Past the end time the shake stops at once, whatever height remains.
                _shakeHeight = 0.0f;
            }
            else
            {
                //Get the damp factor for reducing the shake
                float t = UnityEngine.Random.Range(0.0f, 1.0f);
                // The decay per second is picked anew on each call between the two reduction
                // values.
                float dampFactor = Mathf.Lerp(_shakeReduction.x, _shakeReduction.y, t);

                //Reduce the shaking
                if (_shakeHeight > 0)
                {
                    // Moves the height toward zero by rate times step: with a rate of 1.5 and a
                    // 0.02 second step it drops by 0.03, and crossing zero ends the shake.
                    _shakeHeight -= dampFactor * Time.deltaTime;
                    if (_shakeHeight <= 0.0f)
                    {
                        _shakeHeight = 0.0f;
                        return;
                    }
                }
                else
                {
                    // A negative height is raised toward zero the same way.
                    _shakeHeight += dampFactor * Time.deltaTime;
                    if (_shakeHeight >= 0.0f)
                    {
                        _shakeHeight = 0.0f;
                        return;
                    }
                }

                //Change the sign
                if (Time.time >= _shakeChangeTime + _shakeChangeRate)
                {
                    // Every _shakeChangeRate seconds the sign flips, so the offset alternates up
                    // and down; with the default 0.01 and a 0.02 second step it flips on each
                    // call.
                    _shakeHeight = -_shakeHeight;
                    _shakeChangeTime = Time.time;
                }
            }
        }

        // End of camera shake stuffs
        //#############################################################################################################
        //#############################################################################################################
        public void                         ChangeInertia(float posInertia, float rotInertia, float duration)
        {
            // A zero duration is ignored entirely, leaving the current factors untouched.
            if (duration == 0.0f)
            {
                return;
            }

            // Saves the factors only when no change is running, so overlapping calls still ease
            // back to the values from before the first call.
            if (_camInertiaChangeDuration == 0.0f)
            {
                _prevPosInertiaFactor = posInertiaFactor;
                _prevRotInertiaFactor = rotInertiaFactor;
            }



            _camInertiaChangeDuration = duration;
            posInertiaFactor = posInertia;
            rotInertiaFactor = rotInertia;
            // Restarting the coroutine restarts the hold time; StopCoroutine by name only affects
            // coroutines started by name, as this one is.
            StopCoroutine("UpdateCameraInertia");
            StartCoroutine("UpdateCameraInertia");
        }

        /// <summary>
        /// Puts both factors and their saved copies back to 0.99 and cancels any timed change.
        /// </summary>
        protected void                      _ResetChangeInertia()
        {
            posInertiaFactor = 0.99f;
            rotInertiaFactor = 0.99f;
            _prevPosInertiaFactor = 0.99f;
            _prevRotInertiaFactor = 0.99f;



            _camInertiaChangeDuration = 0.0f;

            StopCoroutine("UpdateCameraInertia");
        }

        /// <summary>
        /// Holds the changed factors for _camInertiaChangeDuration seconds, then eases each back
        /// toward its saved value once per frame until both match, and finally marks no change as
        /// running.
        /// </summary>
        private IEnumerator                 UpdateCameraInertia()
        {
            yield return new WaitForSeconds(_camInertiaChangeDuration);
            while (posInertiaFactor != _prevPosInertiaFactor || rotInertiaFactor != _prevRotInertiaFactor)
            {
                float deltaTime = Time.deltaTime;
                float dif = _prevPosInertiaFactor - posInertiaFactor;
                // A gap under 0.001 snaps to the saved value, so the loop can end.
                if (Mathf.Abs(dif) < 0.001f)
                {
                    posInertiaFactor = _prevPosInertiaFactor;
                }
                else
                {
                    bool approachDirection = (this.posInertiaFactor < this._prevPosInertiaFactor);
                    // Each frame moves by a quarter of the gap times the frame time: a gap of 0.49
                    // and a frame of 0.02 give 0.00245. The approach check below stops any
                    // overshoot.
                    posInertiaFactor += (dif / 2) * (deltaTime * 0.5f);
                    if (approachDirection)
                    {
                        if (posInertiaFactor > _prevPosInertiaFactor)
                        {
                            posInertiaFactor = _prevPosInertiaFactor;
                        }
                    }
                    else
                    {
                        if (posInertiaFactor < _prevPosInertiaFactor)
                        {
                            posInertiaFactor = _prevPosInertiaFactor;
                        }
                    }
                }

                dif = _prevRotInertiaFactor - rotInertiaFactor;
                if (Mathf.Abs(dif) < 0.001f)
                {
                    rotInertiaFactor = _prevRotInertiaFactor;
                }
                else
                {
                    bool approachDirection = (this.rotInertiaFactor < this._prevRotInertiaFactor);
                    rotInertiaFactor += (dif / 2) * (deltaTime * 0.5f);
                    if (approachDirection)
                    {
                        if (rotInertiaFactor > _prevRotInertiaFactor)
                        {
                            rotInertiaFactor = _prevRotInertiaFactor;
                        }
                    }
                    else
                    {
                        if (rotInertiaFactor < _prevRotInertiaFactor)
                        {
                            rotInertiaFactor = _prevRotInertiaFactor;
                        }
                    }
                }


                yield return null;
            }
            // Zero lets the next ChangeInertia save the factors afresh.
            _camInertiaChangeDuration = 0.0f;
        }

        /// <summary>
        /// Eases the rigidbody from the previous pose toward the target with several blend
        /// iterations per step, blends scattering in spline mode, adds shake and ends any teleport.
        /// </summary>
        private void                        _Update_ApplyTransformWithInertia(Vector3 pos, Vector3 lookat)
        {
            // The clamped values are written back to the public fields, so the inspector values
            // change too.
            if (posInertiaFactor < 0.0f)
            {
                posInertiaFactor = 0.0f;
            }
            else if (posInertiaFactor > 0.9999999f)
            {
                posInertiaFactor = 0.9999999f;
            }

            if (rotInertiaFactor < 0.0f)
            {
                rotInertiaFactor = 0.0f;
            }
            else if (rotInertiaFactor > 0.9999999f)
            {
                rotInertiaFactor = 0.9999999f;
            }
            
            // When called from FixedUpdate, Time.deltaTime is the fixed step length.
            float lastFrameDelta = Time.deltaTime;

            Vector3 outPos = _cameraRigidbody.position;
            float computedFrames;
            if (lastFrameDelta > 1.0f)
            {
                // i.e. For Debug break points.
                computedFrames = c_cam_inertia_reference_fps;
            }
            else
            {
                // For a 0.0166 second step this gives 4.98, so 4 iterations run and 0.98 is added
                // to _inertiaRatioRemain.
                computedFrames = c_cam_inertia_reference_fps * lastFrameDelta;
            }

            // At least one iteration runs, however short the step.
            if (computedFrames < 1f)
            {
                computedFrames = 1f;
            }

            // Integer part.
            float iterations = Mathf.Floor(computedFrames);
            
            // Fraction part for keeping more precission.
            _inertiaRatioRemain += (computedFrames - iterations);

            if (_inertiaRatioRemain >= 1f)
            {
                iterations += (_inertiaRatioRemain - 1f);
                _inertiaRatioRemain = 0f;
            }


            Vector3 sLookat;
            // With a previous look-at on record, blending starts from the previous pose; otherwise
            // position starts from the rigidbody and look-at from the target itself.
            if (_prevLookAt.x != 0f || _prevLookAt.y != 0f || _prevLookAt.z != 0f)
            {
                sLookat = _prevLookAt;
                outPos = _prevPos;
            }
            else
            {
                sLookat = lookat;
            }

            // Runs one blend per reference-rate tick in the step, so a longer step applies more
            // blends.
            for (int i = (int)iterations; i > 0; i--)
            {
                VectorMath.Vector3Lerp(
                    outPos, pos, posInertiaFactor, out outPos);
                VectorMath.Vector3Lerp(
                    sLookat, lookat, rotInertiaFactor, out sLookat);

                // Scattering moves toward the spline targets by the position factor: at 0.99, with
                // current 1.0 and target 2.0, one iteration gives 0.99 * 1.0 + 0.01 * 2.0 = 1.01.
                if(_updateType == CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED)
                {
                    worldRayleighDensityFactor = posInertiaFactor * worldRayleighDensityFactor +
                        (1f - posInertiaFactor) * _splineWorldRayleighDensityFactor;

                    worldNearScatterPushFactor = posInertiaFactor * worldNearScatterPushFactor +
                        (1f - posInertiaFactor) * _splineWorldNearScatterPushFactor;

                    heightRayleighDensityFactor = posInertiaFactor * heightRayleighDensityFactor +
                        (1f - posInertiaFactor) * _splineHeightRayleighDensityFactor;

                    heightNearScatterPushFactor = posInertiaFactor * heightNearScatterPushFactor +
                        (1f - posInertiaFactor) * _splineHeightNearScatterPushFactor;
                }

            }
            // History is stored before shake is added, so the shake offset never feeds into the
            // next step's start pose.
            _prevLookAt = sLookat;
            _prevPos = outPos;

            //camera shake
            Vector3 cameraBias;
            _ApplyCameraShake(out cameraBias, true);
            outPos += cameraBias;
            sLookat += cameraBias;
            // MovePosition and MoveRotation have the physics engine carry out the move during the
            // step; the rotation looks from the final position to the shaken look-at, with world
            // up.
            _cameraRigidbody.MovePosition(outPos);
            _cameraRigidbody.MoveRotation(Quaternion.LookRotation((sLookat - outPos).normalized, Vector3.up));
            

            // Ends a teleport after the one step that used zero inertia.
            _EndTeleport();
        }
        /// <summary>
        /// Snaps the camera to the target: records it as history, adds shake, writes the rigidbody
        /// pose directly and, in spline mode, sets the scattering factors straight to their
        /// targets.
        /// </summary>
        private void                        _Update_ApplyTransform(Vector3 pos, Vector3 lookat)
        {
            _prevPos            = pos;
            _prevLookAt         = lookat;

            //camera shake
            Vector3 cameraBias;
            _ApplyCameraShake(out cameraBias, true);
            pos += cameraBias;
            lookat += cameraBias;

            // Setting position and rotation directly moves the body at once instead of through
            // MovePosition.
            _cameraRigidbody.position    = pos;
            _cameraRigidbody.rotation    = Quaternion.LookRotation((lookat - pos).normalized, Vector3.up);
            
            //When camera type is other than spline base (such as teleport), remember Scattering factors
            if (_updateType == CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED)
            {
                worldRayleighDensityFactor = _splineWorldRayleighDensityFactor;
                worldNearScatterPushFactor = _splineWorldNearScatterPushFactor;
                heightRayleighDensityFactor = _splineHeightRayleighDensityFactor;
                heightNearScatterPushFactor = _splineHeightNearScatterPushFactor;
            }
        }
        // End of universal camera

        // Spline base camera stuffs ##################################################################################
        //#############################################################################################################
        //#############################################################################################################
        private int                         PlayerFacingDirection
        {
            get
            {
                return _playerFacingDirection;
            }
            set
            {
                // Setting also copies the value to the entry direction, keeping the two equal.
                _playerFacingDirection = _EnterCubeFacingDirection = value;
            }
        }

        /// <summary>
        /// Exposes the face behind the player; null while the player is outside every cube.
        /// </summary>
        public CameraTriggerFace            CameraTriggerFaceBehindPlayer
        {
            get
            {
                return _cameraTriggerFaceBehindPlayer;
            }
        }

        /// <summary>
        /// Forgets the segment cube, so the next spline step treats the current cube as entered
        /// with no previous one and snaps the camera instead of easing.
        /// </summary>
        public void                     OnResetCamera()
        {
            _currSegmentCube = null;
        }
        /// <summary>
        /// Other code can set this; it changes which face pair the spline update and TurnFactor
        /// use.
        /// </summary>
        public bool                         InsideCube
        {
            get
            {
                return _insideCube;
            }
            set
            {
                _insideCube = value;
            }
        }

        /// <summary>
        /// Setting exactly 1 starts or reverses the turnaround blend; any other value is only
        /// stored.
        /// </summary>
        public float                        TurnFactor
        {
            get
            {
                return _turnFactor;
            }
            set
            {
                _turnFactor = value;

                if (_turnFactor == 1)
                {
                    if (_playerFacingDirection == _playerController.FacingDirection)		// Don't react to 2 subsequent turn ups
                    {
                        return;
                    }

                    // A second turn mid-blend swaps start and end, so the blend runs back from
                    // where it is toward the old view.
                    if (_inTurnInterpolation)
                    {
                        float tempFloat = _turnDist1;
                        _turnDist1 = _turnDist2;
                        _turnDist2 = tempFloat;
                    }
                    else
                    {
                        // A fresh blend starts at the player's current spline distance and ends
                        // turnBack units behind, relative to the previous facing direction.
                        _turnPlayerDistanceOnSpline = _playerController.CharDistanceOnSpline;
                        _turnDist1 = _turnPlayerDistanceOnSpline;
                        // Turn distance defaults to 2, comes from the face behind the player, and
                        // inside a cube averages that face's value with its mirror's.
                        float turnBack = 2.0f;
                        if (_cameraTriggerFaceBehindPlayer)
                        {
                            turnBack = _cameraTriggerFaceBehindPlayer.TurnChangeDistance;
                            if (_insideCube && _cameraTriggerFaceBehindPlayer.MirrorFace)
                            {
                                turnBack = (turnBack + _cameraTriggerFaceBehindPlayer.MirrorFace.TurnChangeDistance) / 2f;
                            }
                        }

                        // Old facing 1 at distance 50 with turnBack 2 sets the end to 48; old
                        // facing -1 sets it to 52.
                        if (_playerFacingDirection == 1)
                        {
                            _turnDist2 = _turnDist1 - turnBack;
                        }
                        else
                        {
                            _turnDist2 = _turnDist1 + turnBack;
                        }

                        _inTurnInterpolation = true;
                    }

                    //when camera isn't switched to other type
                    if (_updateType == CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED)
                    {
                        // Only in spline mode with a face behind the player is the new facing
                        // adopted and the face swapped; otherwise _playerFacingDirection keeps the
                        // old value.
                        if (_cameraTriggerFaceBehindPlayer)
                        {
                            _playerFacingDirection = _playerController.FacingDirection;

                            // Flips the entry direction to match the turnaround.
                            if(_EnterCubeFacingDirection == 1)
                            {
                                _EnterCubeFacingDirection = -1;
                            }
                            else
                            {
                                _EnterCubeFacingDirection = 1;
                            }
                            
                            // The face behind now lies on the opposite side: the mirror face
                            // inside a cube, or the neighbouring cube's face between cubes, which
                            // also moves _currCube to that cube.
                            if (_insideCube)
                            {
                                if (_cameraTriggerFaceBehindPlayer.MirrorFace)
                                {
                                    _cameraTriggerFaceBehindPlayer = _cameraTriggerFaceBehindPlayer.MirrorFace;
                                }
                            }
                            else
                            {
                                if (_cameraTriggerFaceBehindPlayer.NeightborCubeFace)
                                {
                                    _cameraTriggerFaceBehindPlayer = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                                    _currCube = _cameraTriggerFaceBehindPlayer.GetCube();
                                }

                            }
                            
                        }

                    }
                }

            }
        }

        /// <summary>
        /// Returns 0 when no turnaround is running. Otherwise it returns how far, from 0 to 1, the
        /// player has come from _turnDist1 to _turnDist2, returning 1 and ending the blend once the
        /// end is reached.
        /// </summary>
        protected float                     _InterpolateTurnBasedOnDistance()
        {
            if (!_inTurnInterpolation)
            {
                return 0;
            }

            float cameraDist = _playerDistanceOnSpline;
            float distanceMoved = cameraDist - _turnPlayerDistanceOnSpline;

            // Sign of the movement since the last call; moving against the new facing shifts both
            // bounds by the same amount.
            int distDirection = Math.Sign(distanceMoved);

            // Check for a player retrace; back up the camera interpolation
            if (_playerFacingDirection == 1)
            {
                if (distDirection != 0 &&
                     distDirection < 0)
                {
                    // Moving backward while facing 1 shifts both bounds back with the player, so
                    // the blend does not progress.
                    _turnDist1 += distanceMoved;
                    _turnDist2 += distanceMoved;
                }
                // Facing 1, the blend completes once the player reaches or passes the end
                // distance.
                if (cameraDist >= _turnDist2)
                {
                    // End of turn interpolation!
                    _inTurnInterpolation = false;
                    return 1;
                }
            }
            else
            {
                if (distDirection != 0 &&
                     distDirection > 0)
                {
                    // Example: facing -1, bounds 50 and 48, player moves from 49.5 to 50.5; both
                    // bounds shift by 1 to 51 and 49, so progress stays |50.5 - 51| / 2 = 0.25.
                    _turnDist1 += distanceMoved;
                    _turnDist2 += distanceMoved;
                }
                if (cameraDist <= _turnDist2)
                {
                    // End of turn interpolation!
                    _inTurnInterpolation = false;
                    return 1;
                }
            }

            //  Calculate the spline backtrack factor!
            float factor = Math.Abs(cameraDist - _turnDist1) / Math.Abs(_turnDist2 - _turnDist1);

            // Example: facing -1, start 50, end 48, player at 49 gives |49 - 50| / |48 - 50| =
            // 0.5. The distance is stored for the next call's movement check.
            _turnPlayerDistanceOnSpline = cameraDist;

            return factor;
        }

        /// <summary>
        /// Each spline scattering target lies between the two trace cubes' values at
        /// _splineTraceFactor; Mathf.Lerp clamps that factor to 0..1.
        /// </summary>
        private void                        _ComputeSplineScatteringFactors()
        {
            _splineWorldRayleighDensityFactor = Mathf.Lerp(
                _splineTracePrevCube.worldRayleighDensityFactor,
                _splineTraceNextCube.worldRayleighDensityFactor,
                _splineTraceFactor);

            _splineWorldNearScatterPushFactor = Mathf.Lerp(
                        _splineTracePrevCube.worldNearScatterPushFactor,
                        _splineTraceNextCube.worldNearScatterPushFactor,
                        _splineTraceFactor);

            _splineHeightRayleighDensityFactor = Mathf.Lerp(
                        _splineTracePrevCube.heightRayleighDensityFactor,
                        _splineTraceNextCube.heightRayleighDensityFactor,
                        _splineTraceFactor);

            _splineHeightNearScatterPushFactor = Mathf.Lerp(
                        _splineTracePrevCube.heightNearScatterPushFactor,
                        _splineTraceNextCube.heightNearScatterPushFactor,
                        _splineTraceFactor);

        }

        /// <summary>
        /// Finds the face behind the player, blends the views of two bounding faces by spline
        /// distance and mixes in a turnaround view. It then picks how to apply the result: snap,
        /// ease, or a time or fade transition when the segment cube changes.
        /// </summary>
        protected void                     _Update_SplineBased()
        {
            Spline playerSpline = _playerController.CurrentSpline;
            // With no current spline the camera is left where it is.
            if (playerSpline == null) return;

            PreprocessSpline preprocessedSpline = _playerController.CurrentPreprocessSpline;

            if (preprocessedSpline == null)
            {
                throw new System.Exception("No preprocess spline script on the player spline!");
            }


            // Find out where the player is on the spline
            float previousDistOnSpline = _playerDistanceOnSpline;

            // An impersonating transform's distance is estimated from the spline's closest point
            // to its position flattened to height 0, scaled by spline length.
            if (_impersonatedPlayer)
            {
                Vector3 pos = _impersonatedPlayer.position;
                pos.y = 0;

                float distParam =
                       _playerController.CurrentSpline.GetClosestPointParam(pos, 5, 0f, 1f, 0.01f);
                _playerDistanceOnSpline = distParam * _playerController.CurrentSpline.Length;
            }
            else
            {
                _playerDistanceOnSpline = _playerController.CharDistanceOnSpline;
            }


            // Updates _cameraTriggerFaceBehindPlayer, _currCube and _insideCube for the current
            // distance.
            _Update_SplineBased_DetectCameraTriggerBehindPlayer(playerSpline, preprocessedSpline);

            // Outside every cube the step ends without moving the camera, logging only in
            // development builds.
            if (!_cameraTriggerFaceBehindPlayer)
            {
                if (UnityEngine.Debug.isDebugBuild)
                {
                    Debug.Log("Out of camera spline " + playerSpline);
                }
                return;
            }

            // Segment cube from the previous step, compared below to detect entering a new
            // segment.
            CameraTriggerCube lastSegmentCube = _currSegmentCube;


            // Blending needs a second face: the neighbouring cube's face when between cubes, or
            // inside a cube a mirror face that itself has a neighbour. Without one, the view from
            // an earlier step is applied again.
            bool adjacentCubesAvailable = (!_insideCube && _cameraTriggerFaceBehindPlayer.NeightborCubeFace) ||
                                      (_insideCube && _cameraTriggerFaceBehindPlayer.MirrorFace && _cameraTriggerFaceBehindPlayer.MirrorFace.NeightborCubeFace);

            if (adjacentCubesAvailable)
            {
                // Found a camera cube; LERP between it them
                // Get the two face values that we need to lerp between
                CameraTriggerFace neightborFace;
                CameraTriggerFace face1;
                CameraTriggerFace face2;
                CameraTriggerCube neightborCube = null;

                if (_insideCube)
                {
                    // Inside a cube the mirror face bounds the other side, and the cube itself
                    // serves as the neighbour cube.
                    neightborFace = _cameraTriggerFaceBehindPlayer.MirrorFace;
                    neightborCube = _currCube;

                    // Facing 1 takes the cube beyond the face behind as the previous scattering
                    // cube, falling back to the current cube when there is none.
                    if (_playerFacingDirection == 1)
                    {
                        if (UnityEngine.Debug.isDebugBuild && _cameraTriggerFaceBehindPlayer.NeightborCubeFace == null)
                        {
                            Debug.Log("Out of camera spline " + playerSpline + " cube: " + _cameraTriggerFaceBehindPlayer.transform.parent.parent.name);
                        }
                        _splineTracePrevCube = _cameraTriggerFaceBehindPlayer.NeightborCubeFace ?
                            _cameraTriggerFaceBehindPlayer.NeightborCubeFace.GetCube() : _cameraTriggerFaceBehindPlayer.GetCube();
                    }
                    else
                    {
                        _splineTracePrevCube = _cameraTriggerFaceBehindPlayer.MirrorFace.NeightborCubeFace.GetCube();
                    }
                    _splineTraceNextCube = _cameraTriggerFaceBehindPlayer.GetCube();
                }
                else
                {
                    // Between cubes, the neighbouring face and its cube bound the gap; facing
                    // decides which cube is previous and which is next.
                    neightborFace = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                    neightborCube = neightborFace.GetCube();
                    if (_playerFacingDirection == 1)
                    {
                        _splineTracePrevCube = _cameraTriggerFaceBehindPlayer.GetCube();
                        _splineTraceNextCube = neightborCube;
                    }
                    else
                    {
                        _splineTracePrevCube = neightborCube;
                        _splineTraceNextCube = _cameraTriggerFaceBehindPlayer.GetCube();
                    }
                }

                // Facing 1 the segment cube is the cube of the face behind; facing -1 it is the
                // neighbour cube.
                if (_playerFacingDirection == 1)
                {
                    _currSegmentCube = _currCube;
                }
                else
                {
                    _currSegmentCube = neightborCube;
                }

                // The segment cube's transition decides which faces bound the interpolation.
                CameraTriggerCube.CAM_TRANSITION transition = _currSegmentCube.Transition;


                // Distance-based cubes interpolate straight between the face behind and its
                // neighbour face.
                if (transition == CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
                {
                    face1 = _cameraTriggerFaceBehindPlayer;
                    face2 = neightborFace;
                }
                else
                {
                    // Detect when crossing over to a different cube in time based transition
                    if (_currSegmentCube != lastSegmentCube)
                    {
                        // On entering a new segment, moving to a larger spline distance counts as
                        // entering forward (1), otherwise -1.
                        if (_playerDistanceOnSpline >= previousDistOnSpline)
                        {
                            _EnterCubeFacingDirection = 1;

                        }
                        else
                        {
                            _EnterCubeFacingDirection = -1;
                        }
                    }

                    // For time and fade cubes the bounding faces are taken across the cube
                    // boundary, chosen by inside state and facing.
                    if (_insideCube)
                    {
                        if (_playerFacingDirection == 1)
                        {
                            face1 = _cameraTriggerFaceBehindPlayer;
                            face2 = _cameraTriggerFaceBehindPlayer.MirrorFace.NeightborCubeFace;
                        }
                        else
                        {
                            face1 = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                            face2 = _cameraTriggerFaceBehindPlayer.MirrorFace;
                        }
                    }
                    else
                    {
                        if (_playerFacingDirection == 1)
                        {
                            face1 = _cameraTriggerFaceBehindPlayer.MirrorFace;
                            face2 = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                        }
                        else
                        {
                            face1 = _cameraTriggerFaceBehindPlayer;
                            face2 = _cameraTriggerFaceBehindPlayer.NeightborCubeFace.MirrorFace;
                        }
                    }

                    // If either bounding face is missing, the step ends without moving the camera.
                    if (!face1 || !face2)
                    {
                        return;
                    }

                    // Inside a time or fade cube the state is rewritten to the between-cubes case,
                    // moving the face behind and its neighbour accordingly; a missing face ends
                    // the step.
                    if (_insideCube)
                    {
                        _insideCube = false;

                        if (_playerFacingDirection == 1)
                        {
                            _cameraTriggerFaceBehindPlayer = neightborFace;
                            neightborFace = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                            if (!neightborFace)
                            {
                                return;
                            }
                        }
                        else
                        {
                            neightborFace = _cameraTriggerFaceBehindPlayer;
                            _cameraTriggerFaceBehindPlayer = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                            if (!_cameraTriggerFaceBehindPlayer)
                            {
                                return;
                            }
                        }
                    }
                }


                // Spline distances of the two bounding faces.
                float sd1 = face1.SplineDistance;
                float sd2 = face2.SplineDistance;

                // Extend out one of the bounds based on the SplineDistAreas transition type
                if (face1.GetCube().Transition == CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
                {
                    // A distance-based cube's face moves earlier by the entry bias when the spline
                    // enters through it, and later by the exit bias otherwise; 40 with an entry
                    // bias of 3 becomes 37.
                    if (preprocessedSpline.IsSplineEntering(face1))
                    {
                        sd1 -= _currCube.splineEntryBias;
                    }
                    else
                    {
                        sd1 += _currCube.splineExitBias;
                    }
                }

                // Same widening for the second face, using the neighbour cube's biases.
                if (face2.GetCube().Transition == CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
                {
                    if (preprocessedSpline.IsSplineEntering(face2))
                    {
                        sd2 -= neightborCube.splineEntryBias;
                    }
                    else
                    {
                        sd2 += neightborCube.splineExitBias;
                    }
                }

                // Calculate the distance between the two, inclusive of the biases
                float totalDist;
                float camDist;
                // Example: bounds 10 and 30 with the player at 25 give a total of 20 and camDist
                // 15, so factor 0.75; reversed bounds 30 and 10 give camDist 5, so factor 0.25.
                if (sd1 < sd2)
                {
                    totalDist = sd2 - sd1;
                    camDist = _playerDistanceOnSpline - sd1;
                }
                else
                {
                    totalDist = sd1 - sd2;
                    camDist = sd1 - _playerDistanceOnSpline;
                }
                // Always start from 0 and clamp it to the total distance
                if (camDist < 0)		camDist = 0;
                else if (camDist > totalDist) camDist = totalDist;

                // Get the lerp factor into the two cubes
                float factor = (camDist) / totalDist;

                // Inside a cube the scattering follows the same factor, reversed when facing -1;
                // between cubes it stays on the previous cube's values.
                if (_insideCube)
                {

                    if (_playerFacingDirection == 1)
                    {
                        _splineTraceFactor = factor;
                    }
                    else
                    {
                        _splineTraceFactor = 1f - factor;
                    }
                }
                else
                {
                    _splineTraceFactor = 0;
                }

                _ComputeSplineScatteringFactors();

                // Spline distance as a 0..1 fraction of spline length, the form passed to
                // GetOrientationOnSpline.
                float distOnSpline = _playerDistanceOnSpline / _playerController.CurrentSpline.Length;
                _Update_SplineBased_CameraInterpolate(distOnSpline, _playerController.CurrentSpline,
                    factor, _cameraTriggerFaceBehindPlayer, out lastUpdatePos, out lastUpdateLookat, (MOVING_DIRECTION)_playerFacingDirection);

                // Called after the distance is refreshed; it also shifts the turn bounds and may
                // end the blend.
                float turnFactor = _InterpolateTurnBasedOnDistance();

                // During a turnaround, a second view is built from the neighbour face with the
                // opposite direction and reversed factor, then mixed with the current view by the
                // turn factor; at 0.5 each contributes half.
                if (_inTurnInterpolation)
                {
                    Vector3 posBackwards = new Vector3(), updateLookatBackwarks = new Vector3();
                    _Update_SplineBased_CameraInterpolate(distOnSpline, _playerController.CurrentSpline,
                        1f - factor, neightborFace, out posBackwards, out updateLookatBackwarks, 
                        (MOVING_DIRECTION)(_playerFacingDirection == 1 ? -1 : 1));

                    lastUpdatePos = turnFactor * lastUpdatePos + (1 - turnFactor) * posBackwards;
                    lastUpdateLookat = turnFactor * lastUpdateLookat + (1 - turnFactor) * updateLookatBackwarks;
                }
            }

            // A teleport applies with zero inertia and cancels any running transition.
            if (_teleport)
            {
                _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
                _timeBasedTransitionDuration = 0f;
                _lastTransitionType = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED;
            }

            else if(_currSegmentCube && _currSegmentCube != lastSegmentCube)
            {
                // On entering a new segment cube, the entry direction is recomputed from the
                // distance change since the last step.
                if (_playerDistanceOnSpline >= previousDistOnSpline)
                {
                    _EnterCubeFacingDirection = 1;

                }
                else
                {
                    _EnterCubeFacingDirection = -1;
                }

                CameraTriggerCube transitionCube;
                // The entered cube's settings apply on a first segment, on a change of spline, or
                // when entering forward; entering backward uses the cube being left.
                if (lastSegmentCube == null || _currSegmentCube.Spline != lastSegmentCube.Spline ||
                        _EnterCubeFacingDirection == 1)
                {
                    transitionCube = _currSegmentCube;
                }
                else
                {
                    transitionCube = lastSegmentCube;
                }

                if (transitionCube)
                {
                    _lastTransitionType = transitionCube.Transition;
                }

                // A new transition needs a previous segment; without one the camera only continues
                // an earlier transition and then snaps.
                if (lastSegmentCube)
                {
                    if (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED ||
                        transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE)
                    {
                        // New time based camera transition
                        if (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                        {
                            
                            // Time transitions use the entry duration when entering forward and
                            // the exit duration when entering backward.
                            if (_EnterCubeFacingDirection == 1)
                            {
                                _timeBasedTransitionDuration = transitionCube.timeBasedTransitionEntryDuration;                         
                            }
                            else
                            {
                                _timeBasedTransitionDuration = transitionCube.timeBasedTransitionExitDuration;
                            }
                        }
                        else
                        {
                            // Fade transitions use one duration for both the hold and the
                            // transition.
                            _fadeBasedTransitionDuration = transitionCube.fadeBasedTransitionDuration;
                            _timeBasedTransitionDuration = _fadeBasedTransitionDuration;
                        }

                        // If time transition interrupted before it was finished; compute how much the transition has
                        // progressed and adjust the time accordingly
                        bool interruptedTransition = false;
                        var screenFader = gameObject.GetComponent<ScreenFader>();
                        // A transition counts as interrupted when the player re-enters the cube
                        // the last transition started from, or, for a fade, while the fader is
                        // still enabled.
                        if ((_timeBasedTransitionPrevSegmentCube && _currSegmentCube == _timeBasedTransitionPrevSegmentCube)  ||
                            (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE &&  screenFader && screenFader.enabled))
                        {
                            interruptedTransition = true;
                            float currTime = Time.time - Time.deltaTime;
                            float prevTimeFactor = (currTime - _transitionTime) / _timeBasedTransitionDuration;
                            if (prevTimeFactor > 1.0f) prevTimeFactor = 1.0f;

                            // Elapsed time, measured against the newly chosen duration, shortens
                            // it: a new duration of 2 with 0.5 seconds elapsed gives a factor of
                            // 0.25 and a duration of 0.5.
                            _timeBasedTransitionDuration *= prevTimeFactor;
                        }
                        // The new transition's clock starts now.
                        _transitionTime = Time.time;

                        // Fade it in if its a fade based cube
                        if (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE && screenFader)
                        {
                            // Fade-in always targets full cover.
                            screenFader.maxAlpha = 1;
                            // A fade-in already running is only re-timed to finish over the hold.
                            // The hold is then cleared, so FadeOut begins the fade-out without
                            // waiting.
                            if(interruptedTransition && screenFader.fadeDir == 1)
                            {
                                screenFader.fadeSpeed = (screenFader.maxAlpha) / (_fadeBasedTransitionDuration);
                                _fadeBasedTransitionDuration = 0;
                            }
                            else
                            {
                                screenFader.enabled = true;
                                screenFader.autoDisable = false;
                                screenFader.showButton = false;
                                screenFader.fade = true;
                                screenFader.fadeDir = 1;
                                // Speed covers the remaining alpha in the transition time: alpha
                                // 0.4 with 0.3 seconds gives 0.6 / 0.3 = 2 per second.
                                screenFader.fadeSpeed = (screenFader.maxAlpha - screenFader.Alpha) / (_timeBasedTransitionDuration);
                                _fadeBasedTransitionDuration = _timeBasedTransitionDuration;
                            }
                            // Restarts FadeOut, which waits the hold time and then fades the
                            // screen back.
                            StopCoroutine("FadeOut");
                            StartCoroutine("FadeOut");
                        }

                        // Set up how the transition should go
                        _timeBasedTransitionPrevSegmentCube = lastSegmentCube;
                        // Captures the current view and scattering as the transition's starting
                        // point.
                        _timeBasedPrevPos = _prevPos;
                        _timeBasedPrevLookat = _prevLookAt;

                        _timeBasedWorldRayleighDensityFactor = worldRayleighDensityFactor;
                        _timeBasedWorldNearScatterPushFactor = worldNearScatterPushFactor;
                        _timeBasedHeightRayleighDensityFactor = heightRayleighDensityFactor;
                        _timeBasedHeightNearScatterPushFactor = heightNearScatterPushFactor;

                        // Runs the first transition step now, so this step already shows the
                        // blended or held view.
                        if (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                        {
                            _Update_TimeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                        }
                        else // CAM_TRANSITION.FADE
                        {
                            _Update_FadeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                        }
                    }
                    else
                    {
                        // A distance-based transition cube ends any running time or fade
                        // transition by clearing its duration.
                        if (_timeBasedTransitionDuration != 0)
                        {
                            if(transitionCube && transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                            {
                                _Update_TimeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                            }
                            else if (transitionCube && transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE)
                            {
                                _Update_FadeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                            }
                            else
                            {
                                _timeBasedTransitionDuration = 0;
                                _lastTransitionType = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED;
                            }
                        }
                    }
                }
                else
                {
                    // With no previous segment, a running transition continues, or is cleared if
                    // the entered cube has no timed transition.
                    if (_timeBasedTransitionDuration != 0)
                    {
                        if (transitionCube && transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                        {
                            _Update_TimeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                        }
                        else if (transitionCube && transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE)
                        {
                            _Update_FadeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                        }
                        else
                        {
                            _timeBasedTransitionDuration = 0;
                            _lastTransitionType = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED;
                        }
                    }
                }

                // A first segment or a fade snaps the camera; otherwise the new view is eased in
                // with inertia.
                if (!lastSegmentCube || transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE)
                {
                    _Update_ApplyTransform(lastUpdatePos, lastUpdateLookat);
                }
                else if (transitionCube.Transition == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                {
                    _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
                }
                else
                {
                    _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
                }
            }
            else if(_timeBasedTransitionDuration != 0)
            {
                // No segment change but a transition is running: it advances by its recorded type,
                // snapping for fades and easing for time transitions, and any other type is
                // cleared.
                if (_lastTransitionType == CameraTriggerCube.CAM_TRANSITION.TIME_BASED)
                {
                    _Update_TimeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                    _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
                }
                else if (_lastTransitionType == CameraTriggerCube.CAM_TRANSITION.FADE)
                {
                    _Update_FadeBasedTransition(ref lastUpdatePos, ref lastUpdateLookat);
                    _Update_ApplyTransform(lastUpdatePos, lastUpdateLookat);
                }
                else
                {
                    _timeBasedTransitionDuration = 0;
                    _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
                }
            }
            else
            {
                // Ordinary step: ease toward the computed view.
                _Update_ApplyTransformWithInertia(lastUpdatePos, lastUpdateLookat);
            }
        }

        /// <summary>
        /// Waits the hold time, then restarts the transition clock and sets the fader to fade back
        /// and disable itself; without a fader it ends at once.
        /// </summary>
        private IEnumerator FadeOut()
        {
            var screenFader = gameObject.GetComponent<ScreenFader>();
            if (screenFader)
            {
                yield return new WaitForSeconds(_fadeBasedTransitionDuration);

                _transitionTime = Time.time;
                screenFader.enabled = true;
                screenFader.autoDisable = true;
                screenFader.showButton = false;
                screenFader.fade = true;
                screenFader.fadeDir = -1;
            }
        }

        /// <summary>
        /// Blends from the snapshot view to the live view by elapsed time over the duration,
        /// sending start and end messages to the segment cube's event receiver.
        /// </summary>
        protected void                     _Update_TimeBasedTransition(ref Vector3 lastUpdatePos, ref Vector3 lastUpdateLookat)
        {
            // A zero duration counts as already finished.
            float timeFactor = _timeBasedTransitionDuration != 0 ? (Time.time - _transitionTime) / _timeBasedTransitionDuration : 1.0f;
            if (timeFactor >= 1.0f)
            {
                // On completion the end message is sent only for a real transition with a segment
                // cube, and the state is cleared so later steps use the live view.
                if (_timeBasedTransitionDuration != 0)
                {
                    if (_currSegmentCube)
                    {
                        if (_currSegmentCube.eventReceiver)
                        {
                            _currSegmentCube.eventReceiver.SendMessage("OnPlayerCamTransitionEnd", SendMessageOptions.DontRequireReceiver);
                        }

                        _inTimeBasedTransition = false;
                    }
                }
                _timeBasedTransitionPrevSegmentCube = null;
                _timeBasedTransitionDuration = 0f;
            }
            else
            {
                // The start message is sent once, on the first step of the blend.
                if (_inTimeBasedTransition == false)
                {
                    if (_currSegmentCube.eventReceiver)
                    {
                        _currSegmentCube.eventReceiver.SendMessage("OnPlayerCamTransitionStart", SendMessageOptions.DontRequireReceiver);
                    }

                    _inTimeBasedTransition = true;
                }
                // At a timeFactor of 0.25 the view is one quarter live and three quarters
                // snapshot; the scattering targets blend the same way.
                lastUpdatePos = (timeFactor) * lastUpdatePos + (1 - timeFactor) * _timeBasedPrevPos;
                lastUpdateLookat = (timeFactor) * lastUpdateLookat + (1 - timeFactor) * _timeBasedPrevLookat;

                _splineWorldRayleighDensityFactor = (timeFactor) * _splineWorldRayleighDensityFactor +
                    (1 - timeFactor) * _timeBasedWorldRayleighDensityFactor;

                _splineWorldNearScatterPushFactor = (timeFactor) * _splineWorldNearScatterPushFactor +
                    (1 - timeFactor) * _timeBasedWorldNearScatterPushFactor;

                _splineHeightRayleighDensityFactor = (timeFactor) * _splineHeightRayleighDensityFactor +
                    (1 - timeFactor) * _timeBasedHeightRayleighDensityFactor;

                _splineHeightNearScatterPushFactor = (timeFactor) * _splineHeightNearScatterPushFactor +
                    (1 - timeFactor) * _timeBasedHeightNearScatterPushFactor;

            }
        }

        /// <summary>
        /// Holds the snapshot view and scattering until the elapsed time reaches the duration, then
        /// clears the transition so the live view shows.
        /// </summary>
        protected void                     _Update_FadeBasedTransition(ref Vector3 lastUpdatePos, ref Vector3 lastUpdateLookat)
        {
            float timeFactor = _timeBasedTransitionDuration != 0 ? (Time.time - _transitionTime) / _timeBasedTransitionDuration : 1.0f;
            if (timeFactor >= 1.0f)
            {
                _timeBasedTransitionPrevSegmentCube = null;
                _timeBasedTransitionDuration = 0f;
            }
            else
            {
                lastUpdatePos = _timeBasedPrevPos;
                lastUpdateLookat = _timeBasedPrevLookat;
                _splineWorldRayleighDensityFactor = _timeBasedWorldRayleighDensityFactor;
                _splineWorldNearScatterPushFactor = _timeBasedWorldNearScatterPushFactor;
                _splineHeightRayleighDensityFactor = _timeBasedHeightRayleighDensityFactor;
                _splineHeightNearScatterPushFactor = _timeBasedHeightNearScatterPushFactor;

            }
        }

        //### SPLINE CAM SPECIFIC METHODS ###

        protected float                     _FaceInterpolationDistance(
                                                CameraTriggerCube cube, 
                                                CameraTriggerFace face,
                                                PreprocessSpline preprocSpline)
        {
            // Starts from the face's spline distance; distance-based cubes shift it earlier by the
            // entry bias where the spline enters through the face, and later by the exit bias
            // otherwise.
            float playerPosOnSpline = face.SplineDistance;
            CameraTriggerCube.CAM_TRANSITION transition = cube.Transition;

            if (transition == CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED)
            {
				if(preprocSpline.IsSplineEntering(face))
				{
					playerPosOnSpline -= cube.splineEntryBias;
				}
				else
				{
					playerPosOnSpline += cube.splineExitBias;
				}
            }

            return playerPosOnSpline;
        }

        /// <summary>
        /// Keeps the last face behind the player while the player still sits between it and its
        /// partner face. Otherwise it scans every face of the spline's cubes for the nearest one
        /// and derives the face behind, the cube and the inside state from it.
        /// </summary>
        protected void                     _Update_SplineBased_DetectCameraTriggerBehindPlayer(
                                                     Spline spline,
                                                     PreprocessSpline preprocSpline)
        {
            {
                // First; is the player still in the cube as the last cube we seen
                bool foundInLastCube = false;
                // The old face is reused only on the same spline.
                if (_cameraTriggerFaceBehindPlayer && _cameraTriggerFaceBehindPlayer.Spline == spline)
                {
                    foundInLastCube = true;
                    float playerPosOnSpline = _FaceInterpolationDistance(
                                                _currCube,
                                                _cameraTriggerFaceBehindPlayer,
                                                preprocSpline);
                    // Facing 1, the face must still be at or behind the player; facing -1, at or
                    // ahead.
                    if (_playerFacingDirection == 1)
                    {
                        if (playerPosOnSpline > _playerDistanceOnSpline)
                            foundInLastCube = false;
                    }
                    else
                    {
                        if (playerPosOnSpline < _playerDistanceOnSpline)
                            foundInLastCube = false;
                    }

                    if (foundInLastCube)
                    {
                        CameraTriggerFace neightborFace;
                        CameraTriggerCube neightborCube = null;
                        if (_insideCube)
                        {
                            neightborFace = _cameraTriggerFaceBehindPlayer.MirrorFace;
                            neightborCube = _currCube;
                        }
                        else
                        {
                            neightborFace = _cameraTriggerFaceBehindPlayer.NeightborCubeFace;
                            if (neightborFace != null)
                            {
                                neightborCube = neightborFace.GetCube();
                            }
                        }

                        // The partner face must still lie strictly ahead in the facing direction;
                        // reaching it forces a rescan.
                        if (neightborFace)
                        {
                            float playerPosOnSpline2 = _FaceInterpolationDistance(
                                                        neightborCube,
                                                        neightborFace,
                                                        preprocSpline);

                            if (_playerFacingDirection == 1)
                            {
                                if (playerPosOnSpline2 <= _playerDistanceOnSpline)
                                    foundInLastCube = false;
                            }
                            else
                            {
                                if (playerPosOnSpline2 >= _playerDistanceOnSpline)
                                    foundInLastCube = false;
                            }
                        }
                    }
                }

                // Need to find the new camera cube!
                if (!foundInLastCube)
                {

                    // Now loop until we find a cube
                    float minCamDistFromCube = float.MaxValue;
                    // The rescan starts with no face and outside any cube; the smallest absolute
                    // face distance wins.
                    _cameraTriggerFaceBehindPlayer = null;
                    _insideCube = false;
                    for (int i = 0; i < preprocSpline.CameraTriggerCubes.Length; i++)
                    {
                        CameraTriggerCube cube = preprocSpline.CameraTriggerCubes[i];

                        for (int j = 0; j < cube.TriggerFaces.Length; j++)
                        {
                            CameraTriggerFace tri = cube.TriggerFaces[j];
                            // Faces with a spline distance of 0 are skipped.
                            if (tri.SplineDistance == 0)
                            {
                                continue;
                            }		// invalid

                            float playerPosOnSpline = _FaceInterpolationDistance(
                                                                                cube,
                                                                                tri, preprocSpline);
                            float distFromPlayer = playerPosOnSpline - _playerDistanceOnSpline;

                            float absDistFromPlayer = System.Math.Abs(distFromPlayer);
                            if (absDistFromPlayer < minCamDistFromCube)
                            {
                                minCamDistFromCube = absDistFromPlayer;
                                _insideCube = false;

                                // Determine if we are linearly inside this cube!
                                if (tri.MirrorFace)
                                {
                                    // The player is inside when the face and its mirror lie on
                                    // opposite sides, as with a face at 45 and its mirror at 55
                                    // while the player is at 50.
                                    float mirrorFaceIntDist = _FaceInterpolationDistance(
                                                                                        cube,
                                                                                        tri.MirrorFace,
                                                                                        preprocSpline);
                                    // Are the faces both in front of us/behind us?  if so, we are inside the cube
                                    if (System.Math.Sign(mirrorFaceIntDist - _playerDistanceOnSpline) != System.Math.Sign(distFromPlayer))
                                    {
                                        _insideCube = true;
                                    }
                                }

                                // Facing 1, a face at or behind the player is itself the face
                                // behind; a face ahead gives its mirror when inside, or the
                                // neighbouring cube's face when not. Facing -1 reverses the test.
                                if (_playerFacingDirection == 1)
                                {
                                    if (distFromPlayer <= 0f)
                                    {
                                        _cameraTriggerFaceBehindPlayer = tri;
                                    }
                                    else
                                    {
                                        if (_insideCube)
                                            _cameraTriggerFaceBehindPlayer = tri.MirrorFace;
                                        else
                                            _cameraTriggerFaceBehindPlayer = tri.NeightborCubeFace;
                                    }
                                }
                                else
                                {
                                    if (distFromPlayer > 0f)
                                    {
                                        _cameraTriggerFaceBehindPlayer = tri;
                                    }
                                    else
                                    {
                                        if (_insideCube)
                                            _cameraTriggerFaceBehindPlayer = tri.MirrorFace;
                                        else
                                            _cameraTriggerFaceBehindPlayer = tri.NeightborCubeFace;
                                    }
                                }

                                // The cube is updated only when a face was found; the face can be
                                // null when the chosen neighbour is missing.
                                if (_cameraTriggerFaceBehindPlayer)
                                {
                                    _currCube = _cameraTriggerFaceBehindPlayer.GetCube();
                                }
                                
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the spline-mode camera position and look-at by blending the views of two faces by
        /// factor. The relevant cubes' camera types decide whether each view is fixed in the world,
        /// fixed but aimed relative to the player, or follows the player.
        /// </summary>
        protected void                     _Update_SplineBased_CameraInterpolate(float distOnSpline, Spline spline, float factor, CameraTriggerFace behindFace,
                                                out Vector3 pos, out Vector3 lookout, MOVING_DIRECTION dir)
        {
            CameraTriggerCube.CAM_CUBE_SETTINGS settings =
                                (dir == MOVING_DIRECTION.RIGHT) ?
                                    CameraTriggerCube.CAM_CUBE_SETTINGS.RIGHT :
                                    CameraTriggerCube.CAM_CUBE_SETTINGS.LEFT;
            // Spline orientation at the normalized distance, rebuilt from its forward axis alone,
            // which drops any roll.
            Quaternion splineOrientation = spline.GetOrientationOnSpline(distOnSpline);
            Vector3 forward = splineOrientation * Vector3.forward;
            forward.Normalize();
            splineOrientation = Quaternion.LookRotation(forward);

            // Get the orientations based on the difference between player orientation and faces
            Quaternion followSplineOrientation = Quaternion.Inverse(behindFace.SplineOrientation) * splineOrientation;

            Quaternion followSplineOrientationNeightbor;
            if (!_insideCube)
            {
                // Lerp from identity scales, by the face's follow weight, how much of the spline's
                // turn since the face's stored orientation is applied to the face's offsets; 0
                // leaves the offsets unrotated.
                followSplineOrientation = Quaternion.Lerp(Quaternion.identity, followSplineOrientation, behindFace.ExitFollowSplineOrientation);

                followSplineOrientationNeightbor = Quaternion.Inverse(behindFace.NeightborCubeFace.SplineOrientation) * splineOrientation;
                followSplineOrientationNeightbor = Quaternion.Lerp(Quaternion.identity, followSplineOrientationNeightbor,
                    behindFace.NeightborCubeFace.EnterFollowSplineOrientation);

            }
            else
            {
                followSplineOrientation = Quaternion.Lerp(Quaternion.identity, followSplineOrientation, behindFace.EnterFollowSplineOrientation);

                followSplineOrientationNeightbor = Quaternion.Inverse(behindFace.MirrorFace.SplineOrientation) * splineOrientation;
                followSplineOrientationNeightbor = Quaternion.Lerp(Quaternion.identity, followSplineOrientationNeightbor,
                    behindFace.MirrorFace.ExitFollowSplineOrientation);

            }

            // Get the cam positions
            Vector3 splinePos1;
            Vector3 splinePos2;
            Vector3 splineLook1;
            Vector3 splineLook2;

            // The player point comes from PlayerPos, so death and impersonation apply here too.
            Vector3 playerPos = PlayerPos();

            if (!_insideCube)
            {
                // Between cubes, the camera type comes from the cube of the face behind, or from
                // the neighbour cube when moving left.
                CameraTriggerCube.CAM_TYPE camType = behindFace.GetCube().CamTypes[(int)settings];
                // When going left, get the neightbor camera type of the rear face.
                if (dir == MOVING_DIRECTION.LEFT)
                {
                    if (behindFace.NeightborCubeFace)
                    {
                        camType = behindFace.NeightborCubeFace.GetCube().CamTypes[(int)settings];
                    }
                }

                Vector3 pos2;
                // Static: both positions are the face's exit offset taken as a world position, and
                // the look-at offsets are measured from it.
                if (camType == CameraTriggerCube.CAM_TYPE.STATIC)
                {
                    splinePos1 = behindFace.ExitCameraPosBias;
                    splinePos2 = splinePos1;
                    pos2 = splinePos1;
                }
                else if (camType == CameraTriggerCube.CAM_TYPE.FIXED_ON_PLAYER)
                {
                    // Fixed on player: the same fixed position, but the look-at offsets are
                    // measured from the player.
                    splinePos1 = behindFace.ExitCameraPosBias;
                    splinePos2 = splinePos1;
                    pos2 = playerPos;
                }
                else
                {
                    // Following: each face's offset is rotated and added to the player position.
                    splinePos1 = playerPos + followSplineOrientation * behindFace.ExitCameraPosBias;
                    splinePos2 = playerPos + followSplineOrientationNeightbor * behindFace.NeightborCubeFace.EnterCameraPosBias;
                    pos2 = playerPos;
                }

                // Look-at points use the exit offset of the face behind and the entry offset of
                // the neighbour face.
                splineLook1 = pos2 + followSplineOrientation * behindFace.ExitCameraLookatBias;
                splineLook2 = pos2 + followSplineOrientationNeightbor * behindFace.NeightborCubeFace.EnterCameraLookatBias;
            }
            else
            {
                // Inside a cube, separate rear and front camera types are read by direction, index
                // 0 moving right and 1 moving left, staying following when the neighbour cube is
                // missing.
                CameraTriggerCube.CAM_TYPE frontCamType = CameraTriggerCube.CAM_TYPE.FOLLOWING,
                    rearCamType = CameraTriggerCube.CAM_TYPE.FOLLOWING;

                if (dir == MOVING_DIRECTION.RIGHT)
                {
                    frontCamType = behindFace.GetCube().CamTypes[0];
                    if (behindFace.NeightborCubeFace)
                    {
                        rearCamType = behindFace.NeightborCubeFace.GetCube().CamTypes[0];
                    }
                }
                else
                {
                    rearCamType = behindFace.GetCube().CamTypes[1];
                    if (behindFace.MirrorFace.NeightborCubeFace)
                    {
                        frontCamType = behindFace.MirrorFace.NeightborCubeFace.GetCube().CamTypes[1];
                    }
                }

                Vector3 pos2;
                // A fixed rear view takes its position from the neighbour face's exit offset when
                // moving right, or this face's entry offset when moving left.
                if (rearCamType == CameraTriggerCube.CAM_TYPE.STATIC)
                {
                    if (dir == MOVING_DIRECTION.RIGHT)
                    {
                        splinePos1 = behindFace.NeightborCubeFace.ExitCameraPosBias;
                    }
                    else
                    {
                        splinePos1 = behindFace.EnterCameraPosBias;
                    }
                    pos2 = splinePos1;
                }
                else if (rearCamType == CameraTriggerCube.CAM_TYPE.FIXED_ON_PLAYER)
                {
                    if (dir == MOVING_DIRECTION.RIGHT)
                    {
                        splinePos1 = behindFace.NeightborCubeFace.ExitCameraPosBias;
                    }
                    else
                    {
                        splinePos1 = behindFace.EnterCameraPosBias;
                    }
                    pos2 = playerPos;
                }
                else
                {
                    splinePos1 = playerPos + followSplineOrientation * behindFace.EnterCameraPosBias;
                    pos2 = playerPos;
                }

                Vector3 pos4;
                // A fixed front view does the same with the mirror face's exit offset, or its
                // neighbour's entry offset.
                if (frontCamType == CameraTriggerCube.CAM_TYPE.STATIC)
                {
                    if (dir == MOVING_DIRECTION.RIGHT)
                    {
                        splinePos2 = behindFace.MirrorFace.ExitCameraPosBias;
                    }
                    else
                    {
                        splinePos2 = behindFace.MirrorFace.NeightborCubeFace.EnterCameraPosBias;
                    }
                    pos4 = splinePos2;
                }
                else if (frontCamType == CameraTriggerCube.CAM_TYPE.FIXED_ON_PLAYER)
                {
                    if (dir == MOVING_DIRECTION.RIGHT)
                    {
                        splinePos2 = behindFace.MirrorFace.ExitCameraPosBias;
                    }
                    else
                    {
                        splinePos2 = behindFace.MirrorFace.NeightborCubeFace.EnterCameraPosBias;
                    }
                    pos4 = playerPos;
                }
                else
                {
                    splinePos2 = playerPos + followSplineOrientationNeightbor * behindFace.MirrorFace.ExitCameraPosBias;
                    pos4 = playerPos;
                }

                // Look-ats use this face's entry offset and the mirror face's exit offset.
                splineLook1 = pos2 + followSplineOrientation * behindFace.EnterCameraLookatBias;
                splineLook2 = pos4 + followSplineOrientationNeightbor * behindFace.MirrorFace.ExitCameraLookatBias;
            }

            // Position blends linearly, and the look direction blends as a quaternion between the
            // two views; a factor of 0.25 weights the first view three to one.
            pos = (1 - factor) * splinePos1 + factor * splinePos2;
            Quaternion quat1 = Quaternion.LookRotation(splineLook1 - splinePos1);
            Quaternion quat2 = Quaternion.LookRotation(splineLook2 - splinePos2);
            Quaternion quat = Quaternion.Lerp(quat1, quat2, factor);

            // The look-at point is one unit ahead of the position along the blended direction.
            lookout =  pos + quat * Vector3.forward;
        }
        // End of spline specific methods
        //#############################################################################################################

        #endregion

        #region Isolated camera implementation
        
        /// <summary>
        /// If you set it to isolated with NULL, it will get back to spline base mode
        /// </summary>
        /// <param name="cube"></param>
        public void                     SetCameraTypeAsIsolated(CameraTriggerCube cube, CameraTriggerCube.CAM_TRANSITION transition)
        {
            // Does nothing when the cube is already current. Leaving isolated mode from a fade
            // cube also clears the segment cube, so the spline view snaps back on the next step.
            if (_isolatedCamCube != cube)
            {

                if (cube)
                {
                    _updateType = CAMERA_UPDATE_TYPE.CAMERA_UPDATE_ISOLATED;
                }
                else
                {
                    _updateType = CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED;
                    if(_isolatedCamCube.Transition == CameraTriggerCube.CAM_TRANSITION.FADE)
                    {
                        _currSegmentCube = null;
                    }
                }

                _isolatedCamCube = cube;
                _isolatedTransition = transition;
            }
        }

        /// <summary>
        /// Asks the isolated cube for a view around the player point and applies it; distance and
        /// time transitions both ease with inertia.
        /// </summary>
        protected void                      _Update_Isolated()
        {
            DebugUtils.ASSERT(_updateType == CAMERA_UPDATE_TYPE.CAMERA_UPDATE_ISOLATED,
                                "Camera type should be isolated!");
            DebugUtils.ASSERT(_isolatedCamCube != null,
                                "We should have a camera cube setup for isolated camera mode!");
            Vector3 pos, lookAt;
            _isolatedCamCube.ComputeIsolatedCubeView(PlayerPos(), out pos, out lookAt);
            switch (_isolatedTransition)
            {
                case CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED:
                    _Update_ApplyTransformWithInertia(pos, lookAt);
                    break;

                case CameraTriggerCube.CAM_TRANSITION.TIME_BASED:
                    _Update_ApplyTransformWithInertia(pos, lookAt);
                    break;

                // A fade snaps once, then switches to distance-based so later steps ease.
                case CameraTriggerCube.CAM_TRANSITION.FADE:
                    _Update_ApplyTransform(pos, lookAt);
                    _isolatedTransition = CameraTriggerCube.CAM_TRANSITION.DISTANCE_BASED;
                    break;
            }
        }
        #endregion

        #region Follow Transform camera implementation
        /// <summary>
        /// If you set it to follow NULL, it will get back to spline base mode
        /// </summary>
        /// <param name="tran"></param>
        public void                     SetCameraTypeAsFollowingTransform(Transform tran)
        {
            // Captures the offsets from the last applied view, so following starts from where the
            // camera already is; null returns to spline mode.
            if (tran)
            {
                _updateType = CAMERA_UPDATE_TYPE.CAMERA_UPDATE_FOLLOW_TRANSFORM;
                _followTransform = tran;
                _followTransformRelativePos = _prevPos - tran.position;
                _followTransformRelativeLookAt = _prevLookAt - tran.position;
            }
            else
            {
                _updateType = CAMERA_UPDATE_TYPE.CAMERA_UPDATE_SPLINE_BASED;
                _followTransform = null;
            }


        }

        /// <summary>
        /// Keeps the captured offsets from the transform's current position and eases toward them.
        /// </summary>
        protected void                      _Update_FollowTransform()
        {
            Vector3 pos = _followTransform.position + _followTransformRelativePos;
            Vector3 lookAt = _followTransform.position + _followTransformRelativeLookAt;
            _Update_ApplyTransformWithInertia(pos, lookAt);
        }
        #endregion
    };
}
