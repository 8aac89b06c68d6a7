/*
 * Ties an OffMeshLink to anchors created at its start and end transforms. Start builds the anchors
 * and refreshes the link. Update then activates the link only while both anchors report usable. If
 * either transform is unset, that anchor stays null and Update never changes the link's activated
 * state.
 */
namespace BlackTheFall {
    using System;
    using UnityEngine;
    using UnityEngine.AI;
    
    [RequireComponent(typeof(OffMeshLink))]
    public class StaticNavLink : SceneObject {
        
        protected OffMeshLink _link;
        
        protected NavLinkAnchor _startAnchor;
        
        protected NavLinkAnchor _endAnchor;
        
        private void Start() {
            _link = GetComponent<OffMeshLink>();
            if ((_link == null)) {
                // RequireComponent adds the OffMeshLink when this component is added in the
                // editor; this throw covers the case where it is still missing at Start.
                throw new Exception(("The StaticNavLink attached to the object " 
                                + (name + " cannot find an OffMeshLink component!")));
            }
            if ((_link.startTransform != null)) {
                _startAnchor = NavLinkAnchor.AddAnchor(_link.startTransform, null, null);
            }
            if ((_link.endTransform != null)) {
                _endAnchor = NavLinkAnchor.AddAnchor(_link.endTransform, null, null);
            }
            // Refreshes the link's endpoints from its transforms after the anchors are set up.
            _link.UpdatePositions();
        }
        
        private void Update() {
            if (((_startAnchor != null) 
                        && ((_endAnchor != null) 
                        && (_link != null)))) {
                _link.activated = (_startAnchor.usable && _endAnchor.usable);
            }
        }
    }
}
