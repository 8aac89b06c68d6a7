/*
 * Assigns the configured state name to the NPCBrain found on the NPC port's object whenever Set
 * fires.
 */
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Set brain", "AI/Old", "0.7 0.7 0.8")]
	public class SetBrainStateNode : Node {
		[InputCommandPort("Set",  "OnSetState")]
		private CommandPort set;
		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject;
		
		public string state;
		
		private BlackTheFall.NPCBrain _brain = null;
		
		/// <summary>
		/// Forgets the brain, so after a reset the NPC port must fire again.
		/// </summary>
		protected override void _Reset() {
			_brain = null;
		}
		
		protected override void _Init() {
			// Checked once at init; the value is not rechecked on Set.
			if(state == string.Empty) {
				NodeError("Set brain state has a null state configured!");
			}
		}

		private void OnNPC() {	
			if (npcObject.Value) {
				_brain = npcObject.Value.GetComponent<BlackTheFall.NPCBrain>();
			}
		}
		
		private void OnSetState() {
			// Set is ignored until an NPC with an NPCBrain has been supplied.
			if(_brain) {
				_brain.State = state;
			}
		}
	}
}
