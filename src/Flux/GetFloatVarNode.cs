/*
 * Mirrors a shared float variable on its output. _Init hooks OnParam to the variable's OnValueSet
 * event, and OnParam unboxes the stored value.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get float var", "Data/Float", "0.8 0.84 0.8")]
	public class GetFloatVarNode : VariableNode
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<float> output;

	    public GetFloatVarNode() : base()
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
            // The unbox needs the stored value to be exactly a float.
            output.Value = (float)_varData.Value;
        }
	}
}
