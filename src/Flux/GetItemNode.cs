/*
 * Looks up itemName in the inventory of the character on the Character port, puts the found item's
 * GameObject on the Item port and fires Out. The Get command and any change of the Character port
 * both run the same lookup.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get item", "Characters", "0.7 0.7 1")]
	public class GetItemNode : Node
	{
		public GetItemNode() : base() {

		}
		
		[InputCommandPort("Get", "OnGet")]
		private CommandPort  getItem;
		
		[OutputCommandPort("Out")]
		private CommandPort output;
		
		[InputDataPort("Character", "OnChar")]
		private GameObjectPort character;	

		[OutputDataPort("Item", "")]
		private GameObjectPort itemObject;

		public string itemName;
		
		private CommonCharController _controller;
		
		private void _GetItem()
		{			
			if (character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
				if (_controller)
				{
					ItemInventory inventory = _controller.ItemInventory;
					if (inventory!=null)
					{						
						CharacterItem item = inventory.GetItem(itemName);						
						if (item)
						{
							// Set before Out fires so the next node reads this item; when no item
							// is found, neither Item nor Out changes.
							itemObject.Value = item.gameObject;	
							output.Activate();
						}						
					}
				}
			}			
		}
		
		private void OnGet()
		{				
			_GetItem();				
		}
		
		private void OnChar()
		{
			_GetItem();
		}		
	}
}
