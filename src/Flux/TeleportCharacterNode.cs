/*
 * Places the character on the Character port at the position and rotation of the Target object
 * when Move arrives, then fires Out; nothing fires if either object is missing or the character
 * has no CommonCharController.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Teleport character", "Characters", "0.7 0.7 1")]
	public class TeleportCharacterNode : Node
	{
		public TeleportCharacterNode() : base() {}
		
		[InputCommandPort("Move", "OnMove")]
		private CommandPort  set;
		
		[OutputCommandPort("Out")]
		private CommandPort output;
		
		[InputDataPort("Character", "")]
		private GameObjectPort character;				

		[InputDataPort("Target", "")]
		private GameObjectPort target;						
		
		private CommonCharController _controller;
		
		protected override void _Reset()
		{
			_controller = null;
		}
		
		private void OnMove()
		{						
			if (character.Value)
			{
				_controller = character.Value.GetComponent<CommonCharController>();
				if (_controller && target.Value!=null)
				{
					Transform tfTarget = target.Value.transform;				
					NavCharController navController = _controller as NavCharController;
					// A NavCharController also has its navigation agent moved to the target, after
					// the position is set and before the orientation is set.
					if (navController)
					{
						_controller.SetCharPos(tfTarget.position);					
						navController.MoveNavigationAgent(tfTarget.position, true);
						_controller.SetCharOrientation(tfTarget.rotation);
					}			
					else					
					{
						_controller.SetCharPos(tfTarget.position);
						_controller.SetCharOrientation(tfTarget.rotation);
					}
					
					output.Activate();
				}
			}			
		}		
	}
}
