/*
 * Order node: each In command activates A and then B, in that fixed order.
 */
namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Order", "Flow", "0.65 0.85 0.2")]
	public class OrderEventsNode : Node
	{
		[InputCommandPort("In", "OnInput")]
		CommandPort input;

		[OutputCommandPort("A")]
		CommandPort	A;
		[OutputCommandPort("B")]
		CommandPort	B;

		void OnInput()
		{
			A.Activate();
			B.Activate();
		}
	}
}
