/*
 * On Get, outputs the straight-line distance between the two objects' world positions and fires
 * Out.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]	
	[NodeDescription("Object Distance", "Transform", "0.5 0.7 1")]
	public class ObjectDistanceNode : Node
	{
		[InputCommandPort("Get", "OnGet")]
		private CommandPort get;
		[InputDataPort("Object A", "")]
		private GameObjectPort objA;
		[InputDataPort("Object B", "")]
		private GameObjectPort objB;
		[OutputDataPort("Distance", "")]
		private DataPort<float> distance;
		[OutputCommandPort("Out")]
		private CommandPort output;

		public ObjectDistanceNode()
		{

		}

		private void OnGet()
		{
			if (objA.Value && objB.Value)
			{
				distance.Value = Vector3.Magnitude(objA.Value.transform.position - objB.Value.transform.position);
				output.Activate();
			}
			else
			{
				// With either object missing, the distance becomes float.MaxValue as a "no
				// distance" value, and Out does not fire.
				distance.Value = float.MaxValue;
			}
		}
	}

}
