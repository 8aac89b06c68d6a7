/*
 * Drives a surveillance eye node in a node graph. It receives player, NPC, target and activation
 * signals through input ports, runs a state machine in LateUpdate each frame, and reports state
 * changes through output ports. _Init captures the light's authored look, prepares the detection
 * field, layer masks and scanner callbacks, and leaves the eye INACTIVE. _Reset restores that look
 * and clears tracking data. Each frame LateUpdate resizes the detection field to the beam length,
 * raycasts to the player and the tracked NPCs, picks a transition and a look position, then slerps
 * the eye toward it. Whenever a handler or LateUpdate changes state, SetState restyles the light
 * and fires the matching output port.
 */
using System.Collections.Generic;
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    /// <summary>
    /// The Eye TEMP CLASS
    /// </summary>
    [AddComponentMenu("")]
    [NodeDescription("TheEye", "Actors", "1 0.62 0.226")]
    public class EyeCameraNode : Node
    {
        /// <summary>
        /// States of the eye. The three INQUISITION stages deal with a sighted NPC, and ALARM stays
        /// locked on a target until it dies or the eye is reset.
        /// </summary>
        private enum EYE_STATES
        {
            INACTIVE,
            IDLE,
            INSPECTING,
            TRACKING,
            SEARCHING,
            RETURNING,
            INQUISITION,
			INQUISITION_FOLLOW,
			INQUISITION_FINISH,
			ALARM
        }

        /* Input Handlers */
        [InputCommandPort("Player in", "OnPlayerEnter")]
        private CommandPort playerEnter;

        [InputCommandPort("Player out", "OnPlayerExit")]
        private CommandPort playerExit;

        [InputCommandPort("Set idle", "OnSetIdle")]
        private CommandPort setIdle;

        [OutputCommandPort("Alarm")]
        private CommandPort alarm;

        /// <summary>
        /// When this port is set to true, OnParamIgnore moves the eye out of TRACKING or ALARM.
        /// While it stays true, LateUpdate never switches to TRACKING on a player sighting.
        /// </summary>
        [InputDataPort("Ignore", "OnParamIgnore")]
        private DataPort<bool> ignorePlayer;

        [InputCommandPort("NPC Enter", "OnNPCEnter")]
        private CommandPort npcEnter;
        [InputCommandPort("NPC Exit", "OnNPCExit")]
        private CommandPort npcExit;
        /// <summary>
        /// This port has no handler. OnNPCEnter and OnNPCExit read the character from it, so it
        /// must hold the NPC before either command fires.
        /// </summary>
        [InputDataPort("NPC", "")]
        private GameObjectPort npc;

        [InputCommandPort("Inquisition", "OnInquisition")]
        private CommandPort inquisition;

        [OutputCommandPort("Idle")]
        private CommandPort idle;
        [OutputCommandPort("Tracking")]
        private CommandPort tracking;
        [OutputCommandPort("Searching")]
        private CommandPort searching;

        [InputDataPort("Target", "OnParamTarget")]
        private GameObjectPort target;

        [InputDataPort("InspectTarget", "OnParamInspectTarget")]
        private GameObjectPort inspectTarget;

        [OutputCommandPort("OnTarget")]
        private CommandPort onTarget;

        [OutputCommandPort("Inspecting")]
        private CommandPort inspecting;

        [OutputCommandPort("Inquisition")]
        private CommandPort inquisitionStart;

        /// <summary>
        /// SetState fills this when entering ALARM with the alarm target's bip01 object, so nodes
        /// wired to Alarm can read who triggered it.
        /// </summary>
        [OutputDataPort("Target", "")]
        private GameObjectPort alarmTarget;

		[InputDataPort("Active", "OnParamActive")]
		private DataPort<bool> active;

		[InputDataPort("DetectTime", "OnParamDetectTime")]
		private DataPort<float> detection;

        /// <summary>
        /// When true and no occlusion component exists, LateUpdate raycasts along the eye's forward
        /// axis. The beam then ends at the first surface hit instead of at full range.
        /// </summary>
        [InputDataPort("ScaleDetect", "")]
        private DataPort<bool> scaleDetection;


        /* Exposed Variables */
        public GameObject theEye;
        public Light theEyeLight;

        /// <summary>
        /// Light intensity and spot angle used in ALARM. focusIntensity and focusCone are used in
        /// the tracking, searching, returning and inquisition states.
        /// </summary>
        public float alarmIntensity = 16.0f;
        public float alarmCone = 5.0f;
        public float focusIntensity;
        public float focusCone;

        public GameObject focusSensor;
        public GameObject shaftController;
        /// <summary>
        /// Maximum distance for the player, NPC and beam raycasts, and the default beam length when
        /// nothing is hit.
        /// </summary>
        public float range = 12.0f;
        /// <summary>
        /// trackingSpeed is the slerp rate per second outside IDLE and INSPECTING. sweepSpeed is
        /// the rate in those two states, and it is also the per-frame lerp fraction toward the
        /// search point.
        /// </summary>
        public float trackingSpeed = 10.0f;
        public float sweepSpeed;
        /// <summary>
        /// Seconds the player must stay seen in TRACKING before ALARM. The DetectTime port can
        /// overwrite it.
        /// </summary>
        public float detectionTime;
        /// <summary>
        /// When false, a player who leaves the beam before detectionTime elapses keeps the
        /// detection timer running, so a return to TRACKING continues the same count.
        /// </summary>
        public bool resetOnHide = true;
        public float searchTime = 1.7f;
        /// <summary>
        /// Number of random search points tried, each lasting searchTime seconds, before RETURNING.
        /// It is compared against an int counter, so 4.0 gives four search windows, about 6.8 s
        /// with the defaults.
        /// </summary>
        public float searchAttempts = 4.0f;
        /// <summary>
        /// blinkTime is how long the eye blinks in RETURNING and INQUISITION_FINISH. blinkSpeed is
        /// passed to the wave function that drives the blink.
        /// </summary>
        public float blinkTime = 2.0f;
        public float blinkSpeed = 3.0f;

        /// <summary>
        /// activateTime is the length of the fade in _Activate. inspectTime is how long INSPECTING
        /// lasts before the eye goes back to IDLE.
        /// </summary>
        public float activateTime = 0.5f;
        public float inspectTime = 2.0f;

        /// <summary>
        /// When true, the detection field's width follows the light's current spot angle, which
        /// changes in focus and alarm states. When false, it always uses the idle cone captured in
        /// _Init.
        /// </summary>
        public bool syncDetectAngle = true;

        /// <summary>
        /// In ALARM, aim at the alarm target's head target instead of the player's chest.
        /// </summary>
        public bool targetHead = true;

        /// <summary>
        /// Optional scanner. Its add and remove callbacks hand objective markers to the eye as look
        /// targets.
        /// </summary>
        public ObjectiveScanner scanner;

        public GameObject detectionField;
        /// <summary>
        /// When true, _Init adds a DetectionFieldOcclusion component. A nonzero OcclusionLength
        /// from it then sets the field length each frame.
        /// </summary>
        public bool detectionOcclusion;


        /// <summary>
        /// Seconds an NPC must stay in sight during INQUISITION before the eye sends it to the
        /// Stressed brain state.
        /// </summary>
        private float _inquisitionDuration = 0.1f;

        /* Private variables */
        private float _lightIntensity;
        /// <summary>
        /// Together with _lightIntensity, this is the idle look of the light captured in _Init.
        /// SetState and _Reset restore the light from these fields, and Blink scales
        /// _lightIntensity.
        /// </summary>
        private float _lightCone;

        private Color _lightColor;
        private Quaternion _lightRotation;

        private Texture _lightCookie;

        private bool _forceInquisition;

        /// <summary>
        /// Time.time stamps. _inquisitionStart is set when an NPC is first seen in IDLE.
        /// _detectionStart is set when TRACKING is entered while _detectionReset is true.
        /// </summary>
        private float _inquisitionStart;
        private float _detectionStart;

        /// <summary>
        /// True between the player-enter and player-exit commands. Only then does LateUpdate
        /// raycast to the player.
        /// </summary>
        private bool _trackingPlayer;

        private bool _trackingNpc;
        /// <summary>
        /// The NPC currently in line of sight. _CheckNPCLineOfSight sets it; it is cleared when no
        /// NPC is seen or when this NPC leaves the trigger.
        /// </summary>
        private CommonCharController _trackingNpcCharacter;
        private AIBrain _trackingNpcBrain;

        /// <summary>
        /// Search progress: attempts made, the current random point, and the start time of the
        /// current window. _searchStart is also reused as the blink start in RETURNING and
        /// INQUISITION_FINISH.
        /// </summary>
        private int _searchAttempt;
        private Vector3 _searchPosition;
        private float _searchStart;

        /// <summary>
        /// When true, entering TRACKING restarts the detection timer. SEARCHING and RETURNING set
        /// it false only to keep a partial count alive.
        /// </summary>
        private bool _detectionReset;

        private float _shaftWidth;

        /// <summary>
        /// _targetReset means the look target changed and the eye is still turning; it clears once
        /// the eye is within 1 degree. _lockTarget stops scanner objectives from replacing the
        /// current target until then.
        /// </summary>
        private bool _targetReset       = false;
        private bool _lockTarget        = false;

        /// <summary>
        /// Start time and last known position of the object passed through the InspectTarget port.
        /// </summary>
        private float _inspectStart;
        private Vector3 _inspectTargetPosition;

        // NOTE: We are trying to stop the detection field light falloff rendering outside of our detection area
        private float _detectionFieldXScale;
        private float _detectionFieldYScale;

        /// <summary>
        /// Bit masks built in _Init. _layerMask excludes trigger, NPC, sensor and marker layers
        /// from the beam ray. The other two limit sight rays to occluders, floor, physics and props
        /// plus the target's own layer.
        /// </summary>
        private int _layerMask;
        private int _detectPlayerLayerMask;
        private int _detectNPCLayerMask;

		/* PRIVATE PROPERTIES */
        private Quaternion _currentVelocity;
        private Vector3 _trackingTargetPosition;

        // NOTE: This is the target that we are currently focused on (player can never be the lookTarget)
        private Vector3 _lookTargetPosition;
        /// <summary>
        /// In IDLE and INSPECTING, LateUpdate copies this object's position into
        /// _lookTargetPosition every frame. All other states write _lookTargetPosition directly.
        /// </summary>
        private GameObject _lookTarget;

        // NOTE: reference the Player gameObject
        private GameObject _player;
        private GameObject _playerHead;
        private GameObject _playerChest;
        /// <summary>
        /// Set to the chest bone in OnPlayerEnter. It supplies the tracking look position and the
        /// centre of every search point.
        /// </summary>
        private GameObject _playerTarget;
        private CommonCharController _playerController;

        // NOTE: reference the head target gameObject
        private GameObject _headTarget;
        private GameObject _inspectTarget;

        // NOTE: a reference to the current lookTarget if it is an objective (NULL if it is a tLog entry)
        private ObjectiveMarker _currentObjective;

        private Color _lightShaftColor;

        private Color _idleShaftColor;
        private MaterialPropertyBlock _shaftProps;

        private const string _cShaftColorName   = "_TintColor";

        private Renderer _shaftRenderer;
        private Renderer _idleShaftRenderer;
        private Renderer _currentShaftRenderer;

        private Color _sensorColor;
        /// <summary>
        /// A property block lets Blink and SetState change the sensor color without editing the
        /// shared material.
        /// </summary>
        private MaterialPropertyBlock _sensorProps;

        private const string _cSensorColorName = "_Color";

        private Renderer _sensorRenderer;

	    private DetectionFieldOcclusion _detectionFieldOcclusion;

        /// <summary>
        /// Time of the last successful player raycast. LateUpdate keeps treating the player as seen
        /// for 0.1 s after it.
        /// </summary>
        private float _playerLastSeenTime;

        /// <summary>
        /// NPCs inside the trigger, keyed by character, each paired with its AIBrain. OnNPCEnter
        /// fills it; OnNPCExit and _Reset empty it.
        /// </summary>
        private Dictionary<CommonCharController, AIBrain> _trackedNpcs;

        /// <summary>
        /// The character the alarm follows, which is set to the player on detection, and the NPC
        /// under inquisition together with its brain.
        /// </summary>
        private CommonCharController _alarmTarget;
        private CommonCharController _inquisitionWorker;
        private AIBrain _inquisitionWorkerBrain;

        private EYE_STATES _state = EYE_STATES.IDLE;

        /// <summary>
        /// Transforms are cached here so LateUpdate avoids repeated lookups every frame.
        /// </summary>
        private Transform _eyeTransform;
        private Transform _eyeLightTransform;
        private Transform _playerTargetTransform;
        private Transform _playerHeadTransform;
        private Transform _playerChestTransform;

        /// <summary>
        /// Handling the resetting of the stuff.
        /// </summary>
        protected override void _Reset()
        {
            /* Reset the tracking variables. */
            _trackingPlayer = false;
            _trackingNpc = false;
            _trackingNpcCharacter = null;

            _playerLastSeenTime = 0.0f;

            // With no explicit target, the eye looks at the shaft controller. That is where its
            // own beam ends, so the eye holds its current heading.
            _lookTarget         = shaftController;
            _lookTargetPosition = shaftController.transform.position;

            _forceInquisition   = false;

            // The next entry into TRACKING starts a fresh detection timer.
            _detectionReset = true;

			_targetReset        = false;
            _currentObjective   = null;
            _lockTarget         = false;

            _alarmTarget = null;
            _inquisitionWorker = null;
            _inquisitionWorkerBrain = null;

            _inspectTarget = null;
            _inspectTargetPosition = Vector3.zero;

			// Marks the eye active so that OnPlayerEnter and OnPlayerExit are accepted again.
			active.Value = true;

            // Restores the idle color, intensity and cone captured in _Init. The cookie and the
            // light rotation are left as they are.
            theEyeLight.color       = _lightColor;
            theEyeLight.intensity   = _lightIntensity;
            theEyeLight.spotAngle   = _lightCone;

            if (detectionField)
            {
                detectionField.SetActive(true);
            }

            if (scanner)
            {
                scanner.Reset();
            }

            // The dictionary is only created here, so _Reset must run before OnNPCEnter or
            // LateUpdate use it.
            if (_trackedNpcs == null)
            {
                _trackedNpcs = new Dictionary<CommonCharController, AIBrain>();
            }

            _trackedNpcs.Clear();

            if (_detectionFieldOcclusion != null)
            {
                _detectionFieldOcclusion.Reset();
            }

            // The state is set directly rather than through SetState, so no Idle port fires and
            // the light is styled by the lines above.
            _state = EYE_STATES.IDLE;
        }

		/// <summary>
		/// Runs when the Ignore port changes, and only a true value has any effect. TRACKING moves
		/// to SEARCHING around the player's chest, ALARM drops back to TRACKING, and every other
		/// state is left alone.
		/// </summary>
		private void OnParamIgnore()
		{
			if (ignorePlayer.Value == true)
			{
				switch(_state)
				{
					case EYE_STATES.TRACKING:

                        // The first search point lies exactly 2 units from the chest in a random
                        // direction, because onUnitSphere has length 1.
                        _searchPosition     = _playerTargetTransform.position + Random.onUnitSphere * 2.0f;
                        _searchAttempt      = 0;
                        _searchStart        = Time.time;

                        SetState(EYE_STATES.SEARCHING);
						
						break;

					case EYE_STATES.ALARM:

						// Once back in TRACKING, the next LateUpdate sees ignorePlayer and moves
						// on to SEARCHING.
						SetState(EYE_STATES.TRACKING);
						
						break;

					default:
						break;
				}
			}
		}

        /// <summary>
        /// Handles the Target port. A new non-null object becomes the locked look target. A null
        /// value points the eye at the beam end, or at the current objective if nothing is locked.
        /// </summary>
        private void OnParamTarget()
        {
            // NOTE: Track to the new target
            if (_lookTarget != target.Value)
            {
                _lookTarget = target.Value;
                // Starts the turn. LateUpdate clears _targetReset and _lockTarget once the eye is
                // within 1 degree of the target.
                _targetReset = true;

                if (target.Value)
                {
                    _lockTarget = true;
                }
                else
                {
                    _lookTargetPosition = shaftController.transform.position;

                    if (_currentObjective != null && !_lockTarget)
                    {
                        _lockTarget = true;
                        _lookTarget = _currentObjective.gameObject;
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while tracking or in alarm, and when the same object is sent again. Otherwise it
        /// starts a timed INSPECTING look at the new object.
        /// </summary>
        private void OnParamInspectTarget()
        {
            if (_state == EYE_STATES.TRACKING || _state == EYE_STATES.ALARM)
            {
                return;
            }

            if (inspectTarget.Value != null && _inspectTarget != inspectTarget.Value)
            {
                _inspectTarget = inspectTarget.Value;
                _targetReset = true;
                _lockTarget = true;

                _inspectStart = Time.time;
                // While INSPECTING lasts, LateUpdate refreshes this position every frame.
                _inspectTargetPosition = _inspectTarget.transform.position;

                SetState(EYE_STATES.INSPECTING);
            }
        }

		/// <summary>
		/// Fades the light up or down over activateTime, then sets IDLE or INACTIVE.
		/// </summary>
		private void OnParamActive()
		{
			StartCoroutine(_Activate(active.Value));
		}

		/// <summary>
		/// detectionTime is a plain field, so the new value applies at the next TRACKING check,
		/// including a timer already running.
		/// </summary>
		private void OnParamDetectTime()
		{
			detectionTime = detection.Value;
		}

        /// <summary>
        /// Sets the inquisition flag. _Reset and OnSetIdle clear it.
        /// </summary>
        private void OnInquisition()
        {
            _forceInquisition = true;
        }

        /// <summary>
        /// The NPC port must hold an object with a CommonCharController. A repeated enter is
        /// ignored, so the same character keeps one entry.
        /// </summary>
        private void OnNPCEnter()
        {
            CommonCharController character = npc.Value.GetComponent<CommonCharController>();

            if (_trackedNpcs.ContainsKey(character) == false)
            {
                // The brain is looked up once here and reused for every line-of-sight check on
                // this character.
                _trackedNpcs.Add(character, character.GetComponentInChildren<AIBrain>() );
            }
        }

        /// <summary>
        /// Removes the NPC and stops treating it as the current sighting, so _DetectNPC no longer
        /// checks it first. Dictionary.Remove does nothing for an absent key.
        /// </summary>
        private void OnNPCExit()
        {
            CommonCharController character = npc.Value.GetComponent<CommonCharController>();

            _trackedNpcs.Remove(character);

            if (_trackingNpcCharacter == character)
            {
                _trackingNpcCharacter = null;
                _trackingNpcBrain = null;
            }
        }

        /// <summary>
        /// Returns the eye to IDLE from any state. It drops player tracking, the alarm and
        /// inquisition targets, and the locked target. Because _trackingPlayer is cleared, the
        /// player must enter the trigger again to be seen.
        /// </summary>
        private void OnSetIdle()
        {
            _trackingPlayer = false;

            _alarmTarget = null;
            _inquisitionWorker = null;
            _inquisitionWorkerBrain = null;

            _targetReset    = true;

            _forceInquisition   = false;

            _detectionReset = true;

            _targetReset    = false;
            _currentObjective = null;
            _lockTarget = false;

            // SetState fires the Idle output port.
            SetState(EYE_STATES.IDLE);
        }

        /// <summary>
        /// Ignored while inactive. On the first call it takes the player from GameManager and
        /// caches the head and chest bones from its BipedIK component; later calls reuse these.
        /// </summary>
        private void OnPlayerEnter()
        {
            if (!active.Value)
            {
                return;
            }

            if (_player == null)
            {
                _playerController = GameManager.Instance.PlayerController;

                if (_playerController == null)
                {
                    // Throws if GameManager has no player controller.
                    throw new System.Exception("Could not find the CommonCharController component on supplied player object!");
                }

                _player = _playerController.gameObject;

                RootMotion.FinalIK.BipedIK bipedIK = _playerController.GetComponent<RootMotion.FinalIK.BipedIK>();
                if (bipedIK)
                {
                    _playerHead = bipedIK.references.head.gameObject;
                    _playerHeadTransform = _playerHead.transform;

                    // spine[1] serves as the chest bone and also becomes the default aiming point.
                    _playerChest = bipedIK.references.spine[1].gameObject;
                    _playerChestTransform = _playerChest.transform;

                    _playerTarget = _playerChest;
                    _playerTargetTransform = _playerTarget.transform;
                }

                _headTarget = _playerController.headTarget.gameObject;
            }

            // A dead player is never tracked.
            if (_playerController.IsDead() == true)
            {
                return;
            }

            _trackingPlayer = true;
        }

        /// <summary>
        /// Ignored while inactive. Deactivating already clears _trackingPlayer inside _Activate.
        /// </summary>
        private void OnPlayerExit()
        {
            if (!active.Value)
            {
                return;
            }

            _trackingPlayer     = false;
        }

        /// <summary>
        /// Scanner callback. The marker becomes the look target only when nothing is locked and the
        /// eye is idle or inspecting. The lock then holds until the eye has turned onto it.
        /// </summary>
        private void OnAddObjective(ObjectiveMarker marker)
        {
            if (!_lockTarget && (_state == EYE_STATES.IDLE || _state == EYE_STATES.INSPECTING))
            {
                _lockTarget = true;

                _lookTarget = marker.gameObject;
                _targetReset = true;

                _currentObjective = marker;
            }
        }

        private void OnRemoveObjective(ObjectiveMarker marker)
        {
            // NOTE: If the objective that gets removed is the current objective, reset the target
            if (marker == _currentObjective)
            {
                // With the lock released and _lookTarget null, the eye aims at its own beam end
                // and holds still until another objective or target arrives.
                _lockTarget = false;

                _lookTarget = null;
                _lookTargetPosition = shaftController.transform.position;

                _targetReset = true;
            }
        }


        /// <summary>
        /// Captures the light's authored settings, caches transforms and the sensor color, wires
        /// the scanner callbacks, prepares the detection field and builds the raycast layer masks.
        /// It leaves the eye INACTIVE until activated.
        /// </summary>
        protected override void _Init()
        {
            _eyeLightTransform  = theEyeLight.transform;

            _lightIntensity     = theEyeLight.intensity;
            _lightCone          = theEyeLight.spotAngle;
            _lightColor         = theEyeLight.color;
            _lightCookie        = theEyeLight.cookie;

            _lightRotation      = _eyeLightTransform.localRotation;

            _eyeTransform = theEye.transform;

            // If the sensor has no shared material, _sensorColor keeps its default of all zeros,
            // so sensor tinting draws black.
            if (focusSensor != null)
            {
                _sensorRenderer = focusSensor.GetComponent<Renderer>();
                if (_sensorRenderer.sharedMaterial)
                {
                    _sensorColor    = _sensorRenderer.sharedMaterial.GetColor(_cSensorColorName);
                }
                _sensorProps    = new MaterialPropertyBlock();
            }

            if (scanner)
            {
                // Unsubscribing first means a repeated _Init does not register either handler
                // twice.
                scanner.OnObjectiveAddHandler -= OnAddObjective;
                scanner.OnObjectiveAddHandler += OnAddObjective;

                scanner.OnObjectiveRemoveHandler -= OnRemoveObjective;
                scanner.OnObjectiveRemoveHandler += OnRemoveObjective;
            }

            // The width factor for a 60° spot angle is 10 × tan(30°) / 2.2 ≈ 10 × 0.577 / 2.2 ≈
            // 2.62. LateUpdate multiplies this factor by the field's z scale.
            if (detectionField)
            {
                // NOTE: calculate the x and y scale of the detection light based on the light spot angle
                _detectionFieldXScale = _detectionFieldYScale =
                    10.0f * Mathf.Tan(theEyeLight.spotAngle * 0.5f * Mathf.Deg2Rad) / 2.2f;


                // NOTE: now that the detection field is being treated as a trigger, it needs a rigidbody to be set as trigger
                if (detectionField.GetComponent<Rigidbody>() == null)
                {
                    Rigidbody objRigidBody = detectionField.AddComponent<Rigidbody>();
                    // Kinematic, so the added body is moved only by its transform and is not
                    // affected by physics forces.
                    objRigidBody.isKinematic = true;
                }

                // NOTE: Should we calculate the occlusion length?
                if (detectionOcclusion == true)
                {
                    // The occlusion component gets the same cone angle as the light.
                    _detectionFieldOcclusion = detectionField.AddComponent<DetectionFieldOcclusion>();
                    _detectionFieldOcclusion.coneAngle = theEyeLight.spotAngle;
                }

                // NOTE: assign the light to the detection field
                DetectionField detection = detectionField.AddComponent<DetectionField>();
                // The DetectionField component added here is given the eye light.
                detection.detectionLight = theEyeLight;
            }


			// Set directly without SetState, so no port fires and the light keeps its authored
			// intensity until activated.
			_state = EYE_STATES.INACTIVE;

            // Each 1 << layer sets that layer's bit. Inverting the combined bits leaves every
            // layer except the listed ones.
            _layerMask              =    ~(1 << BlackTheFall.Utils.c_layer_Triggers
                                     |   1 << BlackTheFall.Utils.c_layer_ZoneTrigger
                                     |   1 << BlackTheFall.Utils.c_layer_NPC
                                     |   1 << BlackTheFall.Utils.c_layer_NPCSelect
                                     |   1 << BlackTheFall.Utils.c_layer_Sensors
                                     |   1 << BlackTheFall.Utils.c_layer_Markers
                                     |   1 << BlackTheFall.Utils.c_layer_DesignatorArea);

            // If a sight ray hits an occluder, floor, physics body or prop first, the target
            // counts as hidden. Only a first hit on the target's own layer counts as seen.
            _detectPlayerLayerMask  =    (1 << BlackTheFall.Utils.c_layer_Occluders
                                     |   1 << BlackTheFall.Utils.c_layer_Player
                                     |   1 << BlackTheFall.Utils.c_layer_Floor
                                     |   1 << BlackTheFall.Utils.c_layer_CharPhysics
                                     |   1 << BlackTheFall.Utils.c_layer_Props);

            _detectNPCLayerMask     =    (1 << BlackTheFall.Utils.c_layer_Occluders
                                     |   1 << BlackTheFall.Utils.c_layer_NPC
                                     |   1 << BlackTheFall.Utils.c_layer_Floor
                                     |   1 << BlackTheFall.Utils.c_layer_CharPhysics
                                     |   1 << BlackTheFall.Utils.c_layer_Props);
        }

		/// <summary>
		/// Coroutine. When deactivating it first clears player tracking, then calls Blink once per
		/// frame with a factor moving linearly between 0 and 1. For example, fading in with
		/// activateTime 0.5, at 0.25 s it calls Blink(0.5), which is half the base intensity.
		/// SetState at the end sets the final intensity.
		/// </summary>
		private System.Collections.IEnumerator _Activate( bool value )
		{
			if (value == false)
			{
				_trackingPlayer = false;
			}

			float from 	= 0.0f;
			float to 	= 1.0f;
			
			if (value == false)
			{
				from 	= 1.0f;
				to 		= 0.0f;
			}

			float startTime	= Time.time;
			// If activateTime is zero or less, the loop is skipped and the state is set at once.
			while (Time.time - startTime < activateTime)
			{
				float t = (Time.time - startTime) / activateTime;
                Blink( Mathf.Lerp(from, to, t) );

				yield return null;
			}

			SetState( value ? EYE_STATES.IDLE : EYE_STATES.INACTIVE );
		}

		/// <summary>
		/// Stores the new state, then styles the light and fires output ports by group. Only the
		/// TRACKING entry also touches the detection timer.
		/// </summary>
		private void SetState(EYE_STATES state)
		{
			_state = state;

            // INACTIVE turns the light off at its original cone and rotation, and hides the
            // detection field so it cannot trigger.
            if (state == EYE_STATES.INACTIVE)
            {
                theEyeLight.color       = _lightColor;
                theEyeLight.intensity   = 0.0f;
                theEyeLight.spotAngle   = _lightCone;
                theEyeLight.cookie      = _lightCookie;

                _eyeLightTransform.localRotation = _lightRotation;

                if (detectionField)
                {
                    detectionField.SetActive(false);
                }
            }
            else if (state == EYE_STATES.IDLE || state == EYE_STATES.INSPECTING)
            {
                // Idle look. The light's local rotation goes back to its default, because only
                // TRACKING and ALARM aim the light separately from the eye.
                theEyeLight.color       = _lightColor;
                theEyeLight.intensity   = _lightIntensity;
                theEyeLight.spotAngle   = _lightCone;
                theEyeLight.cookie      = _lightCookie;

                _eyeLightTransform.localRotation = _lightRotation;

                _currentShaftRenderer = _idleShaftRenderer;

                if (detectionField)
                {
                    detectionField.SetActive(true);
                }

                if (state == EYE_STATES.IDLE)
                {
                    // Entering IDLE forgets the inspect target, so the same object can be
                    // inspected again later.
                    _inspectTarget = null;

                    idle.Activate();
                }
                else if (state == EYE_STATES.INSPECTING)
                {
                    inspecting.Activate();
                }
            }
            else if (state == EYE_STATES.TRACKING || state == EYE_STATES.SEARCHING || state == EYE_STATES.RETURNING)
            {
                _currentShaftRenderer = _shaftRenderer;

                // Restores the sensor to its full color in case a blink left it dimmed.
                if (_sensorRenderer)
                {
                    Color temp = _sensorColor;
                    _sensorProps.SetColor(_cSensorColorName, temp);
                    _sensorRenderer.SetPropertyBlock(_sensorProps);
                }

                theEyeLight.color       = Color.red;
                theEyeLight.intensity   = focusIntensity;
                theEyeLight.spotAngle   = focusCone;
                theEyeLight.cookie      = _lightCookie;

                if (state == EYE_STATES.TRACKING)
                {
                    tracking.Activate();
                }
                if (state == EYE_STATES.SEARCHING)
                {
                    searching.Activate();
                }
            }
			else if (state == EYE_STATES.INQUISITION || state == EYE_STATES.INQUISITION_FOLLOW || state == EYE_STATES.INQUISITION_FINISH)
			{
                // The Inquisition port fires only for the first stage, not for FOLLOW or FINISH.
                if (_state == EYE_STATES.INQUISITION)
                {
                    inquisitionStart.Activate();
                }

                theEyeLight.color       = Color.red;
                theEyeLight.intensity   = focusIntensity;
                theEyeLight.spotAngle   = focusCone;
                theEyeLight.cookie		= _lightCookie;
			}
            else if (state == EYE_STATES.ALARM)
            {
                theEyeLight.color       = Color.red;
                theEyeLight.intensity   = alarmIntensity;
                theEyeLight.spotAngle   = alarmCone;
                // The alarm beam uses no cookie.
                theEyeLight.cookie      = null;

                // _alarmTarget must already be set. LateUpdate assigns the player right before
                // entering ALARM.
                alarmTarget.Value = _alarmTarget.bip01.gameObject;
                alarm.Activate();

                // Locking together with _targetReset makes LateUpdate slerp onto the target before
                // it snaps to it every frame.
                _lockTarget         = true;
                _targetReset        = true;
            }

            // The timer restarts only if _detectionReset is set. For example, with detectionTime 2
            // and resetOnHide false, a player seen for 1.5 s, lost, then reacquired raises the
            // alarm about 0.5 s after reacquisition.
            if (state == EYE_STATES.TRACKING)
            {
                if (_detectionReset == true)
                {
                    _detectionStart = Time.time;
                }
            }
		}

        /// <summary>
        /// Casts two rays, to the head and then to the chest. A ray counts only when the first
        /// collider on the mask is on the Player layer, and one hit is enough. A success stamps
        /// _playerLastSeenTime. The bones cached in OnPlayerEnter must exist.
        /// </summary>
        private bool _DetectPlayer()
        {
            bool playerDetected = false;

            RaycastHit hit;
            int hitCount                = 0;
            Vector3 lostTargetPosition  = new Vector3();

            // NOTE: Head position first
            Vector3 dir = _playerHeadTransform.position - _eyeTransform.position;
            if (Physics.Raycast(_eyeTransform.position, dir, out hit, range, _detectPlayerLayerMask) && hit.collider.gameObject.layer == BlackTheFall.Utils.c_layer_Player)
            {
                lostTargetPosition = hit.point;
                hitCount++;
            }

            // NOTE: then chest position
            dir = _playerChestTransform.position - _eyeTransform.position;
            if (Physics.Raycast(_eyeTransform.position, dir, out hit, range, _detectPlayerLayerMask) && hit.collider.gameObject.layer == BlackTheFall.Utils.c_layer_Player)
            {
                lostTargetPosition = hit.point;
                hitCount++;
            }

            if (hitCount >= 1)
            {
                playerDetected = true;
                _playerLastSeenTime = Time.time;
            }

            return playerDetected;
        }

        /// <summary>
        /// Returns true for an NPC that is not dead, is either selected by the player or in the
        /// brain state "Idle", and whose spine ray first hits something under a
        /// CommonCharController tagged NPC. On success it records this character as the current
        /// sighting.
        /// </summary>
        private bool _CheckNPCLineOfSight(CommonCharController character, AIBrain brain)
        {
            // NOTE: we need to skip the occlusion buffer and check if a dead NPC is, in fact,
            // dead or unconscious.
            if (character.IsDead() == false)
            {
                // NOTE: look for NPC in idle state?
                if (character.SelectionMaster == GameManager.Instance.PlayerController ||
                    (brain.State != null && brain.State.name == "Idle"))
                {
                    // NOTE: Check if the target NPC is within the line of sight
                    RaycastHit raycastData;
                    Vector3 dir = character.spine.transform.position - _eyeTransform.position;

                    if (Physics.Raycast(_eyeTransform.position, dir, out raycastData, range, _detectNPCLayerMask))
                    {
                        // Walks up from the hit collider to the nearest parent with a controller,
                        // so hits on child colliders still count.
                        CommonCharController objCharCtr = BlackTheFall.Utils.GetClosestParentWithComponent<CommonCharController>(raycastData.transform);

                        if (objCharCtr != null && objCharCtr.gameObject.CompareTag("NPC"))
                        {
                            _trackingNpcCharacter = character;
                            _trackingNpcBrain = brain;

                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the current NPC first so it keeps priority, then the rest in dictionary order,
        /// stopping at the first one seen. If none is seen, the current sighting is cleared.
        /// </summary>
        private bool _DetectNPC()
        {
            if (_trackingNpcCharacter != null)
            {
                if (_CheckNPCLineOfSight(_trackingNpcCharacter, _trackingNpcBrain) == true)
                {
                    return true;
                }
            }

            foreach (KeyValuePair<CommonCharController, AIBrain> keyValue in _trackedNpcs)
            {
                if (keyValue.Key != _trackingNpcCharacter)
                {
                    if (_CheckNPCLineOfSight(keyValue.Key, keyValue.Value) == true)
                    {
                        return true;
                    }
                }
            }

            _trackingNpcCharacter = null;
            _trackingNpcBrain = null;

            return false;
        }

        /// <summary>
        /// Scales the light intensity and the sensor color by a factor, where 1 is idle brightness
        /// and 0 is dark. For example, with a base intensity of 8, Blink(0.6) gives 4.8. Color and
        /// cone are not changed.
        /// </summary>
        private void Blink(float intensity)
        {
            theEyeLight.intensity = _lightIntensity * intensity;

            if (_sensorRenderer)
            {
                Color temp = _sensorColor * intensity;
                _sensorProps.SetColor(_cSensorColorName, temp);
                _sensorRenderer.SetPropertyBlock(_sensorProps);
            }
        }

        /// <summary>
        /// Does nothing while inactive. Otherwise it sizes the beam and field, detects the player
        /// and NPCs, runs the current state's branch, then turns the eye and possibly the light.
        /// </summary>
        private void LateUpdate()
        {
            if (_state == EYE_STATES.INACTIVE)
            {
                return;
            }

            RaycastHit hit;
            // NOTE: the default target of the light
            Vector3 lightHit = _eyeTransform.position + _eyeTransform.forward * range;

            // NOTE: Handle the the shaft rendering to hit where the light hits our target
            if (!_detectionFieldOcclusion && scaleDetection.Value == true )
            {
				// The ray starts one unit in front of the eye and can reach up to range beyond
				// that point.
				if (Physics.Raycast(_eyeTransform.position + _eyeTransform.forward * 1, _eyeTransform.forward, out hit, range, _layerMask))
				{
					// We hit something!
					lightHit = hit.point;
				}
            }
            // The shaft controller marks the beam end and is also the fallback look point when no
            // target is set.
            shaftController.transform.position = lightHit;

            // UPDATE THE LIGHT CONE HEIGHT
            float coneDistance = Vector3.Magnitude(shaftController.transform.position - _eyeLightTransform.position) + 5.0f;

            // For example, a beam end 12 units away gives 12 + 5 = 17 before this check. A nonzero
            // occlusion length replaces that value.
            if (_detectionFieldOcclusion && _detectionFieldOcclusion.OcclusionLength != 0.0f)
            {
                coneDistance = _detectionFieldOcclusion.OcclusionLength;
            }

            // Continuing the example, z = 17 / 10 = 1.7 and with a factor of 2.62, x = y ≈ 4.45,
            // so the field's cross-section grows with its length.
            if (detectionField)
            {
                // NOTE: need to re-calculate the x and y scale of the detection light based on the light spot angle
                float detectionAngle = syncDetectAngle ? theEyeLight.spotAngle : _lightCone;

                _detectionFieldXScale = _detectionFieldYScale =
                    10.0f * Mathf.Tan(detectionAngle * 0.5f * Mathf.Deg2Rad) / 2.2f;

                Vector3 scale = detectionField.transform.localScale;

                scale.z = (coneDistance / 10.0f);

                scale.x = scale.z * _detectionFieldXScale;
                scale.y = scale.z * _detectionFieldYScale;

                detectionField.transform.localScale = scale;
            }


            // Detect player (if player is asleep or dead - ignore)
            bool playerDetected = false;
            // The 0.1 s grace period keeps a brief miss between frames from dropping the player.
            if (_trackingPlayer)
            {
                playerDetected = _DetectPlayer();

                if (!playerDetected && Time.time - _playerLastSeenTime < 0.1)
                {
                    playerDetected = true;
                }
            }

            // Detect other NPCs
            bool npcDetected = false;
            // With an empty dictionary no NPC rays are cast.
            if ( _trackedNpcs.Count != 0 )
            {
                npcDetected = _DetectNPC();
            }

            // NOTE: SET: tracking player
            if (_state == EYE_STATES.IDLE)
            {
                // In IDLE a player sighting takes priority. Next, an NPC that is not interacting
                // starts an inquisition. Otherwise the eye follows _lookTarget.
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);

                    _lookTargetPosition = _playerTargetTransform.position;
                }
                else
                {
                    bool canLook = true;

                    // Do we see an NPC?
                    if (npcDetected == true && _trackingNpcCharacter.IsInInteract() == false)
                    {
                        _inquisitionStart = Time.time;

                        SetState(EYE_STATES.INQUISITION);

                        _lookTargetPosition = _trackingNpcCharacter.headTarget.position;
                        canLook = false;
                    }

                    if (canLook == true && _lookTarget != null)
                    {
                        _lookTargetPosition = _lookTarget.transform.position;
                    }
                }
            }
            else if (_state == EYE_STATES.INSPECTING)
            {
                // In INSPECTING a player sighting still wins. Otherwise the eye follows the
                // inspect target until inspectTime passes, or falls back to _lookTarget.
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);

                    _lookTargetPosition = _playerTargetTransform.position;
                }
                else if (_inspectTarget != null)
                {
                    _inspectTargetPosition  = _inspectTarget.transform.position;
                    _lookTargetPosition     = _inspectTargetPosition;

                    // With inspectTime 2, an inspection started at t = 10 returns to IDLE on the
                    // first frame after t = 12.
                    if (Time.time - _inspectStart > inspectTime)
                    {
                        SetState(EYE_STATES.IDLE);
                        _inspectTarget = null;
                    }
                }
                else if (_lookTarget != null)
                {
                    _lookTargetPosition = _lookTarget.transform.position;
                }
            }
            else if (_state == EYE_STATES.TRACKING)
            {
                // Alarm fires when the player stays seen past the timer. For example, with
                // detectionTime 3 and tracking entered at t = 10, ALARM comes on the first frame
                // after t = 13.
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    _lookTargetPosition = _playerTargetTransform.position;

                    if (_detectionStart + ( detectionTime ) < Time.time)
                    {
                        _alarmTarget        = _playerController;

                        SetState(EYE_STATES.ALARM);
                    }
				}
				else
				{
                    // Losing sight starts a search around the player's current chest position.
                    _searchPosition = _playerTargetTransform.position + Random.onUnitSphere * 2.0f; 
                    _searchAttempt  = 0;
                    _searchStart    = Time.time;

                    SetState(EYE_STATES.SEARCHING);
                }
            }
            else if (_state == EYE_STATES.SEARCHING)
            {
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);
                }
                else
                {
                    // Search keeps reset on by default. It is turned off only while the timer is
                    // still below detectionTime and resetOnHide is false.
                    _detectionReset = true;

                    // NOTE: If the player was in the beam long enough to trigger the alert, but the beam has moved away, do not reset.
                    if ((Time.time - _detectionStart) < detectionTime && resetOnHide == false)
                    {
                        _detectionReset = false;
                    }

                    if (searchTime != 0.0f)
                    {
                        // sweepSpeed is a fixed per-frame fraction, independent of frame time.
                        // With 0.05, the look point covers 5% of the remaining distance each
                        // frame.
                        _lookTargetPosition = Vector3.Lerp(_lookTargetPosition, _searchPosition, sweepSpeed);
                    }

                    // Each expired window picks a new point. Once the counter reaches
                    // searchAttempts, the eye switches to RETURNING and _searchStart marks the
                    // start of the blink.
                    if (Time.time - _searchStart > searchTime)
                    {
                        _searchAttempt++;

                        if (_searchAttempt < searchAttempts)
                        {
                            _searchPosition = _playerTargetTransform.position + Random.onUnitSphere * 2.0f; 
                            _searchStart    = Time.time;
                        }
                        else
                        {
                            _searchStart = Time.time;
                            SetState(EYE_STATES.RETURNING);
                        }
                    }
                }
            }
            else if (_state == EYE_STATES.RETURNING)
            {
                // RETURNING blinks for blinkTime and then goes back to IDLE, unless the player is
                // seen again.
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);
                }
                else
                {
                    _detectionReset = true;

                    // NOTE: If the player was in the beam long enough to trigger the alert, but the beam has moved away, do not reset.
                    if ((Time.time - _detectionStart) < detectionTime && resetOnHide == false)
                    {
                        _detectionReset = false;
                    }

                    // Blink repeatedly if we lost the player - ominous!
                    if ((Time.time - (_searchStart) < blinkTime))
                    {
                        // The blink factor comes from Utils.EvaluateWave with blinkSpeed as its
                        // speed argument.
                        Blink(Utils.EvaluateWave(Utils.E_WAVE_TYPES.SIN, 0.6f, 1f, 0f, blinkSpeed, 0f));
                    }
                    // Otherwise wend our way back to alert level "Translucence"

                    else
                    {
                        SetState(EYE_STATES.IDLE);
                    }
                }
            }
            else if (_state == EYE_STATES.INQUISITION)
            {
                // INQUISITION aborts when the NPC is lost or starts interacting. It engages once
                // the NPC has stayed in sight for _inquisitionDuration; until then it keeps
                // looking at the NPC's head.
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);
                    _lookTargetPosition = _playerTargetTransform.position;
                }
                else
				{
                    // NOTE: Race condition: if the NPC has stepped into the interact state (door open/close), abort.
                    if (npcDetected == false || _trackingNpcCharacter.IsInInteract() == true)
                    {
                        SetState(EYE_STATES.IDLE);
                    }
                    // Wait a little while before engaging the character 
                    // (and avoid possible race conditions with the interface HUD and the neighborhood watch mechanism if one is in place)
                    else if (_inquisitionStart + _inquisitionDuration < Time.time)
                    {
                        _inquisitionWorker = _trackingNpcCharacter;
                        _inquisitionWorkerBrain = _trackingNpcBrain;

                        SetState(EYE_STATES.INQUISITION_FOLLOW);

                        // Gives the NPC brain the eye object as its "Eye" variable and switches
                        // the brain to "Stressed".
                        _inquisitionWorkerBrain.SetVariable<GameObject>("Eye", theEye);
                        _inquisitionWorkerBrain.SwitchToState("Stressed");
                    }
                    else
                    {
                        _lookTargetPosition = _trackingNpcCharacter.headTarget.position;
                    }
                }
            }
            else if (_state == EYE_STATES.INQUISITION_FOLLOW)
            {
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);
                    _lookTargetPosition = _playerTargetTransform.position;
                }
                else
                {
                    // Follows the worker's head until it starts an interaction, then moves to the
                    // finishing blink.
                    _lookTargetPosition = _inquisitionWorker.headTarget.position;

                    if (_inquisitionWorker.IsInInteract() == true)
                    {
                        _searchStart = Time.time;
                        SetState(EYE_STATES.INQUISITION_FINISH);
                    }
                }
            }
            else if (_state == EYE_STATES.INQUISITION_FINISH)
            {
                if (playerDetected == true && ignorePlayer.Value == false)
                {
                    SetState(EYE_STATES.TRACKING);
                    _lookTargetPosition = _playerTargetTransform.position;
                }
                else
                {
                    _lookTargetPosition = _inquisitionWorker.headTarget.position;

                    // Blink repeatedly while the inquisition finishes
                    if ((Time.time - _searchStart < blinkTime))
                    {
                        Blink(Utils.EvaluateWave(Utils.E_WAVE_TYPES.SIN, 0.6f, 1f, 0f, blinkSpeed, 0f));
                    }
                    else
                    {
                        _inquisitionWorker = null;
                        _inquisitionWorkerBrain = null;

                        SetState(EYE_STATES.IDLE);
                    }
                }
            }
            else if (_state == EYE_STATES.ALARM)
            {
                // ALARM never ends on lost sight. Only the target's death here, OnSetIdle, or the
                // Ignore port ends it.
                _lookTargetPosition = (targetHead == true) ? _alarmTarget.headTarget.transform.position : _playerTargetTransform.position;

                _detectionReset = true;

                if (_alarmTarget.IsDead() == true)
                {
                    _trackingPlayer = false;
                    _alarmTarget = null;
                    _inquisitionWorker = null;
                    _inquisitionWorkerBrain = null;

                    SetState(EYE_STATES.IDLE);
                }
            }


			// ADJUST FLASHLIGHT DIRECTION
            float speed = sweepSpeed;
            // Every state except IDLE and INSPECTING turns at trackingSpeed.
            if (_state != EYE_STATES.IDLE && _state != EYE_STATES.INSPECTING)
            {
                speed = trackingSpeed;
            }

			Quaternion targetQuaternion = Quaternion.LookRotation(_lookTargetPosition - _eyeTransform.position, Vector3.up);


            bool updateLight = false;
			if (_state == EYE_STATES.ALARM)
			{
                // In ALARM, after a target change the eye slerps until within 1 degree. From then
                // on it snaps straight to the target every frame.
                if (_targetReset == true)
                {
                    Quaternion current = _eyeTransform.rotation;

                    // With speed 10 and a frame time of 0.02, t = 0.2, so the eye covers 20% of
                    // the remaining angle this frame. The clamp keeps t at most 1 on long frames.
                    current = Quaternion.Slerp(current, targetQuaternion, Mathf.Clamp(speed * Time.deltaTime, 0.0f, 1.0f));

                    if (Quaternion.Angle(current, targetQuaternion) < 1.0f)
                    {
                        _lockTarget  = false;
                        _targetReset = false;
                    }

                    _eyeTransform.rotation = current;
                }
                else
                {
                    _eyeTransform.rotation = targetQuaternion;
                }

                updateLight = true;
			}
			else
			{                
                Quaternion current = _eyeTransform.rotation;

                float currentAngle = Quaternion.Angle(targetQuaternion, current);

                // Within 0.1 degrees the slerp is skipped and the rotation is kept as it is.
                if (currentAngle > 0.1f )
                {
                    current = Quaternion.Slerp(current, targetQuaternion, Mathf.Clamp(speed * Time.deltaTime, 0.0f, 1.0f));
                }


                // The light is aimed separately only in TRACKING and ALARM. Other states keep the
                // local rotation that SetState gave it.
                if (_state == EYE_STATES.TRACKING)
                {
                    updateLight = true;
                }
                
                // OnTarget fires once per target change, on the first frame the eye is within 1
                // degree.
                if (_targetReset == true && Quaternion.Angle(current, targetQuaternion) < 1.0f)
                {
                    _lockTarget  = false;
                    _targetReset = false;

                    onTarget.Activate();
                }

                _eyeTransform.rotation = current;
			}

            if (updateLight == true)
            {
                // The light turns toward the same look point at the same rate as the eye, from its
                // own position.
                Quaternion lightQuaternion = Quaternion.LookRotation(_lookTargetPosition - _eyeLightTransform.position, Vector3.up);
                Quaternion currentLight = _eyeLightTransform.rotation;

                if (Quaternion.Angle(lightQuaternion, currentLight) > 0.1f)
                {
                    _eyeLightTransform.rotation = Quaternion.Slerp(currentLight, lightQuaternion, Mathf.Clamp(speed * Time.deltaTime, 0.0f, 1.0f));
                }
            }
        }
    }
}
