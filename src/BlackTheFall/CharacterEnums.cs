using System;

namespace BlackTheFall {
	// Enums and constants the character controllers name (values of the animator parameters they
	// drive, array indexes and _updateBlock bits), kept beside the enums of CommonCharController.Types.
	public abstract partial class CommonCharController {

		// _updateBlock bits, one per UPDATE_BLOCK flag.
		protected const uint LOCK_JUMP_WALK = (uint)UPDATE_BLOCK.WALK;
		protected const uint LOCK_NEWJUMP = (uint)UPDATE_BLOCK.JUMP;
		protected const uint LOCK_JUMP_TURN = (uint)UPDATE_BLOCK.TURN;
		protected const uint LOCK_INTERACT = (uint)UPDATE_BLOCK.INTERACT;
		protected const uint LOCK_MANUALBLOCK = (uint)UPDATE_BLOCK.MANUAL_BLOCK;

		/// <summary>
		/// Bits of _updateBlock that gate the update steps. A manual block stops every voluntary
		/// step (ledges and all after it); only the fall keeps running.
		/// </summary>
		[Flags]
		public enum BLOCK : uint {
			MOVEMENT = (uint)UPDATE_BLOCK.WALK,
			JUMP = (uint)UPDATE_BLOCK.JUMP,
			TURN = (uint)UPDATE_BLOCK.TURN,
			LEDGES = (uint)UPDATE_BLOCK.MANUAL_BLOCK
		}

		/// <summary>
		/// Bits cleared when a landing ends. The landing recovery holds the movement bit (set by
		/// the fall, see BLOCK_FUNCTIONS.FALL); Landing is a bit of its own above UPDATE_BLOCK.
		/// </summary>
		[Flags]
		public enum UpdateBlockTypes : uint {
			Movement = (uint)UPDATE_BLOCK.WALK,
			Landing = 0x20
		}

		/// <summary>
		/// A landing blocks walking until its animation lets the walk in again (OnBecomeInterruptable_Fall_Walk).
		/// </summary>
		public static class BLOCK_FUNCTIONS {
			public const uint FALL = (uint)UpdateBlockTypes.Movement;
		}

		/// <summary>
		/// Labels of a fall start (_StartFall(uint)), read in the noninterruptable log.
		/// </summary>
		public enum FALL_REASON : uint {
			FALL_FROM_JUMP = 1,
			LOST_GROUND = 5
		}

		public enum ANIM_FALL : uint {
			FROM_LEDGE_HANG_DOWN = 3
		}

		/// <summary>
		/// Values of the "Death" parameter (ANIM_DEATH numbering).
		/// </summary>
		public enum EDeathState {
			ALIVE = (int)ANIM_DEATH.ALIVE
		}

		/// <summary>
		/// Values of the "DeathAnim" blend parameter.
		/// </summary>
		public enum EDeathAnim {
			DEATH_NONE = 0
		}

		/// <summary>
		/// One foot-FX slot per limb (CharacterSounds._footFX), in ANIM_IK_TARGET order.
		/// </summary>
		public enum E_CHAR_LIMB {
			NUM_LIMBS = (int)ANIM_IK_TARGET.LeftFoot + 1
		}

		/// <summary>
		/// Index of the emotional state slot that marks a dead character: the spare layer slot.
		/// </summary>
		public enum E_CHAR_EMOTIONAL_STATE {
			DEAD = (int)E_EMOTIONAL_STATE.RESERVED3
		}

		/// <summary>
		/// Emotional state slots of the pet (E_EMOTIONAL_STATE numbering).
		/// </summary>
		public enum EMOTION_STATE_PHASE {
			WATER = (int)E_EMOTIONAL_STATE.SWIMMING
		}

		/// <summary>
		/// Values of the "Movement" parameter (ANIM_MOVEMENT numbering).
		/// </summary>
		public enum EMovementLocomotion {
			LOCOMOTION_MIRROR = (int)ANIM_MOVEMENT.RUN
		}

		/// <summary>
		/// Values of the "JumpState" parameter (ANIM_JUMP numbering).
		/// </summary>
		public enum ANIM_JUMPING {
			NONE = (int)ANIM_JUMP.NOT_IN_JUMP
		}

