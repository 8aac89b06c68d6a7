/*
 * Registers the socket with the inventory in Awake, and points or clears the target of an
 * AnimatedTransform on the same object, doing nothing if that component is absent.
 */
using UnityEngine;

namespace BlackTheFall {
	public class CharacterItemSocket : MonoBehaviour {

		public ItemInventory inventory;
		
		void Awake () {
			inventory.RegisterSocket(this);
		}
		
		public void Connect (GameObject target) {
			AnimatedTransform s = GetComponent<AnimatedTransform>();
			if (s != null) {
				s.targetObject = target;
			}
		}

		public void Disconnect () {
			AnimatedTransform s = GetComponent<AnimatedTransform>();
			if (s != null) {
				s.targetObject = null;
			}
		}
	}

}
