/*
 * Writes its bool input into the shared variable whenever SetValue, the input's named handler,
 * runs. With no variable bound, the value is dropped.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set bool var", "Data/Bool", "0.8 0.84 0.8")]
	public class SetBoolVarNode : VariableNode
	{
		[InputDataPort("", "SetValue")]
		private DataPort<bool> input;

	    public SetBoolVarNode() : base()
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
