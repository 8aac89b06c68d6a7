/*
 * On Start, asks the owning state's brain to start the configured action, after first setting that
 * action's custom end signal. The node has no output port.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Start action", "AI", "0.7 0.8 1", typeof(AIStateGraph) )]
    public class AIStateStartActionNode : Node {
        [InputCommandPort("Start",  "OnStart")]
        private CommandPort start;

        public string customSignal = string.Empty;
        public BlackTheFall.AIAction action;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
        }

        private void OnStart () {
            // Written on every start, so the assigned action carries this node's signal and
            // overwrites any value set there before; the default is the empty string.
            action.customEndSignal = customSignal;
            (parentGraph as AIStateGraph).state.brain.StartAction( action );
        }

    }
}
