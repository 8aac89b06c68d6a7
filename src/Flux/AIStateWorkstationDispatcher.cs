/*
 * On Register, enrolls the owning state's brain with the assigned workstation dispatcher and fires
 * Out.
 */
using UnityEngine;

namespace Flux {
    [AddComponentMenu("")]
    [RestrictedNodeDescription("Workstation dispatcher", "AI", "0.7 0.8 1", typeof(AIStateGraph) )]
    public class AIStateWorkstationDispatcher : Node {
		[InputCommandPort("Register",  "OnRegister")]
		private CommandPort register;
		[OutputCommandPort("Out")]
		private CommandPort output;
		
		public BlackTheFall.WorkstationDispatcher dispatcher;
		
        protected override void _Init () {
            if (parentGraph.GetType() != typeof(AIStateGraph)) {
                NodeError("Incorrect parent graph type for AI node!");
            }
        }

        private void OnRegister () {
            // Unity object truthiness: an unassigned or destroyed dispatcher skips registration,
            // and Out does not fire, so the graph stops here.
            if(dispatcher) {
                dispatcher.RegisterBrain((parentGraph as AIStateGraph).state.brain);
                output.Activate();
            }
            
        }
    }
}
