/*
 * Ends the configured action on the brain of this state graph. No output port is offered, so the
 * flow stops here.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("End action", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIStateEndActionNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("End", "OnEnd")]
		CommandPort end = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public AIAction action;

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

		void OnEnd()
		{
			(parentGraph as AIStateGraph).state.brain.EndAction(action);
		}
	}
}
