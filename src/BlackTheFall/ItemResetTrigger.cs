/*
 * Resets the active item slot with the chosen mode when its current item's name equals itemName.
 * It resets on a player trigger entering, and every frame during a player camera transition.
 */
using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
    public class ItemResetTrigger : MonoBehaviour
	{
		public string itemName;
		public CharacterItemSlot.E_ITEM_RESET_MODES mode = CharacterItemSlot.E_ITEM_RESET_MODES.TRIGGER;

		void OnPlayerCamTransitionStart () {
            StartCoroutine(ResetCursorPos());
        }

        void OnPlayerCamTransitionEnd()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// Runs every frame from OnPlayerCamTransitionStart until OnPlayerCamTransitionEnd calls
        /// StopAllCoroutines; it has no exit of its own.
        /// </summary>
        IEnumerator ResetCursorPos()
        {
            while(true)
            {
                if (GameManager.Instance.PlayerController.ActiveItemSlot && GameManager.Instance.PlayerController.ActiveItemSlot.CurrentItem.name == itemName)
                {
                    GameManager.Instance.PlayerController.ActiveItemSlot.Reset(mode);
                }
                yield return null;
            }
        }

		void OnTriggerEnter(Collider other)
		{
			if (other.CompareTag("PlayerTrigger")) 
			{
				// The controller is looked up through the collider's parents rather than on the
				// collider's own object.
				CommonCharController character = Utils.GetClosestParentWithComponent<CommonCharController>(other.transform);
				if (character && character.ActiveItemSlot && character.ActiveItemSlot.CurrentItem.name == itemName) 
				{
					character.ActiveItemSlot.Reset(mode);
				}
			}
		}
	}
}
