/*
 * Sets CurrFallDistance of the character on the Character port to zero when Set arrives.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Reset fall distance", "Characters", "0.7 0.7 1")]
	public class ResetFallDistance : Node
	{
		public ResetFallDistance() : base() {}
		
		[InputDataPort("Character", "OnChar")]
		private GameObjectPort character;
		
		[InputCommandPort("Set", "OnSet")]
		private CommandPort  set;

		private CommonCharController _controller;
		
		protected override void _Reset()
		{
			// Clearing the cache makes the next Set look up the controller again from the port.
			_controller = null;
		}
		
		private void OnChar()
		{				
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();						
		}
		
		private void OnSet()
		{		
			// An object without a CommonCharController leaves nothing to reset, and Set does
			// nothing.
			if (!_controller)
				OnChar();
			
			if (_controller)
			{
				_controller.CurrFallDistance = 0;
			}		
		}
	}
}
