/*
 * Mirrors a shared GameObject variable on its output. _Init hooks OnParam to the variable's
 * OnValueSet event, and OnParam casts the stored value.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
	[NodeDescription("Get object var", "Data/Objects", "0.8 0.84 0.8")]
    public class GetObjectVarNode : VariableNode
    {
        [OutputDataPort("", "OnParam")]
        private GameObjectPort output;

        public GetObjectVarNode() : base()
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
            // This is a reference cast, so a null variable gives a null output.
            output.Value = (GameObject)_varData.Value;
        }
    }
}
