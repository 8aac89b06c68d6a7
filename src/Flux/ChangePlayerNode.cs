/*
 * Flux graph node that, on Set, makes the given character's BlackController the GameManager's
 * PlayerController.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Change player",
	                 "Characters",
	                 "0.7 0.7 1",
	                 null,
	                 null)]
	[AddComponentMenu("")]
	public class ChangePlayerNode : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Set", "OnSet")]
		CommandPort set;
		BlackController _controller;

		#region implemented abstract members of Node

		protected override void _Init () {
		}
		
		protected override void _Reset ()
		{
		}

		#endregion
		
		private void OnChar()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<BlackController>();
			}
		}
		
		private void OnSet()
		{
			// The cached BlackController is cleared nowhere, because _Init and _Reset are empty. A
			// character without a BlackController leaves the player unchanged.
			if(!_controller)
			{
				OnChar();
			}
			if(_controller)
			{
				GameManager.Instance.PlayerController = _controller;
			}
		}
	}
}
