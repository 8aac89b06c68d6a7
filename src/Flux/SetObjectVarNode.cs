/*
 * Writes its GameObject input into the shared variable whenever SetValue, the input's named
 * handler, runs. With no variable bound, the value is dropped.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set object var", "Data/Objects", "0.8 0.84 0.8")]
	public class SetObjectVarNode : VariableNode
	{
		[InputDataPort("", "SetValue")]
		private GameObjectPort input;

	    public SetObjectVarNode() : base()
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
