/*
 * Fires its Out command whenever Run is called from outside the node.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Graph reset", "Events", 1.0f, 0.84f, 0.62f)]
    public class GraphResetNode : Node { 
        [OutputCommandPort("Out")]
        private CommandPort output;

        public void Run() {
            output.Activate();
        }
    }
} // namespace
