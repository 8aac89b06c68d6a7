/*
 * Drives an animator-moved character that may be steered by a NavMeshAgent: root motion from the
 * animator moves a rigidbody, and the agent's position and the character's position are copied
 * into each other every frame so neither drifts. Update first syncs horizontal position between
 * the agent transform and the character transform, then walks a priority chain of per-state
 * handlers where the first one that claims the frame ends it. OnAnimatorMove snaps the character
 * onto the agent, then walks a second chain of root-motion handlers (death, events, interaction,
 * falling, ledges, jump, turn, wall, plain movement). The handlers share the cached _charPos,
 * _charRotation, _prevPos, _lastGroundTouch and the smoothed slope tilt in
 * _lastFollowGroundOrientation. FixedUpdate runs a simple move-to-point mode that feeds
 * _horizontalInput. Ground is found by short downward ray probes that set the height, tilt the
 * character to the slope or start a fall.
 */
using UnityEngine;
using RootMotion.FinalIK;
using UnityEngine.AI; //In case we are using NavMesh
using BlackTheFall;
using Utils;

namespace BlackTheFall
{
    //Controller used as a base for the pets and NPC.
    //By themselves navMesh agents don't allow the character to rotate which is need for the locomotion animations.
    public abstract class NavCharController : CommonCharController
    {
        /// <summary>
        /// Optional agent. When it is assigned and enabled, its horizontal position drives the
        /// character in Update and OnAnimatorMove, and the character's measured velocity is written
        /// back to it each animator step.
        /// </summary>
        public NavMeshAgent navigationAgent;
        /// <summary>
        /// Cached in Awake, and only if navigationAgent is assigned by then; Update, OnAnimatorMove
        /// and MoveNavigationAgent read it whenever navigationAgent is set.
        /// </summary>
        Transform _navAgentTransform;

        //Gravity applied when the character starts to fall.
        public float startingGravityVelocity = 5;
        //Multiplies the environment gravity by this value.
        public float gravityMultiplier = 2;
        /// <summary>
        /// Downward speed of the current fall: set to startingGravityVelocity on the first fall
        /// frame, raised by gravity every step and capped at 50.
        /// </summary>
        protected float _fallingGravityVelocity;

        /// <summary>
        /// Compared squared against the horizontal offset between agent and character, so with 0.01
        /// any offset under 1 cm is left alone rather than snapped.
        /// </summary>
        protected float _navCharPosCorrectionThreshold = 0.01f;
        
        /// <summary>
        /// Scale of the slope tilt applied by _FollowGround; 0 turns the tilt off and also drops
        /// the centre probe from _CheckGroundTouch.
        /// </summary>
        public float followGround;
        /// <summary>
        /// Degrees per second at which the smoothed pitch and roll move toward their measured
        /// targets.
        /// </summary>
        public float followGroundSpeed = 50;
        /// <summary>
        /// Smoothed pitch, in degrees, around the character's right axis; cleared to 0 in
        /// ResetCharState.
        /// </summary>
        protected float _lastFollowGroundPitch;
        /// <summary>
        /// Smoothed roll, in degrees, around the planar forward axis; cleared to 0 in
        /// ResetCharState.
        /// </summary>
        protected float _lastFollowGroundRoll;
        /// <summary>
        /// Tilt-only rotation built from the smoothed pitch and roll; heading rotations are
        /// multiplied by it so turning keeps the character leaning with the slope.
        /// </summary>
        protected Quaternion _lastFollowGroundOrientation;

        /// <summary>
        /// Replaces the probe distance in OnAnimatorMove_DetectGroundTouchOrFall whenever the
        /// character is on static navigation, so ground far below still counts as found and no fall
        /// starts.
        /// </summary>
        protected float _staticNavHeightTolerance = 100; //used when we want to snap the character to its navigation position
                                                    //No matter what the height is.
        public bool pickHighestGround;
        /// <summary>
        /// When false, OnAnimatorMove_DetectGroundTouchOrFall returns at once and the event and
        /// interaction branches skip the platform probe.
        /// </summary>
        public bool checkGround = true;

        //TURN
        //Small anims
        public float turnOnSpotDuration = 0.667f;
        public float turnInWalkDuration = 0.667f;
        public float turnInRunDuration = 0.533f;
        public float turnInCrouchIdleDuration = 1.133f;
        public float turnInCrouchWalkDuration = 1.333f;

        /// <summary>
        /// Set while approaching an interaction with the agent enabled; on leaving the interaction
        /// exit state the agent is warped to the character and the flag is cleared.
        /// </summary>
        bool _activateNavAtInteractExit;
        /// <summary>
        /// True only for the duration of the turn footstep audio calls, so IsDuringTurn reports a
        /// turn while the base footstep code runs.
        /// </summary>
        bool _forceTurn = false;

        /// <summary>
        /// x is the player distance at or below which the footstep camera shake is at full
        /// strength, y the distance at or beyond which it is zero; strength falls linearly in
        /// between.
        /// </summary>
        public Vector2 cameraShakeDistances = new Vector2(10, 200);
        /// <summary>
        /// Shake height; when both components are 0 the footstep camera shake is skipped entirely.
        /// </summary>
        public Vector2 cameraShakeHeight = new Vector2(0, 0);
        /// <summary>
        /// Scaled by the same distance factor as the height before being passed to the camera
        /// shake.
        /// </summary>
        public Vector2 cameraShakeReduction = new Vector2(0.3f, 0.7f);
        /// <summary>
        /// Passed to the camera shake unscaled, unlike height and reduction.
        /// </summary>
        public Vector2 cameraShakeDuration = new Vector2(1, 1.5f);
        /// <summary>
        /// Passed to the camera shake unscaled.
        /// </summary>
        public float cameraShakeRate = 0.01f;
        /// <summary>
        /// Forwarded to the camera shake as its vibration flag.
        /// </summary>
        public bool controllerVibration = true;

        // The distance between the agent and the target below which we should consider ourselves to be 'close enough'
        public float slowDownNavDistance;

        /// <summary>
        /// Degrees per second used as the resting turn rate toward a MoveTo destination when no
        /// agent is assigned; MoveTo resets _currMoveToRotation to it.
        /// </summary>
        public float moveToTargetRotCorrection = 300;
        /// <summary>
        /// If the angle returned by _ComputeAngleDifForShuffle for a new MoveTo exceeds this, the
        /// character is first set to orientate toward the destination, and no forward input is fed
        /// while that orientation target is set.
        /// </summary>
        public float shuffleToMoveTolerance = 180;
        /// <summary>
        /// Rate per second at which _IncreaseNavRotNearTarget moves the agent rotation factor.
        /// </summary>
        public float increaseStaticNavRotFactorSpeed = 4;
        /// <summary>
        /// Rate per second at which _IncreaseNavRotNearTargetDynamic moves the move-to turn rate.
        /// </summary>
        public float increaseDynNavRotSpeed = 150;
        /// <summary>
        /// Passed as the above-ground tolerance of the ground probes in the landing, slide, turn,
        /// wall and movement handlers.
        /// </summary>
        public float aboveGroundTolerance = 0.4f;

        /// <summary>
        /// The base runs first, then the agent transform is cached.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (navigationAgent)
            {
                _navAgentTransform = navigationAgent.transform;
            }
        }        

        protected override void RegisterEvents()
        {
            base.RegisterEvents();
        }
        protected override void UnregisterEvents()
        {
            base.UnregisterEvents();
        }

        #region CHAR_AUDIO

        #endregion

        /// <summary>
        /// State names are set up by the base before the local hash generation runs.
        /// </summary>
        protected override void InitStateNames()
        {
            base.InitStateNames();
            GenerateStatesHashCodes();
        }
        void GenerateStatesHashCodes()
        {
            GenerateStatesHashCodes_Events();
        }

        /// <summary>
        /// Clears the slope tilt so the next heading rotation starts upright; a full reset also
        /// re-enables the agent, while an animator-only reset leaves it as it was.
        /// </summary>
        protected override void ResetCharState(bool onlyAnimator = false)
        {
            base.ResetCharState(onlyAnimator);
            _lastFollowGroundPitch = 0;
            _lastFollowGroundRoll = 0;
            _lastFollowGroundOrientation = Quaternion.identity;

            if (!onlyAnimator)
            {
                if (NavigationAgent)
                    navigationAgent.enabled = true;
            }

        }

        /// <summary>
        /// Start rotation for every RotateTowards heading step below; derived classes can return a
        /// heading that differs from the body rotation.
        /// </summary>
        public virtual Quaternion GetCharHeading()
        {
            return _charRotation;
        }


        /// <summary>
        /// Runs after every Update of the frame, so the look-at audio sees the pose set during
        /// Update.
        /// </summary>
        void LateUpdate()
        {
            _charSounds.Update_Lookat();            
        }

        protected override void _FixedUpdate_Lookat()
        {
            base._FixedUpdate_Lookat();
        }

        //Update the tired state.
        protected override void Update_Tired()
        {

        }

