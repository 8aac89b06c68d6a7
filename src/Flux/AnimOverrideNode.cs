/*
 * Flux graph node that, on Set, assigns the configured AnimatorOverrideController to a character's
 * CommonCharController. The controller is cached when the Character port fires, fetched on demand
 * by Set if missing, and forgotten by _Reset.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Anim override",
	                 "Characters",
	                 "0.7 0.7 1",
	                 null,
	                 null)]
	[AddComponentMenu("")]
	public class AnimOverrideNode : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Set", "OnSet")]
		CommandPort set;
		public AnimatorOverrideController animOverride;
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
			// Fetching here lets Set still work after _Reset has cleared the cache while the port
			// keeps its value.
			if(_controller == null)
			{
				OnChar();
			}
			if(_controller)
			{
				_controller.AssignAnimatorOverride(animOverride);
			}
		}		
	}
}