		/// <summary>
		/// The pet's jump phases on the "JumpState" parameter (ANIM_JUMP numbering): it leaves
		/// the ground, flies its arc through the middle and prepare-land phases, and lands.
		/// </summary>
		public enum JUMP_STATE_PHASE {
			NONE = (int)ANIM_JUMP.NOT_IN_JUMP,
			JUMP_START = (int)ANIM_JUMP.ON_GROUND_AT_START,
			JUMP_LEAVE_GROUND = (int)ANIM_JUMP.IN_AIR_RISING,
			JUMP_TO_GROUND = (int)ANIM_JUMP.IN_AIR_FALLING,
			JUMP_LAND_TO_GROUND = (int)ANIM_JUMP.PREPARE_LAND,
			JUMP_TO_GROUND_FINISHED = (int)ANIM_JUMP.FREE_FALLING,
			JUMP_LAND = (int)ANIM_JUMP.ON_GROUND_AT_END
		}

		/// <summary>
		/// Values of the "StopWall" parameter (ANIM_WALL numbering).
		/// </summary>
		public enum STOP_WALL_STATE {
			NONE = (int)ANIM_WALL.IDLE,
			ON_HIT = (int)ANIM_WALL.WALL_STOP_WALK,
			ON_HIT_LOOP = (int)ANIM_WALL.WALL_STOP_DURING
		}

		/// <summary>
		/// Values of the "LedgeClimb" parameter (ANIM_LEDGE numbering). The small-box climb is 3
		/// and becomes 4 once its animation runs; the kills while hanging have values of their own.
		/// </summary>
		public enum LedgeState {
			Inactive = (int)ANIM_LEDGE.IDLE,
			ClimbDownToBox = (int)ANIM_LEDGE.CLIMB_LOW,
			JumpDownToBox = (int)ANIM_LEDGE.DURING_CLIMB_LOW,
			Hanging = (int)ANIM_LEDGE.HANGING,
			DenyThresholdClimbLow = (int)ANIM_LEDGE.CLIMB_LOW_DENY,
			DenyThresholdClimbUp = (int)ANIM_LEDGE.DURING_CLIMB_LOW_DENY,
			KillWhileHanging = (int)ANIM_LEDGE.DURING_CLIMB_LOW_DENY + 1,
			StealthKillWhileHanging,
			KillJumpWhileHanging
		}

		/// <summary>
		/// "LedgeClimb" values (ANIM_LEDGE numbering) as the spline controller names them.
		/// </summary>
		public enum ANIM_LEDGE_STEPS {
			JUMP_TO_GRAB = (int)ANIM_LEDGE.JUMP_TO_GRAB,
			CLIMB_MEDIUM = (int)ANIM_LEDGE.CLIMB_MIDDLE,
			CLIMB_LOW = (int)ANIM_LEDGE.CLIMB_LOW,
			SMALL_BOX_CLIMB = (int)ANIM_LEDGE.CLIMB_LOW,
			CLIMB = (int)ANIM_LEDGE.DURING_CLIMB_LOW,
			GO_DOWN_TO_GRAB = (int)ANIM_LEDGE.GO_DOWN_TO_GRAB,
			HANGING = (int)ANIM_LEDGE.HANGING,
			HANGING_GO_UP = (int)ANIM_LEDGE.HANGING_GO_UP,
			HANGING_GO_DOWN = (int)ANIM_LEDGE.HANGING_GO_DOWN,
			GRAB_FROM_FALL = (int)ANIM_LEDGE.GRAB_FROM_FALL,
			JUMP_TO_GRAB_ON_PLACE = (int)ANIM_LEDGE.JUMP_TO_GRAB_FROM_FALL,
			HANGING_LOOK_BACK = (int)ANIM_LEDGE.HANGING_LOOK_BACK,
			PRE_CLIMB_LOW_PET = (int)ANIM_LEDGE.HANGING_TRY_GO_UP,
			SMALL_BOX_CLIMB_DENIED = (int)ANIM_LEDGE.CLIMB_LOW_DENY
		}

		/// <summary>
		/// "LedgeClimb" values (ANIM_LEDGE numbering) as the pet names them: it jumps up to a
		/// ledge or goes down to grab one, hangs, and leaves the hang up or down.
		/// </summary>
		public enum LEDGE_CLIMB_PHASE {
			NONE = (int)ANIM_LEDGE.IDLE,
			LEDGE_CLIMB_UP = (int)ANIM_LEDGE.JUMP_TO_GRAB,
			LEDGE_GRAB = (int)ANIM_LEDGE.GO_DOWN_TO_GRAB,
			FALL_FROM_LEDGEGRAB = (int)ANIM_LEDGE.HANGING,
			GRAB_GO_UP = (int)ANIM_LEDGE.HANGING_GO_UP,
			GRAB_GO_DOWN = (int)ANIM_LEDGE.HANGING_GO_DOWN,
			GRAB_GO = (int)ANIM_LEDGE.JUMP_TO_GRAB_FROM_FALL
		}

