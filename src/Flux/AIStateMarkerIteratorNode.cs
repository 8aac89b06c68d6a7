/*
 * Walks the markers the owning state's brain reports for one sensor. First takes a snapshot and
 * emits the first entry, each Next emits the following one, and End fires once the snapshot is
 * exhausted. Each emitted marker's GameObject is written to Marker before Out fires.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Marker iterator", "AI", "0.7 0.8 1", typeof(AIStateGraph))]
    public class AIStateMarkerIteratorNode : Node {
        [InputCommandPort("First",  "OnFirstMarker")]
        private CommandPort first;
        [InputCommandPort("Next",  "OnNextMarker")]
        private CommandPort next;
        [OutputCommandPort("Out")]
        private CommandPort output;
        [OutputCommandPort("End")]
        private CommandPort end;
        [OutputDataPort("Marker", "")]
        private GameObjectPort marker;

        public BlackTheFall.AISensor sensor;

        private BlackTheFall.AIBrain _brain = null;
        /// <summary>
        /// Snapshot filled by First; Next walks it without asking the brain again, so changes since
        /// First are not seen.
        /// </summary>
        private List<BlackTheFall.AIMarker> _markers = null;
        private int _idx = 0;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
            _brain = (parentGraph as AIStateGraph).state.brain;
        }

        private void OnFirstMarker () {
            if (_markers == null) {
                _markers = new List<BlackTheFall.AIMarker>();
            }
            _markers.Clear();
            // Resetting the index together with the list restarts iteration from any earlier
            // position.
            _idx = 0;

            _markers.AddRange(_brain.GetMarkers(sensor));
            if(_idx < _markers.Count) {
                marker.Value = _markers[_idx].gameObject;
                output.Activate();
            } else {
                end.Activate();
            }
        }

        /// <summary>
        /// The increment happens before the bounds test. With two markers, First emits index 0 and
        /// Next emits 1; the next Next reaches 2 and fires End, as does every later Next.
        /// </summary>
        private void OnNextMarker () {
            _idx++;
            // A Next before any First finds no snapshot and fires End.
            if(_markers == null || _idx >= _markers.Count) {
                end.Activate();
                return;
            }

            marker.Value = _markers[_idx].gameObject;
            output.Activate();
        }

    }
}
