/*
 * Branch routes each In command to On or Off according to a stored state. Set On and Set Off
 * change that state without emitting anything, and _Reset restores it from init.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Branch", "Flow", "0.65 0.85 0.2")]
	public class BranchNode : Node
	{
		[InputCommandPort("In", "OnInput")]
		CommandPort	input;

		[OutputCommandPort("On")]
		CommandPort outOn;
		[OutputCommandPort("Off")]
		CommandPort outOff;

		[InputCommandPort("Set On", "On")]
		CommandPort inOn;
		[InputCommandPort("Set Off", "Off")]
		CommandPort inOff;

		public bool init = false;

		bool _currentState = false;

		protected override void _Reset()
		{
			_currentState = init;
		}

		void On()
		{
			_currentState = true;
		}

		void Off()
		{
			_currentState = false;
		}

		/// <summary>
		/// Setting the state never activates an output by itself; only In does.
		/// </summary>
		void OnInput()
		{
			if (_currentState)
			{
				outOn.Activate();
			}
			else
			{
				outOff.Activate();
			}
		}
	}
}
