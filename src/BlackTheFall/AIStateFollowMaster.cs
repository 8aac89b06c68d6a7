using UnityEngine;
using UnityEngine.AI;
using System.Collections;

namespace BlackTheFall
{
    //  This action has the animal trying to stay close to the selection master
    //  A follow marker is placed near the master whenever the master touches the ground
    //  and the animal moves to it when it is too far from the master
    public class AIStateFollowMaster : AIState
    {
        public AIActionMovePet  moveAction;                                     //  Move to action
        public float            followProximityDist     = 4.0f;                 //  Distance between node placed and current position if player is close 
        public float            followTriggerDist       = 6.0f;                 //  Distance to player that triggers the marker node creation 
        public float            npcFollowTrigger        = 3.0f;                 //  Distance to npc master to stop following  
        public float            npcFollowDist           = 2.0f;                 //  Distance to npc master to Set following node
        public float            farTriggerDist          = 30.0f;                //  Distance to master below which a direct request does not follow
        public float            speedTriggerDist        = 45.0f;                //  Distance to Player to trigger Run speed
        public float            cooldownTime            = 2.0f;                 //  Cooldown time after being blocked
        public float            followStride            = 1.0f;                 //  Distance between followNode and player

        AIMarker                _playerMarker;                                  //  Marker tagged has player
        Coroutine               _moveCooldown;                                  //  Cooldown coroutine when move action fails
        Coroutine               _updateDistance;                                //  Coroutine to update distace in the variable
        bool                    _computeDistance        = true;                 //  Skip distance update if user is switching master
        SplineCharController    _playerController;                              //  Cached Player controller
        AIMarker                _currentMasterFootMarker;                       //  Follow node created
        bool                    _masterChanged;                                 //  Master has changed        
        CommonCharController    _selectionMaster;                               //  Cached Selection master
        float                   _currentFollowTrigger;                          //  Follow Trigger Dist
        float                   _currentFollowDist;                             //  Follow Dist
        float                   _closeProximityDist     = 2.0f;                 //  Distance between node placed and current position if player is close                 
        Vector3                 _scaleVec;                                      //  Vector pointing forward used to ignore the height when getting distance to master

        public override void Awake()
        {
            base.Awake();
            // Subscribed once in Awake so master changes are seen even while another state is
            // active.
            brain.controller.OnSelectionMasterChangingHandler += OnMasterChanging;
            // (1,0,1): Vector3.Scale with this drops the y component, so distances are measured on
            // the ground plane only.
            _scaleVec = Vector3.forward + Vector3.right;
        }

        void Start()
        {
            _playerController = GameManager.Instance.PlayerController;
        }

        // Restart the move action if master is changing and disabling some conditions depending on the new master
        void OnMasterChanging(CommonCharController master)
        {
            if (brain.controller.SelectionMaster != null)
            {
                // Detach from the old master's footsteps before attaching to the new one, so only
                // one master ever moves the marker.
                brain.controller.SelectionMaster.GroundTouchEventHandler -= _MasterGroundTouchEvent;
            }

            // Set default distances
            _currentFollowTrigger = followTriggerDist;
            _currentFollowDist = followProximityDist;

            if (master != null)
            {
                master.GroundTouchEventHandler += _MasterGroundTouchEvent;

                // Non-player masters use the tighter npc distances, e.g. trigger 3 and follow 2
                // instead of 6 and 4.
                if (master != _playerController)
                {
                    _currentFollowTrigger = npcFollowTrigger;
                    _currentFollowDist = npcFollowDist;
                }
            }

            brain.SetVariable<float>("FollowDistance", _currentFollowTrigger);

            if (brain.State != this)
            {
                // Any other active state is dropped so the pet reacts to the new master; this
                // state itself stays running.
                brain.State = null;
            }

            brain.SetMarker(null, "Waypoint");
            _selectionMaster = master;

            if (brain.controller.SelectionMaster != null || master != null)
            {
                _masterChanged = true;
                // Skips one distance update so the facing target is not set from a stale master
                // during the switch.
                _computeDistance = false;

                int reqWp = 0;
                brain.GetVariable<int>("PendingWaypoint", ref reqWp);

                // If we are using a direct request be sure to cancel if we change master
                if (reqWp == (int)AIActionMovePoint.REQ_TYPE.DIRECT)
                {
                    brain.SetVariable<int>("PendingWaypoint", (int)AIActionMovePoint.REQ_TYPE.NONE);
                }

                brain.SetVariable<float>("Distance", (float)0.0f);

                if(master != null && master != GameManager.Instance.PlayerController)
                {
                    // Play a last step as soon as the soldier starts following if not already in the end action
                    master.CharSounds.EmitLastFootstep();
                }

            }
        }

