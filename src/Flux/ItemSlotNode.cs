/*
 * Links a GenericItemSlot to a character's inventory. Interact moves the slot's item between the
 * two: an active slot gives it to a character that lacks it and turns inactive, and an inactive
 * slot takes it back from a character that holds it and turns active. Activate and Deactivate
 * force the slot state without touching any inventory, and every change fires Active or Inactive.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Item Slot", "Characters", "0.7 0.7 1")]
	public class ItemSlotNode : Node
	{
		public ItemSlotNode() : base() {

		}
		
		[InputCommandPort("Activate", "OnActivate")]
		private CommandPort  activate;
		
		[InputCommandPort("Deactivate", "OnDeactivate")]
		private CommandPort  deactivate;
		
		[InputCommandPort("Interact", "OnInteract")]
		private CommandPort  interact;

		[InputDataPort("Character", "ParamNotifier")]
		private GameObjectPort character;	

		[OutputCommandPort("Active")]
		private CommandPort active;
		
		[OutputCommandPort("Inactive")]
		private CommandPort inactive;
		
		public GenericItemSlot itemSlot;		
			
		private CommonCharController _controller;
		
		private void OnInteract()
		{				
			// The controller is looked up on first use and whenever the Character port changes.
			if (_controller==null)
				ParamNotifier();
			
			if (_controller!=null && itemSlot.itemAsset!=null)
			{
				if (itemSlot.IsActive)
				{
					// we wanna put the item
					CharacterItem item = _controller.ItemInventory.GetItem(itemSlot.itemAsset.name);				
					// A character that already carries an item of that name gets nothing, and the
					// slot keeps its state.
					if (item==null)
					{
						_controller.ItemInventory.AddItem(itemSlot.itemAsset);	
						itemSlot.Activate(false);
						inactive.Activate();
					}				
				}
				else
				{					
					// want we want to take the item
					CharacterItem item = _controller.ItemInventory.GetItem(itemSlot.itemAsset.name);				
					if (item!=null)
					{
						_controller.ItemInventory.DropItem(itemSlot.itemAsset.name);	
						itemSlot.Activate(true);
						active.Activate();
					}				
				}
			}			
		}
		
		private void OnActivate()
		{
			itemSlot.Activate(true);
			active.Activate();
		}
		
		private void OnDeactivate()
		{
			itemSlot.Activate(false);			
			inactive.Activate();
		}
		
		private void ParamNotifier()
		{
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();
		}		
	}
}
