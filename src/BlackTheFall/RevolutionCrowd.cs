/*
 * Drives a crowd of revolutionaries through a per-frame state machine around a sentinel transform.
 * Awake collects every Revolutionary under the revolutionaries root, randomizes its scale and
 * colliders, and sorts it into a foreground or background list. Setting Stage to one of the
 * wall-destroying stages seeds each foreground member's excitement as a negative countdown based
 * on its distance to the sentinel. Update raises that value over time and plays a surprise or
 * cheer reaction when it crosses zero. Nothing runs while Stage is IDLE; otherwise each frame
 * steps every member, foreground then background, through _ProcessRevolutionaryState. That method
 * throttles reactivation and handles turning, backing out of the way and walking back to a saved
 * spot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlackTheFall
{
    public class RevolutionCrowd : MonoBehaviour
    {

        public Transform revolutionaries;
        /// <summary>
        /// Foreground members are the only ones given excitement and reactions; BACKGROUND types go
        /// to _revolutionariesBackground and are only stepped through their states.
        /// </summary>
        protected List<Revolutionary> _revolutionaries;
        protected List<Revolutionary> _revolutionariesBackground;
        public enum REVOLUTION_STAGE { IDLE, APROACHING_WALL, DESTROYING_WALL_START, DESTROYING_WALL };
        protected REVOLUTION_STAGE _stage;
        public Transform sentinel;
        /// <summary>
        /// Random per-member multipliers: x scales local X and Z together, y scales local Y, and
        /// both multiply the existing scale.
        /// </summary>
        public Vector2 revolutionaryMinScales = new Vector2(0.95f, 0.9f);
        public Vector2 revolutionaryMaxScales = new Vector2(1.05f, 1.1f);
        /// <summary>
        /// Range for an independent random factor applied to the radius of each CapsuleCollider on
        /// a member.
        /// </summary>
        public float collidersMinScale = 0.7f;
        public float collidersMaxScale = 1.6f;

        //Each instance of the revolution crowd has two fields:
        // -the calculated excitement level with a specific instance method
        // -the excitement this instance adds to the behaviuor the particular revolutionary has
        //
        // This way, even if this particular revolution crowd stops exciting the revolutionaries more
        // they will keep excited for some time
        public Vector2 excitementDistances_Surprise = new Vector2(10f, 75f);
        /// <summary>
        /// Each pair is (near, far). Closer than Distances.x gives Levels.x and farther than
        /// Distances.y gives Levels.y; a Random offset is then added and the result is clamped to
        /// at most zero.
        /// </summary>
        public Vector2 excitementLevels_Surprise = new Vector2(0f, -10f);
        public Vector2 excitementRandom_Surprise = new Vector2(-0.5f, 0.5f);

        public Vector2 excitementDistances_Cheer = new Vector2(10f, 75f);
        public Vector2 excitementLevels_Cheer = new Vector2(0f, -20f);
        public Vector2 excitementRandom_Cheer = new Vector2(-0.5f, 0.5f);

        /// <summary>
        /// Excitement gained per second; a member seeded at -5 reaches zero after 12.5 seconds at
        /// 0.4.
        /// </summary>
        public float excitementSpeed = 0.4f;
        public float walkSpeed = 1.5f;
        public float walkBackSpeed = 2.5f;

        public AnimationCurve idleToWalkAnimCurve;
        public AnimationCurve idleToWalkBackAnimCurve;
        public AnimationCurve walkToIdleAnimCurve;
        public AnimationCurve walkToWalkBackAnimCurve;
        public AnimationCurve walkBackToIdleAnimCurve;
        public AnimationCurve walkBackToWalkAnimCurve;

        public AudioClip coughSound;

        /// <summary>
        /// Plane through the sentinel with the sentinel's right vector as normal, built lazily at
        /// most once per frame; a distance of float.MaxValue marks it as not yet built this frame.
        /// </summary>
        protected Plane _sentinelPlane = new Plane();
        public float outOfRevWayRotSpeed = 360f;
        public float turnToSentinelWayRotSpeed = 50f;
        public float outOfSentinelWayRotSpeed = 250f;
        public float outOfSentinelWayMoveBackRot = 100f;
        public float followSentinelRotSpeed = 200f;
        public float pusherMoveAngle = 65f;
        public float revPusherInertiaDuration = 0.4f;
        public float sentinelPusherInertiaDuration = 0.3f;

        /// <summary>
        /// Sets the rate for reactivating inactive members: the per-frame limit is ceil(20 ×
        /// deltaTime). For example, 60 fps gives 0.33 rounded up to 1, and 10 fps gives 2.
        /// </summary>
        private const uint perFrameMaxEnables = 20;
        private uint currPerFrameEnables = 0;

        /// <summary>
        /// The lists are created before gathering because _GatherRevolutionaries returns early
        /// while they are null.
        /// </summary>
        private void Awake()
        {
            _revolutionaries = new List<Revolutionary>();
            _revolutionariesBackground = new List<Revolutionary>();
            _stage = REVOLUTION_STAGE.IDLE;

            _GatherRevolutionaries();
        }

        private void Start()
        {
            // Update resets the plane's distance every frame before any use, so this value is only
            // a starting state.
            _sentinelPlane = new Plane();
        }

        protected void _GatherRevolutionaries()
        {
            if (_revolutionaries == null ||
                _revolutionariesBackground == null)
            {
                return;
            }

            _revolutionaries.Clear();
            _revolutionariesBackground.Clear();

            if (!revolutionaries)
            {
                return;
            }

            // includeInactive true picks up disabled members, which Update later reactivates
            // gradually; the root transform itself is checked too.
            Transform[] transforms = revolutionaries.GetComponentsInChildren<Transform>(true);
            foreach (Transform trans in transforms)
            {
                Revolutionary rev = trans.GetComponent<Revolutionary>();
                if (rev)
                {
                    AddRevolutionary(rev, false);
                }
            }
        }

        /// <summary>
        /// Needs the lists created in Awake. Members added later go through the same sorting,
        /// randomizing and reset of excitement and saved position.
        /// </summary>
        public void AddRevolutionary(Revolutionary rev, bool startRightAway)
        {
            rev.crowd = this;

            if (rev.revType != Revolutionary.REV_TYPE.BACKGROUND)
            {
                _revolutionaries.Add(rev);
            }
            else
            {
                _revolutionariesBackground.Add(rev);
            }

            // Negative infinity stays negative however much Update adds, so the member never
            // reacts until Stage seeds a finite value.
            rev.excitement = float.NegativeInfinity;

            //randomize him a little
            float randValue = Random.value;
            // Example: randValue 0.5 gives 1.0 for X and Z, and randValue 0 gives 0.95. The
            // factors multiply the current scale, so adding the same member twice compounds them.
            float newScaleX = Mathf.Lerp(revolutionaryMinScales.x, revolutionaryMaxScales.x, randValue);
            randValue = Random.value;
            float newScaleY = Mathf.Lerp(revolutionaryMinScales.y, revolutionaryMaxScales.y, randValue);

            rev.transform.localScale = new Vector3(rev.transform.localScale.x * newScaleX,
                                                       rev.transform.localScale.y * newScaleY,
                                                       rev.transform.localScale.z * newScaleX);

            CapsuleCollider[] capsules = rev.GetComponents<CapsuleCollider>();
            foreach (CapsuleCollider capsule in capsules)
            {
                capsule.radius *= Mathf.Lerp(collidersMinScale, collidersMaxScale, Random.value);
            }

            // float.MaxValue means there is no saved position to walk back to; _ResumePosition and
            // _CheckResumePos test for it.
            rev.resumePosX = float.MaxValue;
        }

        public REVOLUTION_STAGE Stage
        {
            get
            {
                return _stage;
            }

            // Excitement is seeded only on an actual change into a wall-destroying stage, only for
            // foreground members, and only when sentinel is set. Reassigning the same stage does
            // nothing.
            set
            {
                if (_stage != value)
                {
                    _stage = value;

                    if (value == REVOLUTION_STAGE.DESTROYING_WALL_START ||
                        value == REVOLUTION_STAGE.DESTROYING_WALL)
                    {
                        if (sentinel)
                        {
                            foreach (Revolutionary rev in _revolutionaries)
                            {
                                float dist = (sentinel.position - rev.transform.position).magnitude;

                                if (value == REVOLUTION_STAGE.DESTROYING_WALL_START)
                                {
                                    _ComputeExcitement(rev, dist, excitementDistances_Surprise, excitementLevels_Surprise, excitementRandom_Surprise);
                                }
                                else
                                {
                                    _ComputeExcitement(rev, dist, excitementDistances_Cheer, excitementLevels_Cheer, excitementRandom_Cheer);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example with the surprise defaults: dist 42.5 gives t = (42.5 - 10) / 65 = 0.5, so
        /// Lerp(0, -10, 0.5) = -5, and then an offset in [-0.5, 0.5] is added. Members nearer than
        /// 10 start at 0 plus the offset, clamped to 0, and react on the next frame.
        /// </summary>
        protected void _ComputeExcitement(Revolutionary rev, float dist, Vector2 excitementDistances, Vector2 excitementLevels, Vector2 excitementRandom)
        {
            if (dist < excitementDistances.x)
            {
                rev.excitement = excitementLevels.x;
            }
            else if (dist > excitementDistances.y)
            {
                rev.excitement = excitementLevels.y;
            }
            else
            {
                rev.excitement = Mathf.Lerp(excitementLevels.x,
                                                 excitementLevels.y,
                                                (dist - excitementDistances.x) / (excitementDistances.y - excitementDistances.x));
            }

            rev.excitement += Mathf.Lerp(excitementRandom.x, excitementRandom.y, Random.value);
            // The clamp keeps every seeded value at or below zero, so Update still counts it up
            // and triggers the reaction.
            if (rev.excitement > 0)
            {
                rev.excitement = 0;
            }
        }

        private void Update()
        {
            if (_stage == REVOLUTION_STAGE.IDLE)
            {
                return;
            }

            // The first frame after leaving IDLE only sets the animation manager's decompress flag
            // and returns, so state processing starts one frame later.
            if(MeshAnimatorManager.Instance.forceAnimDecompress == false)
            {
                MeshAnimatorManager.Instance.forceAnimDecompress = true;
                return;
            }

            if (_stage == REVOLUTION_STAGE.DESTROYING_WALL_START ||
                _stage == REVOLUTION_STAGE.DESTROYING_WALL)
            {
                foreach (Revolutionary rev in _revolutionaries)
                {
                    // Only values at or below zero are advanced. Once a member crosses zero and
                    // its reaction plays, it is no longer touched here, so each seeding triggers
                    // one reaction.
                    if (rev.excitement <= 0)
                    {
                        // Members busy getting out of someone's way are pinned at zero, so they
                        // react on the first frame after leaving those states.
                        if (rev.state == Revolutionary.STATE.TURN_TO_SENTINEL ||
                            rev.state == Revolutionary.STATE.OUT_OF_SENTINEL_WAY ||
                            rev.state == Revolutionary.STATE.OUT_OF_REV_WAY)
                        {
                            rev.excitement = 0;
                            continue;
                        }

                        rev.excitement += excitementSpeed * Time.deltaTime;

                        if (rev.excitement > 0)
                        {
                            if (_stage == REVOLUTION_STAGE.DESTROYING_WALL)
                            {
                                rev.PlayState(Revolutionary.STATE.CHEER, 6, false);
                            }
                            else
                            {
                                rev.PlayState(Revolutionary.STATE.WALL_DESTROY_SURPRISE, 5, false);
                            }
                        }
                    }
                }
            }

            // Marks the shared sentinel plane as stale and restarts the activation count for this
            // frame.
            _sentinelPlane.distance = float.MaxValue;
            currPerFrameEnables = 0;

            foreach (Revolutionary rev in _revolutionaries)
            {
                _ProcessRevolutionaryState(rev);
            }

            foreach (Revolutionary rev in _revolutionariesBackground)
            {
                _ProcessRevolutionaryState(rev);
            }
        }

        private void _ProcessRevolutionaryState(Revolutionary rev)
        {
            // The counter rises for each inactive member met, including skipped ones. Once the
            // frame's limit is passed, the remaining inactive members wait for later frames and
            // skip state processing; with deltaTime 0 the limit is 0 and none is activated.
            if (!rev.isActiveAndEnabled)
            {
                currPerFrameEnables++;
                uint maxActivationTime = (uint)Mathf.CeilToInt(perFrameMaxEnables * Time.deltaTime);
                if (currPerFrameEnables > maxActivationTime)
                {
                    return;
                }

                rev.gameObject.SetActive(true);
            }

            switch (rev.state)
            {
                // Members wait here until their mesh animator is initialized.
                case Revolutionary.STATE.UNINITIATED:
                    {
                        if (rev.meshAnimator.Initialized)
                        {
                            rev.PlayState(Revolutionary.STATE.AT_THE_WALL, 3, true);
                        }
                        break;
                    }
                case Revolutionary.STATE.AT_THE_WALL:
                    {
                        // Every 4 seconds a pushed member checks for a push loop. If its pusher is
                        // pushed by it, or its pusher's pusher is, it starts moving out of the
                        // way; a lastEventTime of float.MaxValue disables this check.
                        if (rev.lastEventTime != float.MaxValue &&
                            rev.pusher)
                        {
                            if (Time.time - rev.lastEventTime > 4)
                            {
                                rev.lastEventTime = Time.time;

                                Revolutionary pusherRev = rev.pusher.GetComponent<Revolutionary>();
                                if (pusherRev && pusherRev.pusher)
                                {
                                    if (pusherRev.pusher == rev.transform)
                                    {
                                        rev.PlayState(Revolutionary.STATE.OUT_OF_REV_WAY, -1, false);
                                    }
                                    else
                                    {
                                        pusherRev = pusherRev.pusher.GetComponent<Revolutionary>();
                                        if (pusherRev && pusherRev.pusher == rev.transform)
                                        {
                                            rev.PlayState(Revolutionary.STATE.OUT_OF_REV_WAY, -1, false);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a pusher, STA members pick an idle event animation on every
                            // frame they stay here.
                            if (rev.revType == Revolutionary.REV_TYPE.STA)
                            {
                                rev.ChooseIdleEventAnim();
                            }
                        }

                        break;
                    }
                case Revolutionary.STATE.TURN_TO_SENTINEL:
                    {
                        if (sentinel)
                        {
                            Vector3 dir = sentinel.position - rev.transform.position;
                            dir.y = 0;
                            Vector3 fwdDir = rev.transform.forward;
                            float angle = Vector3.Angle(dir, fwdDir);
                            // Turns toward the sentinel until the angle drops to
                            // outOfSentinelWayMoveBackRot (100 degrees by default) or less, then
                            // starts backing away. y is zeroed so only the yaw changes.
                            if (angle > outOfSentinelWayMoveBackRot)
                            {
                                float rotSpeed = turnToSentinelWayRotSpeed * Time.deltaTime;
                                rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), rotSpeed);
                            }
                            else
                            {
                                rev.PlayState(Revolutionary.STATE.OUT_OF_SENTINEL_WAY, 2, false);
                            }
                        }
                        break;
                    }
                case Revolutionary.STATE.OUT_OF_SENTINEL_WAY:
                case Revolutionary.STATE.OUT_OF_SENTINEL_WAY_INERTIA:
                    {
                        float sentinelAngle = Vector3.Angle(rev.transform.forward, sentinel.forward);

                        // Members not roughly perpendicular to the sentinel's forward (95 to 105
                        // degrees) turn to face across its path toward its centre line, so walking
                        // backwards carries them further out. For example, a member left of the
                        // sentinel has a negative plane distance, faces sentinel.right and backs
                        // off to the left.
                        if (sentinelAngle < 95 || sentinelAngle > 105)
                        {
                            if (_sentinelPlane.distance == float.MaxValue)
                            {
                                _sentinelPlane.SetNormalAndPosition(sentinel.right, sentinel.position);
                            }

                            bool facingRight = _sentinelPlane.GetDistanceToPoint(rev.transform.position) < 0;
                            Vector3 dir;
                            if (facingRight)
                            {
                                dir = sentinel.right;
                            }
                            else
                            {
                                dir = -sentinel.right;
                            }

                            rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), outOfSentinelWayRotSpeed * Time.deltaTime);
                        }

                        // The state is replayed and the member moved backwards every frame; the
                        // inertia variant ends sentinelPusherInertiaDuration seconds after
                        // lastEventTime.
                        rev.PlayState(rev.state, 2, false);
                        rev.ApplyMovement(-rev.transform.forward, walkBackSpeed * Time.deltaTime);

                        if (rev.state == Revolutionary.STATE.OUT_OF_SENTINEL_WAY_INERTIA)
                        {
                            if (Time.time - rev.lastEventTime > sentinelPusherInertiaDuration)
                            {
                                rev.ResumeAfterBeingPushed();
                            }
                        }

                        break;
                    }
                case Revolutionary.STATE.LOOKING_AT_SENTINEL:
                    {
                        // Follows the sentinel only when it drifts more than 20 degrees off the
                        // member's facing, which leaves a dead zone. Turning is skipped on a frame
                        // where a walk back to the saved position begins.
                        if (!_CheckResumePos(rev))
                        {
                            Vector3 dir = sentinel.position - rev.transform.position;
                            dir.y = 0;
                            Vector3 fwdDir = rev.transform.forward;
                            float angle = Vector3.Angle(dir, fwdDir);
                            if (angle > 20)
                            {
                                rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), followSentinelRotSpeed * Time.deltaTime);
                                rev.PlayState(Revolutionary.STATE.LOOKING_AT_SENTINEL, 0, false);
                            }
                        }

                        break;
                    }
                case Revolutionary.STATE.RESUME_POSITION:
                    {
                        // The boolean result is not needed here; on arrival, the state ends inside
                        // _ResumePosition.
                        _ResumePosition(rev);
                        break;
                    }
                case Revolutionary.STATE.WALL_DESTROY_SURPRISE:
                    {
                        _RotateToSentinel(rev);
                        break;
                    }
                // Cheering members keep facing the sentinel until _CheckResumePos sends them back
                // to their saved spot.
                case Revolutionary.STATE.CHEER:
                    {
                        if (!_CheckResumePos(rev))
                        {
                            _RotateToSentinel(rev);
                        }
                        break;
                    }
                case Revolutionary.STATE.OUT_OF_PLAYER_WAY:
                    {
                        // A member leaves this state only while the game manager is disabled, by
                        // taking its current position as the saved one and resuming at once.
                        if (!GameManager.Instance.enabled)
                        {
                            rev.resumePosX = rev.transform.position.x;
                            rev.resumePosZ = rev.transform.position.z;
                            rev.pusher = null;
                            rev.ResumeAfterBeingPushed();
                        }

                        break;
                    }
                case Revolutionary.STATE.OUT_OF_REV_WAY:
                case Revolutionary.STATE.OUT_OF_REV_WAY_INERTIA:
                    {
                        // Faces the pusher at outOfRevWayRotSpeed and backs away only once within
                        // pusherMoveAngle of it. The inertia variant ends revPusherInertiaDuration
                        // seconds after lastEventTime.
                        if (rev.pusher)
                        {
                            Vector3 dir = rev.pusher.position - rev.transform.position;
                            dir.y = 0;
                            Vector3 fwdDir = rev.transform.forward;
                            float angle = Vector3.Angle(dir, fwdDir);

                            rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), outOfRevWayRotSpeed * Time.deltaTime);

                            if (angle < pusherMoveAngle)
                            {
                                rev.ApplyMovement(-rev.transform.forward, walkBackSpeed * Time.deltaTime);
                                rev.PlayState(rev.state, 2, false);
                            }
                        }

                        if (rev.state == Revolutionary.STATE.OUT_OF_REV_WAY_INERTIA)
                        {
                            if (Time.time - rev.lastEventTime > revPusherInertiaDuration)
                            {
                                rev.ResumeAfterBeingPushed();
                            }
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Walks on the XZ plane toward the saved position and turns to face the walking direction.
        /// Returns true while still walking, and false when there is no saved position or on
        /// arrival.
        /// </summary>
        private bool _ResumePosition(Revolutionary rev)
        {
            if (rev.resumePosX != float.MaxValue)
            {
                Vector3 vec = new Vector3(rev.resumePosX, 0, rev.resumePosZ) - new Vector3(rev.transform.position.x, 0, rev.transform.position.z);
                vec.Normalize();
                float movementOffset = walkSpeed * Time.deltaTime;
                // The step is held below the 0.5 arrival tolerance so a member cannot step across
                // the arrival box; for example, walkSpeed 1.5 at deltaTime 0.4 would be 0.6 and
                // becomes 0.49.
                if (movementOffset >= 0.5f)
                {
                    movementOffset = 0.49f;
                }

                rev.ApplyMovement(vec, movementOffset);

                // Arrival is tested per axis, as a square of half-width 0.5 around the saved spot;
                // on arrival the saved position is cleared before resuming.
                if (Mathf.Abs(rev.transform.position.x - rev.resumePosX) < 0.5f)
                {
                    if (Mathf.Abs(rev.transform.position.z - rev.resumePosZ) < 0.5f)
                    {
                        rev.resumePosX = float.MaxValue;
                        rev.ResumeAfterBeingPushed();
                        rev.pusher = null;
                        return false;
                    }
                }

                Vector3 dir = vec;
                dir.y = 0;

                rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), followSentinelRotSpeed * Time.deltaTime);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides, at most once a second after lastEventTime, whether to start walking back to the
        /// saved position. Returns true only when it switches the member to RESUME_POSITION.
        /// </summary>
        private bool _CheckResumePos(Revolutionary rev)
        {
            if (rev.resumePosX != float.MaxValue)
            {
                bool b = false;
                if (Time.time - rev.lastEventTime > 1f)
                {
                    b = true;
                    if (rev.pusher)
                    {
                        // Waits while the pusher is still within maxDist of the saved spot on XZ:
                        // 13 for the sentinel during APROACHING_WALL or DESTROYING_WALL_START, 6
                        // for it otherwise, and 2 for another member. Example: a sentinel 8 units
                        // away blocks the walk back during APROACHING_WALL but not during
                        // DESTROYING_WALL.
                        Vector2 maxDistVec = new Vector2(rev.pusher.position.x - rev.resumePosX, rev.pusher.position.z - rev.resumePosZ);
                        float maxDist;
                        if (rev.pusher == sentinel)
                        {
                            if (_stage == RevolutionCrowd.REVOLUTION_STAGE.APROACHING_WALL ||
                                _stage == REVOLUTION_STAGE.DESTROYING_WALL_START)
                            {
                                maxDist = 13;
                            }
                            else
                            {
                                maxDist = 6;
                            }
                        }
                        else
                        {
                            maxDist = 2;
                        }

                        if (maxDistVec.magnitude <= maxDist)
                        {
                            b = false;
                        }
                    }

                    if (b)
                    {
                        rev.PlayState(Revolutionary.STATE.RESUME_POSITION, 1, false);
                        return true;
                    }
                    else
                    {
                        // Restarting the timer makes the next check come at least a second later.
                        rev.lastEventTime = Time.time;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Turns toward the sentinel on the yaw axis at followSentinelRotSpeed on every call, with
        /// no dead zone.
        /// </summary>
        private void _RotateToSentinel(Revolutionary rev)
        {
            Vector3 dir = sentinel.position - rev.transform.position;
            dir.y = 0;
            Vector3 fwdDir = rev.transform.forward;
            float angle = Vector3.Angle(dir, fwdDir);

            rev.transform.rotation = Quaternion.RotateTowards(rev.transform.rotation, Quaternion.LookRotation(dir), followSentinelRotSpeed * Time.deltaTime);
        }
    }
}
