/*
 * Turns the owning state's marker added and removed events into Added and Removed outputs,
 * filtered by the configured sensor. Each marker's GameObject is written to Marker before the
 * output fires, so downstream nodes can read it. The added handler also hands the marker to the
 * graph as PendingMarker and reports back through ValidMarker whether it was taken.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Marker events", "AI", "0.7 0.8 1", typeof(AIStateGraph))]
    public class AIStateMarkerEventsNode : Node {
        [OutputCommandPort("Added")]
        private CommandPort markerAdded;
        [OutputCommandPort("Removed")]
        private CommandPort markerRemoved;

        [OutputDataPort("Marker", "")]
        private GameObjectPort marker;

        public BlackTheFall.AISensor sensor;

        /// <summary>
        /// Each handler is removed before being added, so running _Init more than once still leaves
        /// a single subscription per event.
        /// </summary>
        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
             
            (parentGraph as AIStateGraph).state.OnMarkerAddedEvent   -= OnMarkerAdded;
            (parentGraph as AIStateGraph).state.OnMarkerAddedEvent   += OnMarkerAdded;
            (parentGraph as AIStateGraph).state.OnMarkerRemovedEvent -= OnMarkerRemoved;
            (parentGraph as AIStateGraph).state.OnMarkerRemovedEvent += OnMarkerRemoved;
        }

        /// <summary>
        /// Returns whatever ValidMarker holds once Added's activation returns. A Set Objective node
        /// in a non-background state that receives this same pending marker during that activation
        /// sets it true. Markers from other sensors return false without touching the graph.
        /// </summary>
        private bool OnMarkerAdded (BlackTheFall.AIMarker m, BlackTheFall.AISensor s) {
            if(s == sensor) {
                (parentGraph as AIStateGraph).PendingMarker = m;
                (parentGraph as AIStateGraph).ValidMarker = false;
                marker.Value = m.gameObject;
                markerAdded.Activate();
                return (parentGraph as AIStateGraph).ValidMarker;
            }
            return false;
        }

        private void OnMarkerRemoved (BlackTheFall.AIMarker m, BlackTheFall.AISensor s) {
            // Unlike the added handler, removal also passes when the event carries no sensor.
            if(s == sensor || s == null) {
                marker.Value = m.gameObject;
                markerRemoved.Activate();
            }
        }
    }
}
