/*
 * Looks up a marker by name on the brain of whichever AI graph owns this node. On Get it either
 * publishes the marker's GameObject on Marker and fires Out, or fires None. Both action and state
 * graphs are accepted, and the brain is resolved again on every call.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Get Objective", "AI", "0.7 0.8 1", typeof(AIActionGraph), typeof(AIStateGraph))]
    public class AIStateGetMarkerNode : Node {
        [InputCommandPort("Get",  "OnGet")]
        private CommandPort get;
        [OutputCommandPort("Out")]
        private CommandPort output;
        [OutputCommandPort("None")]
        private CommandPort none;
        [OutputDataPort("Marker", "")]
        private GameObjectPort marker;

        public string markerName;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof( AIActionGraph ) && parentGraph.GetType() != typeof( AIStateGraph ) ) {
                NodeError("Incorrect parent graph type for AI node!");
            }
        }

        private void OnGet () {
            BlackTheFall.AIBrain brain = null;
            // Action graphs reach the brain through their action, state graphs through their
            // state.
            if(parentGraph.GetType() == typeof(AIActionGraph)) {
                brain = (parentGraph as AIActionGraph).action.brain;    
            } else {
                brain = (parentGraph as AIStateGraph).state.brain;
            }

            BlackTheFall.AIMarker _marker = brain.GetMarker(markerName);
            if(_marker != null) {
                marker.Value = _marker.gameObject;
                output.Activate();
            } else {
                // None leaves the Marker port holding whatever it held before.
                none.Activate();
            }
        }
    }
}
