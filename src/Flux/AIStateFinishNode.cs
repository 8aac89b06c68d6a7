/*
 * Removes this graph's own state from its brain with PopState, then fires Out.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Finish State", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIStateFinishNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("In", "OnFinishState")]
		CommandPort input = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (parentGraph.GetType() != typeof(AIStateGraph))
			{
				NodeError("Incorrect parent graph type for AI node!");
			}
		}

		void OnFinishState()
		{
			(parentGraph as AIStateGraph).state.brain.PopState((parentGraph as AIStateGraph).state);
			output.Activate();
		}
	}
}
