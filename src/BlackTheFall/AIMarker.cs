/*
 * Provides markers that AI sensors detect and that brains pin into slots. A touch count tracks how
 * many slots currently hold a marker. A non-zero duration gives the marker a lifetime, but only
 * while it is untouched. KillMarker either deactivates the marker, queuing a repeating one with
 * AIMarkerManager for reactivation, or destroys it. OnMarkerDestroyed is raised by OnDisable or
 * OnDestroy, depending on deactivate and duration. Static CreateWaypoint helpers build markers at
 * positions snapped to floors and nav surfaces.
 */
using UnityEngine;
using UnityEngine.AI;

namespace BlackTheFall
{
    public enum PROB_TYPE{
        STATE,
        STATE_END,
        MARKER_DESTROY
    }

    public class AIMarker : MonoBehaviour
    {
        public delegate void MarkerDestroyed(AIMarker marker);
        public event MarkerDestroyed OnMarkerDestroyed;
        public delegate void MarkerReached(AIBrain brain);
        public event MarkerReached OnMarkerReached;
        public delegate void MarkerSelected(AIMarker marker);
        public event MarkerSelected OnMarkerSelected;
        public delegate void MarkerDeselected(AIMarker marker);
        public event MarkerDeselected OnMarkerDeselected;

        public int channel;
        public bool isVisual = true;

        public float duration;

        /// <summary>
        /// Number of brain slots holding this marker; Untouch never lets it drop below zero.
        /// </summary>
        private int _touched = 0;
        /// <summary>
        /// Cleared once the marker has been killed, disabled or destroyed; it gates the deselect
        /// and kill work in Untouch and the unregister in OnDisable.
        /// </summary>
        private bool _alive = true;

        public GameObject owner;
        public Transform waypoint;
        public AIMarker nextMarker;

        public bool warpTo;
        public bool isAudio;

        public bool deactivate;
        public bool repeat;
        /// <summary>
        /// Copy of repeat taken on enable. Touch clears it, so a marker that was held by a brain is
        /// not requeued when it dies.
        /// </summary>
        private bool _repeatOnKill;

        public bool visibleOnDetect;

        public float stopDistance;
        public float detectRange;
        public bool positionMarker;

        public string[] hints;

        public Transform WaypointTransform{get{
            return waypoint != null ? waypoint : transform;
        }}

        #region helper

        protected GameObject _waypointMarker;

        public delegate void MarkerTriggerEnter(Collider collider);
        public event MarkerTriggerEnter OnMarkerTriggerEnterHandler;

        public delegate void MarkerTriggerExit(Collider collider);
        public event MarkerTriggerExit OnMarkerTriggerExitHandler;

        private SphereCollider _sphereCollider;
        public SphereCollider SphereCollider
        {
            get { return _sphereCollider; }
        }

        private Rigidbody _rigidbody;
        public Rigidbody Rigidbody
        {
            get { return _rigidbody; }
        }

        #endregion
        public void Awake()
        {
            // Without a collider, a marker gets a small trigger sphere of radius 0.2;
            // positionMarker markers get neither a collider nor a rigidbody.
            gameObject.layer = LayerMask.NameToLayer("Markers");
            // set default collider
            if(GetComponent<Collider>() == null && !positionMarker){
                _sphereCollider = gameObject.AddComponent<SphereCollider>();
                _sphereCollider.radius = 0.2f;
                _sphereCollider.isTrigger = true;
            }

            _rigidbody = GetComponent<Rigidbody>();
            // some methods rely on a rigidbody attached to the marker
            if(_rigidbody == null && !positionMarker){
                _rigidbody = gameObject.AddComponent<Rigidbody>();
                // The rigidbody is kinematic, so physics does not move the marker while it takes
                // part in trigger contacts.
                _rigidbody.isKinematic = true;
            }
        }

        /// <summary>
        /// Each enable, including reactivation by AIMarkerManager, makes the marker alive again and
        /// restarts the lifetime timer from the full duration.
        /// </summary>
        public void OnEnable()
        {
            _alive = true;
            _repeatOnKill = repeat;
            if(duration != 0){
                Invoke("KillMarker", duration);
            }
        }

        /// <summary>
        /// Creates the visual only when a prefab and waypoint exist and no visual is present yet,
        /// so repeated calls return null until the visual has been destroyed. The visual is
        /// parented to the marker and placed at the waypoint.
        /// </summary>
        public GameObject SetWaypointMarker(GameObject waypointPrefab)
        {
            if(waypointPrefab != null && waypoint != null && _waypointMarker == null){
                if(OnMarkerSelected != null){
                    OnMarkerSelected(this);
                }
                _waypointMarker = Instantiate(waypointPrefab) as GameObject;
                _waypointMarker.transform.parent = gameObject.transform;
                _waypointMarker.transform.position = waypoint.transform.position;
                return _waypointMarker;
            }
            return null;
        }

