/*
 * Random node: each In fires Out with a chance set by percentage and fires Alt otherwise.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Random", "Flow", "0.65 0.85 0.2")]
	public class RandomNode : Node
	{
		[InputCommandPort("In", "OnInput")]
		CommandPort input;

		[OutputCommandPort("Out")]
		CommandPort output;
		[OutputCommandPort("Alt")]
		CommandPort alt;

		public float percentage = 100.0f;

		void OnInput()
		{
			// The integer Random.Range returns 0..99, so percentage 30 picks Out for 30 of the 100
			// values. A percentage of 100 or more always picks Out, and 0 or less always picks
			// Alt.
			if (UnityEngine.Random.Range(0, 100) < percentage)
			{
				output.Activate();
			}
			else
			{
				alt.Activate();
			}
		}
	}
}
