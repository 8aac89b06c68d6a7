/*
 * While enabled, feeds inputValue to the player controller every frame as keyboard input on the
 * horizontal or vertical axis. Reset enables the node when a player controller exists. Disable
 * stops the feed and resets the controller's input.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Simulate player input", "Characters", "0.7 0.7 1")]
	public class SimulatePlayerInputNode : Node
	{
		public SimulatePlayerInputNode() : base() {

		}
		
		[InputCommandPort("Enable", "OnEnableNode")]
		private CommandPort on;
		
		[InputCommandPort("Disable", "OnDisableNode")]
		private CommandPort off;

		public float inputValue = 0f;

		public SplineCharController.PLAYER_INPUT inputType = SplineCharController.PLAYER_INPUT.HORIZONTAL;

		protected bool _enabled;
		
		protected override void _Reset()
		{
			OnEnableNode();
		}
		
		private void OnEnableNode()
		{			
			if (GameManager.Instance.PlayerController)
			{				
				_enabled = true;
			}	
		}
		
		private void OnDisableNode()
		{
			if (_enabled)
			{
				_enabled = false;
				if (GameManager.Instance.PlayerController)
				{
					GameManager.Instance.PlayerController.ResetInput(false);
				}
			}		
		}		
		
		private void Update()
		{
			if (_enabled)
			{
				switch(inputType)
				{
				case SplineCharController.PLAYER_INPUT.HORIZONTAL:
					bool gamepad = false;
					// Values beyond ±1 are shifted by whole units back into range and flagged as
					// gamepad input, so 2.5 becomes 0.5 and -1.3 becomes -0.3. The field itself is
					// rewritten, so later frames send the shifted value with the flag off.
					if (inputValue<-1f)
					{
						gamepad = true;
						while (inputValue<-1f)
							inputValue+=1;
					}
					else if (inputValue>1f)
					{
						gamepad = true;
						while (inputValue>1f)
							inputValue-=1;					
					}
					GameManager.Instance.PlayerController.HorizontalInputEventHandler(inputValue, INPUT_TYPE.KEYBOARD, gamepad);
					break;
				case SplineCharController.PLAYER_INPUT.VERTICAL:
					GameManager.Instance.PlayerController.VerticalInputEventHandler(inputValue, INPUT_TYPE.KEYBOARD);
					break;				
				}
			}
		}		
	}
}
