using UnityEngine;
using Utils;

namespace BlackTheFall {
//common base class for the character controllers
public abstract partial class CommonCharController : MonoBehaviour {


#region INTERACTION HELPERS

		virtual protected void _ComputeGotoInteractionData() {
			if( _gotoInteraction.value ) {
				_gotoInteractStatus = INTERACT_STATUS.GOTO_INTERACT;
			}
			else {
				// This must be read before the status is overwritten on the next line; only a
				// character already sitting at the interact gets an exit target.
				bool insideInteract = (_gotoInteractStatus == INTERACT_STATUS.AT_INTERACT);
				_gotoInteractStatus = INTERACT_STATUS.RETURN_TO_START;
				if( insideInteract ) {
					// float.MaxValue in x means no resume position was given, so the exit falls
					// back to the position and rotation held at the interact spot.
					if( _resumeFromInteractPos.x == float.MaxValue ) {
						_exitInteractPosition = _charInteractPos;
						_exitInteractOrientation = _charRotation;
					}
					else {
						_exitInteractPosition = _resumeFromInteractPos;
						_exitInteractOrientation = _resumeFromInteractOrientation;
					}
				}
			}
		}

		public virtual bool IsInInteract() {
			if( _gotoInteraction.value || _interactStart.value || _interact.value ) return true;

			// The character still counts as interacting while the animator is in any interact
			// state, even after the input flags are off.
			if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_id || 
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_with_turn_id || 
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_start_id  ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_loop_id ) {
					return true;
				} 

			if( _arrivedFromInteractDirty ) return true;
			
			return false;
		}
		public virtual bool CanInteract() {
			if( _jumpState.value != 0 ||
				_startFall.value ||
				_falling.value ||
				_startFallFromMovement ||
				_startLand.value ||
				_startSlide.value ||
				_sliding.value ||
				_ledgeClimb.value != 0 ||
				IsInInteract() ||
				_arrivedFromInteractDirty ||
				IsDead() ) {
				return false;
			}
			// Any non-interruptable state or an interact lock also blocks a new interaction.
			if( _noninterruptableState != 0 ) return false;
			if( ( _updateBlock & LOCK_INTERACT ) != 0 ) return false;
			return true;
		}

        public bool FacingInteract {
            get { return _facingInteract; } 
            set { _facingInteract = value; }
        }
        public bool ForwardFacingStartInteract {
            get { return _forwardFacingStartInteract; } 
            set { _forwardFacingStartInteract = value; }
        }
        public bool ForwardFacingLoopInteract {
            get { return _forwardFacingLoopInteract; } 
            set { _forwardFacingLoopInteract = value; }
        }
        public INTERACTING_DISTANCE InteractingDistance {
            get { return _interactingDistance; } 
            set { _interactingDistance = value; }
        }
        public Vector3 StartInteractPos {
            get { return _startInteractPos; } 
            set { _startInteractPos = value; }
        }
	public Transform InteractStartTransform {
            get { return _interactStartTransform; } 
            set { _interactStartTransform = value; }
        }
        public Quaternion StartInteractOrientation {
            get { return _startInteractOrientation; } 
            set { _startInteractOrientation = value; }
        }
        public Vector3 ResumeFromInteractPos {
            get { return _resumeFromInteractPos; } 
            set { _resumeFromInteractPos = value; }
        }
        public Quaternion ResumeFromInteractOrientation {
            get { return _resumeFromInteractOrientation; } 
            set { _resumeFromInteractOrientation = value; }
        }

		// manages two events: one when we finally sit down on the interact, the other when we leave the interception
		public bool AddArriveToInteractEventHandler( ArriveToInteractEvent e ) {
			// This holds a single handler: adding replaces any previous one, and deleting clears
			// it whatever handler is passed.
			ArriveToInteractEventHandler = e;
			return true;
		}
		public void DelArriveToInteractEventHandler( ArriveToInteractEvent e ) {
			ArriveToInteractEventHandler = null;
		}
		protected void OnArriveToInteractEventHandler() {
			if( ArriveToInteractEventHandler!=null ) {
				ArriveToInteractEventHandler(this);
			}
		}

		public bool AddExitFromInteractEventHandler( ExitFromInteractEvent e ) {
			// This holds a single handler: adding replaces any previous one, and deleting clears
			// it whatever handler is passed.
			ExitFromInteractEventHandler = e;
			return true;
		}
		public void DelExitFromInteractEventHandler( ExitFromInteractEvent e ) {
			ExitFromInteractEventHandler = null;
		}
		protected void OnExitFromInteractEventHandler() {
			if( ExitFromInteractEventHandler!=null ) {
				ExitFromInteractEventHandler(this);
			}
		}

