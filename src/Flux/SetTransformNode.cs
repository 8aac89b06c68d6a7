/*
 * Writes the Position, Rotation and Scale port values onto Object. On Set, it writes the values of
 * connected ports. When `continuous` is on, it writes position or rotation as soon as each new
 * value arrives. Position and rotation are local or world values by `local`; scale is always
 * local.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Set Transform", "Transform", "0.5 0.7 1")]
	public class SetTransformNode : Node
	{
		[InputCommandPort("Set", "OnSetTransform")]
		private CommandPort set;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[InputDataPort("Position", "OnSetPosition")]
		private DataPort<Vector3> position;
		[InputDataPort("Rotation", "OnSetRotation")]
		private DataPort<Quaternion> rotation;
		[InputDataPort("Scale", "OnSetScale")]
		private DataPort<Vector3> scale;

		/// <summary>
		/// Local?
		/// </summary>
		public bool local;
		/// <summary>
		/// Use OnSetPosition and OnSetRotation continuously
		/// </summary>
		public bool continuous;

		private void OnSetTransform()
		{
			if (obj.Value != null)
			{
				// Ports that are not connected are skipped, so the matching transform part keeps
				// its current value.
				if (position.Connected)
				{
					if (local)
					{
						obj.Value.transform.localPosition = position.Value;
					}
					else
					{
						obj.Value.transform.position = position.Value;
					}
				}

				if (rotation.Connected)
				{
					if (local)
					{
						obj.Value.transform.localRotation = rotation.Value;
					}
					else
					{
						obj.Value.transform.rotation = rotation.Value;
					}
				}

				if (scale.Connected)
				{
					obj.Value.transform.localScale = scale.Value;
				}
				
			}
		}

		private void OnSetPosition()
		{
			// Without `continuous`, position values wait for the next Set.
			if (!continuous)
			{
				return;
			}

			if (obj.Value != null)
			{
				if (local)
				{
					obj.Value.transform.localPosition = position.Value;
				}
				else
				{
					obj.Value.transform.position = position.Value;
				}
			}
		}

		private void OnSetRotation()
		{
			// Without `continuous`, rotation values wait for the next Set.
			if (!continuous)
			{
				return;
			}

			if (obj.Value != null)
			{
				if (local)
				{
					obj.Value.transform.localRotation = rotation.Value;
				}
				else
				{
					obj.Value.transform.rotation = rotation.Value;
				}
				
			}
		}

		private void OnSetScale()
		{
			if (obj.Value != null)
			{
				// Scale is applied on every new value, whether or not `continuous` is set.
				obj.Value.transform.localScale = scale.Value;

			}
		}
	}
}
