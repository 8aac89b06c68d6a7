/*
 * Runs an interaction that measures how long the player holds Space, capped at holdTime. Setup
 * hooks the player's animation events. While running, the first frame with Space down records the
 * start time, and holding keeps the interact loop going. Releasing Space or reaching holdTime
 * completes the interaction, outputs the elapsed time on Time and clears the player's Interact
 * flag. End fires at most once per sequence, never when cancelled: from an "end" animation event,
 * or else at InteractionEnd. A "cancel" event makes a later horizontal or vertical move cancel the
 * interaction.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Timed interact", "Interact", "0.85 0.85 0.2")]
    public class TimedInteractNode : BaseInteractNode
    {
		[InputCommandPort("Start", "OnStart")]
		private CommandPort start;
		[OutputCommandPort("End")]
		private CommandPort end;
		[OutputDataPort("Time")]
		private DataPort<float> time;

		public bool noWaiting;
		public float holdTime = 3.0f;

		protected bool _interacting;
		protected float _startTime;
		protected bool _completed;
		/// <summary>
		/// Set when the end event arrives, so InteractionEnd does not fire End a second time.
		/// </summary>
		protected bool _endActivated;


        public TimedInteractNode()
        {
		}


		protected override void _Reset()
		{
			base._Reset();

			_interacting = false;
			_completed = false;
			_endActivated = false;
		}


		void OnEndEvent(string param)
		{
			if (param == "end") {
				if (!_cancelled) {
					end.Activate();
				}
				_endActivated = true;
			}
			if (param == "cancel") {
				// Movement cancels only after this event subscribes the check; CheckForCancel
				// removes itself on the first move.
				InputController.InputEventHandler += CheckForCancel;
			}				
		}


		// Setup initial values
		protected override void SetupInteractionSequence()
		{
			base.SetupInteractionSequence();

			// This subscription is removed in InteractionEnd.
			_playerController.ExternalAnimationEventHandler += OnEndEvent;

			_completed = false;
			_endActivated = false;
			_cancelled = false;
		}


		protected override void InteractionRunning()
		{
			// Once completed, this returns until the next SetupInteractionSequence clears the
			// flag.
			if (_completed) {
				return;
			}

			// Wait for player interact key (SPACE) to be pressed
			if (Input.GetKey(KeyCode.Space))
			{
				if (!_interacting) {
					_startTime = Time.time;
					_interacting = true;
				}
				else {

					var delta = Time.time - _startTime;
					// For example, with holdTime 3, holding for 3 seconds completes with Time
					// about 3, and releasing after 1.2 seconds outputs 1.2.
					if (delta >= holdTime) {
						_completed = true;
					}
					else {

						_playerController.InteractLoop = true;
					}
				}
			}
			else {
				// Only a release after a press has started completes the interaction; no input
				// before a press does nothing.
				if (_interacting) {
					_completed = true;
				}
			}

			if (_completed) {
				time.Value = Time.time-_startTime;

				_interacting = false;
				_playerController.Interact = false;
			}
		}


		protected override void InteractionEnd()
		{
			if (!_cancelled && !_endActivated) {
				end.Activate();
			}
			_playerController.ExternalAnimationEventHandler -= OnEndEvent;
		}


		void CheckForCancel(InputController.E_INPUT_EVENTS inputEvent) {
			if (inputEvent == InputController.E_INPUT_EVENTS.HORIZONTAL_MOVE || inputEvent == InputController.E_INPUT_EVENTS.VERTICAL_MOVE) {
				_cancelled = true;

				_playerController.InteractCancel = true;

				InputController.InputEventHandler -= CheckForCancel;
			}
		}
	}
}
