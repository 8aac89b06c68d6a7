/*
 * Toggle emits On or Off according to a boolean state. Switch flips the state either before or
 * after emitting, depending on immediateSwitch. The State port sets the state directly and emits
 * only if signalState is set. _Init saves the inspector state so _Reset can restore it.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Toggle", "Flow", "0.65 0.85 0.2")]
	public class ToggleNode : Node
	{
		[InputCommandPort("Switch", "OnSwitch")]
		CommandPort input;

		[InputDataPort("State", "OnState")]
		DataPort<bool>	setState;

		[OutputCommandPort("On")]
		CommandPort	on;

		[OutputCommandPort("Off")]
		CommandPort	off;

		public bool state = false;

		bool _defaultState = false;

		public bool immediateSwitch = true;
		public bool signalState = true;

		protected override void _Reset()
		{
			state = _defaultState;
		}

		protected override void _Init()
		{
			_defaultState = state;
		}

		void OnState()
		{
			state = setState.Value;
			if (signalState)
			{
				if (state)
				{
					on.Activate();
				}
				else
				{
					off.Activate();
				}
			}
		}

		void OnSwitch()
		{
			if (immediateSwitch)
			{
				state = !state;
			}

			if (state)
			{
				on.Activate();
			}
			else
			{
				off.Activate();
			}

			// With immediateSwitch false, the current state is emitted first and then flipped: a
			// false state emits Off and then becomes true.
			if (!immediateSwitch)
			{
				state = !state;
			}
		}
	}
}