        /// <summary>
        /// True exactly when an agent is assigned and enabled; derived classes may narrow it, and
        /// ground height and probe range depend on it.
        /// </summary>
        protected virtual bool _IsOnStaticNav()
        {
            if (navigationAgent && navigationAgent.enabled == true)
                return true;
            return false;
        }

        public NavMeshAgent NavigationAgent
        {
            get
            {
                return navigationAgent;
            }
        }

        /// <summary>
        /// Places the agent transform at pos and enables the agent; warpAgent additionally calls
        /// Warp so the agent's internal position jumps there too. Without an agent nothing happens.
        /// </summary>
        public void MoveNavigationAgent(Vector3 pos, bool warpAgent = false)
        {
            if (navigationAgent)
            {
                _navAgentTransform.position = pos;
                navigationAgent.enabled = true;
                if (warpAgent)
                {
                    navigationAgent.Warp(pos);
                }
            }
        }

        /// <summary>
        /// The base handler runs first, then the agent is disabled so it no longer steers the body.
        /// </summary>
        protected override void _AtOnCharacterDeathHandler()
        {
            base._AtOnCharacterDeathHandler();
            if (navigationAgent)
                navigationAgent.enabled = false;

        }

        /// <summary>
        /// Updates the cached _charPos before MovePosition, so every later step in the same frame
        /// reads the new position from _charPos, not from the rigidbody.
        /// </summary>
        protected override void _MoveCharacter(Vector3 pos)
        {
            _charPos = pos;
            rigidBody.MovePosition(_charPos);
        }

        protected override void _RotateCharacter(Quaternion rot)
        {
            base._RotateCharacter(rot);
        }
        /// <summary>
        /// Used wherever the character turns toward a heading; by default it rotates the whole
        /// character the same way _RotateCharacter does.
        /// </summary>
        protected virtual void _RotateCharacterHeading(Quaternion rot)
        {
            _RotateCharacter(rot);
        }

        /// <summary>
        /// Always false in this class.
        /// </summary>
        protected virtual bool _IsFacingTarget()
        {
            return false;
        }

        /// <summary>
        /// Skipped before the character is initiated and while time is paused (deltaTime 0). The
        /// move-to step runs before base.FixedUpdate so any input it sets is already in place for
        /// the rest of the step.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (!_charInitiated)
                return;

            if (Time.deltaTime == 0)
                return;

            _FixedUpdate_MoveTo();

