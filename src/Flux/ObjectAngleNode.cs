/*
 * On Get, outputs the angle between the direction from Object B to Object A and the given Axis,
 * then fires Out.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Object Angle", "Transform", "0.5 0.7 1")]
	public class ObjectAngleNode : Node
	{
		[InputCommandPort("Get", "OnGet")]
		private CommandPort get;
		[OutputCommandPort("Out")]
		private CommandPort output;

		[InputDataPort("Object A", "")]
		private GameObjectPort objA;
		[InputDataPort("Object B", "")]
		private GameObjectPort objB;
		[InputDataPort("Axis", "")]
		private DataPort<Vector3> axis;
		[OutputDataPort("Angle", "")]
		private DataPort<float> angle;

		public ObjectAngleNode()
		{

		}

		private void OnGet()
		{
			if (objA.Value && objB.Value)
			{
				Vector3 dir = (objA.Value.transform.position - objB.Value.transform.position).normalized;
				// Vector3.Angle returns 0 to 180 degrees. For example, A directly above B with
				// axis (0,1,0) gives 0.
				angle.Value = Vector3.Angle(dir, axis.Value);
				output.Activate();
			}
			else
			{
				// With either object missing, the angle reads 0 and Out does not fire.
				angle.Value = 0;
			}
		}
	}
}
