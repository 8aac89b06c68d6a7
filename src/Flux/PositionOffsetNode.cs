/*
 * Outputs the position of `obj` pushed by `offset` along any chosen mix of its forward, up and
 * right axes. The value is computed each time the Position port's callback runs.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Position offset", "Transform", "0.5 0.7 1")]
	public class PositionOffsetNode : Node
	{
		[OutputDataPort("Position", "OnPosition")]
		private DataPort<Vector3> position;

		public GameObject obj;
		public float offset;
		public bool fwd;
		public bool up;
		public bool right;

		Transform _objTransform;

		private void OnPosition()
		{
			if (obj == null)
			{
				return;
			}

			// The transform is cached on the first call and reused after that.
			if (_objTransform == null)
			{
				_objTransform = obj.transform;
			}

			Vector3 totalOffset = Vector3.zero;

			if (fwd)
			{
				// The chosen axes are summed before scaling. For example, forward plus up with
				// offset 2 moves about 2.83 units diagonally, not 2.
				totalOffset += _objTransform.forward;
			}
			if (up)
			{
				totalOffset += _objTransform.up;
			}
			if (right)
			{
				totalOffset += _objTransform.right;
			}
			position.Value = _objTransform.position + totalOffset * offset;

		}
	}

}
