/*
 * Declares the shared state of an abstract, partial Unity character controller. It pairs animator
 * state names with protected static integer ids, exposes scene references to the Inspector, and
 * groups runtime fields and tuning constants by feature: movement, falls, jumps, ledges, walls,
 * interactions, events, look-at, items and death. No behaviour is written here; the abstract
 * members at the end are the hooks every concrete character type must supply, covering setup,
 * spawning, animator state enter and exit callbacks, and the per-feature Update and OnAnimatorMove
 * steps. Because the class is abstract, Unity can only attach a concrete subclass as a component.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using RootMotion;
using RootMotion.FinalIK;
using Rewired;
using Utils;
using U = Utils;

namespace BlackTheFall
{
    public abstract partial class CommonCharController : MonoBehaviour
    {
#region char general

#region char states
        //general:
        const string c_state_idle = "Idle";
        /// <summary>
        /// Each state name is paired with an id. The string consts have no modifier, so they are
        /// private to this class; the ids are protected static, so derived classes see only the
        /// ids. One static id is shared by every instance of every subclass and holds 0 until it is
        /// assigned.
        /// </summary>
        const string c_state_reset = "Reset";
        protected static int c_state_reset_id;

        const string c_state_walk = "Walk";
        protected static int c_state_walk_id;

        const string c_state_stop_from_walk = "StopFromWalk";
        protected static int c_state_stop_from_walk_id;

        const string c_state_stop_at_edge = "StopAtEdge";
        protected static int c_state_stop_at_edge_id;

        const string c_state_turn_on_spot = "TurnOnSpot";
        protected static int c_state_turn_on_spot_id;

        const string c_state_turn_walk = "TurnInWalk";
        protected static int c_state_turn_walk_id;

        const string c_state_turn_walk_reverse = "TurnInWalkReverse";
        protected static int c_state_turn_walk_reverse_id;

        const string c_state_turn_run = "TurnInRun";
        protected static int c_state_turn_run_id;

        const string c_state_turn_run_reverse = "TurnInRunReverse";
        protected static int c_state_turn_run_reverse_id;

        const string c_state_shuffle = "Shuffle";
        protected static int c_state_shuffle_id;
        
        const string c_state_crouch_idle = "CrouchIdle";
        protected static int c_state_crouch_idle_id;
        
        /// <summary>
        /// These crouch names follow the same pattern: a private name and a protected static id
        /// that stays 0 until set.
        /// </summary>
        const string c_state_crouch_walk = "CrouchWalk";
        protected static int c_state_crouch_walk_id;
        const string c_state_turn_crouch_idle = "TurnInCrouchIdle";
        protected static int c_state_turn_crouch_idle_id;
        const string c_state_turn_crouch_walk = "TurnInCrouchWalk";
        protected static int c_state_turn_crouch_walk_id;
        
        /// <summary>
        /// The wall stop states come in a start, loop and push set, plus crouched and from-jump
        /// variants, each with its own id.
        /// </summary>
        const string c_state_stop_wall = "StopWall";
        protected static int c_state_stop_wall_id;
        const string c_state_stop_wall_loop = "StopWallLoop";
        protected static int c_state_stop_wall_loop_id;
        const string c_state_stop_wall_push = "StopWallPush";
        protected static int c_state_stop_wall_push_id;

        const string c_state_stop_wall_in_crouch = "StopWallInCrouch";
        protected static int c_state_stop_wall_in_crouch_id;
        const string c_state_stop_wall_in_crouch_loop = "StopWallInCrouchLoop";
        protected static int c_state_stop_wall_in_crouch_loop_id;

        const string c_state_stop_wall_from_jump = "StopWallFromJump";
        protected static int c_state_stop_wall_from_jump_id;

        /// <summary>
        /// Jump states come in start and in-air pairs for idle, dynamic and run jumps.
        /// </summary>
        const string c_state_jump_idle_start = "JumpIdleStart";
        protected static int c_state_jump_idle_start_id;
        const string c_state_jump_idle = "JumpIdle";
        protected static int c_state_jump_idle_id;
        const string c_state_jump_dynamic = "JumpDynamic";
        protected static int c_state_jump_dynamic_id;
        const string c_state_jump_dynamic_start = "JumpDynamicStart";
        protected static int c_state_jump_dynamic_start_id;
        const string c_state_jump_run = "JumpRun";
        protected static int c_state_jump_run_id;
        const string c_state_jump_run_start = "JumpRunStart";
        protected static int c_state_jump_run_start_id;
#endregion

        /// <summary>
        /// Defaults to false for a newly created component.
        /// </summary>
        protected bool _charInitiated;

        /// <summary>
        /// Public fields of these types are serialized by Unity and assigned in the Inspector; they
        /// are null until assigned there or in code.
        /// </summary>
        public Rigidbody rigidBody;
        public Collider charCapsule;
        public PlayerProximityTrigger proximityTrigger;
        public PlayerLargeProximityTrigger largeProximityTrigger;
        public PlayerTrigger playerTrigger;
        public PlayerCollisionTrigger collisionTrigger;
        public AIMarker marker;
        /// <summary>
        /// All six transforms in this declaration are serialized fields, set per character rig.
        /// </summary>
        public Transform bip01, headNub, leftToe, rightToe, spine, headTarget;

        /// <summary>
        /// Both capsule values start at 0 until written.
        /// </summary>
        protected float _normalCapsuleHeight, _normalCapsuleHeightBias;
        protected Vector3 _charPos;

        protected CharacterSounds _charSounds;

        protected Transform _transform;

        // reset
        protected bool _duringResetAnimator;
        protected bool _clothReseted;

#region char animator
        public Animator animator;

        /// <summary>
        /// AnimatorOverrideController derives from RuntimeAnimatorController, so it can be assigned
        /// wherever one of the two controller fields below or Animator.runtimeAnimatorController is
        /// expected.
        /// </summary>
        protected AnimatorOverrideController _animatorOverride;
        protected RuntimeAnimatorController _animatorController;
        protected RuntimeAnimatorController _defaultAnimatorController;

        protected bool _duringManualAnimatorUpdate;
        /// <summary>
        /// The list and both arrays have no initializer, so they are null until created.
        /// </summary>
        List<StoredAnimatorParam> _storedAnimatorParams;
        AnimatorStateInfo[] _storedLayerInfo;
        float[] _storedLayerWeights;
        /// <summary>
        /// The position defaults to Vector3.zero. The rotation defaults to an all-zero quaternion
        /// rather than Quaternion.identity, so it must be written before it is used as a rotation.
        /// </summary>
        Vector3 _storeAnimatorPos;
        Quaternion _storeAnimatorRot;
        /// <summary>
        /// Null until assigned; it holds layer indices as plain ints.
        /// </summary>
        protected int[] _nonSyncedLayers;
        
        // store animator state before char could not restore back to animator.
        // now used with Wall when wall animation ends during char move. wall animator moves with root motion,
        // but char is moving itself.
        protected bool _restoreAnimStateInLastFrame;
        /// <summary>
        /// Both the flag and the stored animation int default to false and 0.
        /// </summary>
        protected bool _restoreAnimatorController;
        protected int _restoreAnimatorCurrAnim;
#endregion

#region char update
        // required to ensure order of update: update inputs only after processing ended on previous frame, and include it after animation layer is updated.
        protected uint _updateBlock;
#endregion

#region events (one time event, intro, Idle, zapped, etc.)
        /// <summary>
        /// An int, not a bool, so it can hold more than two values; it starts at 0.
        /// </summary>
        protected int _noninterruptableState;
#endregion

#region awareness (interest points, look at targets)
        /// <summary>
        /// These fields are private, so derived characters cannot reach the awareness data
        /// directly.
        /// </summary>
        CharInterestPointsAwarenessFactors _awarenessFactors;
        List<DetectedInterestPoint> _interestPoints;
        public InterestPoint defaultInterestPoint;
        protected List<Utils.MovingCollider> _colliders;
        InterestPoint _currInterestPoint;
        float _currInterestPointPickTime;
        /// <summary>
        /// Pick step of 0.5; the last-step time field below is a float starting at 0.
        /// </summary>
        const float c_pickInterestPointTimeStep = 0.5f;
        float _pickInterestPointLastStepTime;
#endregion

#region lookAt events
        /// <summary>
        /// The interrupt speed (5.0) is more than three times the turn speed (1.5).
        /// </summary>
        protected const float c_lookAtTurnSpeed = 1.5f;
        protected const float c_lookAtInterruptSpeed = 5.0f;
        /// <summary>
        /// Both look-around timing floats start at 0.
        /// </summary>
        protected float _lookAroundCheckTime;
        protected float _lookAroundCheckBlockDuration;
#endregion

#region Tired
        /// <summary>
        /// Tired layer index, weight and factor start at 0. The enum field starts at whichever
        /// TIRED_STATE member has the value 0, or at 0 if no member has it.
        /// </summary>
        protected int _tiredLayerIdx;
        protected float _tiredLayerWeight;
        protected float _tired;
        protected TIRED_STATE _tiredState;
        protected float _tiredStateFactor;

        /// <summary>
        /// Private const with the value 8, fixed at compile time.
        /// </summary>
        const int _player_emotional_states_no = 8;
#endregion
#endregion

#region death
        const string c_state_death_crushed = "Death_Crushed";
        protected static int c_state_death_crushed_id;

        public DeathEffect deathEffect;
        /// <summary>
        /// Death is held as an int-valued AnimState and its animation as a float-valued one.
        /// </summary>
        protected global::Utils.AnimState<int> _death;
        global::Utils.AnimState<float> _deathAnim;

        /// <summary>
        /// These initializers act as defaults when the component is added; values saved in the
        /// scene or prefab replace them on load.
        /// </summary>
        public bool disableOnDeath = true;
        /// <summary>
        /// Private and null until an enumerator is stored in it.
        /// </summary>
        IEnumerator DisableRagdollIter;
        public float disableDeathRagdollTimeout = 5.0f;

        /// <summary>
        /// Null whenever no death trigger has been recorded.
        /// </summary>
        protected Collider _currDeathTrigger;
#endregion

#region events (reaction, denied, zapped, etc.)
        /// <summary>
        /// The bounds are unsigned, so priorities cannot go below 0. LOWEST equals MIN (0) and
        /// HIGHEST equals MAX (100).
        /// </summary>
        public const uint C_EVENT_PRIORITY_MIN = 0;
        public const uint C_EVENT_PRIORITY_MAX = 100;

        /// <summary>
        /// The levels rise as 0, 10, 30, 50, 70, 90, 100. Being public const, these values are
        /// copied into any calling code when it is compiled.
        /// </summary>
        public const uint C_EVENT_PRIORITY_LOWEST = 0;
        public const uint C_EVENT_PRIORITY_LOW = 10;
        public const uint C_EVENT_PRIORITY_MEDIUM = 30;
        public const uint C_EVENT_PRIORITY_NORMAL = 50;
        public const uint C_EVENT_PRIORITY_ABOVE_NORMAL = 70;
        public const uint C_EVENT_PRIORITY_HIGH = 90;
        public const uint C_EVENT_PRIORITY_HIGHEST = 100;

#region char states
        /// <summary>
        /// Event state names and ids follow the same private-name, protected-static-id pattern.
        /// </summary>
        const string c_state_one_time_event = "OneTimeEvent";
        protected static int c_state_one_time_event_id;

        const string c_state_zapped = "Zapped";
        protected static int c_state_zapped_id;

        const string c_state_denied = "Denied";
        protected static int c_state_denied_id;

        const string c_state_knockdown = "KnockDown";
        protected static int c_state_knockdown_id;
        const string c_state_crouch_down = "CrouchDown";
        protected static int c_state_crouch_down_id;
        const string c_state_pressed_down = "PressedDown";
        protected static int c_state_pressed_down_id;

        const string c_state_shmahut = "Shmahut";
        protected static int c_state_shmahut_id;

        const string c_state_player_grabbed = "PlayerGrabbed";
        protected static int c_state_player_grabbed_id;
        const string c_state_grab_player = "GrabPlayer";
        protected static int c_state_grab_player_id;

        const string c_state_surprise = "Surprise";
        protected static int c_state_surprise_id;
        const string c_state_surprise_from_above = "SurpriseFromAbove";
        protected static int c_state_surprise_from_above_id;
        const string c_state_surprise_designator = "SurpriseDesignator";
        protected static int c_state_surprise_designator_id;

        const string c_state_shrug = "Shrug";
        protected static int c_state_shrug_id;

        const string c_state_bumped = "Bumped";
        protected static int c_state_bumped_id;
        const string c_state_player_bump = "PlayerBump";
        protected static int c_state_player_bump_id;

        const string c_state_look_behind = "LookBehind";
        protected static int c_state_look_behind_id;

        const string c_state_nudge_forward = "NudgeForward";
        protected static int c_state_nudge_forward_id;
        const string c_state_small_box_denied = "SmallBoxDenied";
        protected static int c_state_small_box_denied_id;

        const string c_state_nudge_backward = "NudgeBackward";
        protected static int c_state_nudge_backward_id;

        const string c_state_land_with_turn = "LandWithTurn";
        protected static int c_state_land_with_turn_id;
        const string c_state_land_with_turn_other_dir = "LandWithTurn_OtherDir";
        protected static int c_state_land_with_turn_other_dir_id;

        const string c_state_bark_surprise = "BarkSurprise";
        protected static int c_state_bark_surprise_id;

        const string c_state_pet_spotted = "PetSpotted";
        protected static int c_state_pet_spotted_id;
        const string c_state_selected_pet = "SelectPet";
        protected static int c_state_selected_pet_id;
        const string c_state_wait_for_pet = "WaitForPet";
        protected static int c_state_wait_for_pet_id;
        const string c_state_pet_arrived = "PetArrived";
        protected static int c_state_pet_arrived_id;
#endregion
        
        /// <summary>
        /// Events use an int AnimState; a separate low-priority event state sits beside it.
        /// </summary>
        protected global::Utils.AnimState<int> _event;
        protected global::Utils.AnimState<int> _eventLowPrio;
        /// <summary>
        /// Zapped and denied are bool-valued AnimStates, apart from the int event states.
        /// </summary>
        protected bool _eventNoninterruptable;
        protected global::Utils.AnimState<bool> _zapped;
        protected global::Utils.AnimState<bool> _denied;

        protected Transform _customEventActor;
        /// <summary>
        /// Unsigned, so it starts at 0, the same value as C_EVENT_PRIORITY_LOWEST.
        /// </summary>
        protected uint _lastEventPriority;

#region one time event
        /// <summary>
        /// Private constant name string.
        /// </summary>
        const string c_ignore_player_trigger_event = "IgnorePlayerTriggerEvent";
        /// <summary>
        /// Private and null until set.
        /// </summary>
        IEnumerator ApplyOneTimeEventIter;
        protected bool _inOneTimeEvent;
#endregion
#endregion

#region idle state
        /// <summary>
        /// One declaration creates two separate float AnimState fields.
        /// </summary>
        global::Utils.AnimState<float> _applyIdleEvent, _currIdleEvent;
        /// <summary>
        /// A weight of 0.001 marks the small threshold kept here for idle events.
        /// </summary>
        const float _minIdleEventWeight = 0.001f;
        bool _playIdleEvent;
        float _playEventTime;
        /// <summary>
        /// Public const value 4, copied into calling code when it is compiled.
        /// </summary>
        public const uint c_idleEventsNo = 4;
        
        /// <summary>
        /// Transition time of 0.333, about one third.
        /// </summary>
        protected const float c_idleEventTransitionTime = 0.333f;

        /// <summary>
        /// Starts at 0 until set.
        /// </summary>
        float _currMaxTimeBetweenIdleEvents;
#endregion

#region events (land, soft land, hard land, fall, jump to fall)
        const string c_state_fall_loop = "FallLoop";
        protected static int c_state_fall_loop_id;
        const string c_state_soft_land = "SoftLand";
        protected static int c_state_soft_land_id;

        const string c_state_hard_land = "HardLand";
        protected static int c_state_hard_land_id;

        const string c_state_slide = "Slide";
        protected static int c_state_slide_id;

        protected global::Utils.AnimState<bool> _startFall;
        protected global::Utils.AnimState<bool> _falling;
        protected global::Utils.AnimState<bool> _startLand;
        protected global::Utils.AnimState<bool> _landing;
        protected global::Utils.AnimState<bool> _hardFall;
        protected global::Utils.AnimState<bool> _startSlide;
        protected global::Utils.AnimState<bool> _sliding;
        /// <summary>
        /// Current and last fall distance are kept as two floats, both 0 at start.
        /// </summary>
        protected float _currFallDistance, _lastFallDistance;
        protected const float _jumpFromFallAllowTime = 0.12f;   // grace time after leaving the ground
        protected bool _fallNoninterruptable;

        /// <summary>
        /// The falling check height (0.01) is five times smaller than the on-ground check height
        /// below.
        /// </summary>
        protected const float c_fallingGroundCheckHeight = 0.01f;
        protected const float c_onGroundCheckHeight = 0.05f;    // this was chosen to make AI not fall off stairs steps when moving down.
        /// <summary>
        /// The step value (0.4) is below the value used during falls (1.0).
        /// </summary>
        protected const float c_aboveGroundStep = 0.4f;
        protected const float c_aboveGroundDuringFalls = 1.0f;
        /// <summary>
        /// A default RaycastHit until a raycast result is stored, so it does not describe a real
        /// hit.
        /// </summary>
        protected RaycastHit _lastGroundTouch;

        /// <summary>
        /// Both start at zero: 0 for the float and Vector3.zero for the movement.
        /// </summary>
        protected float _currFallMovementDecrease;
        protected Vector3 _fallStartMovement;

        /// <summary>
        /// Three floats in one declaration, each starting at 0.
        /// </summary>
        protected float _lastDetectedSlope, _lastSlideTime, _prevSlideDistance;
#endregion
        
#region IK management for interactions and IK aim at targets
        /// <summary>
        /// Private constant with the value 4.
        /// </summary>
        const int ik_targets_no = 4;

        public Transform rightHand, leftHand;

        /// <summary>
        /// The BipedIK is private while the grounder is protected, so subclasses can reach only the
        /// grounder.
        /// </summary>
        BipedIK _bipedIK; 
        protected GrounderBipedIK _grounderIK;
        bool _grounderIKTempDisabled;

        /// <summary>
        /// Both GameObject references are private and null until set.
        /// </summary>
        GameObject _tempRightHandTarget, _tempLeftHandTarget;
        /// <summary>
        /// Hand IK weight speed of 10.
        /// </summary>
        const float c_handIKWeightSpeed = 10.0f;
#endregion

#region interactions
        /// <summary>
        /// Unlike most state names here, the interaction names are protected, so derived classes
        /// can use the strings as well as the ids.
        /// </summary>
        protected const string c_state_interact_start = "InteractStart";
        protected static int c_state_interact_start_id;

        protected const string c_state_interact_loop = "InteractLoop";
        protected static int c_state_interact_loop_id;

        protected const string c_state_interact_exit = "InteractExit";
        protected static int c_state_interact_exit_id;

        protected const string c_state_interact_exit_with_turn = "InteractExitWithTurn";
        protected static int c_state_interact_exit_with_turn_id;

        protected bool _use;
        /// <summary>
        /// Holds a Coroutine handle, which Unity returns from StartCoroutine; it is null when
        /// nothing is stored.
        /// </summary>
        Coroutine _waitingInteraction;
        protected bool _abortInteract;
        protected List<InteractionTrigger> _interactionSites;
        protected InteractionTrigger _activeInteraction;
        /// <summary>
        /// With the default comparer, string keys match ordinally and case-sensitively, and Add
        /// throws on a duplicate key.
        /// </summary>
        protected Dictionary<string, int> _interactionDictionary;

        protected global::Utils.AnimState<bool> _interact;
        protected global::Utils.AnimState<bool> _gotoInteraction;
        protected global::Utils.AnimState<bool> _interactStart;
        protected global::Utils.AnimState<bool> _interactLoop;
        protected global::Utils.AnimState<bool> _interactCancel;
        protected global::Utils.AnimState<bool> _interactExitTurn;

        protected bool _interactMatchTargetDirty;
        /// <summary>
        /// Starts at the INTERACT_STATUS member with the value 0.
        /// </summary>
        protected INTERACT_STATUS _gotoInteractStatus;
        protected Vector3 _startInteractPos;
        /// <summary>
        /// The orientation quaternions in this region start all-zero rather than as identity until
        /// written.
        /// </summary>
        protected Quaternion _startInteractOrientation;
        protected bool _facingInteract, _forwardFacingStartInteract, _forwardFacingLoopInteract;
        
        /// <summary>
        /// Starts at the INTERACTING_DISTANCE member with the value 0.
        /// </summary>
        protected INTERACTING_DISTANCE _interactingDistance;

        protected Transform _interactStartTransform;
        protected Quaternion _exitInteractOrientation;
        protected Vector3 _exitInteractPosition;
        protected Vector3 _charInteractPos;
        protected Quaternion _charInteractOrientation;
        protected Quaternion _resumeFromInteractOrientation;

        protected ArriveToInteractEvent ArriveToInteractEventHandler;
        protected ExitFromInteractEvent ExitFromInteractEventHandler;
        bool _arrivedFromInteractDirty;

        /// <summary>
        /// MatchTargetWeightMask is a Unity struct, so the field starts at its default value.
        /// </summary>
        protected MatchTargetWeightMask _interactMatchTargetWeightMask;

        protected bool _duringGotoInteraction;
#endregion

#region item slot
        const string c_state_item_aim_pose = "ItemAimPose";
        /// <summary>
        /// This id has no modifier, so unlike the other state ids it is private and not visible to
        /// subclasses.
        /// </summary>
        static int c_state_item_aim_pose_id;

        protected ItemInventory _itemInventory;
        protected CharacterItemSlot _activeItemSlot;
        protected bool _interruptItem;
        protected bool _itemLayerAllowedByAnim;
        /// <summary>
        /// Item layer index, weight and aim factor all start at 0.
        /// </summary>
        protected int _itemLayerIdx;
        protected float _itemLayerWeight;
        protected float _aimFactor;
#endregion

#region jump
        protected global::Utils.AnimState<bool> _jump;
        protected global::Utils.AnimState<int> _jumpState;

        protected global::Utils.AnimState<float> _fallFromJump;
        /// <summary>
        /// Stored as an int and starts at 0.
        /// </summary>
        protected int _priorToJumpMove;
        /// <summary>
        /// Jump-to-fall speed of 20.
        /// </summary>
        const float c_jumpToFallSpeed = 20f;

        protected float _airControlFactor;

        /// <summary>
        /// Two independent flags; nothing in these declarations keeps them from both being true.
        /// </summary>
        protected bool _jumpNoninterruptable;
        protected bool _jumpInterruptable;
#endregion

#region ledges
        const string c_state_ledge_jumptograb = "Ledge_JumpToGrab";
        protected static int c_state_ledge_jumptograb_id;

        const string c_state_ledge_jumptograb_onplace = "Ledge_JumpToGrab_OnPlace";
        protected static int c_state_ledge_jumptograb_onplace_id;

        const string c_state_ledge_godowntograb = "Ledge_GoDownToGrab";
        protected static int c_state_ledge_godowntograb_id;

        const string c_state_ledge_hanging = "Ledge_Hanging";
        protected static int c_state_ledge_hanging_id;

        const string c_state_ledge_hanging_look_back = "Ledge_Hanging_LookBack";
        protected static int c_state_ledge_hanging_look_back_id;
        const string c_state_ledge_hanging_look_forward = "Ledge_Hanging_LookForward";
        protected static int c_state_ledge_hanging_look_forward_id;
        const string c_state_ledge_hanging_look_backloop = "Ledge_Hanging_LookBackLoop";
        protected static int c_state_ledge_hanging_look_backloop_id;

        const string c_state_ledge_hanginggoup = "Ledge_HangingGoUp";
        protected static int c_state_ledge_hanginggoup_id;
        const string c_state_ledge_hangingtrygoup = "Ledge_HangingTryGoUp";
        protected static int c_state_ledge_hangingtrygoup_id;
        const string c_state_ledge_hanginggodown = "Ledge_HangingGoDown";
        protected static int c_state_ledge_hanginggodown_id;

        const string c_state_ledge_climbmiddle = "Ledge_ClimbMiddle";
        protected static int c_state_ledge_climbmiddle_id;

        const string c_state_ledge_climblow = "Ledge_ClimbLow";
        protected static int c_state_ledge_climblow_id;
        const string c_state_ledge_climblow_deny = "Ledge_ClimbLowDeny";
        protected static int c_state_ledge_climblow_deny_id;

        const string c_state_ledge_grabfromfall = "Ledge_GrabFromFall";
        protected static int c_state_ledge_grabfromfall_id;

        protected global::Utils.AnimState<int> _ledgeClimb;
        /// <summary>
        /// Ledge grabber type, jump distance, prepare-grab and small-box climb values are float
        /// AnimStates, whereas the climb itself is an int AnimState.
        /// </summary>
        protected global::Utils.AnimState<float> _ledgeGrabberType;
        protected global::Utils.AnimState<float> _ledgeJumpDistance;
        protected global::Utils.AnimState<float> _prepareLedgeGrab;
        protected global::Utils.AnimState<float> _smallBoxClimb;

        protected const float c_ledgeGrabberWallCheckVertDistance = 1.0f;   // min distance between ledge and hit point to assume there is a wall between hit point and ledge
        protected const float c_ledgeGrabberWallCheckHorizDistance = 0.15f;
        
        /// <summary>
        /// Default of 0.1, replaced by any value saved in the scene or prefab.
        /// </summary>
        public float vertDistPrepareGrabFromJumpMin = 0.1f;
        protected Transform _fallFromLedgeGrabber;
        /// <summary>
        /// Private prepare-grab speed of 5.
        /// </summary>
        const float _prepareLedgeGrabSpeed = 5.0f;
        protected Vector3 _climbSmallBoxPos;

        /// <summary>
        /// Four separate ledge flags, all false at start.
        /// </summary>
        protected bool _ledgesNoninterruptable;
        protected bool _ledgeGrabInterruptable;
        protected bool _ledgeFallInterruptable;
        protected bool _ledgeClimbupInterruptable;
        bool _grabLedgePlayed;
        /// <summary>
        /// Null until a list is assigned.
        /// </summary>
        protected List<Transform> _ledgeGrabbers;
        protected Transform _targetLedgeGrabber;

        // ledge animations
        protected bool _ledgeMatchTarget;
        protected int _ledgeMatchTargetAnim;
        /// <summary>
        /// Start and end floats for ledge target matching, both 0 until set.
        /// </summary>
        protected float _ledgeMatchTargetStart, _ledgeMatchTargetEnd;
        protected Vector3 _ledgeMatchTargetPos, _ledgeMatchTargetBias;
        /// <summary>
        /// AvatarTarget is a Unity enum; the field starts at Root, its zero value.
        /// </summary>
        protected AvatarTarget _ledgeAvatarTarget;

        protected bool _jumpToLedgeLeftGround;
#endregion

#region look at target
        /// <summary>
        /// Same numeric ladder as the event priorities, but kept as separate constants so the two
        /// scales can change independently.
        /// </summary>
        public const uint C_LOOKATTARGET_PRIORITY_MIN = 0;
        public const uint C_LOOKATTARGET_PRIORITY_MAX = 100;

        public const uint C_LOOKATTARGET_PRIORITY_LOWEST = 0;
        public const uint C_LOOKATTARGET_PRIORITY_LOW = 10;
        public const uint C_LOOKATTARGET_PRIORITY_MEDIUM = 30;
        public const uint C_LOOKATTARGET_PRIORITY_NORMAL = 50;
        public const uint C_LOOKATTARGET_PRIORITY_ABOVE_NORMAL = 70;
        public const uint C_LOOKATTARGET_PRIORITY_HIGH = 90;
        public const uint C_LOOKATTARGET_PRIORITY_HIGHEST = 100;

        /// <summary>
        /// Both look-at AnimStates are float-valued.
        /// </summary>
        protected global::Utils.AnimState<float> _useLookAtAnim;   // continuous floating point state update to interpolate between animations
        protected global::Utils.AnimState<float> _lookAtAnim;   // continuous floating point state update to interpolate between animations
        
        protected float _lookAtTargetDesiredAnim;

        /// <summary>
        /// Four separate GameObject references, all null at start.
        /// </summary>
        protected GameObject _lookAtTarget, _pendingLookAtTarget, _currPendingLookAtTarget, _pendingLookAtTargetCopy;
        const string c_state_lookat = "LookAt";
        protected static int c_state_lookat_id;

        /// <summary>
        /// Unsigned and 0 at start, equal to C_LOOKATTARGET_PRIORITY_LOWEST.
        /// </summary>
        protected uint _lookAtTargetPriority;
        protected bool _shuffleToLookAt;
        protected float _shuffleTurnSpeed;

        /// <summary>
        /// These fields mirror the current look-at fields one for one: target, weight, priority,
        /// shuffle flag and turn speed.
        /// </summary>
        protected GameObject _prevLookAtTarget;
        protected float _prevLookAtTargetWeight;
        protected uint _prevLookAtTargetPriority;
        protected bool _prevShuffleToLookAt;
        protected float _prevShuffleTurnSpeed;
        protected GameObject _lookAtTemporaryInterpolateObject;
        protected bool _duringLookAtTargetInterpolation;

        protected bool _useLookAtIK;
        /// <summary>
        /// Protected LookAtIK, while the CCDIK below is public and so assigned in the Inspector.
        /// </summary>
        protected LookAtIK _lookAtIK;
        public CCDIK lookAtCCDIK;   // character specific manual correction if needed
        /// <summary>
        /// Max, current and factor weights all start at 0.
        /// </summary>
        protected float _maxLookAtIKWeight, _currLookAtIKWeight, _lookAtIKWeightFactor;
        /// <summary>
        /// The weight-blend and weight-out enumerators are private and null until stored.
        /// </summary>
        IEnumerator WeightBlendLookAtIter;
        protected bool _pauseWeightBlendLookAt;
        IEnumerator WeightOutLookAtIter;
#endregion

#region movement (horizontal, vertical, angular)
        /// <summary>
        /// Horizontal, signed horizontal and vertical input, and movement, are int AnimStates;
        /// speed, foot and stop values are float AnimStates.
        /// </summary>
        protected global::Utils.AnimState<int> _horizontalInputState;
        protected global::Utils.AnimState<int> _signedHorizInputState;
        protected global::Utils.AnimState<int> _verticalInputState;
        protected global::Utils.AnimState<int> _movement;
        protected global::Utils.AnimState<float> _forwardFoot;
        protected global::Utils.AnimState<float> _stopFromWalk;
        /// <summary>
        /// A plain float, held apart from the AnimState speed fields.
        /// </summary>
        protected float _currHorizontalSpeed;
        protected global::Utils.AnimState<float> _movementSpeed;
        protected global::Utils.AnimState<float> _absMovementSpeed;
        protected global::Utils.AnimState<bool> _turn;
        protected global::Utils.AnimState<bool> _crouch;
        protected bool _prevCrouch;
        protected global::Utils.AnimState<float> _animEventsBlend;

        /// <summary>
        /// Compile-time false; a protected const cannot be changed per instance.
        /// </summary>
        protected const bool _defaultRunMode = false;
        /// <summary>
        /// Raw input floats and the run-mode flag start at 0 and false.
        /// </summary>
        protected float _horizontalInput;
        protected bool _horizontalInputRunMode;
        protected float _verticalInput;

        /// <summary>
        /// The stop-run threshold (1.5) is a little over twice the stop-walk threshold (0.7).
        /// </summary>
        protected const float c_minSpeedForStopWalk = 0.7f;  // speed:1
        protected const float c_minSpeedForStopRun = 1.5f;  // speed:2

        // char speed smoothness (between horiz input state and animator state) is a function of animation speed (faster animation means smaller smoothness)
        protected float c_horizSpeedSmoothBasedOnAnimatorSpeed;
        /// <summary>
        /// Starts at 0.
        /// </summary>
        protected float _movementSpeedAtNoHorizInput;

        /// <summary>
        /// Private float, 0 until set.
        /// </summary>
        float _moveCharFallGroundTolerance;

        protected float _airReductionStartTime;

        /// <summary>
        /// Platform transform, rigidbody and surface properties are null when no platform is
        /// stored.
        /// </summary>
        protected Transform _currPlatform;
        protected Rigidbody _currPlatformRigidbody;
        protected SurfaceProperties _currPlatformProperties;
        protected SurfaceProperties _lastKnownPlatformProperties;
        /// <summary>
        /// Three Vector3 values, each Vector3.zero until written.
        /// </summary>
        protected Vector3 _currPlatformPrevPos, _currPlatformMove, _currPlatformInertia;
        protected GameObject _groundTouchGizmo;
        protected Rigidbody _groundTouchGizmoRigidBody;
        /// <summary>
        /// Being below one, any value scaled by it shrinks: 1.0 becomes 0.9, and again 0.81.
        /// </summary>
        const float _platformInertiaFactor = 0.9f;
#endregion

#region selection
        // advance switches:
        protected bool _selected;
        /// <summary>
        /// Selected layer index and weight start at 0.
        /// </summary>
        protected int _selectedLayerIdx;
        protected float _selectedLayerWeight;
        /// <summary>
        /// Both links point to another controller of this same base type. The master is protected;
        /// the child is private.
        /// </summary>
        protected CommonCharController _master;
        CommonCharController _child;
        /// <summary>
        /// Public float with no initializer, so it is 0 unless set in the Inspector.
        /// </summary>
        public float lookAtMasterDistanceThreshold;
#endregion

#region animations
        protected global::Utils.AnimState<float> _shuffleSpeed;
        protected global::Utils.AnimState<int> _stopWall;
        protected bool _stopWallNoninterruptable;
        /// <summary>
        /// Private match position and collision point, both Vector3.zero until written.
        /// </summary>
        Vector3 _stopWallMatchPos, _stopWallMatchColPoint;
        protected bool _wallCollided;
        protected bool _wallCollideFromJump;
        /// <summary>
        /// Last used stop-wall distance and height start at 0.
        /// </summary>
        protected float _lastUsedStopWallDistance, _lastUsedStopWallHeight;
        protected bool _smallBoxWall;
        protected float _smallBoxHeightBias;
        protected bool _useWallAnim;
        /// <summary>
        /// A default RaycastHit until a wall ray result is stored.
        /// </summary>
        protected RaycastHit _hitPointRayWall;
        protected bool _duringStopWallMatchTarget;
        protected float _stopWallMatchTargetStart;
#endregion
        /// <summary>
        /// Every non-abstract subclass must override all the abstract members below.
        /// </summary>
        protected abstract void SetupPerCharTypeConsts();
        public abstract void Spawn();
        /// <summary>
        /// The enter and exit handlers receive the Animator, the AnimatorStateInfo and the layer
        /// index.
        /// </summary>
        protected abstract void AnimEnterEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);
        protected abstract void AnimExitEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);
        /// <summary>
        /// The OnAnimatorMove_ and Update_ hooks return bool, so each caller gets a result it can
        /// branch on.
        /// </summary>
        protected abstract bool OnAnimatorMove_Fall();
        protected abstract void _ApplyCurrentSlopeSlide();
        protected abstract void _ApplyLastSlopeSlide();
        protected abstract bool OnAnimatorMove_Interact();
        protected abstract bool Update_Jump();
        protected abstract bool OnAnimatorMove_Jump();
        protected abstract bool Update_Ledges();
        protected abstract bool OnAnimatorMove_Ledges();
        /// <summary>
        /// The caller chooses through the argument whether backwards movement is allowed.
        /// </summary>
        protected abstract void _UpdateMovementSpeedFromHorizontalSpeed(bool allowBackwards);
        /// <summary>
        /// A call that omits the argument passes true. C# takes the default from the declaration
        /// the call is resolved against, so an override with a different default only changes calls
        /// made through the subclass type.
        /// </summary>
        protected abstract void _ApplyCurrentPlatformInertia(bool onHeight = true);
        protected abstract bool OnAnimatorMove_Wall();
    }
}
