/*
 * Enables or disables the MeshRenderer on the Object port's GameObject. Nothing happens when the
 * port holds no object or the object has no MeshRenderer.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Mesh Render", "Components", 1.0f, 0.82f, 0.026f)]
    public class MeshRenderNode : Node {
        /// <summary>
        /// No change handler; the port value is read only when Enable or Disable arrives.
        /// </summary>
        [InputDataPort("Object", "")]
        private GameObjectPort objTarget;
        [InputCommandPort("Enable", "OnEnableNode")]
        private CommandPort on;
        [InputCommandPort("Disable", "OnDisableNode")]
        private CommandPort off;
        
        private void OnEnableNode() {
            if (objTarget.Value) {
                MeshRenderer mr = objTarget.Value.GetComponent<MeshRenderer>();
                if (mr != null) {
                    mr.enabled = true;
                }
            }
        }

        private void OnDisableNode() {
            if (objTarget.Value) {        
                MeshRenderer mr = objTarget.Value.GetComponent<MeshRenderer>();
                if (mr != null) {
                    mr.enabled = false;
                }
            }
        }
    }
} // namespace
