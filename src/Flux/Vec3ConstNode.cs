/*
 * Publishes the inspector Vector3 value through the unnamed output port, whose named handler
 * OnParam copies it in.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Const", "Data/Vector3", "0.8 0.84 0.8")]
	public class Vec3ConstNode : Node
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<Vector3> output;
		
		public Vector3 value;
		
	    public Vec3ConstNode() : base()
		{
		}
		
		private void OnParam() 
		{
			output.Value = value;
		}
	}
}
