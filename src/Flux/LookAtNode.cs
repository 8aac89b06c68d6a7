/*
 * Turns Object to face Target and can later turn it back to where it started. Look stores the
 * start rotation and the goal rotation. Update then slerps over `time` seconds, or chases the
 * target at `speed` when `follow` is set. Stop swaps the goal back to the stored start, Pause
 * halts both motions, and End fires when a timed turn finishes.
 */
using UnityEngine;

namespace Flux
{
    [UnityEngine.AddComponentMenu("")]
	[NodeDescription("Look At", "Transform", "0.5 0.7 1")]
	public class LookAtNode : Node
	{
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Target", "")]
		private GameObjectPort target;
		[InputCommandPort("Look", "OnLookAt")]
		private CommandPort start;
		[InputCommandPort("Stop", "OnStopLookAt")]
		private CommandPort stop;
		[InputCommandPort("Pause", "OnPauseLookAt")]
		private CommandPort pause;
		[OutputCommandPort("End")]
		private CommandPort end;

		public float time;
		public float autoReturn;
		public bool follow;
		public float speed;

		Quaternion _initialRotation;
		Quaternion _finalRotation;
		private float _startTime;
		/// <summary>
		/// _lookAt marks the turn toward the target and _lookBack the turn back; Update acts while
		/// either is set.
		/// </summary>
		private bool _lookAt;
		private bool _lookBack;
		/// <summary>
		/// _started stays true through Pause, so Stop can still turn the object back after a pause.
		/// </summary>
		private bool _started;

		public LookAtNode()
		{

		}

		protected override void _Reset()
		{ 
			_lookAt = false;
			_lookBack = false;
			_started = false;
		}

		private void OnLookAt()
		{
			// A Look that arrives while already looking is ignored, so the stored start rotation
			// is not overwritten.
			if (_lookAt)
			{
				return;
			}

			if (obj.Value && target.Value)
			{
				_initialRotation = obj.Value.transform.rotation;
				// The goal faces the target's position as seen from the object, with world up as
				// the up hint.
				_finalRotation = Quaternion.LookRotation(target.Value.transform.position - obj.Value.transform.position, Vector3.up);

				_lookAt = true;
				_started = true;
				_lookBack = false;
				_startTime = Time.time;
			}
		}

		private void OnStopLookAt()
		{
			// Stop does nothing before any Look, or while a turn back is already running.
			if (_lookBack || !_started)
			{
				return;
			}

			if (obj.Value)
			{
				_lookBack = true;
				_lookAt = false;

				// The original rotation becomes the goal and the current rotation the new start,
				// so the object turns back from wherever it stopped.
				_finalRotation = _initialRotation;
				_initialRotation = obj.Value.transform.rotation;
				_startTime = Time.time;
			}
		}

		private void OnPauseLookAt()
		{
			_lookBack = false;
			_lookAt = false;
		}

		void Update()
		{
			if (_lookAt || _lookBack)
			{
				// Follow mode eases toward the live target direction by speed times deltaTime each
				// frame. It has no end time and never fires End.
				if (follow && !_lookBack)
				{
					_finalRotation = Quaternion.LookRotation(target.Value.transform.position - obj.Value.transform.position, Vector3.up);
					obj.Value.transform.rotation = Quaternion.Slerp(obj.Value.transform.rotation, _finalRotation, speed * Time.deltaTime);
				}
				else
				{
					float deltaTime = Time.time - _startTime;
					// Example: time 2 and 1 second elapsed give 0.5, halfway. A time of 0 or less
					// snaps straight to the goal.
					float lerpTime = time > 0 ? Mathf.Clamp(deltaTime / time, 0.0f, 1.0f) : 1.0f;

					Quaternion newRotation = Quaternion.Slerp(_initialRotation, _finalRotation, lerpTime);
					obj.Value.transform.rotation = newRotation;

					// After the duration has passed, all flags clear, so a new Look can start
					// again.
					if (deltaTime > time)
					{
						_lookAt = false;
						_lookBack = false;
						_started = false;
						end.Activate();
					}

				}

			}
		}
	}

}
