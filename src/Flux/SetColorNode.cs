/*
 * Outputs a color on the Set command. The In input replaces the stored value when it updates, and
 * also at Set time if it is connected. The stored value then goes to Out.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set value", "Data/Color", "0.8 0.84 0.8")]
	public class SetColorNode : Node
	{
		[OutputDataPort("Out", "")]
		private DataPort<Color> output;
		[InputCommandPort("Set", "SetValue")]
		private CommandPort input;
        [InputDataPort("In", "OnParam")]
        private DataPort<Color> inParam;

		public Color value;

	    public SetColorNode() : base()
		{
		}

        private void OnParam()
        {
            // This also overwrites the value set in the inspector.
            value = inParam.Value;
        }

    	private void SetValue()
		{
            if (inParam.Connected)
            {
                value = inParam.Value;
            }
			output.Value = value;
		}
	}
	
}
