/*
 * Declares shared enums and one interface for a game: game and input states, debug channels,
 * markers, sensors, triggers, priorities and reset options. Many enums keep default numbering from
 * zero, while others pin explicit values, such as bit values for mouse buttons and reset flags,
 * signed directions, and aliases where two names share one value. IData lets a type write itself
 * to a BSON object and read itself back from one.
 */
using System;
using Kernys.Bson;

namespace BlackTheFall
{
	public enum ADDITIONAL_INPUT
	{
		NONE,
		CANCEL
	}

	public enum DebugChannel
	{
		GENERAL,
		AI,
		PLAYER,
		GUARD,
		LOADING
	}

	public enum ENV_SETTINGS_STACK
	{
		ENV_STACK_DEFAULT = 0,
		ENV_STACK_LOWEST  = 1,
		ENV_STACK_SIZE    = 7
	}

	public enum GAME_STATES
	{
		NONE, 
		MENU, 
		LOADING, 
		RUNNING, 
		PAUSED
	}

	public interface IData
	{
		void FromBson(BSONObject bsonObject);

		BSONObject ToBson();
	}

	public enum INPUT_TYPE
	{
		NONE,
		KEYBOARD,
		CONTROLLER
	}

	public enum IssueSeverity
	{
		UNKNOWN,
		LOW,
		MED,
		HIGH,
		SHOWSTOPPER
	}

	public enum LoadingJobPriority
	{
		PREFABS,
		REFLECTION_PROBES,
		COUNT
	}

	public enum MARKER_CHANNEL
	{
		SENSOR,
		OBJECTIVE
	}

	public enum MARKER_RESPONSE
	{
		PENDING,
		ACCEPTED,
		REJECTED
	}

	public enum MOUSE_BUTTONS
	{
		NO_BUTTON     = 0,
		LEFT_BUTTON   = 1,
		MIDDLE_BUTTON = 2,
		RIGHT_BUTTON  = 4
	}

	public enum MOVING_DIRECTION
	{
		RIGHT = 1,
		LEFT  = -1
	}

	public enum PLAYER_LARGE_PROXIMITY_COLLIDER
	{
		INTEREST_POINT = 1
	}

	public enum PLAYER_PROXIMITY_COLLIDER
	{
		LEDGE_GRAP = 1,
		NPC        = 2,
		PLAYER     = 3,
	}

	/// <summary>
	/// Each member is a separate bit, so values combine; Scripts | Characters is 5.
	/// </summary>
	[Flags]
	public enum ResetFlags
	{
		Scripts    = 1 << 0,
		Objects    = 1 << 1,
		Characters = 1 << 2
	}

	public enum SceneLoadPriority
	{
		NORMAL,
		CRITICAL,
		LOW = NORMAL	// a background load: jobs are not flushed at once
	}

	public enum SENSOR_TYPES
	{
		VISUAL,
		AUDIO
	}

	public enum STATE_PRIORITY
	{
		VERY_LOW		= 0,
		LOW				= 1,
		BELOW_NORMAL	= 2,
		NORMAL			= 3,
		ABOVE_NORMAL	= 4,
		HIGH			= 5,
		VERY_HIGH		= 6,
		CRITICAL		= 7
	}

	public enum TRIGGER_TYPE
	{
		TRIGGER_ENTER	= 0,
		TRIGGER_EXIT	= 1,
		/// <summary>
		/// TRIGGER_STAY is 3, so the value 2 is not used by any member.
		/// </summary>
		TRIGGER_STAY	= 3,
		ENTER			= TRIGGER_ENTER
	}
}
