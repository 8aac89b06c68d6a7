/*
 * Treats a named brain variable as an on/off flag. Get reports its value on the On or Off output,
 * while the Set on and Set off inputs store true or false under varName. The brain comes from the
 * parent action or state graph, the same lookup the variable nodes use.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Flag", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIActionGraph), typeof(AIStateGraph)})]
	public class AIBrainSetFlagNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "Get")]
		CommandPort get = null;

		[InputCommandPort("Set on", "On")]
		CommandPort setOn = null;

		[InputCommandPort("Set off", "Off")]
		CommandPort setOff = null;

		[OutputCommandPort("On")]
		CommandPort outOn = null;

		[OutputCommandPort("Off")]
		CommandPort outOff = null;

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

		void Get()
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

			bool boolValue = false;

			// A variable that is missing, or not a bool, counts as off.
			if (brain.GetVariable<bool>(varName, ref boolValue))
			{
				if (boolValue)
				{
					outOn.Activate();
				}
				else
				{
					outOff.Activate();
				}
			}
			else
			{
				outOff.Activate();
			}
		}

		void On()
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

			// Setting the flag fires no output; a later Get is needed to branch on it.
			brain.SetVariable<bool>(varName, true);
		}

		void Off()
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

			brain.SetVariable<bool>(varName, false);
		}
	}
}
