/*
 * Works out how box-shaped occluders cut off a detection cone cast from this object. Trigger
 * callbacks keep the set of overlapping BoxColliders tagged EyeDetectionOccluder. Every LateUpdate
 * casts four cone-edge rays into each box's rotation-aligned frame and intersects them with a
 * horizontal plane near the box top. If all four land inside one box, the cone is blocked and
 * OcclusionLength records how far forward. Otherwise, the sides the cone spills past become
 * world-space planes that IsSegmentDetected tests against. Start must run before the other
 * members.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall {

public class DetectionFieldOcclusion : MonoBehaviour
{
public float        coneAngle = 20f; // - the cone spread of the raycasts (may as well match the spot light)
/// <summary>
/// Unit offsets for the four cone-edge rays; x entries pitch the ray and y entries yaw it.
/// </summary>
Vector2[]           _offsets = new Vector2[] {
                                new Vector2(-1, 0),
                                new Vector2(1, 0),
                                new Vector2(0, -1),
                                new Vector2(0, 1) };
/// <summary>
/// Forward distance to the blocking plane when fully occluded, 0 otherwise; rebuilt every
/// LateUpdate together with the planes.
/// </summary>
float               _occlusionLength = 0;
bool                _occluded = false;
            
HashSet<BoxCollider>        _occluderBoxes;
List<Plane>                 _boundaryPlanes;

public float OcclusionLength { get { return _occlusionLength; } }

/// <summary>
/// With no boundary planes, everything is detected when unoccluded and nothing when occluded.
/// Otherwise a segment counts if either end lies on the positive side of any plane; only the
/// endpoints are tested.
/// </summary>
public bool IsSegmentDetected (Vector3 a, Vector3 b) {
    if (_boundaryPlanes.Count == 0) {
        if (_occlusionLength == 0f)
            return true;    // no boundary to speak of and we're not extended due to occlusion, so detect everything
        else
            return false;
    }

    for (int i = 0, n = _boundaryPlanes.Count; i < n; i++) {
        bool aSide = _boundaryPlanes[i].GetSide(a);
        bool bSide = _boundaryPlanes[i].GetSide(b);
        if (aSide || bSide)
            return true;
    }
    return false;
}

void Start() {
    _occluded = false;
    _occlusionLength = 0f;
    _occluderBoxes = new HashSet<BoxCollider>();
    _boundaryPlanes = new List<Plane>();
}

void LateUpdate() {
    _occlusionLength = 0f;
    _boundaryPlanes.Clear();

    foreach (BoxCollider box in _occluderBoxes) {
        Vector3 s = box.transform.lossyScale;
        Bounds localBounds = new Bounds(box.center, Vector3.Scale(box.size, s));
        // Horizontal plane at 45% of the box's scaled height above its pivot. It lies in the box's
        // rotation-aligned frame at world scale, the same frame as localBounds and localOrigin.
        Plane relativeUpPlane = new Plane(Vector3.up, new Vector3(0f, box.size.y * 0.45f * s.y, 0f));
        Vector3 localOrigin = Quaternion.Inverse(box.transform.rotation) * (transform.position - box.transform.position);
        bool blocked = true;

        float coneFactor = 0.5f;
        // With coneAngle 20 and coneFactor 0.5, each ray leans 10 degrees off forward in pitch or
        // yaw.
        for (int i = 0; i < 4; i++) {
            Vector3 offsetVector = box.transform.InverseTransformDirection(transform.rotation * Quaternion.Euler(_offsets[i].x * coneAngle * coneFactor, _offsets[i].y * coneAngle * coneFactor, 0f) * Vector3.forward);
            Ray ray = new Ray(localOrigin, offsetVector);

            float enter = 0.0f;
            // A ray that meets the plane outside the box bleeds past it, and a ray that never
            // meets the plane also counts as unblocked; either way this box does not block the
            // cone.
            if (relativeUpPlane.Raycast(ray, out enter)) {
                Vector3 bleedPos = ray.GetPoint(enter);

                if (localBounds.Contains(bleedPos) == false) {
                    _AddBoundaryPlanes (box.transform, localBounds, bleedPos, localOrigin);
                    blocked = false;
                }
            } else {
                blocked = false;
            }
        }

        // All four rays landed inside the box. The forward distance to the plane becomes
        // OcclusionLength, planes from earlier boxes are discarded and remaining boxes are
        // skipped.
        if (blocked) {
            // Find the exit point for the perimiter of the collider
            Vector3 offsetVector = box.transform.InverseTransformDirection(transform.forward);
            Ray ray = new Ray(localOrigin, offsetVector);
            relativeUpPlane.Raycast(ray, out _occlusionLength);

            // Occluder wins - this guy isn't going anywhere
            _boundaryPlanes.Clear();
            break;
        }
    }
}

/// <summary>
/// Only BoxColliders carrying the tag are tracked; other collider shapes with it are ignored.
/// </summary>
void OnTriggerEnter(Collider other) {
    if (other.CompareTag("EyeDetectionOccluder")) {
        BoxCollider boxCollider = other as BoxCollider;
        if (boxCollider != null && _occluderBoxes.Contains(boxCollider) == false) {
            // Add new blocker
            _occluderBoxes.Add(boxCollider);
        }
    }
}

void OnTriggerExit(Collider other) {
    if (other.CompareTag("EyeDetectionOccluder")) {
        BoxCollider boxCollider = other as BoxCollider;
        if (boxCollider != null && _occluderBoxes.Contains(boxCollider)) {
            // Remove blocker
            _occluderBoxes.Remove(boxCollider);
        }
    }
}

/// <summary>
/// The null check covers a call before Start has created the set.
/// </summary>
public void Reset () {
    if (_occluderBoxes != null)
        _occluderBoxes.Clear();
}

/// <summary>
/// Adds one plane per box side the bleed point has passed. Each plane runs through the world-space
/// cone origin and two top corners on that side. A bleed point beyond a corner adds two planes.
/// Bounds are unrotated, so corners are rotated and offset by the box transform to reach world
/// space.
/// </summary>
void _AddBoundaryPlanes (Transform t, Bounds bounds, Vector3 bleedPos, Vector3 origin) {
    Vector3 v, v2;

    Quaternion r = t.rotation;
    Vector3 p = t.position;

    // Undoes the inverse rotation and offset that produced localOrigin in LateUpdate.
    Vector3 rotatedOrigin = r * origin + p;

    // Left
    if (bleedPos.x <= bounds.min.x) {
        v = bounds.min;
        v.y = bounds.max.y;
        v2 = v; v2.z = bounds.max.z;
        _boundaryPlanes.Add (new Plane(rotatedOrigin, (r * v + p), (r * v2 + p)));
    }
    // Right
    if (bleedPos.x >= bounds.max.x) {
        v = bounds.max;
        v2 = v; v2.z = bounds.min.z;
        _boundaryPlanes.Add (new Plane(rotatedOrigin, r * v + p, r * v2 + p));
    }
    // Front
    if (bleedPos.z <= bounds.min.z) {
        v.x = bounds.max.x;
        v.y = bounds.max.y;
        v.z = bounds.min.z;
        v2 = bounds.min;
        v2.y = bounds.max.y;
        _boundaryPlanes.Add (new Plane(rotatedOrigin, r * v + p, r * v2 + p));
    }
    // Back
    if (bleedPos.z >= bounds.max.z) {
        v.x = bounds.min.x;
        v.y = bounds.max.y;
        v.z = bounds.max.z;
        v2 = bounds.max;
        _boundaryPlanes.Add (new Plane(rotatedOrigin, r * v + p, r * v2 + p));
    }
}

}

}
