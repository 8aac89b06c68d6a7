/*
 * When a player trigger enters, its controller's SelectionChild is cleared; a collider with that
 * tag but no PlayerTrigger component is ignored.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class SelectedNPCResetTrigger : MonoBehaviour
    {
        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("PlayerTrigger")) {
                PlayerTrigger trigger = other.GetComponent<PlayerTrigger>();
                if (trigger) {
                    trigger.controller.SelectionChild = null;
                }
            }
        }
    }
}
