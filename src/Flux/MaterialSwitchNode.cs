/*
 * Swaps the material on the Object port's renderer for the assigned one, and restores the earlier
 * material on Reset. The renderer and its starting material are captured lazily from the port, the
 * first time either command runs or when the Object port fires.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Material Switch", "Components", 1.0f, 0.82f, 0.026f)]
    public class MaterialSwitchNode : Node {
        [InputCommandPort("Switch", "OnSwitchMaterial")]
        private CommandPort activate;
        [InputCommandPort("Reset", "OnResetMaterial")]
        private CommandPort reset;
        [InputDataPort("Object", "OnObject")]
        private GameObjectPort objTarget;

        public Material material;
        
        private Renderer _renderer;
        private Material _initMaterial;
        
        private void OnSwitchMaterial() {
            if (_renderer == null) {
                OnObject();
            }

            if (_renderer == null) {
                return;
            }

            // Assigning Renderer.material replaces only the first material slot on that renderer.
            _renderer.material = material;
        }

        private void OnResetMaterial() {
            if (_renderer == null) {
                OnObject();
            }

            if (_renderer == null) {
                return;
            }

            _renderer.material = _initMaterial;
        }

        /// <summary>
        /// Reading Renderer.material gives a per-renderer instance. Whatever is current when this
        /// runs becomes the reset target, so calling it after a switch captures the switched
        /// material.
        /// </summary>
        private void OnObject() {
            if(objTarget.Value != null){
                _renderer = objTarget.Value.GetComponent<Renderer>();
                if(_renderer == null) {
                    return;
                }

                _initMaterial = _renderer.material;
            }
        }
    }
} // namespace
