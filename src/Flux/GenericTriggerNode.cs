/*
 * Relays a GenericTrigger's enter and exit events to Enter and Exit, putting the object into the
 * Object port first. Events pass only while the node is active, and only for objects matching
 * useTag and useObject when those are set. Init also registers the same filters on the trigger
 * itself; init and reset restore the active state from the inspector field.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Generic trigger","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    [AttachToObject(typeof(GenericTrigger))]
    public class GenericTriggerNode : Node
    {
		public GenericTrigger	trigger;
		public string			useTag;
		public GameObject		useObject;

		/// <summary>
		/// Inspector start value; _active holds the runtime state changed by the Enable and Disable
		/// inputs.
		/// </summary>
		public bool				active = true;

        [InputCommandPort("Enable", "OnActivate")]
        private CommandPort		enable;
        [InputCommandPort("Disable", "OnDeactivate")]
        private CommandPort		disable;

        [OutputCommandPort("Enter")]
        private CommandPort		enter;
        [OutputCommandPort("Exit")]
        private CommandPort		exit;

        [OutputDataPort("Object")]
        private GameObjectPort	obj;

		private bool			_active;

		protected override void _Init()
		{
			if(trigger != null)
			{
				trigger.OnObjectEnterHandler -= OnObjectEnter;
				trigger.OnObjectEnterHandler += OnObjectEnter;
				trigger.OnObjectExitHandler -= OnObjectExit;
				trigger.OnObjectExitHandler += OnObjectExit;
				// An empty tag means no tag filter.
				if(useTag != string.Empty)
				{
					trigger.AddFilterTag(useTag);
				}
				if(useObject != null)
				{
					trigger.AddFilterObject(useObject);
				}
			}
			else
			{
				NodeError("GenericTriggerNode has no trigger!");
			}
			_active = active;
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
			// Filters are checked again here, so only matching objects reach the outputs.
			if(useTag != string.Empty && !obj.CompareTag(useTag))
				return;
			if(useObject != null && obj != useObject)
				return;

			// The data port is set before activation so nodes run from Enter can read the object.
			this.obj.Value = obj;
			enter.Activate();
		}

		private void OnObjectExit(GameObject obj)
		{
			if(!_active)
				return;
			if(useTag != string.Empty && !obj.CompareTag(useTag))
				return;
			if(useObject != null && obj != useObject)
				return;

			this.obj.Value = obj;
			exit.Activate();
		}
	}
}
