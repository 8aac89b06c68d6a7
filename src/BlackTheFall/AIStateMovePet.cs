/*
 * Pet version of the waypoint move state. Every new waypoint added while the state is active
 * restarts the move action and signals "NewWaypoint", so the pet turns to the latest target at
 * once. Arrival at an interactable owner hands off to interactState. "Stop", "Blocked", "Abort",
 * or a plain arrival clears the waypoint and the brain's state. Entering with no waypoint signals
 * "Stop" instead of idling.
 */
namespace BlackTheFall {
    public class AIStateMovePet : AIState {
        
        public AIActionMovePet moveAction;
        
        public AIState interactState;
        
        public override bool OnAddMarker(AIMarker marker, AISensor sensor) {
            if ((sensor == null)) {
                // A rejected marker returns false and leaves the slot as it was.
                if (!moveAction.ValidateWaypoint(marker)) {
                    return false;
                }
                brain.SetMarker(marker, "Waypoint");
                if ((brain.State == this)) {
                    // A running move is ended before the restart, so the action begins again from
                    // the new slot contents instead of carrying on toward the old waypoint.
                    if (moveAction.IsRunning) {
                        brain.EndAction(moveAction);
                    }
                    brain.StartAction(moveAction);
                    brain.Signal("NewWaypoint");
                }
                return true;
            }
            return false;
        }
        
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
                    // As in the non-pet state, the Waypoint slot must be set when "Arrived" comes,
                    // or marker.owner throws.
                    AIMarker marker = brain.GetMarker("Waypoint");
                    if ((marker.owner != null)) {
                        var trigger = marker.owner.GetComponent<InteractionTrigger>();
                        if (trigger != null) {
                            brain.SetMarker(marker, "Interaction");
                            brain.SetMarker(null, "Waypoint");
                            // The marker is copied to the Interaction slot and the Waypoint slot
                            // is cleared before the switch, so interactState reads it from there.
                            brain.State = interactState;
                            end = false;
                        }
                    }
                }
            }
            else {
                if (((name == "Stop") 
                            || ((name == "Blocked") 
                            || (name == "Abort")))) {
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
        
        public override void OnEnter() {
            AIMarker marker = brain.GetMarker("Waypoint");
            if ((marker != null)) {
                brain.StartAction(moveAction);
            }
            else {
                // With nothing to move to, the state asks to stop rather than waiting for a
                // marker.
                brain.Signal("Stop");
            }
        }
        
        /// <summary>
        /// Ignores force and always calls the base reset with true, then makes the move action
        /// reset its movement too.
        /// </summary>
        public override void ResetState(bool force) {
            base.ResetState(true);
            moveAction.ResetMovement();
        }
    }
}
