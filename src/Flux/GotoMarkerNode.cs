/*
 * Walks an NPC along its current spline until it stands at the spline point nearest the brain's
 * marker, then clears the marker and fires End. Go decides the direction. If the marker lies
 * behind the facing direction, the NPC first moves the other way, and the walk starts in OnNPCTurn
 * once the controller reports the turn ended. From then on, Update checks each frame and stops
 * once the gap is under 0.1.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Go to Marker", "AI/Old", "0.7 0.7 0.8")]
	public class GotoMarkerNode : Node {
		[InputCommandPort("Go",  "OnGoto")]
		private CommandPort go;
		[OutputCommandPort("End")]
		private CommandPort end;

		[InputDataPort("NPC",   "OnNPC")] 
		private GameObjectPort npcObject;
		public bool run = false;
		
		private BlackTheFall.BaseSplineNPCController _npcController = null; 
		private NPCBrain _brain = null;

		/// <summary>
		/// True while walking toward the marker; Update does nothing otherwise.
		/// </summary>
		private bool _moving = false;
		private bool _interruptTurn = false;
		
		/// <summary>
		/// Detaches the turn handler before dropping the controller, so the old NPC no longer calls
		/// back into a reset node.
		/// </summary>
		protected override void _Reset() {
			_moving = false;
			_interruptTurn = false;
			if (_npcController != null) {
				_npcController.OnEndTurnHandler -= OnNPCTurn;
			}
			_npcController = null;
			_brain = null;
		}
		
		private void OnNPC() {
			if (npcObject.Value) {
				_npcController = npcObject.Value.GetComponent<BlackTheFall.BaseSplineNPCController>();
				_brain = _npcController.GetComponent<NPCBrain>();
			}
		}

		private void OnGoto() {
			// A null marker ignores Go, and nothing is fired.
			NPCGotoMarker marker = _brain.Marker;
			if(marker == null) {
				return;
			}
			
			Vector3 dir = (marker.transform.position - npcObject.Value.transform.position).normalized;
			
			// This is the way the NPC currently faces: the spline tangent at the character's
			// normalised position, flipped by FacingDirection. The position is distance over
			// length, so 5 of 20 gives 0.25.
			Vector3 charDir = _npcController.CurrentSpline.GetTangentToSpline(_npcController.CharDistanceOnSpline / _npcController.CurrentSpline.Length) * (float)_npcController.FacingDirection;
			float dot = Vector3.Dot( charDir, dir );
			
			// A negative dot product means the marker is behind the NPC. The turn handler is
			// removed before being added, so repeated Go keeps one subscription.
			if(dot < 0.0f) {
				// Move in the opposite direction
				_npcController.Move(-_npcController.FacingDirection, 0.0f, false);
				_npcController.OnEndTurnHandler -= OnNPCTurn;
				_npcController.OnEndTurnHandler += OnNPCTurn;
			} else {
				_npcController.Move(_npcController.FacingDirection, 0.0f, run);
	            _moving = true;
		        _interruptTurn = false;
            }
		}

		private void OnNPCTurn() {
			// When an interrupt is flagged, the turn is swallowed once and the handler stays
			// attached for the next turn.
			if(_interruptTurn) {
				_interruptTurn = false;
				return;
			}
			
			// Once the turn completes, the walk proceeds in the new FacingDirection and the
			// handler detaches itself.
			_npcController.Move(_npcController.FacingDirection, 0.0f, run);
            _moving = true;
			_npcController.OnEndTurnHandler -= OnNPCTurn;
		}

		private void Update() {
			if(_moving) {
				NPCGotoMarker marker = _brain.Marker;
				// If the marker vanished mid-walk, the NPC stops and the brain falls back to
				// "Idle" without End firing.
				if(marker == null) {
					_npcController.Move(0.0f, 0.0f, false);
					_moving = false;
					_brain.State = "Idle";
				} else {
					float param = 0.0f;
					// tgt is the spline point nearest the marker, and point is the character's own
					// spline position; their distance is what ends the walk.
					param = _npcController.CurrentSpline.GetClosestPointParam(marker.transform.position, 5, 0.0f, 1.0f, 0.01f);

					Vector3 tgt = _npcController.CurrentSpline.GetPositionOnSpline(param);
					Vector3 point = _npcController.CurrentSpline.GetPositionOnSpline(_npcController.CharDistanceOnSpline / _npcController.CurrentSpline.Length);
					param = Vector3.Magnitude(tgt - point);

					// Within 0.1 units the NPC stops, the marker is cleared with an empty name,
					// and End fires. An interaction marker only logs an error and is cleared the
					// same way.
					if(Vector3.Magnitude(tgt - point) < 0.1) {
						_npcController.Move(0.0f, 0.0f, false);
						if(_brain.Marker.interactionMarker) {
							Debug.LogError("Unsupported!");
						}
						_brain.SetMarker(null, string.Empty);
						_moving = false;

						end.Activate();
					}
				}
			}
		}
	}
}
