/*
 * Opens and closes a HintMessage by setting its IsOpen flag through Show and Hide command ports.
 * Reset closes it, and init raises a node error when no message is assigned.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Hint message", "Interact", "0.85 0.85 0.2")]
	public class HintMessageNode : Node
	{
		[InputCommandPort("Show", "OnShow")]
		CommandPort show;
		[InputCommandPort("Hide", "OnHide")]
		CommandPort hide;
		
		public HintMessage message;
		
		void OnShow()
		{
			message.IsOpen = true;
		}
		
		void OnHide()
		{
			message.IsOpen = false;
		}
		
		protected override void _Reset()
		{
			message.IsOpen = false;
		}
		
		protected override void _Init()
		{
			if(!message)
			{
				NodeError("HintMessage does not have a message object assigned!");
			}
		}
	}
}