        void OnTriggerEnter(Collider other)
        {
            if(OnMarkerTriggerEnterHandler != null)
                OnMarkerTriggerEnterHandler(other);
        }

        void OnTriggerExit(Collider other)
        {
            if(OnMarkerTriggerExitHandler != null)
                OnMarkerTriggerExitHandler(other);
        }

        /// <summary>
        /// Holding the marker cancels its timed kill, so it does not expire while a brain has it
        /// pinned.
        /// </summary>
        public void Touch()
        {
            _repeatOnKill = false;
            _touched ++;
            if(duration != 0){
                CancelInvoke("KillMarker");
            }
        }
    
        /// <summary>
        /// When the last hold is released, the visual is removed with a deselect event, and a timed
        /// marker is killed at once because its timer was cancelled by Touch. Example: with
        /// duration 5, touched at 2 s and untouched at 10 s, the marker dies at 10 s.
        /// </summary>
        public void Untouch()
        {
            _touched = Mathf.Max(_touched - 1, 0);
            if(_touched == 0){
                if(_waypointMarker && _alive){
                    if(OnMarkerDeselected != null){
                        OnMarkerDeselected(this);
                    }
                    Destroy(_waypointMarker);
                }
                if(duration != 0 && _alive)
                    KillMarker();
            }
        }

        public bool HasHint(string hint)
        {
            return System.Array.Find<string>(hints, s => s==hint) != null;
        }

        /// <summary>
        /// Raises reached and deselected and removes the visual, but leaves the touch count
        /// unchanged.
        /// </summary>
        public void Reached(AIBrain brain)
        {
            if(OnMarkerReached != null){
                OnMarkerReached(brain);
            }
            if(OnMarkerDeselected != null){
                OnMarkerDeselected(this);
            }
            if(_waypointMarker){
                Destroy(_waypointMarker);
            }
        }

        /// <summary>
        /// Runs by name through Invoke. _alive is cleared before SetActive(false), so the OnDisable
        /// that follows skips its unregister, and the repeat registration that comes after it
        /// sticks.
        /// </summary>
        void KillMarker()
        {
            _alive = false;
            if(deactivate){
                this.gameObject.SetActive(false);

                // if the marker is repeat
                // push it into a background
                if(_repeatOnKill){
                    AIMarkerManager.RegisterRepeatMarker(this);
                }
            }else {
                Destroy(this.gameObject);
            }
        }

        void OnDisable()
        {
            // This branch runs only when the marker is disabled while still alive, i.e. not by
            // KillMarker; it drops any queued repeat and stops the timer.
            if(_alive && _repeatOnKill){
                AIMarkerManager.UnregisterRepeatMarker(this);

                if(duration != 0) 
                    CancelInvoke("KillMarker");
            }

            _alive = false;
            // Destroying an active marker runs OnDisable and then OnDestroy. The two conditions
            // here and in OnDestroy are exact opposites, so a destroyed marker raises
            // OnMarkerDestroyed once: here for deactivating or untimed markers, and in OnDestroy
            // for timed ones.
            if(deactivate || duration == 0)
                if(OnMarkerDestroyed != null)
                   OnMarkerDestroyed(this);
        }

        void OnDestroy()
        {
            if(_repeatOnKill){
                AIMarkerManager.UnregisterRepeatMarker(this);
            }

            _alive = false;
            if(!deactivate && duration != 0)
                if(OnMarkerDestroyed != null)
                   OnMarkerDestroyed(this);
        }

        void OnDrawGizmos()
        {
            Gizmos.DrawIcon(transform.position, "AIMarker.png");
        }

        /// <summary>
        /// AddComponent runs OnEnable while duration is still 0, which schedules nothing; so the
        /// timed kill is scheduled here, after duration is set.
        /// </summary>
        public static AIMarker CreateWaypoint(Vector3 position, float duration = 0)
        {
            var go = new GameObject("NewWaypoint");
            go.transform.position = position;
            AIMarker marker = go.AddComponent<AIMarker>();
            marker.duration = duration;
            if(duration != 0)
                marker.Invoke("KillMarker", duration);
            return marker;
        }

