using UnityEngine;

namespace BlackTheFall
{
    /// <summary>
    /// Character sensor that forwards enter and exit of colliders that are not on its own
    /// character's layer.
    /// </summary>
    public class PlayerTrigger : MonoBehaviour
    {
        public delegate void PlayerTriggerEvent(TRIGGER_TYPE triggerType, Collider other);

        public CommonCharController controller;

        // Possible better design: There could be a component that is only aware of falling on player. Other characters
        // could have that component, only if the designers wnat. Also, this to be added completely dynamically if need be.
        public bool killedByFallingChar = true;

        public event PlayerTriggerEvent PlayerTriggerEventHandler;

        void Start() {
            // Only logged; the handlers below dereference controller and will throw if it stays
            // unassigned.
            if (controller == null) {
                Debug.LogError("Character trigger does not have a controller assigned!");
            }
        }

        void Update() {
        }

        void OnTriggerEnter(Collider other) {
            if (PlayerTriggerEventHandler != null) {
                // Skips colliders whose own layer or parent's layer matches the character, so its
                // own parts do not trigger it.
                if (other.gameObject.layer != controller.gameObject.layer) {
                    if (!other.transform.parent || other.transform.parent.gameObject.layer !=
                        controller.gameObject.layer)
                        PlayerTriggerEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, other);
                }
            }
        }

        void OnTriggerExit(Collider other) {
            if (PlayerTriggerEventHandler != null) {
                if (other.gameObject.layer != controller.gameObject.layer) {
                    if (!other.transform.parent || other.transform.parent.gameObject.layer !=
                        controller.gameObject.layer)
                        PlayerTriggerEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, other);
                }
            }
        }
    }
}
