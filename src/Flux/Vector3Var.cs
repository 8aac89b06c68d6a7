/*
 * Get and set nodes for a shared Vector3 variable. The getter hooks OnParam to the variable's
 * OnValueSet event during _Init and unboxes the stored value into its output. The setter writes
 * its input into the variable from SetValue and skips the write when no variable is bound.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get Vec3 var", "Data/Float", "0.8 0.84 0.8")]
	public class GetVec3VarNode : VariableNode
	{
		[OutputDataPort("", "OnParam")]
		private DataPort<Vector3> output;

	    public GetVec3VarNode() : base()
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
            // The unbox needs the stored value to be exactly a Vector3.
            output.Value = (Vector3)_varData.Value;
        }
	}
	
	[AddComponentMenu("")]
	[NodeDescription("Set Vec3 var", "Data/Vector3", "0.8 0.84 0.8")]
	public class SetVec3VarNode : VariableNode
	{
		[InputDataPort("", "SetValue")]
		private DataPort<Vector3> input;

	    public SetVec3VarNode() : base()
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
