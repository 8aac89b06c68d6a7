/*
 * Fires Removed when the owning state reports that the configured sensor removed the marker
 * currently stored under objectiveName. That marker's GameObject is published on Marker first.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Objective removed", "AI", "0.7 0.8 1", typeof(AIStateGraph))]
    public class AIStateObjectiveRemovedNode : Node {
        [OutputCommandPort("Removed")]
        private CommandPort markerRemoved;
        [OutputDataPort("Marker", "")]
        private GameObjectPort marker;
        public string objectiveName;
        public BlackTheFall.AISensor sensor;

        private BlackTheFall.AIBrain _brain = null;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
            // The brain is cached for the objective lookup. The removal handler is then detached
            // and reattached, so repeated init keeps one subscription.
            _brain = (parentGraph as AIStateGraph).state.brain;
            (parentGraph as AIStateGraph).state.OnMarkerRemovedEvent -= OnMarkerRemoved;
            (parentGraph as AIStateGraph).state.OnMarkerRemovedEvent += OnMarkerRemoved; 
        }

        private void OnMarkerRemoved (BlackTheFall.AIMarker m, BlackTheFall.AISensor s) {
            // Both the sensor and the objective must match, and the objective is looked up at
            // event time. A marker that is no longer stored under objectiveName when it is removed
            // does not fire. A null sensor field matches only events that also carry no sensor.
            if(s == sensor && _brain.GetMarker(objectiveName) == m) {
                marker.Value = m.gameObject;
                markerRemoved.Activate();
            }
        }
    }
}
