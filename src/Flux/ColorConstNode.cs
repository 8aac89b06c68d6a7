/*
 * Publishes a fixed inspector color: OnParam, the handler named on the output port, copies value
 * into that port.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Color const", "Data/Color", "0.8 0.84 0.8")]
	public class ColorConstNode : Node
	{
		[OutputDataPort("Out", "OnParam")]
		private DataPort<Color> output;
		
		public Color value;
		
	    public ColorConstNode() : base()
		{
		}
		
		private void OnParam() 
		{
			output.Value = value;
		}
	}
}
