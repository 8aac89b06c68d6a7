/*
 * Fires AfterReset each time the assigned checkpoint raises its after-reset event; with no
 * checkpoint assigned, nothing is subscribed and this output never fires.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [NodeDescription("Checkpoint Reset","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class CheckpointResetNode : Node
    {
        [OutputCommandPort("AfterReset")]
        private CommandPort	afterReset;

		public PlayerCheckpoint	checkpoint;

		protected override void _Init()
		{
			if(checkpoint != null)
			{
				// Removing first keeps one subscription if init repeats.
				checkpoint.OnAfterResetHandler -= OnAfterReset;
				checkpoint.OnAfterResetHandler += OnAfterReset;
			}
		}

		private void OnAfterReset()
		{
			afterReset.Activate();
		}
	}
}
