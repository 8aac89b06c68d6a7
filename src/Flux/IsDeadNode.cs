/*
 * Answers Check with Yes or No according to whether the NPC's CommonCharController reports it
 * dead. The controller is cached when the NPC port changes, or resolved on Check when nothing is
 * cached yet.
 */
using System;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Is Dead", "AI", "0.7 0.8 1")]
	public class IsDeadNode : Node {
		[InputCommandPort("Check",  "CheckDead")]
		private CommandPort check;
		[InputDataPort("NPC",   "OnNPC")]
		private GameObjectPort npcObject;
		[OutputCommandPort("Yes")]
		private CommandPort yes;
		[OutputCommandPort("No")]
		private CommandPort no;
		
		BlackTheFall.CommonCharController _controller = null;
		
		private void OnNPC() {
			if (npcObject.Value) {
				_controller = npcObject.Value.GetComponent<BlackTheFall.CommonCharController>();

				// A GameObject without the component throws instead of leaving the node idle.
				if (_controller == null) {
					throw new Exception("IsDeadNode node cannot get the Character component from the provided game object");
				}
			}
		}
		
		private void CheckDead() {
			if (_controller == null) {
				OnNPC();			
			}
			
			// With an empty NPC port, no output fires at all.
			if (_controller == null) {
				return;
			}
			
			if(_controller.IsDead()) {
				yes.Activate();
			} else {
				no.Activate();
			}
		}
	}
}
