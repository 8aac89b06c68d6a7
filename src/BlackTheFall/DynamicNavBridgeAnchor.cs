/*
 * Back-reference from a fixed anchor object to its link, set by DynamicNavBridge.
 */
using UnityEngine;

namespace BlackTheFall
{
public class DynamicNavBridgeAnchor : MonoBehaviour
{
    [HideInInspector] public DynamicNavLink link = null;

}

}
