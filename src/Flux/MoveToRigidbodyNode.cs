/*
 * Does the same as the Move To node, but moves through the object's Rigidbody with MovePosition
 * instead of setting the transform directly. Start looks up the Rigidbody and records the start
 * position. Time values then interpolate toward Target, or Start jumps there when `useTime` is
 * off.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Move To Rigidbody", "Transform", "0.5 0.7 1")]
	public class MoveToRigidbodyNode : Node
	{
		[InputCommandPort("Start", "OnStartMove")]
		private CommandPort start;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Target", "")]
		private GameObjectPort target;
		[InputDataPort("Time", "OnTime")]
		private DataPort<float> time;

		Rigidbody _rigidBody;
		Transform _targetTransform;
		public bool useTime = true;

		Vector3 _startPos;

		public MoveToRigidbodyNode()
		{

		}

		void OnStartMove()
		{
			if (obj.Value == null || target.Value == null)
			{
				return;
			}

			// The Rigidbody is looked up again on each Start. If none is found, _rigidBody is left
			// null and later Time updates are skipped.
			_rigidBody = obj.Value.transform.GetComponent<Rigidbody>();

			if (_rigidBody == null)
			{
				return;
			}

			_targetTransform = target.Value.transform;
			_startPos = obj.Value.transform.position;

			if (!useTime)
			{
				// MovePosition moves the body to the target through the physics system.
				_rigidBody.MovePosition(_targetTransform.position);
			}
		}

		void OnTime()
		{
			if (useTime && _rigidBody)
			{
				// The fraction is clamped by Vector3.Lerp, and the end point is the target's
				// current position.
				_rigidBody.MovePosition(Vector3.Lerp(_startPos, _targetTransform.position, time.Value));
			}
		}
	}

}
