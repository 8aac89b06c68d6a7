/*
 * Walks a character through an ordered list of waypoint markers. Each "Arrived" signal advances an
 * index and writes the next marker into the brain's "Waypoint" slot. Movement runs either through
 * moveAction directly or by switching the brain to moveState. With loop set, the index wraps
 * around; without it, the patrol ends after the last waypoint. "Stop" or "Blocked" restarts the
 * move action after a cooldown.
 */
namespace BlackTheFall {
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    
    public class AIStatePatrol : AIState {
        
        public AIAction moveAction;
        
        public AIState moveState;
        
        public System.Collections.Generic.List<AIMarker> waypoints;
        
        public bool loop;
        
        public float cooldownTime = 2;
        
        /// <summary>
        /// -1 means the patrol has not started. For a patrol without loop, a value equal to
        /// waypoints.Count means it has finished.
        /// </summary>
        private int _currentWaypointIdx = -1;
        
        public override void OnSignal(string name) {
            if ((name == "Arrived")) {
                // When this state is not current, the next waypoint is stored but no movement is
                // started.
                SetNextWaypoint((brain.State == this));
            }
            else {
                if (((name == "Stop") 
                            || (name == "Blocked"))) {
                    // Each "Stop" or "Blocked" starts its own cooldown coroutine.
                    StartCoroutine(Cooldown());
                }
            }
        }
        
        private IEnumerator Cooldown() {
            yield return new WaitForSeconds(cooldownTime);
            // Does nothing when there is no moveAction or it is already running again.
            if (moveAction != null && !moveAction.IsRunning) {
                brain.StartAction(moveAction);
            }
        }
        
        public override void OnExit() {
            if ((moveAction != null)) {
                brain.EndAction(moveAction);
                // Coroutines are only stopped when a moveAction exists.
                StopAllCoroutines();
            }
        }
        
        private void SetNextWaypoint(bool startMoving = true) {
            if ((waypoints.Count == 0)) {
                return;
            }
            bool move = false;
            if (loop) {
                int currentIdx = _currentWaypointIdx;
                // Example with 3 waypoints: index 2 becomes (2+1)%3 = 0. With a single waypoint, 0
                // becomes 0 again, so move stays false; only the first step from -1 to 0 moves.
                _currentWaypointIdx = ((_currentWaypointIdx + 1) 
                            % waypoints.Count);
                if ((currentIdx != _currentWaypointIdx)) {
                    move = true;
                }
            }
            else {
                // Example with 3 waypoints: index 2 becomes 3, which equals Count, so the move
                // action ends and the index stays at Count to mark the patrol as finished.
                _currentWaypointIdx = (_currentWaypointIdx + 1);
                if ((_currentWaypointIdx == waypoints.Count)) {
                    if ((moveAction != null)) {
                        brain.EndAction(moveAction);
                    }
                }
                else {
                    move = true;
                }
            }
            if (move) {
                MoveToWaypoint(startMoving);
            }
        }
        
        private void MoveToWaypoint(bool startMoving) {
            // The slot is written even when startMoving is false, so a later OnEnter can resume
            // toward it.
            brain.SetMarker(waypoints[_currentWaypointIdx], "Waypoint");
            if (startMoving) {
                if ((moveAction != null)) {
                    if (!moveAction.IsRunning) {
                        brain.StartAction(moveAction);
                    }
                }
                else {
                    // With no moveAction, the move is handed to moveState, which reads the
                    // Waypoint slot just set.
                    brain.State = moveState;
                }
            }
        }
        
        public override void OnEnter() {
            base.OnEnter();
            // A finished patrol without loop does nothing on re-entry until ResetState sets the
            // index back.
            if ((!loop 
                        && (_currentWaypointIdx == waypoints.Count))) {
                return;
            }
            // With a moveState, each entry advances to the next waypoint. Without one, an
            // unstarted patrol begins at index 0 and a started one resumes the current waypoint.
            if ((bool)(moveState)) {
                SetNextWaypoint();
            }
            else {
                if ((_currentWaypointIdx == -1)) {
                    SetNextWaypoint();
                }
                else {
                    MoveToWaypoint(true);
                }
            }
        }
        
        public override void ResetState(bool force) {
            base.ResetState(true);
            // A forced reset, or a patrol without loop that has one waypoint, goes back to -1, so
            // the next entry starts at the first waypoint again.
            if ((force 
                        || (!loop 
                        && (waypoints.Count == 1)))) {
                _currentWaypointIdx = -1;
            }
        }
    }
}
