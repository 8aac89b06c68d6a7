/*
 * Lets a graph switch a checkpoint's IsActive flag through the Enable and Disable inputs; init
 * reports a node error when no checkpoint is assigned.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Context checkpoint","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class ContextualCheckpointNode : Node
    {
		public PlayerCheckpoint		checkpoint;

        /// <summary>
        /// The second attribute argument names the method run when this input is activated.
        /// </summary>
        [InputCommandPort("Enable", "OnActivate")]
        private CommandPort		enable;
        [InputCommandPort("Disable", "OnDeactivate")]
        private CommandPort		disable;

		protected override void _Init()
		{
			if(checkpoint == null)
			{
				NodeError("ContextualCheckpointNode has no checkpoint!");
			}
		}

		private void OnActivate()
		{
			checkpoint.IsActive = true;
		}

		private void OnDeactivate()
		{
			checkpoint.IsActive = false;
		}
	}
}
