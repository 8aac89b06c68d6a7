/*
 * On Set, writes the inspector int to Value and then fires Out. The write comes first, so anything
 * that Out triggers reads the new number.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set value", "Data/Integer", "0.8 0.84 0.8")]
	public class SetIntNode : Node
	{
		[InputCommandPort("Set", "SetValue")]
		private CommandPort input;
		[OutputCommandPort("Out")]
		private CommandPort output;
		[OutputDataPort("Value", "")]
		private DataPort<int> outValue;
		
		public int value;
		
	    public SetIntNode() : base()
		{
		}

        private void SetValue()
        {
            outValue.Value = value;
            output.Activate();
        }
	}
}
