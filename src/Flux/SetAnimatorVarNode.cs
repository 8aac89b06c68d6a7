/*
 * Sets the animator parameter named varName on the character on the Character port when Set
 * arrives, taking the value from whichever of the Bool, Int or Float ports is connected.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set Animator Var", "Characters", "0.7 0.7 1")]
	public class SetAnimatorVarNode : Node
	{
		public SetAnimatorVarNode() : base() {}
		
		[InputDataPort("Character", "OnChar")]
		private GameObjectPort character;
		
		[InputCommandPort("Set", "OnSet")]
		private CommandPort  set;

		[InputDataPort("Bool", "")]
		private DataPort<bool>  boolVar;	
		
		[InputDataPort("Int", "")]
		private DataPort<int>  intVar;			
				
		[InputDataPort("Float", "")]
		private DataPort<float>  floatVar;		

		public string varName;
		
		private CommonCharController _controller;
		
		protected override void _Reset()
		{
			_controller = null;
		}
		
		private void OnChar()
		{				
			if (character.Value)
				_controller = character.Value.GetComponent<CommonCharController>();						
		}
		
		private void OnSet()
		{		
			if (!_controller)
				OnChar();
			
			if (_controller)
			{
				// Only the first connected port is applied, in the order bool, int, float: with
				// Int and Float both connected only SetInteger runs, and with none connected
				// nothing is set.
				if (boolVar.Connected)
				{
					_controller.animator.SetBool( varName, boolVar.Value);
				}
				else if (intVar.Connected)
				{
					_controller.animator.SetInteger( varName, intVar.Value);
				}
				else if (floatVar.Connected)
				{
					_controller.animator.SetFloat( varName, floatVar.Value);
				}
			}		
		}
	}
}
