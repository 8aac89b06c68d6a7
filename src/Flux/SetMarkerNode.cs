/*
 * Sets or clears the goto marker on an NPC's brain, the marker that Go to Marker later reads
 * through _brain.Marker, and fires End when the change was made. The brain is taken from the NPC's
 * CommonCharController when the NPC port fires.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Set marker", "AI/Old", "0.7 0.7 0.8")]
	public class SetMarkerNode : Node {
		[InputCommandPort("Set",  "OnSet")]
		private CommandPort set;
		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject;
		[InputDataPort("Marker", "")]
		private GameObjectPort markerObject;
		[OutputCommandPort("End")]
		private CommandPort end;

		private BlackTheFall.CommonCharController _npcController = null; 
		
		private NPCBrain _brain = null;
		
		protected override void _Reset() {
			_npcController = null; 
			_brain = null;
		}
		
		private void OnNPC() {		
			if (npcObject.Value) {
				_npcController = npcObject.Value.GetComponent<BlackTheFall.CommonCharController>();
				// The brain is read from the controller's own GameObject.
				_brain = _npcController.GetComponent<NPCBrain>();
			}
		}		
		
		private void OnSet() {		
			
			// Without a brain nothing happens, and End does not fire.
			if (_brain == null) {
				return;
			}
			
			// An empty Marker port clears the marker and still fires End.
			if (markerObject.Value == null) {
				_brain.SetMarker(null, string.Empty);
			} else {
                NPCGotoMarker marker = markerObject.Value.GetComponent<NPCGotoMarker>();
                // An object without NPCGotoMarker aborts silently, leaving the current marker in
                // place and skipping End.
                if (marker == null) {
                    return;
                }
                _brain.SetMarker(marker, string.Empty);
			}

            end.Activate();
		}
	}
}
