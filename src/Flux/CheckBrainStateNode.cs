/*
 * Watches an NPCBrain's state changes and fires Enter when the brain enters the configured state
 * and Exit when it leaves it. The brain comes from the NPC port, and OnNPC moves the state-change
 * subscription from the old brain to the new one.
 */
using System;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Check Brain", "AI/Old", "0.7 0.7 0.8")]
	public class CheckBrainStateNode : Node {
		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject; 

		[OutputCommandPort("Enter")]
		private CommandPort active;
		[OutputCommandPort("Exit")]
		private CommandPort inactive;

		public string state;
		
		private BlackTheFall.NPCBrain _brain = null;
		
		private void OnSetState (string brainState) {
			// An empty configured state disables both outputs.
			if(state != string.Empty) {
				if (brainState == state) {
					active.Activate();
				} else {
					// Exit needs the brain's PrevState to equal the configured state, so a change
					// between two other states fires nothing. For example, with state "Patrol",
					// receiving "Idle" while PrevState is "Patrol" fires Exit.
					if (_brain.PrevState == state) {
						inactive.Activate();
					}
				}
			}
		}
		
		private void OnNPC() {
			if (npcObject.Value) {
				if (_brain != null) {
					_brain.OnSetStateHandler -= OnSetState;
				}
				_brain	= npcObject.Value.GetComponent<BlackTheFall.NPCBrain>();
				// Throwing here leaves the node subscribed to no brain, since the old one was
				// already detached above.
				if (_brain == null) {
					throw new Exception("CheckBrain node cannot get the NPCBrain component from the provided game object");
				}
				// The previous brain's subscription is removed above, so the handler fires
				// once per change.
				_brain.OnSetStateHandler += OnSetState;
			}
		}
	}
}
