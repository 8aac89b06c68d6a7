///
///	NPCSelectMarker - this is the marker that shows the player the NPC can be selected.
///						intention is to have it as a mini flashing goto-marker on top of 
///						the NPC.
///

using UnityEngine;

namespace BlackTheFall
{
	public class NPCSelectMarker : MonoBehaviour
	{
		public CommonCharController npc = null;
		
		// Use this for initialization
		void Start ()
		{
		}
		
		// Update is called once per frame
		void Update ()
		{
			// Spins at 30 degrees per second, independent of frame rate.
			this.transform.Rotate(Vector3.up, 30.0f * Time.deltaTime);
			
		}
	}
}
