/*
 * Drives a light's colour and intensity from data ports. The light comes from the inspector field,
 * copied on reset, or from the component on the Light port's GameObject. Updates arriving before
 * any light is known are dropped.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(UnityEngine.Light))]
    [NodeDescription("Light", "Components", 1.0f, 0.82f, 0.026f)]
    public class LightNode : Node { 
        [InputDataPort("Color", "OnColor")]
        private DataPort<Color> color;
        [InputDataPort("Intens", "OnIntensity")]
        private DataPort<float> intensity;
        [InputDataPort("Light", "OnLight")]
        private GameObjectPort lightObj;

        public Light light;

        /// <summary>
        /// Working light; _Reset seeds it from the inspector field, and OnLight can later replace
        /// it with the port object's light.
        /// </summary>
        private Light _light;

        protected override void _Reset() {
            _light = light;
        }

        protected override void _Init() {
            // No error when the Light port is connected, since the light can then be resolved at
            // runtime.
            if (light == null && !lightObj.Connected) {
                NodeError("LightNode has null light!");
            }
        }

        private void OnColor() {
            if (_light == null) {
                OnLight();
            }

            if (_light != null) {
                _light.color = color.Value;
            }
        }

        private void OnLight() {

            if(lightObj.Value != null){
                // Overwrites the working light even when the object has no Light, leaving _light
                // null.
                _light = lightObj.Value.GetComponent<Light>();
            }
        }

        private void OnIntensity() {
            if (_light == null) {
                OnLight();
            }

            if (_light != null) {                           
                _light.intensity = intensity.Value;
            }
        }
    }
} // namespace
