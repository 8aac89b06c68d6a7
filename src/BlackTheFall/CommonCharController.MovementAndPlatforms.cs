using UnityEngine;
using System;

namespace BlackTheFall
{
	// Base class for agents with autonomous motion and behavior
	public abstract partial class CommonCharController : MonoBehaviour
	{
		/// <summary>
		/// Horizontal or lateral movement (in meters per second).
		/// </summary>
		public float MovementSpeed { get { return _movementSpeed.value; } }
		
		/// <summary>
		/// Absolute horizontal or lateral movement (in meters per second).
		/// </summary>
		public float AbsMovementSpeed { get { return _absMovementSpeed.value; } }
		/// <summary>
		/// Returns true if checker is moving.
		/// </summary>
		public virtual bool IsMoving() 
		{
			return (_absMovementSpeed.value > _minIdleEventWeight); 
		}

		/// <summary>
		/// Returns true if checker is in the middle of a turnting animation.
		/// </summary>
		public virtual bool IsDuringTurn()
		{
			if (_turn.value)
			{
				return true;
			}
			if (IsInTurnAnim())
			{
				return true;
			}
			return false; 
		}

		/// <summary>
		/// Returns true if checker is in the middle of a turnting animation.
		/// </summary>
		public bool IsInTurnAnim()
		{
			// Only layer 0 is checked; turns on other layers are not detected.
			if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_run_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_run_reverse_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_on_spot_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_walk_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_walk_reverse_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_crouch_idle_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_crouch_walk_id)
			{
				return true;
			}
			return false; 
		}

		/// <summary>
		/// Returns if checker is crouching.
		/// </summary>
		public bool IsInCrouch()
		{
			return _crouch.value;
		}
	
		/// <summary>
		/// Returns character position during the previous frame (before moving in the current frame).
		/// </summary>
		public Vector3 PrevCharPos()
		{
			return _prevPos;
		}
	
		/// <summary>
		/// Returns the character last move vector (as computed when character was moved lately).
		/// </summary>
		public Vector3 LastMoveVector { get { return _lastMoveVector; } }

		protected void _UpdateLookAtWeightFactor()
		{
			// A max weight of zero turns the look-at handling off completely.
			if (_maxLookAtIKWeight == 0f) return;
			
			// Stop LookAt effect if there's no target
			if ((_lookAtIK && _lookAtIK.solver.target == null) ||
			    (lookAtCCDIK && lookAtCCDIK.solver.target == null))
			{
				if (_useLookAtIK)
				{
					if ((_lookAtIK && _lookAtIK.enabled) ||
					    (lookAtCCDIK && lookAtCCDIK.enabled))
					{
						_currLookAtIKWeight = 0f;
						_lookAtIKWeightFactor = 0f;
						if (_lookAtIK)
						{
							_lookAtIK.solver.IKPositionWeight = 0f;
						}
						else
						{
							lookAtCCDIK.solver.IKPositionWeight = 0f;
						}
						_lookAtTarget = _pendingLookAtTarget = _currPendingLookAtTarget = null;
						_lookAtTargetPriority = 0;
						_shuffleToLookAt = false;	
						_shuffleTurnSpeed = 0f;
					}
				}
				return;
			}
			
			float aligned;
			if (IsPlayingIdleEventAnim())
			{
				aligned = 0f;
			}
			else
			{
				aligned = _ComputeInterestPointBehindFactor(GetLookAtTarget().transform);
			}
			// The weight factor moves toward the alignment value at lookAtClampSpeed per second
			// and is clamped so that it never overshoots.
			if (aligned < _lookAtIKWeightFactor)
			{
				_lookAtIKWeightFactor -= lookAtClampSpeed * Time.deltaTime;
				if (_lookAtIKWeightFactor < aligned)
				{
					_lookAtIKWeightFactor = aligned;
				}
			}
			else if (aligned > _lookAtIKWeightFactor)
			{
				_lookAtIKWeightFactor += lookAtClampSpeed * Time.deltaTime;
				if (_lookAtIKWeightFactor > aligned)
				{
					_lookAtIKWeightFactor = aligned;
				}
			}
			
			// The factor is only applied once the ramped weight has reached its maximum, which
			// leaves the ramp-up elsewhere in full control.
			if (_currLookAtIKWeight == _maxLookAtIKWeight)
			{
				if (_lookAtIK)
				{
					_lookAtIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
				}
				else if (lookAtCCDIK)
				{
					lookAtCCDIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
				}
			}
		}

