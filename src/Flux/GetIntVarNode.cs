/*
 * Mirrors a shared int variable on its output. _Init hooks OnParam to the variable's OnValueSet
 * event, and OnParam unboxes the stored value.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get Int var", "Data/Integer", "0.8 0.84 0.8")]
	public class GetIntVarNode : VariableNode
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<int> output;

	    public GetIntVarNode() : base()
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
            // The unbox needs the stored value to be exactly an int.
            output.Value = (int)_varData.Value;
        }
	}
}
