/*
 * Reports interest points near the player. Colliders tagged InterestPoint or on the
 * DesignatorTargets layer raise PlayerProximityEventHandler on enter and exit, always with the
 * INTEREST_POINT type and the other collider's transform.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PlayerLargeProximityTrigger : MonoBehaviour
    {
        public delegate void PlayerProximityEvent(TRIGGER_TYPE triggerType,
            PLAYER_LARGE_PROXIMITY_COLLIDER colliderType, Transform collider);

        public event PlayerProximityEvent PlayerProximityEventHandler;

        int _designatorTargetLayer;

        void Start() {
            // NameToLayer returns -1 when no layer has that name; in that case no object passes
            // the layer test, and only the tag counts.
            _designatorTargetLayer = LayerMask.NameToLayer("DesignatorTargets");
        }

        void Update() {
        }

        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("InterestPoint") || other.gameObject.layer == _designatorTargetLayer)
            {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_ENTER,
                        PLAYER_LARGE_PROXIMITY_COLLIDER.INTEREST_POINT, other.transform);
                }
            }
        }

        void OnTriggerExit(Collider other) {
            if (other.CompareTag("InterestPoint") || other.gameObject.layer == _designatorTargetLayer)
            {
                if (PlayerProximityEventHandler != null) {
                    PlayerProximityEventHandler(TRIGGER_TYPE.TRIGGER_EXIT,
                        PLAYER_LARGE_PROXIMITY_COLLIDER.INTEREST_POINT, other.transform);
                }
            }
        }
    }
}
