/*
 * Publishes the inspector float value through the unnamed output port, whose named handler OnParam
 * copies it in.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Const", "Data/Float", "0.8 0.84 0.8")]
	public class FloatConstNode : Node
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<float> output;
		
		public float value;
		
	    public FloatConstNode() : base()
		{
		}
		
		private void OnParam() 
		{
			output.Value = value;
		}
	}
}
