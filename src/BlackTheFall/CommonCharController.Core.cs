/*
 * Holds the shared tuning values and the core lifecycle of a character that is driven by a Unity
 * Animator and a Rigidbody. Awake reads the collider's default size and the default animator
 * controller, builds the animator state hashes, hooks up the trigger events and runs each
 * feature's setup. ResetCharState returns the animator, colliders, triggers and a fixed list of
 * feature areas to their starting state, and only after that call do Update and FixedUpdate do any
 * work. FixedUpdate puts a swapped-out animator controller back once the tracked layer-0 state
 * changes, runs the per-feature fixed steps, then smooths the movement of that step into
 * _lastMoveVector. _charPos and _charRotation hold the intended pose, which the move and rotate
 * helpers push into the Rigidbody.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using RootMotion.FinalIK;

namespace BlackTheFall
{
	public abstract partial class CommonCharController : MonoBehaviour
	{
        public bool actorShakesGrass = true;
        public float actorShakeRadius = 2.0f;
        public float actorShakeAmplitude = 1.0f;
        public float travelToShakeGrass = 0.1f;
        public float speedToShakeGrass = 0.1f;

        public float actorStopSpeed = 1.0f;

        /// <summary>
        /// Intended rotation, kept in step by _RotateCharacter and SetCharOrientation and returned
        /// by GetCharOrientation instead of reading the transform.
        /// </summary>
        protected Quaternion _charRotation = Quaternion.identity;

        // Physical (CHAR_STATE_PHYSICAL)
        protected bool _isRagdoll = true;
        protected bool _hasMovingColliders = true;

        // Tired (CHAR_STATE_TIRED)
        public float tiredTransitionThreshold = 0.5f;
        public float tiredThreshold = 1;
        public float veryTiredTransitionThreashold = 1.5f;
        public float veryTiredThreashold = 2;
        public float maxTiredThreashold = 5;
        public float increaseTiredSpeed = 0.3f;
        public float increaseTiredTransitionSpeed = 0.1f;
        public float increaseVeryTiredSpeed = 0.5f;
        public float increaseVeryTiredTransitionSpeed = 0.3f;
        public float decreaseTiredSpeed = 0.2f;
        public float decreaseTiredTransitionSpeed = 0.3f;
        public float decreaseVeryTiredSpeed = 0.1f;
        public float decreaseVeryTiredTransitionSpeed = 0.3f;

        // Emotional States (CHAR_STATE_EMOTIONAL)
        protected bool[] _emotionalStates = new bool[_player_emotional_states_no];
        /// <summary>
        /// Parallel to _emotionalStates: each index is one emotional state, holding its animator
        /// layer index and its current layer weight.
        /// </summary>
        protected int[] _emotionalStateLayerIdx = new int[_player_emotional_states_no];
        protected float[] _emotionalStateLayerWeight = new float[_player_emotional_states_no];
        /// <summary>
        /// Eight literal entries that share the emotional-state index with the arrays above, so the
        /// code indexing them needs _player_emotional_states_no to be no more than eight.
        /// </summary>
        protected float[] _emotionalStateLayerWeightChangeSpeed = new
            float[] { 2.0f, 2.0f, 2.0f, 2.0f, 2.0f, 2.0f, 2.0f, 2.0f };

        // Death (CHAR_STATE_DEATH)
        public float ragdollCrushedMultiplier = 1.0f;
        public float deathFallDistance = 5.0f;
        public float drownWaterDepth = 0.5f;
        protected PlayerDeathTrigger.DEATH_TRIGGER_TYPE _currDeathTriggerType =
            PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic;
        
        // Event Selection (CHAR_EVENT_SELECTION)
        // Idle event
        public float minTimeBetweenIdleEvents = 3.0f;
        public float maxTimeBetweenIdleEvents = 10.0f;
        public float idleEventProbability = 0.05f;
        public float idleEventProbabilityDelay = 0.7f;
        public float[] idleEventsProbabilities = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };

        // Fall (CHAR_STATE_FALL)
        protected
            bool _startFallFromMovement = true;
        protected float c_fallDetectionHeight = 0.3f;
        public float groundCheckHorizDistFactor = 0.8f;
        public float stepUpSpeed_Walk = 0.8f;
        public float stepUpSpeed_Run = 4.0f;
        protected float _snapToGroundThreshold = 1.0f;
        protected float _wallColliderFromJumpTime = float.MaxValue;
        protected float c_fallRunMovementDecrease = 4.0f;
        protected float c_fallWalkMovementDecrease = 1.5f;
        public float fallLandSoundEventMinDistance = 1.1f;
        protected float _fallingStartTime = float.MaxValue;

        public float hardFallDistance = 4.0f;

        // slide
        public float slideVelocityMultiplier = 1.0f;
        public float slideStartAngleMultiplier = 1.0f;
        public float slideNoMoveAngleMultiplier = 1.0f;
        public float slideInertiaTimeMultiplier = 1.0f;
        public float slideInertiaFactorMultiplier = 1.0f;
        public float moveAgainstSlideTime = 1.0f;
        private float _slideAnimStartTime = float.MaxValue;

        // LookAt (CHAR_STATE_AWARENESS)
        protected IKSolverLimb[] _ikSolvers = new IKSolverLimb[ik_targets_no];
        /// <summary>
        /// Parallel to _ikSolvers: one slot per IK target index, up to ik_targets_no.
        /// </summary>
        protected Transform[] _ikTargets = new Transform[ik_targets_no];
        protected float[] _ikWeights = new float[ik_targets_no];

        // Interaction (CHAR_STATE_INTERACT)

        // Resume from Interaction
        protected Vector3 _resumeFromInteractPos = new Vector3(float.MaxValue, 0.0f, 0.0f);
        protected float _interactMatchTargetEndTime = float.MaxValue;   // exit time in order to complete the matchtarget

        // Item (CHAR_STATE_ITEM)
        protected float _itemLayerWeightChangeSpeed = 4.0f;

        // Jump (CHAR_STATE_JUMP)
        
        // Air control
        protected float _airControlWalkIncreaseFactor = 5.0f;
	    protected float _airControlWalkDecreaseFactor = 5.0f;
	    protected float _airControlRunIncreaseFactor = 5.0f;
	    protected float _airControlRunDecreaseFactor = 5.0f;
	    protected float _minAirControlWalkFactor = 0.4f;
	    protected float _maxAirControlWalkFactor = 1.4f;
	    protected float _minAirControlRunFactor = 0.6f;
	    protected float _maxAirControlRunFactor = 1.1f;

        private float _jumpFallFixedTolerance = 0.3f;
        private float _jumpFallTimeTolerance = 1.0f;

        // Ledge (CHAR_STATE_LEDGE)
        public float minLedgeGroundHeightToHanging = 2.0f;

        // jump down
        protected float[] c_jumpDownHeights = new float[] { -0.2f, 0.5f };

        // jump up
        public float[] ledgeJumpUpHeights = new float[] { 0.5f, 1.2f, 2.5f, 3.1f };

        public float ledgeJumpDistance = 1.0f;
        public float ledgeRunJumpDistance = 1.2f;
        public float ledgeDynamicJumpDistance = 2.0f;
        public float ledgeLongJumpDistance = 3.0f;
        public float ledgeRunLongJumpDistance = 4.0f;
        public float ledgeGoDownDistance = 1.0f;

        public float ledgeHangingGoDownDuration = 1.833f;

        // grab from fall
        public float horizDistToGrabFromFall = 0.5f;
        public float vertDistToGrabFromFallMin = 1.5f;
        public float vertDistToGrabFromFallMax = 2.2f;
        public float horizDistPrepareGrabFromFall = 1.0f;
        public float vertDistPrepareGrabFromFallMin = -2.0f;
        public float vertDistPrepareGrabFromFallMax = 2.0f;

        // grab from jump
        public float horizDistToGrabFromJump = 0.5f;
        public float horizDistPrepareGrabFromJump = 2.0f;
        public float vertDistToGrabFromJumpMin = 1.5f;
        public float vertDistToGrabFromJumpMax = 2.1f;
        public float vertDistPrepareGrabFromJumpMax = 2.1f;

        protected float wallJumpCollisionCanGrabDuration = 0.1f;

        public float maxGrabFallDistance = 8.0f;
        public float distToSmallBoxClimbFromIdle = 0.3f;
        public float distToSmallBoxClimbFromMovement = 0.3f;

        protected ANIM_LEDGE_TYPE _forcedLedgeGrabberType = ANIM_LEDGE_TYPE.UNKNOWN;

        public float ledgeGoDownPrepareDistance = 0.3f;

        // LookAt (CHAR_STATE_LOOKAT)
        protected float c_angleLookAtForwardAnim = 15.0f;
        protected float c_angleLookAtVerticalAnim = 55.0f;
        protected float c_lookAtAnimBlendSpeed = 2.0f;
        protected float _changeLookAtTargetsAngularSpeed = 180.0f;

        public float lookAtClampMin = 65.0f;
        public float lookAtClampMax = 85.0f;
        public float lookAtClampSpeed = 5.0f;

        public float lookAtMaxAngle =35.0f;
        public float lookAtMinAngle = 180.0f;

        // Crouch (CHAR_STATE_MOVEMENT)
        public float crouchColliderHeight = 1;
        
        // Movement (CHAR_STATE_MOVEMENT)
        protected Vector3 _prevPos = new Vector3(float.MaxValue, 0.0f, 0.0f);
        /// <summary>
        /// Smoothed per-fixed-step displacement, built in FixedUpdate and cleared on teleport or
        /// while the animator is disabled.
        /// </summary>
        protected Vector3 _lastMoveVector = new Vector3(0, 0, 0);
        public float horizontalSpeedSmoothVelocity = 2.5f;

        // animator speed
        protected float c_runAnimatorSpeedIncrease = 0.5f;
        protected float c_runAnimatorMaxSpeedIncreaseVelocity = 4.0f;
        protected float c_runAnimatorSpeedDecreaseVelocity = 10.0f;

        protected float _timeToEnterStopWalk = 0.05f;
        protected float _timeSinceNoHorizInput = float.MaxValue;
        protected float _movementAnimatorSpeed = 1.0f;

        // air friction
        public float airFriction = 0.2f;
        protected float _maxInertiaDistance = 0.11666667f;
        /// <summary>
        /// The 5 is only the starting capacity; the list can still grow past it.
        /// </summary>
        protected List<Rigidbody> _currPlatformRigidbodies = new List<Rigidbody>(5);

        // weight
        public float weightForce = 100.0f;
        public float landMinWeightForce = 300.0f;
        public float landMaxWeightForce = 500.0f;
        public float landMinWeightDistance = 1.0f;
        public float landMaxWeightDistance = 4.0f;
        public float jumpPushWeightForce = 300;
        protected Vector3 _currPlatformWeightNormal = Vector3.up;
        protected float _selectedLayerWeightChangeSpeed = 4.0f;

        // shuffle selection
        public float shuffleFullSpeedAngle = 25;
        public float shuffleSpeedMaxGain = 2;
        public float shuffleSlowdownSpeed = 2;
        public float difToShuffleTolerance = 2;
        
        protected float distWallMatchTarget = 0.4f;
        protected float distWallStopBack = 0.2f;
        protected float distWallStopTolerance = 0.15f;
        protected float distWallStopBackTolerance = 0.15f;
        protected float distWallStopBack_Turn = 0.4f;
        protected float distWallStopBack_Turn_Run = 0.6f;
        protected float distWallStopFall = 0.4f;
        protected float distWallStopJump = 0.55f;
        protected float distWallStopJump_Above = 0.3f;  // used for platforms above the character's head height
        protected float distWallStopJump_Above_HeightFactor = 0.7f;
        protected float distWallStopWalk = 0.35f;
        protected float distWallStopWalk_Bellow = 0.35f;
        protected float distWallStopRun = 0.35f;
        protected float distWallStopRun_Bellow = 0.35f;
        protected float distWallStopCrouch = 0.35f;
        protected float distWallMatchTargetCrouch = 0.35f;

        protected float heightFactorNormalWall = 1.0f;
        protected float wallCheckPlatformMinWidth = 0.15f;	// checks if there is a platform to climb relative to character width
        protected float wallCheckMinHeight = 0.4f;	        // checks if there is a platform to climb relative to character height
        protected float heightFactorAboveWall = 1.0f;
        protected float heightSmallWall = 1.0f;
        protected float heightSmallerWall = 0.8f;
        protected float c_moveFromWallSpeed = 2;
        protected float _startWallCollisionTime = float.MaxValue;

        /// <summary>
        /// Stores the target in _charPos before calling MovePosition, because the Rigidbody only
        /// reaches it during the physics step; until then GetCharPos and the FixedUpdate smoothing
        /// read the cached value, not the transform.
        /// </summary>
        protected virtual void _MoveCharacter(Vector3 pos)
        {
            _charPos = pos;
            rigidBody.MovePosition(_charPos);
        }

        /// <summary>
        /// Same pattern as _MoveCharacter: the cached rotation is updated at once, while the
        /// Rigidbody turns during the physics step.
        /// </summary>
        protected virtual void _RotateCharacter(Quaternion rot)
        {
            _charRotation = rot;
            rigidBody.MoveRotation(rot);
        }

        /// <summary>
        /// Empty in this class; ResetCharState calls it with true, so any override decides what
        /// re-enabling collision means for that character type.
        /// </summary>
        protected virtual void _EnableCharCollision(bool enable)
        {
        }

        /// <summary>
        /// Teleport: the transform is set directly so the new position shows at once, and _prevPos
        /// and _lastMoveVector are reset so the jump does not count as movement. Without this, a
        /// 10-unit jump would add 0.3 * 10 = 3 units to _lastMoveVector before the clamp in
        /// FixedUpdate.
        /// </summary>
        public virtual void SetCharPos(Vector3 pos)
        {
            _charPos = pos;
            _prevPos = pos;
            _lastMoveVector = new Vector3(0, 0, 0);
            _transform.position = pos;
            rigidBody.MovePosition(_charPos);
        }

        /// <summary>
        /// Returns the intended position, which can be ahead of transform.position until the
        /// Rigidbody finishes the move.
        /// </summary>
        public virtual Vector3 GetCharPos()
        {
            return _charPos;
        }

        public virtual Quaternion GetCharOrientation()
        {
            return _charRotation;
        }

        /// <summary>
        /// Unlike _RotateCharacter, this also writes the transform so the new facing shows before
        /// the next physics step.
        /// </summary>
        public virtual void SetCharOrientation(Quaternion rot)
        {
            _charRotation = rot;
            _transform.rotation = rot;
            rigidBody.MoveRotation(_charRotation);
        }

        /// <summary>
        /// A capsule gives its radius, a box gives its full z size, and when charCapsule is neither
        /// (or is missing) the fixed 0.2 is used.
        /// </summary>
        public virtual float GetCharWidth()
        {
            CapsuleCollider capsule = charCapsule as CapsuleCollider;
            if (capsule)
            {
                return capsule.radius;
            }
            BoxCollider box = charCapsule as BoxCollider;
            if (box)
            {
                return box.size.z;
            }
            return 0.2f;
        }

        /// <summary>
        /// Falls back to the height captured in _Awake_Common, which is 2 when there was no capsule
        /// or box at Awake.
        /// </summary>
        public virtual float GetCharHeight()
        {
            if (charCapsule)
            {
                CapsuleCollider capsule = charCapsule as CapsuleCollider;
                if (capsule)
                {
                    return capsule.height;
                }
                BoxCollider box = charCapsule as BoxCollider;
                if (box)
                {
                    return box.size.y;
                }
            }
            return _normalCapsuleHeight;
        }

        public CharacterSounds CharSounds
        {
            get { return _charSounds; }
        }

        /// <summary>
        /// Captures the collider's default height and center y (2 and 1 when there is no capsule or
        /// box) so later code can go back to the standing size. It also keeps the starting
        /// controller as both the current and the default, so ResetCharState can tell when a
        /// different one has been swapped in.
        /// </summary>
        protected void _Awake_Common()
		{
            _transform = transform;

            _normalCapsuleHeight = 2;
            _normalCapsuleHeightBias = 1;
            if (charCapsule)
            {
                CapsuleCollider capsule = charCapsule as CapsuleCollider;
                if (capsule)
                {
                    _normalCapsuleHeight = capsule.height;
                    _normalCapsuleHeightBias = capsule.center.y;
                }
                else
                {
                    BoxCollider box = charCapsule as BoxCollider;
                    if (box)
                    {
                        _normalCapsuleHeight = box.size.y;
                        _normalCapsuleHeightBias = box.center.y;
                    }
                }
            }

            // Both fields start as the same controller; AssignAnimatorController later changes
            // only _animatorController.
            _animatorController = _defaultAnimatorController = animator.runtimeAnimatorController;

            _charSounds = GetComponentInChildren<CharacterSounds>();

            _Awake_IK();

            RegisterEvents();
            // Builds the state-name hashes compared against animator state info, for example in
            // IsInIdle.
            InitStateNames();
            _UpdateHeadTargetPos();

            SetupPerCharTypeConsts();

            _Awake_Selected();
		}

		/// <summary>
		/// Overrides should still reach _Awake_Common, which the rest of the class needs to have
		/// run.
		/// </summary>
		protected virtual void Awake()
		{
            _Awake_Common();
        }

        /// <summary>
        /// Removes the handlers added in RegisterEvents, so the trigger components no longer hold
        /// delegates into this destroyed object.
        /// </summary>
        protected virtual void OnDestroy()
		{
            UnregisterEvents();
		}

        /// <summary>
        /// Each trigger is optional; the Unity null check skips any that is not assigned.
        /// </summary>
        protected virtual void RegisterEvents()
        {
            if (largeProximityTrigger)
            {
                largeProximityTrigger.PlayerProximityEventHandler += PlayerLargeProximityEventHandler;
            }
            if (proximityTrigger)
            {
                proximityTrigger.PlayerProximityEventHandler += PlayerProximityEventHandler;
            }
            if (playerTrigger)
            {
                playerTrigger.PlayerTriggerEventHandler += PlayerTriggerEvent;
            }
            if (collisionTrigger)
            {
                collisionTrigger.PlayerCollisionEventHandler += PlayerCollisionEventHandler;
            }
        }

        /// <summary>
        /// Must remove exactly the same handlers that RegisterEvents added, or the triggers keep
        /// calling into this object.
        /// </summary>
        protected virtual void UnregisterEvents()
        {
            if (largeProximityTrigger)
            {
                largeProximityTrigger.PlayerProximityEventHandler -= PlayerLargeProximityEventHandler;
            }
            if (proximityTrigger)
            {
                proximityTrigger.PlayerProximityEventHandler -= PlayerProximityEventHandler;
            }
            if (playerTrigger)
            {
                playerTrigger.PlayerTriggerEventHandler -= PlayerTriggerEvent;
            }
            if (collisionTrigger)
            {
                collisionTrigger.PlayerCollisionEventHandler -= PlayerCollisionEventHandler;
            }
        }

        /// <summary>
        /// With onlyAnimator true, collision, the trigger objects, the marker and the death effect
        /// or ragdoll are left alone, and the flag is passed on to the feature resets that accept
        /// it. Zeroing _noninterruptableState drops any open SetStateAsNoninterruptable counts,
        /// whether or not they were balanced.
        /// </summary>
        protected virtual void ResetCharState(bool onlyAnimator = false)
        {
            animator.speed = 1;
            _movementAnimatorSpeed = 1;
            _noninterruptableState = 0;
            _restoreAnimatorController = false;

            if (!onlyAnimator)
            {
                _EnableCharCollision(true);
                if (playerTrigger)
                {
                    playerTrigger.gameObject.SetActive(true);
                }
                if (proximityTrigger)
                {
                    proximityTrigger.gameObject.SetActive(true);
                }
                if (largeProximityTrigger)
                {
                    largeProximityTrigger.gameObject.SetActive(true);
                }
                if (marker)
                {
                    marker.gameObject.SetActive(true);
                }
                // If the death effect handles the return to ALIVE itself, the ragdoll is not
                // switched off here; otherwise EnableRagdoll(false) is called.
                var reseted = false;
                if (deathEffect)
                {
                    reseted = deathEffect.ActivateEffect(ANIM_DEATH.ALIVE, new Vector3(0,0,0));
                }
                if (!reseted)
                {
                    EnableRagdoll(false);
                }
            }

            // Stays set until cleared elsewhere; _FixedUpdate_Cloth waits for it to be false
            // before turning cloth back on.
            _duringResetAnimator = true;
            if (animator)
            {
                _InterruptMatchTarget(false);

                // A swapped controller goes back to the default through
                // AssignAnimatorController(null), which also rebinds the event handlers; when the
                // default is already in place, only the rebinding is needed.
                if (animator.runtimeAnimatorController != _defaultAnimatorController)
                {
                    AssignAnimatorController(null);
                }
                else
                {
                    OnRestoreAnimatorState();
                }

                // Plays the reset state by name on layer 0, whatever the layer is running at the
                // moment.
                animator.Play(c_state_reset, 0);
            }

            _ResetCharState_Interaction(onlyAnimator);
            _ResetCharState_Movement(onlyAnimator);
            _ResetCharState_Fall();
            _ResetCharState_Jump();
            _ResetCharState_Death(onlyAnimator);
            _ResetCharState_Awareness(onlyAnimator);
            _ResetCharState_Events();
            _ResetCharState_Tired();
            _ResetCharState_EmotionalState();
            _ResetCharState_Item(onlyAnimator);
            _ResetCharState_Wall();
            _ResetCharState_Ledges(onlyAnimator);
            _ResetCharState_IK();
            _ResetCharState_LookAt();
            _ResetCharState_Selection();

            ResetCloth();

            // Until this first runs, _BaseUpdate and FixedUpdate return at once.
            _charInitiated = true;
            _updateBlock = 0;
            _restoreAnimStateInLastFrame = false;
        }

        /// <summary>
        /// An animator-only reset: ResetCharState(true) leaves collision, triggers, marker and
        /// ragdoll untouched, then the reset flag is set and the reset state is played on layer 0.
        /// </summary>
        public void ResetAnimator()
        {
            ResetCharState(true);

            _duringResetAnimator = true;
            animator.Play(c_state_reset, 0);
        }

        /// <summary>
        /// Fades every Cloth under this object on or off over the given time.
        /// </summary>
        public void EnableCloth(bool enable, float time)
        {
            var cloths = GetComponentsInChildren<Cloth>();
            foreach (Cloth cloth in cloths)
            {
                cloth.SetEnabledFading(enable, time);
            }
        }

        /// <summary>
        /// Sets _clothReseted only when at least one Cloth exists. Each Cloth outside the death
        /// effect has its motion cleared and is disabled here, and _FixedUpdate_Cloth turns it back
        /// on later.
        /// </summary>
        public virtual void ResetCloth()
        {
            var cloths = GetComponentsInChildren<Cloth>();
            foreach (Cloth cloth in cloths)
            {
                _clothReseted = true;
                // when using generic ragdoll dead body animation, cloth will be enable correctly
                // on _FixedUpdate_Cloth method, we enable it a few frames later, so it can sync with animator
                if (deathEffect && Utils.IsHierarchyChildOf(deathEffect.transform, cloth.transform))
                {
                    continue;
                }

                cloth.ClearTransformMotion();
                cloth.enabled = false;
            }
        }

        /// <summary>
        /// Waits for an enabled animator that is no longer in the reset, then enables every
        /// disabled Cloth in one pass and clears the flag, so this runs once per ResetCloth.
        /// </summary>
        protected void _FixedUpdate_Cloth()
        {
            if (_clothReseted && animator.enabled && !_duringResetAnimator)
            {
                var cloths = GetComponentsInChildren<Cloth>();
                foreach (Cloth cloth in cloths)
                {
                    if (!cloth.enabled)
                    {
                        cloth.enabled = true;
                    }
                }
                _clothReseted = false;
            }
        }

        /// <summary>
        /// Only layer 0 is checked; the idle and shuffle states both count as idle, and a disabled
        /// animator never does.
        /// </summary>
        public virtual bool IsInIdle()
        {
            if (!animator.enabled)
            {
                return false;
            }
            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_idle_id ||
                animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_shuffle_id)
            {
               return true;
            }
            return false;
        }

        /// <summary>
        /// Passing null goes back to the default controller. The old controller's behaviour is only
        /// unsubscribed when it was not the default one, and on the new one each handler is removed
        /// before it is added, so it is never subscribed twice.
        /// </summary>
        public void AssignAnimatorController(RuntimeAnimatorController c)
        {
            _ResetCharState_Interaction(true);
            if (animator.runtimeAnimatorController != _defaultAnimatorController)
            {
                var animBehaviour = animator.GetBehaviour<CharAnimBehaviour>();
                if (animBehaviour)
                {
                    animBehaviour.AnimEnterEventHandler -= AnimEnterEventHandler;
                    animBehaviour.AnimExitEventHandler -= AnimExitEventHandler;
                }
            }

            _CheckAbordNonInterruptable();
            if (c)
            {
                animator.runtimeAnimatorController = c;
                _animatorController = c;
            }
            else
            {
                animator.runtimeAnimatorController = _defaultAnimatorController;
                _animatorController = _defaultAnimatorController;
            }

            var animBehaviour2 = animator.GetBehaviour<CharAnimBehaviour>();
            if (animBehaviour2)
            {
                animBehaviour2.AnimEnterEventHandler -= AnimEnterEventHandler;
                animBehaviour2.AnimEnterEventHandler += AnimEnterEventHandler;
                animBehaviour2.AnimExitEventHandler -= AnimExitEventHandler;
                animBehaviour2.AnimExitEventHandler += AnimExitEventHandler;
            }
            else
            {
                Debug.Log("ERROR: setting an animator controller without CharAnimBehaviour for character " + name);
            }
            // Clears the override so the delayed restore in FixedUpdate puts back
            // _animatorController and not an older override.
            _animatorOverride = null;
        }

        /// <summary>
        /// Passing null goes back to the current _animatorController. The override is remembered,
        /// so the delayed restore in FixedUpdate applies it again.
        /// </summary>
        public void AssignAnimatorOverride(AnimatorOverrideController o)
        {
            _ResetCharState_Interaction(true);
            _CheckAbordNonInterruptable();

            _animatorOverride = o;
            if (o)
            {
                animator.runtimeAnimatorController = o;
            }
            else
            {
                animator.runtimeAnimatorController = _animatorController;
            }
        }

        public RuntimeAnimatorController DefaultAnimatorController
        {
            get { return _defaultAnimatorController; }
        }

        /// <summary>
        /// Update(0) evaluates the animator right away without moving time forward; the flag lets
        /// code reached from this call tell it apart from a normal frame.
        /// </summary>
        public void UpdateAnimator()
        {
            _duringManualAnimatorUpdate = true;
            animator.Update(0);
            _duringManualAnimatorUpdate = false;
        }

        protected virtual void InitStateNames()
        {
            GenerateStatesHashCodes();

            _InitStateNames_Movement();
            _InitStateNames_Fall();
            _InitStateNames_Jump();
            _InitStateNames_Events();
            _InitStateNames_Interaction();
            _InitState_Tired();
            _InitState_EmotionalState();
            _InitCharState_Awareness();
            _InitStateNames_Death();
            _InitStateNames_Item();
            _InitStateNames_Wall();
            _InitStateNames_Ledges();
            _InitStateNames_LookAt();
            _InitState_IK();
        }

        /// <summary>
        /// When c_state_idle_id is already non-zero, the hashes are taken as built and nothing is
        /// done again.
        /// </summary>
        private void GenerateStatesHashCodes()
        {
            if (c_state_idle_id != 0)
            {
                return;
            }
            c_state_idle_id = Animator.StringToHash(c_state_idle);
            c_state_reset_id = Animator.StringToHash(c_state_reset);
            c_state_walk_id = Animator.StringToHash(c_state_walk);
            c_state_stop_from_walk_id = Animator.StringToHash(c_state_stop_from_walk);
            c_state_stop_at_edge_id = Animator.StringToHash(c_state_stop_at_edge);
            c_state_turn_on_spot_id = Animator.StringToHash(c_state_turn_on_spot);
            c_state_turn_walk_id = Animator.StringToHash(c_state_turn_walk);
            c_state_turn_walk_reverse_id = Animator.StringToHash(c_state_turn_walk_reverse);
            c_state_turn_run_id = Animator.StringToHash(c_state_turn_run);
            c_state_turn_run_reverse_id = Animator.StringToHash(c_state_turn_run_reverse);
            c_state_shuffle_id = Animator.StringToHash(c_state_shuffle);
            c_state_crouch_idle_id = Animator.StringToHash(c_state_crouch_idle);
            c_state_crouch_walk_id = Animator.StringToHash(c_state_crouch_walk);
            c_state_turn_crouch_idle_id = Animator.StringToHash(c_state_turn_crouch_idle);
            c_state_turn_crouch_walk_id = Animator.StringToHash(c_state_turn_crouch_walk);
            c_state_jump_idle_start_id = Animator.StringToHash(c_state_jump_idle_start);
            c_state_jump_idle_id = Animator.StringToHash(c_state_jump_idle);
            c_state_jump_dynamic_id = Animator.StringToHash(c_state_jump_dynamic);
            c_state_jump_dynamic_start_id = Animator.StringToHash(c_state_jump_dynamic_start);
            c_state_jump_run_id = Animator.StringToHash(c_state_jump_run);
            c_state_jump_run_start_id = Animator.StringToHash(c_state_jump_run_start);
            c_state_stop_wall_id = Animator.StringToHash(c_state_stop_wall);
            c_state_stop_wall_loop_id = Animator.StringToHash(c_state_stop_wall_loop);
            c_state_stop_wall_push_id = Animator.StringToHash(c_state_stop_wall_push);
            c_state_stop_wall_in_crouch_id = Animator.StringToHash(c_state_stop_wall_in_crouch);
            c_state_stop_wall_in_crouch_loop_id = Animator.StringToHash(c_state_stop_wall_in_crouch_loop);
            c_state_stop_wall_from_jump_id = Animator.StringToHash(c_state_stop_wall_from_jump);
            c_state_interact_start_id = Animator.StringToHash(c_state_interact_start);
            c_state_interact_loop_id = Animator.StringToHash(c_state_interact_loop);
            c_state_interact_exit_id = Animator.StringToHash(c_state_interact_exit);
            c_state_interact_exit_with_turn_id = Animator.StringToHash(c_state_interact_exit_with_turn);

            GenerateStatesHashCodes_Fall();
            GenerateStatesHashCodes_Events();
            GenerateStatesHashCodes_Item();
            GenerateStatesHashCodes_Ledges();
            GenerateStatesHashCodes_LookAt();
            GenerateStatesHashCodes_Death();
        }

        /// <summary>
        /// Captures the state and weight of each layer, then each parameter by name hash. Only
        /// float, int and bool values are read, so parameters of other types are stored with no
        /// value and skipped on restore. The transform pose is saved as well so it can be put back
        /// after a controller swap.
        /// </summary>
        public void StoreAnimatorState()
        {
            _storedLayerInfo = new AnimatorStateInfo[animator.layerCount];
            _storedLayerWeights = new float[animator.layerCount];

            for (int i = 0; i < animator.layerCount; ++i)
            {
                _storedLayerInfo[i] = animator.GetCurrentAnimatorStateInfo(i);
                _storedLayerWeights[i] = animator.GetLayerWeight(i);
            }

            _storedAnimatorParams = new List<StoredAnimatorParam>();
            for (uint i = 0; i < animator.parameters.Length; i++)
            {
                StoredAnimatorParam param = new StoredAnimatorParam();

                param.type = animator.parameters[i].type;
                param.name = animator.parameters[i].nameHash;
                if (param.type == AnimatorControllerParameterType.Float)
                {
                    param.floatValue = animator.GetFloat(param.name);
                }

                else if (param.type == AnimatorControllerParameterType.Int)
                {
                    param.intValue = animator.GetInteger(param.name);
                }

                else if (param.type == AnimatorControllerParameterType.Bool)
                {
                    param.boolValue = animator.GetBool(param.name);
                }

                _storedAnimatorParams.Add(param);
            }

            _storeAnimatorPos = _transform.position;
            _storeAnimatorRot = _transform.rotation;
        }

        /// <summary>
        /// Needs StoreAnimatorState to have run first, and the current controller must have no more
        /// layers than were stored, because the weights are indexed by the current layerCount.
        /// </summary>
        public void RestoreAnimatorState()
        {
            if (_storedAnimatorParams != null)
            {
                foreach (StoredAnimatorParam param in _storedAnimatorParams)
                {
                    if (param.type == AnimatorControllerParameterType.Float)
                    {
                        animator.SetFloat(param.name, param.floatValue);
                    }

                    else if (param.type == AnimatorControllerParameterType.Int)
                    {
                        animator.SetInteger(param.name, param.intValue);
                    }

                    else if (param.type == AnimatorControllerParameterType.Bool)
                    {
                        animator.SetBool(param.name, param.boolValue);
                    }
                }
            }

            for (int i = 0; i < animator.layerCount; ++i)
            {
                animator.SetLayerWeight(i, _storedLayerWeights[i]);
            }

            // Only the layers listed in _nonSyncedLayers are replayed at their stored normalized
            // time; the other layers keep whatever the newly assigned controller starts with.
            if (_nonSyncedLayers.Length != 0)
            {
                for (int i = 0; i < _nonSyncedLayers.Length; ++i)
                {
                    var idx = _nonSyncedLayers[i];
                    animator.Play(_storedLayerInfo[idx].fullPathHash, idx, _storedLayerInfo[idx].normalizedTime);
                }
            }

            // Puts the transform back to the stored pose, because swapping the controller can move
            // it.
            _restoreAnimStateInLastFrame = true;
            _transform.position = _storeAnimatorPos;
            _transform.rotation = _storeAnimatorRot;

            OnRestoreAnimatorState();
        }

        /// <summary>
        /// Removing and then adding each handler leaves exactly one subscription, even if this is
        /// called many times on the same controller.
        /// </summary>
        protected virtual void OnRestoreAnimatorState()
        {
            CharAnimBehaviour animBehaviour = animator.GetBehaviour<CharAnimBehaviour>();
            if (animBehaviour)
            {
                animBehaviour.AnimEnterEventHandler -= AnimEnterEventHandler;
                animBehaviour.AnimEnterEventHandler += AnimEnterEventHandler;
                animBehaviour.AnimExitEventHandler -= AnimExitEventHandler;
                animBehaviour.AnimExitEventHandler += AnimExitEventHandler;
            }
        }

        /// <summary>
        /// Arms the delayed restore in FixedUpdate. With _restoreAnimatorCurrAnim at 0, it fires on
        /// the first fixed step where the layer-0 short name hash is not 0.
        /// </summary>
        public void RestoreAnimatorController()
        {
            _restoreAnimatorController = true;
            _restoreAnimatorCurrAnim = 0;
        }

        /// <summary>
        /// While the animator is disabled, movement is cleared so stale motion does not carry over
        /// when it is enabled again.
        /// </summary>
        protected virtual void _BaseUpdate()
        {
            if (!_charInitiated)
            {
                return;
            }
            
            if (!animator.enabled)
            {
                _lastMoveVector = new Vector3(0, 0, 0);
                return;
            }

            _Update_Selected();
        }

        protected virtual void Update()
        {
            _BaseUpdate();
        }

        protected virtual void FixedUpdate()
        {
            if (!_charInitiated)
            {
                return;
            }
            
            // The restore waits until the layer-0 state differs from the recorded one. It then
            // stores state from the active controller, swaps in the override or controller and
            // restores that state, so parameters, layer weights and pose carry across the swap.
            if (_restoreAnimatorController)
            {
                // restore the animator controller as soon we leave the death state
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != _restoreAnimatorCurrAnim)
                {
                    _restoreAnimatorController = false;
                    StoreAnimatorState();

                    if (_animatorOverride)
                    {
                        animator.runtimeAnimatorController = _animatorOverride;
                    }
                    else
                    {
                        animator.runtimeAnimatorController = _animatorController;
                    }

                    RestoreAnimatorState();
                    
                    // Leaving the one-time event is signalled only after the controller is back in
                    // place.
                    if (_inOneTimeEvent)
                    {
                        _inOneTimeEvent = false;
                        if (OnExitOneTimeEventHandler != null)
                        {
                            OnExitOneTimeEventHandler();
                        }
                    }
                }
            }

            _FixedUpdate_Death();
            _FixedUpdate_Cloth();            
            _FixedUpdate_Lookat();
            _FixedUpdate_LookAtShuffle();
            _FixedUpdate_Ledges();
            _FixedUpdate_Interact();

            // This is an exponential average with weight 0.3: starting at (1,0,0) with no movement
            // in this step gives (0.7,0,0). The result is then scaled down to at most 12 units per
            // second; with a fixed step of 0.02 that is 0.24 units.
            if (_prevPos.x != float.MaxValue)
            {
                const float c_lastMoveWeight1 = 0.3f;
                _lastMoveVector = (1.0f - c_lastMoveWeight1) * _lastMoveVector
                    + c_lastMoveWeight1 * (_charPos - _prevPos);
                var moveMag = _lastMoveVector.magnitude;
                var sprintMaxMag = 12.0f * Time.deltaTime;
                if (moveMag > sprintMaxMag)
                {
                    _lastMoveVector *= (sprintMaxMag / moveMag);
                }
            }
            // Updated on every fixed step, including the first, so from the next step on the
            // smoothing has a real previous position.
            _prevPos = _charPos;
        }

        /// <summary>
        /// Jump collisions are checked first, but not during an interaction or the approach to one.
        /// Fall comes next, then wall. _ExitStopWall runs only when neither fall nor wall handled
        /// the collision; a handled fall returns without touching the wall state.
        /// </summary>
        protected virtual void _CheckCollisionEvents()
        {
            bool collisionHandled;

            if (!_interact.value && !_gotoInteraction.value)
            {
                collisionHandled = _CheckCollisionEvents_Jump();
                if (collisionHandled)
                {
                    return;
                }
            }
            
            collisionHandled = _CheckCollisionEvents_Fall();
            if (!collisionHandled)
            {
                collisionHandled = _CheckCollisionEvents_Wall(true, false, true);
                if (collisionHandled)
                {
                    return;
                }
                _ExitStopWall();
            }
        }

        /// <summary>
        /// Only calls into the animator while a target match is running; complete is passed on as
        /// Unity's completeMatch flag.
        /// </summary>
        protected void _InterruptMatchTarget(bool complete)
        {
            if (animator.isMatchingTarget)
            {
                animator.InterruptMatchTarget(complete);
            }
        }

        /// <summary>
        /// A nesting counter: each true must be matched by one false. Going below zero throws, and
        /// ResetCharState sets it straight back to 0.
        /// </summary>
        protected void SetStateAsNoninterruptable(bool nonint, string callSource)
        {
            if (nonint)
            {
                _noninterruptableState += 1;
            }
            else
            {
                _noninterruptableState -= 1;
                if (_noninterruptableState < 0)
                {
                    throw new Exception("_noninterruptableState too low!");
                }
            }
        }

        /// <summary>
        /// Runs only while the counter is non-zero. The fall, jump and ledge checks run in that
        /// order, and the first one that returns true ends the check.
        /// </summary>
        protected virtual bool _Update_NonInterruptable()
        {
            if (_noninterruptableState != 0)
            {
                bool nonint = Update_NonInterruptable_Fall();
                if (nonint)
                {
                    return true;
                }
                nonint = Update_NonInterruptable_Jump();
                if (nonint)
                {
                    return true;
                }
                nonint = Update_NonInterruptable_Ledges();
                if (nonint)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
