/*
 * Fires Out repeatedly at random intervals between minTime and maxTime after Start, until Stop or
 * a reset halts every coroutine on the node.
 */
using System.Collections;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Random Event", "Events", 1.0f, 0.84f, 0.62f)]
    public class RandomEventNode : Node { 
        [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
        [InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;
        [OutputCommandPort("Out")]
        private CommandPort signal;
     
        public float minTime = 1.0f;
        public float maxTime = 2.0f;

        protected override void _Reset() {
            StopAllCoroutines();
        }
        
        /// <summary>
        /// Each Start launches another independent loop without stopping the current one, so two
        /// Starts produce two interleaved event streams.
        /// </summary>
        private void OnStart() {
            StartCoroutine(GenerateEvent());
        }
        
        private void OnStop() {
            StopAllCoroutines();    
        }

        private IEnumerator GenerateEvent() {
            while(true) {
                // A new delay is drawn every cycle; with the defaults, each Out comes 1–2 s after
                // the previous one.
                float eventTime = UnityEngine.Random.Range(minTime, maxTime);
                
                yield return new UnityEngine.WaitForSeconds(eventTime);
                signal.Activate();
            }
        }
    }
} // namespace
