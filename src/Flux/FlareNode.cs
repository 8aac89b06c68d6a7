/*
 * Forwards the Color data port to a LensFlare's colour, reporting a node error at init when no
 * flare is assigned, and ignoring colour updates until one is.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [AttachToObject(typeof(UnityEngine.LensFlare))]
    [NodeDescription("Flare", "Components", 1.0f, 0.82f, 0.026f)]
    public class FlareNode : Node { 
        [InputDataPort("Color", "OnColor")]
        private DataPort<Color> color;
        
        public LensFlare flare;

        protected override void _Init() {
            if (flare == null) {
                NodeError("FlareNode has null flare!");
            }
        }

        private void OnColor() {
            if (flare != null) {    
                flare.color = color.Value;
            }
        }
    }
} // namespace
