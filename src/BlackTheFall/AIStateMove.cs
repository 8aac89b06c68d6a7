/*
 * Moves the character to a waypoint marker. Markers added with no sensor are checked by the move
 * action, stored in the "Waypoint" slot, and start the move if this state is active. On "Arrived",
 * the state hands off to interactState when the waypoint's owner has an InteractionTrigger.
 * Otherwise, and also on "Stop" or "Blocked", it clears the waypoint and the brain's state.
 */
namespace BlackTheFall {
    public class AIStateMove : AIState {
        
        public AIAction moveAction;
        
        public AIState interactState;
        
        public override bool OnAddMarker(AIMarker marker, AISensor sensor) {
            if ((sensor == null)) {
                // The cast requires moveAction to be an AIActionMove; any other action type throws
                // InvalidCastException here.
                if (!((AIActionMove)(moveAction)).ValidateWaypoint(marker)) {
                    return false;
                }
                brain.SetMarker(marker, "Waypoint");
                // When this state is not current, the marker is only stored and OnEnter starts the
                // move later. A move action that is already running is left alone.
                if (((brain.State == this) 
                            && !moveAction.IsRunning)) {
                    brain.StartAction(moveAction);
                }
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Only the stored waypoint, and only when removed with no sensor, clears the slot and
        /// stops the move.
        /// </summary>
        public override void OnRemoveMarker(AIMarker marker, AISensor sensor) {
            AIMarker waypoint = brain.GetMarker("Waypoint");
            if (((marker == waypoint) 
                        && (sensor == null))) {
                brain.SetMarker(null, "Waypoint");
                brain.EndAction(moveAction);
            }
        }
        
        public override void OnSignal(string name) {
            bool end = false;
            if ((name == "Arrived")) {
                end = true;
                if ((interactState != null)) {
                    // Expects the Waypoint slot to be filled when "Arrived" comes; an empty slot
                    // would throw on marker.owner.
                    AIMarker marker = brain.GetMarker("Waypoint");
                    if ((marker.owner != null)) {
                        var trigger = marker.owner.GetComponent<InteractionTrigger>();
                        if (trigger != null) {
                            // The marker moves from the Waypoint slot to the Interaction slot
                            // before the state switch, so interactState finds it under
                            // "Interaction".
                            brain.SetMarker(marker, "Interaction");
                            brain.SetMarker(null, "Waypoint");
                            brain.State = interactState;
                            end = false;
                        }
                    }
                }
            }
            else {
                if (((name == "Stop") 
                            || (name == "Blocked"))) {
                    end = true;
                }
            }
            if (end) {
                brain.SetMarker(null, "Waypoint");
                brain.State = null;
            }
        }
        
        public override void OnExit() {
            brain.EndAction(moveAction);
        }
        
        /// <summary>
        /// Entering without a stored waypoint leaves the state idle with no action running.
        /// </summary>
        public override void OnEnter() {
            AIMarker marker = brain.GetMarker("Waypoint");
            if ((marker != null)) {
                brain.StartAction(moveAction);
            }
        }
    }
}
