/*
 * Writes its int input into the shared variable whenever SetValue, the input's named handler,
 * runs. With no variable bound, the value is dropped.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set Int var", "Data/Integer", "0.8 0.84 0.8")]
	public class SetIntVarNode : VariableNode
	{
		[InputDataPort("", "SetValue")]
		private DataPort<int> input;

	    public SetIntVarNode() : base()
		{
		}
            
        private void SetValue()
        {
            if(_varData != null)
            {
                _varData.Value = input.Value;
            }
        }
	}
}
