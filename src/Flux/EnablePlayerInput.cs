/*
 * Turns player input on or off through GameManager.Instance.PlayerController, either all of it or
 * the single channel chosen by the input field; nothing happens when there is no player
 * controller.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Enable player input", "Characters", "0.7 0.7 1")]
	public class EnablePlayerInput : Node
	{
		public EnablePlayerInput() : base() {

		}
		
		[InputCommandPort("Enable", "OnEnableNode")]
		private CommandPort on;
		
		[InputCommandPort("Disable", "OnDisableNode")]
		private CommandPort off;

		public SplineCharController.PLAYER_INPUT input = SplineCharController.PLAYER_INPUT.ALL;
		
		protected override void _Reset()
		{

		}
		
		private void OnEnableNode()
		{
			if (GameManager.Instance.PlayerController)
			{
				// ALL is sent as mask 0; any other channel becomes a single bit, so an enum value
				// of 2 gives mask 1 << 2 = 4.
				if (input==SplineCharController.PLAYER_INPUT.ALL)
				{
					GameManager.Instance.PlayerController.EnablePlayerInput(true, 0);			
				}
				else
				{
					GameManager.Instance.PlayerController.EnablePlayerInput(true, 1 << (int)input);			
				}
			}
		}
		
		private void OnDisableNode()
		{
			if (GameManager.Instance.PlayerController)
			{
				if (input==SplineCharController.PLAYER_INPUT.ALL)
				{
					// interrupt interactions on total disable
					GameManager.Instance.PlayerController.EnablePlayerInput(false, 0);				
					// Only a full disable interrupts item use; disabling a single channel leaves
					// it running.
					GameManager.Instance.PlayerController.InterruptItem = true;
				}
				else
				{
					GameManager.Instance.PlayerController.EnablePlayerInput(false, 1 << (int)input);
				}
			}		
		}		
	}
}
