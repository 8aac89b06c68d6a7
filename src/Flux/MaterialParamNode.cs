/*
 * Writes a named colour property on the Object port's renderer through a property block. Set and
 * the Color port write the colour input as is. The Value port scales the colour captured when the
 * object was attached. Reset writes that captured colour back. The paramName field names the
 * property for every read and write.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Material param", "Components", 1.0f, 0.82f, 0.026f)]
    public class MaterialParamNode : Node { 
        [InputCommandPort("Reset", "OnResetParameter")]
        private CommandPort reset;
        [InputCommandPort("Set", "OnSetParam")]
        private CommandPort set;
        [InputDataPort("Value", "OnValue")]
        private DataPort<float> input;
        [InputDataPort("Color", "OnColor")]
        private DataPort<Color> color;
        [InputDataPort("Object", "OnObject")]
        private GameObjectPort objTarget;

        public string paramName;

        /// <summary>
        /// Original colour of paramName, read from the renderer's first shared material when the
        /// object is attached.
        /// </summary>
        private Color _color;
        private MaterialPropertyBlock _props;
        private Renderer _renderer;

        /// <summary>
        /// Does not resolve the renderer itself, so it has no effect until OnObject, Set or Color
        /// has found one.
        /// </summary>
        private void OnResetParameter() {
            if (_renderer != null) {
                Color newCol = _color * input.Value;

                _props.SetColor(paramName, _color);
                _renderer.SetPropertyBlock(_props);
            }
        }

        /// <summary>
        /// Same result as a Color port update: the current colour input is written unchanged.
        /// </summary>
        private void OnSetParam() {
            if (_renderer == null) {
                OnObject();
            }

            if (_renderer != null) {
                _props.SetColor(paramName, color.Value);
                _renderer.SetPropertyBlock(_props);
            }
        }

        private void OnObject() {
            if(objTarget.Value != null){
                _renderer = objTarget.Value.GetComponent<Renderer>();
                if(_renderer == null){
                    return;
                }

                // sharedMaterial is the renderer's first material, so on multi-material renderers
                // the original colour comes from that one only.
                _color = _renderer.sharedMaterial.GetColor(paramName);

                if(_props == null) {
                    _props = new MaterialPropertyBlock();
                }
            }
        }

        private void OnColor() {
            if (_renderer == null) {
                OnObject();
            }

            if (_renderer != null) {
                _props.SetColor(paramName, color.Value);
                _renderer.SetPropertyBlock(_props);
            }
        }

        /// <summary>
        /// Color times float scales all four channels, alpha included: an original of (1, 0.5, 0,
        /// 1) with input 2 gives (2, 1, 0, 2). Like reset, it needs a renderer found earlier.
        /// </summary>
        private void OnValue() {
            if (_renderer != null) {
                Color newCol = _color * input.Value;

                _props.SetColor(paramName, newCol);
                _renderer.SetPropertyBlock(_props);
            }
        }
    }
} // namespace
