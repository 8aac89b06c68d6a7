/*
 * Inside an action graph, either ends the action with a signal or passes the signal to the
 * action's brain, depending on endAction.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Signal", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIActionGraph)})]
	public class AISendSignalNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Send", "OnSend")]
		CommandPort send = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string signal = "";
		public bool endAction = false;

		AIBrain _brain = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (parentGraph.GetType() != typeof(AIActionGraph))
			{
				NodeError("Incorrect parent graph type for AI node!");
			}

			// The brain is cached only for action graphs, the one graph type this node accepts.
			if (parentGraph.GetType() == typeof(AIActionGraph))
			{
				_brain = (parentGraph as AIActionGraph).action.brain;
			}
		}

		void OnSend()
		{
			// With endAction set the signal goes to the action's EndSignal instead of the brain,
			// so the brain's Signal is not called on this path.
			if (endAction)
			{
				(parentGraph as AIActionGraph).action.EndSignal(signal);
			}
			else
			{
				_brain.Signal(signal);
			}
		}
	}
}
