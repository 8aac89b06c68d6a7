/*
 * Forwards every trigger enter and exit on this collider to PlayerCollisionEventHandler
 * subscribers, with no tag filtering, passing the other collider; with no subscribers the message
 * is dropped.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PlayerCollisionTrigger : MonoBehaviour
    {
        public delegate void PlayerCollisionEvent(TRIGGER_TYPE triggerType, Collider collider);

        public event PlayerCollisionEvent PlayerCollisionEventHandler;

        void OnTriggerEnter(Collider other) {
            if (PlayerCollisionEventHandler != null) {
                PlayerCollisionEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, other);
            }
        }

        void OnTriggerExit(Collider other) {
            if (PlayerCollisionEventHandler != null) {
                PlayerCollisionEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, other);
            }
        }
    }
}
