/*
 * Adds a graph node that, on Compare, measures how far Object A's facing is from Object B and
 * fires Less when the angle is below the `angle` field, otherwise Greater. With both axis flags on
 * it compares the two objects' full rotations. With only one flag on it compares A's forward
 * vector against the direction from A to B, flattening one of them first. Nothing fires unless
 * both objects are set.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Compare Orientation", "Transform", "0.5 0.7 1")]
	public class CompareOrientationNode : Node
	{
		[InputCommandPort("Compare", "OnCompare")]
		private CommandPort compare;
		[OutputCommandPort("Less")]
		private CommandPort less;
		[OutputCommandPort("Greater")]
		private CommandPort greater;
		[InputDataPort("Object A", "")]
		private GameObjectPort objA;
		[InputDataPort("Object B", "")]
		private GameObjectPort objB;

		public float angle = 45f;
		public bool vertical = true;
		public bool horizontal = true;

		public CompareOrientationNode()
		{

		}

		private void OnCompare()
		{
			if (objA.Value && objB.Value)
			{
				// MaxValue is a non-zero start value, so any branch that does not force 0 falls
				// through to the Vector3.Angle computation below.
				float curAngle = float.MaxValue;
				if (vertical && horizontal)
				{
					// Quaternion.Angle gives the smallest angle between the two orientations, from
					// 0 to 180 degrees, ignoring where the objects are.
					curAngle = Quaternion.Angle(objA.Value.transform.rotation, objB.Value.transform.rotation);
				}
				else
				{
					Vector3 fwdVector = objA.Value.transform.rotation * Vector3.forward;
					Vector3 dirVector = (objB.Value.transform.position - objA.Value.transform.position).normalized;

					bool reverse = false;

					if (vertical)
					{
						// These checks use exact float equality, so they match only when a vector
						// lies exactly on the +x or +z axis.
						if (fwdVector.x == 1)
						{
							if (dirVector.x == 1 || dirVector.z == 1)
							{
								curAngle = 0;
							}
							else
							{
								dirVector.z = 0;
								dirVector.Normalize();
							}
						}
						else if (fwdVector.z == 1)
						{
							if (dirVector.x == 1 || dirVector.z == 1)
							{
								curAngle = 0;
							}
							else
							{
								dirVector.x = 0;
								dirVector.Normalize();
							}
						}
						else if (dirVector.x == 1)
						{
							fwdVector.z = 0;
							fwdVector.Normalize();
						}
						else if (dirVector.z == 1)
						{
							fwdVector.x = 0;
							fwdVector.Normalize();
						}

					}
					else if (horizontal)
					{
						// A forward or direction of exactly +y cannot be flattened onto the
						// horizontal plane, so the angle is forced to 0.
						if (fwdVector.y == 1 || dirVector.y == 1)
						{
							curAngle = 0.0f;
						}
						else
						{
							fwdVector.y = 0;
							fwdVector.Normalize();
							dirVector.y = 0;
							dirVector.Normalize();

							Vector3 cross = Vector3.Cross(fwdVector, dirVector);
							// A negative cross y means B lies on the other side of A's forward, so
							// the angle is mirrored below.
							if (cross.y < 0)
							{
								reverse = true;
							}
						}
					}

					if (curAngle != 0.0f)
					{
						curAngle = Vector3.Angle(fwdVector, dirVector);
						if (reverse)
						{
							// Mirroring maps 30 degrees to 330; with angle 45 that fires Greater
							// instead of Less.
							curAngle = 360 - curAngle;
						}

					}
				}
			   
				if (curAngle < angle)
				{
					less.Activate();
				}
				else
				{
					greater.Activate();
				}
			}
		}

	}

}
