using UnityEngine;

using Flux;

namespace Flux
{
    [AddComponentMenu("")]
	[NodeDescription("Animator Param", "Animation", "1 0.52 0.8")]
    public class AnimatorParamNode : Node
    {
        public Animator animator;   // Target animator or contained in an animator port
        public string varName;      // Name of the animator parameter
        /// <summary>
        /// Triggers take precedence over every value port. Otherwise the first connected port among
        /// bool, int and float decides the parameter type.
        /// </summary>
        public bool isTrigger;      // Does this parameter behave as a trigger, we can't dynamically determine this unfortunately.

        [InputCommandPort("Set", "OnSet")] private CommandPort set;
        [InputDataPort("Object", "OnObject")] private GameObjectPort obj;
        [InputDataPort("Bool", "")] private DataPort<bool> boolVar;
        [InputDataPort("Int", "")] private DataPort<int> intVar;
        [InputDataPort("Float", "")] private DataPort<float> floatVar;

        // Child of the node used to actually reference the animator
        protected Animator _animator;       // Animator reference

        public AnimatorParamNode() : base()
        {

        }

        protected override void _Reset()
        {
            // Each reset reverts to the inspector animator, dropping any taken from the Object
            // port.
            _animator = animator;
        }

        private void OnObject()
        {
            if (obj.Value)
            {
                _animator = obj.Value.GetComponent<Animator>();
            }
        }

        private void OnSet()
        {
            // When no animator is assigned, the current Object port value is tried lazily before
            // setting.
            if (_animator == null)
                OnObject();

            if (_animator != null)
            {
                if (isTrigger)
                {
                    _animator.SetTrigger(varName);
                }
                else if(boolVar.Connected)
                {
                    _animator.SetBool(varName, boolVar.Value);
                }
                else if (intVar.Connected)
                {
                    _animator.SetInteger(varName, intVar.Value);
                }
                else if (floatVar.Connected)
                {
                    _animator.SetFloat(varName, floatVar.Value);
                }
            }
        }
    }
}
