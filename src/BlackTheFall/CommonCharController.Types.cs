/*
 * Declares the character controller's shared enums, delegates and small records, and holds its
 * wall-stop and look-at blending logic. While a wall-stop animation plays, root motion is matched
 * toward a stored point on the horizontal axes, and an animator exit handler resets the wall
 * parameter and interruptibility once a wall state ends. Look-at runs through two coroutines that
 * share weight, target and interpolation fields: WeightBlendLookAt fades the IK weight in and can
 * swing a helper object from the old target to the new one, while WeightOutLookAt fades the weight
 * out and can drop the target. Each coroutine nulls its iterator field near its end, and the
 * _lookAtIK component is driven when present, otherwise lookAtCCDIK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils;

namespace BlackTheFall {
	public abstract partial class CommonCharController : MonoBehaviour {
		protected static int c_state_idle_id = 0;

		/// <summary>
		/// Besides the two end states, RESTING_TIRED and TIRED_VERY_TIRED sit between them in order
		/// (0 to 4).
		/// </summary>
		public enum TIRED_STATE {
			RESTING = 0,
			RESTING_TIRED,
			TIRED,
			TIRED_VERY_TIRED,
			VERY_TIRED
		}

		public enum E_CHAR_EVENT_CALLBACK {
			LedgeGrab = 0,
			Crouch,
			Uncrouch,
			Jump,
			Item,
			Selected,
			NewSolidSurface,
			NewWaterSurface,
			Deselected,
			InteractDenied,
			Denied,
			ExitLedgeGrab,
			PushWall,
		};

		/// <summary>
		/// The trailing names alias earlier values, so NUM_STATES equals NO (8) and STARVING shares
		/// RESERVED2's value of 1.
		/// </summary>
		public enum E_EMOTIONAL_STATE {
			WOUNDED = 0,
			RESERVED2,
			ANNOYED,
			SLEEP,
			SWIMMING,
			MALFUNCTION,
			REVOLUTIONARY,
			RESERVED3,
			NO,
			STARVING = RESERVED2, SWIM = SWIMMING, CARRYING_REVOLUTIONARY = REVOLUTIONARY, RESERVED4 = RESERVED3, NUM_STATES = NO
		};

		/// <summary>
		/// Numbering starts at 1, so 0 is not a valid touch event.
		/// </summary>
		public enum GROUND_TOUCH_EVENT {
			FOOTSTEP = 1, 
			FALL_LAND,
			JUMP_LAND,
			SLIDE
		};

		/// <summary>
		/// Values are grouped by cause in blocks (5, 10 to 13, 20 to 21, 50 to 58), and NONE and
		/// None both alias ALIVE (0).
		/// </summary>
		public enum ANIM_DEATH {
			// Keep those events here. Otherwise animator exit event won't work!!
			// #########
			ALIVE=0,
			NONE=ALIVE, None=ALIVE,
			DEATH_SUICIDE=5,
			DEATH_FALL=10,
			DEATH_CRUSHED_ANIM,
			DEATH_CRUSHED_DURING_ANIM,
			DEATH_CRUSHED_RAGDOLL,
			DEATH_SHOT=20,
			DEATH_PUNCH,
			DEATH_GENERIC_TRIGGER=50,
			DEATH_STEAM,
			DEATH_FIRE,
			DEATH_ELECTROCUTED,
			DEATH_DROWNED,
			DEATH_BARBECUE_FIELD,
			DEATH_CUT,
			DEATH_HIT,
			DEATH_EXIT_MAP,

			// Generic event for all the cases
			// Do not use DEATH_ALL, but added for the case
			DEATH_ALL=100		// Don't touch this value!
			// #########
		}

		public enum ANIM_JUMP {
			// Keep those events here. Otherwise animator exit event won't work!!
			// #########
			NOT_IN_JUMP=0,
			ON_GROUND_AT_START,
			IN_AIR_RISING,
			IN_AIR_FALLING,
			PREPARE_LAND,
			FREE_FALLING,
			ON_GROUND_AT_END,
			// Names of the same phases as the spline controller reads them; SLIDE_DOWN is set by no jump.
			IDLE_START=ON_GROUND_AT_START, STATIC=IN_AIR_RISING, IDLE=IN_AIR_FALLING, STATIC_END=PREPARE_LAND, DYNAMIC_END=FREE_FALLING, BACKW_START=ON_GROUND_AT_END, SLIDE_DOWN
			// #########
		}

		public enum ANIM_IK_TARGET {
			RightHand = 0,
			LeftHand,
			RightFoot,
			LeftFoot,
		}

		/// <summary>
		/// Two scales share one numbering: NO and NONE are both 0, and YES and UNDER are both 1, so
		/// a raw int cannot tell which scale was meant.
		/// </summary>
		public enum ANIM_LOOKAT {
			NO=0, 
			YES,

			NONE=0,
			UNDER,
			LOW,
			FORWARD,
			HIGH,
			ABOVE
		}

		public enum ANIM_EVENTS {
			// Keep those events here. Otherwise animator exit event won't work!!
			// #########
			NO_EVENT=0,
			NONE=NO_EVENT,
			// Minimal Parameters for custom events				
			START_ONE_TIME_EVENT=1,
			START_LOOP_EVENT,
			DURING_ONE_TIME_EVENT,
			DURING_LOOPING_EVENT,
			ONE_TIME_EVENT=START_ONE_TIME_EVENT, ONE_TIME_EVENT_LOOPED=START_LOOP_EVENT, SMALL_BOX=DURING_ONE_TIME_EVENT, CUSTOM_EVENT_END=DURING_LOOPING_EVENT,
			/// <summary>
			/// Evaluates to 1 + 4 = 5, the first value after the four minimal parameters.
			/// </summary>
			FIRST_CUSTOM_EVENT=START_ONE_TIME_EVENT + 4,	// PLAYER_BUMP = 5

			// EVENTS NOTES:
			// * Custom count for a single custom event is 5 to ease handling in animator.
			// * The first event state is always an update loop state for interaction
			// * The second state is always a one time state for the event
			// * The last state is always a loop state for the event
			// * WaitForInteractEvent waits for the state changed and exit and simulate the next event when start the loop event
			// * OnExitStateIdle waits an animation end start when IDLE and reset the animation when needed.
			// * Use preferrably CommonPlayerController Events for most of the action

			// COMMON PLAYER EVENTS
			PLAYER_BUMP=FIRST_CUSTOM_EVENT,			
			DURING_PLAYER_BUMP,
			LOOK_BEHIND,			
			DURING_LOOK_BEHIND,
			X17_PLAYER_BUMP=PLAYER_BUMP, SIRENE_BEHAVIOUR=LOOK_BEHIND, SIRENE_BEHAVIOUR_SMALL_BOX=DURING_LOOK_BEHIND,
			/// <summary>
			/// LOOK_BEHIND is 7, so KNOCKDOWN is 11, and SURPRISE_DESIGNATOR counts on to 23.
			/// </summary>
			KNOCKDOWN=LOOK_BEHIND + 4,
			DURING_KNOCKDOWN,
			BUMPED,			
			DURING_BUMPED,
			SHMAHUT,				
			DURING_SHMAHUT,
			SURPRISE,			
			DURING_SURPRISE,
			SHRUG,					
			DURING_SHRUG,
			SURPRISE_FROM_ABOVE,	
			DURING_SURPRISE_FROM_ABOVE,
			SURPRISE_DESIGNATOR,	
			DURING_SURPRISE_DESIGNATOR,
			GENERIC_ARMS=KNOCKDOWN,
			/// <summary>
			/// SURPRISE_DESIGNATOR is 23, so this is 30; each following block starts 10 higher:
			/// CROUCH_DOWN 40, BARK_SURPRISE 50, LAND_WITH_TURN 60, PLAYER_SMALL_BOX_DENIED 70,
			/// TURN_IDLE_90L 80.
			/// </summary>
			PLAYER_GRABBED=SURPRISE_DESIGNATOR + 7,
			DURING_PLAYER_GRABBED,
			GRAB_PLAYER,			
			DURING_GRAB_PLAYER,
			GRAB_PLAYER_FAR=DURING_GRAB_PLAYER,
			CROUCH_DOWN=PLAYER_GRABBED + 10,			
			DURING_CROUCH_DOWN,
			PRESSED_DOWN,			
			DURING_PRESSED_DOWN,
			NUDGE_FORWARD,			
			DURING_NUDGE_FORWARD,
			NUDGE_BACKWARD,			
			DURING_NUDGE_BACKWARD,
			PLAYER_CROUCH=CROUCH_DOWN, PLAYER_UNCROUCH=DURING_CROUCH_DOWN, X17_CROUCH_TO_PUSH=DURING_CROUCH_DOWN, PLAYER_PRESS=PRESSED_DOWN, PLAYER_UNPRESS=DURING_PRESSED_DOWN, X17_PUSH_TO_PULL_NOARMS=DURING_PRESSED_DOWN,
			NUDGE_FORWARD_REVERSE=DURING_NUDGE_FORWARD, X17_NUDGED_FORWARD=DURING_NUDGE_FORWARD, LAND_FROM_NUDGE_FORWARD=DURING_NUDGE_FORWARD, NUDGE_BACKWARD_REVERSE=DURING_NUDGE_BACKWARD, X17_NUDGE_BACKWARD=DURING_NUDGE_BACKWARD, LAND_FROM_NUDGE_BACKWARD=DURING_NUDGE_BACKWARD,
			BARK_SURPRISE=CROUCH_DOWN + 10,
			DURING_BARK_SURPRISE,
			PET_SPOTTED,			
			DURING_PET_SPOTTED,
			SELECT_PET,				
			DURING_SELECT_PET,
			WAIT_FOR_PET,			
			PET_ARRIVED,			
			DURING_PET_ARRIVED,	
			BARK_PET_SPOTTED=PET_SPOTTED, BARK_WAIT_FOR_PET=SELECT_PET, WAIT_FOR_PET_RETRY=WAIT_FOR_PET, BARK_PET_ARRIVED=PET_ARRIVED,
			LAND_WITH_TURN=BARK_SURPRISE+10,
			DURING_LAND_WITH_TURN,
			LAND_WITH_TURN_REVERSE,
			DURING_LAND_WITH_TURN_REVERSE,

			LAND_LEFT=LAND_WITH_TURN, LAND_LEFT_HERO=DURING_LAND_WITH_TURN, LAND_WITH_TURN_RUN=DURING_LAND_WITH_TURN, LAND_RIGHT_HERO=DURING_LAND_WITH_TURN_REVERSE, LAND_WITH_TURN_RUN_REVERSE=DURING_LAND_WITH_TURN_REVERSE,
			PLAYER_SMALL_BOX_DENIED=LAND_WITH_TURN+10,
			DURING_PLAYER_SMALL_BOX_DENIED,
			PLAYER_SMALL_BOX_DENIED_REVERSE=DURING_PLAYER_SMALL_BOX_DENIED, X17_SMALL_BOX_DENIED=DURING_PLAYER_SMALL_BOX_DENIED,
			TURN_IDLE_90L=PLAYER_SMALL_BOX_DENIED+10, TURN_IDLE_90R, TURN_IDLE_180L, TURN_IDLE_180R, TURN_ON_SPOT_180_TWIST_R, TURN_ON_SPOT_180_TWIST_L,
			/// <summary>
			/// TURN_IDLE_90L is 80, so MAP is 90.
			/// </summary>
			MAP=TURN_IDLE_90L+10	// this value and above block interaction (BlackController)
			// #########
		}

		public enum ANIM_WALL {
			// Keep those events here. Otherwise animator exit event won't work!!
			// #########
			IDLE=0,
			WALL_STOP_WALK,
			WALL_STOP_RUN,
			WALL_STOP_KNOCKDOWN,
			WALL_STOP_CROUCH,			
			WALL_STOP_DURING,
			WALL_STOP_FROMJUMP,
			// #########
		}

		/// <summary>
		/// Stop states are negative offsets from ANIM_WALL.IDLE (0): WALK_STOP is -1, RUN_STOP -2
		/// and STOP_AT_EDGE -3, while WALK is 1 and RUN 2.
		/// </summary>
		public enum ANIM_MOVEMENT {
			// Keep those events here. Otherwise animator exit event won't work!!
			// #########
			IDLE=0,
			WALK_STOP=(int)ANIM_WALL.IDLE - 1,
			RUN_STOP = (int)ANIM_WALL.IDLE - 2,
			STOP_AT_EDGE = (int)ANIM_WALL.IDLE - 3,
			WALK=(int)ANIM_WALL.IDLE + 1,
			RUN,
			STOP_WALK=WALK_STOP, STOP_RUN=RUN_STOP, STOP_EDGE=STOP_AT_EDGE, STOP_TOWARD=WALK_STOP, STOP_AWAY=RUN_STOP,
			// #########
		}

		public enum ANIM_LEDGE {
			IDLE=0,

			JUMP_TO_GRAB,
			CLIMB_MIDDLE,
			CLIMB_LOW,

			DURING_CLIMB_LOW,

			GO_DOWN_TO_GRAB,
			HANGING,
			HANGING_GO_UP,
			HANGING_GO_DOWN,

			GRAB_FROM_FALL,
			JUMP_TO_GRAB_FROM_FALL,

			HANGING_LOOK_BACK,
			HANGING_TRY_GO_UP,

			CLIMB_LOW_DENY,
			DURING_CLIMB_LOW_DENY
		}

		public enum ANIM_LEDGE_TYPE {
			PLATFORM,
			WALL,
			ON_PET,
			SHORT_WALL,
			ABOVE_PET,
			OPPOSITE,
			FRONT_GRAB, RIGHT_SIDE_GRAB, LEFT_SIDE_GRAB, LARGE_PUSHABLE_UP, TRIMESH,
			/// <summary>
			/// These take the LEDGE_JUMPUP_HEIGHTS values 2 and 3, the same numbers as ON_PET and
			/// SHORT_WALL, so a cast to int cannot tell those pairs apart.
			/// </summary>
			SMALL = (int)LEDGE_JUMPUP_HEIGHTS.JUMPUP_GRAB_MIDDLE, NORMAL = (int)LEDGE_JUMPUP_HEIGHTS.JUMPUP_GRAB_UP,	// ledgeJumpUpHeights indexes
			UNKNOWN = 99
		}

		public enum LEDGE_JUMPDOWN_HEIGHTS {
			JUMPDOWN_MIN=0,
			JUMPDOWN_MAX,
			NO
		}

		public enum LEDGE_JUMPUP_HEIGHTS {
			JUMPUP_TOO_LOW=0,
			JUMPUP_LOW,
			JUMPUP_GRAB_MIDDLE,
			JUMPUP_GRAB_UP,
			NO
		}

		public enum LEDGE_EVENT {
			BEGIN_HANGING=1,
			END_HANGING,
			EXIT_DOWN,
			EXIT_UP
		}

		/// <summary>
		/// Values are single bits and can be combined, for example WALK | JUMP gives 0x03.
		/// </summary>
		public enum UPDATE_BLOCK {
			WALK = 0x01,
			JUMP = 0x02,
			TURN = 0x04,
			INTERACT = 0x08,
			MANUAL_BLOCK = 0x10
		}

		public enum INTERACTING_DISTANCE {
			FAR, CENTER, PAST
		}

		public enum INTERACT_STATUS {
			AT_START,
			GOTO_INTERACT,
			AT_INTERACT,
			RETURN_TO_START,
			NONE = AT_START
		}

		/// <summary>
		/// Holds one animator parameter as its type and an int id, with a separate slot for each
		/// kind of value.
		/// </summary>
		private struct StoredAnimatorParam {
			public AnimatorControllerParameterType  type;
			public int                              name;
			public bool                             boolValue;
			public int                              intValue;
			public float                            floatValue;
		}

		/// <summary>
		/// Values mirror EVENT_PRIORITY one for one; the look-at code stores them cast to uint in
		/// _lookAtTargetPriority.
		/// </summary>
		public enum LOOKAT_PRIORITY {
			Lowest = 0,
			Low = (int)EVENT_PRIORITY.Low,
			Medium = (int)EVENT_PRIORITY.Medium,
			Normal = (int)EVENT_PRIORITY.Normal,
			AboveNormal = (int)EVENT_PRIORITY.AboveNormal,
			High = (int)EVENT_PRIORITY.High,
			Highest = (int)EVENT_PRIORITY.Highest
		}

		public enum EVENT_PRIORITY {
			Lowest = 0,
			Low = 10,
			Medium = 30,
			Normal = 50,
			AboveNormal = 70,
			High = 90,
			Highest = 100
		}


		public delegate void CharEventCallback(E_CHAR_EVENT_CALLBACK callback);
		public delegate void ExitFromInteractEvent(CommonCharController controller);

		public delegate void ArriveToInteractEvent(CommonCharController controller);

		public delegate void OnEndTurn();

		public delegate void OnExitOneTimeEvent();




		public delegate void ExternalAnimationEvent(string param);

		public delegate void InterruptItemEvent(bool interrupted);

		public delegate void OnLandEvent(Collider colider);

		public delegate void OnBeginTurn();

		public delegate void OnUseItem();

		public delegate void OnCharacterDeath(CommonCharController controller);

		public delegate void LedgeGrabEvent(LEDGE_EVENT id, Transform grabber);

		/// <summary>
		/// Pairs an interest point with the time it was last looked at.
		/// </summary>
		private class DetectedInterestPoint {
			public InterestPoint interestPoint;
			public float lastLookAtTime;
		}

		/// <summary>
		/// Cancels the current target match first, then issues a new MatchTarget while layer 0 is
		/// below 80% normalized time and not in a transition. Only x and z are matched (mask 1,0,1)
		/// and rotation weight is 0, so height and facing come from the animation. The match window
		/// runs from _stopWallMatchTargetStart to 0.8, the same point at which the flag is cleared.
		/// </summary>
		private void _UpdateWallMatchTarget() {

			_InterruptMatchTarget(false);

			AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
			if (info.normalizedTime>0.8f) {
				_duringStopWallMatchTarget = false;
			}
			else if (!animator.IsInTransition(0)) {
				// float.MaxValue in x marks that no wall match position is stored, so no match is
				// issued.
				if (_stopWallMatchPos.x!=float.MaxValue) {
					animator.MatchTarget(_stopWallMatchPos, Quaternion.identity, AvatarTarget.Root, new MatchTargetWeightMask(new Vector3(1.0f, 0.0f, 1.0f), 0.0f), _stopWallMatchTargetStart, 0.8f);
				}
			}
		}

		/// <summary>
		/// Called with the state being exited; returns true when that state is one of the wall-stop
		/// states and false otherwise. In each branch the _stopWall parameter goes back to IDLE
		/// only if layer 0's current state is not a wall state that follows on from the one
		/// exiting, so a chained wall state keeps its parameter. Any noninterruptable mark set for
		/// the wall stop is released once and its flag cleared.
		/// </summary>
		protected bool AnimExitEventHandler_Wall(AnimatorStateInfo stateInfo) {
			if (stateInfo.shortNameHash==c_state_stop_wall_id || stateInfo.shortNameHash==c_state_stop_wall_in_crouch_id) {
				_duringStopWallMatchTarget = false;
				if (_stopWallNoninterruptable) {
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
					_stopWallNoninterruptable = false;
				}

				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_loop_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_in_crouch_loop_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_in_crouch_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_push_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_id)
				{
					AnimStateManager.ChangeState(animator, ref _stopWall, (int)ANIM_WALL.IDLE);
				}
			
				// Only the plain and crouch wall-stop exits reset horizontal movement and turn
				// character collision back on.
				_ResetHorizontalMovementState();
				_EnableCharCollision(true);
				return true;
			}
			else if (stateInfo.shortNameHash==c_state_stop_wall_from_jump_id) {
				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_loop_id)
				{
					AnimStateManager.ChangeState(animator, ref _stopWall, (int)ANIM_WALL.IDLE);
				}
				if (_stopWallNoninterruptable) {
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
					_stopWallNoninterruptable = false;
				}
				return true;
			}
			else if (stateInfo.shortNameHash==c_state_stop_wall_loop_id) {
				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_in_crouch_id &&
					animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_push_id)
				{
					AnimStateManager.ChangeState(animator, ref _stopWall, (int)ANIM_WALL.IDLE);
				}
				if (_stopWallNoninterruptable) {
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
					_stopWallNoninterruptable = false;
				}
				return true;
			}
			else if (stateInfo.shortNameHash==c_state_stop_wall_push_id) {
				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_in_crouch_id && animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_loop_id){
					AnimStateManager.ChangeState(animator, ref _stopWall, (int)ANIM_WALL.IDLE);
				}
				if (_stopWallNoninterruptable) {
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
					_stopWallNoninterruptable = false;
				}
				return true;
			}
			else if (stateInfo.shortNameHash==c_state_stop_wall_in_crouch_loop_id) {
				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash!=c_state_stop_wall_id) {
					AnimStateManager.ChangeState(animator, ref _stopWall, (int)ANIM_WALL.IDLE);
				}
				if (_stopWallNoninterruptable) {
					SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
					_stopWallNoninterruptable = false;
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Fades the look-at IK weight in toward _maxLookAtIKWeight at lookAtWeightSpeed per
		/// second. When a previous target is still weighted and the helper object exists, the
		/// solver first aims at the helper, which is swung toward the new target each frame until
		/// within 2 degrees. The loop stops early if the solver target is cleared externally.
		/// Example: speed 2 with 0.02 s frames adds 0.04 per frame, so 0 to 1 takes about 25
		/// frames.
		/// </summary>
		private IEnumerator WeightBlendLookAt(float lookAtWeightSpeed) {
			// The swing is used only when there is an old target with nonzero weight; otherwise
			// the solver jumps straight to the new target.
			if (_lookAtTarget && _currLookAtIKWeight!=0.0f && _lookAtTemporaryInterpolateObject) {
				if (_lookAtIK) {
					_lookAtIK.solver.target = _lookAtTemporaryInterpolateObject.transform;
				}
				else {
					lookAtCCDIK.solver.target = _lookAtTemporaryInterpolateObject.transform;
				}

				_duringLookAtTargetInterpolation=true;
			}
			else {
				if (_lookAtIK) {
					_lookAtIK.solver.target = _currPendingLookAtTarget.transform;
				}
				else {
					lookAtCCDIK.solver.target = _currPendingLookAtTarget.transform;
				}
			}

			_lookAtTarget = _pendingLookAtTarget;

			if (_lookAtIK) {
				_lookAtIK.enabled = true;
			}
			else {
				lookAtCCDIK.enabled = true;
			}

			//Weight in IK weight
			float lastIKWeight = _currLookAtIKWeight;
			float maxAngleDistance=0.0f;

			if (_duringLookAtTargetInterpolation) {
				Vector3 dirStart;
				Vector3 dirEnd;
				if (_lookAtIK) {
					dirStart=_lookAtTemporaryInterpolateObject.transform.position-_lookAtIK.solver.head.transform.position;
					dirEnd=_currPendingLookAtTarget.transform.position - _lookAtIK.solver.head.transform.position;
				}
				else {
					dirStart=_lookAtTemporaryInterpolateObject.transform.position-lookAtCCDIK.solver.bones[0].transform.position;
					dirEnd=_currPendingLookAtTarget.transform.position - lookAtCCDIK.solver.bones[0].transform.position;
				}
				// The starting angle is measured on the horizontal plane only, so a target
				// differing only in height gives 0 and skips the swing.
				dirStart.y=0;
				dirEnd.y=0;

				maxAngleDistance = Math.Abs(Vector3.Angle(dirStart, dirEnd));
			}

			// Runs while weight is still rising or the swing is still more than 2 degrees away, so
			// an already full weight still waits for the swing.
			while (_currLookAtIKWeight < _maxLookAtIKWeight || (_duringLookAtTargetInterpolation && maxAngleDistance > 2.0f)) {
				//Rotate to new look at target
				if ((_lookAtIK && _lookAtIK.solver.target==null) ||
					(lookAtCCDIK && lookAtCCDIK.solver.target==null)) {
					// A null solver target here means the look-at was cleared elsewhere; the code
					// after the loop then zeroes all weights and targets.
					break;
				}

				// If the effective weight is still below c_fallingGroundCheckHeight, the swing
				// would barely show, so the solver switches straight to the real target.
				if (_duringLookAtTargetInterpolation && (_currLookAtIKWeight * _lookAtIKWeightFactor)<c_fallingGroundCheckHeight) {
					_duringLookAtTargetInterpolation=false;

					if (_lookAtIK) {
						_lookAtIK.solver.target = _currPendingLookAtTarget.transform;
					}
					else {
						lookAtCCDIK.solver.target = _currPendingLookAtTarget.transform;
					}
				}

				// While paused, the loop keeps yielding without changing weight or moving the
				// helper.
				if (!_pauseWeightBlendLookAt) {
					//Current IK weight
					if (_currLookAtIKWeight<_maxLookAtIKWeight) {
						// The weight is not clamped here and can step past the maximum; it is set
						// exactly to _maxLookAtIKWeight after the loop.
						_currLookAtIKWeight+=lookAtWeightSpeed*Time.deltaTime;
					}

					if (_lookAtIK) {
						_lookAtIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
					}
					else {
						lookAtCCDIK.solver.IKPositionWeight = _currLookAtIKWeight * _lookAtIKWeightFactor;
					}

					if (_duringLookAtTargetInterpolation) {
						//Rotate vector using spherical lerp
						if (maxAngleDistance<=2.0f) {
							_duringLookAtTargetInterpolation=false;
							if (_lookAtIK) {
								_lookAtIK.solver.target = _currPendingLookAtTarget.transform;
							}
							else {
								lookAtCCDIK.solver.target = _currPendingLookAtTarget.transform;
							}
						}
						else {
							Vector3 dirStart;
							Vector3 dirEnd;
							float sy=0;
							float ey=0;
							if (_lookAtIK) {
								dirStart=_lookAtTemporaryInterpolateObject.transform.position-_lookAtIK.solver.head.transform.position;
								dirEnd=_currPendingLookAtTarget.transform.position - _lookAtIK.solver.head.transform.position;
								sy=dirStart.y;
								ey=dirEnd.y;
							}
							else {
								dirStart=_lookAtTemporaryInterpolateObject.transform.position-lookAtCCDIK.solver.bones[0].transform.position;
								dirEnd=_currPendingLookAtTarget.transform.position - lookAtCCDIK.solver.bones[0].transform.position;
								sy=dirStart.y;
								ey=dirEnd.y;
							}

							// Turns the angular speed in degrees per second into this frame's step
							// in radians, for example 90 * 0.02 = 1.8 degrees, about 0.031
							// radians.
							float rotAngle = Mathf.Deg2Rad * (_changeLookAtTargetsAngularSpeed * Time.deltaTime);

							float lastMaxAngleDistance = maxAngleDistance;

							// A max magnitude delta of 0 keeps the swept direction's length equal
							// to dirStart's.
							Vector3 outVec = Vector3.RotateTowards( dirStart, dirEnd, rotAngle, 0.0f);

							float dotRes = Vector3.Dot(dirEnd, dirStart);
							// When the directions are more than 90 degrees apart, the swept vector
							// is also turned toward its horizontal projection by the same step,
							// keeping the swing close to the horizontal plane.
							if (dotRes<0) {
								Vector3 workDir=outVec;
								workDir.y=0;

								outVec = Vector3.RotateTowards( outVec, workDir, rotAngle, 0.0f);
							}

							maxAngleDistance = Math.Abs(Vector3.Angle(outVec, dirEnd));

							if (_lookAtIK) {
								// The helper object is placed at the head plus the swept
								// direction, so next frame's dirStart starts from here.
								_lookAtTemporaryInterpolateObject.transform.position=_lookAtIK.solver.head.transform.position+outVec;
							}
							else {
								_lookAtTemporaryInterpolateObject.transform.position=lookAtCCDIK.solver.bones[0].transform.position+outVec;
							}

							if (maxAngleDistance <= 2.0f) {
								_duringLookAtTargetInterpolation=false;
								if (_lookAtIK) {
									_lookAtIK.solver.target = _currPendingLookAtTarget.transform;
								}
								else {
									lookAtCCDIK.solver.target = _currPendingLookAtTarget.transform;
								}
							}
						}
					}
				}

				yield return null;
			}

			_duringLookAtTargetInterpolation=false;

			// Cleared before any wait on the start handler.
			WeightBlendLookAtIter = null;

			//Call external event only when starting new look at
			if (_lookAtIK && _lookAtIK.solver.target!=null ||
				(lookAtCCDIK && lookAtCCDIK.solver.target!=null)) {

				// Snaps to exactly the maximum weight and to the final target, in case the loop
				// overshot or ended mid-swing.
				_currLookAtIKWeight = _maxLookAtIKWeight;
				if (_lookAtIK) {
					_lookAtIK.solver.IKPositionWeight = _currLookAtIKWeight*_lookAtIKWeightFactor;
					_lookAtIK.solver.target = _currPendingLookAtTarget.transform;
				}
				else {
					lookAtCCDIK.solver.IKPositionWeight = _currLookAtIKWeight*_lookAtIKWeightFactor;
					lookAtCCDIK.solver.target = _currPendingLookAtTarget.transform;
				}

				if (OnStartLookAtTargetHandler!=null) {

					// Waits until _lookAtIKWeightFactor reaches 0.99; this loop never changes it.
					// It also stops waiting if the handler is removed meanwhile.
					while(_lookAtIKWeightFactor<0.99f && OnStartLookAtTargetHandler!=null) {
						yield return null;
					}

					if (OnStartLookAtTargetHandler!=null) {
						OnStartLookAtTargetHandler(_lookAtTarget);
					}
				}
			}
			else {
				_currLookAtIKWeight = 0.0f;
				_lookAtIKWeightFactor = 0.0f;

				if (_lookAtIK) {
					_lookAtIK.solver.IKPositionWeight = 0.0f;
				}
				else {
					lookAtCCDIK.solver.IKPositionWeight = 0.0f;
				}

				_currPendingLookAtTarget = _pendingLookAtTarget = _lookAtTarget = null;
				_lookAtTargetPriority = (uint)LOOKAT_PRIORITY.Lowest;
			}
		}

		/// <summary>
		/// Fades the IK weight out at lookAtWeightSpeed per second, then zeroes weights, clears the
		/// solver target and turns look-at IK off. Example: weight 1 at speed 4 with 0.02 s frames
		/// drops 0.08 per frame, writes 12 steps down to 0.04, and on the 13th goes to -0.04 and
		/// breaks before writing a negative weight. With nullLookAtTarget set, the end handler gets
		/// the old target and all targets and the priority are reset.
		/// </summary>
		private IEnumerator WeightOutLookAt(float lookAtWeightSpeed, bool nullLookAtTarget) {
			if ((_lookAtIK && _lookAtIK.solver.IKPositionWeight!=0.0f) ||
				(lookAtCCDIK && lookAtCCDIK.solver.IKPositionWeight!=0.0f)) {

				// A pending target that differs from the stored copy is registered again and aimed
				// at, so the fade-out is applied toward it.
				if (_currPendingLookAtTarget && _currPendingLookAtTarget!=_pendingLookAtTargetCopy) {
					_SetPendingLookAtTarget(_currPendingLookAtTarget, true);

					if ( _lookAtIK ) {
						_lookAtIK.solver.target=_currPendingLookAtTarget.transform;
					}
					else {
						lookAtCCDIK.solver.target=_currPendingLookAtTarget.transform;
					}
				}

				while (_currLookAtIKWeight > 0) {
					_currLookAtIKWeight -= lookAtWeightSpeed*Time.deltaTime;
			
					//Current IK weight
					if (_currLookAtIKWeight<0.0f) {
						break;
					}
					
					if (_lookAtIK) {
						_lookAtIK.solver.IKPositionWeight=_currLookAtIKWeight*_lookAtIKWeightFactor;
					}
					else {
						lookAtCCDIK.solver.IKPositionWeight=_currLookAtIKWeight*_lookAtIKWeightFactor;
					}
					yield return null;
				}
			}

			_currLookAtIKWeight = 0.0f;
			_lookAtIKWeightFactor = 0.0f;

			if (_lookAtIK) {
				_lookAtIK.solver.IKPositionWeight = 0.0f;
				_lookAtIK.solver.target = null;
			}
			else if (lookAtCCDIK) {
				lookAtCCDIK.solver.IKPositionWeight = 0.0f;
				lookAtCCDIK.solver.target = null;
			}

			_duringLookAtTargetInterpolation=false;

			_useLookAtIK = false;

			// Without this flag the targets are kept, so only the IK weight is faded out.
			if (nullLookAtTarget) {
				if (OnEndLookAtTargetHandler!=null && _lookAtTarget) {
					OnEndLookAtTargetHandler(_lookAtTarget);
				}
				_currPendingLookAtTarget = _pendingLookAtTarget = _lookAtTarget = null;
				_lookAtTargetPriority = (uint)LOOKAT_PRIORITY.Lowest;
			}

			WeightOutLookAtIter = null;
		}
	}
}
