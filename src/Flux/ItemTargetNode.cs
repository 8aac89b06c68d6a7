/*
 * When the NPC port changes, follows the NPC's CommonCharController to its item inventory and
 * looks up the slot named itemName, stopping at the first missing link.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Item target", "AI/Old", "0.7 0.7 0.8")]
	public class ItemTargetNode : Node {
		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject;
		[OutputDataPort("Target", "")]
		private GameObjectPort aimTarget;

		public string itemName;
		
		BlackTheFall.CommonCharController _npcController = null;
		
		private void OnNPC() {
			if (npcObject.Value) {
				_npcController	= npcObject.Value.GetComponent<BlackTheFall.CommonCharController>();
				// Unity's implicit bool check treats a missing or destroyed component as false.
				if(_npcController) {
					ItemInventory item = _npcController.ItemInventory;
					if(item) {
						CharacterItem itemSlot = item.GetItem(itemName);
					}
				}
			}
		}		
	}
}
