namespace BlackTheFall {
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.AI;
    
    /// <summary>
    /// Targets any visually sensed object carrying an AIBrain, setting a 10 unit distance variable.
    /// </summary>
    public class AIState_DetectWorker : AIState {
        
        public AIAction moveAction;
        
        public NavMeshAgent agent;
        
        public override bool OnAddMarker(AIMarker marker, AISensor sensor) {
            if (((sensor != null) 
                        && ((sensor.type == SENSOR_TYPES.VISUAL) 
                        && ((marker.owner != null) 
                        && (marker.owner.GetComponent<AIBrain>() != null))))) {
                brain.SetMarker(marker, "Waypoint");
                brain.SetVariable<float>("Distance", 10f);
                return true;
            }
            return false;
        }
        
        public override void OnSignal(string name) {
            Debug.Log(("Signal: " + name));
            if (((name == "Arrived") 
                        || ((name == "Stop") 
                        || (name == "Blocked")))) {
                brain.SetMarker(null, "Waypoint");
                brain.EndAction(moveAction);
                // After arrival, stop or block, a new waypoint is chosen after a 0.5 second pause.
                StartCoroutine(PickNextWaypoint());
            }
        }
        
        public override void OnEnter() {
            AIMarker marker = brain.GetMarker("Waypoint");
            // An existing waypoint is kept on entry; a new one is picked only when none is set.
            if ((marker == null)) {
                PickWaypoint();
            }
        }
        
        public override void OnExit() {
            brain.EndAction(moveAction);
        }
        
        private IEnumerator PickNextWaypoint() {
            yield return new WaitForSeconds(0.5f);
            PickWaypoint();
        }
        
        private void PickWaypoint() {
        }
    }
}
