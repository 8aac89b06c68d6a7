/*
 * Rotates Object by `angle` degrees about `axis`, relative to its rotation at Start. The rotation
 * happens either at once or following the Time port's 0..1 value. With `cycle` set, reaching 1
 * arms a fresh start, so the next Time update adds another step from the new rotation.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Rotate Angle", "Transform", "0.5 0.7 1")]
	public class RotateAngleNode : Node
	{
		[InputCommandPort("Start", "OnStartMove")]
		private CommandPort start;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Time", "OnTime")]
		private DataPort<float> time;

		public float angle;
		public Vector3 axis;
		public bool cycle;

		Quaternion _startRot;
		Quaternion _endRot;
		/// <summary>
		/// False after reset, and in cycle mode after each completed step. It tells OnTime to
		/// capture a new start rotation.
		/// </summary>
		bool _initialized;

		public bool useTime = true;
		public bool local = true;

		protected override void _Reset()
		{
			_initialized = false;   
		}

		private void OnStartMove()
		{
			if (local)
			{
				_startRot = obj.Value.transform.localRotation;
			}
			else
			{
				_startRot = obj.Value.transform.rotation;
			}     

			// Multiplying on the right turns about `axis` in the object's own frame. For example,
			// 90 about (0,1,0) turns it a quarter turn around its own up.
			_endRot = _startRot * Quaternion.AngleAxis(angle, axis);
			_initialized = true;

			//No time, no tweening for you :(
			if (!useTime)
			{
				if (local)
				{
					obj.Value.transform.localRotation = _endRot;
				}
				else
				{
					obj.Value.transform.rotation = _endRot;
				}
			}
		}

		private void OnTime()
		{
			if (useTime)
			{
				if (cycle && !_initialized)
				{
					// In cycle mode the start is captured lazily, so each cycle builds on where
					// the previous one ended. For example, 90-degree steps go to 90, then 180,
					// then 270.
					OnStartMove();
				}

				if (local)
				{
					obj.Value.transform.localRotation = Quaternion.Lerp(_startRot, _endRot, time.Value);
				}
				else
				{
					obj.Value.transform.rotation = Quaternion.Lerp(_startRot, _endRot, time.Value);
				}

				// The check is for exactly 1.0, so a Time value that never equals 1 does not rearm
				// the cycle.
				if (time.Value == 1.0f && cycle)
				{
					_initialized = false;
				}
			}


		}
	}

}
