/*
 * Switch is a gate: In passes to Out only while the state is on. On and Off set the state without
 * emitting anything, and _Reset restores init.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Switch", "Flow", "0.65 0.85 0.2")]
	public class SwitchNode : Node
	{
		[InputCommandPort("In", "OnInput")]
		CommandPort input;

		[OutputCommandPort("Out")]
		CommandPort output;

		[InputCommandPort("On", "OnActivate")]
		CommandPort on;
		[InputCommandPort("Off", "OnDeactivate")]
		CommandPort off;

		public bool init = false;

		bool _currentState = false;

		protected override void _Reset()
		{
			_currentState = init;
		}

		void OnActivate()
		{
			_currentState = true;
		}

		void OnDeactivate()
		{
			_currentState = false;
		}

		void OnInput()
		{
			if (_currentState)
			{
				output.Activate();
			}
		}
	}
}
