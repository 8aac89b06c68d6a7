/*
 * Kills characters that enter the volume, passing deathType as the kind of death. Drowning works
 * differently for the player and the pet: their controller is told it entered and decides for
 * itself, and every player or pet exit is reported back to it.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace BlackTheFall
{
    public class PlayerDeathTrigger : BaseTrigger
    {
        /// <summary>
        /// Values start at 50 and are cast directly to CommonCharController.ANIM_DEATH in
        /// OnTriggerEnter, so their numbers must stay in step with that enum.
        /// </summary>
        public enum DEATH_TRIGGER_TYPE
        {
            Generic = 50,
            Steam,
            Fire,
            Electrocuted,
            Drowned,
            BarbecueField,
            Cut,
            Hit,
            ExitMap
        }

        public bool killNPC;
        public DEATH_TRIGGER_TYPE deathType = DEATH_TRIGGER_TYPE.Generic;
        public bool killPlayer = true;

        /// <summary>
        /// Looks for the controller on the collider's parent, then on its grandparent; returns null
        /// when there is no parent or when neither level has one.
        /// </summary>
        protected CommonCharController _GetCharController(Collider other) {
            if (other.transform.parent) {
                CommonCharController controller = other.transform.parent.GetComponent<CommonCharController>();

                if (!controller && other.transform.parent.parent) {
                    controller = other.transform.parent.parent.GetComponent<CommonCharController>();
                }

                return controller;
            }

            return null;
        }

        void OnTriggerEnter(Collider other) {
            bool otherIsPlayer = other.CompareTag("PlayerTrigger");
            bool otherIsPet = false;

            // A player counts only when killPlayer is set or the type is Drowned, a pet always
            // counts, and an NPC trigger counts only when killNPC is set.
            if (!otherIsPlayer)
                otherIsPet = other.CompareTag("PetTrigger");

            // Next line meant to execute trigger due to player, pet or NPC
            if ((otherIsPlayer && (killPlayer || deathType == DEATH_TRIGGER_TYPE.Drowned))
                || otherIsPet || (other.CompareTag("NPCTrigger") && killNPC)) {
                if (other.transform.parent) {
                    CommonCharController controller = _GetCharController(other);

                    // Controllers that report IsDead are skipped, so a second collider of the same
                    // character entering does not call Die again.
                    if (controller && !controller.IsDead()) {
                        // Notify player or pet to check whether they die
                        if (otherIsPlayer || otherIsPet) {
                            if (deathType == DEATH_TRIGGER_TYPE.Drowned) {
                                controller.OnEnterDeathTrigger(this);
                                return;
                            }
                        }

                        controller.Die((CommonCharController.ANIM_DEATH) deathType);
                    }
                }
            }
        }

        void OnTriggerExit(Collider other) {
            bool otherIsPlayer = other.CompareTag("PlayerTrigger");
            bool otherIsPet = false;

            if (!otherIsPlayer)
                otherIsPet = other.CompareTag("PetTrigger");

            // notify player or pet exiting the death trigger
            if (otherIsPlayer || otherIsPet) {
                CommonCharController controller = _GetCharController(other);

                if (controller)
                    controller.OnExitDeathTrigger(this);
            }
        }
    }
}
