/*
 * Holds an NPC's CommonCharController, taken from the NPC port, and a flag that Check raises.
 * Update tests the flag together with the controller each frame.
 */
using BlackTheFall;
using UnityEngine;


namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("NPC Interact", "AI/Old", "0.7 0.7 0.8")]
	public class NPCInteractNode : Node {
		[InputCommandPort("Check",  "OnInteractCheck")]
		private CommandPort check;
		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject;
		[OutputCommandPort("Interact")]
		private CommandPort interact;

		public string siteName;

		private BlackTheFall.CommonCharController _npcController = null; 

		/// <summary>
		/// Set by Check and cleared only by _Reset.
		/// </summary>
		bool _checkSite = false;

		/// <summary>
		/// Reset drops both the flag and the cached controller, so a fresh NPC must arrive before
		/// the node acts again.
		/// </summary>
		protected override void _Reset() {
			_checkSite = false;
			_npcController = null;
		}
		
		private void OnNPC() {		
			if (npcObject.Value) {
				_npcController = npcObject.Value.GetComponent<BlackTheFall.CommonCharController>();
			}
		}

		private void OnInteractCheck() {		
			_checkSite = true;
		}

		private void Update() {
			if(_checkSite && _npcController) {
			
			}
		}
	}
}
