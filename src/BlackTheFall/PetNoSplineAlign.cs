/*
 * While a collider tagged PetTrigger is inside this volume, the pet controller's snapToSpline flag
 * is cleared, and leaving sets it back to true.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PetNoSplineAlign : MonoBehaviour
    {
        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("PetTrigger"))
                GameManager.Instance.PetController.snapToSpline = false;
        }

        void OnTriggerExit(Collider other) {
            if (other.CompareTag("PetTrigger"))
                GameManager.Instance.PetController.snapToSpline = true;
        }
    }
}