		//Update manager for gotoInteraction/interactLoop/interactExit
		// this function deals with the gotoInteraction and interactLoop status: if true is returned all movements and action are disabled
		virtual protected bool Update_Interact() {
			// RETURN_TO_START returns false so that the animator's start-to-loop and loop-to-exit
			// transitions can still fire; the status goes back to AT_START when the exit animation
			// ends.
			if(_gotoInteractStatus == INTERACT_STATUS.RETURN_TO_START) return false; //gotoInteraction is over but we have to recover the start position, make this function return false so that the gotoInteract start->loop and loop->exit transitions can be activated and make its _gotoInteractStatus is back to start at the end of the sequence.
			// Every status other than AT_START blocks movement and actions.
			return( _gotoInteractStatus != INTERACT_STATUS.AT_START );
		}

        protected void _FixedUpdate_Interact() {
		if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_id || 
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_with_turn_id || 
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_start_id ) {
				if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_start_id ) {
					// A start transform that moves during the start animation re-targets the
					// match, so the character follows a moving interact spot.
					if( _interactStartTransform != null && _interactStartTransform.position != _startInteractPos ) {
						_interactMatchTargetDirty = true;
						_startInteractPos = _interactStartTransform.position;
					}
				}
				if( _interactMatchTargetDirty ) {
					// The match is restarted only while the animator is still matching and an end
					// time is known; otherwise the dirty flag is just dropped.
					if( animator.isMatchingTarget && _interactMatchTargetEndTime!=float.MaxValue ){					
						_InteractMatchTarget( _interactMatchTargetEndTime );
					}
					else {
						_interactMatchTargetDirty = false;
					}
				} 
			}
			// The exit event fires only after the animator has left every interact state and is
			// not in a transition, so listeners never see a half-finished exit.
			if( _gotoInteractStatus == INTERACT_STATUS.AT_START ) {
				if( _arrivedFromInteractDirty ) {
					if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_interact_start_id ) {
						if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_interact_loop_id ) {
							if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_interact_exit_id ) {
								if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_interact_exit_with_turn_id && !animator.IsInTransition(0) ) {
									OnExitFromInteractEventHandler();

									Interact = false;
									_arrivedFromInteractDirty = false;
    									_use = false;
								}
							}
						}
					}
				}
			}
        }
 	// Animation Event callbacks
        //animation state: gotoInteract
        virtual protected bool AnimEnterEventHandler_Interact( AnimatorStateInfo stateInfo ) {
            if( stateInfo.shortNameHash == c_state_interact_start_id ) {
				_ResetInterruptedAnimation();

				_interactMatchTargetEndTime = float.MaxValue;
				
				AnimStateManager.ChangeState( animator, ref _interactStart, false );
				return true;
            } 
            else if( stateInfo.shortNameHash == c_state_interact_exit_id || stateInfo.shortNameHash == c_state_interact_exit_with_turn_id ) {
				_ResetHorizontalMovementState( );
				return true;
			} 
            else if( stateInfo.shortNameHash == c_state_interact_loop_id ) {
				return true;
			}
            return false;
        }
        virtual protected bool AnimExitEventHandler_Interact( AnimatorStateInfo stateInfo ) {
             if( stateInfo.shortNameHash == c_state_interact_start_id ) {
		if( !_interact.value ) {
                    _EndGotoSequence( false );
		} else {
                    _EndGotoSequence( true );
		}
		_interactMatchTargetEndTime = float.MaxValue;
                return true;
            } 
            else if( stateInfo.shortNameHash == c_state_interact_exit_id || stateInfo.shortNameHash == c_state_interact_exit_with_turn_id ) {		    
				_EndGotoSequence( false );
				return true;
			}
            else if( stateInfo.shortNameHash == c_state_interact_loop_id ) { // loop exited obviously towards exit
				if( !_interact.value ) { // enforce the case where repull condition is no more 
					_EndGotoSequence( false );
				}
				return true;
			}
            return false;
        }
	protected void _InteractMatchTarget( float endTime ) {
		// Match requests made while the animator is being reset are ignored.
		if( _duringResetAnimator ) return;

		// Any running match is interrupted first, because the animator supports only one match
		// target at a time.
		_InterruptMatchTarget( false );

		_interactMatchTargetEndTime = endTime;
		
		if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_start_id ) {	
			// Matching always starts from the current normalized time, so a restart mid-animation
			// blends from where the character already is.
			animator.MatchTarget( _startInteractPos, _startInteractOrientation, AvatarTarget.Root, _interactMatchTargetWeightMask, animator.GetCurrentAnimatorStateInfo(0).normalizedTime,endTime);
		} else if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_id || 
			animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_interact_exit_with_turn_id ) {	
			animator.MatchTarget( _exitInteractPosition, _exitInteractOrientation, AvatarTarget.Root, _interactMatchTargetWeightMask, animator.GetCurrentAnimatorStateInfo(0).normalizedTime,endTime);
		} else {
			// NO MATCH TARGET WITH LOOP, CHAR MAY BE MOVED IN FACING DIRECTION (STATIC OR DYNAMIC)
		}
		_interactMatchTargetDirty = false;
	}
	virtual protected void OnInteractMatchTarget( float endTime ) {		
		// A full weight mask matches both position and rotation.
		_interactMatchTargetWeightMask = new MatchTargetWeightMask( Vector3.one, 1.0f );
		_InteractMatchTarget( endTime );
	}
	virtual protected void OnInteractMatchTarget_Facing( float endTime ) {		
		// A zero position mask matches only the rotation, so the character turns to face the
		// target without moving.
		_interactMatchTargetWeightMask = new MatchTargetWeightMask( Vector3.zero, 1.0f );
		_InteractMatchTarget( endTime );
	}
	virtual protected void OnInteractMatchTarget_Lateral( float endTime ) {		
		// Only the forward axis of the position is matched, plus the rotation.
		_interactMatchTargetWeightMask = new MatchTargetWeightMask( Vector3.forward, 1.0f );
		_InteractMatchTarget( endTime );
	}
	protected void _EndGotoSequence( bool gotoInteract ) {
		if( gotoInteract ) {		
			// float.MaxValue means no match target was started, so the character is not snapped
			// into place.
			if( _interactMatchTargetEndTime != float.MaxValue ) {
				if( !_facingInteract ) {
					// MOVE WITH STRICT PLACEMENT
					_MoveCharTo( _startInteractPos, true );
				}

				// HACK: ROTATES!
				_RotateCharacter( _startInteractOrientation );
			}

			OnArriveToInteractEventHandler();
			// si se instrucción recibida señala return-to-start sólo hay que calcular el exit trajectory en la transición entre start -> loop y no cuando el anim controller vuelve al loop idle (podría empezar ya nuevamente un returnToStart). Cuando en la tansición al loopIdle el estado sigue siendo RETURN_TO_START, quiero decir que la instruccion notifica que debemos retroceder al principio
			if( _gotoInteractStatus == INTERACT_STATUS.RETURN_TO_START ) {
				_gotoInteractStatus = INTERACT_STATUS.AT_INTERACT;
				_ComputeGotoInteractionData();
			}
			else {
				_gotoInteractStatus = INTERACT_STATUS.AT_INTERACT;
			}
		}
		else {
			_gotoInteractStatus = INTERACT_STATUS.AT_START;
			_duringGotoInteraction = false;
			// This flag keeps IsInInteract true until the exit animation has really left the
			// interact states, which is checked in _FixedUpdate_Interact.
			_arrivedFromInteractDirty = true; // exit anim resumes nice when this flag is set beyond the controller interact state
		}
	}

	virtual public bool ValidateTarget( DesignatorTarget target ) {
		return false;
	}



