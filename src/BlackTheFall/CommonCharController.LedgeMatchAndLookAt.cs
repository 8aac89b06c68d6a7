/*
 * Handles the character's ledge animations, aligns its hands or root to a ledge with
 * Animator.MatchTarget, and decides where its head looks. When a ledge animator state exits,
 * AnimExitEventHandler_Ledges resets the shared ledge state (_ledgeClimb, _ledgesNoninterruptable,
 * _targetLedgeGrabber) and raises the ledge events. The match-target handlers record a target
 * position, avatar part, bias, start and end time. _AdjustMovingLedgeMatchTarget then restarts the
 * match whenever the grabber moves, and ends it when the animation leaves that window.
 * SetLookAtTarget ranks look-at requests by priority and keeps one earlier target as a fallback;
 * it blends the IK weight with coroutines and picks a look-at animation value that
 * _FixedUpdate_Lookat steps toward.
 */
using UnityEngine;
using Utils;
 
 
//! \class CommonCharController 
//! \brief Base CharacterController class 
namespace BlackTheFall {
public abstract partial class CommonCharController : MonoBehaviour {
	
	/// <summary>
	/// Returns true when the exiting state is one of the ledge states handled below, so the caller
	/// knows the exit was used; it returns false for any other state. Each branch clears what the
	/// finished animation left behind.
	/// </summary>
	protected virtual bool AnimExitEventHandler_Ledges(AnimatorStateInfo stateInfo) {
		
		bool ret = false;
		if ((stateInfo.shortNameHash == c_state_ledge_jumptograb_id || 
			     stateInfo.shortNameHash == c_state_ledge_jumptograb_onplace_id ||
		         stateInfo.shortNameHash == c_state_ledge_godowntograb_id ||
				 stateInfo.shortNameHash == c_state_ledge_grabfromfall_id )) {

				// Make sure that horizontal input is not suspended after a jumptograb anim
				_ResetHorizontalMovementState();
			
				// Jump-to-grab exit clears the left-ground flag that _PlayerTriggerEvent_Ledges
				// uses to treat a jumping character as if it were already hanging.
				if (stateInfo.shortNameHash == c_state_ledge_jumptograb_id) 
				{
					_jumpToLedgeLeftGround = false;
					
					// The noninterruptable flag is lifted here only if the animator has already
					// reached the hanging state; otherwise it stays set until a later exit branch
					// clears it.
					if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_hanging_id &&
				          	    _ledgesNoninterruptable) 
					{ 
						SetStateAsNoninterruptable(false, "OnBecomeInterruptable_LedgesHanging");
						_ledgesNoninterruptable = false;
					}
				}
				else if (stateInfo.shortNameHash == c_state_ledge_godowntograb_id &&
				         _ledgeGrabberType.value == (float)LedgeGrabberTypeAnim.CanGrabWhileGoingDown) 
				{
	
					// The go-down grab ends the ledge interaction in this mode. ExitLedgeGrab is
					// raised only if the state was not already Inactive, so it never fires twice
					// for one exit.
					if (_ledgeClimb.value != (int)LedgeState.Inactive)
					{
						AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
						
						InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
					}

					if (_ledgesNoninterruptable) 
					{ 
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges 5");
						
						_ledgesNoninterruptable = false;
					}
					
					// With the grabber null, OnPrepareLedgeMatchTarget and
					// _AdjustMovingLedgeMatchTarget return early.
					_targetLedgeGrabber = null;
				} 
			
				// Every grab-entry exit clears the played flag and the prepare parameter, so the
				// next grab starts from zero.
				_grabLedgePlayed	= false;
				AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, 0.0f);
				
				ret = true;
			} else if (stateInfo.shortNameHash == c_state_ledge_hanginggodown_id) 
			{ 
				// End of godown anim played while still hanging.. to prevent incorrect state
				
				_OnEndTurn();
				
				// Keeps hanging if not explicitly ended with a climb interruption.
				//(climbing interruption is not a nice way to exit hanging state 
				//as it makes a 'hanging' player turn and appear on other parts of the 
				//ledge/platform...)
				
				if ((_ledgeClimb.value != (int)LedgeState.KillWhileHanging) && (_ledgeClimb.value != (int)LedgeState.StealthKillWhileHanging)) {
					
					// Kill-while-hanging states keep their ledge state and grabber. Every other
					// state ends the hanging here.
					if (_ledgesNoninterruptable) { 
						
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges 3");
						
						_ledgesNoninterruptable = false;
					}
				
					if (_ledgeClimb.value != (int)LedgeState.Inactive)
					{
						AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
					
						InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
					}
				
					if (LedgeGrabEventHandler != null)
					{
						// The grabber is passed before it is cleared below, so listeners learn
						// which ledge was left by EXIT_DOWN.
						LedgeGrabEventHandler(LEDGE_EVENT.EXIT_DOWN, _targetLedgeGrabber);
					}
					
					_targetLedgeGrabber = null;
				}
				
				ret = true;
			
			} else if (stateInfo.shortNameHash == c_state_ledge_hangingtrygoup_id) 
			{
				// A failed go-up returns to Hanging rather than Inactive, so the character stays
				// on the ledge.
				AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Hanging);
			
