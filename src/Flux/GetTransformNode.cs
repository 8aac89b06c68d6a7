/*
 * On Get, copies the object's position, rotation and scale to the output ports. Position and
 * rotation are local or world values depending on `local`.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Get Transform", "Transform", "0.5 0.7 1")]
	public class GetTransformNode : Node
	{
		[InputCommandPort("Get", "OnGet")]
		private CommandPort get;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[OutputDataPort("Position", "")]
		private DataPort<Vector3> position;
		[OutputDataPort("Rotation", "")]
		private DataPort<Quaternion> rotation;
		[OutputDataPort("Scale", "")]
		private DataPort<Vector3> scale;

		public bool local = true;

		private void OnGet()
		{
			// If the object is missing, the outputs keep their previous values.
			if (obj.Value)
			{
				// Scale is always localScale, whichever `local` is set.
				scale.Value = obj.Value.transform.localScale;
				if (local)
				{
					position.Value = obj.Value.transform.localPosition;
					rotation.Value = obj.Value.transform.localRotation;
				}
				else
				{
					position.Value = obj.Value.transform.position;
					rotation.Value = obj.Value.transform.rotation;
				}
			}
		}
	}

}
