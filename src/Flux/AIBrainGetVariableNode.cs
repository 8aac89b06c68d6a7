/*
 * Reads the brain variable named varName and writes it to the output port matching its type. The
 * brain is found through the parent graph, either an action's brain or a state's brain.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Get variable", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIActionGraph), typeof(AIStateGraph)})]
	public class AIBrainGetVariableNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "OnGet")]
		CommandPort set = null;

		[OutputDataPort("Bool", "")]
		DataPort<bool> boolVar = null;

		[OutputDataPort("Int", "")]
		DataPort<int> intVar = null;

		[OutputDataPort("Float", "")]
		DataPort<float> floatVar = null;

		[OutputDataPort("GameObject", "")]
		GameObjectPort goVar = null;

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

		void OnGet()
		{
			// An action graph supplies its action's brain; every other graph is treated as a state
			// graph.
			AIBrain brain = null;
			if (parentGraph.GetType() == typeof(AIActionGraph))
			{
				brain = (parentGraph as AIActionGraph).action.brain;
			}
			else
			{
				brain = (parentGraph as AIStateGraph).state.brain;
			}

			bool boolValue = false;
			int intValue = 0;
			float floatValue = 0.0f;
			GameObject goValue = null;

			// Types are tried in the order bool, int, float, GameObject, and only the first match
			// is written. The other ports keep their old values, and if nothing matches no port
			// changes.
			if (brain.GetVariable<bool>(varName, ref boolValue))
			{
				boolVar.Value = boolValue;
			}
			else if (brain.GetVariable<int>(varName, ref intValue))
			{
				intVar.Value = intValue;
			}
			else if (brain.GetVariable<float>(varName, ref floatValue))
			{
				floatVar.Value = floatValue;
			}
			else if (brain.GetVariable<GameObject>(varName, ref goValue))
			{
				goVar.Value = goValue;
			}
		}
	}
}
