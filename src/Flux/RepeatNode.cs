/*
 * Fires Out count times, delay seconds apart, after each In, and fires End together with the last
 * Out. _Reset cancels all pending runs.
 */
using UnityEngine;
using System.Collections;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Repeat", "Timing", "0.8 1.0 0.7")]
	public class RepeatNode : Node
	{
	    [InputCommandPort("In", "OnInput")]
        private CommandPort input;
        [OutputCommandPort("Out")]
        private CommandPort output;
		[OutputCommandPort("End")]
		private CommandPort end;
		
		public float delay;
		public int count = 1;

	    public RepeatNode() : base()
		{
		}
		
		protected override void _Reset() 
		{
            StopAllCoroutines();
		}

        private void OnInput() 
		{
			// Each In starts a separate run, so overlapping runs mix their Out signals together.
			StartCoroutine(Delay());
		}

		IEnumerator Delay()
		{
			for (int i = 0; i < count; ++i)
			{
				output.Activate();

				if (i == (count - 1))
				{
					end.Activate();
				}

				yield return new WaitForSeconds(delay);
			}
		}
	}
}
