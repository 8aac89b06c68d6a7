/*
 * Listens to one InputController event chosen by inputEvent, writes the scaled value to the Value
 * port and fires Positive, Negative or Zero when the input's sign changes. Input is handled only
 * after On and until Off; reset leaves it off. Handlers are subscribed on reset and removed on
 * destroy.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[NodeDescription("Input Event","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class InputEventNode : Node
    {
		public enum INPUT_EVENT
		{
			HorizontalInput,
			HorizontatInputWithShift,
			VerticalInput,
		}

        [OutputCommandPort("Positive")]
        private CommandPort		positive;
        [OutputCommandPort("Negative")]
        private CommandPort		negative;
        [OutputCommandPort("Zero")]
        private CommandPort		zero;

        [InputCommandPort("On", "OnActivate")]
        private CommandPort		on;
        [InputCommandPort("Off", "OnDeactivate")]
        private CommandPort		off;

        [OutputDataPort("Value")]
        private DataPort<float>	value;

		public INPUT_EVENT		inputEvent;
		/// <summary>
		/// Last event type subscribed; compared with inputEvent so handlers are rebuilt only when
		/// the selection changes.
		/// </summary>
		private INPUT_EVENT		_prevInputEvent;
		/// <summary>
		/// Last raw input whose sign was reported.
		/// </summary>
		private float			_prevInput;

		public float			multiplier = 1.0f;

        private bool _active = true;

		protected override void _Reset()
		{
			// Picking a type different from inputEvent forces _UpdateInputHandlers to resubscribe
			// on every reset.
			if(inputEvent == INPUT_EVENT.HorizontalInput)
				_prevInputEvent = INPUT_EVENT.VerticalInput;
			else
				_prevInputEvent = INPUT_EVENT.HorizontalInput;
			_UpdateInputHandlers();
			_active = false;
			_prevInput = 0.0f;
		}

		public void OnDestroy()
		{
			_RemoveHandlers();
		}

		protected void HorizontalInputEvent(float input, INPUT_TYPE inputType, bool isShiftPressed = false)
		{
			if (_active)
			{
				float val = input * multiplier;

                // The Value port is written only when the scaled value changes.
                if (value.Value != val)
                    value.Value = val;
				_UpdateInputChange(input);
			}
		}

		protected void HorizontalInputWithShiftEvent(float input, INPUT_TYPE inputType, bool isShiftPressed = false)
		{
			if (_active)
			{
				float val = input * multiplier;

				// Shift doubles the scaled value, e.g. input 0.5 with multiplier 1 gives 1.0.
				if (isShiftPressed)
					val *= 2.0f;

                if (value.Value != val)
                    value.Value = val;
				// Sign detection uses the raw input, not the scaled value.
				_UpdateInputChange(input);
			}
		}

		protected void _UpdateInputChange(float input)
		{
			// Fires only on a change where the sign crosses or touches zero: 0.3 to 0.7 gives a
			// positive product and nothing fires; 0.3 to -0.2 fires Negative; 0.3 to 0 fires Zero;
			// 0 to 0.5 fires Positive. _prevInput is updated only here.
			if((_prevInput != input) && (_prevInput * input <= 0.0f))
			{
				if(input > 0.0f)
					positive.Activate();
				else if(input < 0.0f)
					negative.Activate();
				else
					zero.Activate();
				_prevInput = input;
			}
		}

		protected void VerticalInputEvent(float input, INPUT_TYPE inputType)
		{
			if (_active)
			{
				float val = input * multiplier;

                if (value.Value != val)
                    value.Value = val;
				_UpdateInputChange(input);
			}
		}

		protected void _RemoveHandlers()
		{
			// Removes every handler this node could have added, so switching type leaves no old
			// subscription.
			InputController.VerticalInputEventHandler -= VerticalInputEvent;
			InputController.VerticalInputEventHandler2 -= VerticalInputEvent;
			InputController.HorizontalInputEventHandler -= HorizontalInputEvent;
			InputController.HorizontalInputEventHandler -= HorizontalInputWithShiftEvent;
		}

		protected void _UpdateInputHandlers()
		{
			if(_prevInputEvent != inputEvent)
			{
				_prevInputEvent = inputEvent;
				_RemoveHandlers();
				switch(inputEvent)
				{
					case INPUT_EVENT.HorizontalInput:
						InputController.HorizontalInputEventHandler += HorizontalInputEvent;
						break;
					case INPUT_EVENT.HorizontatInputWithShift:
						InputController.HorizontalInputEventHandler += HorizontalInputWithShiftEvent;
						break;
					case INPUT_EVENT.VerticalInput:
						InputController.VerticalInputEventHandler += VerticalInputEvent;
						InputController.VerticalInputEventHandler2 += VerticalInputEvent;
						break;
				}
			}
		}

		private void OnActivate()
		{
			_active = true;
			// Resetting to zero makes the first nonzero input after turning on fire Positive or
			// Negative.
			_prevInput = 0.0f;
		}

		private void OnDeactivate()
		{
			_active = false;
			_prevInput = 0.0f;
		}
	}
}
