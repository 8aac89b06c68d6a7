/*
 * Tracks one pair of anchors; their distance and nav-anchor usability decide whether crossing them
 * is allowed right now.
 */
using UnityEngine;

namespace BlackTheFall
{
public class DynamicNavLink : SceneObject
{
public Transform            fixedAnchor;
public Transform            movingAnchor;
public bool                 active = true;
public float                maxStretch = 3;
[HideInInspector] public DynamicNavSurface     parentSurface;

protected NavLinkAnchor     _fixedNavAnchor = null;
protected NavLinkAnchor     _movingNavAnchor = null;
bool                        _anchorsUsable = true;

public bool HasUsableAnchors { get { return _anchorsUsable; } }

void Start() {
    if (fixedAnchor != null)
        _fixedNavAnchor = NavLinkAnchor.AddAnchor(fixedAnchor, null, null);
    if (movingAnchor != null)
        _movingNavAnchor = NavLinkAnchor.AddAnchor(movingAnchor, null, null);

}

/// <summary>
/// active is recomputed every frame. It is always true when maxStretch is 0, else true only below
/// it: maxStretch 3 with anchors 3.2 apart gives false. A disabled component stops updating, so a
/// false set by its surface sticks.
/// </summary>
void Update () {
    active = true;
    if (maxStretch != 0f) {
        float distance = Vector3.Magnitude(movingAnchor.position - fixedAnchor.position);
        active = distance < maxStretch;
    }

    // Stays unusable unless both NavLinkAnchors were created in Start and both report usable.
    _anchorsUsable = false;
    if (_movingNavAnchor != null && _fixedNavAnchor != null) {
        _anchorsUsable = _movingNavAnchor.IsUsable && _fixedNavAnchor.IsUsable;
    }
}

}

}
