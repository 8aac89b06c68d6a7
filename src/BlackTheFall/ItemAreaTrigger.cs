/*
 * Lets an item whose object name equals itemName know it is inside this area. SetUsableArea runs
 * on enter and RemoveUsableArea on exit. Only colliders tagged Item that carry a CharacterItem
 * count.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class ItemAreaTrigger : MonoBehaviour {
		public string itemName;
		public GameObject itemActionPlane;

		// Use this for initialization
		void Awake () {

		}

		void OnTriggerEnter(Collider other){
			if (other.CompareTag ("Item")) {
				if (other.name == itemName)
				{
					CharacterItem item = other.GetComponent<CharacterItem>();

					if(item != null)
					{
						item.SetUsableArea(this);
					}
				}
			}
		}

		void OnTriggerExit(Collider other){
			if (other.CompareTag ("Item")) {
				if (other.name == itemName)
				{
					CharacterItem item = other.GetComponent<CharacterItem>();
					
					if(item != null)
					{
						item.RemoveUsableArea(this);
					}
				}
			}
		}
	}
}
