/*
 * Turns Object's world rotation toward Target's. The Start rotation is fixed, and the Time port's
 * 0..1 value gives the blend. With `useTime` off, Start copies Target's rotation at once.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Rotate To", "Transform", "0.5 0.7 1")]
	public class RotateToNode : Node
	{
		[InputCommandPort("Start", "OnStartMove")]
		private CommandPort start;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Target", "")]
		private GameObjectPort target;
		[InputDataPort("Time", "OnTime")]
		private DataPort<float> time;

		Quaternion _startRot;

		public bool useTime = true;

		private void OnStartMove()
		{
			// Only the start rotation is stored; the end is read from the target on every update.
			_startRot = obj.Value.transform.rotation;

			//No time, no tweening for you :(
			if (!useTime)
			{
				obj.Value.transform.rotation = target.Value.transform.rotation;
			}
		}

		private void OnTime()
		{
			if (useTime)
			{
				// Quaternion.Lerp clamps the fraction. A target that keeps rotating is tracked
				// because its rotation is read on each call.
				obj.Value.transform.rotation = Quaternion.Lerp(_startRot, target.Value.transform.rotation, time.Value);
			}
		}
	}

}
