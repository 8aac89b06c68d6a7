/*
 * Drives a spline character controller from commands. Start moves it with the configured
 * horizontal and vertical input, or straight ahead along its facing direction when forward is set,
 * and Stop sends zero input. The controller is fetched from the character object whenever that
 * port triggers OnChar.
 */
using UnityEngine;

namespace Flux {
	[AddComponentMenu("")]
	[NodeDescription("Move", "AI/Old", "0.7 0.7 0.8")]
	public class MoveNode : Node {
		[InputCommandPort("Start",  "OnStartMove")]
		private CommandPort start;
		[InputCommandPort("Stop",  "OnStopMove")]
		private CommandPort stop;

		[InputCommandPort("Character",  "OnChar")]
		private GameObjectPort charObject;

		/// <summary>
		/// Raw move inputs, passed to Move unchanged when forward is false.
		/// </summary>
		public float horizontal = 0.0f;
		public float vertical = 0.0f;
		/// <summary>
		/// Replaces horizontal and vertical with FacingDirection and zero vertical input.
		/// </summary>
		public bool forward = false;
		public bool run = false;

		BlackTheFall.SplineCharController _charController = null;
		
		private void OnStartMove() {
			// Both commands ignore the request while the character port is empty.
			if (charObject.Value == null) {
				return;
			}

			if(forward) {
				_charController.Move(_charController.FacingDirection, 0.0f, run);
			} else {
				_charController.Move(horizontal, vertical, run);
			}
		}

		private void OnChar() {
			if (charObject.Value) {
				if (charObject.Value) {
					_charController = charObject.Value.GetComponent<BlackTheFall.SplineCharController>();
				}
			}
		}

		private void OnStopMove() {
			if (charObject.Value == null) {
				return;
			}

			// Zero input with run off halts the character.
			_charController.Move(0.0f, 0.0f, false);
		}
	}
}