				if (_ledgesNoninterruptable)  
				{ 
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges c_state_ledge_hangingtrygoup_id");
					_ledgesNoninterruptable = false;
				}
				ret = true;
			} else if (stateInfo.shortNameHash == c_state_ledge_hanginggoup_id) 
			{ 
				// End of goup anim played while still hanging.. to prevent incorrect state 
				if ((_ledgeClimb.value != (int)LedgeState.KillWhileHanging) && 
				    (_ledgeClimb.value != (int)LedgeState.StealthKillWhileHanging)) {
					
					// Climb-down and jump-down-to-box keep their ledge state, because
					// OnLedgeMatchTarget still needs it to match the box position. EXIT_UP is
					// still raised and the grabber cleared.
					if ((_ledgeClimb.value != (int)LedgeState.ClimbDownToBox) &&
					    (_ledgeClimb.value != (int)LedgeState.JumpDownToBox)) {
						
						if (_ledgesNoninterruptable) 
						{ 
							SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges");
							_ledgesNoninterruptable = false;
						}
						
						if (_ledgeClimb.value != (int)LedgeState.Inactive)
						{
							AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
						
							InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
						}
					}
				
					if (LedgeGrabEventHandler != null)
					{
						LedgeGrabEventHandler(LEDGE_EVENT.EXIT_UP, _targetLedgeGrabber);
					}
				
					_targetLedgeGrabber = null;
				}
				ret = true;			
			} else if (stateInfo.shortNameHash == c_state_ledge_hanging_id) 
			{ 
				// END_HANGING is only a notification; no ledge state changes here.
				if (LedgeGrabEventHandler != null)
				{
					LedgeGrabEventHandler(LEDGE_EVENT.END_HANGING, _targetLedgeGrabber);
				}
				ret = true;
			} else if (stateInfo.shortNameHash == c_state_ledge_hanging_look_back_id ||
			           stateInfo.shortNameHash == c_state_ledge_hanging_look_backloop_id ||
			           stateInfo.shortNameHash == c_state_ledge_hanging_look_forward_id) { 
				// Do nothing!!
				ret = true;			
			} else if (stateInfo.shortNameHash == c_state_ledge_climbmiddle_id ||
			           stateInfo.shortNameHash == c_state_ledge_climblow_id) 
			{ 
				if (_ledgesNoninterruptable) 
				{ 
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges 2");
					_ledgesNoninterruptable = false;
				}
				
				// A finished climb makes the grabbed ledge's platform the current platform before
				// the state goes Inactive; a missing or destroyed grabber skips this.
				if (_targetLedgeGrabber)
				{
					_SetCurrentPlatformLedgeGrabber(_targetLedgeGrabber, false);
				}
				
				if (_ledgeClimb.value != (int)LedgeState.Inactive)
				{
					AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
				
					InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
				}
				
				ret = true;
			} else if (stateInfo.shortNameHash == c_state_ledge_climblow_deny_id) 
			{ 
				// A denied climb leaves the jump state. It resets _ledgeClimb only from the two
				// deny-threshold states and leaves any other ledge state alone.
				_ExitJumpState();
				
				if (_ledgeClimb.value == (int)LedgeState.DenyThresholdClimbLow || _ledgeClimb.value == (int)LedgeState.DenyThresholdClimbUp) {
					AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
				}
				ret = true;
				
			} 
		
		return ret;
	}
	
	// MatchTarget management -----------------------------------------
	public Transform TargetLedgeGrabber {
		// Null whenever no ledge is targeted, for example after any exit branch above has cleared
		// it.
		get { return _targetLedgeGrabber; }
	}
	
	/// <summary>
	/// The sign of endTime picks the hand and its size is the end time inside the current loop. For
	/// example, endTime -0.4 matches the LeftHand until 0.4, and 0.4 matches the RightHand until
	/// 0.4. Character collision is turned off even when the match is skipped, but not when the
	/// method returns early.
	/// </summary>
	protected virtual void OnLedgeMatchTarget(float endTime) {
	
		if (_duringResetAnimator) {
			return;
		}
		
		// Ignore when asking for matchtarget during a transition
		if (animator.IsInTransition(0)) {
			return;
		}
		
		bool doMatchTarget = true;
		
		// Just a security check to discard incorrect match target events
		if (_ledgeClimb.value == (int)LedgeState.ClimbDownToBox || _ledgeClimb.value == (int)LedgeState.JumpDownToBox) {
			
			// An x of float.MaxValue in _climbSmallBoxPos marks that no box position is set, so no
			// match is made.
			if (_climbSmallBoxPos.x == float.MaxValue) {
				doMatchTarget = false;
			}
			
		} else {
			if (_targetLedgeGrabber == null) {
				doMatchTarget = false;
			}
		}
		
		if (doMatchTarget) {
			// Here we are setup everything to start ledgematchtarget management 
			_ledgeMatchTarget 		= true;
			// The state hash is stored so _AdjustMovingLedgeMatchTarget can stop once the animator
			// leaves this state.
			_ledgeMatchTargetAnim 	= animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
			
			Vector3 matchPositionWeight;
				if (_ledgeClimb.value == (int)LedgeState.ClimbDownToBox || _ledgeClimb.value == (float)LedgeState.JumpDownToBox) {
					_ledgeMatchTargetPos 	= _climbSmallBoxPos;
					_ledgeAvatarTarget 		= AvatarTarget.Root;
					// Box matches move only X and Z of the root; the height comes from the
					// animation.
					matchPositionWeight 	= new Vector3(1.0f, 0.0f, 1.0f);
				} else {					
					_ledgeMatchTargetPos = _targetLedgeGrabber.position;
					if (endTime >= 0) {
						_ledgeAvatarTarget = AvatarTarget.RightHand;
					} else {
						_ledgeAvatarTarget = AvatarTarget.LeftHand;
					}
					matchPositionWeight = Vector3.one;
				}
		
			// Hand grabs use no bias. Zeroing it stops a bias left by OnPrepareLedgeMatchTarget
			// from shifting the later position adjustments.
			_ledgeMatchTargetBias.x 	= 0;
			_ledgeMatchTargetBias.y 	= 0;
			_ledgeMatchTargetBias.z 	= 0;
			_ledgeMatchTargetStart 		= animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
			_ledgeMatchTargetEnd 		= Mathf.Abs(endTime);
			
			// Any running match is cancelled first, so only the new match is in effect.
			_InterruptMatchTarget(/*checkOnMatchTarget*/false);
			
			// We always do a MatchTarget, even if 
			// we are matching to the same pos/obj (usefull in moving platforms!)
			
			float matchEndFraction = Mathf.Floor(_ledgeMatchTargetStart);

			// normalizedTime keeps counting across loops, so the floored start is added to the end
			// fraction to keep the window in the same loop. For example, start 1.25 and end 0.9
			// give an end of 1.9.
			animator.MatchTarget(_ledgeMatchTargetPos, Quaternion.identity, _ledgeAvatarTarget, new MatchTargetWeightMask(matchPositionWeight, 0.0f), _ledgeMatchTargetStart, matchEndFraction + _ledgeMatchTargetEnd);
		} 
		
		_EnableCharCollision(false);
	}
	
	/// <summary>
	/// Valid only during the go-down-to-grab state; in any other state, with no transition running,
	/// it throws. Unlike OnLedgeMatchTarget, endTime is used as given and the root is matched.
	/// </summary>
	protected virtual void OnPrepareLedgeMatchTarget(float endTime) {
		
		// Fix issue matchtarget calls after resetanimator and before unsubscribing animevents
		if (_duringResetAnimator) {
			return;
		}

		if (_targetLedgeGrabber == null) {
			return;
		}
		
		// Ignore when asking for matchtarget during a transition
		if (animator.IsInTransition(0)) {
			return;
		}
		
		if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_ledge_godowntograb_id) { 
			throw new System.Exception("OnPrepareLedgeMatchTarget: we should not have this event in the current animation!");
		} else {
		
			// Here we are setup everything to start ledgematchtarget management 
			_ledgeMatchTarget 		= true;
			_ledgeMatchTargetAnim 	= animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
			
			// Fix platform rotation/translation:
			// we need to start in the right position!
			_ledgeMatchTargetPos 	= _targetLedgeGrabber.position;
		
			// The root is placed ledgeGoDownPrepareDistance behind the ledge along its forward
			// axis. For example, forward (0,0,1) and distance 0.5 give a bias of (0,0,-0.5). The
			// bias is stored so later adjustments keep the same offset.
			_ledgeMatchTargetBias 	= - _targetLedgeGrabber.forward * ledgeGoDownPrepareDistance;
			_ledgeMatchTargetPos 	= _ledgeMatchTargetPos + _ledgeMatchTargetBias;
		
			_ledgeMatchTargetStart 	= animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
			_ledgeMatchTargetEnd 	= endTime;
		
			_InterruptMatchTarget(/*checkOnMatchTarget*/false);

			_ledgeAvatarTarget = AvatarTarget.Root; 
			
			float matchEndFraction = Mathf.Floor(_ledgeMatchTargetStart);
			animator.MatchTarget(_ledgeMatchTargetPos, Quaternion.identity, _ledgeAvatarTarget, new MatchTargetWeightMask(Vector3.one, 0.0f), _ledgeMatchTargetStart, matchEndFraction + _ledgeMatchTargetEnd);

			// Collision is turned off only when this match is actually started.
			_EnableCharCollision(false);
		}
	}
	
	protected virtual void _AdjustMovingLedgeMatchTarget() {
		
		// Uses the current ledge grabber as the moving reference.
		_AdjustMovingLedgeMatchTarget(_targetLedgeGrabber);
	}
	
	/// <summary>
	/// Restarts the active match whenever the reference transform has moved; it does nothing when
	/// no match is active or the transform is null.
	/// </summary>
	protected virtual void _AdjustMovingLedgeMatchTarget(Transform matchTargetTransform) {
	
		if (!_ledgeMatchTarget) {
			return;
		}
		
		if (matchTargetTransform == null) {
			return;
		}
		
		// Repeat keeps only the part within the current loop, so 2.7 becomes 0.7, which is then
		// compared with the stored end fraction.
		float currNormTime = Mathf.Repeat(animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 1);
		
		if ((animator.IsInTransition(0)) ||
			(_ledgeMatchTargetAnim != animator.GetCurrentAnimatorStateInfo(0).shortNameHash) ||
			(currNormTime >= _ledgeMatchTargetEnd) 
			) {
			// The match ends on a transition, on a different state, or once the end fraction is
			// reached; _ledgeMatchTarget is cleared so later calls return at once.
			_InterruptMatchTarget(/*checkOnMatchTarget*/true);
			
			_ledgeMatchTarget = false;
			return;
		}

		Vector3 charToMatchTargetPosRaw = (_ledgeMatchTargetPos - _charPos);
		Vector3 charToMatchTargetPosNow = (matchTargetTransform.position + _ledgeMatchTargetBias) - _charPos;
	

		// Both vectors subtract _charPos, so their difference is just the stored target minus the
		// transform position plus bias; it is nonzero only when the ledge itself has moved.
		Vector3 diffVect = charToMatchTargetPosRaw - charToMatchTargetPosNow;
		
	
		if (System.Math.Abs(diffVect.x) >= 0.00001f ||
			System.Math.Abs(diffVect.y) >= 0.00001f ||
			System.Math.Abs(diffVect.z) >= 0.00001f) {

			_InterruptMatchTarget(/*checkOnMatchTarget*/false);
			
			_ledgeMatchTargetPos 	= matchTargetTransform.position + _ledgeMatchTargetBias;	
			float matchEndFraction 	= Mathf.Floor(_ledgeMatchTargetStart);
			
			// The match restarts from the original start time to the same end, aimed at the moved
			// position.
			animator.MatchTarget(_ledgeMatchTargetPos, Quaternion.identity, _ledgeAvatarTarget, new MatchTargetWeightMask(Vector3.one, 0.0f), _ledgeMatchTargetStart, matchEndFraction + _ledgeMatchTargetEnd);
		}
	}

	private void JumpToLedgeLeaveGround() {
	
			// Read by _PlayerTriggerEvent_Ledges and cleared when the jump-to-grab state exits.
			_jumpToLedgeLeftGround = true;
	}
	
	/// <summary>
	/// Returns true when a Platform hierarchy is touched while hanging, during a kill jump from
	/// hanging, or after leaving the ground for a ledge, whether or not it causes a fall; otherwise
	/// it returns false. Only ENTER events act.
	/// </summary>
	protected bool _PlayerTriggerEvent_Ledges(TRIGGER_TYPE triggerType, Collider other)	
	{
		if (_ledgeClimb.value != (int)LedgeState.Inactive) 
		{
			if (_ledgeClimb.value == (int)LedgeState.Hanging || 
			    _ledgeClimb.value == (int)LedgeState.KillJumpWhileHanging || 
			    _jumpToLedgeLeftGround) 
			{
				
				Transform parentTagTransform = Utils.GetParentWithTag(other.transform, "Platform");
				// The result is checked for the tag as well, so only a transform tagged Platform
				// counts.
				if (parentTagTransform && parentTagTransform.CompareTag("Platform"))
				{				
					if(triggerType == TRIGGER_TYPE.ENTER)
					{
						Rigidbody otherRigBody = other.GetComponent<Rigidbody>();
						// A contact counts if it has a non-kinematic rigidbody, is a solid
						// collider, or is the platform root itself.
						if ((otherRigBody && !otherRigBody.isKinematic) || (!other.isTrigger || other.transform == parentTagTransform))
						{
								//Ignore current platform also!
								Transform curTransform = _targetLedgeGrabber;
								if (curTransform == null)
								{
									curTransform = _currPlatform;
								}
								
								if (curTransform)
								{
									curTransform = Utils.GetParentWithTag(curTransform, "Platform");
								}
								
								// Contacts inside the platform of the held ledge, or of the
								// current platform when there is no grabber, are ignored. Others
								// kill through a crusher surface, or else make the GameManager's
								// BlackController fall.
								if (!curTransform || !Utils.IsFromHierarchy(curTransform, other.transform))
								{
									SurfaceProperties platformSurfaceProperties = SurfaceProperties.GetComponent(other.gameObject);
									if (platformSurfaceProperties && platformSurfaceProperties.crusher)
									{
										Die(ANIM_DEATH.DEATH_CRUSHED_RAGDOLL);
									}
									else if (this == GameManager.Instance.BlackController)
									{
										_EnterFallFromLedgesSituation();
									}
							}
						}
					}
					
					return true;
				}
			}
		}
		return false;
	}
	
	protected void _EnterFallFromLedgesSituation()
	{
		// The held grabber is kept in _fallFromLedgeGrabber before it is cleared.
		_fallFromLedgeGrabber = _targetLedgeGrabber;
		_targetLedgeGrabber = null;
		
		_EnableCharCollision(true);
		_StartFall(4);
		
		_ResetLedgeBecauseOfFall();
	}
	
	/// <summary>
	/// Puts the ledge state to Inactive with its callback, lifts noninterruptable, resets
	/// interrupted ledge animations, then turns off fixed-hands IK.
	/// </summary>
	protected void _ResetLedgeBecauseOfFall() {
		
		if (_ledgeClimb.value != (int) LedgeState.Inactive)
		{
			AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LedgeState.Inactive);
		
			InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
		}
		
		if (_ledgesNoninterruptable) { 
			
			SetStateAsNoninterruptable(false, "_EnterFallFromLedgesSituation");
			
			_ledgesNoninterruptable = false;
		}
		
		_ResetInterruptedAnimation_Ledges();
		
		OnHandsIKFixed_Off();
	}

	#region Lookat behaviour ---------------------------------------
	
	public delegate void OnStartLookAtTarget(GameObject lookAtTarget);
	public delegate void OnEndLookAtTarget(GameObject lookAtTarget);
	
	/// <summary>
	/// Start is raised whenever a target is applied. End is raised only when SetLookAtTarget falls
	/// back to an earlier target.
	/// </summary>
	public event OnStartLookAtTarget OnStartLookAtTargetHandler;
	public event OnEndLookAtTarget OnEndLookAtTargetHandler;
	
	
	
	void _InitStateNames_LookAt() {
		
		_useLookAtAnim = new AnimState<float>(c_state_lookat, 0);
		_lookAtAnim = new AnimState<float>("LookAtAnim", 0);
		
		
		_lookAtTargetDesiredAnim = 0.0f;
		
		// Keeps the angle range from being inverted; for example, min 60 and max 45 make min 45.
		if (lookAtMinAngle > lookAtMaxAngle) {
			lookAtMinAngle = lookAtMaxAngle;
		}
	}
	
	void _ResetCharState_LookAt() {
		
		// float.MaxValue as the weight speed takes the immediate-clear branch of SetLookAtTarget,
		// and priority 100 passes its priority check while the current priority is at most 100.
		// The fallback is then wiped as well.
		SetLookAtTarget(null, float.MaxValue, 0.0f, /*highest*/100, false, false); // Disable lookAt behaviours
		_prevLookAtTargetPriority 	= 0;
		_prevLookAtTarget 			= null;
	}
	
	void GenerateStatesHashCodes_LookAt() {
		c_state_lookat_id 			= Animator.StringToHash(c_state_lookat);
	}
	
	/// <summary>
	/// With forceStaticTarget, the target's position is copied into one reused GameObject, so later
	/// movement of the real target is not followed. _pendingLookAtTarget still holds the real
	/// object.
	/// </summary>
	void _SetPendingLookAtTarget(GameObject targetObj, bool forceStaticTarget) {
		_pendingLookAtTarget = targetObj; 
		
		if (forceStaticTarget) {
			if (_pendingLookAtTargetCopy == null) {
				_pendingLookAtTargetCopy = new GameObject("PendingLookAtTargetCopy");
			}
			
			_pendingLookAtTargetCopy.transform.position = _pendingLookAtTarget.transform.position;
			
			_currPendingLookAtTarget = _pendingLookAtTargetCopy;
		} else {
			_currPendingLookAtTarget = _pendingLookAtTarget;
		}
	}
	
	public GameObject GetLookAtTarget() {
		// Returns the real target, never the static copy.
		return _pendingLookAtTarget;
	}
	
	// Drops (null) or takes a look-at target over every other request, keeping no fallback.
	public bool SetLookAtTarget(GameObject targetObj) {
		return SetLookAtTarget(targetObj, 5.0f, 180.0f, (uint)LOOKAT_PRIORITY.Highest, false, true, 0.0f, false, false);
	}

	// Short form: maxDistance is the IK weight speed, maxAngle the target change angular speed,
	// slowRotation uses the look-at animations and raise shuffles if needed.
	public bool SetLookAtTarget(GameObject targetObj, float maxDistance, float maxAngle = 180.0f, uint argHeadPriority = (uint)LOOKAT_PRIORITY.High,
		bool slowRotation = false, bool raise = true) {
		return SetLookAtTarget(targetObj, maxDistance, maxAngle, argHeadPriority, slowRotation, raise, 0.0f, true, false);
	}

	/// <summary>
	/// A request with lower priority than the current one is not applied. If it is at least the
	/// fallback's priority, it takes the single fallback slot and the method returns false. For
	/// example, current 3, fallback 1 and request 2 make it the fallback; null requests are stored
	/// the same way.
	/// </summary>
	public bool SetLookAtTarget(GameObject targetObj, 
		float lookAtIKWeightSpeed, 
		float changeTargetsAngularSpeed,
		uint priority, 
		bool useLookAtAnim,
		bool shuffleIfNeeded,
		float shuffleSpeed = 0.0f, 
		bool restoreOld = true,
		bool forceStaticTarget = false) {
		
			
		if (priority < _lookAtTargetPriority) {
		
			if (priority >= _prevLookAtTargetPriority) {
				_prevLookAtTarget 			= targetObj;
			
				if (_lookAtIK) {
					_prevLookAtTargetWeight = _lookAtIK.solver.IKPositionWeight;
				} else if (lookAtCCDIK) {
					_prevLookAtTargetWeight = lookAtCCDIK.solver.IKPositionWeight;
				}
				
				_prevLookAtTargetPriority 	= priority;
				_prevShuffleToLookAt 		= shuffleIfNeeded;
				_prevShuffleTurnSpeed		= shuffleSpeed;
			}
			return false;
		}

		// Hard reset when the IK weight is capped at zero or the speed is float.MaxValue. It
		// zeroes weights, drops the solver targets and updates the solvers at once, clears every
		// reference, stops both coroutines and zeroes the animation parameters. It returns without
		// choosing an animation.
		if (_maxLookAtIKWeight == 0.0f || lookAtIKWeightSpeed == float.MaxValue) {
			
			_currLookAtIKWeight = 0.0f;
			_lookAtIKWeightFactor = 0.0f;
			
			if (_lookAtIK) {
				_lookAtIK.solver.IKPositionWeight 	= 0.0f;
				_lookAtIK.solver.target 			= null;
				_lookAtIK.solver.Update();
			} else if (lookAtCCDIK) {
				lookAtCCDIK.solver.IKPositionWeight 	= 0.0f;
				lookAtCCDIK.solver.target 				= null;
				lookAtCCDIK.solver.Update();
			}
			
			//clear pending references
			_currPendingLookAtTarget = _lookAtTarget = _pendingLookAtTarget = _pendingLookAtTargetCopy = null;
			_lookAtTargetPriority = 0;
			
			_shuffleToLookAt = false;
			_shuffleTurnSpeed = 0.0f;
			_changeLookAtTargetsAngularSpeed = 50.0f;
			
			if (WeightBlendLookAtIter != null)
      		{
        		StopCoroutine (WeightBlendLookAtIter);
        		
				WeightBlendLookAtIter = null;
      		}
      		
			if (WeightOutLookAtIter != null)
      		{
        		StopCoroutine (WeightOutLookAtIter);
        		
        		WeightOutLookAtIter = null;
      		} 			
			
			
			//Disable lookat anims
			AnimStateManager.ChangeState(animator, ref _useLookAtAnim, 0.0f);
			AnimStateManager.ChangeState(animator, ref _lookAtAnim, 0.0f);
			
			_lookAtTargetDesiredAnim = 0.0f;
			return true;
		}
		
		
		//update shuffling parameters
		_shuffleToLookAt = shuffleIfNeeded;
		_shuffleTurnSpeed = shuffleSpeed;
		_changeLookAtTargetsAngularSpeed = changeTargetsAngularSpeed;

		// Runs for a new target, or for the same target while a weight-out is running. Both
		// coroutines are stopped first so only one blend runs.
		if (targetObj != _pendingLookAtTarget || WeightOutLookAtIter != null)
		{
			if (WeightBlendLookAtIter != null)
      		{
        		StopCoroutine (WeightBlendLookAtIter);
				WeightBlendLookAtIter = null;
      		}
      		
			if (WeightOutLookAtIter != null)
      		{
        		StopCoroutine (WeightOutLookAtIter);
        		WeightOutLookAtIter = null;
      		} 		
			
			if (targetObj) {
				
				// The IK path needs a nonzero speed and a solver. A higher-priority request first
				// pushes the current pending target and its IK weight into the fallback slot.
				if (lookAtIKWeightSpeed != 0.0f && (_lookAtIK || lookAtCCDIK) ) {
					
					_useLookAtIK = true;

				
					if (_lookAtTargetPriority < priority) {
					
						_prevLookAtTarget = _pendingLookAtTarget;
						
						if (_lookAtIK) {
							_prevLookAtTargetWeight = _lookAtIK.solver.IKPositionWeight;
						} else if (lookAtCCDIK) {
							_prevLookAtTargetWeight = lookAtCCDIK.solver.IKPositionWeight;
						}
					
						_prevLookAtTargetPriority = _lookAtTargetPriority;
						
						_prevShuffleToLookAt = _shuffleToLookAt;
						_prevShuffleTurnSpeed = _shuffleTurnSpeed;
					}
				
					_StartLookAtTargetIK(targetObj, lookAtIKWeightSpeed, priority, forceStaticTarget);	
			
				} else {	// for the first lookattarget when no other lookat was enabled or when there is one but there is a delay in the ik application
					
					if (_useLookAtIK) {
						// Without IK speed, any active IK fades out at speed 2 without clearing
						// targets, and the target is applied directly.
						StartCoroutine(WeightOutLookAtIter = WeightOutLookAt(2.0f, false));
					}
					_useLookAtIK = false;
					
					_lookAtTargetPriority = priority;
					_SetPendingLookAtTarget(targetObj, forceStaticTarget);
					
					_lookAtTarget = _pendingLookAtTarget;
					if (OnStartLookAtTargetHandler != null) {
						OnStartLookAtTargetHandler(_lookAtTarget);
					}
				}
				
			} else {
			
				_duringLookAtTargetInterpolation = false;
			
				// A null target with restoreOld brings back the fallback, blending IK back in when
				// IK is in use, and then empties the slot. Otherwise it fades out and clears, or
				// clears at once without IK.
				if (restoreOld && _prevLookAtTarget != null) {
				
					if (OnEndLookAtTargetHandler != null && _lookAtTarget) {
						OnEndLookAtTargetHandler(_lookAtTarget);
					}
					
					_SetPendingLookAtTarget(_prevLookAtTarget, false);
		
					if (_useLookAtIK) {
						StartCoroutine(WeightBlendLookAtIter = WeightBlendLookAt(lookAtIKWeightSpeed));
					} else {
						_lookAtTarget = _pendingLookAtTarget;
						if (OnStartLookAtTargetHandler != null) {
							OnStartLookAtTargetHandler(_lookAtTarget);
						}
					}
					
					_lookAtTargetPriority = _prevLookAtTargetPriority;
						
	   				
					_shuffleToLookAt = _prevShuffleToLookAt;
					_shuffleTurnSpeed = _prevShuffleTurnSpeed;
					
					_prevLookAtTarget = null;
				} else {
					// pending lookat with null
					if (_useLookAtIK) {
						StartCoroutine(WeightOutLookAtIter = WeightOutLookAt(lookAtIKWeightSpeed, true));
					} else {
						_currPendingLookAtTarget = _lookAtTarget = _pendingLookAtTarget = null;
						_lookAtTargetPriority = 0;
					
						_currLookAtIKWeight = 0.0f;
						_lookAtIKWeightFactor = 0.0f;
					}
				}
			}

		} else if (targetObj) {
				// The same target again updates the priority and switches between IK and plain
				// targeting when the speed moves to or from zero.
				_lookAtTargetPriority = priority;
				
				// not new target, but changed the speed..
				if (lookAtIKWeightSpeed == 0.0f && _useLookAtIK) {
					StartCoroutine(WeightOutLookAtIter = WeightOutLookAt(2.0f, false));
					if (OnStartLookAtTargetHandler != null)
					{
					OnStartLookAtTargetHandler(_lookAtTarget);
					}
				} else if (lookAtIKWeightSpeed != 0.0f && !_useLookAtIK) {
					_StartLookAtTargetIK(targetObj, lookAtIKWeightSpeed, priority, forceStaticTarget);
				} else if (OnStartLookAtTargetHandler != null) {
					OnStartLookAtTargetHandler(_lookAtTarget);
				}
				
				
			}
		
		
		// Every path that reaches here picks an animation; a null target picks None.
		_SetLookAtTarget_ChooseLookatAnim(targetObj, useLookAtAnim);
		
		return true;
	}
	
	/// <summary>
	/// Picks an animation from the target's angle above or below horizontal, measured from 95% of
	/// the capsule height. For example, a normalized y of 0.5 gives asin 0.5 = 30 degrees. That
	/// angle is compared with the forward and vertical thresholds, and the target's height decides
	/// between the High and Low variants.
	/// </summary>
	protected void _SetLookAtTarget_ChooseLookatAnim(GameObject targetObj, bool useLookAtAnim) {
		
		if (useLookAtAnim && targetObj) {
			AnimStateManager.ChangeState(animator, ref _useLookAtAnim, 1.0f);
			
			float charHeight = _normalCapsuleHeight *  0.95f;
			Vector3 posDif = targetObj.transform.position - _charPos - Vector3.up * charHeight;
			posDif.Normalize();
			
			float forwardDifAngleAbs = Mathf.Rad2Deg * Mathf.Abs(Mathf.Asin(Mathf.Abs(posDif.y)));
			
			if (forwardDifAngleAbs < c_angleLookAtForwardAnim) {
				
				_lookAtTargetDesiredAnim = (int)LookatAnim.Forward;
			
			} else if (forwardDifAngleAbs < c_angleLookAtVerticalAnim) {
			
				if (targetObj.transform.position.y >= (_charPos.y + charHeight)) {
					_lookAtTargetDesiredAnim = (int)LookatAnim.HighVertical;
				} else {
					_lookAtTargetDesiredAnim = (int)LookatAnim.LowVertical;
				}
			
			} else {
				if (targetObj.transform.position.y >= (_charPos.y + charHeight)) {
					_lookAtTargetDesiredAnim = (int)LookatAnim.HighHorizontal;
				} else {
					_lookAtTargetDesiredAnim = (int)LookatAnim.LowHorizontal;
				}
			}
		} else {
			_lookAtTargetDesiredAnim = (int)LookatAnim.None;
			AnimStateManager.ChangeState(animator, ref _useLookAtAnim, 0.0f);
		}
	}
	
	/// <summary>
	/// With a current target, the blend starts from a temporary object. Mid-interpolation the
	/// current target becomes that object; otherwise the object is placed at the current target's
	/// position.
	/// </summary>
	protected void _StartLookAtTargetIK(GameObject targetObj, float lookAtIKWeightSpeed, uint priority, bool forceStaticTarget) {
		
		if (_lookAtTarget) {
				if (_lookAtTemporaryInterpolateObject == null) {
					_lookAtTemporaryInterpolateObject = new GameObject("TemporaryLookAtInterpolateObject");
				}
				
				if (_duringLookAtTargetInterpolation) {
					_lookAtTarget = _lookAtTemporaryInterpolateObject;
				} else {
					_lookAtTemporaryInterpolateObject.transform.position = _lookAtTarget.transform.position;
				}
			}
			
			_SetPendingLookAtTarget(targetObj, forceStaticTarget);
			
			_lookAtTargetPriority = priority;
			
			// The coroutine is assigned to WeightBlendLookAtIter as it starts, so SetLookAtTarget
			// can stop it later.
			StartCoroutine(WeightBlendLookAtIter = WeightBlendLookAt(lookAtIKWeightSpeed));
	}
	
	protected virtual bool AnimExitEventHandler_LookAt(AnimatorStateInfo stateInfo) {
	
		if (stateInfo.shortNameHash == c_state_lookat_id) {
			return true;
		}
		
		return false;
	}
	
	/// <summary>
	/// Skipped while both parameters are zero. Otherwise it moves _lookAtAnim toward the desired
	/// value at c_lookAtAnimBlendSpeed per second without passing it, and jumps straight there from
	/// None. For example, value 1, desired 3, speed 4 and dt 0.02 give 1.08.
	/// </summary>
	protected virtual void _FixedUpdate_Lookat() {
		
		if (_useLookAtAnim.value == 0.0f && _lookAtAnim.value == 0.0f) {
			return;
		}
		
		// lookat anims SM:
		// We loopback the anim-state selection from the SM to the setter -----------------------
		if (_lookAtAnim.value != _lookAtTargetDesiredAnim) {
		
			if (_lookAtAnim.value == (float) LookatAnim.None) { 
			
				AnimStateManager.ChangeState(animator, ref _lookAtAnim, _lookAtTargetDesiredAnim);
			} else if (_lookAtAnim.value < _lookAtTargetDesiredAnim) {
			
				float desired = _lookAtAnim.value + c_lookAtAnimBlendSpeed * Time.deltaTime;
				if (desired > _lookAtTargetDesiredAnim) {
					desired = _lookAtTargetDesiredAnim;	
				}
				
				AnimStateManager.ChangeState(animator, ref _lookAtAnim, desired);
		
			} else if (_lookAtAnim.value > _lookAtTargetDesiredAnim) {
				
				float desired = _lookAtAnim.value - c_lookAtAnimBlendSpeed * Time.deltaTime;
				if (desired < _lookAtTargetDesiredAnim) {
					desired = _lookAtTargetDesiredAnim;	
				}
				
				AnimStateManager.ChangeState(animator, ref _lookAtAnim, desired);

			}
		}
	}
	
	public float LookAtTurnThreshold() {
		// The turn threshold adds the shuffle tolerance to the minimum look-at angle.
		return (lookAtMinAngle + difToShuffleTolerance);
	}
	
	protected bool _IsLookingAtTarget() {
		if (_pendingLookAtTarget) {
			return true;
		}
		return false;
	}
	
	public bool IsUsingLookatIK() {
		// True only with a pending target, IK enabled and at least one solver present.
		return _IsLookingAtTarget() && _useLookAtIK && (_lookAtIK || lookAtCCDIK);
	}
	
	public float GetLookatIKWeight()
	{
		// The CCD solver is read first when both exist, the opposite order from SetLookAtTarget; 0
		// when neither exists.
		if(lookAtCCDIK)
		{
			return lookAtCCDIK.solver.IKPositionWeight;
		}
		else if(_lookAtIK)
		{
			return _lookAtIK.solver.IKPositionWeight;
		}
		return 0.0f;
	}

	/// <summary>
	/// Gets vector from head pointing forward
	/// </summary>
	/// <returns>Return Vector3</returns>
	public Vector3 GetLookatDir()
	{
		// The head nub is used with the CCD solver; the zero vector means no head reference, so
		// callers should check for it.
		if (lookAtCCDIK != null && headNub != null)
		{
			return headNub.transform.forward;
		}
		else 
		if (_lookAtIK != null && _lookAtIK.solver.head != null)
		{
			return _lookAtIK.solver.head.transform.forward;
		}
		return Vector3.zero;
	}
	
	/// <summary>
	/// Returns the quaternations orientation of the head. This method is useful because head bone forward map depens on armature fbx bone export and meshes hierarchies such as the head bone.
	/// </summary>
	/// <returns>Quaternion</returns>
	public Quaternion GetLookatOrientation()
	{
		if (lookAtCCDIK != null && headNub != null)
		{
			return headNub.transform.rotation;
		}
		else
		if (_lookAtIK != null && _lookAtIK.solver.head != null)
		{
			return _lookAtIK.solver.head.transform.rotation;
		}
		// Identity is returned when neither head reference exists.
		return Quaternion.identity;
	}
	#endregion
	
	}
}
