/*
 * Flux graph node that turns one emotional state of a character on or off. Enable and Disable both
 * go through _SetState, which fetches the CommonCharController if needed and calls
 * SetEmotionalState with the state, the on/off flag and changeSpeed.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Emotional state",
	                 "Characters",
	                 "0.7 0.7 1",
	                 null,
	                 null)]
	[AddComponentMenu("")]
	public class CharEmotionalState : Node
	{
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		[InputCommandPort("Enable", "OnEnableState")]
		CommandPort on;
		[InputCommandPort("Disable", "OnDisableState")]
		CommandPort off;
		public CommonCharController.E_EMOTIONAL_STATE state;
		public float changeSpeed;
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
	
		private void OnEnableState()
		{
			_SetState(true);
		}
		
		private void OnDisableState()
		{
			_SetState(false);
		}

		private void _SetState(bool val)
		{
			// Under Unity's object comparison, a destroyed controller also counts as null here and
			// is fetched again.
			if(_controller == null)
			{
				OnChar();
			}
			if(_controller)
			{
				_controller.SetEmotionalState(state, val, changeSpeed);
			}
		}
	}
}
