/*
 * Relays a GotoTargetCollider's events to outputs: the start and end of an interaction fire Start
 * and Return with the character's object in the Character port, and a character entering or
 * leaving fires Player in and Player out. The Enable and Disable inputs set the collider's
 * activeInteraction flag.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Interact trigger","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class InteractTriggerNode : Node
    {
		public GotoTargetCollider	trigger;

        [OutputCommandPort("Start")]
        private CommandPort		onTarget;
        [OutputCommandPort("Return")]
        private CommandPort		onSpline;

        [OutputDataPort("Character")]
        private GameObjectPort	character;

        [InputCommandPort("Enable", "OnEnableTrigger")]
        private CommandPort		enable;
        [InputCommandPort("Disable", "OnDisableTrigger")]
        private CommandPort		disable;

        [OutputCommandPort("Player in")]
        private CommandPort		onPlayerEnter;
        [OutputCommandPort("Player out")]
        private CommandPort		onPlayerExit;

		protected override void _Init()
		{
			if(trigger != null)
			{
				trigger.OnStartInteractEvent += OnTarget;
				trigger.OnEndInteractEvent += OnSpline;
				trigger.OnCharacterEnterEvent += OnPlayerEnterTrigger;
				trigger.OnCharacterExitEvent += OnPlayerExitTrigger;
			}
			else
			{
				NodeError("InteractTriggerNode has no trigger!");
			}
		}

		private void OnPlayerEnterTrigger(CommonCharController controller)
		{
			// Enter and exit fire regardless of the controller and leave the Character port
			// unchanged.
			onPlayerEnter.Activate();
		}

		private void OnPlayerExitTrigger(CommonCharController controller)
		{
			onPlayerExit.Activate();
		}

		private void OnTarget(CommonCharController controller)
		{
			// With no controller, neither the port nor the output is touched.
			if(controller)
			{
				character.Value = controller.gameObject;
				onTarget.Activate();
			}
		}

		private void OnSpline(CommonCharController controller)
		{
			if(controller)
			{
				character.Value = controller.gameObject;
				onSpline.Activate();
			}
		}

		private void OnEnableTrigger()
		{
			trigger.activeInteraction = true;
		}

		private void OnDisableTrigger()
		{
			trigger.activeInteraction = false;
		}
	}
}
