/*
 * Links a zone trigger to its character controller and logs an error at start when none is
 * assigned.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PlayerZoneTrigger : MonoBehaviour
    {
        public CommonCharController controller;

        void Start() {
            if (controller == null) {
                Debug.LogError("Character trigger does not have a controller assigned!");
            }
        }
    }
}
