/*
 * Deactivates the GameObject of any collider that enters, with no tag check.
 */
using UnityEngine;

public class ObjectDisableTrigger : MonoBehaviour
{
    void OnTriggerEnter(Collider other) {
        other.gameObject.SetActive(false);
    }
}
