/*
 * On Generate, outputs a random rotation built from per-axis angle ranges in degrees. The object
 * only has to be present; its own rotation is not used or changed.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Random rotation", "Transform", "0.5 0.7 1")]
	public class RandomRotNode : Node
	{
		[InputCommandPort("Generate", "OnGet")]
		private CommandPort get;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[OutputDataPort("Rotation", "")]
		private DataPort<Quaternion> rotation;

		public float minY;
		public float maxY;

		public float minX = -15f;
		public float maxX = 15f;

		public float minZ = -15f;
		public float maxZ = 15f;

		private void OnGet()
		{
			if (obj.Value)
			{
				// The output starts from identity, and each enabled axis multiplies in its own
				// turn, in X, then Y, then Z order.
				rotation.Value = Quaternion.identity;

				// An axis is skipped only when both of its bounds are 0. Y has no default range,
				// so it is off unless configured.
				if (minX != 0.0f || maxX != 0.0f)
				{
					// Lerp with Random.value picks an angle between the bounds, for example 0.25
					// between -15 and 15 gives -7.5.
					rotation.Value *= Quaternion.AngleAxis(Mathf.Lerp(minX, maxX, Random.value), Vector3.right);
				}

				if (minY != 0.0f || maxY != 0.0f)
				{
					rotation.Value *= Quaternion.AngleAxis(Mathf.Lerp(minY, maxY, Random.value), Vector3.up);
				}

				if (minZ != 0.0f || maxZ != 0.0f)
				{
					rotation.Value *= Quaternion.AngleAxis(Mathf.Lerp(minZ, maxZ, Random.value), Vector3.forward);
				}
			   
			}
		}
	}

}
