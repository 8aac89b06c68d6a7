/*
 * Fires Out whenever the owning state raises a signal whose name equals signalName. In _Init the
 * handler is unsubscribed before subscribing, so it stays attached once.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Signal event", "AI", "0.7 0.8 1", typeof(AIStateGraph))]
    public class AIStateSignalNode : Node {
        [OutputCommandPort("Out")]
        private CommandPort output;

        public string signalName;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }

            (parentGraph as AIStateGraph).state.OnSignalEvent -= OnSignal;
            (parentGraph as AIStateGraph).state.OnSignalEvent += OnSignal;
             
        }

        /// <summary>
        /// Exact, case-sensitive string comparison; an empty signalName matches only signals with
        /// an empty name.
        /// </summary>
        private void OnSignal (string name) {
            if(name == signalName) {
                output.Activate();
            }
        }
    }
}
