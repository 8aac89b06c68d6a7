/*
 * Animates a renderer's _EmissionColor along an AnimationCurve, from its first key to its last.
 * Each curve value blends between minColor and maxColor, and the colour is pushed through a
 * property block. End fires when the curve finishes. A missing renderer or a curve with fewer than
 * two keys logs an error and fires End immediately.
 */
using UnityEngine;
using System.Collections;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(Renderer))]
    [NodeDescription("Material Emission", "Components", 1.0f, 0.62f, 0.226f)]
    public class MaterialEmissionNode : Node { 
        [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
        [OutputCommandPort("End")]
        private CommandPort end;

        public AnimationCurve curve;
        public Color minColor = Color.black;
        public Color maxColor = Color.white;

        public Renderer renderer;
        public int materialIndex;
        public float timeScale = 1.0f;
        
        /// <summary>
        /// Created on the first Start and reused; the block's values are copied into the renderer
        /// on each SetPropertyBlock call.
        /// </summary>
        private MaterialPropertyBlock _props;

        protected override void _Init() {
            base._Init();
        }

        protected override void _Reset() {
            base._Reset();
        }
        
        private void OnStart() {
            if (renderer == null) {
                Debug.LogError("Material Emission Node : No Renderer attached! Skipping Node...");
                end.Activate();
                return;
            }

            if (_props == null) {
                _props = new MaterialPropertyBlock();
            }
            
            // Name-based stop then start restarts an emission animation already in progress
            // instead of running two in parallel.
            StopCoroutine("OnStartRoutine");
            StartCoroutine("OnStartRoutine");
        }

        private IEnumerator OnStartRoutine() {
            if (curve.length < 2) {
                Debug.LogError("Material Emission Node : Animation curve must have at least 2 keys! Skipping Node...");
                end.Activate();
                yield break;
            }
            
            float value = 0.0f;
            float tempTime = curve.keys[0].time;
            float time = curve.keys[curve.length-1].time;

            // Example: timeScale 0.5 gives scale 2, so a 3 s curve finishes in 1.5 s.
            float scale = 1.0f / timeScale;

            while (tempTime < time) {
                value = curve.Evaluate(tempTime);
                // Color.Lerp clamps the curve value to 0–1; with black and white, a value of 0.5
                // gives mid grey, and values above 1 still give maxColor.
                _props.SetColor("_EmissionColor", Color.Lerp(minColor, maxColor, value));
                renderer.SetPropertyBlock(_props);
                
                tempTime += Time.deltaTime*scale;
                yield return null;
            }

            // The loop can stop short of the last key, so the final key's value is applied
            // explicitly before End fires.
            _props.SetColor("_EmissionColor", Color.Lerp(minColor, maxColor, curve.keys[curve.length-1].value));
            renderer.SetPropertyBlock(_props);
            end.Activate();
        }
    }
} // namespace
