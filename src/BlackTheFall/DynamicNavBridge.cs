/*
 * Joins two DynamicNavLinks with an OffMeshLink between their fixed anchors. Each frame it
 * switches the link on only while both links have usable anchors and, with disableOnStretch, while
 * both are also active. Awake tags each fixed anchor with a DynamicNavBridgeAnchor pointing back
 * to its link.
 */
using UnityEngine;
using UnityEngine.AI;

namespace BlackTheFall {

public class DynamicNavBridge : MonoBehaviour
{
public DynamicNavLink       leftLink;
public DynamicNavLink       rightLink;
public bool                 disableOnStretch;

OffMeshLink                 _navMeshLink = null;

void Awake() {
    _navMeshLink = gameObject.AddComponent<OffMeshLink>();
    _navMeshLink.startTransform = leftLink.fixedAnchor;
    _navMeshLink.endTransform = rightLink.fixedAnchor;
    _navMeshLink.UpdatePositions();

    DynamicNavBridgeAnchor an = leftLink.fixedAnchor.gameObject.AddComponent<DynamicNavBridgeAnchor>();
    an.link = leftLink;
    an = rightLink.fixedAnchor.gameObject.AddComponent<DynamicNavBridgeAnchor>();
    an.link = rightLink;
}

void Update () {
    if (disableOnStretch) {
        _navMeshLink.activated = leftLink.HasUsableAnchors && rightLink.HasUsableAnchors
            && leftLink.active && rightLink.active;
    } else {
        _navMeshLink.activated = leftLink.HasUsableAnchors && rightLink.HasUsableAnchors;
    }
}

}

}
