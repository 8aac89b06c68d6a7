/*
 * Relays a GenericTrigger's enter and exit events for objects tagged NPCTrigger to Enter and Exit,
 * putting the NPC's controller object into the NPC port first. Init adds the tag as a filter on
 * the trigger; the Enable and Disable inputs gate relaying, and reset restores the inspector
 * value.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [NodeDescription("NPC trigger","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class NPCTriggerNode : Node
    {
		public GenericTrigger	trigger;

		public bool				active = true;

        [InputCommandPort("Enable", "OnActivate")]
        private CommandPort		enable;
        [InputCommandPort("Disable", "OnDeactivate")]
        private CommandPort		disable;

        [OutputCommandPort("Enter")]
        private CommandPort		enter;
        [OutputCommandPort("Exit")]
        private CommandPort		exit;

        [OutputDataPort("NPC")]
        private GameObjectPort	npcObject;

		/// <summary>
		/// Set only by _Reset and the inputs; before either runs it holds false.
		/// </summary>
		private bool			_active;

		protected override void _Init()
		{
			if(trigger != null)
			{
				trigger.OnObjectEnterHandler -= OnObjectEnter;
				trigger.OnObjectEnterHandler += OnObjectEnter;
				trigger.OnObjectExitHandler -= OnObjectExit;
				trigger.OnObjectExitHandler += OnObjectExit;
				trigger.AddFilterTag("NPCTrigger");
			}
			else
			{
				NodeError("NPCTriggerNode has no trigger!");
			}
		}

		protected override void _Reset()
		{
			_active = active;
		}

		private void OnActivate()
		{
			_active = true;
		}

		private void OnDeactivate()
		{
			_active = false;
		}

		private void OnObjectEnter(GameObject obj)
		{
			if(!_active)
				return;
			if(obj.CompareTag("NPCTrigger"))
			{
				// The port carries the controller's object, not the trigger object; without a
				// PlayerTrigger or its controller the event is dropped.
				PlayerTrigger	playerTrigger = obj.GetComponent<PlayerTrigger>();
				if(playerTrigger && playerTrigger.controller)
				{
					npcObject.Value = playerTrigger.controller.gameObject;
					enter.Activate();
				}
			}
		}

		private void OnObjectExit(GameObject obj)
		{
			if(!_active)
				return;
			if(obj.CompareTag("NPCTrigger"))
			{
				PlayerTrigger playerTrigger = obj.GetComponent<PlayerTrigger>();
				if(playerTrigger && playerTrigger.controller)
				{
					npcObject.Value = playerTrigger.controller.gameObject;
					exit.Activate();
				}
			}
		}
	}
}