            base.FixedUpdate();
        }

        /// <summary>
        /// Reduces the raw inputs to -1, 0 or 1 animator states; for example a horizontal input of
        /// 0.3 gives 1 and a vertical input of -0.5 gives -1. Note horizontal maps negatives to -1
        /// while vertical maps positives to 1, both by sign.
        /// </summary>
        void _Update_Begin()
        {
            // Horizontal Input Handling Custom      
			
            if (_horizontalInput != 0)
            {
                if (_horizontalInput < 0)
                    AnimStateManager.ChangeState(animator, ref _horizontalInputState, -1);
                else
                    AnimStateManager.ChangeState(animator, ref _horizontalInputState, 1);
            }
            else
                AnimStateManager.ChangeState(animator, ref _horizontalInputState, 0);

            // Vertical Input Handling Custom
            if (_verticalInput != 0)
            {
                if (_verticalInput > 0)
                    AnimStateManager.ChangeState(animator, ref _verticalInputState, 1);
                else
                    AnimStateManager.ChangeState(animator, ref _verticalInputState, -1);
            }
            else
                AnimStateManager.ChangeState(animator, ref _verticalInputState, 0);
			
            // Layer weights are refreshed, then the tired, emotional and awareness updates run;
            // Update_Tired is empty in this class.
            _UpdateItemLayerWeight();
            _UpdateSelectedLayerWeight();
            Update_Tired();
            Update_EmotionalState();
            Update_Awareness();
        }

        protected override void Update()
        {
            // While the agent is enabled and no jump, ledge grab or interaction owns the position,
            // only X and Z are exchanged between the agent and the character; each transform keeps
            // its own height.
            if (navigationAgent && 
				navigationAgent.enabled == true && 
				IsJumping() == false &&
				IsInLedgeGrab() == false &&
                IsInInteract() == false)
            {
                // During a shuffle animation with shuffleDuringNavigation set, the character leads
                // and the agent transform follows; otherwise the agent leads and the character is
                // moved onto it.
                if (IsDuringShuffleAnim() && shuffleDuringNavigation)
                {
                    _navAgentTransform.position = new Vector3(_transform.position.x, _navAgentTransform.position.y, _transform.position.z);
                }
                else
                {
                    _transform.position = new Vector3(_navAgentTransform.position.x, _transform.position.y, _navAgentTransform.position.z);
                }
            }

            base.Update();

            // Before initiation or with the animator off, the frame ends here. During an animator
            // reset the agent's simulated position is pinned to _charPos (only when it has a path)
            // and the rest of Update still runs.
            if (!_charInitiated || !animator.enabled || _duringResetAnimator)
            {
                if ((!_charInitiated) || (!animator.enabled))
                    return;
                NavMeshAgent nav = NavigationAgent;
                if (nav != null)
                {
                    if (nav.hasPath)
                    {
                        nav.nextPosition = _charPos;
                    }                    
                }

            }

            // The checks below form a priority chain: the first handler that returns true ends the
            // frame. Most of them also interrupt the held item and clear _prevCrouch; death and
            // jump interrupt the item but leave _prevCrouch as it is, and the item handler
            // interrupts nothing.
            _Update_Begin();

            // Low priority events
            if (Update_Events())
            {
                InterruptItem = true;
                _prevCrouch = false;
                return;
            }

            if (Update_Interact())
            {
                InterruptItem = true;
                _prevCrouch = false;
                return;
            }

            if (_Update_NonInterruptable())
            {
                InterruptItem = true;
                _prevCrouch = false;
                return;
            }

            if (Update_Death())
            {
                InterruptItem = true;
                return;
            }
			
			            // Check for Falling
            if (Update_Fall())
            {
                InterruptItem = true;
                _prevCrouch = false;
                return;
            }

            // High priority events
            if (Update_Ledges())
            {
                InterruptItem = true;
                _prevCrouch = false;
                return;
            }
            if (Update_Jump())
            {
                InterruptItem = true;
                return;
            }

            if (Update_Item())
            {
                return;
            }

            // Turning and walking are tried only with no active item or once it has been
            // interrupted; Update_Turn always returns false here, so walking is what can claim the
            // frame.
            if (ActiveItem == null || _interruptItem)
            {
                if (Update_Turn()) { return; }

                if (Update_Walk()) { return; }

                
            }
			// Reached when no handler claimed the frame: resets movement to idle and runs idle
			// events.
			Update_Idle();

        }

		protected override bool _Update_NonInterruptable() {
			// Also non-interruptable whenever _noninterruptableState is nonzero, even if the base
			// says otherwise.
			if (base._Update_NonInterruptable() == true)
				return true;

			if (_noninterruptableState != 0)
				return true;

			return false;
		}


        #region EVENT_HANDLER__ANIMATOR
        protected override void AnimEnterEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            // Events from other animators are ignored, as is entering the reset state.
            if (animator != this.animator)
                return;

            if (stateInfo.shortNameHash == c_state_reset_id)
            {
                return;
            }            

            // If an idle event is being played, we must stop it.
            if (IsPlayingIdleEventAnim() == true)
            {
                // Any new state entry stops a playing idle event before the handlers below see it.
                _StopCurrentIdleEvent();
            }

            // Dispatch order: the first handler that claims the state ends the search.
            if (AnimEnterEventHandler_Movement(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Fall(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Turn(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Jump(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Wall(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Ledges(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Interact(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Death(stateInfo) == true)
                return;

            if (AnimEnterEventHandler_Events(stateInfo) == true)
                return;
        }

        protected override void AnimExitEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator != this.animator)
                return;



            // While an animator reset is in progress, every exit is swallowed; only leaving the
            // reset state clears the flag and lets later exits through.
            if (_duringResetAnimator)
            {
                if (stateInfo.shortNameHash == c_state_reset_id)
                {
                    _duringResetAnimator = false;
                }

                return;
            }

            // Exit dispatch uses its own order, starting with wall and movement; the first handler
            // that claims the state ends the search.
            if (AnimExitEventHandler_Wall(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Movement(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Ledges(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Turn(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Jump(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Fall(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Interact(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Death(stateInfo) == true)
                return;

            if (AnimExitEventHandler_Events(stateInfo) == true)
                return;

            if (AnimExitEventHandler_LookAt(stateInfo) == true)
                return;


        }
        #endregion

        protected virtual void OnAnimatorMove()
        {
            // Nothing moves while time is paused.
            if (Time.deltaTime == 0)
                return;


            if (navigationAgent)
            {
                // Until the character is initiated, or while the animator is being updated
                // manually or reset, the agent's simulated position is held on _charPos (when it
                // has a path) and no root motion is applied.
                if ((!_charInitiated) || (_duringManualAnimatorUpdate) || (_duringResetAnimator))
                {

                    NavMeshAgent nav = NavigationAgent;
                    if (nav != null)
                    {
                        if (nav.hasPath)
                        {
                            nav.nextPosition = _charPos;
                        }
                    }

                    return;
                }

                //Nav control
                if (navigationAgent.enabled == true)
                {
                    // Snaps the character's X and Z onto the agent once they differ by at least
                    // the threshold. _prevPos is updated to the snapped position, so velocity
                    // later derived from _charPos - _prevPos counts only the root motion added
                    // after the snap.
                    Vector3 navPos = _navAgentTransform.position;
                    if (Vector2.SqrMagnitude(new Vector2(navPos.x, navPos.z) - new Vector2(_charPos.x, _charPos.z)) >= _navCharPosCorrectionThreshold * _navCharPosCorrectionThreshold)
                    {
                        _MoveCharacter(new Vector3(navPos.x, _charPos.y, navPos.z));
                        _prevPos = _charPos;
                    }
                }
            }

            // Root-motion chain: the first handler that claims the frame returns. Death only
            // records the platform under it; events and interactions probe the platform only when
            // checkGround is on and then move with it.
            if (OnAnimatorMove_Death())
            {
                _ComputeCurrentUnderPlatform();
                return;
            }

            if (OnAnimatorMove_Events())
            {
                if (checkGround)
                    _ComputeCurrentUnderPlatform();

                _OnAnimatorMove_MoveWithPlatform(false, true);
                return;
            }

            if (OnAnimatorMove_Interact())
            {
                if (checkGround)
                    _ComputeCurrentUnderPlatform();

                _OnAnimatorMove_MoveWithPlatform(false, true);

                return;
            }


            // Falling and jumping check collisions after moving; ledges do not.
            if (OnAnimatorMove_Fall())
            {
                _CheckCollisionEvents();
                return;
            }

            if (OnAnimatorMove_Ledges())
            {
                return;
            }

            if (OnAnimatorMove_Jump())
            {
                _CheckCollisionEvents();
                return;
            }

            // Grounder IK is turned back on for the turn, wall and plain movement paths; the fall,
            // jump, death and interaction handlers turn it off themselves.
            EnableGrounderIK(true);

            if (OnAnimatorMove_Turn())
            {
                _CheckCollisionEvents();
                return;
            }
            if (OnAnimatorMove_Wall())
            {
                _CheckCollisionEvents();
                return;
            }

            // Plain movement is the fallback when no other handler claimed the frame; only this
            // path runs the non-interruptable fall check.
            OnAnimatorMove_HorizontalMovement();

            _CheckCollisionEvents();

            _CheckNoninterruptableFix_Fall();
        }



        /// <summary>
        /// CHAR EVENT
        /// </summary>

        void GenerateStatesHashCodes_Events()
        {
        }

        protected override bool AnimEnterEventHandler_Events(AnimatorStateInfo stateInfo)
        {
            return base.AnimEnterEventHandler_Events(stateInfo);
        }

        protected override bool AnimExitEventHandler_Events(AnimatorStateInfo stateInfo)
        {
            return base.AnimExitEventHandler_Events(stateInfo);
        }

        public override void CustomEvent(ANIM_EVENTS eventId, Transform actor)
        {
            // Surprise-type events without an actor fall back to the pet controller's transform as
            // the one to look at; every event, handled here or not, is then passed to the base.
            switch (eventId)
            {
                case ANIM_EVENTS.SURPRISE:
                case ANIM_EVENTS.BARK_SURPRISE:
                case ANIM_EVENTS.PET_SPOTTED:
                    if(actor == null)
                    {
                        PetController pc = GameManager.Instance.PetController;
                        actor = pc.transform;
                    }
                    
                    if (actor)
                    {
                        // Starts a look-at toward the actor at the highest look-at priority before
                        // the base handles the event.
                        SetLookAtTarget(actor.gameObject, 5, 180, (uint)LOOKAT_PRIORITY.Highest, false, true, 500, false, false);
                    }
                    base.CustomEvent(eventId, actor);
                    break;

                default:
                    base.CustomEvent(eventId, actor);
                    break;
            }
        }

        bool Update_Events()
        {
            // Always false in this class.
            return false;
        }

        protected override bool OnAnimatorMove_Events()
        {
            // Active while either event value is nonzero; root motion drives position and
            // rotation.
            if (_event.value != 0 || _eventLowPrio.value != 0)
            {
                // For this low-priority event, inside the window from c_onGroundCheckHeight to
                // 0.14 of the state's normalized time, the position is pulled back along the
                // facing by 3 units per second; at deltaTime 0.02 that removes 0.06 units per
                // frame.
                if (_eventLowPrio.value == 51)
                {
                    float animTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                    if (c_onGroundCheckHeight < animTime && animTime < 0.14f)
                    {                        
                        Vector3 vtoCorrect = GetCharOrientation() * Vector3.forward * 3.0f * Time.deltaTime;
                        _MoveCharacter(_charPos + animator.deltaPosition - vtoCorrect);
                    }
                    else
                    {
                        _MoveCharacter(_charPos + animator.deltaPosition);
                    }
                }
                else
                    _MoveCharacter(_charPos + animator.deltaPosition);

                // Root rotation is used unless the character is shuffling toward a pending look-at
                // target at a nonzero turn speed; then it turns toward the look-at direction,
                // tilted by the slope, at _shuffleTurnSpeed degrees per second.
                if (!_shuffleToLookAt || _shuffleTurnSpeed == 0 || _currPendingLookAtTarget == null)
                {
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                }
                else
                {
                    _RotateCharacter(Quaternion.RotateTowards(_charRotation, _lastFollowGroundOrientation * Quaternion.LookRotation(_GetLookAtDestinationVector()), _shuffleTurnSpeed * Time.fixedDeltaTime));
                }

                // The agent is told this frame's displacement as velocity and given the
                // character's rotation, so it keeps pace while the event animation moves the body.
                if (navigationAgent)
                {
                    navigationAgent.velocity = (_charPos - _prevPos) / Time.deltaTime;
                    navigationAgent.transform.rotation = _charRotation;
                }                

                if (_IsLookingAtTarget())
                {
                    _UpdateLookAtWeightFactor();
                }
                return true;
            }
            return false;
        }

        protected override bool OnAnimatorMove_Fall()
        {
            // Claims the frame while a fall is starting, falling, or the fall loop state is
            // playing.
            if (_startFall.value || _falling.value || animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_fall_loop_id)
            {
                if (_CheckGroundTouch(c_onGroundCheckHeight))
                {

                }
                // Feet IK is off while airborne.
                EnableGrounderIK(false);

                // Horizontal speed decays toward zero by _currFallMovementDecrease per second
                // without crossing zero; for example 3 with a decrease of 5 and a step of 0.02
                // becomes 2.9, and -0.05 would become 0 rather than positive.
                if (_movementSpeed.value != 0)
                {
                    float currSpeed;
                    if (_movementSpeed.value > 0)
                    {
                        currSpeed = _movementSpeed.value - _currFallMovementDecrease * Time.fixedDeltaTime;
                        if (currSpeed < 0)
                            currSpeed = 0;
                    }
                    else
                    {
                        currSpeed = _movementSpeed.value + _currFallMovementDecrease * Time.fixedDeltaTime;
                        if (currSpeed > 0)
                            currSpeed = 0;
                    }

                    AnimStateManager.ChangeState(animator, ref _movementSpeed, currSpeed);
                    AnimStateManager.ChangeState(animator, ref _absMovementSpeed, System.Math.Abs(currSpeed));
                    _currHorizontalSpeed = currSpeed;
                }

                if (_falling.value || _startFall.value )
                {
                    float offset = _charPos.y;
                    float newTime = Time.fixedTime;
                    // float.MaxValue marks the first fall frame: it records the start time, resets
                    // the fall speed and keeps the last move vector as horizontal drift, dropping
                    // any upward part so the fall never rises.
                    if (_fallingStartTime == float.MaxValue)
                    {
                        _fallingStartTime = newTime;
                        _fallingGravityVelocity = startingGravityVelocity;
                        _fallStartMovement = _lastMoveVector;
                        if (_fallStartMovement.y > 0)
                            _fallStartMovement.y = 0;
                    }
                    else
                    {
                        // On later frames the drift loses airFriction units of length per second
                        // while keeping its direction, and is zeroed once it would go negative.
                        float fallStartMagnitude = _fallStartMovement.magnitude;
                        if (fallStartMagnitude != 0)
                        {
                            // Apply some friction
                            fallStartMagnitude -= airFriction * Time.fixedDeltaTime;
                            if (fallStartMagnitude < 0)
                            {
                                _fallStartMovement = new Vector3(0, 0, 0);
                            }
                            else
                            {
                                _fallStartMovement = _fallStartMovement.normalized * fallStartMagnitude;
                            }
                        }
                    }

                    // Constant-acceleration step: distance = v*dt + g*dt*dt/2, then v += g*dt,
                    // capped at 50. With gravityMultiplier 2 (g = 19.62), v = 5 and dt = 0.02 the
                    // step drops 0.1039 and v becomes 5.3924.
                    float gravity = 9.81f;
                    gravity *= gravityMultiplier;//Increase the gravity.
                    float distanceTraveled = _fallingGravityVelocity * Time.deltaTime + gravity * Time.deltaTime * Time.deltaTime / 2.0f;
                    _fallingGravityVelocity += gravity * Time.deltaTime;
                    if (_fallingGravityVelocity > 50)
                        _fallingGravityVelocity = 50;

                    Vector3 moveVector = _fallStartMovement + Vector3.down * distanceTraveled;
                    _MoveCharacter(_charPos + moveVector);
                    _RotateCharacter(_charRotation * animator.deltaRotation);

                    // offset holds the height before the move, so only the real drop adds to the
                    // fall distance; the hard-fall flag is raised once that distance passes
                    // hardFallDistance and is not cleared here.
                    _currFallDistance += offset - _charPos.y;
                    
                    _lastFallDistance = _currFallDistance;
                    

                    if (_hardFall.value == false)
                    {
                        if (_currFallDistance > hardFallDistance)
                        {
                            AnimStateManager.ChangeState(animator, ref _hardFall, true);
                        }
                    }
                }

                return true;
            }
            else if (!animator.IsInTransition(0))
            {
                // When not in a transition, soft and hard landing states keep root rotation and
                // keep probing for ground, which can start a new fall.
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_soft_land_id || animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_hard_land_id)
                {
                    _RotateCharacter(_charRotation * animator.deltaRotation);

                    OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, aboveGroundTolerance);
                    return true;
                }
            }

            if (_startSlide.value || _sliding.value)
            {
                // A slide is handled here only when no ledge climb is active and the jump state is
                // idle (0) or ending (6).
                if (_ledgeClimb.value == 0 && (_jumpState.value == 0 || _jumpState.value == 6))
                {
                    EnableGrounderIK(true);

                    OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, aboveGroundTolerance);
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                    return true;
                }
            }


            return false;
        }

        protected override int _CheckRayGroundTouchLayersMask()
        {
            int layersMask = base._CheckRayGroundTouchLayersMask();

            return layersMask;
        }

        /// <summary>
        /// Always true here; derived classes can block slope tilting.
        /// </summary>
        protected virtual bool _CanFollowGround()
        {
            return true;
        }

        protected virtual void _FollowGround(float followFactor)
        {
            // With followGround at 0 nothing changes and the previous tilt stays in effect.
            if (followGround != 0)
            {
                if (!_CanFollowGround())
                    return;

                Vector3 forward = GetCharOrientation() * Vector3.forward;

                Vector3 forwardPlanar = forward;
                forwardPlanar.y = 0;
                forwardPlanar.Normalize();

                //Compute the angle between the vectors
                float newAngle = Vector3.Angle(forwardPlanar, forward);

                if (forward.y > 0)
                    newAngle *= -1;

                // Probe reach scales with tan 65 degrees, the rise of a 65-degree slope across the
                // half-width; with a character width of 0.6 (half-width 0.3) the reach is about
                // 0.64, giving 0.84 and 0.94 for the two probe distances.
                float width = GetCharWidth() * 0.5f;
                RaycastHit hit;
                float horWidth = Mathf.Tan(65 * Mathf.Deg2Rad) * (width);
                float yDepth = 0.3f + horWidth;
                float yCheckOffset = 0.2f + horWidth;

                //The distance to use depends on the orientation of the bounding box
                Vector3 pos = _charPos;
                float computedAngle = 0;
                Collider col = null;
                // Pitch needs both the front and back probes to hit; the angle between planar
                // forward and the back-to-front line is clamped to 75 degrees, negated when the
                // front is higher, then scaled by followGround and followFactor. With a miss the
                // target pitch stays 0, so the character levels out.
                if (CheckRayGroundTouch(pos, out hit, yCheckOffset, yDepth, forwardPlanar * width, 0) != null)
                {

                    Vector3 hit1Point = hit.point;

                    if (CheckRayGroundTouch(pos, out hit, yCheckOffset, yDepth, -forwardPlanar * width, 0) != null)
                    {
                        Vector3 angleToCompute = hit1Point - hit.point;
                        computedAngle = Vector3.Angle(forwardPlanar, angleToCompute);
                        if (computedAngle > 75)
                            computedAngle = 75;
                        if (angleToCompute.y > 0)
                            computedAngle *= -1;

                        computedAngle *= followGround * followFactor;
                    }
                }

                //Move the pitch values to the destination angles.
                if (computedAngle < _lastFollowGroundPitch)
                {
                    // Steps the smoothed pitch toward the target by followGroundSpeed degrees per
                    // second without overshooting; at 50 and a 0.02 step it moves at most 1 degree
                    // per frame.
                    _lastFollowGroundPitch -= followGroundSpeed * Time.deltaTime;
                    if (_lastFollowGroundPitch < computedAngle)
                        _lastFollowGroundPitch = computedAngle;
                }
                else if (computedAngle > _lastFollowGroundPitch)
                {
                    _lastFollowGroundPitch += followGroundSpeed * Time.deltaTime;
                    if (_lastFollowGroundPitch > computedAngle)
                        _lastFollowGroundPitch = computedAngle;
                }

                //orientate the character towards the destination angle.
                Vector3 lookAtVector = forwardPlanar;

                //Now get some details with heights using the left and right vectors.
                Quaternion lookAtQuaternion = Quaternion.LookRotation(lookAtVector, Vector3.up);
                // Roll uses the same scheme with probes on the right and left, clamped to 75
                // degrees and negated when the right side is lower.
                Vector3 rightVector = lookAtQuaternion * Vector3.right;
                computedAngle = 0;

                col = CheckRayGroundTouch(pos, out hit, yCheckOffset, yDepth, rightVector * width, 0);
                //We need to check if we actually hit the ground
                if (col != null)
                {
                    Vector3 hit1Point = hit.point;

                    if (CheckRayGroundTouch(pos, out hit, yCheckOffset, yDepth, -rightVector * width, 0) != null)
                    {
                        Vector3 anglePoints = hit1Point - hit.point;
                        computedAngle = Vector3.Angle(rightVector, anglePoints);
                        if (computedAngle > 75)
                            computedAngle = 75;

                        if (anglePoints.y < 0)
                            computedAngle *= -1;
                        computedAngle *= followGround * followFactor;
                    }
                }

                //Move the roll value to the destination angles.
                if (computedAngle < _lastFollowGroundRoll)
                {
                    _lastFollowGroundRoll -= followGroundSpeed * Time.deltaTime;
                    if (_lastFollowGroundRoll < computedAngle)
                        _lastFollowGroundRoll = computedAngle;
                }
                else if (computedAngle > _lastFollowGroundRoll)
                {
                    _lastFollowGroundRoll += followGroundSpeed * Time.deltaTime;
                    if (_lastFollowGroundRoll > computedAngle)
                        _lastFollowGroundRoll = computedAngle;
                }

                // The final rotation keeps only the yaw of the current facing and replaces pitch
                // and roll with the smoothed tilt.
                _lastFollowGroundOrientation = Quaternion.AngleAxis(_lastFollowGroundPitch, rightVector) * Quaternion.AngleAxis(_lastFollowGroundRoll, forwardPlanar);

                _RotateCharacter(_lastFollowGroundOrientation * lookAtQuaternion);
            }
        }

        protected override bool _CheckGroundTouch(float checkDistance, float aboveTolerance, bool stickToGround, bool gradualStickToGround = true)
        {
            // Probes are offset along the planar facing by the character width times
            // groundCheckHorizDistFactor.
            Vector3 forward = GetCharOrientation() * Vector3.forward;
            forward.y = 0;
            forward.Normalize();

            float width = GetCharWidth() * groundCheckHorizDistFactor;

            RaycastHit hit;
            bool isOnNavGround = false;
            // found starts false; in highest-ground mode only a probe hit sets it true, so that
            // branch only sticks to ground when some probe hit.
            bool found = false;
            // Highest-ground mode probes front, centre (only when followGround is nonzero) and
            // back into a local hit, and keeps whichever point is highest; on a total miss
            // _lastGroundTouch keeps its previous value.
            if (pickHighestGround)
            {
                float maxGround = float.MinValue;
                if (CheckRayGroundTouch(_charPos, out hit, checkDistance, aboveTolerance, forward * width, 0) != null)
                {
                    _lastGroundTouch = hit;
                    maxGround = _lastGroundTouch.point.y;
                    found = true;
                }

                if (followGround != 0)
                {
                    if (CheckRayGroundTouch(_charPos, out hit, checkDistance, aboveTolerance) != null)
                    {
                        if (maxGround < hit.point.y)
                        {
                            _lastGroundTouch = hit;
                            maxGround = hit.point.y;
                            found = true;
                        }
                    }
                }


                if (CheckRayGroundTouch(_charPos, out hit, checkDistance, aboveTolerance, -forward * width, 0) != null)
                {
                    if (maxGround < hit.point.y)
                    {
                        _lastGroundTouch = hit;
                        found = true;
                    }
                }
            }
            else
            {
                // Default mode tries centre (when followGround is nonzero), then front, then back,
                // writing straight into _lastGroundTouch; the first hit wins, and a miss on all
                // three leaves whatever the last probe wrote there.
                found = true;
                bool centerFound = false;
                if (followGround != 0)
                {
                    if (CheckRayGroundTouch(_charPos, out _lastGroundTouch, checkDistance, aboveTolerance) != null)
                    {
                        centerFound = true;
                    }

                }

                if (!centerFound && CheckRayGroundTouch(_charPos, out _lastGroundTouch, checkDistance, aboveTolerance, forward * width, 0) == null)
                {
                    if (CheckRayGroundTouch(_charPos, out _lastGroundTouch, checkDistance, aboveTolerance, -forward * width, 0) == null)
                    {
                        found = false;
                    }
                }
            }

            if (found == false)
            {
                // With no hit, a sticking check on an enabled agent still counts as grounded and
                // takes its height from the agent; otherwise the gizmo is hidden and false is
                // returned.
                if (stickToGround && navigationAgent && navigationAgent.enabled == true)
                {
                    isOnNavGround = true;
                }
                else
                {
                    if (_groundTouchGizmo)
                        _groundTouchGizmo.SetActive(false);
                    return false;
                }
            }

            if (stickToGround)
            {



                Vector3 pos = _charPos;
                pos.y = _lastGroundTouch.point.y;



                // On static navigation the agent's height replaces the probe height when nothing
                // was hit or the hit lies more than aboveTolerance + 1 below; with a tolerance of
                // 0.4 that is anything beyond 1.4.
                if (_IsOnStaticNav() && navigationAgent && navigationAgent.enabled == true)
                {
                    if (isOnNavGround || _lastGroundTouch.distance > aboveTolerance + 1)
                    {
                        pos.y = navigationAgent.transform.position.y;
                    }
                }

                // Gradual sticking lets _AdjustToFloor ease the target height instead of jumping
                // straight to it.
                if (gradualStickToGround)
                    _AdjustToFloor(ref pos.y);

                _MoveCharacter(pos);

                // Tilting to the slope happens only after the height is set, so its probes start
                // from the new position.
                _FollowGround(followGround);
            }
            return true;
        }

        protected override void _ComputeCurrentUnderPlatform()
        {
            RaycastHit rayHit;
            // Unlimited downward probe; when it hits nothing the previous platform is kept.
            Collider col = CheckRayGroundTouch(_charPos, out rayHit, float.MaxValue, aboveGroundTolerance);
            if (col)
            {
                _SetCurrentPlatform(rayHit);
            }
        }

        protected bool OnAnimatorMove_DetectGroundTouchOrFall(float checkDistance, float aboveTolerance, bool initiateFall = true, bool stickToGround = true)
        {
            // Returns true only when ground was not found. It is skipped (false) when ground
            // checks are off or a fall is already running.
            if (checkGround == false)
                return false;

            if (_falling.value || _startFall.value)
                return false;

            bool isOnStaticNav = _IsOnStaticNav();
            //If we are on a navMesh element we want to set a greater
            //detection to check fro ground touch avoiding the initiating fall
            if (isOnStaticNav)
            {
                // On static navigation the probe range becomes _staticNavHeightTolerance, so a gap
                // under the character does not start a fall.
                checkDistance = _staticNavHeightTolerance;
            }

            // The collider under the character before this probe, if the last touch recorded one;
            // used to notice ground that has been deactivated.
            Collider col = _lastGroundTouch.distance >= 0 ? _lastGroundTouch.collider : null;
            bool foundGround = _CheckGroundTouch(checkDistance, aboveTolerance, stickToGround);
            if (foundGround == false)
            {
                // A fall starts on a miss when initiateFall is set, or when the previous ground
                // object was deactivated or its collider disabled; no fall starts while heading to
                // an interaction.
                if (initiateFall || (col && (!col.gameObject.activeInHierarchy || !col.enabled)))
                {
                    if (!_gotoInteraction.value)
                    {
                        _OnInterruptNormalAnims();
                        _StartFall(5);

                        _OnAnimatorMove_ExternalForces(false);
                    }
                }
            }

            // On ground, the touched surface becomes the current platform and external forces run
            // in their grounded mode.
            if (foundGround)
            {
                _SetCurrentPlatform(_lastGroundTouch);
                _OnAnimatorMove_ExternalForces(true);
            }
            return foundGround == false;
        }

        /// <summary>
        /// Slope sliding does nothing for these characters.
        /// </summary>
        protected override void _ApplyCurrentSlopeSlide()
        {
        }

        protected override void _ApplyLastSlopeSlide()
        {
        }

        protected override void _ResetCharState_Interaction(bool onlyAnimator)
        {
            // Also clears the pending agent reactivation, so an interrupted interaction does not
            // warp the agent later.
            base._ResetCharState_Interaction(onlyAnimator);
            _activateNavAtInteractExit = false;
        }

        protected override bool OnAnimatorMove_Interact()
        {
            // Any status other than NONE makes this handler claim the frame.
            if (_gotoInteractStatus == INTERACT_STATUS.NONE)
                return false;

            if (_IsLookingAtTarget())
            {
                _UpdateLookAtWeightFactor();
            }

            // At the interaction point root motion moves the body with feet IK off, and an enabled
            // agent is told the resulting velocity.
            if (_gotoInteractStatus == INTERACT_STATUS.AT_INTERACT)
            {
                _MoveCharacter(_charPos + animator.deltaPosition);
                _RotateCharacter(_charRotation * animator.deltaRotation);
                EnableGrounderIK(false);
                if (navigationAgent && navigationAgent.enabled == true)
                {
                    navigationAgent.velocity = (_charPos - _prevPos) / Time.deltaTime;
                }

                return true;
            }
            else
            {
                EnableGrounderIK(true);
                // While heading to the interaction, root motion is applied only during the go-to
                // phase; with an enabled agent the warp on interaction exit is also armed.
                if (_duringGotoInteraction)
                {                    
                    _MoveCharacter(_charPos + animator.deltaPosition);
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                }
                if (navigationAgent && navigationAgent.enabled == true)
                {
                    _activateNavAtInteractExit = true;
                    navigationAgent.velocity = (_charPos - _prevPos) / Time.deltaTime;
                }
                return true;
            }
        }

        protected override bool AnimExitEventHandler_Interact(AnimatorStateInfo stateInfo)
        {
            // On leaving either interaction exit state, the agent is warped to where the animation
            // left the character so navigation resumes from there.
            if (stateInfo.shortNameHash == c_state_interact_exit_id || stateInfo.shortNameHash == c_state_interact_exit_with_turn_id)
            {
                if (_activateNavAtInteractExit)
                {
                    MoveNavigationAgent(_charPos, true);
                    _activateNavAtInteractExit = false;
                }
            }
            return base.AnimExitEventHandler_Interact(stateInfo);
        }

        //JUMP
        protected override bool Update_Jump()
        {
            // Mid-jump the frame is claimed only in the jump idle start state, where a new jump
            // may begin; otherwise other handlers still run.
            if (_jumpState.value != 0)
            {
                //ANIM - We allow in this state to create new jumps.
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_idle_start_id)
                {
                    return true;
                }
            }
            else
            {
                // A jump begins on positive vertical input unless the horizontal input state is
                // backward; its direction flag and run mode come from the horizontal input.
                if (_verticalInput > 0 )
                {
                    if (_horizontalInputState.value >= 0)
                    {
                        _BeginJump(_horizontalInput > 0, _horizontalInputRunMode);

                        _ResetInterruptedAnimation();
                        return true;
                    }
                }
            }
            return false;
        }        

        protected override bool OnAnimatorMove_Jump()
        {
            // Jump states run from 1 (start) to 6 (end); each applies root motion, and states 1
            // and 4 also probe ground with the falling check height.
            if (_jumpState.value != 0)
            {
                EnableGrounderIK(false);
                // offset records the height before the move; state 2 leaves it at float.MaxValue,
                // so any drop during deceleration is not counted as fall distance.
                float offset = float.MaxValue;
                switch (_jumpState.value)
                {
                    case 1://Starting jump

                        offset = _charPos.y;

                        _MoveCharacter(_charPos + animator.deltaPosition);

                        //We always search for the ground when jumping
                        _CheckGroundTouch(c_fallingGroundCheckHeight);
                        break;

                    case 2: //Deceleration
                        _MoveCharacter(_charPos + animator.deltaPosition);

                        _OnAnimatorMove_ExternalForces(false);
                        break;
                    case 3: //Jump idle. Arrived to the maximun height, there is a transition
                                      //before the falling animation.
                                      
                        offset = _charPos.y;

                        _MoveCharacter(_charPos + animator.deltaPosition);

                      _OnAnimatorMove_ExternalForces(false);
                        break;
                        
                    case 4:
                        offset = _charPos.y;

                        _MoveCharacter(_charPos + animator.deltaPosition);
                      _OnAnimatorMove_ExternalForces(false);
                        _CheckGroundTouch(c_fallingGroundCheckHeight);
                        break;
                    case 5:
                        offset = _charPos.y;

                     
                        _MoveCharacter(_charPos + animator.deltaPosition);


                      _OnAnimatorMove_ExternalForces(false);
                        break;
                    case 6: //End Jump
                        offset = _charPos.y;

                        _MoveCharacter(_charPos + animator.deltaPosition);
                        // Returns true only when no ground is found within the tolerance, in which
                        // case a fall has normally been started and the jump state is left to it.
                        float fallTolerance = _GetJumpFallTolerance();
                        //Stick to floor
                        if (OnAnimatorMove_DetectGroundTouchOrFall(fallTolerance, fallTolerance))
                        {
                            _ExitJumpState();
                        }
                        break;
                }

                _RotateCharacter(_charRotation * animator.deltaRotation);

                // Every drop during the jump adds to the fall distance; a move from 3.0 to 2.8
                // adds 0.2, and crossing hardFallDistance raises the hard-fall flag.
                if (offset != float.MaxValue)
                {
                    float charHeightDiff = offset - _charPos.y;
                    if (charHeightDiff > 0)
                    {
                        _currFallDistance += charHeightDiff;
                        
                        _lastFallDistance = _currFallDistance;
                        
                        if (_hardFall.value == false)
                        {
                            if (_currFallDistance > hardFallDistance)
                            {
                                AnimStateManager.ChangeState(animator, ref _hardFall, true);
                            }
                        }
                    }
                }
                return true;
            }

            return false;
        }

        protected override bool Update_Ledges()
        {
            // Ledge grabs are never started from Update in this class.
            return false;
        }

        protected override bool AnimEnterEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            bool ret = base.AnimEnterEventHandler_Ledges(stateInfo);
            return ret;
        }
        protected override bool AnimExitEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            return base.AnimExitEventHandler_Ledges(stateInfo);
        }

        protected override bool OnAnimatorMove_Ledges()
        {
            // While a ledge climb is active only ledge collisions are checked; this handler does
            // not move the character.
            if (_ledgeClimb.value == 0)
                return false;

            _CheckCollisionEvents_Ledges();

            return true;
        }

        protected override void _ResetCharState_Movement(bool onlyAnimator)
        {
            base._ResetCharState_Movement(onlyAnimator);
            // With an agent, the rotation factor restarts at its neutral value of 1.
            if (navigationAgent)
            {
                _currNavRotationFactor = 1;
            }
        }

        public override bool IsMoving()
        {
            // A running MoveTo counts as moving even when the base would not say so.
            if (IsDuringMoveTo())
            {
                return true;
            }
            return base.IsMoving();
        }

        public Vector3 GetNavHeading()
        {
            // If we are currently using NavMesh return the agent's desired heading
            if (navigationAgent && navigationAgent.enabled == true)
            {
                return navigationAgent.desiredVelocity.normalized;
            }

            if (_movingTo)
            {
                return (_moveToTarget.transform.position - _charPos).normalized;
            }

            return new Vector3(0, 0, 0);
        }

        protected void _ApplyCameraShake()
        {
            // The shake is scaled by the horizontal distance to the player; with distances (10,
            // 200) and the player 105 away the factor is 1 - 0.5 = 0.5, and it stays 1 at 10 or
            // closer and 0 at 200 or beyond.
            if (cameraShakeHeight.x != 0 || cameraShakeHeight.y != 0)
            {
                Vector3 toPlayer = GameManager.Instance.PlayerController.GetCharPos() - _charPos;
                toPlayer.y = 0;
                float charDistance = toPlayer.magnitude;
                float factor = (1.0f - Mathf.Clamp01((charDistance - cameraShakeDistances.x) / (cameraShakeDistances.y - cameraShakeDistances.x)));
                GameManager.Instance.PlayerCamera.CameraShake(cameraShakeHeight * factor, cameraShakeReduction * factor, cameraShakeDuration, cameraShakeRate, controllerVibration);
            }
        }


        public override bool IsDuringTurn()
        {
            // Turn footstep audio forces a turn report for the length of its call.
            if (_forceTurn)
                return true;

            return base.IsDuringTurn();
        }

        protected void OnFoot1TurnAudio()
        {
            // The flag is raised only around the base footstep call, so code run inside it sees a
            // turn.
            _forceTurn = true;
            OnFoot1Audio();
            _forceTurn = false;
        }

        protected void OnFoot2TurnAudio()
        {
            _forceTurn = true;
            OnFoot2Audio();
            _forceTurn = false;
        }

        protected override void OnFoot1Audio()
        {
            // Every footstep, turning or not, also triggers the distance-scaled camera shake.
            base.OnFoot1Audio();
            _ApplyCameraShake();
        }

        protected override void OnFoot2Audio()
        {
            base.OnFoot2Audio();
            _ApplyCameraShake();
        }





        /// <summary>
        /// TURN SECTION
        /// </summary>

        bool Update_Turn()
        {
            // Every path returns false, so turning never claims the Update frame here.
            if (_jumpState.value != 0 && _jumpState.value != 6)
                return false;

            if (_startSlide.value || _sliding.value)
                return false;

            return false;
        }




        protected override float _UpdateHorizontalInput(float horizInput)
        {
            // Only forward input is slowed: within slowDownNavDistance of the agent's steering
            // target (or the MoveTo target without navigation) it shrinks in proportion to the
            // distance. For example, 1 at 0.5 units with a distance of 2 becomes 0.25; a distance
            // setting of 0 never slows.
            if (horizInput > 0)
            {
                Vector2 distVec;
                // The agent's steering target is used only while it is navigating and wants to
                // move; otherwise the MoveTo target is used, and with neither the input is
                // returned unchanged.
                if (_DuringNavigation() && navigationAgent.desiredVelocity.magnitude > 1e-07f)
                {
                    distVec = new Vector2(navigationAgent.steeringTarget.x - _transform.position.x, navigationAgent.steeringTarget.z - _transform.position.z);
                }
                else if (_movingTo)
                {
                    distVec = new Vector2(_moveToTarget.transform.position.x - _transform.position.x, _moveToTarget.transform.position.z - _transform.position.z);
                }
                else
                    return horizInput;

                float distVecMag = distVec.magnitude;
                if (distVecMag < slowDownNavDistance)
                {
                    horizInput *= distVecMag / slowDownNavDistance;
                }
            }
            return horizInput;
        }

        protected override void _UpdateMovementSpeedFromHorizontalSpeed(bool allowBackwards)
        {
            // The animator speed parameters mirror _currHorizontalSpeed directly; allowBackwards
            // is not consulted.
            AnimStateManager.ChangeState(animator, ref _movementSpeed, _currHorizontalSpeed);
            AnimStateManager.ChangeState(animator, ref _absMovementSpeed, System.Math.Abs(_currHorizontalSpeed));
        }

        bool Update_Walk()
        {
            return _UpdateHorizontalMovement(true);
        }
        bool Update_Idle()
        {
            // Leaving movement resets idle events once before the state is set to idle; the method
            // always returns false.
            if (_movement.value != 0)
            {
                _ResetCharState_IdleEvents();
                AnimStateManager.ChangeState(animator, ref _movement, 0);
            }
            Update_IdleEvents();

            return false;
        }


        bool AnimEnterEventHandler_Turn(AnimatorStateInfo stateInfo)
        {
            // Entering any turn state cancels a stop at a wall; the on-spot turn also zeroes the
            // movement state.
            if (stateInfo.shortNameHash == c_state_turn_run_id || stateInfo.shortNameHash == c_state_turn_run_reverse_id ||
               stateInfo.shortNameHash == c_state_turn_walk_id || stateInfo.shortNameHash == c_state_turn_walk_reverse_id ||
               stateInfo.shortNameHash == c_state_turn_on_spot_id ||
               stateInfo.shortNameHash == c_state_turn_crouch_idle_id || stateInfo.shortNameHash == c_state_turn_crouch_walk_id)
            {
                if (stateInfo.shortNameHash == c_state_turn_on_spot_id)
                {
                    AnimStateManager.ChangeState(animator, ref _movement, 0);
                }
                _ExitStopWall();
                return true;
            }
            return false;
        }

        bool AnimExitEventHandler_Turn(AnimatorStateInfo stateInfo)
        {
            // Leaving any turn state cancels a stop at a wall as well.
            if (stateInfo.shortNameHash == c_state_turn_run_id || stateInfo.shortNameHash == c_state_turn_run_reverse_id ||
                stateInfo.shortNameHash == c_state_turn_on_spot_id || stateInfo.shortNameHash == c_state_turn_walk_id ||
                stateInfo.shortNameHash == c_state_turn_walk_reverse_id ||
                stateInfo.shortNameHash == c_state_turn_crouch_idle_id || stateInfo.shortNameHash == c_state_turn_crouch_walk_id)
            {
                _ExitStopWall();
                return true;
            }
            return false;
        }

        protected override bool AnimEnterEventHandler_Movement(AnimatorStateInfo stateInfo)
        {
            if (base.AnimEnterEventHandler_Movement(stateInfo) == true)
                return true;

            return false;
        }

        bool OnAnimatorMove_Turn()
        {
            AnimatorStateInfo animatorInfo = animator.GetCurrentAnimatorStateInfo(0);


            // Claims the frame while the turn flag is set, applying root motion and probing
            // ground, which may start a fall.
            if (_turn.value == false)
                return false;

            _MoveCharacter(_charPos + animator.deltaPosition);
            _RotateCharacter(_charRotation * animator.deltaRotation);
            OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, aboveGroundTolerance);
            return true;
        }

        protected bool _DuringNavigation()
        {

            // True while the agent is enabled and has a path or is still computing one.
            if (NavigationAgent!=null && navigationAgent.enabled == true)
            {
                if (navigationAgent.hasPath == true || navigationAgent.pathPending == true)
                {
                    return true;
                }
            }
            return false;
        }

        public void OrientateTowards(Transform target)
        {
            // While this target is set, the shuffle step turns toward it and MoveTo stops feeding
            // forward input.
            _orientateTarget = target;
        }

        protected override bool _FixedUpdate_LookAtShuffle()
        {
            // Orientating to a target takes priority; next, without shuffleDuringNavigation, any
            // shuffle is slowed down while navigating with input, and only then does the base
            // shuffle run.
            if (_FixedUpdate_OrientateToTarget())
                return true;

            if (!shuffleDuringNavigation && _DuringNavigation() && _horizontalInput != 0)
            {
                _Update_SlowShuffle(shuffleSlowdownSpeed);
                return true;
            }

            return base._FixedUpdate_LookAtShuffle();
        }

        /// <summary>
        /// Slowdown speed used when an orientate target is reached or dropped.
        /// </summary>
        protected const float _fastShuffleStopSpeed = 15.0f;

        protected Transform _orientateTarget;

        public bool shuffleDuringNavigation;

        /// <summary>
        /// Created on the first MoveTo and reused afterwards; its position is the current
        /// destination.
        /// </summary>
        protected GameObject _moveToTarget;
        /// <summary>
        /// True from MoveTo until arrival, StopMove or a manual Move.
        /// </summary>
        protected bool _movingTo = false;
        /// <summary>
        /// Scratch vectors holding X and Z of the character and the destination.
        /// </summary>
        Vector2 _currMovePos;
        Vector2 _targetMovePos;

        /// <summary>
        /// Null until the first MoveTo creates the target object.
        /// </summary>
        public Transform MoveToTarget { get { return (_moveToTarget != null) ? _moveToTarget.transform : null; } }

        public bool IsDuringMoveTo()
        {
            return _movingTo;
        }

        protected float _AngleToMoveToTarget()
        {
            // Planar angle, 0 to 180 degrees, between the heading and the direction to the target;
            // it needs _moveToTarget to exist.
            Vector3 toTarget = _moveToTarget.transform.position - _charPos;
            toTarget.y = 0;
            toTarget.Normalize();

            Vector3 charOr = GetCharHeading() * Vector3.forward;
            charOr.y = 0;

            return Vector3.Angle(toTarget, charOr);
        }

        public void MoveTo(Vector3 dest, float moveSpeed, float stoppingDistance = 0.05f)
        {
            // The speed is always updated; when already moving to a point within 1 mm of dest, the
            // stop distance and turn rate are left as they were.
            _movingToSpeed = moveSpeed;
            if (_movingTo)
            {
                if ((_moveToTarget.transform.position - dest).magnitude < 0.001f)
                    return;
            }

            if (_moveToTarget == null)
            {
                _moveToTarget = new GameObject("PetMoveTarget");
            }

            _moveToTarget.transform.position = dest;

            Vector3 tmpVec = (_moveToTarget.transform.position - _charPos);
            tmpVec.y = 0;
            tmpVec.Normalize();

            float tmpVal;
            float angleDif = _ComputeAngleDifForShuffle(tmpVec, _orientateAngleTolerance, out tmpVal);
            // A large turn makes the character orientate first; forward input resumes once the
            // orientate target is cleared.
            if (angleDif > shuffleToMoveTolerance)
            {
                OrientateTowards(_moveToTarget.transform);
            }

            _movingTo = true;
            _moveToStopDistance = stoppingDistance;
            // Each new destination resets the turn rate to moveToTargetRotCorrection.
            _currMoveToRotation = moveToTargetRotCorrection;
        }

        public void StopMove()
        {
            // Ending the move first raises the end event if a move was running, then input and run
            // mode are cleared.
            _EndMoveTo(false);
            _horizontalInput = 0;
            _horizontalInputRunMode = false;
        }

        public override void Move(float horizontal, float vertical, bool run = false)
        {
            // Ignored during a jump, fall or ledge grab; otherwise a manual move cancels any
            // MoveTo before the base applies it.
            if (IsJumping() || IsFalling() || IsInLedgeGrab())
                return;

            _EndMoveTo(false);

            base.Move(horizontal, vertical, run);
        }

        public delegate void MoveToEndEvent();
        /// <summary>
        /// Raised once when a MoveTo ends for any reason (arrival, StopMove or a manual Move).
        /// </summary>
        public event MoveToEndEvent MoveToEndEventHandler;

        protected virtual void _EndMoveTo(bool force)
        {
            // _movingTo is cleared before raising the event, so a handler that calls MoveTo again
            // starts a fresh move that this call does not end; force is not read here.
            if (_movingTo)
            {
                _movingTo = false;
                if (MoveToEndEventHandler != null)
                    MoveToEndEventHandler();
            }
        }

        protected float _movingToSpeed = 1;
        protected float _moveToStopDistance = 0.05f;

        protected bool _FixedUpdate_MoveTo()
        {
            if (_movingTo)
            {
                // Arrival is judged on X and Z only, so a height difference never blocks it.
                _currMovePos.x = _charPos.x;
                _currMovePos.y = _charPos.z;
                _targetMovePos.x = _moveToTarget.transform.position.x;
                _targetMovePos.y = _moveToTarget.transform.position.z;
                // Within the stop distance the move ends and input is zeroed, returning true;
                // otherwise, with no orientate target, the move speed is fed as horizontal input.
                if (Vector2.Distance(_currMovePos, _targetMovePos) <= _moveToStopDistance)
                {
                    _EndMoveTo(true);
                    _horizontalInput = 0;
                    return true;
                }
                else if (_orientateTarget == null)
                {
                    _horizontalInput = _movingToSpeed;
                }
            }
            return false;
        }

        /// <summary>
        /// Degrees of remaining error at which orientation toward a target counts as done.
        /// </summary>
        protected float _orientateAngleTolerance = 5;

        protected virtual bool _FixedUpdate_OrientateToTarget()
        {
            if (_orientateTarget != null)
            {
                // Standing on the target gives no direction, so the target is dropped and the
                // shuffle slowed.
                Vector3 distVec = (_orientateTarget.position - _charPos);
                distVec.y = 0;
                if (distVec.x == 0 && distVec.z == 0)
                {
                    _orientateTarget = null;
                    _Update_SlowShuffle(_fastShuffleStopSpeed);
                    return false;
                }
                distVec.Normalize();
                float speedVal;
                // When _UpdateShuffleSpeed reports false the target is dropped; while turning, any
                // look-at IK weight fades by lookAtClampSpeed per second down to 0.
                if (!_UpdateShuffleSpeed(distVec, _orientateAngleTolerance, 5.0f, out speedVal))
                {
                    _orientateTarget = null;
                    _Update_SlowShuffle(_fastShuffleStopSpeed);
                }
                else if ((_lookAtIK != null && _lookAtIK.solver.target != null) || (lookAtCCDIK != null && lookAtCCDIK.solver.target != null))
                {
                    //Clamp IK
                    if (_lookAtIKWeightFactor > 0.0f)
                    {
                        _lookAtIKWeightFactor -= lookAtClampSpeed * Time.deltaTime;
                        if (_lookAtIKWeightFactor < 0.0f)
                            _lookAtIKWeightFactor = 0.0f;
                        if (_lookAtIK != null)
                            _lookAtIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
                        else
                            lookAtCCDIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
                    }
                }
                // Returns true for every frame a target was set, including the one that drops it
                // because the shuffle step finished.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Radius around the destination within which turn rates keep growing; 0 disables this and
        /// sets the rate to 1.
        /// </summary>
        public float increaseNavRotDistance;
        /// <summary>
        /// Inside the radius the rate grows without limit by increaseDynNavRotSpeed per second;
        /// outside it eases back to defaultRotation. With a speed of 150 and a 0.02 step a rate of
        /// 300 becomes 303 per frame while close.
        /// </summary>
        protected void _IncreaseNavRotNearTargetDynamic(Vector3 dest, float defaultRotation, ref float currRotation)
        {
            if (increaseNavRotDistance != 0)
            {
                Vector2 d = new Vector2(dest.x - _transform.position.x, dest.z - _transform.position.z);
                float dmag = d.magnitude;
                if (dmag < increaseNavRotDistance)
                {
                    currRotation += increaseDynNavRotSpeed * Time.deltaTime;
                }
                else if (currRotation < defaultRotation)
                {
                    currRotation += increaseDynNavRotSpeed * Time.deltaTime;
                    if (currRotation > defaultRotation)
                        currRotation = defaultRotation;
                }
                else if (currRotation > defaultRotation)
                {
                    currRotation -= increaseDynNavRotSpeed * Time.deltaTime;
                    if (currRotation < defaultRotation)
                        currRotation = defaultRotation;
                }
            }
            else
                currRotation = 1;
        }

        /// <summary>
        /// Same easing as the dynamic version but around a neutral factor of 1; with a speed of 4
        /// and a 0.02 step the factor grows by 0.08 per frame inside the radius.
        /// </summary>
        protected void _IncreaseNavRotNearTarget(Vector3 dest, ref float currRotation)
        {
            if (increaseNavRotDistance != 0)
            {
                Vector2 d = new Vector2(dest.x - _transform.position.x, dest.z - _transform.position.z);
                float dmag = d.magnitude;
                if (dmag < increaseNavRotDistance)
                {
                    currRotation += increaseStaticNavRotFactorSpeed * Time.deltaTime;
                }
                else if (currRotation < 1)
                {
                    currRotation += increaseStaticNavRotFactorSpeed * Time.deltaTime;
                    if (currRotation > 1)
                        currRotation = 1;
                }
                else if (currRotation > 1)
                {
                    currRotation -= increaseStaticNavRotFactorSpeed * Time.deltaTime;
                    if (currRotation < 1)
                        currRotation = 1;
                }
            }
            else
                currRotation = 1;

        }

        /// <summary>
        /// Multiplier on the agent's angularSpeed when turning along a path; reset to 1 with the
        /// movement state.
        /// </summary>
        protected float _currNavRotationFactor;
        /// <summary>
        /// Current turn rate, in degrees per second, toward a MoveTo destination without an agent.
        /// </summary>
        protected float _currMoveToRotation;

        protected virtual bool OnAnimatorMove_HorizontalMovement()
        {
            // Position before root motion, used as a fallback if ground is lost off navigation.
            Vector3 orPos = _charPos;
            _MoveCharacter(_charPos + animator.deltaPosition);

            if (navigationAgent && navigationAgent.enabled == true)
            {
                // When shuffling toward a pending look-at target (allowed during navigation by
                // shuffleDuringNavigation, or with no input), the character turns by root rotation
                // or toward the look-at direction.
                if ((shuffleDuringNavigation || _horizontalInput == 0) && IsDuringShuffle() && _currPendingLookAtTarget)
                {
                    if (_shuffleTurnSpeed == 0)
                    {
                        _RotateCharacter(_charRotation * animator.deltaRotation);
                    }
                    else
                    {
						_RotateCharacterHeading(Quaternion.RotateTowards(GetCharHeading(), Quaternion.LookRotation(_GetLookAtDestinationVector()), _shuffleTurnSpeed * Time.fixedDeltaTime));
                    }
                }
                else
                {
                    // Otherwise the agent is told this frame's velocity and the heading turns
                    // toward its desired direction at angularSpeed times the factor; with 120
                    // deg/s, factor 1.5 and a 0.02 step that is 3.6 degrees.
                    _IncreaseNavRotNearTarget(navigationAgent.steeringTarget, ref _currNavRotationFactor);

                    Vector3 navVelocity = (_charPos - _prevPos) / Time.deltaTime;
                    navigationAgent.velocity = navVelocity;
                    Vector2 navVelocity2 = new Vector2(navVelocity.x, navVelocity.z);


                    Vector3 move = navigationAgent.desiredVelocity.normalized;
					
					// No turn when there is no desired direction or the character barely moved, so
					// a stopped agent does not spin.
					if (move != Vector3.zero && navVelocity2.magnitude > 0.0001f)
						_RotateCharacterHeading(Quaternion.RotateTowards(GetCharHeading(), _lastFollowGroundOrientation * Quaternion.LookRotation(move), navigationAgent.angularSpeed * _currNavRotationFactor * Time.fixedDeltaTime));
                }
            }
            else
            {
                // Without an agent driving, a MoveTo turns toward the destination at an eased
                // rate; the rate eases toward the agent's angularSpeed when an agent is assigned,
                // otherwise toward moveToTargetRotCorrection.
                if (_orientateTarget == null && _movingTo && _moveToTarget)
                {
                    Vector3 dist = _moveToTarget.transform.position - _charPos;
                    dist.y = 0;
                    dist.Normalize();
                    // The rate is eased toward the agent's angularSpeed when an agent is assigned,
                    // otherwise toward moveToTargetRotCorrection.
                    _IncreaseNavRotNearTargetDynamic(_moveToTarget.transform.position, navigationAgent ? navigationAgent.angularSpeed : moveToTargetRotCorrection, ref _currMoveToRotation);
                    _RotateCharacterHeading(Quaternion.RotateTowards(GetCharHeading(), _lastFollowGroundOrientation * Quaternion.LookRotation(dist), _currMoveToRotation * Time.fixedDeltaTime));
                }
                else if (_shuffleTurnSpeed == 0 || _currPendingLookAtTarget == null)
                {
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                }
                else
                {
					_RotateCharacterHeading(Quaternion.RotateTowards(GetCharHeading(), _lastFollowGroundOrientation * Quaternion.LookRotation(_GetLookAtDestinationVector()), _shuffleTurnSpeed * Time.fixedDeltaTime));
                }

                // An assigned but disabled agent has its velocity zeroed.
                if (navigationAgent)
                {
                    navigationAgent.velocity = new Vector3(0, 0, 0);
                }
            }
            // Passed as initiateFall, so a miss here starts a fall only when the previous ground
            // object was deactivated or disabled.
            bool isAboveFall = false;
            if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, aboveGroundTolerance, isAboveFall))
            {
                if (isAboveFall)
                {
                    Debug.Log("Falling from movement!");
                }
                else if (_IsOnStaticNav() == false)
                {
                    // Off static navigation, a miss moves the character to the ground gizmo when
                    // it exists, otherwise back to where it stood before this frame's root motion.
                    if (_groundTouchGizmo)
                    {
                        _MoveCharacter(_groundTouchGizmo.transform.position);
                    }
                    else
                    {
                        _MoveCharacter(orPos);
                        if (_groundTouchGizmo)
                        {
                            _UpdatePlatformInteractionAndMove(null, new Vector3(0, 0, 0));
                            _OnAnimatorMove_ExternalForces(true);
                        }
                    }
                }
            }
            if (_IsLookingAtTarget())
            {
                _UpdateLookAtWeightFactor();
            }
            // Always false, though callers ignore the result.
            return false;
        }

        protected override bool OnAnimatorMove_Death()
        {
            // While not alive, root motion moves the body with feet IK off; _prevPos is set first
            // so the agent velocity reflects only this frame's motion.
            if (_death.value != (int)ANIM_DEATH.ALIVE)
            {
                _prevPos = _charPos;
                _MoveCharacter(_charPos + animator.deltaPosition);
                _RotateCharacter(_charRotation * animator.deltaRotation);

                if (navigationAgent)
                {
                    navigationAgent.velocity = (_charPos - _prevPos) / Time.deltaTime;
                }
                EnableGrounderIK(false);
                return true;
            }
            return false;
        }

        protected override void _ApplyCurrentPlatformInertia(bool onHeight = true)
        {
            if (_currPlatform)
            {
                // With onHeight false the vertical part of the platform's inertia is dropped and
                // only its horizontal movement is carried over.
                if (onHeight)
                {
                    _MoveCharacter(_charPos + _currPlatformInertia);
                }
                else
                {
                    Vector3 v = new Vector3(_currPlatformInertia.x, 0, _currPlatformInertia.z);
                    _MoveCharacter(_charPos + v);
                }
            }
        }

        protected override bool _CheckCollisionEvents_Wall(bool useWallAnim = true, bool forceStopFromRun = false, bool backwardCheck = true)
        {
            // Wall collision checks never fire for these characters.
            return false;
        }

        protected override bool OnAnimatorMove_Wall()
        {
            // During a wall stop root motion still moves the character; collisions are rechecked
            // during transitions, and losing ground resets the horizontal movement state.
            if (_stopWall.value != 0)
            {
                _MoveCharacter(_charPos + animator.deltaPosition);

                if (animator.IsInTransition(0))
                {
                    _CheckCollisionEvents_Wall(false, false, true);
                }

                if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, aboveGroundTolerance))
                {
                    _ResetHorizontalMovementState();
                }
                _RotateCharacter(_charRotation * animator.deltaRotation);

                return true;
            }
            return false;
        }
    }
}
