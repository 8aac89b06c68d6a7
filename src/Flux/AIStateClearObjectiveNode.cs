/*
 * Clears a named objective marker on the brain of this state graph, then fires Out.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Clear Objective", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIStateClearObjectiveNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Clear", "OnSet")]
		CommandPort set = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string objectiveName = "";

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

		void OnSet()
		{
			(parentGraph as AIStateGraph).state.brain.SetMarker(null, objectiveName);
			output.Activate();
		}
	}
}
