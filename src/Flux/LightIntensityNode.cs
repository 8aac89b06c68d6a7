/*
 * Animates a light's intensity along an AnimationCurve from its first key to its last, clamped to
 * 0–8, and fires End when finished. A missing light or a curve with fewer than two keys logs an
 * error and fires End at once, so the downstream graph still continues.
 */
using UnityEngine;
using System.Collections;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(UnityEngine.Light))]
    [NodeDescription("Light Intensity", "Components", 1.0f, 0.62f, 0.226f)]
    public class LightIntensityNode : Node { 
        [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
        [OutputCommandPort("End")]
        private CommandPort end;

        public AnimationCurve curve;
        public Light light;

        /// <summary>
        /// Playback slows as this grows: the curve advances deltaTime / timeScale per frame. With a
        /// 4 s curve and timeScale 2, the animation takes 8 s.
        /// </summary>
        public float timeScale = 1.0f;	

        protected override void _Init() {
            base._Init();
        }

        protected override void _Reset() {
            base._Reset();
        }

        private void OnStart() {
            if (light == null) {
                Debug.LogError("Ligh Intensity Node : No Light component attached! Skipping Node...");
                end.Activate();
                return;
            }
            
            // Stopping by name before starting by name restarts an animation already in progress
            // rather than running two at once; the name-based stop only matches coroutines started
            // by name.
            base.StopCoroutine("OnStartRoutine");
            base.StartCoroutine("OnStartRoutine");
        }

        private IEnumerator OnStartRoutine() {
            if (curve.length < 2) {
                Debug.LogError("Light Intensity Node : Animation curve must have at least 2 keys! Skipping Node...");
                end.Activate();
                yield break;
            }

            float value = 0.0f;
            float tempTime = curve.keys[0].time;
            float time = curve.keys[curve.length-1].time;

            float scale = 1.0f / timeScale;

            // The loop exits once time passes the last key, so the final frame may fall short of
            // it; the write after the loop sets the last key's exact value.
            while (tempTime < time) {
                value = curve.Evaluate(tempTime);
                light.intensity = Mathf.Clamp(value, 0, 8);

                tempTime += Time.deltaTime*scale;
                yield return null;
            }

            light.intensity = Mathf.Clamp(curve.keys[curve.length-1].value, 0, 8);
            end.Activate();
        }
    }
} // namespace
