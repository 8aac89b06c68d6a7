/*
 * Mirrors a shared Color variable on its output. _Init hooks OnParam to the variable's OnValueSet
 * event, and OnParam unboxes the stored value.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Get Color var", "Data/Color", "0.8 0.84 0.8")]
    public class GetColorVarNode : VariableNode
    {
        [OutputDataPort("", "OnParam")]
        private DataPort<Color> output;

        public GetColorVarNode() : base()
        {
        }

        protected override void _Init()
        {
            base._Init();

            if (_varData != null)
            {
                _varData.OnValueSet += OnParam;
            }
        }

        private void OnParam()
        {
            // The unbox needs the stored value to be exactly a Color.
            output.Value = (Color)_varData.Value;
        }
    }
}
