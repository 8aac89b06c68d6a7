/*
 * While the player's trigger is inside, small-box climbing is turned off for the direction set in
 * playerDir, and it is turned back on when the trigger leaves.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PlayerNoSmallBox : MonoBehaviour
    {
        public MOVING_DIRECTION playerDir = MOVING_DIRECTION.RIGHT;

        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("PlayerTrigger")) {
                // Any value other than RIGHT selects the left flag.
                if (playerDir == MOVING_DIRECTION.RIGHT) {
                    GameManager.Instance.PlayerController.allowSmallBoxClimbRight = false;
                }
                else {
                    GameManager.Instance.PlayerController.allowSmallBoxClimbLeft = false;
                }
            }
        }

        void OnTriggerExit(Collider other) {
            if (other.CompareTag("PlayerTrigger")) {
                if (playerDir == MOVING_DIRECTION.RIGHT) {
                    // Exit always sets the flag to true, even if it was already false before the
                    // player entered.
                    GameManager.Instance.PlayerController.allowSmallBoxClimbRight = true;
                }
                else {
                    GameManager.Instance.PlayerController.allowSmallBoxClimbLeft = true;
                }
            }
        }
    }
}
