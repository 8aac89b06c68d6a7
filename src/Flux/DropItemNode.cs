/*
 * On Drop, removes the item named itemName from the inventory of the character on the Character
 * port and fires Out.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Drop Item", "Characters", "0.7 0.7 1")]
	public class DropItemNode : Node
	{
		public DropItemNode() : base() {

		}
		
		[InputCommandPort("Drop", "OnDrop")]
		private CommandPort  drop;
		
		[OutputCommandPort("Out")]
		private CommandPort output;
		
		[InputDataPort("Character", "ParamNotifier")]
		private GameObjectPort character;	

		public string itemName;

		private CommonCharController _controller;
		
		private void OnDrop()
		{				
			// The controller is resolved lazily here, and again by the port callback whenever
			// Character changes.
			if (_controller==null)
				ParamNotifier();
			
			// An empty name skips the drop and Out stays silent; otherwise Out fires whatever
			// DropItem returns.
			if (_controller!=null && itemName!=string.Empty)
			{				
				_controller.ItemInventory.DropItem(itemName);	
				output.Activate();
			}				
		}
		
		private void ParamNotifier()
		{
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();
		}		
	}
}
