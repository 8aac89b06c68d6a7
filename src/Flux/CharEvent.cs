/*
 * Flux graph node that fires its On output whenever a character raises CharEventCallbackHandler
 * with the chosen m_event value. It subscribes to the controller in m_character on reset, moves
 * its subscription when the Character port supplies another character, and unsubscribes on
 * destroy.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Character event",
					 "Characters",
					 "0.7 0.7 1",
					 null,
					 null)]
	[AddComponentMenu("")]
	public class CharEvent : Node
	{
		[OutputCommandPort("On")]
		CommandPort eventTriggered;
		[InputDataPort("Character", "OnChar")]
		GameObjectPort character;
		public CommonCharController m_character;
		public CommonCharController.E_CHAR_EVENT_CALLBACK m_event;
		CommonCharController _controller;

		#region Serialization callbacks
		
		/// <summary>
		/// Unsubscribing first keeps a reset from adding a second handler to the same controller,
		/// which would fire On twice per event.
		/// </summary>
		protected override void _Reset ()
		{
			if(_controller)
			{
				_controller.CharEventCallbackHandler -= _CharEventCallback;
			}
			_SetCharacter(m_character);
		}

		protected void _SetCharacter(CommonCharController c)
		{
			_controller = c;
			if(_controller)
			{
				_controller.CharEventCallbackHandler += _CharEventCallback;
			}
		}

		/// <summary>
		/// A character without a CommonCharController unsubscribes the old one and leaves
		/// _controller null.
		/// </summary>
		private void OnChar()
		{
			if(character.Value)
			{
				if(_controller)
				{
					_controller.CharEventCallbackHandler -= _CharEventCallback;
				}
				_SetCharacter(character.Value.GetComponent<CommonCharController>());
			}
		}
		#endregion

		private void _CharEventCallback(CommonCharController.E_CHAR_EVENT_CALLBACK callback)
		{
			if(m_event == callback)
			{
				eventTriggered.Activate();
			}
		}

		public void OnDestroy()
		{
			if(_controller)
			{
				_controller.CharEventCallbackHandler -= _CharEventCallback;
			}
		}
	}
}
