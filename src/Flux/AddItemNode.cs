/*
 * Flux graph node that, on Add, puts the assigned itemObject's GameObject into a character's
 * ItemInventory.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Add Item",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class AddItemNode : Node
	{
		[InputCommandPort("Add", "OnAdd")]
		CommandPort take;
		[InputDataPort("Character", "ParamNotifier")]
		GameObjectPort character;
		public CharacterItem itemObject;

		CommonCharController _controller;

		private void OnAdd()
		{
			// ParamNotifier also runs whenever the Character port receives a value. Add calls it
			// only while nothing is cached yet.
			if(_controller == null)
			{
				ParamNotifier();
			}

			if(_controller != null && itemObject != null)
			{
				_controller.ItemInventory.AddItem(itemObject.gameObject);
			}
		}

		private void ParamNotifier()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
			}
		}
	}	
}
