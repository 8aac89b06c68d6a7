/*
 * Base for character items: the Activate, Use, Show, Hide, socket and targeting members are
 * virtual no-ops for subclasses to override. It tracks the ItemAreaTrigger areas the item is
 * inside, in insertion order, and picks which area's action plane is current. Adding an area skips
 * duplicates and selects its plane; removing one falls back to the most recently added remaining
 * area's plane, or to null when none are left. Non-null planes are ignored while action planes are
 * turned off.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace BlackTheFall {
	public class CharacterItem : MonoBehaviour {
		
		[HideInInspector]
		public CharacterItemSlot currentSlot;
		
		public bool _isActive;

		/// <summary>
		/// Created lazily by SetUsableArea.
		/// </summary>
		protected List<ItemAreaTrigger> _usableAreas;
		protected GameObject _actionPlane;
		protected bool _usingActionPlanes = true;

		public virtual void Activate(bool value, bool silent = false) {}
		public virtual void Use() {}

		public virtual System.Type GetUsageSlotType () { return null; }

		public virtual void ConnectSockets() {
		}

		public virtual void DisconnectSockets() { }

		public virtual void Show(){ }
		public virtual void Hide(){ }
		public virtual void Reset() { }

		public virtual void SetActionPlane(GameObject apObject) {

			//if apObject is a real action plane object and we are not using action planes (i.e. in cover)
			//just skip the assignment
			if ( apObject != null && ! _usingActionPlanes) {
				return;
			}

			_actionPlane = apObject;
		}

		public virtual void UseActionPlanes(bool value) {
			if ( ! value) {
				SetActionPlane(null);
			}
			_usingActionPlanes = value;
		}

		public virtual void UseMarker(bool state, string tag = "") { }

		public void SetUsableArea(ItemAreaTrigger itemArea) {
			if (_usableAreas == null) { _usableAreas = new List<ItemAreaTrigger>(); }
			if ( ! HasUsableArea(itemArea)) { 
				_usableAreas.Add(itemArea);
			}
			SetActionPlane(itemArea.itemActionPlane);
		}

		public bool HasUsableArea(ItemAreaTrigger itemArea) {
			return ! (_usableAreas.IndexOf(itemArea) == -1);
		}

		public void RemoveUsableArea(ItemAreaTrigger itemArea) {
			_usableAreas.Remove(itemArea);
			if (_usableAreas.Count == 0) {
				SetActionPlane(null);
			} else {
				// The last list entry is the most recently added area still present.
				SetActionPlane(_usableAreas[_usableAreas.Count-1].itemActionPlane);
			}
		}

		public virtual bool GetHitTarget(out Vector3 targetPos) { targetPos = Vector3.zero; return false; }
		public virtual Collider ValidCollider { get { return null; } set { } }
		public virtual Collider FocusCollider { get { return null; } set { } }
		public virtual Collider TraceCollider(Vector3 target) { return null; }

		public virtual bool IsSelecting { get { return false; } }
		public virtual bool HasWarning { get { return false; } }

	}

}