        // Stop moving to current node if has arrived, got blocked, has stopped or aborted
        public override void OnSignal(string name)
        {
            bool detach = false;

            if(name == "Arrived")
            {
                // Arrival detaches without cooldown; only failures schedule a retry after
                // cooldownTime.
                detach = true;
            }
            else if(name == "Stop" || name == "Blocked" || name == "Abort")
            {
                if(_moveCooldown == null)
                {
                    _moveCooldown = StartCoroutine(MoveCooldown());
                }
                detach = true;
            }

            if (detach)
            {
                if (_updateDistance != null)
                {
                    StopCoroutine(_updateDistance);
                    _updateDistance = null;
                }
                

                // Waypoint is only cleared when it was set by this state, so waypoints from other
                // sources are left alone.
                if(brain.GetMarker("FollowWaypoint") != null)
                {
                    brain.SetMarker(null, "Waypoint");
                    brain.SetMarker(null, "FollowWaypoint");
                }
            }
        }

        // Wait Cooldown
        IEnumerator MoveCooldown()
        {
            yield return new WaitForSeconds(cooldownTime);

            _moveCooldown = null;
            // Retry the move once the cooldown ends; _MoveToMaster itself decides whether
            // following is still needed.
            _MoveToMaster();
        }

        // Keep on face object we are loooking at to follow player
        IEnumerator UpdateDistance()
        {
            while (true)
            {
                if (_selectionMaster != null && _computeDistance)
                {
                    // Ignore height
                    if (Vector3.Scale(_selectionMaster.transform.position - brain.controller.transform.position, _scaleVec).magnitude < _currentFollowTrigger)
                    {
                        (brain.controller as PetController).FacingTarget = _selectionMaster.transform;
                    }
                    else
                    {
                        (brain.controller as PetController).FacingTarget = null;
                    }

                }
                // Set after the check so a skipped frame from a master change only lasts one
                // frame.
                _computeDistance = true;
                yield return null;
            }
        }

        // Erase currnet marker
        public override void ResetState(bool force = true)
        {
            base.ResetState(force);

            if(_currentMasterFootMarker != null)
            {
                // The marker object is created by this state, so it is destroyed here; its
                // reference is only cleared by Unity's null check.
                Destroy(_currentMasterFootMarker.gameObject);
            }

            if(brain.controller.SelectionMaster)
                brain.controller.SelectionMaster.GroundTouchEventHandler -= _MasterGroundTouchEvent;
        }

        // Move to the follow marker if the master is far enough, else stop following
        void _MoveToMaster()
        {
            // Nothing to do until the master's first ground touch has created the marker.
            if(_currentMasterFootMarker == null)
                return;
            if (_selectionMaster == null)
            {
                return;
            }

            Vector3 diff = Vector3.Scale(brain.controller.transform.position, _scaleVec) - Vector3.Scale(_selectionMaster.transform.position, _scaleVec);
            float mag = Vector3.Magnitude(diff);

            // Check if the player is not too far and act accordingly
            // Do not follow if we are doing a direct request movement
            int wpType = 0; 
            brain.GetVariable<int>("PendingWaypoint", ref wpType);

            // Stops following when the master is within the follow trigger, or within
            // farTriggerDist (30) during a direct request, so a direct request wins unless the
            // master is very far.
            if((wpType == (int)AIActionMovePoint.REQ_TYPE.DIRECT && mag < this.farTriggerDist) || 
                mag < _currentFollowTrigger)
            {
                brain.SetMarker(null, "Waypoint");
                brain.SetMarker(null, "FollowWaypoint");

                if (moveAction.IsRunning)
                {
                    brain.EndAction(moveAction);
                }
            }
            else if (moveAction.ValidateWaypoint(_currentMasterFootMarker))
            {
                if(wpType == (int)AIActionMovePoint.REQ_TYPE.DIRECT)
                {
                    // A direct request overridden by following is announced so other code can
                    // react to the forced follow.
                    brain.Signal("ForcedFollow");
                }

                _masterChanged = false;
                brain.SetMarker(_currentMasterFootMarker, "Waypoint");
                brain.SetMarker(_currentMasterFootMarker, "FollowWaypoint");

                // For the player no distance is set; it stays 0 from the master change.
                if (_selectionMaster != _playerController)
                {
                    brain.SetVariable<float>("Distance", _currentFollowDist);
                }

                brain.SetVariable<int>("PendingWaypoint", (int)AIActionMovePoint.REQ_TYPE.NONE);
                brain.SetVariable<bool>("DynamicSpeed", true);

                // Just start if doing nothing else
                if (brain.State == this)
                {
                    // Restarting lets the move action pick up the moved marker instead of the old
                    // target.
                    brain.RestartAction(moveAction);

                    if (_updateDistance == null)
                    {
                        _updateDistance = StartCoroutine("UpdateDistance");
                    }
                }
                else if(brain.controller.IsInInteract())
                {
                    // If busy interacting, the interaction is dropped so the pet can catch up.
                    brain.controller.Use(false);
                }

                if (_moveCooldown != null)
                {
                    StopCoroutine(_moveCooldown);
                    _moveCooldown = null;
                }
            }
        }

