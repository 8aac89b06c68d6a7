/*
 * Switches a named item in an NPC's inventory on or off. The NPC arrives on the NPC data port,
 * whose change handler caches its CommonCharController. On and Off then look up the item slot by
 * itemName and call Activate with true or false.
 */
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Activate Item", "AI/Old", "0.7 0.7 0.8")]
	public class ActivateItemNode : Node {
		[InputCommandPort("On",  "OnActivateItem")]
		private CommandPort on;
		[InputCommandPort("Off", "OnDeactivateItem")]
		private CommandPort off;
		[InputDataPort("NPC", "OnNPC")] 
		private GameObjectPort npcObject;		

		public string itemName;
		
		/// <summary>
		/// Cached by OnNPC; stays null until an NPC with the component is supplied.
		/// </summary>
		BlackTheFall.CommonCharController	_npcController = null;
		
		private void OnNPC() {
			// An empty port leaves the previously cached controller in place.
			if (npcObject.Value) {
				_npcController	= npcObject.Value.GetComponent<BlackTheFall.CommonCharController>();
			}
		}
		
		private void OnActivateItem() {
			// Without a controller the command is ignored; the node has no outputs to report it.
			if (_npcController == null) {
				return;
			}

			BlackTheFall.ItemInventory item = _npcController.ItemInventory;
			if(item) {
                // The slot is looked up on every command, so a changed itemName takes effect on
                // the next On or Off. A missing inventory or item does nothing.
                BlackTheFall.CharacterItem itemSlot = item.GetItem(itemName);
                if(itemSlot) {
                    itemSlot.Activate(true);
                }
            }
		}
		
		private void OnDeactivateItem() {
			if (_npcController == null) {
				return;
			}

			BlackTheFall.ItemInventory item = _npcController.ItemInventory;
			if(item) {
                BlackTheFall.CharacterItem itemSlot = item.GetItem(itemName);
                if(itemSlot) {
                    itemSlot.Activate(false);
                }
            }
		}
	}
}
