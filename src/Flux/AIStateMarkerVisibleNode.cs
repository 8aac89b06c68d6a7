/*
 * Reports, on Check, whether the configured sensor can see the marker supplied on the Marker port,
 * firing Yes or No. The port's GameObject is converted to an AIMarker and cached when the port
 * changes. Check does that conversion itself when nothing is cached yet.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Marker visible", "AI", "0.7 0.8 1", typeof(AIStateGraph), typeof(AIActionGraph))]
    public class AIStateMarkerVisibleNode : Node {
        [InputCommandPort("Check",  "OnCheck")]
        private CommandPort check;
        [InputDataPort("Marker", "OnParam")]
        private GameObjectPort marker;
        [OutputCommandPort("Yes")]
        private CommandPort yes;
        [OutputCommandPort("No")]
        private CommandPort no;
        public BlackTheFall.AISensor sensor;

        private BlackTheFall.AIBrain _brain = null;
        /// <summary>
        /// AIMarker taken from the Marker port; null when the port is empty or the object has no
        /// AIMarker component.
        /// </summary>
        private BlackTheFall.AIMarker _marker = null;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof( AIActionGraph ) && parentGraph.GetType() != typeof( AIStateGraph )) {
                NodeError("Incorrect parent graph type for AI node!");
            }
            if(parentGraph.GetType() == typeof(AIActionGraph)) {
                _brain = (parentGraph as AIActionGraph).action.brain;
            } else {
                _brain = (parentGraph as AIStateGraph).state.brain;
            }
            // Clearing on init makes the first Check read the port afresh.
            _marker = null;
        }

        private void OnCheck () {
            // Resolves the marker on demand when OnParam has not run or produced nothing.
            if(_marker == null) {
                OnParam();
            }
            // If the port still yields no AIMarker, neither Yes nor No fires.
            if(_marker != null) {
                if(sensor.IsMarkerVisible(_marker)) {
                    yes.Activate();
                } else {
                    no.Activate();
                }
            }
            
        }

        private void OnParam () {
            if(marker.Value != null) { 
                _marker = marker.Value.GetComponent<BlackTheFall.AIMarker>();
            } else {
                _marker = null;
            }
        }
    }
}
