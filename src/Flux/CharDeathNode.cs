/*
 * Relays a character's death event to the Out port. The watched controller is set to npcCharacter
 * on each reset and replaced when the Character port changes. Every switch unsubscribes from the
 * old controller first, and OnDestroy unsubscribes at the end, so at most one controller calls
 * back.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Character Death", "Events", "1 0.84 0.62")]
	public class CharDeathNode : Node
	{
	
		[OutputCommandPort("Out")]	
		private CommandPort output;

		[InputDataPort("Character", "OnCharacter")]
		private GameObjectPort character;
		
		public CommonCharController npcCharacter;
		
		private CommonCharController _currController;		
		
		public CharDeathNode() : base() {}
		
		protected override void _Reset()
		{
			if (_currController!=null)
			{
				_currController.OnCharacterDeathHandler -= OnCharDeath;
			}
			
			_currController = npcCharacter;
			
			AttachEvent();
		}
		
		private void AttachEvent()
		{
			if (_currController)
			{				
				// Removing before adding means a repeated attach cannot subscribe twice, which
				// would fire Out twice for one death.
				_currController.OnCharacterDeathHandler -= OnCharDeath;
				_currController.OnCharacterDeathHandler += OnCharDeath;
			}
		}
		
		private void OnCharacter()
		{
			if (_currController)
			{				
				_currController.OnCharacterDeathHandler -= OnCharDeath;
			}

			// With no object on the port, the old controller stays cached but is no longer
			// subscribed.
			if (character.Value!=null)
			{			
				_currController = character.Value.GetComponent<CommonCharController>();				
				AttachEvent();
			}
		}		
		
		public void OnCharDeath(CommonCharController controller)
		{			
			output.Activate();
		}		
		
		public void OnDestroy()
		{
			if (_currController)
			{				
				_currController.OnCharacterDeathHandler -= OnCharDeath;
			}
		}
	}
}
