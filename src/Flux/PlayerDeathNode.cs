/*
 * Fires Out when the player's controller raises its death event. Subscribing at init and
 * unsubscribing on destroy each happen only if GameManager and its PlayerController exist at that
 * moment.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Player Death","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class PlayerDeathNode : Node
    {
		[OutputCommandPort("Out")]
		private CommandPort		output;

		protected override void _Init()
		{
			if(GameManager.Instance && GameManager.Instance.PlayerController)
			{
				// Removing first keeps one subscription if init repeats.
				GameManager.Instance.PlayerController.OnCharacterDeathHandler -= OnPlayerDeath;
				GameManager.Instance.PlayerController.OnCharacterDeathHandler += OnPlayerDeath;
			}
		}

		public void OnPlayerDeath(CommonCharController controller)
		{
			output.Activate();
		}

		public void OnDestroy()
		{
			if(GameManager.Instance && GameManager.Instance.PlayerController)
			{
				GameManager.Instance.PlayerController.OnCharacterDeathHandler -= OnPlayerDeath;
			}
		}
	}
}