		/// <summary>
		/// "LedgeClimb" values that count as resting: the end of a low climb and the hang.
		/// </summary>
		public enum E_LEDGE_CLIMB_STATE {
			END_CLIMB = (int)ANIM_LEDGE.DURING_CLIMB_LOW,
			GRAB_HORIZONTAL_END = (int)ANIM_LEDGE.HANGING
		}

		public static class ANIM_LEDGE_CLIMB {
			public const int BASE_HANG_DROP = (int)ANIM_LEDGE.HANGING;
		}

		/// <summary>
		/// "LedgeGrabberType" value whose go-down-to-grab ends off the ledge (a short wall).
		/// </summary>
		public enum LedgeGrabberTypeAnim {
			CanGrabWhileGoingDown = (int)ANIM_LEDGE_TYPE.SHORT_WALL
		}

		/// <summary>
		/// Indexes of ledgeJumpUpHeights (LEDGE_JUMPUP_HEIGHTS numbering).
		/// </summary>
		public enum HEIGHT_ID {
			NORMAL_HANG = (int)LEDGE_JUMPUP_HEIGHTS.JUMPUP_LOW,
			JUMP = (int)LEDGE_JUMPUP_HEIGHTS.JUMPUP_GRAB_MIDDLE,
			LARGE_HANG = (int)LEDGE_JUMPUP_HEIGHTS.JUMPUP_GRAB_UP
		}

		/// <summary>
		/// _priorToJumpMove value of a jump started without a move.
		/// </summary>
		public enum INTER_DIMEN_MOVE {
			NONE = 0
		}

		/// <summary>
		/// Values of the look-at blend parameter, ordered from looking under to looking above
		/// (ANIM_LOOKAT numbering), so the blend moves through the neighbours.
		/// </summary>
		public enum LookatAnim {
			None = (int)ANIM_LOOKAT.NONE,
			LowHorizontal = (int)ANIM_LOOKAT.UNDER,
			LowVertical = (int)ANIM_LOOKAT.LOW,
			Forward = (int)ANIM_LOOKAT.FORWARD,
			HighVertical = (int)ANIM_LOOKAT.HIGH,
			HighHorizontal = (int)ANIM_LOOKAT.ABOVE
		}

		/// <summary>
		/// Values of the "EventLowPrio" parameter. They share the ANIM_EVENTS numbering, since an
		/// end-of-event id is read against both; a _SPINE variant is the DURING_ value of its event.
		/// </summary>
		public enum ANIM_EVENTS_LP {
			NONE = (int)ANIM_EVENTS.NO_EVENT,
			LOOK_BEHIND = (int)ANIM_EVENTS.LOOK_BEHIND,
			BUMPED = (int)ANIM_EVENTS.BUMPED,
			SHMAHUT = (int)ANIM_EVENTS.SHMAHUT,
			SURPRISE_UPPER = (int)ANIM_EVENTS.SURPRISE,
			SURPRISE_SPINE = (int)ANIM_EVENTS.DURING_SURPRISE,
			SHRUG = (int)ANIM_EVENTS.SHRUG,
			SHRUG_SPINE = (int)ANIM_EVENTS.DURING_SHRUG,
			SURPRISE_DESIGNATOR = (int)ANIM_EVENTS.SURPRISE_DESIGNATOR,
			DESIGNATOR = (int)ANIM_EVENTS.SURPRISE_DESIGNATOR,
			SURPRISE_DESIGNATOR_SPINE = (int)ANIM_EVENTS.DURING_SURPRISE_DESIGNATOR,
			BARK_SUPRISED = (int)ANIM_EVENTS.BARK_SURPRISE,
			BARK_SUPRISED_SPINE = (int)ANIM_EVENTS.DURING_BARK_SURPRISE,
			PET_SPOTTED = (int)ANIM_EVENTS.PET_SPOTTED,
			PET_SPOTTED_SPINE = (int)ANIM_EVENTS.DURING_PET_SPOTTED,
			SELECT_PET = (int)ANIM_EVENTS.SELECT_PET,
			SELECTED_PET = (int)ANIM_EVENTS.DURING_SELECT_PET,
			WAIT_FOR_PET = (int)ANIM_EVENTS.WAIT_FOR_PET,
			PET_ARRIVED = (int)ANIM_EVENTS.PET_ARRIVED
		}

		/// <summary>
		/// Player input flag words (BlackController.InputFlags); NONE: all player input disabled.
		/// </summary>
		public static class E_INPUT_FLAGS {
			public const int NONE = 0;
		}
	}
}
