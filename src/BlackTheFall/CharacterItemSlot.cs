/*
 * Base slot that binds one CharacterItem to a CommonCharController and registers itself with the
 * ItemInventory in Awake, throwing if no controller is set. A controller tagged "NPC" turns off
 * input handling. Assigning CurrentItem detaches the old item (disconnects sockets, hides it,
 * disables it, clears its slot) before attaching the new one in the reverse order. IsActive
 * forwards changes to the item and refuses activation while interrupted; SetInterrupt saves the
 * prior state and forces the slot off.
 */
using UnityEngine;
using System;

namespace BlackTheFall {
	public class CharacterItemSlot : MonoBehaviour {

		public CommonCharController controller;
		public ItemInventory inventory;

		public bool autoActivateItem = true;

		protected CharacterItem _currentItem;
		protected bool _isActive;
		protected bool _useMouse;
		protected bool _interrupted;
		protected bool _activeOnInterrupt;
		protected bool _resumeAfterInterrupt;
		protected bool _useInput;
		protected bool _autoDisable = true;

		public CharacterItem CurrentItem {
			get { return _currentItem; }
			set {
				//unassigning item
				if (_currentItem != value) {
					if (_currentItem != null) {
						_currentItem.DisconnectSockets();
						_currentItem.Hide();
						_currentItem.enabled = false;
						_currentItem.currentSlot = null;
					}
					//reassigning item
					if (value != null) {
						value.enabled = true; //enable object too
						value.Show();
						value.currentSlot = this;
						value.ConnectSockets();
					}
					_currentItem = value;
				}
			}
		}

		public bool IsActive {
			get { return _isActive; }
			set {
				if (value != _isActive) {
					// While interrupted, only deactivation passes through.
					if (value && _interrupted) { return ; }
					_isActive = value;
					//only automatically send activation to item if autoactivation is true with true values
					if (autoActivateItem || !_isActive) {
						_currentItem.Activate(_isActive);
					}
				}
			}
		}

		void Awake () {

			if (controller == null) {
				throw new Exception("The character item does not have the controller configured!");
			}
			_isActive = false;
			_interrupted = false;
			_activeOnInterrupt = false;
			_resumeAfterInterrupt = false;

			_currentItem = null;

			_useInput = true;
			if (controller.CompareTag("NPC")) { _useInput = false; }

			inventory.RegisterSlot(this);
		}
		
		public virtual void Activate(bool value) {
			IsActive = value;
		}
		
		
		public virtual void Use(bool value) {
			// Player slots can only use an item while active; slots without input can use it at
			// any time.
			if (_useInput && ! IsActive) { return ; }
			_currentItem.Use();
		}
		
		
		public void SetInterrupt(bool value) {
			if (value) {
				_interrupted = true;
				//store actual activation state, regardeless its current usability state
				_activeOnInterrupt = _isActive;
				//just interrupt the item to any possible action, regardeless if item was on or off
				IsActive = false;
			} else {
				_interrupted = false;
				_activeOnInterrupt = false;
			}
		}
		
		public virtual void Reset(E_ITEM_RESET_MODES mode) {
			// POSITION leaves everything unchanged; FULL also clears the interrupt, and both FULL
			// and TRIGGER reset the current item.
			if (mode == E_ITEM_RESET_MODES.POSITION) { return ; }
			if (mode == E_ITEM_RESET_MODES.FULL) {
				_interrupted = false;
			}
			if (_currentItem != null) {
				_currentItem.Reset();
			}
		}

		public enum E_ITEM_RESET_MODES {
			FULL,
			TRIGGER,
			POSITION
		}
	}

}
