/*
 * Holds a GameObject and outputs it on Set. _Init takes the assigned obj or, if there is none, an
 * object found by tag. The In input replaces the held object whenever it updates, and _Reset
 * re-runs _Init to restore the configured object.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [AttachToObject(typeof(GameObject))]
    [NodeDescription("Set Object", "Data/Objects", "0.8 0.84 0.8")]
    public class SetObjectNode : Node
    {
        [OutputDataPort("Out", "")]
        private GameObjectPort output;
        [InputCommandPort("Set", "SetValue")]
        private CommandPort set;
        [InputDataPort("In", "OnParam")]
        private GameObjectPort input;

        public GameObject obj;
        public string tag;

        private GameObject _object;

        public SetObjectNode() : base()
        {
        }

        protected override void _Init()
        {
            _object = obj;
            if (obj == null && tag != string.Empty)
            {
                _object = GameObject.FindWithTag(tag);
            }
        }

        protected override void _Reset()
        {
            _Init();
        }

        private void OnParam()
        {
            _object = input.Value;
        }

        private void SetValue()
        {
            // The input is used at Set time only when nothing is held, for example when the tag
            // matched no object.
            if(_object == null)
            {
                _object = input.Value;
            }

            output.Value = _object;
        }
    }
}
