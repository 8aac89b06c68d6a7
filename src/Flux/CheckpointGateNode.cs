/*
 * Drives a gate door as a small state machine. The Open and Close inputs set the state, and Update
 * moves doorBody each frame toward the open, closed or blocked position, firing Stop together with
 * Opened or Closed when it arrives. A trigger volume tracks a pet under the door; while one is
 * recorded, a closing door turns BLOCKED and holds just under the pet's height instead of
 * shutting. _Init must run before Update or the inputs, because it records the closed position
 * from doorBody's current position.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Checkpoint gate", "Actors", "1 0.62 0.226")]
    public class CheckpointGateNode : Node
    {
        /// <summary>
        /// CLOSED is zero and is also set in Init; BLOCKED is only entered on closing when a pet
        /// is under the door.
        /// </summary>
        protected enum E_DOOR_STATES{
            CLOSED = 0,
            OPENED,
            CLOSING,
            OPENING,
            BLOCKED
        }
        
        // VARIABLES

        public GameObject doorBody;

        public float openHeight;

        public float openSpeed = 2.0f;

        public float closeSpeed = 6.0f;

        public GenericTrigger obstacleTrigger;
        
        // INPUTS
         [InputCommandPort("Open", "OnOpen")]
        CommandPort open;

        [InputCommandPort("Close", "OnClose")]
        CommandPort close;
        // OUTPUTS
        [OutputCommandPort("Opening")]
        CommandPort opening;

        [OutputCommandPort("Closing")]
        CommandPort closing;

        [OutputCommandPort("Stop")]
        CommandPort stop;

        [OutputCommandPort("Opened")]
        CommandPort opened;

        [OutputCommandPort("Closed")]
        CommandPort closed;

        protected Vector3 _openPos;
        protected Vector3 _closedPos;
        protected Vector3 _blockedPos;

        protected E_DOOR_STATES _state;

        public float posOffset = 0.1f;
        
        protected PetController _petObstacle;
        
        protected override void _Init() {
            _closedPos = doorBody.transform.position;
            // _openPos lies openHeight units straight above the closed position; for example, a
            // closed y of 2 with openHeight 3 gives an open y of 5.
            _openPos = _closedPos + Vector3.up*openHeight;
            
            _state = E_DOOR_STATES.CLOSED;
            
            // obstacleTrigger is optional. Without it nothing in this class sets _petObstacle, so
            // the door closes fully even with a pet beneath it.
            if (obstacleTrigger != null) {
                obstacleTrigger.OnObjectEnterHandler -= OnObstacleEnter;
                obstacleTrigger.OnObjectEnterHandler += OnObstacleEnter;

                obstacleTrigger.OnObjectExitHandler -= OnObstacleExit;
                obstacleTrigger.OnObjectExitHandler += OnObstacleExit;
            }
        }

        void OnObstacleEnter(GameObject obj) {
            if (obj.CompareTag("PetTrigger")) {
                PlayerTrigger trigger = obj.GetComponent<PlayerTrigger>();
                if (trigger == null) {
                    return;
                }
                
                // Only the first pet is kept, and a second pet entering is ignored. However, any
                // PetTrigger exit clears the slot.
                if (_petObstacle == null) {
                    _petObstacle = trigger.controller as PetController;
                    
                    // Only a closing door switches to BLOCKED; an opening or opened door ignores
                    // the pet.
                    if (_state == E_DOOR_STATES.CLOSING) {
                        _state = E_DOOR_STATES.BLOCKED;
                    }
                }
            }
        }
        
        void OnObstacleExit(GameObject obj) {
            if (obj.CompareTag("PetTrigger")) {
                _petObstacle = null;
                
                // When the pet leaves, a blocked door resumes closing from wherever it stopped.
                if (_state == E_DOOR_STATES.BLOCKED) {
                    _state = E_DOOR_STATES.CLOSING;
                }
            }
        }
        
        void OnOpen() {
            // Open is ignored while the door is opening or opened, so Opening fires once per
            // movement. From CLOSING or BLOCKED, the door reverses upward.
            if (_state != E_DOOR_STATES.OPENED && _state != E_DOOR_STATES.OPENING) {
                _state = E_DOOR_STATES.OPENING;
                opening.Activate();
            }
        }

        void OnClose() {
            // Close acts only on a door that is opening or opened. It fires Closing even when a
            // recorded pet makes the new state BLOCKED.
            if (_state == E_DOOR_STATES.OPENED || _state == E_DOOR_STATES.OPENING) {
                _state = _petObstacle != null ? E_DOOR_STATES.BLOCKED : E_DOOR_STATES.CLOSING;
                closing.Activate();
            }
        }

        void _GetObstacleHeight() {
            if (_petObstacle == null) {
                return;
            }
            
            // This is recomputed on every BLOCKED frame, so the door follows the pet's current
            // height; for example, a height of 1.5 with posOffset 0.1 holds the door 1.4 above the
            // closed position. With no pet recorded, the previous _blockedPos is kept.
            _blockedPos = _closedPos + Vector3.up*(_petObstacle.GetCharHeight() - posOffset);
        }

        void Update() {
            switch(_state) {
                case E_DOOR_STATES.OPENING:
                    // Lerp with factor speed times deltaTime covers a fixed fraction of the
                    // remaining gap each frame, so the door eases in and is treated as arrived
                    // within 0.01. For example, openSpeed 2 at 0.02 s per frame closes 4% of the
                    // gap per frame.
                    Vector3 newPos = Vector3.Lerp(doorBody.transform.position, _openPos, openSpeed*Time.deltaTime);
                    doorBody.transform.position = newPos;

                    if (Vector3.Magnitude(newPos - _openPos) < 0.01f) {
                        _state = E_DOOR_STATES.OPENED;
                        stop.Activate();
                        opened.Activate();
                    }

                    break;

                case E_DOOR_STATES.CLOSING:
                    Vector3 newPos2 = Vector3.Lerp(doorBody.transform.position, _closedPos, closeSpeed*Time.deltaTime);
                    doorBody.transform.position = newPos2;

                    if (Vector3.Magnitude(newPos2 - _closedPos) < 0.01f) {
                        _state = E_DOOR_STATES.CLOSED;
                        stop.Activate();
                        closed.Activate();
                    }

                    break;

                case E_DOOR_STATES.BLOCKED:
                    _GetObstacleHeight();
                    // Stop fires here on every frame the door rests at the blocked position, while
                    // Closed fires only from the CLOSING branch.
                    if (Vector3.Magnitude(doorBody.transform.position - _blockedPos) > 0.01f) {
                        doorBody.transform.position = Vector3.Lerp(doorBody.transform.position, _blockedPos, closeSpeed*Time.deltaTime);
                    }
                    else {
                        stop.Activate();
                    }

                    break;
            }
        }
    }
}
