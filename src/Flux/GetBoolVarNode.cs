/*
 * Mirrors a shared bool variable on its output. _Init hooks OnParam to the variable's OnValueSet
 * event, and OnParam unboxes the stored value.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get bool var", "Data/Bool", "0.8 0.84 0.8")]
	public class GetBoolVarNode : VariableNode
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<bool> output;

	    public GetBoolVarNode() : base()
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
            // The unbox needs the stored value to be exactly a bool.
            output.Value = (bool)_varData.Value;
        }
	}
}
