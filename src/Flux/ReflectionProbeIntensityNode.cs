/*
 * Animates a reflection probe's intensity along an AnimationCurve from its first key to its last,
 * and fires End when done. Unlike the light variant, values are not clamped. A missing probe or a
 * curve with fewer than two keys logs an error and fires End at once so the graph continues.
 */
using UnityEngine;
using System.Collections;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(ReflectionProbe))]
    [NodeDescription("Reflection Probe Intensity", "Components", 1.0f, 0.62f, 0.226f)]
    public class ReflectionProbeIntensityNode : Node {
        [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
        [OutputCommandPort("End")]
        private CommandPort end;

        public AnimationCurve curve;
        public ReflectionProbe probe;

        public float timeScale = 1.0f;

        protected override void _Init() {
            base._Init();
        }

        protected override void _Reset() {
            base._Reset();
        }

        private void OnStart() {
            if (probe == null) {
                Debug.LogError("Reflection Probe Intensity Node : No Reflection Probe component attached! Skipping Node...");
                end.Activate();
                return;
            }

            // Started by reference with no prior stop, so a second Start during an animation runs
            // a second routine alongside the first, both writing the same probe.
            StartCoroutine(OnStartRoutine());
        }

        private IEnumerator OnStartRoutine() {
            if (curve.length < 2) {
                Debug.LogError("Reflection Probe Intensity Node : Animation curve must have at least 2 keys! Skipping Node...");
                end.Activate();
                yield break;
            }

            float value = 0.0f;
            float tempTime = curve.keys[0].time;
            float time = curve.keys[curve.length - 1].time;

            // Example: timeScale 4 gives scale 0.25, so a 1 s curve plays over 4 s.
            float scale = 1.0f / timeScale;

            while (tempTime < time) {
                value = curve.Evaluate(tempTime);
                probe.intensity = value;

                tempTime += Time.deltaTime*scale;
                yield return null;
            }

            // The loop can end before reaching the last key time, so the last key's value is
            // written exactly before End fires.
            probe.intensity = curve.keys[curve.length - 1].value;
            end.Activate();
        }
    }
} // namespace