        // Cancel pending actions
        public override void OnExit()
        {
            (brain.controller as PetController).FacingTarget = null;
            brain.SetVariable<bool>("DynamicSpeed", false);
            brain.SetVariable<float>("Distance", 0f);
            brain.EndAction(moveAction);
            // StopAllCoroutines does not null the handles, so they are cleared below to let the
            // next OnEnter start them again.
            StopAllCoroutines();

            if (_moveCooldown != null)
            {
                _moveCooldown = null;
            }

            if (_updateDistance != null)
            {
                _updateDistance = null;
            }

            _masterChanged = false;
        }

        // Start the move action, track distance and set animal to running
        public override void OnEnter()
        {
            _computeDistance = true;
            // Entry always uses the player trigger distance until a master change sets the npc
            // value.
            brain.SetVariable<float>("FollowDistance", followTriggerDist);
            brain.GetVariable<float>("CloseProximityDistance", ref _closeProximityDist);
            _MoveToMaster();
        }

        // Place the follow marker at the position if it lies on a valid surface
        bool _ValidatePosition(Vector3 pos, Collider col)
        {
            // Surfaces with a DynamicNavSurface are handled by raycast and parenting; others must
            // lie on the NavMesh.
            DynamicNavSurface dynSurface = DynamicNavSurface.GetComponent(col.gameObject);

            // Check that position has no DynamicNavSurface Zone (shadow areas should be safe!)
            if (dynSurface)
            {
                // Check if vantage point is active
                if (!dynSurface.disableFollow)
                {
                    // Position nav on surface
                    Ray ray = new Ray(pos + Vector3.up, -Vector3.up);
                    RaycastHit hit;

                    // Ray starts 1 unit above the point and reaches 2, so it finds the surface
                    // within 1 unit above or below.
                    if (col.Raycast(ray, out hit, 2))
                    {
                        pos = hit.point;
                        _currentMasterFootMarker.transform.position = pos;
                        _currentMasterFootMarker.owner = dynSurface.gameObject;
                        // Parented so the marker moves with the dynamic surface.
                        _currentMasterFootMarker.transform.parent = dynSurface.transform;
                        return true;
                    }
                }
            }
            else
            {
                //  No data regarding closest entry position in the nav system
                NavMeshHit navHit = new NavMeshHit();
                // Searches within 1 unit of the NavMesh.
                if (NavMesh.SamplePosition(pos, out navHit, 1.0f, NavMesh.AllAreas))
                {
                    //  Check distance is within reason to avoid it dropping down from one section of NavMesh to another
                    Vector3 closestFlat = navHit.position;
                    closestFlat.y = pos.y;
                    // Only horizontal drift under 0.5 is accepted; height is kept from pos so the
                    // marker cannot snap to a level above or below.
                    if (Vector3.Distance(closestFlat, pos) < 0.5f)
                    {
                        pos = closestFlat;
                        _currentMasterFootMarker.transform.position = pos;
                        _currentMasterFootMarker.owner = null;
                        _currentMasterFootMarker.transform.parent = null;
                        return true;
                    }
                }
            }

            return false;
        }

