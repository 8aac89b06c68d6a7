/*
 * Stores the marker from the Marker port in the owning state's brain under objectiveName and fires
 * Out straight away. Unlike Set Objective, it never defers Out for a marker that arrived through a
 * marker added event.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Store Objective", "AI", "0.7 0.8 1", typeof(AIStateGraph) )]
    public class AIStateStoreMarkerNode : Node {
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

        private void OnSet () {
            AIStateGraph g = parentGraph as AIStateGraph;
            
            // Stays null when the port is empty or the object lacks an AIMarker, and that null is
            // what SetMarker receives.
            BlackTheFall.AIMarker m = null;
            if(marker.Value != null) { 
                m = marker.Value.GetComponent<BlackTheFall.AIMarker>();
            }

            g.state.brain.SetMarker( m, objectiveName );
            output.Activate();
        }
    }
}
