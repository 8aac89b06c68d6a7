/*
 * Writes one value from the input ports into the brain variable named varName. The brain comes
 * from the parent action or state graph.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Set variable", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIActionGraph), typeof(AIStateGraph)})]
	public class AIBrainSetVariableNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Set", "OnSet")]
		CommandPort set = null;

		[InputDataPort("Bool", "")]
		DataPort<bool> boolVar = null;

		[InputDataPort("Int", "")]
		DataPort<int> intVar = null;

		[InputDataPort("Float", "")]
		DataPort<float> floatVar = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string varName = "";

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (parentGraph.GetType() != typeof(AIActionGraph) && parentGraph.GetType() != typeof(AIStateGraph))
			{
				NodeError("Incorrect parent graph type for AI node!");
			}
		}

		void OnSet()
		{
			AIBrain brain = null;
			if (parentGraph.GetType() == typeof(AIActionGraph))
			{
				brain = (parentGraph as AIActionGraph).action.brain;
			}
			else
			{
				brain = (parentGraph as AIStateGraph).state.brain;
			}

			// Priority goes to whichever port is connected, checked in the order bool, int, float,
			// so a connected bool port wins even if the others are connected too. With no port
			// connected nothing is written, and there is no GameObject input to set that type.
			if (boolVar.Connected)
			{
				brain.SetVariable<bool>(varName, boolVar.Value);
			}
			else if (intVar.Connected)
			{
				brain.SetVariable<int>(varName, intVar.Value);
			}
			else if (floatVar.Connected)
			{
				brain.SetVariable<float>(varName, floatVar.Value);
			}
		}
	}
}
