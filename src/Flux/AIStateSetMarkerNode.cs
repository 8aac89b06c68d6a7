using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Set Objective", "AI", "0.7 0.8 1", typeof(AIStateGraph) )]
    public class AIStateSetMarkerNode : Node {
        [InputCommandPort("Set",  "OnSet")]
        private CommandPort set;
        [OutputCommandPort("Out")]
        private CommandPort output;

        [InputDataPort("Marker", "")]
        private GameObjectPort marker;
        public string objectiveName;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
        }

        /// <summary>
        /// Runs once: the handler unsubscribes itself so Out is not fired again on later resumes.
        /// </summary>
        private void OnResumeState () {
            output.Activate();
            (parentGraph as AIStateGraph).state.OnResumeStateEvent -= OnResumeState;
        }

        /// <summary>
        /// Drops both handlers when the state exits, so a deferred Out never fires for a state that
        /// was left.
        /// </summary>
        private void OnExitState (bool finish) {
            (parentGraph as AIStateGraph).state.OnResumeStateEvent -= OnResumeState;
            (parentGraph as AIStateGraph).state.OnExitStateEvent   -= OnExitState;
        }

        private void OnSet () {
            AIStateGraph g = parentGraph as AIStateGraph;
            
            BlackTheFall.AIMarker m = null;
            // A null or markerless input clears the objective, because SetMarker receives null.
            if(marker.Value != null) { 
                m = marker.Value.GetComponent<BlackTheFall.AIMarker>();
            }

            g.state.brain.SetMarker( m, objectiveName );
            if(!(parentGraph as AIStateGraph).state.background && g.PendingMarker != null && g.PendingMarker == m) {
                // Ok, I am setting this coming from a marker added event.
                // Cannot just output now or the proximity sensor that fired the event will try to start another action, which is not always right.
                // Let's say we want to hide when we find a marker, we set the mark here and then we want to start the action in this same sensor.
                // This will cancel our current action which in turn will recreate the marker.
                g.ValidMarker = true;
                g.PendingMarker = null;

                // Handlers are attached only when this state is the brain's active state;
                // otherwise Out is never fired for this set.
                if(g.state.brain.State == g.state) {
                    g.state.OnExitStateEvent   += OnExitState;
                    g.state.OnResumeStateEvent += OnResumeState;
                }
            } else {
                output.Activate();
            }       
        }
    }
}
