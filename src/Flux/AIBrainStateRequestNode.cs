/*
 * Lets the state that owns this graph take over its brain, but only from a lower-priority state.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[RestrictedNodeDescription("Activate state", "AI", "0.7 0.8 1", new System.Type[] {typeof(AIStateGraph)})]
	public class AIBrainStateRequestNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Request", "OnSetState")]
		CommandPort set = null;

		public bool store = false;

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
			AIState state = (parentGraph as AIStateGraph).state;

			// Requires a current state that is a different state with strictly lower priority:
			// against priority 5, a request at 5 is ignored and one at 6 switches. When the brain
			// has no current state, nothing happens.
			if (state.brain.State != null && state != state.brain.State && state.priority > state.brain.State.priority)
			{
				if (store)
				{
					(parentGraph as AIStateGraph).state.brain.PushState(state, false);
				}

				state.brain.State = state;
			}
		}
	}
}
