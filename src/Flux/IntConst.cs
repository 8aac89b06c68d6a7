/*
 * Two source nodes: one publishes a fixed int, and the other publishes a new random float between
 * min and max each time OnParam runs.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Const", "Data/Integer", "0.8 0.84 0.8")]
	public class IntConstNode : Node
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<int> output;
		
		public int value;
		
	    public IntConstNode() : base()
		{
		}
		
		private void OnParam() 
		{
			output.Value = value;
		}
	}
    [AddComponentMenu("")]
	[NodeDescription("Random", "Data/Float", "0.8 0.84 0.8")]
	public class RandomFloatNode : Node
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<float> output;
		
		public float min;
		public float max = 1;
		
	    public RandomFloatNode() : base()
		{
		}
		
		private void OnParam() 
		{
			// Random.value lies in 0..1, so min 2, max 6 and a roll of 0.25 give 3.
			output.Value = Mathf.Lerp(min, max, Random.value);
		}
	}
}
