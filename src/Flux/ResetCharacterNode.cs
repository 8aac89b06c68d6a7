/*
 * Fires Reset each time the assigned ResetCharacter raises its reset event, without passing the
 * controller on. Init subscribes once and reports a node error when no target is set.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Reset Character","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class ResetCharacterNode : Node
    {
		public ResetCharacter target;

		[OutputCommandPort("Reset")]
		private CommandPort		reset;

		protected override void _Init()
		{
			if(target != null)
			{
				target.OnResetCharacterHandler -= OnResetEvent;
				target.OnResetCharacterHandler += OnResetEvent;
			}
			else
			{
				NodeError("Reset Character Node has no trigger!");
			}
		}

		private void OnResetEvent(CommonCharController controller)
		{
			reset.Activate();
		}
	}
}