		// ***** Movement *****
		// 0 MOVEMENT - WALK / RUN
		private void _InitStateNames_Movement()
		{
			// HorizontalInput was just split into HorizontalInput and SignedHorizInput, but kept old name for continuity.
			_horizontalInputState = new global::Utils.AnimState<int>("HorizontalInput", 0);
			_signedHorizInputState = new global::Utils.AnimState<int>("SignedHorizInput", 0);
			_verticalInputState = new global::Utils.AnimState<int>("VerticalInput", 0);
			_movement = new global::Utils.AnimState<int>("Movement", 0);
			_forwardFoot = new global::Utils.AnimState<float>("ForwardFoot", -1f);
			_stopFromWalk = new global::Utils.AnimState<float>(c_state_stop_from_walk, -1f);
			_movementSpeed = new global::Utils.AnimState<float>("MovementSpeed", 0f);
			_absMovementSpeed = new global::Utils.AnimState<float>("AbsMovementSpeed", 0f);
			_currHorizontalSpeed = 0f;
			_turn = new global::Utils.AnimState<bool>("Turn", false);
			_crouch = new global::Utils.AnimState<bool>("Crouch", false);
			_shuffleSpeed = new global::Utils.AnimState<float>("ShuffleSpeed", 0f);
			_animEventsBlend = new global::Utils.AnimState<float>("AnimEventsBlend", 0.999f);
		}

		protected virtual void _ResetCharState_Movement(bool onlyAnimator)
		{
			global::Utils.AnimStateManager.ChangeState(animator, ref _horizontalInputState, 0);
			global::Utils.AnimStateManager.ChangeState(animator, ref _signedHorizInputState, 0);
			global::Utils.AnimStateManager.ChangeState(animator, ref _verticalInputState, 0);
			global::Utils.AnimStateManager.ChangeState(animator, ref _movement, 0);
			global::Utils.AnimStateManager.ChangeState(animator, ref _forwardFoot, -1f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _stopFromWalk, 0f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _movementSpeed, 0f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _absMovementSpeed, 0f);
			_currHorizontalSpeed = 0f;
			_currPlatformInertia = new Vector3(0f, 0f, 0f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _turn, false);
			global::Utils.AnimStateManager.ChangeState(animator, ref _crouch, false);
			_prevCrouch = false;
			global::Utils.AnimStateManager.ChangeState(animator, ref _shuffleSpeed, 0f);
			if ( ! onlyAnimator && _charSounds)
			{
				_charSounds.ResetState(); // Force stop any playback
			}
			// float.MaxValue in x marks that there is no previous position yet.
			_prevPos = new Vector3(float.MaxValue, 0f, 0f);
			_timeSinceNoHorizInput = float.MaxValue;
			_movementSpeedAtNoHorizInput = 0f;
		}

		/// <summary>
		/// Reset input commands, if any sent by external logic during the current frame.
		/// </summary>
		public virtual void ResetInput(bool untilRelease)
		{
			_horizontalInput = 0f;
			_horizontalInputRunMode = false;
			_verticalInput = 0f;
			_use = false;
		}
	
		/// <summary>
		/// Invoke movement on character.
		/// </summary>
		public virtual void Move(float horizontal, float vertical, bool run = false)
		{
			// Only the positive side is clamped; negative input is passed through unchanged.
			if (horizontal > 2f)
			{
				horizontal = 2f;
			}
			_horizontalInput = horizontal;
			_verticalInput = vertical;
			_horizontalInputRunMode = run;
		}
		
		protected virtual void _ResetHorizontalMovementState()
		{
			_currHorizontalSpeed = 0f;
			global::Utils.AnimStateManager.ChangeState(animator, ref _movementSpeed, 0f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _absMovementSpeed, 0f);
			global::Utils.AnimStateManager.ChangeState(animator, ref _movement, 0);
		}
		
