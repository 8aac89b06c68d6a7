/*
 * Switches the brain that owns this state graph to the configured state. It can also make that
 * state the brain's default first, and optionally push it onto the brain's stored states.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Set brain state", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIBrainSetStateNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Set", "OnSetState")]
		CommandPort set = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public AIState state = null;
		public bool setDefault = false;
		public bool reset = false;
		public bool storeState = false;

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

		void OnSetState()
		{
			// Runs before the switch, so the default is already updated when the brain changes
			// state. Reset only applies together with setDefault.
			if (setDefault)
			{
				(parentGraph as AIStateGraph).state.brain.DefaultState = state;
				if (state != null && reset)
				{
					state.ResetState(false);
				}
			}

			// The state being switched to is pushed, not the one being left; a null state is never
			// pushed.
			if (storeState && state)
			{
				(parentGraph as AIStateGraph).state.brain.PushState(state, false);
			}

			(parentGraph as AIStateGraph).state.brain.State = state;
		}
	}
}
