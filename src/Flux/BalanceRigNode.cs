/*
 * Moves two linked platforms like a balance scale, according to the weight resting on each one.
 * Player and object enter or exit commands add or remove weight on the platform chosen by the
 * Platform port. A player counts 2 and an object counts 1. After each change, _Evaluate works out
 * which side is heavier. When that tilt changes, Update interpolates both platforms from where
 * they are to the marker positions for the new state over `time` seconds. The weight array is
 * allocated only in _Reset, so _Reset must have run before any enter or exit command arrives.
 */
using UnityEngine;
using System;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Balance Rig", "Physics", "0.8 0.62 1")]
    public class BalanceRigNode : Node
    {
        [InputCommandPort("Player in", "OnPlayerEnter")]
        private CommandPort playerEnter;
        [InputCommandPort("Player out", "OnPlayerExit")]
        private CommandPort playerExit;
        [InputCommandPort("Obj in", "OnObjectEnter")]
        private CommandPort objectEnter;
		[InputCommandPort("Obj out", "OnObjectExit")]
		private CommandPort objectExit;
		[InputDataPort("Object")]
		private GameObjectPort activeObject;
		[InputDataPort("Platform")]
		private DataPort<int> activePlatform;
		
		/// <summary>
		/// Duration in seconds of each platform move, timed with Time.time from the moment the tilt
		/// state changes.
		/// </summary>
		public float time = 0;

		/// <summary>
		/// Accumulated weight per platform: index 0 is platform A and index 1 is platform B.
		/// </summary>
		float[] weight;

		/// <summary>
		/// True while a move is in progress; Update moves the platforms only while this is set.
		/// </summary>
		bool _balancing = false;
		bool _update = false;
		/// <summary>
		/// Start positions are captured at each state change, so a move interrupted halfway
		/// continues from where the platforms are instead of jumping.
		/// </summary>
		Vector3 _srcA;
		Vector3 _destA;
		Vector3 _srcB;
		Vector3 _destB;
		
		float _startTime;

		/// <summary>
		/// Last evaluated tilt sign: -1, 0 or 1. It starts at 0 after reset, which matches the idle
		/// pose.
		/// </summary>
		int _state;

		/// <summary>
		/// Only these two objects are moved; the idle, up and down objects below serve only as
		/// target positions.
		/// </summary>
		public GameObject platformA;
		public GameObject platformB;

		public GameObject idleA;
		public GameObject upA;
		public GameObject downA;

		public GameObject idleB;
		public GameObject upB;
		public GameObject downB;


        public BalanceRigNode()
        {
		}


		// Callbacks

		void OnPlayerEnter() {
			// The index check guards the two-element weight array; any other value throws before
			// any weight changes.
			if (activePlatform.Value != 0 && activePlatform.Value != 1) {
				throw new System.Exception("Invalid value for Balance platform port! Should be 0 or 1");
			}
			// Exit subtracts the same amount, so a matching enter and exit pair cancels out.
			weight[activePlatform.Value] += 2.0f;
			_Evaluate();
		}


		void OnPlayerExit() {
			if (activePlatform.Value != 0 && activePlatform.Value != 1) {
				throw new System.Exception("Invalid value for Balance platform port! Should be 0 or 1");
			}
			weight[activePlatform.Value] -= 2.0f;
			_Evaluate();
		}


		void OnObjectEnter() {
			if (activePlatform.Value != 0 && activePlatform.Value != 1) {
				throw new System.Exception("Invalid value for Balance platform port! Should be 0 or 1");
			}
			weight[activePlatform.Value] += 1.0f;
			_Evaluate();
		}


		void OnObjectExit() {
			if (activePlatform.Value != 0 && activePlatform.Value != 1) {
				throw new System.Exception("Invalid value for Balance platform port! Should be 0 or 1");
			}
			weight[activePlatform.Value] -= 1.0f;
			_Evaluate();
		}


		// Reset
		protected override void _Reset()
		{
			weight = new float[2];
			_balancing = false;
			_update = false;
			_state = 0;
		}


		// Update
		void Update() {
			if (_balancing) {

				// For example, with time 2 and 0.5 seconds elapsed, t is 0.25 and each platform is
				// a quarter of the way to its target.
				var delta = (Time.time-_startTime);
				// A time of zero or less jumps straight to the end; the delta >= time check
				// still ends the move on the first frame.
				var norm = time > 0 ? delta/time : 1.0f;
				var t = Mathf.Clamp(norm, 0.0f, 1.0f);

				platformA.transform.position = Vector3.Lerp(_srcA, _destA, t);
				platformB.transform.position = Vector3.Lerp(_srcB, _destB, t);

				// The clamp on t keeps the final frame exactly at the destination, even when delta
				// overshoots the duration.
				if (delta >= time) {
					_balancing = false;
				}
			}
		}


		void _Evaluate() {
			// The sign of B minus A gives -1 when A is heavier, 1 when B is heavier and 0 when
			// they are equal. For example, a player on A (2) and an object on B (1) gives 1 - 2 =
			// -1, so A goes down and B goes up.
			var state = System.Math.Sign(weight[1] - weight[0]);

			// Only a change of sign starts a new move, so adding more weight to the side that is
			// already heavier does nothing.
			if (state != _state) {
				_srcA = platformA.transform.position;
				_srcB = platformB.transform.position;

				_state = state;
				_startTime = Time.time;
				switch (_state) {
					case -1:
						_destA = downA.transform.position;
						_destB = upB.transform.position;
						break;

					case 0:
						_destA = idleA.transform.position;
						_destB = idleB.transform.position;
						break;

					case 1:
						_destA = upA.transform.position;
						_destB = downB.transform.position;
						break;
				}
				_balancing = true;
			}
		}
	}
}
