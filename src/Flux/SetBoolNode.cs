/*
 * On each Set command, copies the inspector bool into the Out data port; nothing else in this node
 * writes that output.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set value",
	                 "Data/Bool",
	                 "0.8 0.84 0.8")]
	public class SetBoolNode : Node
	{
		[OutputDataPort("Out", "")]
		private DataPort<bool> output;
		[InputCommandPort("Set", "SetValue")]
		private CommandPort input;

		public bool value;

	    public SetBoolNode() : base()
		{
		}
    	
    	private void SetValue()
		{
			output.Value = value;
		}
	}
	
}
