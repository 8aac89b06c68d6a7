/*
 * Writes its float input into the shared variable whenever SetValue, the input's named handler,
 * runs. With no variable bound, the value is dropped.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set Float var", "Data/Float", "0.8 0.84 0.8")]
	public class SetFloatVarNode : VariableNode
	{
		[InputDataPort("", "SetValue")]
		private DataPort<float> input;

	    public SetFloatVarNode() : base()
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
