/*
 * Moves Object toward Target. Start records where Object begins. Each new Time value then places
 * it at that fraction of the way to Target's current position. With `useTime` off, Start jumps it
 * there directly.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Move To", "Transform", "0.5 0.7 1")]
	public class MoveToNode : Node
	{
		[InputCommandPort("Start", "OnStartMove")]
		private CommandPort start;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Target", "")]
		private GameObjectPort target;
		[InputDataPort("Time", "OnTime")]
		private DataPort<float> time;

		Transform _targetTransform;
		public bool useTime = true;

		Vector3 _startPos;

		public MoveToNode()
		{

		}

		private void OnStartMove()
		{
			if (obj.Value == null || target.Value == null)
			{
				return;
			}

			_targetTransform = target.Value.transform;
			// The start position is fixed at Start, while the end point is read again on each Time
			// update.
			_startPos = obj.Value.transform.position;

			if (!useTime)
			{
				obj.Value.transform.position = _targetTransform.position;
			}
		}

		private void OnTime()
		{
			if (useTime)
			{
				// Vector3.Lerp clamps the fraction to 0..1. For example, 0.5 puts the object at
				// the midpoint between start and the target's current position.
				obj.Value.transform.position = Vector3.Lerp(_startPos, _targetTransform.position, time.Value);
			}
		}
	}

}
