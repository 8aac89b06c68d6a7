/*
 * On Take, adds the slot's item object to the inventory of the character on the Character port and
 * marks the slot inactive.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Take Item", "Characters", "0.7 0.7 1")]
	public class TakeItemNode : Node
	{
		public TakeItemNode() : base() {
			
		}
		
		[InputCommandPort("Take", "OnTake")]
		private CommandPort  take;
		
		[InputDataPort("Character", "ParamNotifier")]
		private GameObjectPort character;	
		
		public GenericItemSlot itemSlot;		
		
		private CommonCharController _controller;
		
		private void OnTake()
		{				
			if (_controller==null)
				ParamNotifier();
			
			// The slot changes whenever a controller and a slot item exist; the result of AddItem
			// is not checked.
			if (_controller!=null && itemSlot.item!=null)
			{
				// tell the character to take the item
				_controller.ItemInventory.AddItem(itemSlot.item.gameObject);	
				itemSlot.Activate(false);				
			}			
		}
		
		private void ParamNotifier()
		{
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();
		}		
	}
}
