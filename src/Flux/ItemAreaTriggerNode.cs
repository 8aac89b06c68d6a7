/*
 * Declares four input commands for player and NPC on and off, each bound by name to a handler
 * method, and at init reports a node error when no ItemAreaTrigger is assigned.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Item area trigger","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class ItemAreaTriggerNode : Node
    {
		public ItemAreaTrigger	trigger;

        /// <summary>
        /// The second attribute argument names the method invoked when this input fires.
        /// </summary>
        [InputCommandPort("Player on", "PlayerOn")]
        private CommandPort		playerOn;
        [InputCommandPort("Player off", "PlayerOff")]
        private CommandPort		playerOff;
        [InputCommandPort("NPC on", "NPCOn")]
        private CommandPort		npcOn;
        [InputCommandPort("NPC off", "NPCOff")]
        private CommandPort		npcOff;

		protected override void _Init()
		{
			if(trigger == null)
			{
				NodeError("ItemAreaTriggerNode has no trigger!");
			}
		}

		private void PlayerOn()
		{
		}

		private void PlayerOff()
		{
		}

		private void NPCOn()
		{
		}

		private void NPCOff()
		{
		}
	}
}
