/*
 * Groups the DynamicNavLinks of one moving surface and keeps a static registry of enabled
 * surfaces, keyed by GameObject, for lookup. Enabling the surface enables its links; disabling it
 * deactivates and disables them so they drop out of path queries. HasPath and GetClosestLink pick
 * among the links by the distance from a moving anchor to a given point.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace BlackTheFall
{

public class DynamicNavSurface : MonoBehaviour
{
public DynamicNavLink[]     links;
public bool                 disableFollow;

/// <summary>
/// Holds only enabled surfaces; Dictionary.Add in OnEnable throws if a second surface on the same
/// GameObject is enabled.
/// </summary>
static Dictionary<GameObject, DynamicNavSurface>      _activeComponents = null;

/// <summary>
/// Returns null when no surface was ever enabled or the object has no enabled one.
/// </summary>
static public DynamicNavSurface GetComponent (GameObject go) {
    if (_activeComponents == null)
        return null;

    DynamicNavSurface surface = null;
    _activeComponents.TryGetValue(go, out surface);
    return surface;
}

void Awake() {
    if (links != null) {
        for (int i = 0, n = links.Length; i < n; i++) {
            DynamicNavLink link = links[i];
            if (link) {
                link.parentSurface = this;
            } else {
                Debug.LogError("The dynamic nav surface " + Utils.GetGameObjectPath(gameObject) + " has a null link in the list!");
            }
        }
    }
}

void OnEnable() {
    if (_activeComponents == null)
        _activeComponents = new Dictionary<GameObject, DynamicNavSurface>();

    _activeComponents.Add(gameObject, this); 
    if (links != null) {
        for (int i = 0, n = links.Length; i < n; i++) {
            DynamicNavLink link = links[i];
            if (link) {
                link.enabled = true;
            }
        }
    }
}

/// <summary>
/// Marking links inactive matters because a disabled link's Update no longer resets active, so
/// HasPath keeps skipping them.
/// </summary>
void OnDisable() {
    if (_activeComponents != null)
        _activeComponents.Remove(gameObject); 
    if (links != null) {
        for (int i = 0, n = links.Length; i < n; i++) {
            DynamicNavLink link = links[i];
            if (link) {
                link.parentSurface = this;
                link.active = false;
                link.enabled = false;
            }
        }
    }
}

/// <summary>
/// Ignores whether links are active; returns null for an empty array.
/// </summary>
public DynamicNavLink GetClosestLink (Vector3 position) {
    DynamicNavLink closestLink = null;
    float closestMagnitude = float.MaxValue;

    for (int i = 0, n = links.Length; i < n; i++) {
        DynamicNavLink link = links[i];
        float magnitude = Vector3.Magnitude(link.movingAnchor.position - position);
        if (magnitude < closestMagnitude) {
            closestLink = link;
            closestMagnitude = magnitude;
        }
    }

    return closestLink;
}

/// <summary>
/// Returns the active link whose fixed anchor has a complete path from staticPos and whose moving
/// anchor is nearest dynamicPos, or null. CalculatePath also returns true for partial paths, hence
/// the status check. One NavMeshPath is reused across links.
/// </summary>
public DynamicNavLink HasPath (Vector3 staticPos, Vector3 dynamicPos) {
    DynamicNavLink closeLink = null;
    float closestDistance = float.MaxValue;
    NavMeshPath path = new NavMeshPath();
    for (int i = 0, n = links.Length; i < n; i++) {
        DynamicNavLink link = links[i];
        if (link.active == false)
            continue;

        if (NavMesh.CalculatePath(staticPos, link.fixedAnchor.position, NavMesh.AllAreas, path)) {
            if (path.status == NavMeshPathStatus.PathPartial)
                continue;

            // Located a valid link. Store the dist so we can return the closest
            float distance = Vector3.Magnitude(link.movingAnchor.position - dynamicPos);
            if (distance < closestDistance) {
                closeLink = link;
                closestDistance = distance;
            }
        }
    }
    return closeLink;
}
}

}
