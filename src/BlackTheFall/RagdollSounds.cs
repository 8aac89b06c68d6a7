/*
 * Plays a ragdoll impact sound through the nearest parent character's sound component on each
 * collision, and does nothing when no such parent or sound component exists.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class RagdollSounds : MonoBehaviour
    {
        protected CommonCharController _charController;

        void Start() {
            _charController = Utils.GetClosestParentWithComponent<CommonCharController>(transform);
        }

        void OnCollisionEnter(Collision collision) {
            if (_charController == null) return;

            if (_charController.CharSounds) {
                _charController.CharSounds.PlayRagdollSound(transform, collision);
            }
        }
    }
}
