/*
 * On Generate, outputs a random point around the object. The point is either on the plane spanned
 * by the object's up and right axes, or inside a sphere. Its spread is multiplied by `scale`,
 * which the Scale port can overwrite.
 */
using UnityEngine;
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Random position", "Transform", "0.5 0.7 1")]
	public class RandomPositionNode : Node
	{
		[InputCommandPort("Generate", "OnGet")]
		private CommandPort get;
		[InputDataPort("Object", "")]
		private GameObjectPort obj;
		[OutputDataPort("Position", "")]
		private DataPort<Vector3> position;
		[InputDataPort("Scale", "OnExtScale")]
		private DataPort<float> extScale;

		public bool useOrientation;
		public bool local = true;
		public float scale = 1f;
		public float minU = -1;
		public float maxU = 1;
		public float minV = -1;
		public float maxV = 1;

		private void OnExtScale()
		{
			// A new Scale value replaces the field, so it also applies to later Generate calls.
			scale = extScale.Value;
		}

		private void OnGet()
		{
			if (obj.Value)
			{
				Vector3 objectPos = obj.Value.transform.position;
				if (local)
				{
					// With `local` on, the base point is localPosition, while the offset below
					// still uses world-space axes and directions.
					objectPos = obj.Value.transform.localPosition;
				}

				if (useOrientation)
				{
					Vector2 randPoint;
					randPoint = new Vector2();
					randPoint.x = Random.Range(minU, maxU) * scale;
					randPoint.y = Random.Range(minV, maxV) * scale;

					// x and y are drawn from the U and V ranges. For example, with defaults and
					// scale 2, each lands between -2 and 2 along right and up.
					position.Value = objectPos + obj.Value.transform.up * randPoint.y + obj.Value.transform.right * randPoint.x;
				}
				else
				{
					// insideUnitSphere has radius at most 1, so the point lies within `scale` of
					// the base.
					position.Value = objectPos + Random.insideUnitSphere * scale;
				}
			}
		}
	}

}
