/*
 * On Put, removes the slot's item, matched by name, from the inventory of the character on the
 * Character port and marks the slot active.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Put Item", "Characters", "0.7 0.7 1")]
	public class PutItemNode : Node
	{
		public PutItemNode() : base() {

		}
		
		[InputCommandPort("Put", "OnPut")]
		private CommandPort  put;

		[InputDataPort("Character", "ParamNotifier")]
		private GameObjectPort character;	

		public GenericItemSlot itemSlot;		
			
		private CommonCharController _controller;
		
		private void OnPut()
		{				
			if (_controller==null)
				ParamNotifier();
			
			if (_controller!=null && itemSlot.item!=null)
			{
				// drop (remove) the item from the inventory
				if (_controller.ItemInventory.DropItem(itemSlot.item.name))
				{
					itemSlot.Activate(true);	
				}
			}			
		}
		
		private void ParamNotifier()
		{
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();
		}		
	}
}
