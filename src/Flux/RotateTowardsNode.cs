/*
 * While running, turns Object about its local `axis` so that its local `direction` points toward
 * the given world Position. The turn is capped at `speed` degrees per second each frame.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Rotate towards", "Transform", "0.5 0.7 1")]
	public class RotateTowardsNode : Node
	{
		[InputCommandPort("Start", "OnStart")]
		private CommandPort start;
		[InputCommandPort("Stop", "OnStop")]
		private CommandPort stop;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Position", "")]
		private DataPort<Vector3> pos;

		public Vector3 axis;
		public Vector3 direction;

		public float speed = 1;

		protected bool _rotating;
		protected Quaternion _endRot;

		private void OnStart()
		{
			_rotating = true;
		}

		private void OnStop()
		{
			_rotating = false;
		}

		void Update()
		{
			if (_rotating && obj.Value != null)
			{
				// The direction to the position is converted into the object's local space, so
				// `axis` and `direction` are read as local vectors.
				Vector3 positionLoc = obj.Value.transform.InverseTransformDirection((pos.Value - obj.Value.transform.position).normalized);
				// Removing the part along the axis leaves only the heading that a turn about that
				// axis can change.
				Vector3 projected = Vector3.ProjectOnPlane(positionLoc, axis);
				Vector3 biTangent = Vector3.Cross(axis, direction).normalized;
				// Vector3.Angle gives 0 to 180 degrees, and the sign from the bitangent says which
				// way round the axis to turn.
				float u_kt = Vector3.Angle(direction, projected) * Mathf.Sign(Vector3.Dot(projected, biTangent));

				_endRot = obj.Value.transform.localRotation * Quaternion.AngleAxis(u_kt, axis);
				// RotateTowards moves by at most speed times deltaTime degrees, so with speed 1 it
				// turns at most one degree per second.
				obj.Value.transform.localRotation = Quaternion.RotateTowards(obj.Value.transform.localRotation, _endRot, speed * Time.deltaTime);
			}
		}
	}

}