		protected float _UpdateHorizontalSpeedFromInput(float horizInput, bool allowRun, bool allowBackwards, bool applySmooth)
		{
			if (allowRun && _horizontalInputRunMode)
			{
				// Run mode doubles the input, so full input 1 becomes 2, the run speed, and it is
				// capped at 2.
				horizInput *= 2f;
				if (horizInput > 2f) horizInput = 2f;
			}
			if ( ! applySmooth || horizontalSpeedSmoothVelocity == 0f)
			{
				_currHorizontalSpeed = horizInput;
			}
			else
			{
				float speedVelocity = horizontalSpeedSmoothVelocity;
				if (_movementAnimatorSpeed > 1f && c_horizSpeedSmoothBasedOnAnimatorSpeed != 0f)
				{
					float spdDiff = _movementAnimatorSpeed - 1f;
					if (spdDiff > c_runAnimatorSpeedIncrease) spdDiff = c_runAnimatorSpeedIncrease;
					// factor is spdDiff / c_runAnimatorSpeedIncrease, from 0 to 1. Example:
					// animator speed 1.1 with an increase of 0.2 gives 0.5, so half the extra
					// smoothing is added.
					float factor = 1f - (c_runAnimatorSpeedIncrease - spdDiff) / c_runAnimatorSpeedIncrease;
					speedVelocity += c_horizSpeedSmoothBasedOnAnimatorSpeed * factor;
				}
				if (horizInput > _currHorizontalSpeed)
				{
					if (_currHorizontalSpeed > 1d)
					{ // Need to ease into run
						_currHorizontalSpeed += speedVelocity * Time.deltaTime;
					}
					else
					{ // Easy to initiate walking
						_currHorizontalSpeed += speedVelocity * Time.deltaTime;
					}
					if (_currHorizontalSpeed > horizInput)
					{
						_currHorizontalSpeed = horizInput;
					}
				} 
				else
				{
					_currHorizontalSpeed -= speedVelocity * Time.deltaTime;
					if (_currHorizontalSpeed < horizInput)
					{
						_currHorizontalSpeed = horizInput;
					}
				}
			}
			
			_UpdateMovementSpeedFromHorizontalSpeed(allowBackwards);
			
			// The raw target input is returned rather than the smoothed speed, so callers pick
			// walk or run from intent.
			return Math.Abs(horizInput);
		}
		
		/// <summary>
		/// Derived classes might need to make changes to the horizontal input before it's applied (like adjusting it to the
		/// current lean factor while running).
		/// </summary>
		protected virtual float _UpdateHorizontalInput(float horizInput)
		{
			return horizInput;
		}
		
		protected virtual void _RestoreAnimatorSpeed()
		{
			if (animator.speed > 1f)
			{
				animator.speed -= c_runAnimatorSpeedDecreaseVelocity * Time.deltaTime;
				if (animator.speed < 1f)
				{
					animator.speed = 1f;
				}
				_movementAnimatorSpeed = animator.speed;
			}
		}
		
