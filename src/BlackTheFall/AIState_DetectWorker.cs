/*
 * Makes a character wander between random nav-mesh points, and also takes a visually sensed marker
 * whose owner has an AIBrain as its waypoint. Each "Arrived", "Stop" or "Blocked" signal clears
 * the waypoint, ends the move action, and picks a new random point after half a second. The
 * brain's "Distance" variable is set to 10 for sensed targets and 0 for random points.
 */
namespace BlackTheFall {
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.AI;
    
    public class AIState_DetectWorker : AIState {
        
        public AIAction moveAction;
        
        public NavMeshAgent agent;
        
        public override bool OnAddMarker(AIMarker marker, AISensor sensor) {
            // Needs a visual sensor and an owner carrying an AIBrain. The marker is only stored
            // here; this method does not start moveAction.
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
            // Logs every signal the state receives, including ones it ignores.
            Debug.Log(("Signal: " + name));
            if (((name == "Arrived") 
                        || ((name == "Stop") 
                        || (name == "Blocked")))) {
                brain.SetMarker(null, "Waypoint");
                brain.EndAction(moveAction);
                StartCoroutine(PickNextWaypoint());
            }
        }
        
        public override void OnEnter() {
            AIMarker marker = brain.GetMarker("Waypoint");
            // A waypoint already stored on entry is left in place and no random point is chosen.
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
        
        /// <summary>
        /// Wanders: walks to a point on the nav mesh up to 10 units from the agent. The waypoint is
        /// timed, so it dies when the slot lets it go.
        /// </summary>
        private void PickWaypoint() {
            Vector2 offset = Random.insideUnitCircle * 10f;
            NavMeshHit hit;
            // The offset is applied in the horizontal plane with zero height, then snapped to the
            // nav mesh within 2 units. A miss retries after 0.5 s, with no limit on the number of
            // retries.
            if (!NavMesh.SamplePosition(agent.transform.position + new Vector3(offset.x, 0f, offset.y), out hit, 2f, NavMesh.AllAreas)) {
                StartCoroutine(PickNextWaypoint());
                return;
            }
            // The "Distance" value is set before StartAction, so the move action starts with 0 in
            // place.
            brain.SetMarker(AIMarker.CreateWaypoint(hit.position, 1f), "Waypoint");
            brain.SetVariable<float>("Distance", 0f);
            brain.StartAction(moveAction);
        }
    }
}
