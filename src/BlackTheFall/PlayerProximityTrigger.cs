/*
 * Classifies what comes near the player by tag and raises PlayerProximityEventHandler with a
 * matching collider type and the other collider's transform. Ledge grabs, NPC triggers and player
 * triggers are reported on both enter and exit, and colliders with any other tag are ignored.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PlayerProximityTrigger : MonoBehaviour
    {
        public delegate void PlayerProximityEvent(TRIGGER_TYPE triggerType, PLAYER_PROXIMITY_COLLIDER colliderType,
            Transform collider);

        /// <summary>
        /// Enter and exit pass the same arguments apart from the trigger type, so a subscriber can
        /// pair the two events by transform.
        /// </summary>
        public event PlayerProximityEvent PlayerProximityEventHandler;

        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("LedgeGrab")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, PLAYER_PROXIMITY_COLLIDER.LEDGE_GRAP,
                        other.transform);
                }
            }
            else if (other.CompareTag("NPCTrigger")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, PLAYER_PROXIMITY_COLLIDER.NPC,
                        other.transform);
                }
            }
            else if (other.CompareTag("PlayerTrigger")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, PLAYER_PROXIMITY_COLLIDER.PLAYER,
                        other.transform);
                }
            }
        }

        /// <summary>
        /// Mirrors OnTriggerEnter with TRIGGER_EXIT, using the same tag order and the same collider
        /// types.
        /// </summary>
        void OnTriggerExit(Collider other) {
            if (other.CompareTag("LedgeGrab")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, PLAYER_PROXIMITY_COLLIDER.LEDGE_GRAP,
                        other.transform);
                }
            }
            else if (other.CompareTag("NPCTrigger")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, PLAYER_PROXIMITY_COLLIDER.NPC,
                        other.transform);
                }
            }
            else if (other.CompareTag("PlayerTrigger")) {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, PLAYER_PROXIMITY_COLLIDER.PLAYER,
                        other.transform);
                }
            }
        }
    }
}
