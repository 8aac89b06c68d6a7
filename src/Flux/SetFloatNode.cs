/*
 * On each Set command, copies the inspector float into the Out data port; nothing else in this
 * node writes that output.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set value", "Data/Float", "0.8 0.84 0.8")]
	public class SetFloatNode : Node
	{
		[OutputDataPort("Out", "")]
		private DataPort<float> output;
		[InputCommandPort("Set", "SetValue")]
		private CommandPort input;

		public float value;

	    public SetFloatNode() : base()
		{
		}

    	private void SetValue()
		{
			output.Value = value;
		}
	}
	
}
