/*
 * Forwards a PlayerSwitchTrigger's player enter and exit events to Enter and Exit. Init removes
 * before adding, so repeated init keeps one subscription, and reports a node error when no trigger
 * is assigned.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Player trigger","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class PlayerTriggerNode : Node
    {
		public PlayerSwitchTrigger	trigger;

		[OutputCommandPort("Enter")]
		private CommandPort			enter;
		[OutputCommandPort("Exit")]
		private CommandPort			exit;

		protected override void _Init()
		{
			if(trigger != null)
			{
				trigger.OnPlayerEnterHandler -= OnPlayerEnter;
				trigger.OnPlayerEnterHandler += OnPlayerEnter;
				trigger.OnPlayerExitHandler -= OnPlayerExit;
				trigger.OnPlayerExitHandler += OnPlayerExit;
			}
			else
			{
				NodeError("PlayerTriggerNode has no trigger!");
			}
		}

		private void OnPlayerEnter()
		{
			enter.Activate();
		}

		private void OnPlayerExit()
		{
			exit.Activate();
		}
	}
}
