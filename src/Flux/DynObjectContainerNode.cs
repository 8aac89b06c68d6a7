/*
 * Holds a row of dynamic objects lined up at a snap point. Add registers the Object port's object,
 * removes its Rigidbody and MeshCollider, and marks it idle. Only the newest object is left
 * interactable. When a held object raises its activate event, the container takes it out, gives it
 * the reset marker, and sends it on the Object output with the Active command. The new last object
 * then becomes interactable. Update re-places the remaining objects every frame along snapPos's
 * forward axis.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Dyn container", "Physics", "0.8 0.62 1")]
	public class DynObjectContainerNode : Node
    {
		[InputCommandPort("Add", "OnAddObject")]
		private CommandPort add;
		[InputDataPort("Object")]
		private GameObjectPort addObject;
		[OutputCommandPort("Active")]
		private CommandPort active;
		[OutputDataPort("Object")]
		private GameObjectPort activeObject;

		/// <summary>
		/// Distance between consecutive held objects along snapPos's forward axis.
		/// </summary>
		public float spacing;
		public GameObject snapPos;
		public GameObject resetPos;

		/// <summary>
		/// Created in _Init and cleared in _Reset. The last entry is the one left interactable.
		/// </summary>
		List<DynamicObject> _objects;


        public DynObjectContainerNode()
        {
		}


		void OnAddObject() {
			var dynObj = addObject.Value.GetComponent<DynamicObject>();
			if (dynObj == null) {
				throw new System.Exception("Dynamic object container cannot add object: Dynamic object component not found!");
			}
			// Duplicate adds are ignored, so the activate handler is never subscribed twice for
			// one object.
			if (_objects.IndexOf(dynObj) == -1) {
				_objects.Add(dynObj);
				// resetPos stays null while the object is held and is set to the container's
				// marker when the object leaves. DynamicObjectNode then moves it to that marker
				// instead of firing End.
				dynObj.resetPos = null;

				dynObj.Interactable = true;
				if (_objects.Count > 1) {
					_objects[_objects.Count-2].Interactable = false;
				}
				dynObj.Idle = true;
				dynObj.OnActivateEventHandler += OnActivateObject;

				// The physics components are removed so Update can place the object directly;
				// DynamicObjectNode adds them again when it enables the object.
				var rb = addObject.Value.GetComponent<Rigidbody>();
				if (rb != null) {
					GameObject.Destroy(rb);
				}

				var mc = addObject.Value.GetComponent<MeshCollider>();
				if (mc) {
					GameObject.Destroy(mc);
				}
			}
		}


		void OnActivateObject(DynamicObject dynObject) {
			var index = _objects.IndexOf(dynObject);
			if (index != -1) {
				// The handler is unsubscribed before removal, so later activate events from this
				// object no longer reach the container.
				dynObject.OnActivateEventHandler -= OnActivateObject;
				dynObject.resetPos = resetPos;

				_objects.Remove(dynObject);

				activeObject.Value = dynObject.gameObject;
				active.Activate();

				if (_objects.Count > 0) {
					_objects[_objects.Count-1].Interactable = true;
				}
			}
		}


		void OnRemoveObject() {
			var dynObj = addObject.Value.GetComponent<DynamicObject>();
			if (dynObj == null) {
				throw new System.Exception("Dynamic object container cannot remove object: Dynamic object component not found!");
			}
			// Idle objects are kept; only a non-idle object is removed from the list.
			if (dynObj.Idle) {
				return;
			}

			_objects.Remove(dynObj);
		}


		// Reset
		protected override void _Init()
		{
			_objects = new List<DynamicObject>();
		}

		protected override void _Reset()
		{
			_objects.Clear();
		}


		// Update
		void Update() {
			for (var i=0; i<_objects.Count; i++) {
				var obj = _objects[i].gameObject;
				// The list index sets the offset. For example, with spacing 0.5, the object at
				// index 2 sits 1.0 unit ahead of snapPos. Removing an object moves every later one
				// down one slot.
				obj.transform.position = snapPos.transform.position + snapPos.transform.forward * spacing * i;
			}
		}
	}
}
