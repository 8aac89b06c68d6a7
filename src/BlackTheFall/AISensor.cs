/*
 * Tracks which AI markers this sensor can currently perceive and reports changes to an AIBrain.
 * Markers join a candidate set through the collider's trigger callbacks after channel, ignore and
 * audio/visual filtering. If the object has no collider, Awake adds a trigger sphere of radius
 * range. Every Update re-tests each candidate whose bearing changed, using distance, the
 * horizontal and vertical cone and an optional line-of-sight ray. It queues acquire or lose
 * notifications and sends them to the brain after the scan. Markers leave the set on trigger exit,
 * on their destroy event or on ResetSensor.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace BlackTheFall {
public class AISensor : MonoBehaviour
{
    /// <summary>
    /// On trigger enter, only markers with an equal channel are admitted.
    /// </summary>
    public int channel;
    public SENSOR_TYPES type;
    [Range(0f, 360f)] public float horizontalSpread = 360; // the spread of detection in degrees
    [Range(0f, 360f)] public float verticalSpread = 360; // the spread of detection in degrees
    /// <summary>
    /// Radius of the trigger sphere created in Awake and the maximum length of the line-of-sight
    /// ray; set it through Range at runtime so the sphere follows.
    /// </summary>
    public float range;
    [Header("Check line of sight to markers")]
    public bool los;
    [Space(5f)]
    public AIBrain brain;
    public AIMarker ignoredMarker;
    public AnimatedTransform animTransform;

    Transform       _transform = null;
    Collider        _collider = null;
    /// <summary>
    /// True when Awake added the trigger sphere itself. When false, the existing collider defines
    /// the detection shape and the angular cone test is skipped.
    /// </summary>
    bool            _ownCollider = true;
    /// <summary>
    /// The layer index and the line-of-sight mask are static and looked up by the first sensor to
    /// wake; zero means not looked up yet.
    /// </summary>
    static int      _markerLayer = 0;
    /// <summary>
    /// Write-only; a collider supplied by the object that has no SphereCollider component keeps its
    /// own size.
    /// </summary>
    public float Range { 
        set {
            range = value;
            if (_collider) {
                SphereCollider sphereCollider = _collider.GetComponent<SphereCollider>();
                if (sphereCollider) {
                    sphereCollider.radius = range;
                }
            }
        }
    }    
    /// <summary>
    /// Candidate markers inside the trigger, each with its last bearing angle and whether the brain
    /// was told it is acquired.
    /// </summary>
    Dictionary<AIMarker, MarkerData>    _markers = null;
    /// <summary>
    /// Scratch lists reused each Update to hold brain notifications until the dictionary scan is
    /// done.
    /// </summary>
    List<AIMarker>      _pendingAddMarkers = null;
    List<AIMarker>      _pendingRemoveMarkers = null;
    static int          _markerLosLayerMask = 0;

    public bool OwnCollider { get { return _ownCollider; } }

    /// <summary>
    /// Static scratch pose shared by every sensor; it is rewritten before each visibility test, so
    /// it is only valid within one call.
    /// </summary>
    static Vector3 _currentDirection;
    static Vector3 _forward;
    static Vector3 _position;
    static Vector3 _right;
    static Vector3 _up;
    /// <summary>
    /// Draws the detection sphere in the scene view. When the object has a collider, the sphere is
    /// drawn only in play mode and only for a sensor-owned sphere; in every other case with a
    /// collider, the collider's own gizmo shows the shape.
    /// </summary>
    public void OnDrawGizmos() {
        /* Only draw if no collider on the gameObjext - otherwice the collider handles the drawing */
        if (gameObject.GetComponent<Collider>() != null) {
            if (!Application.isPlaying || !_ownCollider)
                return;
        }

        Matrix4x4 defaultMatrix = Gizmos.matrix;
        Gizmos.color = new Color(0f, 1f, 0f, 0.2f);

        // Matrix trick to make WireSphere "local"-transform-relative
        Gizmos.matrix = Matrix4x4.TRS( transform.position, transform.rotation, Vector3.one);
       
        Gizmos.DrawWireSphere(Vector3.zero, range);
        
        // restore the default UnityEngine.Gizmo matrix
        Gizmos.matrix = defaultMatrix;
    }

    void Awake()
    {
        if (_markerLayer == 0 ) {
            _markerLayer = LayerMask.NameToLayer("Markers");
        }

        if (_markerLosLayerMask == 0) {
            _markerLosLayerMask = 1 << LayerMask.NameToLayer("Occluders") |
                                    1 << LayerMask.NameToLayer("Markers") | 
                                    1 << LayerMask.NameToLayer("Floor") | 
                                    1 << LayerMask.NameToLayer("Props") |
                                    1 << LayerMask.NameToLayer("CharPhysics");
        }
        // Reuses any collider already on the object; otherwise adds a trigger sphere of radius
        // range so OnTriggerEnter and OnTriggerExit fire for markers.
        _collider = gameObject.GetComponent<Collider>();
        if (_collider == null) {
            _collider = gameObject.AddComponent<SphereCollider>();
            (_collider as SphereCollider).radius = range;
            _collider.isTrigger = true;
            _ownCollider = true;
        } else {
            _ownCollider = false;
        }

        _markers = new Dictionary<AIMarker, MarkerData>();
        _pendingAddMarkers = new List<AIMarker>(10);
        _pendingRemoveMarkers = new List<AIMarker>(10);

        if (brain) {
            brain.RegisterSensor(this);
        }
        _transform = transform;
    }

    /// <summary>
    /// Drops every candidate and unsubscribes from its destroy event without calling
    /// brain.RemoveMarker for acquired ones, then resets the animated transform.
    /// </summary>
    public void ResetSensor() {
        foreach (AIMarker marker in _markers.Keys) {
            marker.OnMarkerDestroyed -= RemoveMarker;
        }
        _markers.Clear();
        if (animTransform) {
            animTransform.Reset();
        }
    }

    /// <summary>
    /// Admits a marker only if its collider is on the Markers layer, it has an AIMarker, it is not
    /// ignoredMarker, its channel matches and its audio/visual flags fit this sensor's type. A
    /// marker with neither flag passes either type. Duplicates are ignored. Subscribing to
    /// OnMarkerDestroyed lets the marker leave the set when it is destroyed.
    /// </summary>
    public void OnTriggerEnter (Collider other) {
        if (other.gameObject.layer != _markerLayer)
            return;

        AIMarker marker = other.GetComponent<AIMarker>();
        if (marker == null || marker == ignoredMarker || marker.channel != channel)
            return;

        if ((marker.isAudio && type != SENSOR_TYPES.AUDIO) || 
            (marker.isVisual && type != SENSOR_TYPES.VISUAL)) {
            return;
        }

        if (marker && _markers.ContainsKey(marker) == false) {
            _markers.Add(marker, new MarkerData());
            marker.OnMarkerDestroyed += RemoveMarker;
        }
    }

    /// <summary>
    /// Applies the same layer, ignore and audio/visual filters as entry before removing.
    /// </summary>
    public void OnTriggerExit (Collider other) {
        if (other.gameObject.layer != _markerLayer)
            return;

        AIMarker marker = other.GetComponent<AIMarker>();
        if (marker == ignoredMarker || marker == null)
            return;

        if ((marker.isAudio && type != SENSOR_TYPES.AUDIO) || 
            (marker.isVisual && type != SENSOR_TYPES.VISUAL)) {
            return;
        }

        if (marker) {
            RemoveMarker (marker);
        }
    }

    /// <summary>
    /// Tells the brain only if the marker was acquired, so the brain hears a removal only for
    /// markers it was told to add; markers not in the set are ignored.
    /// </summary>
    public void RemoveMarker (AIMarker marker) {
        MarkerData markerData = null;
        if (_markers.TryGetValue(marker, out markerData)) {
            if (markerData.acquired && brain != null)
                brain.RemoveMarker(marker, this);
            marker.OnMarkerDestroyed -= RemoveMarker;

            _markers.Remove(marker);
        }
    }

    /// <summary>
    /// Loads the pose into the shared statics before testing, so it can be called from outside
    /// Update. The pose comes from animTransform if set, else from this transform.
    /// </summary>
    public bool IsMarkerVisible (AIMarker marker) {
        if (animTransform != null) {
            _position = animTransform.position;
            _forward = animTransform.forward;
            _right = animTransform.right;
            _up = animTransform.up;
        } else {
            _position = _transform.position;
            _forward = _transform.forward;
            _right = _transform.right;
            _up = _transform.up;
        }
        
        return _IsMarkerVisible(marker);
    }

    /// <summary>
    /// Reads the shared pose statics. A marker detectRange of 0 means no distance limit; otherwise
    /// a farther marker fails, e.g. detectRange 5 at distance 6.
    /// </summary>
    bool _IsMarkerVisible(AIMarker marker) {
        Vector3 toMarker = marker.transform.position - _position;
        if (marker.detectRange != 0f && toMarker.magnitude > marker.detectRange)
            return false;

        Vector3 toMarkerDirection = toMarker.normalized;
        bool visible = false;
         
        // The horizontal angle uses the direction flattened onto the plane perpendicular to up;
        // the vertical angle uses it flattened onto the plane perpendicular to right. With
        // horizontalSpread 90, a marker 50 degrees off forward fails because 50 > 45.
        float horizontalAngle = Vector3.Angle(Vector3.ProjectOnPlane(toMarkerDirection, _up), _forward);
        float verticalAngle = Vector3.Angle(Vector3.ProjectOnPlane(toMarkerDirection, _right), _forward);

        // A sensor using a collider it did not create skips the cone test and relies on that
        // collider's shape.
        if (_ownCollider == false || (horizontalAngle <= horizontalSpread / 2 && verticalAngle <= verticalSpread / 2))
            visible = true;
        else
            return false;

        // Line of sight holds only when the first hit within range is the marker's own object. The
        // ray tests the occluder, marker, floor, props and character layers. Hitting nothing
        // within range also fails.
        if (visible && los) {
            visible = false;
            RaycastHit hit;
            if (Physics.Raycast(_position, toMarkerDirection, out hit, range, _markerLosLayerMask)) {
                if (hit.transform.gameObject == marker.gameObject)
                    visible = true;
            }
        }
        return visible;
    }

    void Update()
    {
        // The lists are cleared at the start of the frame rather than after sending.
        if (_pendingAddMarkers.Count != 0) {
            _pendingAddMarkers.Clear();
        }
        if (_pendingRemoveMarkers.Count != 0) {
            _pendingRemoveMarkers.Clear();
        }

        if (animTransform != null) {
            // Override the normal transform with the one from the animTransform
            _position = animTransform.position;
            _forward = animTransform.forward;
            _right = animTransform.right;
            _up = animTransform.up;
        } else {
            _position = _transform.position;
            _forward = _transform.forward;
            _right = _transform.right;
            _up = _transform.up;
        }
        
        foreach (KeyValuePair<AIMarker, MarkerData> pair in _markers) {
            _currentDirection = pair.Key.transform.position - _position;
            _currentDirection.Normalize();
            float angle = Vector3.Angle(_currentDirection, _forward);

            // Visibility is recomputed only when the bearing moved more than 0.1 degrees since the
            // last test, or every frame for visibleOnDetect markers. Those markers count as
            // visible regardless of the cone and line of sight.
            if (Mathf.Abs(angle - pair.Value.angle) > 0.1 || pair.Key.visibleOnDetect) {
                pair.Value.angle = angle;

                bool visible = IsMarkerVisible (pair.Key) || pair.Key.visibleOnDetect;
                // Only transitions are queued, so the brain gets one add per acquisition and one
                // remove per loss.
                if (visible != pair.Value.acquired) {
                    pair.Value.acquired = visible;

                    if (brain != null) {
                        if (visible) {
                            _pendingAddMarkers.Add (pair.Key);
                        } else {
                            _pendingRemoveMarkers.Add (pair.Key);
                        }
                    }
                }
            }
        }

        // Sent after the foreach, so nothing the brain does in response runs while _markers is
        // being enumerated. Entries are queued only when brain is non-null.
        for (int i = 0, n = _pendingAddMarkers.Count; i < n; i++) {
            brain.AddMarker(_pendingAddMarkers[i], this);
        }
        for (int i = 0, n = _pendingRemoveMarkers.Count; i < n; i++) {
            brain.RemoveMarker(_pendingRemoveMarkers[i], this);
        }
    }
}

}
