/*
 * Sets a colour on a material, by one of two routes. With a material asset assigned, it writes
 * directly to that asset, affecting every renderer using it. Otherwise it writes _Color, and
 * optionally _EmissionColor, into a property block on the Object port's renderer. The Reset
 * command rereads the colour from the renderer's shared material at the configured index and
 * writes it back into the block.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Material color", "Components", 1.0f, 0.82f, 0.026f)]
    public class MaterialColorNode : Node { 
        [InputDataPort("Color", "OnColor")]
        private DataPort<Color> input;
        [InputDataPort("Object", "OnObject")]
        private GameObjectPort objTarget;
        [InputCommandPort("Reset", "OnResetParameter")]
        private CommandPort reset;

        /// <summary>
        /// Index into the renderer's shared materials; it selects which material's _Color is read
        /// as the reset colour.
        /// </summary>
        public uint materialIndex;
        public bool emission = true;
        public Material material;

        /// <summary>
        /// Colour read from the shared material at attach time; property blocks leave the shared
        /// material untouched, so rereading it returns the material's own colour.
        /// </summary>
        private Color _color;
        private MaterialPropertyBlock _props;
        private Renderer _renderer;

        /// <summary>
        /// Reattaches first, so the reset colour reflects the current Object port value and shared
        /// material.
        /// </summary>
        private void OnResetParameter() {
            AttachToObject();

            if (_renderer != null) {
                _props.SetColor("_Color", _color);

                if (emission) {
                    _props.SetColor("_EmissionColor", _color);
                }

                _renderer.SetPropertyBlock(_props);
            }
        }

        /// <summary>
        /// The material-asset branch never touches the Object port or the property block.
        /// </summary>
        private void OnColor() {
            
            if (material == null) {
                if (_renderer == null) {
                    AttachToObject();
                }      

                if (_renderer != null) {
                    _props.SetColor("_Color", input.Value);

                    if (emission) {
                        _props.SetColor("_EmissionColor", input.Value);
                    }

                    _renderer.SetPropertyBlock(_props);
                }
            }
            else {
                material.SetColor("_Color", input.Value);

                if (emission) {
                    material.SetColor("_EmissionColor", input.Value);
                }
            }
        }

        /// <summary>
        /// Leaves the previous renderer state alone when the port is empty, but sets _renderer to
        /// null if the object has no Renderer. The property block is created once and reused across
        /// objects.
        /// </summary>
        private void AttachToObject() {
            if(objTarget.Value != null){
                _renderer = objTarget.Value.GetComponent<Renderer>();
                if(_renderer == null){
                    return;
                }

                _color = _renderer.sharedMaterials[(int)materialIndex].GetColor("_Color");

                if(_props == null) {
                    _props = new MaterialPropertyBlock();
                }
            }
        }

        private void OnObject() {
            AttachToObject();
        }
    }
} // namespace