		protected virtual bool _UpdateHorizontalMovement(bool allowRun, bool allowBackwards = false)
		{
			// A stop at an edge keeps the character in place until OnBecomeInterruptable_StopEdge
			// returns the state to idle.
			if (_movement.value == (int)ANIM_MOVEMENT.STOP_EDGE)
			{			
				// While stopping at an edge disable horizontal movement
				return false;
			}	
			
			bool moved = false;
			
			float horizInput = 0f;
			if (_CanMoveDuringSlide())
			{
				horizInput = _UpdateHorizontalInput(_horizontalInput);
			}

			float horizSpeed = _UpdateHorizontalSpeedFromInput(horizInput, allowRun, allowBackwards, true);
			
			// Speed up or slow down animation (also to give a way to override the horizontal speed using an impulse)
			if (_movementSpeed.value > 1f)
			{
				// Above walking speed, the animator speed scales with how far past 1 the movement
				// speed is. Example: speed 2 with an increase of 0.3 gives 1.3, approached at a
				// capped rate per second.
				float factor = 1f + (_movementSpeed.value - 1f) * c_runAnimatorSpeedIncrease;
				_movementAnimatorSpeed = factor;
				if (factor > animator.speed)
				{
					if (factor - animator.speed > c_runAnimatorMaxSpeedIncreaseVelocity * Time.deltaTime)
					{
						animator.speed += c_runAnimatorMaxSpeedIncreaseVelocity * Time.deltaTime;
					}
					else
					{
						animator.speed = factor;
					}
				}
				else if (factor < animator.speed)
				{
					if (animator.speed - factor > c_runAnimatorMaxSpeedIncreaseVelocity * Time.deltaTime)
					{
						animator.speed -= c_runAnimatorMaxSpeedIncreaseVelocity * Time.deltaTime;
					}
					else
					{
						animator.speed = factor;
					}
				}
			}
			else
			{
				_RestoreAnimatorSpeed();
			}
			if (horizSpeed != 0f)
			{
				if (horizSpeed > 1f)
				{
					if (_movement.value != (int)ANIM_MOVEMENT.RUN)
					{
						global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.RUN); // Start running
					}
					_ResetInterruptedAnimation();
				}
				else
				{
					if (_movement.value != (int)ANIM_MOVEMENT.WALK)
					{
						global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.WALK); // Start walking
					}
					_ResetInterruptedAnimation();
				}
				moved = true;
				_timeSinceNoHorizInput = float.MaxValue;
			}
			else if (_horizontalInput == 0f)
			{
				// float.MaxValue means input was present last frame; this records when input
				// stopped and the speed at that moment.
				if (_timeSinceNoHorizInput == float.MaxValue)
				{ // Just stopped moving now
					_timeSinceNoHorizInput = Time.time;
					// Sliding down does not count as walking speed, so releasing input while
					// sliding never leads into a stop-walk or stop-run animation.
					if (_jumpState.value == (int)ANIM_JUMP.SLIDE_DOWN)
					{
						_movementSpeedAtNoHorizInput = 0f;
					}
					else
					{
						_movementSpeedAtNoHorizInput = _movementSpeed.value;
					}
				}
				else if (Time.time - _timeSinceNoHorizInput > _timeToEnterStopWalk &&
						(_movement.value != (int)ANIM_MOVEMENT.STOP_EDGE))
				{
					if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_walk_id)
					{
						// Speed above 1.5 means the character was running, so the run stop is used
						// even from the walk state.
						if (_movementSpeedAtNoHorizInput > 1.5f)
						{
							global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_RUN);
							global::Utils.AnimStateManager.ChangeState(animator, ref _stopFromWalk, 1f); // Stop run from walk
						}
						else if (_movementSpeedAtNoHorizInput >= c_minSpeedForStopWalk)
						{
							global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_WALK);
							global::Utils.AnimStateManager.ChangeState(animator, ref _stopFromWalk, 0f);
						}
						else if (_movement.value == (int)ANIM_MOVEMENT.STOP_RUN || _movement.value == (int)ANIM_MOVEMENT.STOP_WALK)
						{
							global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.IDLE);
						}
					}
				}
			}
			else
			{ // Reset since when there's input
				_timeSinceNoHorizInput = float.MaxValue;
			}
			return moved;
		}
		
		protected void _MoveCharTo(Vector3 pos, bool keepOnGround)
		{
			_MoveCharacter(pos);
			if (keepOnGround)
			{
				_CheckGroundTouch((c_onGroundCheckHeight + _moveCharFallGroundTolerance), 1f, true, true);
			}
		}

		private void OnBecomeInterruptable_StopEdge()
		{
			if (_movement.value == (int)ANIM_MOVEMENT.STOP_EDGE)
			{ // Allow animator and external logic to force state
				global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.IDLE);
			}		
		}
		
		protected virtual void _OnAnimatorMove_ExternalForces(bool onGround)
		{
			if (onGround)
			{
				_OnAnimatorMove_MoveWithPlatform(true, true);
				_ApplyCurrentSlopeSlide();
				// Resetting the air reduction start while grounded makes the air friction ramp
				// begin from the moment the character leaves the ground.
				_airReductionStartTime = Time.fixedTime;
			}
			else
			{
				Vector3 prevPos = _charPos;
				
				_ApplyCurrentPlatformInertia(true);
				_ApplyLastSlopeSlide();
				
				// Now make sure it doesn't cross any walls
				// Traveled in this iteration:
				Vector3 travel = _charPos - prevPos;
				float travelDist = travel.magnitude;
				// Inertia and slope slide together are capped to _maxInertiaDistance per step so a
				// large platform impulse cannot throw the character through walls.
				if (travelDist > _maxInertiaDistance)
				{
					travelDist = _maxInertiaDistance;
					travel = travel.normalized * travelDist;
					_MoveCharacter(prevPos + travel);
				}
				// Air friction grows with the time since the character last touched a platform, so
				// a long fall bleeds off all carried inertia. Example: airFriction 2 and 0.25 s in
				// the air remove 0.5 m of this step's travel.
				float distToReduce = (Time.fixedTime - _airReductionStartTime) * airFriction;
				// When the accumulated reduction covers the whole step, the character keeps its
				// pre-inertia position for this step.
				if (distToReduce >= travelDist)
				{
					_MoveCharacter(prevPos);
				}
				else
				{
					// travelDist is above zero here because distToReduce is never negative, so
					// this division cannot hit zero.
					Vector3 norm = travel / travelDist;
					_MoveCharacter(_charPos + (-norm) * distToReduce);
				}
			}
		}
		
		// Returns true if uncrouches
		// Check if can uncrouch w/o hitting the ceiling
		protected bool _CheckUncrouchCollide(float horizBias)
		{
			Vector3 start = GetCharPos() + _transform.forward * horizBias;
			// The ray starts at the crouch height, scaled by _platformInertiaFactor, and tests the
			// remaining span up to the normal capsule height plus 0.1 m.
			float yLowerStart = crouchColliderHeight * _platformInertiaFactor;			
			Ray ray = new Ray(start + Vector3.up * yLowerStart, Vector3.up);
					
			// Layer 2 is Unity's built-in Ignore Raycast layer. Characters are also excluded so
			// that they never block standing up.
			int layerMask = Physics.DefaultRaycastLayers; // All layers but Ignore Raycast
			layerMask &= ~Utils.GetCharNonCollidableLayersMask();
			layerMask &= ~(1 << LayerMask.NameToLayer("Player") | 1 << LayerMask.NameToLayer("NPC") | 1 << LayerMask.NameToLayer("Pet"));
	
			float raydist;
			if (collisionTrigger == null)
			{
				raydist = Utils.GetIntersectionPointRay(ray, layerMask, true, 1.5f).distance;
			}
			else
			{
				raydist = Utils.GetIntersectionPointRayColliders(ray, _colliders, false).distance;
			}
					
			float rayTol = 0.1f;
			float remainingDist = _normalCapsuleHeight - yLowerStart;
			// A negative distance means nothing was hit.
			if (raydist >= 0 && raydist <= remainingDist + rayTol)
			{ // Won't allow to stand up
				global::Utils.AnimStateManager.ChangeState(animator, ref _crouch, true);
				// The Crouch callback fires only on the transition into a forced crouch, not every
				// frame the ceiling blocks.
				if (CharEventCallbackHandler != null && !_prevCrouch)
				{
					CharEventCallbackHandler(E_CHAR_EVENT_CALLBACK.Crouch);
				}
				_prevCrouch = true;
				return true;
			}
			return false;
		}
		
		protected virtual bool AnimEnterEventHandler_Movement(AnimatorStateInfo stateInfo)
		{
			if (stateInfo.shortNameHash == c_state_idle_id)
			{
				_duringResetAnimator = false;
				_RestoreHeight();	
				_ResetSelectionEventsStates();
				global::Utils.AnimStateManager.ChangeState(animator, ref _movement, (int)ANIM_MOVEMENT.IDLE);
				return true;
			}
			if (stateInfo.shortNameHash == c_state_shuffle_id)
			{
				_RestoreHeight();
				return true;
			}
			if (stateInfo.shortNameHash == c_state_walk_id)
			{
				_duringResetAnimator = false;
				_RestoreHeight();
				return true;
			}
			if (stateInfo.shortNameHash == c_state_stop_from_walk_id)
			{ // Minimal turn
				_RestoreHeight();
				return true;
			}
			if (stateInfo.shortNameHash == c_state_stop_at_edge_id)
			{ // Minimal turn
				_RestoreHeight();
				return true;
			}
			if (stateInfo.shortNameHash == c_state_crouch_idle_id || stateInfo.shortNameHash == c_state_crouch_walk_id)
			{
				// Crouch states override non-interruptible locks that were set by events such as
				// landing.
				if (_eventNoninterruptable)
				{ // Override non-interruptible mode required by events like stop_landing, when crouching
					SetStateAsNoninterruptable(false, "_CheckAbordNonInterruptable event");
					_eventNoninterruptable = false;
				}
				_CheckAbordNonInterruptable();
				return true;
			}
			return false;
		}
		
		protected virtual bool AnimExitEventHandler_Movement(AnimatorStateInfo stateInfo)
		{
			if (stateInfo.shortNameHash == c_state_idle_id) 
			{
				return true;
			}
			if (stateInfo.shortNameHash == c_state_walk_id)
			{
				return true;
			}
			if (stateInfo.shortNameHash == c_state_crouch_walk_id)
			{
				return true;
			}
			if (stateInfo.shortNameHash == c_state_shuffle_id)
			{
				global::Utils.AnimStateManager.ChangeState(animator, ref _shuffleSpeed, 0f);
				return true;
			}
			if (stateInfo.shortNameHash == c_state_stop_from_walk_id)
			{
				return true;
			}
			if (stateInfo.shortNameHash == c_state_stop_at_edge_id)
			{
				return true;
			}
			return false;
		}		

		protected virtual void OnFoot1Audio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{
				// Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds)
			{
				// 1.001 leaves room for float error around walk speed 1; crouching always uses
				// walk steps.
				if (_movementSpeed.value <= 1.001f || _crouch.value)
				{
					_charSounds.PlayFootstepSound(ANIM_MOVEMENT.WALK, 0);
				}
			}
		}
		protected virtual void OnFoot2Audio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{ // Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds)
			{
				if (_movementSpeed.value <= 1.001f || _crouch.value)
				{
					_charSounds.PlayFootstepSound(ANIM_MOVEMENT.WALK, 1);
				}
			}
		}
		protected virtual void OnFoot1RunAudio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{ // Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds && _movementSpeed.value > 1.001f)
			{
				_charSounds.PlayFootstepSound(ANIM_MOVEMENT.RUN, 0);
			}
		}
		protected virtual void OnFoot2RunAudio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{ // Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds && _movementSpeed.value > 1.001f)
			{
				_charSounds.PlayFootstepSound(ANIM_MOVEMENT.RUN, 1);
			}
		}
		protected virtual void OnFoot1StopAudio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{ // Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds)
			{
				_charSounds.PlayFootstepSound(ANIM_MOVEMENT.IDLE, 0);
			}
		}
		protected virtual void OnFoot2StopAudio()
		{
			if (_emotionalStates[(int)E_CHAR_EMOTIONAL_STATE.DEAD])
			{ // Avoid emitting any sounds while dead
				return;
			}
			if (_charSounds)
			{
				_charSounds.PlayFootstepSound(ANIM_MOVEMENT.IDLE, 1);
			}
		}
		
		private void OnClothSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayClothSound(false);
			}
		}
		private void OnClothLongSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayClothSound(true);
			}
		}
		
		private void OnClothEventSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayClothEventSound();
			}
		}		
		
		// ***** Ground interaction *******
		
		public delegate void GroundTouchEvent(GROUND_TOUCH_EVENT id, Collider col, Vector3 colPoint);
		public event GroundTouchEvent GroundTouchEventHandler;
		public Transform CurrentPlatform { get { return _currPlatform; } }
		
		public bool HasGroundTouchResponse()
		{
			if (landMaxWeightForce != 0f) return true;
			return GroundTouchEventHandler != null;
		}
		
		public void TriggerGroundResponse(GROUND_TOUCH_EVENT id, Collider col, Vector3 colPoint)
		{
			if (GroundTouchEventHandler != null)
			{
				GroundTouchEventHandler(id, col, colPoint);
			}
			// A plain jump landing only pushes when a platform is already known, while a fall
			// landing always enters this branch.
			if (id == GROUND_TOUCH_EVENT.FALL_LAND ||
			    (id == GROUND_TOUCH_EVENT.JUMP_LAND && _currPlatform))
			{ // Apply a force to the platform, due to the character's weight
				if (landMaxWeightForce != 0f)
				{ // The force is defined by the falling distance
					float landForce = _ComputeLandWeightForce(_lastFallDistance);
					if (_currPlatformProperties)
					{
						landForce *= _currPlatformProperties.fallLandWeightFactor;
					}
					if (landForce != 0f)
					{ // This is in the direction down to the platform
						_AdjustForceBasedOnTimeStep(ref landForce);
						if (_currPlatformRigidbody && ! _currPlatformRigidbody.isKinematic)
						{ // Add force to the Rigidbody (this might affect non-kinematic children too)
							// The force points against the weight normal, which is the surface
							// normal only on platforms flagged useNormalForWeight and straight up
							// otherwise.
							_currPlatformRigidbody.AddForceAtPosition(-_currPlatformWeightNormal * landForce, colPoint, ForceMode.Impulse);
						}
						else if (_currPlatform)
						{ // Add force to child Rigidbody's (there might be more than 1)
							_currPlatformRigidbodies.Clear();
							_currPlatform.GetComponentsInChildren<Rigidbody>(false, _currPlatformRigidbodies);
							for (int i = 0, imax = _currPlatformRigidbodies.Count; i < imax; i++)
							{
								Rigidbody rigid = _currPlatformRigidbodies[i];
								if ( ! rigid.isKinematic)
								{
									SurfaceProperties properties = SurfaceProperties.GetComponent(rigid.gameObject);
									if (properties)
									{
										if (properties.fallLandWeightFactor != 0f)
										{
											// Each child's own factor scales landForce for that
											// child Rigidbody only.
											float childLandForce = landForce * properties.fallLandWeightFactor;
											rigid.AddForceAtPosition(-_currPlatformWeightNormal * childLandForce, colPoint, ForceMode.Impulse);
										}
									}
									else
									{
										rigid.AddForceAtPosition(-_currPlatformWeightNormal * landForce, colPoint, ForceMode.Impulse);
									}
								}
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Update the plahform based on the specified parent (transform) and point, and then determine the delta move for the
		/// fixed update.
		/// This is required since when an animation or code layer are active they mess with the parent and point, and we
		/// want to keep an stable current gorund platform.
		/// </summary>
		protected void _UpdatePlatformInteractionAndMove(Transform parent, Vector3 pos)
		{
			// The gizmo is a kinematic helper object parented to the touched collider; its world
			// position tracks how the platform moved between updates.
			if (_groundTouchGizmo == null)
			{
				_groundTouchGizmo = new GameObject("GroundTouchGizmo");
				_currPlatformMove = new Vector3(0f, 0f, 0f);
				_groundTouchGizmoRigidBody = _groundTouchGizmo.AddComponent<Rigidbody>();
				_groundTouchGizmoRigidBody.isKinematic = true;
			}
			else if (_currPlatformPrevPos.x != float.MaxValue)
			{ // Update move
				if (parent)
				{  // Update only if it's expected to have the same parent
					// If the gizmo is about to be reparented, the old position belongs to another
					// object and a difference would give a false jump.
					if (_groundTouchGizmo.transform.parent == parent)
					{
						_currPlatformMove = _groundTouchGizmo.transform.position - _currPlatformPrevPos;
					}
					else
					{
						_currPlatformMove = new Vector3(0f, 0f, 0f); // It's now the first time
					}
				}
				else
				{ // Not something that requires a parent
					_currPlatformMove = _groundTouchGizmo.transform.position - _currPlatformPrevPos;
				}
			}
			else
			{
				_currPlatformMove = new Vector3(0f, 0f, 0f); // First time
			}
			_groundTouchGizmo.SetActive(true);
			if (parent)
			{
				// Position is set before reparenting so the gizmo's new local offset matches the
				// touch point on the new parent.
				_groundTouchGizmo.transform.position = pos;
				if (_groundTouchGizmo.transform.parent != parent)
				{
					_groundTouchGizmo.transform.parent = parent;
				}
			}
			// This sample becomes the baseline for the next move computation.
			_currPlatformPrevPos = _groundTouchGizmo.transform.position;
		}
		
		protected void _UpdateCurrPlatformMove()
		{
			if (_groundTouchGizmo)
			{ // Update stats for moving platforms
				if (_currPlatformPrevPos.x != float.MaxValue)
				{
					_currPlatformMove = _groundTouchGizmo.transform.position - _currPlatformPrevPos;
				}
				else
				{ // It's the first time
					_currPlatformMove = new Vector3(0f, 0f, 0f);
				}
				_currPlatformPrevPos = _groundTouchGizmo.transform.position;
			}
		}
		
		protected Vector3 _ComputeUnderPlatformFinalMove(bool duringFixedUpdate=true)
		{
			Vector3 delta = new Vector3(0f, 0f, 0f);
			if (_currPlatform)
			{ // Foot steps over a platform that is following a predefined path
				delta = _currPlatformMove;
				if (duringFixedUpdate)
				{
					// Inertia is an exponential average of platform motion: with
					// _platformInertiaFactor 0.9 and a constant move m, it converges to m *
					// 0.100000024 / (1 - 0.9), about m. It is only accumulated in fixed steps so
					// its rate does not depend on frame rate.
					_currPlatformInertia = _currPlatformInertia * _platformInertiaFactor + (_currPlatformMove * 0.100000024f);
				}
				// The platform move is consumed here, so a second call before the next platform
				// update yields only the surface move and no double displacement.
				_currPlatformMove = new Vector3(0f, 0f, 0f);
				if (duringFixedUpdate)
				{
					if (_currPlatformProperties && _currPlatformProperties.surfaceMoveDirection && _currPlatformProperties.surfaceMoveSpeed != 0f)
					{ // Apply movement given relative direction of platform's surface move direction
						// Conveyor-style surfaces add a constant speed along their direction
						// transform's forward axis, scaled by the fixed step.
						delta += (_currPlatformProperties.surfaceMoveSpeed * Time.fixedDeltaTime) * (_currPlatformProperties.surfaceMoveDirection.rotation * Vector3.forward);
					}
						
					_BiasWallMatchTarget(delta);
				}
			}
			return delta;
		}
		
		protected virtual void _OnAnimatorMove_MoveWithPlatform(bool restrictMovement = false, bool
		                                                       keepOnGround = true)
		{
			if (_currPlatform)
			{ // Modify the character's position to match the platform's movement during this animation frame
				Vector3 delta = _ComputeUnderPlatformFinalMove();
				
				if (delta.x != 0f || delta.y != 0f || delta.z != 0f)
				{
					// The vertical platform delta widens the ground check tolerance for this move
					// only, so a platform dropping faster than the normal check height does not
					// make the character fall. It is reset to zero right after.
					_moveCharFallGroundTolerance = delta.y;
					_MoveCharTo(_charPos + delta, keepOnGround);
					_moveCharFallGroundTolerance = 0f;
					
					_UpdateResumeInteractWhenPlatformIsMoving(delta);
					
					_AdjustMovingHandsIK(delta);
				}
				
				_ApplyWeightToPlatform();
				_airReductionStartTime = Time.fixedTime;
			}
		}
		
		protected void _AdjustForceBasedOnTimeStep(ref float force)
		{
			// Forces were tuned at a 60 FPS fixed step: at fixedDeltaTime 0.02 the force is scaled
			// by about 1.2 so the impulse per second stays alike.
			force = force * (Time.fixedDeltaTime / 0.01666f); // The force that was balanced on a 60 FPS time step
		}
		
		protected float _ComputeLandWeightForce(float fallDistance)
		{
			if (fallDistance < landMinWeightDistance)
			{
				return 0f;
			}
			else if (fallDistance >= landMaxWeightDistance)
			{
				return landMaxWeightForce;
			}
			// Linear interpolation between the min and max weight distances. Example: min 1 m, max
			// 3 m, fall 2 m gives factor 0.5 and the average of both forces. Below the min
			// distance there is no force at all.
			float factor = (fallDistance - landMinWeightDistance) / (landMaxWeightDistance - landMinWeightDistance);
			return landMinWeightForce * (1f - factor) + landMaxWeightForce * factor;
		}
		
		/// <summary>
		/// The global weightForce of the character is only one way of applying weight when normal to ground raycast triggers,
		/// so any changes that affect the moving direction of the character need to be recomputed (the weight is applied to
		/// that platform only). 
		/// </summary>
		protected void _ApplyWeightToPlatform()
		{
			if (weightForce == 0f) return;
			
			float weightForceApplied = weightForce;
			if (_currPlatformProperties)
			{ // Custom factor applies per current surface
				weightForceApplied *= _currPlatformProperties.weightForceFactor;
			}
			if (weightForceApplied != 0f)
			{
				_AdjustForceBasedOnTimeStep(ref weightForceApplied); // The force that was balanced on a 60 FPS time step
				
				// A kinematic or missing root body cannot take forces, so weight goes to the
				// non-kinematic children instead.
				if ( ! _currPlatformRigidbody || _currPlatformRigidbody.isKinematic)
				{ // No Rigidbody or is kinematic, so try with children (there might be more than 1)
					_currPlatformRigidbodies.Clear();
					_currPlatform.GetComponentsInChildren<Rigidbody>(false, _currPlatformRigidbodies);
					for (int i = 0, imax = _currPlatformRigidbodies.Count; i < imax; i++)
					{
						Rigidbody rigid = _currPlatformRigidbodies[i];
						if ( ! rigid.isKinematic)
						{
							SurfaceProperties properties = SurfaceProperties.GetComponent(rigid.gameObject);
							if (properties)
							{
								if (properties.weightForceFactor != 0f)
								{
									// As with landing, each child's own factor scales
									// weightForceApplied for that child body only.
									float childWeightForce = weightForceApplied * properties.weightForceFactor;
									rigid.AddForceAtPosition(-_currPlatformWeightNormal * childWeightForce, _charPos, ForceMode.Impulse);
								}
							}
							else
							{
								rigid.AddForceAtPosition(-_currPlatformWeightNormal * weightForceApplied, _charPos, ForceMode.Impulse);
							}
						}
					}
				}
				else
				{ // There's a Rigidbody on the ground so enough to apply the force/weight directly
					_currPlatformRigidbody.AddForceAtPosition(-_currPlatformWeightNormal * weightForceApplied, _charPos, ForceMode.Impulse);
				}
			}
		}
		
		protected void _SetCurrentPlatform(RaycastHit hitPoint)
		{
			if ( ! hitPoint.collider)
				return;
			
			Transform plat = Utils.GetParentWithTag(hitPoint.collider.transform, "Platform");
			// The platform is the nearest parent tagged "Platform", while the gizmo attaches to
			// the exact collider hit so that its motion is tracked.
			_SetCurrentPlatform(plat, hitPoint.normal);
			_UpdatePlatformInteractionAndMove(hitPoint.collider.transform, hitPoint.point);
		}

		protected virtual void _SetCurrentPlatform(Transform platform, Vector3 weightNormal)
		{
			// Properties, rigidbody and the surface callback only change when the platform
			// changes, so they are not re-fetched or re-raised every frame.
			if (_currPlatform != platform)
			{
				_currPlatform = platform;
				if (platform)
				{
					_currPlatformProperties = SurfaceProperties.GetComponent(_currPlatform.gameObject);
					if (_currPlatformProperties)
					{
						_lastKnownPlatformProperties = _currPlatformProperties;
					}
					_currPlatformRigidbody = _currPlatform.GetComponent<Rigidbody>();
				}
				else
				{
					_currPlatform = null;
					_currPlatformProperties = null;
					_currPlatformRigidbody = null;
				}

				if (_currPlatformProperties && _currPlatformProperties.isWater)
				{
					InvokeEventCallback(E_CHAR_EVENT_CALLBACK.NewWaterSurface);
				}
				else
				{
					InvokeEventCallback(E_CHAR_EVENT_CALLBACK.NewSolidSurface);
				}
			}
			// The weight normal is refreshed on every call, even on the same platform, because the
			// hit normal can change while walking across it.
			if (_currPlatformProperties && _currPlatformProperties.useNormalForWeight)
			{
				_currPlatformWeightNormal = weightNormal;
			}
			else
			{
				_currPlatformWeightNormal = Vector3.up; // Default upright position
			}
		}		
	}
}
