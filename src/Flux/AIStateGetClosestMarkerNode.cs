/*
 * Picks one marker, on Get, from those the owning state's brain reports for the configured sensor.
 * It writes that marker's GameObject to the Marker port and fires Out, or fires None when no
 * marker qualifies. The brain is cached once in _Init, and the candidate list is reused across
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Get marker", "AI", "0.7 0.8 1", typeof(AIStateGraph))]
    public class AIStateGetClosestMarkerNode : Node {
        [InputCommandPort("Get",  "OnGetMarker")]
        private CommandPort get;
        [OutputCommandPort("Out")]
        private CommandPort output;
        [OutputCommandPort("None")]
        private CommandPort none;
        [OutputDataPort("Marker", "")]
        private GameObjectPort marker;

        /// <summary>
        /// An empty tag accepts every marker; otherwise CompareTag must match.
        /// </summary>
        public string             markerTag = string.Empty;
        public BlackTheFall.AISensor sensor;
        /// <summary>
        /// True selects the nearest qualifying marker; false takes the last qualifying one in list
        /// order.
        /// </summary>
        public bool               closest = true;

        private BlackTheFall.AIBrain _brain = null;
        private List<BlackTheFall.AIMarker> _markers = null;
        private int _idx = 0;

        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
            _brain = (parentGraph as AIStateGraph).state.brain;
        }

        private void OnGetMarker () {
            if (_markers == null) {
                _markers = new List<BlackTheFall.AIMarker>();
            }
            // Cleared before refilling so markers from an earlier Get never take part in this
            // pick.
            _markers.Clear();
            _markers.AddRange(_brain.GetMarkers(sensor));

            BlackTheFall.AIMarker chosenMarker = null;
            if(closest) {
                float min = float.MaxValue;
                foreach(var candidate in _markers) {
                    float dist = Vector3.Distance(candidate.transform.position, _brain.transform.position);
                    // Distance is tested before the tag, but min only moves on a match, so list
                    // order does not change the result. With a tag set, a tagged marker at 3 and
                    // an untagged one at 1 yield the one at 3. Ties keep the earlier marker
                    // because the test is strict.
                    if(dist < min) {
                        if(markerTag == string.Empty || candidate.CompareTag(markerTag)) {            
                            min = dist;
                            chosenMarker = candidate;
                        }
                    }
                }
            } else {
                foreach(var candidate in _markers) {
                    if(markerTag == string.Empty || candidate.CompareTag(markerTag)) {            
                        chosenMarker = candidate;
                    }
                }
            }

            // Reached on an empty list or when no tag matches; the Marker port keeps its previous
            // value.
            if(chosenMarker == null) {
                none.Activate();
                return;
            }

            marker.Value = chosenMarker.gameObject;
            output.Activate();
        }
    }
}
