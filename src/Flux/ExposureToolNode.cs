/*
 * Plays an AnimationCurve onto the player camera's ExposureTool. Start evaluates the curve from
 * its first key time to its last, writing the clamped value each frame, and then fires End. A
 * coroutine waits for GameManager and its PlayerCamera to fetch the tool, and Start looks it up
 * again if it is still missing. With no tool, or a curve with fewer than two keys, End fires at
 * once after logging an error.
 */
using UnityEngine;
using System.Collections;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Exposure", "Actors", "1 0.62 0.226")]
    public class ExposureToolNode : Node
    {
        // INPUTS
        [InputCommandPort("Start", "OnStart")]
        CommandPort start;

        // OUTPUTS
        [OutputCommandPort("End")]
        CommandPort end;

        // VARIABLES
        public AnimationCurve curve;

        public float timeScale = 1.0f;

        private ExposureTool _exposureTool;

        protected override void _Init()
        {
            StartCoroutine(LateInit());
        }

        IEnumerator LateInit()
        {
            while (GameManager.Instance == null || GameManager.Instance.PlayerCamera == null)
                yield return null;

            _exposureTool = GameManager.Instance.PlayerCamera.GetComponent<ExposureTool>();
        }

        protected override void _Reset()
        {
            base._Reset();
        }

        void OnStart()
        {
            if (_exposureTool == null)
            {
                if (GameManager.Instance != null && GameManager.Instance.PlayerCamera != null)
                    _exposureTool = GameManager.Instance.PlayerCamera.GetComponent<ExposureTool>();
                if (_exposureTool == null)
                {
                    Debug.LogError("Exposure Tool Node : Player Camera has no Exposure Tool component attached! Skipping Node...");
                    end.Activate();
                    return;
                }
            }
            StartCoroutine(OnStartRoutine());
        }

        IEnumerator OnStartRoutine()
        {
            if (curve.length < 2) {
                Debug.LogError("Exposure Tool Node : Animation curve must have at least 2 keys! Skipping Node...");
                end.Activate();
                yield break;
            }

            float value = 0;
            float tempTime = curve.keys[0].time;
            float time = curve.keys[curve.length - 1].time;
            // Curve time advances by deltaTime divided by timeScale, so a timeScale of 2 plays a
            // 1-second curve over 2 seconds.
            float scale = 1/timeScale;
            
            while (tempTime < time) {
                value = curve.Evaluate(tempTime);

                _exposureTool.Exposure = Mathf.Clamp(value, -1, 1);
                tempTime += Time.deltaTime*scale;
                yield return null;
            }
            
            // The loop stops once time passes the last key without evaluating it, so the final
            // key's value is written here before End.
            _exposureTool.Exposure = Mathf.Clamp(curve.keys[curve.length - 1].value, -1, 1);
            end.Activate();
        }
    }
}
