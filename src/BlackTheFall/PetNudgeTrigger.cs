/*
 * Lets the pet nudge the player in one of two modes, chosen by atFold. With atFold set, the pet
 * entering or leaving only toggles the pet controller's nudgePlayerAtFold flag, and the player is
 * ignored. Otherwise the trigger tracks whether the pet and the player are each inside, and
 * whichever arrives second calls the player's OnPetNudge with the pet's position.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class PetNudgeTrigger : MonoBehaviour
    {
        protected bool _petInside = false;
        protected bool _playerInside = false;

        public bool atFold = true;

        void Start() {
            // Register for player death
            GameManager.Instance.PlayerController.OnCharacterDeathHandler -= OnPlayerDeath;
            // Paired with the removal just before it, so this handler is never subscribed twice on
            // the controller.
            GameManager.Instance.PlayerController.OnCharacterDeathHandler += OnPlayerDeath;
        }

        void OnPlayerDeath(CommonCharController controller) {
            // Clears the player flag on death, so a later pet arrival does not nudge a player who
            // may no longer be inside.
            _playerInside = false;
        }

        void OnTriggerEnter(Collider other) {
            if (other.CompareTag("PetTrigger")) {
                if (atFold) {
                    GameManager.Instance.PetController.nudgePlayerAtFold = true;
                }
                else {
                    _petInside = true;

                    if (_playerInside) {
                        GameManager.Instance.PlayerController.OnPetNudge(GameManager.Instance.PetController.transform
                            .position, true);
                    }
                }
            }
            else if (!atFold && other.CompareTag("PlayerTrigger")) {
                _playerInside = true;

                if (_petInside) {
                    GameManager.Instance.PlayerController.OnPetNudge(GameManager.Instance.PetController.transform
                        .position, true);
                }
            }
        }

        void OnTriggerExit(Collider other) {
            if (other.CompareTag("PetTrigger")) {
                if (atFold) {
                    GameManager.Instance.PetController.nudgePlayerAtFold = false;
                }
                else {
                    _petInside = false;
                }
            }
            else if (!atFold && other.CompareTag("PlayerTrigger")) {
                _playerInside = false;
            }
        }
    }
}
