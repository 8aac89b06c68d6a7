/*
 * Flux graph node that, on Set, adds distanceChange to a character's CurrFallDistance, so a
 * negative value shortens it.
 */
using UnityEngine;
using BlackTheFall;


namespace Flux
{
	[NodeDescription("Change fall distance",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class ChangeFallDistance : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Set", "OnSet")]
		CommandPort set;
		public float distanceChange;
		CommonCharController _controller;
		
		#region implemented abstract members of Node
		
		protected override void _Reset ()
		{
			_controller = null;
		}
		
		#endregion
		
		private void OnChar()
		{
			if(character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
			}
		}
		
		private void OnSet()
		{
			if(!_controller)
			{
				OnChar();
			}
			if(_controller)
			{
				// The change accumulates: firing Set twice with distanceChange 2 raises
				// CurrFallDistance by 4.
				_controller.CurrFallDistance = _controller.CurrFallDistance + distanceChange; 
			}
		}
	}
}