        /// <summary>
        /// Casts from position along direction, up to the length of direction, against the floor,
        /// wall, character and prop layers; a miss returns null. Example: direction (0, -3, 0)
        /// searches 3 units straight down.
        /// </summary>
        public static AIMarker CreateWaypoint(Vector3 position, Vector3 direction, GameObject prefab = null, float duration = 0)
        {
            Vector3 newPosition = position;
            Collider collider = null;

            int layerMask = (1 << LayerMask.NameToLayer("Floor")) | (1 << LayerMask.NameToLayer("Wall")) | (1 << LayerMask.NameToLayer("CharPhysics")) | (1 << LayerMask.NameToLayer("Props"));
            RaycastHit hit;
            if (Physics.Raycast(new Ray(position, direction), out hit, Vector3.Magnitude(direction), layerMask)){
                newPosition = hit.point;
                collider = hit.collider;
            }
            else{
                return null;
            }

            return CreateWaypoint(newPosition, collider, prefab, duration);
        }

        /// <summary>
        /// A collider counts as floor when its mesh name (for mesh colliders) or its GameObject
        /// name contains "floor", in any letter case. Markers made from a prefab keep the prefab's
        /// own duration; the duration argument applies only to markers built without one.
        /// </summary>
        public static AIMarker CreateWaypoint(Vector3 position, Collider collider, GameObject prefab = null, float duration = 0)
        {
            bool isOnFloor = false;

            // check if its a floor
            if(collider.GetType() == typeof(MeshCollider)){
                MeshCollider meshCollider = (MeshCollider)collider;
                if(meshCollider.sharedMesh.name.ToLower().Contains("floor")){
                    isOnFloor = true;
                }
            } else {
                if(collider.gameObject.name.ToLower().Contains("floor")){
                    isOnFloor = true;
                }
            }

            if(!isOnFloor)
                return null;

            isOnFloor = false;

            DynamicNavSurface nav_surface = DynamicNavSurface.GetComponent(collider.gameObject);
            NavMeshHit hit;
            
            if(nav_surface){
                // On a dynamic nav surface, the point must lie within 1 unit of a DesignatorArea
                // box. Each box's closest point is computed in that box's local space, then moved
                // back to world space at the original height, and the nearest of these points is
                // used. With no box nearby, the result is null.
                Collider[] area_colliders = Physics.OverlapSphere(position, 1f, (1 << LayerMask.NameToLayer("DesignatorArea")));
                if(area_colliders != null){
                    Vector3 closest_point = Vector3.zero;
                    float minDistance = float.MaxValue;

                    foreach(Collider area_collider in area_colliders){
                        BoxCollider box = area_collider as BoxCollider;
                        if(box != null){
                            Bounds b = new Bounds(box.center, box.size);
                            
                            Vector3 closest = b.ClosestPoint(box.transform.InverseTransformPoint(position));
                            closest = box.transform.TransformPoint(closest);
                            closest.y = position.y;
                            float dist = Vector3.Distance(position, closest);

                            // find closest box
                            if(dist < minDistance){
                                minDistance = dist;
                                closest_point = closest;
                            }

                            isOnFloor = true;
                        }
                    }
                    if(isOnFloor){
                        position = closest_point;
                    }
                }
            }
            // only use default nav samples if its not in an nav mesh designator
            else if(NavMesh.SamplePosition(position, out hit, 1f, NavMesh.AllAreas)){
                Vector3 navMeshPosition = hit.position;
                navMeshPosition.y = position.y;
                // The sample is flattened to the original height, so only horizontal drift counts.
                // Example: for position (2, 0.8, 3) and sample (2, 0, 3.4), the distance is 0.4,
                // so the marker goes to (2, 0.8, 3.4).
                if(Vector3.Distance(navMeshPosition, position) < 0.5f){
                    isOnFloor = true;
                    position = navMeshPosition;
                }
            }

            if(isOnFloor){
                // create named game object
                AIMarker newMarker = null;
                if(prefab != null){
                    GameObject newMarkerGo = Instantiate(prefab, position, Quaternion.identity) as GameObject;
                    newMarker = newMarkerGo.GetComponent<AIMarker>();
                    // A prefab without an AIMarker is discarded, and null is returned.
                    if(newMarker == null){
                        Destroy(newMarkerGo);
                        return null;
                    }
                }
                else{
                    var go = new GameObject("NewWaypoint");
                    newMarker = go.AddComponent<AIMarker>();
                    newMarker.transform.position = position;
                    newMarker.duration = duration;
                    // Same reason as in the first CreateWaypoint: OnEnable ran before duration was
                    // set.
                    if(duration != 0)
                        newMarker.Invoke("KillMarker", duration);
                }
                
                // Markers on a dynamic surface are parented to it and record it as their owner, so
                // they move with the surface.
                if(nav_surface){
                    newMarker.transform.parent = nav_surface.transform;
                    newMarker.owner = nav_surface.gameObject;
                }
                return newMarker;
            }

            return null;
        }
    }
}