#endregion


#region INTERACT


    #endregion

#region ITEMS	/////////////////////////////////////////////////////////////////////////////////////////////////
    private void GenerateStatesHashCodes_Item() {
		c_state_item_aim_pose_id = Animator.StringToHash( c_state_item_aim_pose );
   	}
	private void _InitStateNames_Item() {
		_itemLayerIdx = animator.GetLayerIndex("Item Layer");
		_interruptItem = false;
	}

	private void _ResetCharState_Item( bool onlyAnimator ) {
		if( !onlyAnimator ){ 
			_interruptItem = false;
		}
		_itemLayerAllowedByAnim = false;
	}

	// item inventory, its inventory is unique and can not be interrupted, but any of its items can
	public ItemInventory ItemInventory {			
			get { return _itemInventory; }
			// The inventory can be set only once; later assignments are ignored while one is
			// already present.
			set { if( _itemInventory==null ) _itemInventory = value; }
	}
	
	// active item of this character, may be null if there are no available items or an item slot has been deactivated
	public CharacterItem ActiveItem {
		get {
			if( _activeItemSlot!=null && _activeItemSlot.IsActive) {
				return _activeItemSlot.CurrentItem;
			}
			return null;
		}
	}
	
	// active item slot of this character, may be null if there are no available items or an item slot has been deactivated
	public CharacterItemSlot ActiveItemSlot {
		get {
			return _activeItemSlot;
		}
		set {
			if( _activeItemSlot!=value ) {
				if( value==null ) {
					// When the slot is cleared, the old slot's interrupt handler is unsubscribed.
					// Switching straight to another slot subscribes the new one without removing
					// the old one.
					InterruptItemEventHandler -= new InterruptItemEvent(_activeItemSlot.SetInterrupt);
				}
				_activeItemSlot = value;
				if( _activeItemSlot!=null ) {
					InterruptItemEventHandler += new InterruptItemEvent(_activeItemSlot.SetInterrupt);
					OnActivateItem( _activeItemSlot.CurrentItem );
				}
			}
		}
	}

	// propagete item status change
	public event InterruptItemEvent InterruptItemEventHandler;
	
	// activation/desactivation of the on-hand item and all the derived logic (hide-on-hand/show-on-hand, locks, etc), if the item is the current active one, its knobs will get commanded
	public bool InterruptItem{
		get{ return _interruptItem; }
		set{ 
			// The event fires only on a real change, so setting the same value again does not
			// notify the slots.
			if( _interruptItem != value ) {
				_interruptItem = value;

				if( InterruptItemEventHandler != null ) {
					InterruptItemEventHandler( value );
				}
			}
		}
	}
	
	public bool IsUsingAnItem() {
		if( ActiveItem != null && !_interruptItem ) { // char keeps on item on hand
			return true;
		}
		return false;
	}
    
	virtual protected void OnActivateItem( CharacterItem item ) {
    		if( CharEventCallbackHandler != null ) {		
				CharEventCallbackHandler(E_CHAR_EVENT_CALLBACK.Item);
			}
	}

	public event OnUseItem OnUseItemHandler;

	private void OnUseItemEvent() {
		if( OnUseItemHandler!=null ) OnUseItemHandler();
	}
	private void OnItemLayerOn() {
		_itemLayerAllowedByAnim = true;
	}
	private void OnItemLayerOff() {
		_itemLayerAllowedByAnim = false;
	} 
	protected void _UpdateItemLayerWeight() {
		// first/third person allowed by checking the anim state
		if( null != ActiveItem && !_interruptItem && ( OnUseItemHandler == null || _itemLayerAllowedByAnim ) ) {
			if( _itemLayerWeight != 1.0f ) {
				// The weight ramps at _itemLayerWeightChangeSpeed per second and is clamped to [0,
				// 1]. For example, with a speed of 4, a full blend takes a quarter of a second.
				_itemLayerWeight += _itemLayerWeightChangeSpeed * Time.deltaTime;
				if( _itemLayerWeight > 1.0f ) _itemLayerWeight = 1.0f;
				animator.SetLayerWeight( _itemLayerIdx, _itemLayerWeight );
			} 
			// The aim factor is used as the normalized time of the aim pose, so values from 0 to 1
			// sweep the pose.
			animator.Play( c_state_item_aim_pose_id, _itemLayerIdx, _aimFactor ); 
		}	
		else {
			if( _itemLayerWeight != 0.0f ) {
				_itemLayerWeight -= _itemLayerWeightChangeSpeed * Time.deltaTime;
				// The pose is replayed only while the weight is still above zero, so the fade-out
				// keeps the current aim.
				if( _itemLayerWeight < 0.0f ) {
					_itemLayerWeight = 0.0f;
				} else {
					animator.Play( c_state_item_aim_pose_id, _itemLayerIdx, _aimFactor ); 
				}
				animator.SetLayerWeight( _itemLayerIdx, _itemLayerWeight );
			} 
		}
	}
	
	public float AimFactor {
		get { return  _aimFactor; }
		set { 
			_aimFactor = value;
			animator.Play( c_state_item_aim_pose_id, _itemLayerIdx, value ); 
			_UpdateItemLayerWeight();
		}
	}

	virtual protected bool Update_Item( ) {

		bool moving = false;
		if( !_startSlide.value && !_sliding.value && _stopWall.value == 0 ) {
			moving = ( _horizontalInput != 0.0f && _horizontalInputRunMode);
		}
		
		// An interrupted item resumes only when the character is standing still, not crouching,
		// not sliding and not jumping.
		if( _interruptItem ) {
			if( moving || _crouch.value || _startSlide.value || _sliding.value || _jumpState.value != 0 ) {
				// do nothing, item not ready yet to resume
				return false;
			} else {
				InterruptItem = false;
			}
		}		

		if( ActiveItem != null ) { // char with item on hand		
			if( moving || _startSlide.value || _sliding.value ) {
				InterruptItem = true;
			} else {
				AnimStateManager.ChangeState( animator, ref _stopWall, 0 );
				// While holding an item, the stop-wall state is cleared and horizontal movement is
				// updated in its item mode.
				return _UpdateHorizontalMovement( false, true ); 
			} 
		} 

		return false;
	}

	private bool OnAnimatorMove_Item( ) {
		return false;
	}


	#endregion


	#region JUMP	/////////////////////////////////////////////////////////////////////////////////////////////////
	public bool IsJumping() {
		return ( _jump.value || _jumpState.value != 0);
	}
	public bool IsInJumpAnim( ) {
		if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_idle_start_id ||
		    animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_idle_id ||
			animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_dynamic_id ||
			animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_dynamic_start_id ||
			animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_run_id ||
			animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_run_start_id ) 
			return true;
		return false;
	}
	virtual protected void _InitStateNames_Jump() {		
		_jump = new AnimState<bool>("Jump", false );
		_jumpState = new AnimState<int>( "JumpState", 0 );
		_fallFromJump = new AnimState<float>("FallFromJump", 0.0f );
	}
	virtual protected void _ResetCharState_Jump() {
		_priorToJumpMove = 0;
		_jumpNoninterruptable = false;
		AnimStateManager.ChangeState( animator, ref _jump, false );
		AnimStateManager.ChangeState( animator, ref _jumpState, 0 );
		AnimStateManager.ChangeState( animator, ref _fallFromJump, 0.0f );
		
		_airControlFactor=1.0f;
	}
 	
	virtual protected bool Update_NonInterruptable_Jump( ) {		
		if( _jumpState.value != 0 ) {
			if( ( _updateBlock & LOCK_MANUALBLOCK ) == 0 ) {
				// Air control runs only for jumps that started while moving, or in jump state 6;
				// an idle jump keeps its horizontal speed as set at take-off.
				if( _priorToJumpMove != 0 || _jumpState.value == 6 ) { // no movement allowed from idle to hanging jump until we are falling towards the ground, then we are shot towards the stop ledge where the char will stop independently from the input, motion will be jump;walk or jump;run according to the input instant (prejump), run jumps will turn in increase velocity mode beyond the point of hang

					_UpdateHorizontalSpeedFromInput( _horizontalInput, true, true, true );

					// Only states 2, 3 and 4 change the air control factor; in the other non-zero
					// states the factor stays at its last value.
					if( _jumpState.value == 2 || _jumpState.value == 3 || _jumpState.value == 4 ) {
						float fact;
						if( _priorToJumpMove == 2 ) {
							if( _horizontalInputState.value <= 0 ) {
								fact = _airControlRunDecreaseFactor;
							}
							else {
								fact = _airControlRunIncreaseFactor;
							}
						}							
						else {
							if( _horizontalInputState.value <= 0 ) {
								fact = _airControlWalkDecreaseFactor;
							}
							else {
								fact = _airControlWalkIncreaseFactor;
							}
						}
						// independent air control factor, in case we allow char to cancel the jump by pulling backwards continuously from _airControlFactor >> 1.0
						if( _horizontalInputState.value == 0 ) { // should change factor weight towards 1
							if( _airControlFactor < 1 ) {
								_airControlFactor += fact * Time.deltaTime;
								if( _airControlFactor > 1.0f ) _airControlFactor = 1.0f;
							}
							else if( _airControlFactor > 1.0f ) {
								_airControlFactor -= fact * Time.deltaTime;
								if( _airControlFactor < 1.0f ) _airControlFactor = 1.0f;
							}
						}
						else {
							// Holding input scales the factor in proportion to the input state and
							// time, then clamps it to the run or walk range. For example, with
							// fact 2, input state 1 and a delta time of 0.02, the factor rises by
							// 0.04 per frame until it reaches the maximum.
							_airControlFactor += _horizontalInputState.value * fact * Time.deltaTime;
							if( _priorToJumpMove == 2 ) { // run
								if( _airControlFactor < _minAirControlRunFactor ) _airControlFactor = _minAirControlRunFactor;
								else if( _airControlFactor > _maxAirControlRunFactor ) _airControlFactor = _maxAirControlRunFactor;
							}
							else {
								if( _airControlFactor < _minAirControlWalkFactor ) _airControlFactor = _minAirControlWalkFactor;
								else if( _airControlFactor > _maxAirControlWalkFactor ) _airControlFactor = _maxAirControlWalkFactor;
							}
						} 
					}			
				}
			}

			return true;
		}
		return false;
	}

	virtual protected void _BeginJump( bool forward, bool fromRun ) {
		if( forward ) {
			if( fromRun ) {
				AnimStateManager.ChangeState( animator, ref _movement , 2 );
			}
			else {
				AnimStateManager.ChangeState( animator, ref _movement , 1 );
			}
		} else if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_wall_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_wall_loop_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_wall_push_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_wall_in_crouch_id ||
				animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_wall_in_crouch_loop_id ) {
			AnimStateManager.ChangeState( animator, ref _movement , 0 );
		}
		// The jump state must be 1 before _priorToJumpMove is read from _movement below, which was
		// just set for forward jumps.
		AnimStateManager.ChangeState( animator, ref _jumpState, 1 );
		if( fromRun && forward ) {
			_priorToJumpMove = 2;
		} else {
			// For a backward or in-place jump this copies the current movement value, which
			// decides whether air control is allowed.
			_priorToJumpMove = _movement.value; // allowed air control
		}
		AnimStateManager.ChangeState( animator, ref _jump, true );

		if( CharEventCallbackHandler != null ) {		
			CharEventCallbackHandler(E_CHAR_EVENT_CALLBACK.Jump);
		}


		AnimStateManager.ChangeState( animator, ref _crouch, false );
		// The flag guards against registering the non-interruptable state twice, since each
		// registration has to be matched by one release.
		if( forward && !_jumpNoninterruptable ) {
			SetStateAsNoninterruptable( true, "_BeginJump" );
			_jumpNoninterruptable = true;
		}
		_airControlFactor=1.0f;

		_EndSlide( true );
		_ExitStopWall( );
	}

	virtual protected bool _ResetInterruptedAnimation_Jump( ) {
		if( _jumpInterruptable ) {
			_ExitJumpState( );
			return true;
		}
		return false;
	}
	virtual protected void _ExitJumpState() {
		_jumpInterruptable = false;
		if( _jumpNoninterruptable ) {
			SetStateAsNoninterruptable( false, "_ExitJumpState" );
			_jumpNoninterruptable = false;
		}
		AnimStateManager.ChangeState( animator, ref _jump, false );
		if( _jumpState.value != 0 ) {
			AnimStateManager.ChangeState( animator, ref _jumpState, 0 );
			// The mask keeps only the manual-block and interact bits, so every jump-related lock
			// (walk, turn, new jump) is cleared when the jump ends, while a manual block or an
			// interact lock held from outside survives.
			_updateBlock &= ( LOCK_MANUALBLOCK | LOCK_INTERACT );
		}
	}	
	private void OnBecomeInterruptable_Jump() {
		if( _duringResetAnimator ) return;

		// cambio del estado no interrumpible a interrumpible según la capa 0 del animator
		if( _jumpState.value == 6 || _jumpState.value == 4 ) {
			if( _jumpNoninterruptable ) {
				SetStateAsNoninterruptable( false, "OnBecomeInterruptable_Jump" );
				_jumpNoninterruptable = false;
			}
			_jumpInterruptable = true;
			AnimStateManager.ChangeState(animator,ref _forwardFoot, -1.0f );

				// Walking out stays locked for every jump except the idle jump.
				if( animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_jump_idle_id ) {
					_updateBlock |= LOCK_JUMP_WALK;
				}
				_updateBlock |= LOCK_NEWJUMP;
				_updateBlock |= LOCK_JUMP_TURN;

		}	
	}	

	private void OnBecomeInterruptable_Jump_Walk() {		
		_updateBlock &= ~LOCK_JUMP_WALK;
	}	
	private void OnBecomeInterruptable_Jump_Turn() {		
		_updateBlock &= ~LOCK_JUMP_TURN;
	}	
	private void OnBecomeInterruptable_Jump_NewJump() {		
		_updateBlock &= ~LOCK_NEWJUMP;
	}

	private void OnManualBlock( int block ) {
		if( block!=0 ) {
			_updateBlock |= LOCK_MANUALBLOCK;
			// Blocking resets horizontal movement to idle without interrupting the character's
			// current animation.
			_ResetHorizontalMovementState(); // no interrumpiendo al character, reset comportamiento idle
		} 
		else {
			_updateBlock &= ~LOCK_MANUALBLOCK;
		}
	}

		//jump collision double-check
	protected bool _CheckCollisionEvents_Jump() {	
		if( _jumpState.value != 0 ) { // inside the three levels of jump logic
			// Passing float.MaxValue as the first argument keeps the controller from moving
			// horizontally during the resize.
			_UpdateCharControllerSize( float.MaxValue, c_ledgeGrabberWallCheckHorizDistance, false ); // float.MaxValue --> controller do not move horizontally because velo.x is canceled in its update only				
			// caso de impacto con el suelo al caer desde el salto sin haber logrado sujetarme: al caer startFall quedará a 1 que significa "bloqueo" la componente horizontal durante toda la animación falling.
			if( _fallFromJump.value!=0 && _fallFromJump.value!=1 ) {
				_fallFromJump.value += c_jumpToFallSpeed * Time.fixedDeltaTime;
				if( _fallFromJump.value> 1.0f ) {
					_fallFromJump.value = 1.0f;
				}
				AnimStateManager.ChangeState(animator, ref _fallFromJump, _fallFromJump.value );
			}

			// Ledge checks are skipped in states 1 and 2, so a ledge grab can only start after the
			// jump has reached its middle.
			if( _jumpState.value != 1 && _jumpState.value != 2 && _CheckCollisionEvents_Ledges( ) ) {						
				return true;						
			}

			// if land to wall double-check collsiion...
			bool wallJump = false;
			if( _jumpState.value == 1 ) {
				wallJump = true; // controls if _CheckCollisionEvents_Wall method should extra enlarge wall check close to ground
			}
			bool moveTowardGround = false;
			// An idle jump is treated as moving toward the ground for the wall check, because it
			// carries no forward motion.
			if( _priorToJumpMove == 0 ) {
				moveTowardGround = true;
			}
			if( _CheckCollisionEvents_Wall(wallJump, wallJump, moveTowardGround ) ) {
				// clear move off flags
				_fallStartMovement.x = 0;
				_fallStartMovement.z = 0;

				// enforce exhibition of start-stop-wall animation in less time, just for the sake of the showoff
				if( _priorToJumpMove != 0 ) {
					if( !_IsInStopWall( ) ) {
						bool preventFall = true;
						if( _jumpState.value == 2 ) {
							if( _smallBoxWall ) {
								_ClimbSmallBox( new Vector3(float.MaxValue,0,0), GetCharOrientation()*Vector3.forward, distToSmallBoxClimbFromMovement, 1.0f ); //float.MaxValue in Y climbing from stop small wall is forbidden in this implementation, in climb ledge yes is allowed)	
							}
							else if( _useWallAnim ) {
								AnimStateManager.ChangeState( animator, ref _stopWall, 6 );
							}
							else {
								preventFall = false;
							}
							// float.MaxValue marks the previous platform position as unset, so the
							// next platform delta is not taken from stale data.
							_currPlatformPrevPos.x = float.MaxValue; 
						}
						else if( _CheckCollisionEvents_Fall_CheckGroundTouch( c_fallDetectionHeight, 1.0f ) ) {
							if( _smallBoxWall ) {
								_ClimbSmallBox( new Vector3(float.MaxValue,0,0), GetCharOrientation()*Vector3.forward, distToSmallBoxClimbFromMovement, 1.0f ); //float.MaxValue in Y climbing from stop small wall is forbidden in this implementation, in climb ledge yes is allowed)	
							}
							else if( _useWallAnim ) {
								AnimStateManager.ChangeState( animator, ref _stopWall, 6 ); // distance value is the choosen anim
							}
							else {
								preventFall = false;
							}
							_currPlatformPrevPos.x = float.MaxValue; 
						}	
						// When neither a small-box climb nor a wall animation applies, the
						// character is dropped into a fall instead of being held against the wall.
						if( preventFall ) {
							if( !_stopWallNoninterruptable ) {
								SetStateAsNoninterruptable( true, "_CheckCollisionEvents_Jump StopWallFromJump 1" );
								_stopWallNoninterruptable = true;
							}								
						} else {
							_ExitStopWall( );
							AnimStateManager.ChangeState( animator, ref _prepareLedgeGrab, -1.0f ); // float.maxvalue as cleanup
							_StartFall(0);
						}							
					}

					// The jump state has to be cleared on every wall-hit path, or the jump logic
					// would keep running beside the stop-wall or fall state.
					_ExitJumpState( ); 

					return true;
				}
			}

			// Ground is only tested from the jump's middle or later (states 3 and 5), so the
			// take-off frames cannot trigger a landing.
			if( _jumpState.value == 3 || _jumpState.value == 5 ) {
				if( _CheckCollisionEvents_Fall_CheckGroundTouch( c_fallingGroundCheckHeight, 1.0f ) ) {
					// The land flag is raised only once, even though this check can succeed on
					// several fixed steps in a row.
					if( !_startLand.value && !_landing.value ) {
						AnimStateManager.ChangeState( animator, ref _startLand, true ); 
						_OnLand();
					}
					if( !_fallNoninterruptable ) {
						_fallNoninterruptable = true;
						SetStateAsNoninterruptable( true, "_CheckCollisionEvents_Jump GroundTouch" );
					}

					_ExitJumpState( );
				}
			} else if( _jumpState.value == 2 ) {
				// In state 2 a ray is cast upward from just below the head; any hit means a
				// ceiling and turns the jump into a fall.
				if( headNub ) {
					Vector3 start = headNub.position - Vector3.up*c_aboveGroundStep;
					Ray ray = new Ray( start , Vector3.up );
					int groundMask = _CheckRayGroundTouchLayersMask();
					RaycastHit groundHit;
					// With no collision trigger, the ray tests the ground layers; otherwise it
					// tests only this character's own collider list.
					if( collisionTrigger==null ) {  // many overlapping collider prevention
						groundHit = Utils.GetIntersectionPointRay( ray, groundMask, true, 0.45000002f, false, 0xFF0000);
					}
					else {
						groundHit = Utils.GetIntersectionPointRayColliders( ray, _colliders, false, 0.45000002f, false, 0xFF0000);
					}
						
					if( groundHit.distance >= 0 ) {
						_StartFall( 2 );
						AnimStateManager.ChangeState( animator, ref _prepareLedgeGrab, -1.0f ); // float.maxvalue as cleanup

						_ExitJumpState( );
						return true;
					}
				}
			}
			// While any jump state is active this returns true even when no collision happened,
			// which tells the caller the jump logic owns this step.
			return true;
		}
		return false;
	}

	virtual protected void OnJumpLeaveGround() {
		if( _duringResetAnimator ) return;

		// A backward jump never sets a jump state, so these animation events must not advance it.
		if( _jumpState.value == 0 ) return; // backward jump with no higher jump state

		AnimStateManager.ChangeState( animator, ref _jumpState, 2 );

		// and the collision pushes the weighted platform
		if( _currPlatform && jumpPushWeightForce != 0 ) {
			float weightForce = jumpPushWeightForce;
			if( _currPlatformProperties ) {
				weightForce *= _currPlatformProperties.jumpPushWeightFactor;
			}
			_AdjustForceBasedOnTimeStep(ref weightForce );
			Rigidbody rigidbody = _currPlatform.GetComponent<Rigidbody>();			
			// A kinematic or missing body on the platform root makes the push go to its active
			// child bodies instead, each scaled by its own surface factor.
			if( rigidbody && !rigidbody.isKinematic ) {
				rigidbody.AddForceAtPosition( -_currPlatformWeightNormal*weightForce, _charPos, ForceMode.Impulse );
			} else {
				Rigidbody[] rigidbodies = _currPlatform.GetComponentsInChildren<Rigidbody>(false);				
				foreach( Rigidbody rb in rigidbodies ) {
					if( !rb.isKinematic ) {
						SurfaceProperties surface = SurfaceProperties.GetComponent( rb.gameObject );
						if( surface ) {
							// A child whose surface factor is zero is not pushed.
							if( surface.jumpPushWeightFactor != 0 ) {
								// only makes sense if this platform allows our weight-grounded character create movement on the its affected objects...
								rb.AddForceAtPosition( -_currPlatformWeightNormal*weightForce*surface.jumpPushWeightFactor, _charPos, ForceMode.Impulse );
							} 
						}
						else {
							rb.AddForceAtPosition( -_currPlatformWeightNormal*weightForce, _charPos, ForceMode.Impulse );
						}
					}
				}
			}
		}
	}
	
	private void OnJumpMiddle( ) {
		if( _duringResetAnimator ) return;

		if( _jumpState.value == 0 ) return; // backward jump with no higher jump state
		AnimStateManager.ChangeState( animator, ref _jumpState, 3 );
	} 
	virtual protected void OnJumpPrepareLand( ) {
		if( _duringResetAnimator ) return;

		if( _jumpState.value == 0 ) return; // backward jump with no higher jump state
		AnimStateManager.ChangeState( animator, ref _jumpState, 4 );
	}
	protected float _GetJumpFallTolerance() {
		// The tolerance has a fixed part plus a part that grows with the fixed time step, so it
		// stays comparable at other physics rates.
		return _jumpFallFixedTolerance + _jumpFallTimeTolerance*Time.fixedDeltaTime;
	}
	
	#endregion

    }//class

}
