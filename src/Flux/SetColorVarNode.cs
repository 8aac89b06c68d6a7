/*
 * Writes its Color input into the shared variable whenever SetValue, the input's named handler,
 * runs. With no variable bound, the value is dropped.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Set Color var", "Data/Color", "0.8 0.84 0.8")]
    public class SetColorVarNode : VariableNode
    {
        [InputDataPort("", "SetValue")]
        private DataPort<Color> input;

        public SetColorVarNode() : base()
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
