/*
 * Toggle 4x fires A, B, C and D in turn on each In. It wraps after autoReset + 1 outputs and
 * restarts from A on reset or init.
 */
using UnityEngine; 

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Toggle 4x", "Flow", "0.65 0.85 0.2")]
	public class Toggle4xNode : Node
	{
		[InputCommandPort("In", "Input")]
		CommandPort	input;

		[OutputCommandPort("A")]
		CommandPort	a;
		[OutputCommandPort("B")]
		CommandPort	b;
		[OutputCommandPort("C")]
		CommandPort	c;
		[OutputCommandPort("D")]
		CommandPort	d;

		int _idx = 0;
		[Range(1, 3)]
		public int autoReset = 3;

		protected override void _Reset()
		{
			_idx = 0;
		}

		protected override void _Init()
		{
			_idx = 0;
		}

		void Input()
		{
			switch(_idx)
			{
				case 0: a.Activate(); break;
				case 1: b.Activate(); break;
				case 2: c.Activate(); break;
				case 3: d.Activate(); break;
			}

			// autoReset is the last index used. With autoReset 2, _idx runs 0,1,2,0, so D is never
			// reached; with 3, all four outputs cycle.
			_idx = (_idx + 1) % (autoReset + 1);
		}
	}
}
