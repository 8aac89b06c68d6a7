/*
 * Forwards the owning state's enter and exit events to the Enter, Exit and Finished outputs.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("State events", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIStateEventsNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------

		[OutputCommandPort("Enter")]
		CommandPort enter = null;

		[OutputCommandPort("Exit")]
		CommandPort exit = null;

		[OutputCommandPort("Finished")]
		CommandPort finished = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (parentGraph.GetType() != typeof(AIStateGraph))
			{
				NodeError("Incorrect parent graph type for AI node!");
			}

			(parentGraph as AIStateGraph).state.OnEnterStateEvent -= OnEnter;
			(parentGraph as AIStateGraph).state.OnEnterStateEvent += OnEnter;
			(parentGraph as AIStateGraph).state.OnExitStateEvent -= OnExit;
			(parentGraph as AIStateGraph).state.OnExitStateEvent += OnExit;
		}

		void OnEnter()
		{
			enter.Activate();
		}

		void OnExit(bool finish)
		{
			// A finishing exit fires Finished first and then Exit, so any exit listener runs after
			// the finish branch.
			if (finish)
			{
				finished.Activate();
			}
			exit.Activate();
		}
	}
}
