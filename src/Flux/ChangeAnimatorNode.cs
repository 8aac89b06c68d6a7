/*
 * Flux graph node that, on Set, swaps a character's RuntimeAnimatorController through its
 * CommonCharController's AssignAnimatorController.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Animator change",
	                 "Characters",
	                 "0.7 0.7 1")]
	[AddComponentMenu("")]
	public class ChangeAnimatorNode : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Set", "OnSet")]
		CommandPort set;
		public RuntimeAnimatorController animator;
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
			// Set refetches the controller from the Character port when none is cached, as after
			// _Reset or when the port has not yet fired.
			if(_controller == null)
			{
				OnChar();
			}
			if(_controller)
			{
				_controller.AssignAnimatorController(animator);
			}
		}		
	}
}