        // Place the marker closest to the master
        bool _GetFollowWaypoint(Vector3 pos, Collider col)
        {
            // Scatter attempt a number of times from the closestPoint, step in the intervel -1 > 0 > 1
            // in random increment to give some randomness to the marker positioning
            float followDist = UnityEngine.Random.Range(_closeProximityDist, followProximityDist);
            // Projects the pet onto the player's spline to learn which side of the spline it
            // stands on.
            float pointOnSpline = _playerController.CurrentSpline.GetClosestPointParam(brain.controller.GetCharPos(), 5, 0, 1, 0.01f);
            Vector3 playerPost = _playerController.CurrentSpline.GetPositionOnSpline(pointOnSpline);
            Vector3 source = (brain.controller.GetCharPos() - playerPost).normalized;
            float dot = Vector3.Dot(source, Vector3.Cross(_playerController.CurrentSpline.GetOrientationOnSpline(pointOnSpline) * Vector3.forward, Vector3.up));
            // The sign of the dot product against the spline's side vector picks the side, so
            // markers are placed on the pet's side first.
            float direction = -Mathf.Sign(dot);
            Vector3 playerDir = _playerController.CurrentSpline.GetOrientationOnSpline(_playerController.NormCharDistanceOnSpline) * Vector3.forward;
            playerDir.y = 0f;
            playerDir.Normalize(); 

            // In three iterations move one side then the other to randomize position
            // The value is not guaranteed to reach the specified multiplier because of obstacules
            for (float step = 1; step >= -1; step += -2)
            {
                for (float mult = 1; mult >= -1; mult += -2)
                {
                    // Ignore the player forward vector when computing the random angle between 30-90 degrees
                    // by detracting a portion of the player forward dot product
                    // If the player is looking towards the spot where we want to place the marker then we want more angle randomness
                    // Player is not facing where we want the marker then ignore extra angle randomness
                    float angleRandom = (float)UnityEngine.Random.Range(30, 90) + 60 * (1f - _playerController.FacingDirection*mult) / 2;
                    Quaternion rndAngle = Quaternion.AngleAxis((float)(step * direction) * angleRandom, Vector3.up);
                    Vector3 dest = _playerController.GetCharPos() + rndAngle * playerDir * followDist;

                    if (_ValidatePosition(dest, col))
                    {
                        return true;
                    }
                }
            }
            
            // If we get this far we get signal that we are blocked
            Signal("Blocked");
            return false;
        }

        // Decide if we want to create a new marker based on how far it is from the previous marker and
        // the distance from the pet to player
        bool _RecomputeFollowWaypoint()
        {

            // For the player, with no marker yet, the pet-to-player distance decides; otherwise
            // the marker-to-player distance does.
            if (brain.controller.SelectionMaster == _playerController)
            {
                bool minFollowTrigger = Vector3.Distance(Vector3.Scale(_playerController.GetCharPos(), _scaleVec), Vector3.Scale(brain.controller.GetCharPos(), _scaleVec)) > followTriggerDist;

                AIMarker followMarker = brain.GetMarker("FollowWaypoint");
                if(followMarker == null)
                {
                    return minFollowTrigger;
                }
                return Vector3.Distance(
                    Vector3.Scale(_currentMasterFootMarker.WaypointTransform.position, _scaleVec),
                    Vector3.Scale(_selectionMaster.transform.position, _scaleVec)) > followTriggerDist;
            }

            // For npc the distance should be sufficiently close for the soldier to take the leading position
            return Vector3.Distance(
                Vector3.Scale(_currentMasterFootMarker.WaypointTransform.position, _scaleVec),
                Vector3.Scale(_selectionMaster.transform.position, _scaleVec)) > followStride;
        }

        // Create or move the follow marker when the master touches the ground
        // For the player the marker is placed at a random angle around him, for an npc at the touched position
        void _MasterGroundTouchEvent(CommonCharController.GROUND_TOUCH_EVENT id, Collider col, Vector3 position)
        {
            // A new marker is placed when none exists, after a master change, or when the old one
            // is too far from the master.
            if (_currentMasterFootMarker == null || _masterChanged || _RecomputeFollowWaypoint())
            {
                if (_currentMasterFootMarker == null)
                {
                    GameObject obj = new GameObject("MasterFollowMarker");
                    AIMarker marker = obj.AddComponent<AIMarker>();
                    _currentMasterFootMarker = marker;
                }
                
                bool valid = true;
                if (_selectionMaster == _playerController)
                {
                    valid = _GetFollowWaypoint(position, col);
                }
                else
                {
                    valid = _ValidatePosition(position, col);
                }

                if (valid)
                {
                    // Only moves when following or interacting; in other states the marker is just
                    // kept up to date.
                    if (brain.State == this || brain.controller.IsInInteract())
                    {
                        _MoveToMaster();
                    }
                }
            }
        }
    }
}
