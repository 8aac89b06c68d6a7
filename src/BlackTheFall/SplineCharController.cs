/*
 * Moves a character along a spline. Its position is kept as a distance along the current spline,
 * animation root motion is projected back onto the curve, and the character is turned to face
 * along the spline tangent with a facing sign of +1 or -1. On each physics step FixedUpdate maps
 * input to animator parameters and then runs a priority chain of Update_* handlers (interact,
 * non-interruptable, death, fall, ledges, crouch, jump, events, item, turn, walk, idle); the first
 * one that claims the frame ends it. OnAnimatorMove runs a matching chain of OnAnimatorMove_*
 * handlers that turn root motion into a move and rotation held to the spline. Animator state enter
 * and exit callbacks flip facing, resize the collider and close turns. Spline lookups are cached
 * per reference point, and that cache must be cleared with ResetSplinePosCache whenever the spline
 * changes or the character jumps to a new place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utils;

namespace BlackTheFall
{

    /// <summary>
    /// Abstract spline-bound character. It holds the spline position caches, the facing sign and
    /// the turn, ledge, fall, jump and interact logic layered over CommonCharController. Most state
    /// lives in AnimState fields that are written through AnimStateManager.ChangeState, so the
    /// animator parameters stay in step with the code.
    /// </summary>
    public abstract class SplineCharController : CommonCharController
    {


        #region VARIABLES

        #region SplinePos

        /// <summary>
        /// World-unit radius used in two ways by _GetClosestDistanceOnSpline. A move shorter than
        /// this since the last lookup allows the incremental search, and the windowed search covers
        /// this distance on each side of the last parameter. It is static and not readonly, so
        /// changing it affects every instance.
        /// </summary>
        protected static float c_splinePosSearchDistance = 1.0f;

        /// <summary>
        /// Its numeric value indexes the two-slot cache arrays below: CHAR_POS (0) is used with
        /// _charPos and TRANSFORM (1) with _transform.position. NO would fall outside the
        /// two-element arrays, so only the first two values work as indexes.
        /// </summary>
        protected enum E_DIST_TO_SPLINE_REFERENCE
        {
            CHAR_POS,
            TRANSFORM,
            NO,
        }

        /// <summary>
        /// Bit positions in _usePlayerInputFlags. A feature is enabled when bit (1 &lt;&lt; value)
        /// is set; the code here tests JUMP, JUMP_BACK, LEDGE_GRAB, CROUCH and RUN.
        /// </summary>
        public enum PLAYER_INPUT
        {
            ALL,
            HORIZONTAL,
            VERTICAL,
            MOUSE,
            INTERACT,
            ADDITIONAL,
            CROUCH,
            LEDGE_GRAB,
            JUMP,
            RUN,
            JUMP_BACK,
        }

        protected SpawnInfoData serializedData;
        protected Spline _currentSpline;
        protected PreprocessSpline _currentPreprocessSpline;
        /// <summary>
        /// Largest change in x or z, in world units, for which a query point still counts as
        /// unchanged, so cached spline results are reused. Height (y) is never compared, so moving
        /// only vertically never invalidates the cache.
        /// </summary>
        const float splineDifEpsilon = 0.0001f;

        /// <summary>
        /// Last reported world distance along the spline, one slot per reference. Slot 0 is also
        /// written by OnSetDistanceOnSpline and is read directly by ResetSplinePosition and
        /// _GetGrabberPosition.
        /// </summary>
        protected float[] _distanceOnSpline = new float[2];
        /// <summary>
        /// Normalized spline parameter (0..1) found by the last lookup in each slot. MaxValue means
        /// unknown, which forces a full-length search instead of an incremental one.
        /// </summary>
        protected float[] _prevPosOnSpline = new float[2] { float.MaxValue, float.MaxValue };
        /// <summary>
        /// World distance (parameter times spline length) returned on a cache hit.
        /// </summary>
        protected float[] _closestDistanceOnSpline = new float[2];
        /// <summary>
        /// Query position of the last lookup in each slot. An x of MaxValue marks the slot as
        /// empty.
        /// </summary>
        protected Vector3[] _prevDistanceOnSplinePos = new Vector3[2];
        /// <summary>
        /// Spline used by the last lookup in each slot; a different current spline makes the slot
        /// stale.
        /// </summary>
        protected Spline[] _prevDistanceOnSplineSpline = new Spline[2];
        /// <summary>
        /// Cache for CharOrientationOnSpline, keyed on the transform's x and z and on the spline.
        /// </summary>
        protected Quaternion _orientationOnSpline;
        protected Vector3 _prevOrientationOnSplinePos;
        protected Spline _prevOrientationOnSplineSpline;

        /// <summary>
        /// +1 to face along the spline's forward direction, -1 to face against it. Orientations
        /// taken from the spline are turned by 180 degrees when this is negative.
        /// </summary>
        protected int _facingDirection = 1;

        /// <summary>
        /// Default angular speed, in degrees per second, for steering back to the spline.
        /// _customSplineRotCorrectionSpeed holds the speed in use now; SetFacingDirection can raise
        /// it, and it drops back to this default once the character is within about 8 degrees of
        /// the spline direction (dot product above 0.99).
        /// </summary>
        protected float c_defaultSplineRotCorrectionSpeed = 200.0f;
        protected float _customSplineRotCorrectionSpeed = 200.0f;

        // turn
        protected AnimState<float> _turnDirection;
        protected AnimState<float> _turnAnim;
        protected AnimState<float> _turnReverseAnim;

        #endregion

        #region Falling
        
        /// <summary>
        /// Falling is simulated in code: the downward speed starts at startingGravityVelocity and
        /// grows by 9.81 times gravityMultiplier per second. walkingFallTime is how long a fall
        /// that began from walking waits before the full fall state is raised.
        /// </summary>
        public float startingGravityVelocity = 5.0f;
        public float gravityMultiplier = 2.0f;
        public float walkingFallTime = 0.25f;
        /// <summary>
        /// Current downward speed during a fall. It is reset to startingGravityVelocity on the
        /// first falling frame.
        /// </summary>
        protected float _fallingGravityVelocity;

        #endregion

        #region Interact
        
        /// <summary>
        /// Step-up speed used by _KeepOnGroundAtInteract. A value of 0 turns that ground snapping
        /// off.
        /// </summary>
        protected float _keepOnGroundAtInterfactSpeed;
        /// <summary>
        /// Seconds after an interaction starts before ground snapping begins.
        /// </summary>
        protected float _keepOnGroundAtInteractDelay;
        /// <summary>
        /// Time.time when the current interaction started, or MaxValue when none has started yet.
        /// It is set by OnAnimatorMove_Interact and cleared when a new goto begins.
        /// </summary>
        protected float _startInteractTime = float.MaxValue;

        #endregion

        #region Ledges

        #region LEDGES PARAMS

        /// <summary>
        /// Largest horizontal distance from a grabber at which a small-box climb from normal hang
        /// height is tried.
        /// </summary>
        protected float c_ledgeClimbLowMaxDistance = 1.1f;

        protected float _ledgeGoDownHangingFacing_startRotInterpolation;

        /// <summary>
        /// Normalized clip time after which the hang-go-up animation starts blending its rotation
        /// toward the spline.
        /// </summary>
        protected float _ledgeHangingGoUp_startRotInterpolation;

        /// <summary>
        /// Normalized time in the hang-go-up clip after which character collision is enabled again
        /// and ground contact is checked.
        /// </summary>
        protected float _ledge_startHangingGoUpCollision;

        /// <summary>
        /// Normalized times in the hang-go-down clip. Before StillHanging the character rides the
        /// platform; up to FallCollision a ground touch becomes a landing; after WallCollision a
        /// wall hit turns the move into a fall.
        /// </summary>
        protected float _ledge_startHangingGoDownStillHanging;
        protected float _ledge_startHangingGoDownFallCollision;
        protected float _ledge_startHangingGoDownWallCollision;

        /// <summary>
        /// Normalized clip times after which collision comes back during low and medium climbs.
        /// </summary>
        protected float _ledge_startClimbSmallCollision;

        protected float _ledge_startClimbMediumCollision;

        #endregion

        #region SMALL BOX

        /// <summary>
        /// Extra height added to the target of the small-box height match.
        /// </summary>
        public float smallBoxHeightBias;
        /// <summary>
        /// The small-box match casts a ray smallBoxAdjustForwardDist ahead of the character,
        /// looking down over smallBoxAdjustDownDist with smallBoxAdjustTolerance above, to find the
        /// step top.
        /// </summary>
        public float smallBoxAdjustForwardDist = 0.25f;
        public float smallBoxAdjustDownDist = 0.5f;
        public float smallBoxAdjustTolerance = 1.5f;

        /// <summary>
        /// When false, a small-box climb while facing +1 is refused and a denied event is raised
        /// instead.
        /// </summary>
        public bool allowSmallBoxClimbRight = true;

        /// <summary>
        /// When false, a small-box climb while facing -1 is refused.
        /// </summary>
        public bool allowSmallBoxClimbLeft = true;

        #endregion

        /// <summary>
        /// Dead-zone thresholds on the input axes. While hanging, for example, vertical input below
        /// -0.7 drops down, above 0.4 climbs up, and horizontal input more than 0.6 against the
        /// facing counts as pushing backward.
        /// </summary>
        protected const float ledgeClimbInputSensitivityThreshold = 0.5f;
        protected const float ledgeHangingUpInputSensitivity = 0.4f;
        protected const float ledgeHangingDownInputSensitivity = 0.7f;
        protected const float ledgeHangingHorizInputSensitivity = 0.6f;
        /// <summary>
        /// While set, pushing up while looking back climbs instead of dropping back down.
        /// </summary>
        protected bool _secondaryVerticalInput;
        #endregion

        #region NUDGE


        /// <summary>
        /// Handle of the running coroutine that clears the denied state, kept so a new Denied
        /// assignment can stop the old timer first.
        /// </summary>
        System.Collections.IEnumerator _RemovedDeniedIter = null;
        /// <summary>
        /// Target position the character slides toward in OnAnimatorMove. An x of MaxValue means no
        /// nudge is pending.
        /// </summary>
        protected Vector3 _nudgePos;
        /// <summary>
        /// Current rotation speed toward the spline, in degrees per second. _GetSmoothRotToSpline
        /// ramps it and _UpdateSmoothRotToSpline resets it from animation rotation.
        /// </summary>
        protected float _currRotToSplineSpeed;
        /// <summary>
        /// Largest change per second of _currRotToSplineSpeed. MaxValue turns the ramp off, so the
        /// desired speed applies at once.
        /// </summary>
        protected float _currRotToSplineSpeedChange = c_rotToSplineSpeedChange;
        const float c_rotToSplineSpeedChange = 1000.0f;
        /// <summary>
        /// Below this angle (50 degrees) from the spline direction, the rotation speed is scaled
        /// down in proportion to the angle.
        /// </summary>
        const float c_slowDownRotToSplineAng = 50.0f;
        /// <summary>
        /// Set when a nudge landing found no ground yet, so OnAnimatorMove_Events keeps probing
        /// each frame until it lands.
        /// </summary>
        bool _checkLandFromNudge;

        #endregion

        #region TURN

        /// <summary>
        /// Turn timing and speed tuning. Fields not given a value here start at 0, and for the
        /// rot-speed fields 0 means rotation follows the animation until the smooth-out time.
        /// </summary>
        protected float c_turnOnSpotDuration;
        protected float c_turnInWalkDuration;
        protected float c_turnInRunDuration;
        protected float c_turnInCrouchIdleDuration;
        protected float c_turnInCrouchWalkDuration;
        /// <summary>
        /// Horizontal input against the facing that is smaller in magnitude than this is zeroed, so
        /// no turn starts.
        /// </summary>
        protected float c_minMovementToTurn = 0.15f;

        /// <summary>
        /// How far ahead, or behind, the edge and wall probes look.
        /// </summary>
        protected float c_forwardCheckEdgeDistance = 0.35f;
        protected float c_walkEndTurnAngle;
        protected float c_runEndTurnAngle;
        /// <summary>
        /// A turn keeps claiming the frame in Update_Turn until the character is within these
        /// angles of the new facing.
        /// </summary>
        protected float c_idleTurnInterruptAngle = 10.0f;
        protected float c_walkTurnInterruptAngle = 10.0f;
        protected float c_runTurnInterruptAngle = 10.0f;
        protected float c_afterJumpTurnInterruptAngle = 5.0f;

        /// <summary>
        /// Time.time when the last turn started, or MaxValue if none has; used to space turns
        /// apart.
        /// </summary>
        protected float _timeSinceTurn = float.MaxValue;
        /// <summary>
        /// Minimum seconds between turns, chosen by the current turn state; the _Wounded value wins
        /// whenever _emotionalStates[0] is set.
        /// </summary>
        protected float c_timeBetweenTurns_OnSpot = 0.35f;
        protected float c_timeBetweenTurns_Walk = 0.25f;
        protected float c_timeBetweenTurns_Run = 0.25f;
        protected float c_timeBetweenTurns_Wounded = 1.2f;
        /// <summary>
        /// Normalized time in a walk or run turn before which a reversal counts as small, so the
        /// turn animation starts from 0.
        /// </summary>
        protected float c_runSmallTurnThreshold = 0.5f;
        protected float c_walkSmallTurnThreshold = 0.4f;
        protected float c_idleEndTurnAngle = 5.0f;
        protected float c_afterJumpEndTurnAngle = 5.0f;

        protected float c_afterJumpTurnDirectionSpeed;

        /// <summary>
        /// Speed at which the TurnDirection parameter moves toward its target. MaxValue means it is
        /// not ramped in _FixedUpdate_UpdateCurrentTurn.
        /// </summary>
        protected float c_idleTurnDirectionSpeed = 10.0f;
        protected float c_walkTurnDirectionSpeed = float.MaxValue;
        protected float c_runTurnDirectionSpeed = float.MaxValue;
        /// <summary>
        /// +1 or -1 factor multiplied with _facingDirection to give the TurnDirection target; -1
        /// when the body is turned the other way around the spline.
        /// </summary>
        protected float _turnDirectionFacing = 1.0f;

        /// <summary>
        /// Rotation speeds used while the animator is still blending into a turn state.
        /// </summary>
        protected float c_walkTurnTransitionRotSpeed = 320.0f;
        protected float c_runTurnTransitionRotSpeed = 800.0f;
        protected float c_walkTurnTransitionRotSpeed_Wounded = 320.0f;
        protected float c_runTurnTransitionRotSpeed_Wounded = 320.0f;

        /// <summary>
        /// Angle between the transform's forward and the target facing, refreshed each physics step
        /// while turning.
        /// </summary>
        protected float _currTurnAngle;
        /// <summary>
        /// A turn counts as occupying the character only while it is more than 35 degrees from
        /// done.
        /// </summary>
        protected const float c_interruptTurnAngle = 35.0f;

        protected bool _changeForwardFoot;
        /// <summary>
        /// Pending forward-foot value applied by _FixedUpdate_Movement once the animator is out of
        /// transition.
        /// </summary>
        protected float _changeForwardFootValue; // 1 = right // -1 = left // 0 = as left // float.MaxValue = as right

        /// <summary>
        /// When set, turns are skipped and horizontal movement goes backward instead.
        /// </summary>
        protected bool _moveBackwardInsteadOfTurn;


        /// <summary>
        /// Crouch-turn tuning. The end angles are 90 degrees, so crouch turns finish much earlier
        /// than standing ones.
        /// </summary>
        protected float c_crouchIdleInterruptAngle = 35.0f;
        protected float c_crouchWalkInterruptAngle = 35.0f;

        protected float c_crouchEndIdleAngle = 90.0f;
        protected float c_crouchEndWalkAngle = 90.0f;

        protected float c_crouchIdleTurnDirectionSpeed = 5.0f;
        protected float c_crouchWalkTurnDirectionSpeed = 5.0f;

        protected float c_crouchIdleRotSpeed = 500.0f;
        protected float c_crouchWalkRotSpeed = 500.0f;

        protected float c_idleTurnRotSpeed;
        protected float c_walkTurnRotSpeed;
        protected float c_runTurnRotSpeed;
        protected float c_idleTurnRotSpeed_Wounded;
        protected float c_walkTurnRotSpeed_Wounded;
        protected float c_runTurnRotSpeed_Wounded;

        /// <summary>
        /// Normalized time after which a turn whose rot speed is 0 switches to the default spline
        /// correction speed.
        /// </summary>
        protected float c_idleTurnSmoothOutTime = 0.5f;
        protected float c_walkTurnSmoothOutTime = 0.6f;
        protected float c_runTurnSmoothOutTime = 0.7f;

        protected float c_idleTurnSmoothOutTime_Wounded = 0.5f;
        protected float c_walkTurnSmoothOutTime_Wounded = 0.5f;
        protected float c_runTurnSmoothOutTime_Wounded = 0.5f;

        /// <summary>
        /// One-shot distance pushed along the facing direction at the next turn move, then cleared.
        /// </summary>
        protected float _turnStartBias;


        #endregion

        /// <summary>
        /// Movement speed remembered while input is held; stop-at-edge only fires on release if
        /// this was above walking.
        /// </summary>
        protected float _movementSpeedBeforeStopAtEdge = 1.0f;

        /// <summary>
        /// Bit set of allowed player inputs (see PLAYER_INPUT); int.MaxValue sets every bit, so
        /// everything starts enabled.
        /// </summary>
        protected int _usePlayerInputFlags = int.MaxValue;
        #endregion


        #region EXPOSED_METHODS

        public Spline CurrentSpline { get { return _currentSpline; } }
        public PreprocessSpline CurrentPreprocessSpline { get { return _currentPreprocessSpline; } }

        #endregion

        #region SPLINE POSITION

        /// <summary>
        /// Switches to a new spline. A negative worldDistOnSpline means "find the closest point to
        /// the character". The cache is cleared before the lookup so it searches the whole new
        /// spline, and cleared again afterwards because OnSetDistanceOnSpline writes slot 0's
        /// position, which would otherwise pair a fresh key with a stale parameter.
        /// </summary>
        public void ChangeCurrentSpline(Spline spline, float worldDistOnSpline)
        {
            _currentSpline = spline;
            ResetSplinePosCache();

            if (worldDistOnSpline < 0)
            {
                worldDistOnSpline = _GetClosestDistanceOnSpline(E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, _charPos);
            }

            OnSetDistanceOnSpline(worldDistOnSpline, _charPos);

            ResetSplinePosCache();

            // A null spline leaves _currentPreprocessSpline as it was.
            if (_currentSpline)
            {
                _currentPreprocessSpline = _currentSpline.GetComponent<PreprocessSpline>();
            }
        }

        /// <summary>
        /// Empties both cache slots so the next lookup does a full search. The spline and distance
        /// caches keep their values but are ignored.
        /// </summary>
        public void ResetSplinePosCache()
        {
            for (uint i = 0; i < 2; ++i)
            {
                _prevPosOnSpline[i] = Single.MaxValue;
                _prevDistanceOnSplinePos[i].x = Single.MaxValue;
            }
        }

        /// <summary>
        /// Returns the world distance along the current spline closest to pos, cached per reference
        /// slot. It reuses the stored value when the slot is filled, the spline is the same and x
        /// and z moved less than 0.0001. Otherwise a move under c_splinePosSearchDistance from a
        /// known parameter is updated incrementally: by projecting onto the tangent, with a
        /// linear-spline helper, or with a ray search in a window around the last parameter.
        /// Anything else searches the whole 0..1 range.
        /// </summary>
        protected float _GetClosestDistanceOnSpline(E_DIST_TO_SPLINE_REFERENCE reference, Vector3 pos)
        {
            Vector3 dif = pos - _prevDistanceOnSplinePos[(int)reference];

            // Cache miss if the slot is empty, x or z changed beyond epsilon, or the spline
            // changed.
            if (_prevDistanceOnSplinePos[(int)reference].x == Single.MaxValue ||
                Mathf.Abs(dif.x) >= SplineCharController.splineDifEpsilon ||
                Mathf.Abs(dif.z) >= SplineCharController.splineDifEpsilon ||
                (_prevDistanceOnSplineSpline[(int)reference] != _currentSpline))
            {

                // Vertical ray through pos, used by the windowed ray search.
                Ray regularRay = new Ray(pos, Vector3.up);

                // Incremental path only when a previous parameter exists and the move is short;
                // dif is measured against the last query point in 3D.
                if (_prevPosOnSpline[(int)reference] != Single.MaxValue &&
                    Vector3.Magnitude(dif) < c_splinePosSearchDistance)
                {
                    bool computedByProjection = false;

                    // Tangent projection is used with no platform properties, or when they enable
                    // splineOptimization on a non-linear spline. It is skipped during a
                    // LARGE_PUSHABLE_UP ledge climb.
                    if (_currPlatformProperties == null || _currPlatformProperties.splineOptimization && !_currPlatformProperties.linearSpline)
                    {
                        if (!(_ledgeClimb.value != 0 && (_ledgeGrabberType.value == (int)ANIM_LEDGE_TYPE.LARGE_PUSHABLE_UP)))
                        {
                            // Horizontal tangent at the previous parameter. The signed move along
                            // it, divided by spline length, is the change in parameter. With
                            // length 20, previous parameter 0.5 and a 0.4 move along the tangent:
                            // 0.4 / 20 = 0.02, so the new parameter is 0.52, distance 10.4.
                            Vector3 facingVec = _currentSpline.GetOrientationOnSpline(_prevPosOnSpline[(int)reference]) * Vector3.forward;
                            facingVec.y = 0.0f;
                            facingVec.Normalize();

                            float dotProduct = Vector3.Dot(dif, facingVec);

                            /*************
                            * MATH
                            *************/
                            double unitVectorProportion = (double)dotProduct / _currentSpline.Length;

                            double newDistance = unitVectorProportion + _prevPosOnSpline[(int)reference];

                            // Clamp to the spline ends so moving past an end holds at 0 or 1.
                            if (newDistance > 1.0)
                            {
                                newDistance = 1.0;
                            }
                            else if (newDistance < 0.0)
                            {
                                newDistance = 0.0;
                            }

                            _prevPosOnSpline[(int)reference] = (float)newDistance;
                            computedByProjection = true;
                        }
                    }

                    if (!computedByProjection)
                    {
                        if (_currPlatformProperties && _currPlatformProperties.linearSpline)
                        {
                            Utils.GetLinearSplinePos(_currentSpline, pos, out _prevPosOnSpline[(int)reference]);
                        }
                        else
                        {
                            // Search window of ±c_splinePosSearchDistance in parameter units,
                            // clamped to 0..1. With length 20: offset 0.05, and a previous
                            // parameter of 0.02 gives the window [0, 0.07].
                            float offset = (c_splinePosSearchDistance / _currentSpline.Length);
                            float minOffsetSplinePos = _prevPosOnSpline[(int)reference] - offset;
                            if (minOffsetSplinePos < 0.0f)
                            {
                                minOffsetSplinePos = 0.0f;
                            }

                            float maxOffsetSplinePos = _prevPosOnSpline[(int)reference] + offset;
                            if (maxOffsetSplinePos > 1.0f)
                            {
                                maxOffsetSplinePos = 1.0f;
                            }

                            _prevPosOnSpline[(int)reference] = _currentSpline.GetClosestPointParamToRay(regularRay, 5, minOffsetSplinePos, maxOffsetSplinePos, c_fallingGroundCheckHeight);
                        }
                    }
                }
                else
                {
                    // Full search over the whole spline when no usable previous parameter exists
                    // or the move is long.
                    _prevPosOnSpline[(int)reference] =
                        _currentSpline.GetClosestPointParam(pos, 5, 0.0f, 1.0f, c_fallingGroundCheckHeight);
                }

                // Record the key and result so the next query at the same x and z returns without
                // searching.
                _prevDistanceOnSplinePos[(int)reference] = pos;
                _prevDistanceOnSplineSpline[(int)reference] = _currentSpline;
                _closestDistanceOnSpline[(int)reference] =
                    _prevPosOnSpline[(int)reference] * _currentSpline.Length;
            }

            return _closestDistanceOnSpline[(int)reference];
        }

        /// <summary>
        /// Distance of _charPos along the spline; reading it also refreshes slot 0 of
        /// _distanceOnSpline.
        /// </summary>
        public float CharDistanceOnSpline
        {
            get
            {
                _distanceOnSpline[0] =
                    _GetClosestDistanceOnSpline(E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, _charPos);

                return _distanceOnSpline[0];
            }
        }
        /// <summary>
        /// The same distance as a 0..1 fraction of the spline length.
        /// </summary>
        public float NormCharDistanceOnSpline {
            get { return CharDistanceOnSpline / _currentSpline.Length; }
        }

        /// <summary>
        /// Distance of the transform's position along the spline, using cache slot 1 so it does not
        /// disturb the character-position slot.
        /// </summary>
        public float TransformDistanceOnSpline
        {
            get
            {
                _distanceOnSpline[1] =
                    _GetClosestDistanceOnSpline(E_DIST_TO_SPLINE_REFERENCE.TRANSFORM, _transform.position);

                return _distanceOnSpline[1];
            }
        }
        public float NormTransformDistanceOnSpline
        {
            get { return TransformDistanceOnSpline / _currentSpline.Length; }
        }

        /// <summary>
        /// Stores d and its reference position in slot 0 only. It does not touch
        /// _closestDistanceOnSpline, so a later lookup from the same x and z returns the previously
        /// cached distance rather than d.
        /// </summary>
        public virtual void OnSetDistanceOnSpline(float d, Vector3 refPos)
        {
            _distanceOnSpline[0] = d; _prevDistanceOnSplinePos[0] = refPos;
        }
        #endregion

        #region ORIENTATION

        /// <summary>
        /// Horizontal spline orientation at the character's distance, recomputed only when the
        /// transform's x or z moves by epsilon or the spline changes. The cache key is the
        /// transform position while the lookup uses _charPos, so it can lag until the transform
        /// moves.
        /// </summary>
        public Quaternion CharOrientationOnSpline
        {
            get
            {
                if (Mathf.Abs(_transform.position.x - _prevOrientationOnSplinePos.x) >=
                    SplineCharController.splineDifEpsilon ||
                    Mathf.Abs(_transform.position.z - _prevOrientationOnSplinePos.z) >=
                    SplineCharController.splineDifEpsilon ||
                    (_prevOrientationOnSplineSpline != _currentSpline))
                {
                    
                    _prevOrientationOnSplinePos = _transform.position;
                    _prevOrientationOnSplineSpline = _currentSpline;
                    _orientationOnSpline = _currentSpline.GetOrientationOnSpline(NormCharDistanceOnSpline);
                    _orientationOnSpline = GetCorrectedRotOnSpline(_orientationOnSpline);
                }

                return _orientationOnSpline;
            }
        }

        /// <summary>
        /// Keeps only the yaw of q: its forward vector is flattened onto the horizontal plane and
        /// turned back into a rotation with world up.
        /// </summary>
        public Quaternion GetCorrectedRotOnSpline(Quaternion q)
        {
            Vector3 dir = q * Vector3.forward;
            dir.y = 0.0f;
            dir.Normalize();

            return Quaternion.LookRotation(dir);
        }

        public int FacingDirection { get { return _facingDirection; } }
        /// <summary>
        /// Changes facing only when newDir differs. The turn callbacks run in the order begin,
        /// flip, turn, end, then the given correction speed and ramp rate take effect.
        /// OnAnimatorMove_AdjustRotToSpline then turns the body at that speed and falls back to the
        /// defaults once aligned. The default ramp rate is 50 degrees per second squared.
        /// </summary>
        public void SetFacingDirection(int newDir, float rotSpeed, float rotSpeedChange = c_slowDownRotToSplineAng)
        {
            if (newDir != _facingDirection)
            {
                _OnBeginTurn();
                _facingDirection = newDir;
                _OnTurn();
                _OnEndTurn();

                _customSplineRotCorrectionSpeed = rotSpeed;
                _currRotToSplineSpeedChange = rotSpeedChange;
            }
        }

        // Turns at the character's default correction speed back to the spline.
        public void SetFacingDirection(int newDir)
        {
            SetFacingDirection(newDir, c_defaultSplineRotCorrectionSpeed);
        }

        /// <summary>
        /// Spline orientation for the current facing: the cached spline rotation, turned 180
        /// degrees about y when facing -1.
        /// </summary>
        public override Quaternion GetCharOrientation()
        {
            Quaternion res = CharOrientationOnSpline;

            if (_facingDirection < 0)
            {
                res *= Quaternion.Euler(0, 180.0f, 0);
            }

            return res;
        }

        /// <summary>
        /// Puts the character back on the spline at the distance stored in slot 0, at the given
        /// height. It then drops it onto ground found by a downward ray cast from one unit above,
        /// which skips non-collidable, Player, NPC, Pet and Debris layers. A non-negative hit
        /// distance counts as a hit, and the character is placed c_fallingGroundCheckHeight above
        /// the hit point. Rotation, transform, platform and last move are reset to match.
        /// </summary>
        public void ResetSplinePosition(float height)
        {
            _transform.localPosition = new Vector3(0, 0, 0);

            Vector3 splinePos = _currentSpline.GetPositionOnSpline(_distanceOnSpline[0] /
                _currentSpline.Length);

            Quaternion splineRot = _currentSpline.GetOrientationOnSpline(_distanceOnSpline[0] /
                _currentSpline.Length);

            _charPos = new Vector3(splinePos.x, height, splinePos.z);

            Ray detectionRay = new Ray(_charPos + Vector3.up, -Vector3.up);

            int groundLayersMask = Physics.DefaultRaycastLayers;
            groundLayersMask &= ~(Utils.GetCharNonCollidableLayersMask());
            groundLayersMask &= ~((1 << LayerMask.NameToLayer("Player")) | (1 << LayerMask.NameToLayer("NPC")) |
                (1 << LayerMask.NameToLayer("Pet")) | (1 << LayerMask.NameToLayer("Debris")));

            RaycastHit hit = Utils.GetIntersectionPointRay(detectionRay, groundLayersMask, true,
                Mathf.Infinity, false);

            // With no hit the character stays at the requested height.
            if (hit.distance >= 0.0f)
            {
                _MoveCharacter(hit.point + Vector3.up * c_fallingGroundCheckHeight);
            }
            else
            {
                _MoveCharacter(_charPos);
            }

            _RotateCharacter(GetCorrectedRotOnSpline(splineRot));

            _transform.position = _charPos;
            _transform.rotation = _charRotation;

            // Platform references are cleared before _ComputeCurrentUnderPlatform so the platform
            // is detected again from the new position.
            _currPlatform = null;
            _currPlatformRigidbody = null;

            _ComputeCurrentUnderPlatform();

            _lastMoveVector = new Vector3(0.0f, 0.0f, 0.0f);
        }


        #endregion

        #region DENIED

        /// <summary>
        /// Every assignment, true or false, restarts a 0.5 second timer that then clears the
        /// animator's denied flag; a previous timer is stopped first so only one runs.
        /// </summary>
        public override bool Denied
        {
            get { return base.Denied; }
            set
            {
                base.Denied = value;

                if (_RemovedDeniedIter != null)
                {
                    StopCoroutine(_RemovedDeniedIter);
                }

                StartCoroutine(_RemovedDeniedIter = _RemoveDenied());
            }
        }

        /// <summary>
        /// Waits half a second, then writes false to the denied animator state.
        /// </summary>
        IEnumerator _RemoveDenied()
        {
            yield return new WaitForSeconds(0.5f);

            AnimStateManager.ChangeState<bool>(animator, ref _denied, false);
        }

        #endregion

        #region INPUT OVERRIDE


        /// <summary>
        /// Looking around is also blocked while walking to an interaction or during any ledge climb
        /// step (non-zero _ledgeClimb).
        /// </summary>
        public override bool CanLookAround()
        {
            if (!base.CanLookAround())
            {
                return false;
            }

            if (_gotoInteraction.value || _ledgeClimb.value != 0)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region EVENTS

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void RegisterEvents()
        {
            base.RegisterEvents();
        }

        protected override void UnregisterEvents()
        {
            base.UnregisterEvents();
        }

        #endregion

        #region STATES

        /// <summary>
        /// Base names are set up first, then the interaction table and the turn animator
        /// parameters.
        /// </summary>
        protected override void InitStateNames()
        {
            base.InitStateNames();

            GenerateStatesHashCodes();
            InitInteractionDictionary();
            _InitStateNames_Movement();
        }

        void GenerateStatesHashCodes()
        {
        }

        /// <summary>
        /// Builds a fresh table from interaction animation names to integer ids 1 to 5. A new
        /// dictionary is made on each call, so calling it again cannot throw on duplicate keys.
        /// </summary>
        void InitInteractionDictionary()
        {
            _interactionDictionary = new Dictionary<string, int>();

            _interactionDictionary.Add("black_interact_helmet", 1);
            _interactionDictionary.Add("black_interact_lever1", 2);
            _interactionDictionary.Add("black_interact_lever2", 3);
            _interactionDictionary.Add("black_interact_valve", 4);
            _interactionDictionary.Add("black_interact_tire", 5);
        }

        #endregion

        #region CHAR_STATE

        /// <summary>
        /// With onlyAnimator the facing is kept. The rotation ramp, the pending nudge and both
        /// small-box climb permissions are reset in every case.
        /// </summary>
        protected override void ResetCharState(bool onlyAnimator = false)
        {
            base.ResetCharState(onlyAnimator);
            _ResetCharState_Movement(onlyAnimator);

            if (!onlyAnimator)
            {
                _facingDirection = 1;
            }

            _currRotToSplineSpeed = 0.0f;
            _nudgePos.x = Single.MaxValue;

            allowSmallBoxClimbRight = true;
            allowSmallBoxClimbLeft = true;
        }

        #endregion


        #region UPDATE

        /// <summary>
        /// Writes input directions to animator integers. _horizontalInputState is relative to
        /// facing (+1 toward it, -1 away) and _signedHorizInputState is the raw sign. Facing -1
        /// with input 0.5 gives -1 and +1. Item and selection layer weights, tiredness, emotion,
        /// awareness and platform hooks are then updated.
        /// </summary>
        void _Update_Begin()
        {
            if (_horizontalInput != 0.0f)
            {
                if (Math.Sign(_facingDirection) != Math.Sign(_horizontalInput))
                {
                    AnimStateManager.ChangeState<int>(animator, ref _horizontalInputState, -1);
                }
                else
                {
                    AnimStateManager.ChangeState<int>(animator, ref _horizontalInputState, 1);
                }

                if (Math.Sign(_horizontalInput) < 0)
                {
                    AnimStateManager.ChangeState<int>(animator, ref _signedHorizInputState, -1);
                }
                else
                {
                    AnimStateManager.ChangeState<int>(animator, ref _signedHorizInputState, 1);
                }
            }
            else
            {
                AnimStateManager.ChangeState<int>(animator, ref _horizontalInputState, 0);
                AnimStateManager.ChangeState<int>(animator, ref _signedHorizInputState, 0);
            }

            if (_verticalInput != 0.0f)
            {
                if (_verticalInput > 0.0f)
                {
                    AnimStateManager.ChangeState<int>(animator, ref _verticalInputState, 1);
                }
                else
                {
                    AnimStateManager.ChangeState<int>(animator, ref _verticalInputState, -1);
                }
            }
            else
            {
                AnimStateManager.ChangeState<int>(animator, ref _verticalInputState, 0);
            }

            _UpdateItemLayerWeight();
            _UpdateSelectedLayerWeight();

            Update_Tired();
            Update_EmotionalState();
            Update_Awareness();
            _Update_MoveWithPlatform();
        }

        /// <summary>
        /// Physics-step driver. It exits early when dead, not yet initiated or when time is paused
        /// (deltaTime 0). Turn progress and the forward foot are updated before the base step.
        /// After that, handlers run in fixed priority; each one that returns true restores animator
        /// speed, clears the restore flag and ends the frame. Idle is the fallback.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (IsDead())
            {
                return;
            }

            if (!_charInitiated)
            {
                return;
            }

            // A zero deltaTime would turn the rate-based updates (turn-direction ramp, fall speed)
            // into no-ops or divisions by zero.
            if (Time.deltaTime == 0)
            {
                return;
            }

            _UpdateMovingColliders();

            _FixedUpdate_UpdateCurrentTurn();
            _FixedUpdate_Movement();

            base.FixedUpdate();

            // With the animator disabled no state logic runs at all.
            if (animator.enabled == false)
            {
                _restoreAnimStateInLastFrame = false;
                return;
            }

            _BaseUpdate();
            _Update_Begin();

            // An active interaction takes priority over everything else, including death and
            // falling.
            bool res = Update_Interact();

            if (res)
            {
                InterruptItem = true;
                _prevCrouch = false;
                _RestoreAnimatorSpeed();
                _restoreAnimStateInLastFrame = false;
                return;
            }

            res = _Update_NonInterruptable();

            if (res)
            {
                InterruptItem = true;
                _RestoreAnimatorSpeed();
                _prevCrouch = false;
                _restoreAnimStateInLastFrame = false;
                return;
            }

            // Crouch is cleared here and set again by Update_Crouch each frame the down input is
            // held, so any branch that returns earlier leaves the character standing.
            if (_crouch.value)
            {
                AnimStateManager.ChangeState<bool>(animator, ref _crouch, false);
            }

            #region REDIRECTIONS

            res = Update_Death();

            if (res)
            {
                InterruptItem = true;
                _RestoreAnimatorSpeed();
                _restoreAnimStateInLastFrame = false;
                return;
            }

            res = Update_Fall();

            if (res)
            {
                InterruptItem = true;
                _prevCrouch = false;
                _RestoreAnimatorSpeed();
                _restoreAnimStateInLastFrame = false;
                return;
            }

            // The LEDGES block bit disables not only ledge grabbing but also crouch, jump, events,
            // item, turn and walk, leaving only idle.
            if ((_updateBlock & (uint)BLOCK.LEDGES) == 0)
            {
                res = Update_Ledges();

                if (res)
                {
                    InterruptItem = true;
                    _prevCrouch = false;
                    _RestoreAnimatorSpeed();
                    _restoreAnimStateInLastFrame = false;
                    return;
                }

                // Crouch does not end the frame; jump, events, item, turn and walk still run after
                // it.
                bool _res = Update_Crouch();

                if (_res)
                {
                    InterruptItem = true;
                    _RestoreAnimatorSpeed();
                }

                if ((_updateBlock & (uint)BLOCK.JUMP) == 0)
                {
                    res = Update_Jump();

                    if (res)
                    {
                        InterruptItem = true;
                        _RestoreAnimatorSpeed();
                        _restoreAnimStateInLastFrame = false;
                        return;
                    }
                }

                res = Update_Events();

                if (res)
                {
                    InterruptItem = true;
                    _RestoreAnimatorSpeed();
                    _restoreAnimStateInLastFrame = false;
                    return;
                }

                res = Update_Item();

                if (res)
                {
                    _RestoreAnimatorSpeed();
                    _restoreAnimStateInLastFrame = false;
                    return;
                }

                // Turning and walking run only when no item is active or the item has been
                // interrupted.
                if (ActiveItem == null || _interruptItem)
                {
                    if (!_moveBackwardInsteadOfTurn)
                    {
                        if ((_updateBlock & (uint)BLOCK.TURN) == 0)
                        {
                            res = Update_Turn();

                            if (res)
                            {
                                _RestoreAnimatorSpeed();
                                _restoreAnimStateInLastFrame = false;
                                return;
                            }
                        }
                    }

                    if ((_updateBlock & (uint)BLOCK.MOVEMENT) == 0)
                    {
                        res = Update_Walk();

                        if (res)
                        {
                            _restoreAnimStateInLastFrame = false;
                            return;
                        }
                    }
                }

            }

            #endregion

            // Reached when nothing above claimed the frame: animator speed is restored and idle
            // logic runs.
            _RestoreAnimatorSpeed();
            Update_Idle();

            _restoreAnimStateInLastFrame = false;
        }

        /// <summary>
        /// Non-interruptable when the base class says so or any _noninterruptableState bit is set.
        /// </summary>
        protected override bool _Update_NonInterruptable()
        {
            if (base._Update_NonInterruptable())
            {
                return true;
            }

            if (_noninterruptableState != 0)
            {
                return true;
            }

            return false;
        }


        #region ANIM RESET

        /// <summary>
        /// Resets base animations first; only if nothing was reset is an active turn cancelled.
        /// </summary>
        protected override bool _ResetInterruptedAnimation()
        {
            if (base._ResetInterruptedAnimation())
            {
                return true;
            }

            bool res = _ResetInterruptedAnimation_Turn();

            if (res)
            {
                return true;
            }

            return false;
        }

        #endregion

        #endregion

        #region ANIMATOR

        /// <summary>
        /// Maps an animator state hash to a readable name, "UNKNOWN" if the hash is not listed.
        /// </summary>
        string _GetAnimStateName(int id)
        {
            if (id == c_state_idle_id)
            {
                return "Idle";
            }
            else if (id == c_state_reset_id)
            {
                return "Reset";
            }
            else if (id == c_state_walk_id)
            {
                return "Walk";
            }
            else if (id == c_state_stop_from_walk_id)
            {
                return "StopFromWalk";
            }
            else if (id == c_state_stop_at_edge_id)
            {
                return "StopAtEdge";
            }
            else if (id == c_state_turn_on_spot_id)
            {
                return "TurnOnSpot";
            }
            else if (id == c_state_turn_walk_id)
            {
                return "TurnInWalk";
            }
            else if (id == c_state_turn_walk_reverse_id)
            {
                return "TurnInWalkReverse";
            }
            else if (id == c_state_turn_run_id)
            {
                return "TurnInRun";
            }
            else if (id == c_state_turn_run_reverse_id)
            {
                return "TurnInRunReverse";
            }
            else if (id == c_state_shuffle_id)
            {
                return "Shuffle";
            }
            else if (id == c_state_crouch_idle_id)
            {
                return "CrouchIdle";
            }
            else if (id == c_state_crouch_walk_id)
            {
                return "CrouchWalk";
            }
            else if (id == c_state_turn_crouch_idle_id)
            {
                return "TurnInCrouchIdle";
            }
            else if (id == c_state_turn_crouch_walk_id)
            {
                return "TurnInCrouchWalk";
            }
            else if (id == c_state_stop_wall_id)
            {
                return "StopWall";
            }
            else if (id == c_state_stop_wall_loop_id)
            {
                return "StopWallLoop";
            }
            else if (id == c_state_stop_wall_push_id)
            {
                return "StopWallPush";
            }
            else if (id == c_state_stop_wall_id)
            {
                return "StopWall";
            }
            else if (id == c_state_stop_wall_in_crouch_id)
            {
                return "StopWallInCrouch";
            }
            else if (id == c_state_stop_wall_in_crouch_loop_id)
            {
                return "StopWallInCrouchLoop";
            }
            else if (id == c_state_jump_idle_start_id)
            {
                return "JumpIdleStart";
            }
            else if (id == c_state_jump_idle_id)
            {
                return "JumpIdle";
            }
            else if (id == c_state_jump_dynamic_id)
            {
                return "JumpDynamic";
            }
            else if (id == c_state_jump_dynamic_start_id)
            {
                return "JumpDynamicStart";
            }
            else if (id == c_state_jump_run_id)
            {
                return "JumpRun";
            }
            else if (id == c_state_jump_run_start_id)
            {
                return "JumpRunStart";
            }
            else if (id == c_state_fall_loop_id)
            {
                return "FallLoop";
            }
            else if (id == c_state_soft_land_id)
            {
                return "SoftLand";
            }
            else if (id == c_state_hard_land_id)
            {
                return "HardLand";
            }
            else if (id == c_state_slide_id)
            {
                return "Slide";
            }
            else if (id == c_state_ledge_jumptograb_id)
            {
                return "Ledge_JumpToGrab";
            }
            else if (id == c_state_ledge_jumptograb_onplace_id)
            {
                return "Ledge_JumpToGrab_OnPlace";
            }
            else if (id == c_state_ledge_godowntograb_id)
            {
                return "Ledge_GoDownToGrab";
            }
            else if (id == c_state_ledge_hanging_id)
            {
                return "Ledge_Hanging";
            }
            else if (id == c_state_ledge_hanging_look_back_id)
            {
                return "Ledge_Hanging_LookBack";
            }
            else if (id == c_state_ledge_hanging_look_forward_id)
            {
                return "Ledge_Hanging_LookForward";
            }
            else if (id == c_state_ledge_hanging_look_backloop_id)
            {
                return "Ledge_Hanging_LookBackLoop";
            }
            else if (id == c_state_ledge_hanginggoup_id)
            {
                return "Ledge_HangingGoUp";
            }
            else if (id == c_state_ledge_hangingtrygoup_id)
            {
                return "Ledge_HangingTryGoUp";
            }
            else if (id == c_state_ledge_hanginggodown_id)
            {
                return "Ledge_HangingGoDown";
            }
            else if (id == c_state_ledge_climbmiddle_id)
            {
                return "Ledge_ClimbMiddle";
            }
            else if (id == c_state_ledge_climblow_id)
            {
                return "Ledge_ClimbLow";
            }
            else if (id == c_state_ledge_climblow_deny_id)
            {
                return "Ledge_ClimbLowDeny";
            }
            else if (id == c_state_ledge_grabfromfall_id)
            {
                return "Ledge_GrabFromFall";
            }

            return "UNKNOWN";
        }

        /// <summary>
        /// Handles entry into an animator state. Events from other animators and from the reset
        /// state are ignored. Any idle event animation is stopped, and then the first sub-handler
        /// that claims the state decides whether the collider is restored to full height or kept at
        /// crouch height.
        /// </summary>
        protected override void AnimEnterEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator != this.animator)
            {
                return;
            }

            if (stateInfo.shortNameHash == c_state_reset_id)
            {
                return;
            }

            if (IsPlayingIdleEventAnim())
            {
                _StopCurrentIdleEvent();
            }

            if (AnimEnterEventHandler_Movement(stateInfo))
            {

            }
            else if (AnimEnterEventHandler_Fall(stateInfo))
            {
                _RestoreHeight();
            }
            else if (AnimEnterEventHandler_Turn(stateInfo))
            {
            }
            else if (AnimEnterEventHandler_Jump(stateInfo))
            {
            }
            else if (AnimEnterEventHandler_Wall(stateInfo))
            {
                // Stopping against a wall while crouched keeps the crouch collider height; every
                // other wall state restores it.
                if (stateInfo.shortNameHash == c_state_stop_wall_in_crouch_id ||
                    stateInfo.shortNameHash == c_state_stop_wall_in_crouch_loop_id)
                {
                    _UpdateCharControllerSize(crouchColliderHeight, 0.0f, false);
                }
                else
                {
                    _RestoreHeight();
                }
            }
            else if (AnimEnterEventHandler_Ledges(stateInfo))
            {
                _RestoreHeight();
            }
            else if (AnimEnterEventHandler_Interact(stateInfo))
            {
                _RestoreHeight();
            }
            else if (AnimEnterEventHandler_Death(stateInfo))
            {
                _RestoreHeight();
            }
            else if (AnimEnterEventHandler_Events(stateInfo))
            {

            }
        }

        /// <summary>
        /// Handles exit from an animator state. While the animator is being reset, every exit is
        /// ignored until the reset state itself exits, which ends the reset. Otherwise two
        /// independent chains run, each stopping at its first claiming handler: wall, movement,
        /// ledges, turn; then jump, fall, interact, death, events, look-at.
        /// </summary>
        protected override void AnimExitEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator != this.animator)
            {
                return;
            }

            if (_duringResetAnimator)
            {
                // THIS IS FORCED!!!

                if (stateInfo.shortNameHash == c_state_reset_id)
                {
                    _duringResetAnimator = false;
                }

                return;
            }

            if (AnimExitEventHandler_Wall(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Movement(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Ledges(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Turn(stateInfo))
            {
            }

            if (AnimExitEventHandler_Jump(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Fall(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Interact(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Death(stateInfo))
            {
            }
            else if (AnimExitEventHandler_Events(stateInfo))
            {
            }
            else if (AnimExitEventHandler_LookAt(stateInfo))
            {
            }
        }

        #endregion

        #region ANIM MATCH METHODS

        /// <summary>
        /// Turns root motion into movement each animator step. It is skipped when not initiated,
        /// during manual animator updates or resets, with the animator disabled or with deltaTime
        /// 0. Death is handled first, then a pending nudge is advanced, then the first matching
        /// handler (events, interact, fall, ledges, jump, turn, wall) moves the character.
        /// Horizontal movement is the fallback, followed by collision checks.
        /// </summary>
        void OnAnimatorMove()
        {
            if (!_charInitiated)
            {
                return;
            }

            if (_duringManualAnimatorUpdate)
            {
                return;
            }

            if (_duringResetAnimator)
            {
                return;
            }

            if (animator.enabled == false)
            {
                return;
            }

            if (Time.deltaTime == 0)
            {
                return;
            }

            bool res = OnAnimatorMove_Death();

            if (res)
            {
                _ComputeCurrentUnderPlatform();

                return;
            }

            #region VERIFY NUDGE POSITION

            // Moves toward the nudge target at 2 units per second. At distance 1 with deltaTime
            // 0.02 the step is 0.04. Once closer than c_fallingGroundCheckHeight it snaps to the
            // target and clears the nudge.
            if (_nudgePos.x != Single.MaxValue)
            {

                Vector3 dir = _nudgePos - _charPos;
                float dist = dir.magnitude;

                if (dist < c_fallingGroundCheckHeight)
                {
                    _charPos = _nudgePos;
                    _nudgePos.x = Single.MaxValue;
                }
                else
                {
                    _MoveCharacter(_charPos + dir * ((2.0f * Time.deltaTime) / dist));
                }
            }

            #endregion

            #region REDIRECTIONS

            res = OnAnimatorMove_Events();

            if (res)
            {
                _ComputeCurrentUnderPlatform();
                _OnAnimatorMove_MoveWithPlatform(false, true);

                return;
            }

            res = OnAnimatorMove_Interact();

            if (res)
            {
                _ComputeCurrentUnderPlatform();
                _OnAnimatorMove_MoveWithPlatform(false, true);

                if (_facingInteract)
                {
                    _CheckCollisionEvents_Wall(false, false, true);
                }

                return;
            }

            res = OnAnimatorMove_Fall();

            if (res)
            {
                _CheckCollisionEvents();

                return;
            }

            res = OnAnimatorMove_Ledges();


            if (res)
            {
                return;
            }

            res = OnAnimatorMove_Jump();

            if (res)
            {
                _CheckCollisionEvents();

                return;
            }

            // Grounder IK is switched on only once the airborne and ledge handlers have declined
            // the frame.
            EnableGrounderIK(true);

            res = OnAnimatorMove_Turn();

            if (res)
            {
                _CheckCollisionEvents();

                return;
            }

            res = OnAnimatorMove_Wall();

            if (res)
            {
                _CheckCollisionEvents();

                return;
            }

            OnAnimatorMove_HorizontalMovement();

            _CheckCollisionEvents();
            _CheckNoninterruptableFix_Fall();

            #endregion

        }

        /// <summary>
        /// Animator root delta with x and z clamped to ±0.2 world units per step, so a single large
        /// root-motion jump cannot carry the character far off the spline; y is passed through
        /// unchanged. An x of 0.35 becomes 0.2.
        /// </summary>
        protected Vector3 _AnimDeltaPosition()
        {
            Vector3 res = animator.deltaPosition;
            float maxSpeed = 0.2f;

            if (res.x > maxSpeed)
            {
                res.x = maxSpeed;
            }
            else if (res.x < -maxSpeed)
            {
                res.x = -maxSpeed;
            }

            if (res.z > maxSpeed)
            {
                res.z = maxSpeed;
            }
            else if (res.z < -maxSpeed)
            {
                res.z = -maxSpeed;
            }

            return res;
        }

        /// <summary>
        /// Landing move: re-enables collision once the given clip passes startActivateCollision
        /// (within its first loop). It projects the clamped horizontal root motion onto the spline,
        /// applies the raw vertical root motion and records the new distance.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_NearPos_Landing(float startActivateCollision = Single.MaxValue, int animName = 0)
        {
            if (startActivateCollision != Single.MaxValue && (animName == 0 ||
                animator.GetCurrentAnimatorStateInfo(0).shortNameHash == animName))
            {
                if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime <= 1.0f)
                {
                    if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime > startActivateCollision)
                    {
                        _EnableCharCollision(true);
                    }
                }
            }

            Vector3 deltaPos = _AnimDeltaPosition();

            float newDist = _GetClosestDistanceOnSpline(
                E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, _charPos + deltaPos);

            Vector3 newSplinePos = _currentSpline.GetPositionOnSpline(newDist /
                _currentSpline.Length);

            /*************
            * FIXING HORIZ POSITION
            *************/
            Vector3 dif = newSplinePos - _charPos;
            _MoveCharacter(_charPos + new Vector3(dif.x, animator.deltaPosition.y, dif.z));

            /**************/

            OnSetDistanceOnSpline(newDist, _charPos);
        }

        /// <summary>
        /// Standard spline move: clamped root motion is projected onto the nearest spline point and
        /// the vertical root motion is added. With onlyForward, horizontal motion that points
        /// against the facing is dropped while vertical motion is kept. Collision is re-enabled as
        /// in the landing variant. It does nothing without a spline.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_NearPos(float startActivateCollision = Single.MaxValue, int animName = 0, bool onlyForward = false)
        {
            if (_currentSpline == null)
            {
                return;
            }

            Vector3 deltaPos = _AnimDeltaPosition();

            if (onlyForward)
            {
                deltaPos.y = 0.0f;

                Vector3 fwd = CharOrientationOnSpline * Vector3.forward * _facingDirection;

                if (Vector3.Dot(fwd, deltaPos) < 0.0f)
                {
                    deltaPos = new Vector3(0.0f, 0.0f, 0.0f);
                }

                deltaPos.y = animator.deltaPosition.y;
            }

            float newDist = _GetClosestDistanceOnSpline(
                E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, _charPos + deltaPos);

            if (startActivateCollision != Single.MaxValue && (animName == 0 ||
                animator.GetCurrentAnimatorStateInfo(0).shortNameHash == animName))
            {
                if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime <= 1.0f)
                {
                    if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime > startActivateCollision)
                    {
                        _EnableCharCollision(true);
                    }
                }
            }

            Vector3 newPos = _currentSpline.GetPositionOnSpline(newDist /
                _currentSpline.Length);

            /*************
            * FIXING HORIZ POSITION
            *************/

            _MoveCharacter(new Vector3(newPos.x, _charPos.y + animator.deltaPosition.y,
                newPos.z));

            /**************/

            OnSetDistanceOnSpline(newDist, _charPos);
        }

        /// <summary>
        /// Like the standard spline move, but horizontal root motion is scaled by horizFactor (the
        /// air-control factor during jumps); vertical motion is not scaled.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_NearPos_Factor(float horizFactor)
        {
            if (_currentSpline == null)
            {
                return;
            }

            Vector3 deltaPos = _AnimDeltaPosition();
            deltaPos.x *= horizFactor;
            deltaPos.z *= horizFactor;

            float newDist = _GetClosestDistanceOnSpline(
                E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, _charPos + deltaPos);

            Vector3 newPos = _currentSpline.GetPositionOnSpline(newDist /
                _currentSpline.Length);

            /*************
            * FIXING HORIZ POSITION
            *************/

            _MoveCharacter(new Vector3(newPos.x, _charPos.y + animator.deltaPosition.y,
                newPos.z));

            /**************/

            OnSetDistanceOnSpline(newDist, _charPos);
        }

        /// <summary>
        /// Spline move plus rotation toward the spline from a given normalized time, then the turn
        /// callback.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_WithTurn(float startRotInterpolation, float rotInterpolationSpeed, bool onlyForward)
        {
            OnAnimatorMove_MoveOnSpline_NearPos(Single.MaxValue, 0, onlyForward);
            OnAnimatorMove_RotateToSpline(startRotInterpolation, rotInterpolationSpeed);

            _OnTurn();
        }

        /// <summary>
        /// Returns the rotation speed to use toward the spline, in degrees per second, and stores
        /// it in _currRotToSplineSpeed. Below 50 degrees from the target the desired speed shrinks
        /// in proportion: 200 at 25 degrees becomes 100. The result then moves toward that value by
        /// at most _currRotToSplineSpeedChange per second: at 1000 and dt 0.02, from 0 it reaches
        /// 20.
        /// </summary>
        protected float _GetSmoothRotToSpline(float desiredRot)
        {
            Quaternion splineRot = CharOrientationOnSpline;

            if (_facingDirection == -1)
            {
                splineRot = Quaternion.Euler(new Vector3(splineRot.eulerAngles.x,
                180 + splineRot.eulerAngles.y, splineRot.eulerAngles.z));
            }

            Vector3 splineFwdDir = splineRot * Vector3.forward;
            splineFwdDir.Normalize();

            Vector3 charFwdDir = _charRotation * Vector3.forward;
            charFwdDir.Normalize();

            float prodPunt = Vector3.Dot(splineFwdDir, charFwdDir);

            // Rounding can push the dot product slightly above 1, which Acos would turn into NaN.
            if (prodPunt > 1.0f)
            {
                prodPunt = 1.0f;
            }

            float addAng = Mathf.Rad2Deg * Mathf.Acos(prodPunt);

            if (addAng < c_slowDownRotToSplineAng)
            {
                desiredRot *= addAng / c_slowDownRotToSplineAng;
            }

            float res = desiredRot;

            if (_currRotToSplineSpeedChange != Single.MaxValue)
            {
                if (desiredRot > _currRotToSplineSpeed)
                {
                    res = _currRotToSplineSpeed + _currRotToSplineSpeedChange * Time.deltaTime;

                    if (res > desiredRot)
                    {
                        res = desiredRot;
                    }
                }
                else if (desiredRot < _currRotToSplineSpeed)
                {
                    res = _currRotToSplineSpeed - _currRotToSplineSpeedChange * Time.deltaTime;

                    if (res < desiredRot)
                    {
                        res = desiredRot;
                    }
                }
            }

            _currRotToSplineSpeed = res;
            return res;
        }

        /// <summary>
        /// Sets the ramp's current speed from the animation's own rotation this step, so
        /// code-driven rotation continues from the animation's speed instead of from zero. Two
        /// degrees in 0.02 seconds gives 100 degrees per second.
        /// </summary>
        protected void _UpdateSmoothRotToSpline(Quaternion deltaRot)
        {
            Vector3 fwd = deltaRot * Vector3.forward;
            float addAng = Mathf.Rad2Deg * Mathf.Acos(Mathf.Abs(fwd.z));
            float resSpeed = addAng / Time.deltaTime;

            _currRotToSplineSpeed = resSpeed;
        }

        /// <summary>
        /// After normalized time interpolateRotStart, blends from the animator's root rotation to
        /// the spline facing over the rest of the clip: start 0.6 and time 0.8 give a blend of 0.5.
        /// Before that point, or once the clip has looped past 1, the animation's rotation is
        /// applied as is.
        /// </summary>
        void OnAnimatorMove_RotateToSpline(float interpolateRotStart)
        {
            float currentTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;

            if (currentTime <= 1f && currentTime > interpolateRotStart)
            {
                Quaternion splineRot = CharOrientationOnSpline;

                if (_facingDirection < 0)
                {
                    splineRot *= Quaternion.Euler(0.0f, 180.0f, 0.0f);
                }

                Quaternion beginRot = animator.rootRotation;
                float elapsed = (currentTime - interpolateRotStart) / (1.0f - interpolateRotStart);

                if (elapsed > 1.0f)
                {
                    elapsed = 1.0f;
                }

                _RotateCharacter(Quaternion.Slerp(beginRot, splineRot, elapsed));
            }
            else
            {
                _RotateCharacter(_charRotation * animator.deltaRotation);
                _UpdateSmoothRotToSpline(animator.deltaRotation);
            }
        }

        /// <summary>
        /// From normalized time rotFromCodeStart onward, turns toward the spline facing at rotSpeed
        /// degrees per second, ramped by _GetSmoothRotToSpline, or snaps when rotSpeed is MaxValue.
        /// Earlier in the clip the animation's rotation applies. Unlike the one-argument version,
        /// it keeps running after the clip loops.
        /// </summary>
        void OnAnimatorMove_RotateToSpline(float rotFromCodeStart, float rotSpeed)
        {
            float currentTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;

            if (currentTime >= rotFromCodeStart)
            {
                Quaternion splineRot = CharOrientationOnSpline;

                if (_facingDirection < 0)
                {
                    splineRot *= Quaternion.Euler(0.0f, 180.0f, 0.0f);
                }

                Vector3 currentRot = _charRotation * Vector3.forward;
                Vector3 splineDir = splineRot * Vector3.forward;

                // When the target is more than 175 degrees away, the target is offset by 10
                // degrees toward the facing side, so the turn starts in a set direction instead of
                // depending on the tiny difference from an exact half turn.
                if (Vector3.Angle(currentRot, splineDir) > 175.0f)
                {
                    /*************
                    * ADDING BIAS TO PROBLEMATIC ROTATION
                    *************/
                    if (_facingDirection < 0)
                    {
                        splineRot *= Quaternion.Euler(0.0f, -10.0f, 0.0f);
                    }
                    else
                    {
                        splineRot *= Quaternion.Euler(0.0f, 10.0f, 0.0f);
                    }
                }

                if (rotSpeed == Single.MaxValue)
                {
                    _RotateCharacter(splineRot);
                }
                else
                {
                    rotSpeed = _GetSmoothRotToSpline(rotSpeed);
                    _RotateCharacter(Quaternion.RotateTowards(_charRotation, splineRot, rotSpeed * Time.fixedDeltaTime));
                }
            }
            else
            {
                _RotateCharacter(_charRotation * animator.deltaRotation);
                _UpdateSmoothRotToSpline(animator.deltaRotation);
            }
        }

        /// <summary>
        /// Lowers pos.y by the height of the first child whose name contains boneName above the
        /// character. The animator is updated first so the bone pose is current. A bone 0.9 above
        /// the character and a target y of 5 give 4.1. Without such a child pos is unchanged.
        /// </summary>
        void _AdjustPosToMatchBone(string boneName, ref Vector3 pos)
        {
            Transform boneTransform = Utils.GetChildWithNameContaining(transform, boneName);
            if (boneTransform)
            {
                UpdateAnimator();

                pos.y -= boneTransform.position.y - _charPos.y;
            }
        }

        /// <summary>
        /// Scripted move for the clip whose hash is animName; other clips do nothing. Horizontal
        /// position blends from startPos to endPos between the XZ times (start 0.2, end 0.6, time
        /// 0.4 gives 0.5), with endPos's x and z first snapped onto the spline. Before startInAir
        /// the height is kept; after it, collision is switched off and height blends to endPos.y
        /// over the Y times. The move length updates the distance, and its sign is chosen by
        /// comparing world z of the end and start.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_Interpolate(int animName, string matchBoneName, Vector3 startPos, Vector3 endPos, float startInterpolationXZ, float endInterpolationXZ, float startInterpolationY, float endInterpolationY, float startInAir = 0.0f)
        {
            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == animName)
            {
                float normTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                float blend;

                if (normTime < startInterpolationXZ)
                {
                    blend = 0.0f;
                }
                else if (normTime < endInterpolationXZ)
                {
                    blend = (normTime - startInterpolationXZ) /
                                (endInterpolationXZ - startInterpolationXZ);
                }
                else
                {
                    blend = 1.0f;
                }

                float blendY;

                if (normTime < startInAir)
                {
                    blendY = 0.0f;
                }
                else if (normTime <= startInterpolationY)
                {
                    blendY = 0.0f;
                }
                else if (normTime < endInterpolationY)
                {
                    blendY = (normTime - startInterpolationY) / (endInterpolationY - startInterpolationY);
                }
                else
                {
                    blendY = 1.0f;
                }

                float newDist = _GetClosestDistanceOnSpline(
                           E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, endPos);

                Vector3 newPos = _currentSpline.GetPositionOnSpline(newDist /
                    _currentSpline.Length);

                endPos.x = newPos.x;
                endPos.z = newPos.z;

                Vector3 res = (1.0f - blend) * startPos + (blend * endPos);

                if (normTime < startInAir)
                {
                    res.y = _charPos.y;
                }
                else
                {
                    _EnableCharCollision(false);

                    // The bone correction is applied only once vertical blending has begun and a
                    // bone name is given.
                    if (blendY != 0.0f && matchBoneName != string.Empty)
                    {
                        _AdjustPosToMatchBone(matchBoneName, ref endPos);
                    }
                    res.y = (1.0f - blendY) * (_charPos.y + animator.deltaPosition.y) + blendY * endPos.y;
                }

                Vector3 dif = res - _charPos;
                _MoveCharacter(res);

                if (endPos.z >= startPos.z)
                {
                    OnSetDistanceOnSpline(CharDistanceOnSpline + Mathf.Sqrt(dif.z * dif.z + dif.x * dif.x), _charPos);
                }
                else
                {
                    OnSetDistanceOnSpline(CharDistanceOnSpline - Mathf.Sqrt(dif.z * dif.z + dif.x * dif.x), _charPos);
                }
            }
        }

        /// <summary>
        /// Moves by an explicit offset (platform motion, gravity, root delta). x and z are snapped
        /// to the closest spline point and the offset's y is kept, then the new distance is
        /// recorded. With onlyForward, an offset pointing against the facing is dropped entirely,
        /// vertical part included. keepOnGround then snaps to ground within c_onGroundCheckHeight.
        /// </summary>
        void OnAnimatorMove_MoveOnSpline_MoveWith(Vector3 bias, bool keepOnGround, bool onlyForward = false)
        {
            if (_currentSpline == null)
            {
                return;
            }

            if (onlyForward)
            {
                Vector3 biasCopy = bias;
                biasCopy.y = 0.0f;

                Vector3 fwd = CharOrientationOnSpline * Vector3.forward * _facingDirection;

                if (Vector3.Dot(fwd, biasCopy) < 0.0f)
                {
                    return;
                }
            }

            Vector3 pos = _charPos + bias;

            float newDist = _GetClosestDistanceOnSpline(
                E_DIST_TO_SPLINE_REFERENCE.CHAR_POS, pos);

            Vector3 newPos = _currentSpline.GetPositionOnSpline(newDist /
                _currentSpline.Length);

            pos.x = newPos.x;
            pos.z = newPos.z;

            _MoveCharacter(pos);

            if (keepOnGround)
            {
                _CheckGroundTouch(c_onGroundCheckHeight, 1.0f, true, true);
            }

            OnSetDistanceOnSpline(newDist, _charPos);
        }

        /// <summary>
        /// Applies raw root motion with no spline projection and no distance update, optionally
        /// snapping to ground.
        /// </summary>
        void OnAnimatorMove_MoveOutsideSpline_Free(bool keepOnGround)
        {
            _MoveCharacter(_charPos + animator.deltaPosition);

            if (keepOnGround)
            {
                _CheckGroundTouch(c_onGroundCheckHeight, 1.0f, true, true);
            }
        }

        /// <summary>
        /// Turns the character toward the spline facing. It snaps when asked or when the custom
        /// speed is MaxValue, and otherwise rotates at the ramped custom speed. It does nothing
        /// without a spline or during a turn.
        /// </summary>
        void OnAnimatorMove_AdjustRotToSpline(bool snapToSpline = false)
        {
            if (_currentSpline == null)
            {
                return;
            }

            if (_turn.value)
            {
                return;
            }

            Quaternion splineRot = CharOrientationOnSpline;

            if (_facingDirection == -1)
            {
                splineRot = Quaternion.Euler(new Vector3(splineRot.eulerAngles.x,
                180 + splineRot.eulerAngles.y, splineRot.eulerAngles.z));
            }

            Vector3 fwd = splineRot * Vector3.forward;
            fwd.Normalize();

            if (_customSplineRotCorrectionSpeed == Single.MaxValue || snapToSpline)
            {
                _RotateCharacter(Quaternion.LookRotation(fwd));
            }
            else
            {
                float correctionSpeed = _GetSmoothRotToSpline(_customSplineRotCorrectionSpeed) *
                    Time.fixedDeltaTime;

                Quaternion toOrientation = Quaternion.LookRotation(fwd);
                float rotA = Quaternion.Angle(_charRotation, toOrientation);

                // With a look-at target and the spline facing more than 90 degrees away, the body
                // turns toward the target instead. That applies only if the target direction is no
                // further from the spline facing than the body is, and the body is more than one
                // step from facing the target.
                if (GetLookAtTarget() && Math.Abs(rotA) > 90.0f)
                {
                    Vector3 target = GetLookAtTarget().transform.position - _charPos;
                    target.y = 0.0f;
                    target.Normalize();

                    Quaternion toOrientationLookAt = Quaternion.LookRotation(target);

                    float rot = Quaternion.Angle(_charRotation, toOrientationLookAt);
                    float rotDif = Quaternion.Angle(toOrientationLookAt, toOrientation);

                    if (target.sqrMagnitude != 0.0f && Math.Abs(rot) >= correctionSpeed &&
                        Math.Abs(rotDif) <= Math.Abs(rotA))
                    {
                        _RotateCharacter(Quaternion.RotateTowards(_charRotation, toOrientationLookAt, correctionSpeed));
                    }
                    else
                    {
                        _RotateCharacter(Quaternion.RotateTowards(_charRotation, toOrientation, correctionSpeed));
                    }
                }
                else
                {
                    _RotateCharacter(Quaternion.RotateTowards(_charRotation, toOrientation, correctionSpeed));
                }
            }

            // Once within about 8 degrees of the spline (dot product above 0.99), any custom
            // correction speed and ramp rate set by SetFacingDirection fall back to the defaults.
            if (!snapToSpline && _customSplineRotCorrectionSpeed != c_defaultSplineRotCorrectionSpeed)
            {
                Vector3 charVec = _charRotation * Vector3.forward;
                charVec.Normalize();

                float dotProduct = Vector3.Dot(fwd, charVec);

                if (dotProduct > 0.99f)
                {
                    _customSplineRotCorrectionSpeed = c_defaultSplineRotCorrectionSpeed;
                    _currRotToSplineSpeedChange = c_rotToSplineSpeedChange;
                }
            }
        }

        #endregion

        #region EVENTS

        protected override void _OnInterruptNormalAnims()
        {
            base._OnInterruptNormalAnims();
            _ResetCharState_Interaction(true);
        }

        /// <summary>
        /// Any pending event claims the frame. For the left idle turns the horizontal speed is
        /// still updated from input.
        /// </summary>
        bool Update_Events()
        {
            if (_event.value != 0 || _eventLowPrio.value != 0)
            {
                if (_event.value == (int)ANIM_EVENTS.TURN_IDLE_90L ||
                    _event.value == (int)ANIM_EVENTS.TURN_IDLE_180L)
                {
                    _UpdateHorizontalSpeedFromInput(_horizontalInput, true, true, true);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The land-with-turn state reverses facing as it is entered.
        /// </summary>
        protected override bool AnimEnterEventHandler_Events(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_land_with_turn_other_dir_id)
            {
                _facingDirection = -_facingDirection;
            }

            return base.AnimEnterEventHandler_Events(stateInfo);
        }

        /// <summary>
        /// Leaving a nudge state stops the repeated landing probe.
        /// </summary>
        protected override bool AnimExitEventHandler_Events(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_nudge_forward_id
                || stateInfo.shortNameHash == c_state_nudge_backward_id)
            {
                _checkLandFromNudge = false;
            }

            return base.AnimExitEventHandler_Events(stateInfo);
        }

        /// <summary>
        /// Ends the nudge event if ground is found within the fall-detection height; otherwise it
        /// sets the flag so the probe repeats each step in OnAnimatorMove_Events.
        /// </summary>
        void OnLandFromNudge()
        {
            if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f, true, true))
            {
                AnimStateManager.ChangeState<int>(animator, ref _event, (int)ANIM_EVENTS.NONE);
            }
            else
            {
                _checkLandFromNudge = true;
            }
        }

        /// <summary>
        /// Moves the character for event animations. Nudges follow the spline, probe for landing
        /// when flagged and realign to it. The 90 and 180 degree idle turns keep their root
        /// rotation. Twisting on-spot turns move freely off the spline. Other events follow the
        /// spline and ground while not falling. Any active event claims the step even when
        /// airborne.
        /// </summary>
        protected override bool OnAnimatorMove_Events()
        {
            if (_event.value == (int)ANIM_EVENTS.NUDGE_FORWARD || _event.value == (int)ANIM_EVENTS.NUDGE_BACKWARD
                || _event.value == (int)ANIM_EVENTS.LAND_FROM_NUDGE_FORWARD || _event.value == (int)ANIM_EVENTS.LAND_FROM_NUDGE_BACKWARD)
            {
                OnAnimatorMove_MoveOnSpline_NearPos();

                if (_checkLandFromNudge)
                {
                    if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f, true, true))
                    {
                        AnimStateManager.ChangeState<int>(animator, ref _event, (int)ANIM_EVENTS.NONE);
                    }
                }

                OnAnimatorMove_AdjustRotToSpline();

                return true;
            }
            else if (_event.value != (int)ANIM_EVENTS.NONE || _eventLowPrio.value != (int)ANIM_EVENTS.NONE)
            {
                if (_event.value == (int)ANIM_EVENTS.TURN_IDLE_90L || _event.value == (int)ANIM_EVENTS.TURN_IDLE_90R ||
                    _event.value == (int)ANIM_EVENTS.TURN_IDLE_180L || _event.value == (int)ANIM_EVENTS.TURN_IDLE_180R)
                {
                    OnAnimatorMove_MoveOnSpline_NearPos();
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                    _CheckGroundTouch(Single.MaxValue, 1.0f, true, false);
                }
                else if (!_falling.value)
                {
                    if (_event.value == (int)ANIM_EVENTS.TURN_ON_SPOT_180_TWIST_R || _event.value ==
                        (int)ANIM_EVENTS.TURN_ON_SPOT_180_TWIST_L)
                    {
                        OnAnimatorMove_MoveOutsideSpline_Free(false);
                        _RotateCharacter(_charRotation * animator.deltaRotation);
                    }
                    else
                    {
                        OnAnimatorMove_MoveOnSpline_NearPos();
                        _CheckGroundTouch(Single.MaxValue, 0.4f, true, false);
                        OnAnimatorMove_AdjustRotToSpline();
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Kills the character with the punch death.
        /// </summary>
        void OnPunchDeath()
        {
            Die(ANIM_DEATH.DEATH_PUNCH);
        }

        #endregion

        #region FALL

        /// <summary>
        /// A soft landing queues the forward foot to -1, which the field comment names left.
        /// </summary>
        protected override bool AnimEnterEventHandler_Fall(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_soft_land_id)
            {
                _changeForwardFoot = true;
                _changeForwardFootValue = -1.0f;
            }

            return base.AnimEnterEventHandler_Fall(stateInfo);
        }

        /// <summary>
        /// Moves the character while airborne or landing. Ledge grabs and climbs are left to the
        /// ledge handler. A landing follows the spline until ground is found and then ends. A slide
        /// follows the spline unless a jump other than a backward-jump start is active. A fall is
        /// simulated in code from gravity, the leftover horizontal motion and decaying animation
        /// speed, and it accumulates fall distance for the hard-fall check.
        /// </summary>
        protected override bool OnAnimatorMove_Fall()
        {
            if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.GRAB_FROM_FALL ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB_ON_PLACE ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB)
            {
                return false;
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.CLIMB ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.CLIMB_LOW)
            {
                return false;
            }

            bool landing = IsLanding();

            // During a transition the landing is handled only if the current state is still a fall
            // animation.
            if (landing && (!animator.IsInTransition(0) || _IsInFallAnim()))
            {
                OnAnimatorMove_MoveOnSpline_NearPos();
                OnAnimatorMove_AdjustRotToSpline();

                if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight + 0.2f, 0.4f, true, false))
                {
                    _EndLanding();
                }
                else if ((!_IsInLandingAnim() && !animator.IsInTransition(0)) && !_startLand.value)
                {

                    AnimStateManager.ChangeState<bool>(animator, ref _startLand, true);
                    AnimStateManager.ChangeState<bool>(animator, ref _landing, false);

                    if (_currPlatformProperties)
                    {
                        _lastDetectedSlope = OnAnimatorMove_DetectSlope();
                    }

                    _OnLand();
                }

                return true;
            }
            else if ((_startSlide.value || _sliding.value || (IsInSlideAnim() && (
            !animator.IsInTransition(0) || (!_startFall.value && !_falling.value)))) && _ledgeClimb.value == 0)
            {
                if (_jump.value || _jumpState.value != 0)
                {
                    if (_jumpState.value != (int)ANIM_JUMP.BACKW_START)
                    {
                        return false;
                    }
                }

                EnableGrounderIK(true);

                OnAnimatorMove_MoveOnSpline_NearPos();
                OnAnimatorMove_AdjustRotToSpline();
                OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f, true, false);

                return true;
            }
            else if (_startFall.value || _falling.value || _startFallFromMovement ||
                (_IsInFallAnim() && !_jump.value))
            {
                _ExitJumpState();

                EnableGrounderIK(false);

                #region ADD MOVEMENT TO FALLING SPEED

                // Animation movement speed decays toward zero by _currFallMovementDecrease per
                // second without changing sign. The spline-relative horizontal speed is set to
                // match, negated when facing -1.
                if (_movementSpeed.value != 0)
                {
                    float newPlayerSpeed;

                    if (_movementSpeed.value > 0)
                    {
                        newPlayerSpeed = _movementSpeed.value - _currFallMovementDecrease *
                            Time.fixedDeltaTime;

                        if (newPlayerSpeed < 0)
                        {
                            newPlayerSpeed = 0;
                        }
                    }
                    else
                    {
                        newPlayerSpeed = _movementSpeed.value + _currFallMovementDecrease *
                            Time.fixedDeltaTime;

                        if (newPlayerSpeed > 0)
                        {
                            newPlayerSpeed = 0;
                        }
                    }

                    AnimStateManager.ChangeState<float>(animator, ref _movementSpeed, newPlayerSpeed);
                    AnimStateManager.ChangeState<float>(animator, ref _absMovementSpeed, Math.Abs(newPlayerSpeed));

                    if (_facingDirection == 1)
                    {
                        _currHorizontalSpeed = newPlayerSpeed;
                    }
                    else
                    {
                        _currHorizontalSpeed = -newPlayerSpeed;
                    }
                }

                #endregion

                float height = _charPos.y;
                float time = Time.fixedTime;

                // First falling frame: start the timer and gravity speed, and keep the last move
                // as horizontal carry, with any upward part removed.
                if (_fallingStartTime == float.MaxValue)
                {
                    _fallingStartTime = time;
                    _fallingGravityVelocity = startingGravityVelocity;
                    _fallStartMovement = _lastMoveVector;

                    if (_fallStartMovement.y > 0.0f)
                    {
                        _fallStartMovement.y = 0.0f;
                    }
                }
                else
                {
                    // Later frames: the carried motion loses airFriction per second of its length
                    // and stops at zero rather than reversing.
                    float mag = _fallStartMovement.magnitude;

                    if (mag != 0.0f)
                    {
                        mag -= airFriction * Time.fixedDeltaTime;

                        if (mag < 0.0f)
                        {
                            _fallStartMovement = new Vector3(0.0f, 0.0f, 0.0f);
                        }
                        else
                        {
                            _fallStartMovement = _fallStartMovement.normalized * mag;
                        }
                    }

                    // A fall that began while walking becomes a full fall after walkingFallTime
                    // seconds (0.25 by default).
                    if (_startFallFromMovement && time - _fallingStartTime >= walkingFallTime)
                    {
                        _startFallFromMovement = false;
                        AnimStateManager.ChangeState<bool>(animator, ref _startFall, true);
                    }
                }

                float gravity = 9.81f;
                gravity *= gravityMultiplier;
                // Distance fallen this step: v·dt + g·dt²/2 with g = 9.81 × gravityMultiplier.
                // With v = 5, multiplier 2 and dt 0.02 this is 0.1 + 0.0039 ≈ 0.104, and v then
                // rises to about 5.39. The speed is capped at 50.
                float yDist = (_fallingGravityVelocity) * Time.deltaTime + ((gravity * Time.deltaTime *
                    Time.deltaTime) / 2.0f);
                _fallingGravityVelocity += gravity * Time.deltaTime;

                if (_fallingGravityVelocity > c_slowDownRotToSplineAng)
                {
                    _fallingGravityVelocity = c_slowDownRotToSplineAng;
                }

                Vector3 finalMove = _fallStartMovement + Vector3.down * yDist;
                OnAnimatorMove_MoveOnSpline_MoveWith(finalMove, false);

                // The ramp speed is set to default so realignment during the fall starts at full
                // speed instead of ramping up from zero.
                _currRotToSplineSpeed = c_defaultSplineRotCorrectionSpeed;

                OnAnimatorMove_AdjustRotToSpline();

                // Only downward movement adds to the fall distance; crossing hardFallDistance sets
                // the hard-fall flag once.
                _currFallDistance += height - _charPos.y;
                _lastFallDistance = _currFallDistance;

                if (!_hardFall.value)
                {
                    if (_currFallDistance > hardFallDistance)
                    {
                        AnimStateManager.ChangeState<bool>(animator, ref _hardFall, true);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Probes for ground and returns true only when it has just started a fall. While already
        /// falling and not landing it returns false without probing. When no ground is found, a
        /// fall starts unless initiateFall is false or the character is walking to an interaction.
        /// Found ground becomes the current platform.
        /// </summary>
        bool OnAnimatorMove_DetectGroundTouchOrFall(float checkDistance, float aboveTolerance,
            bool initiateFall = true, bool gradualStickToGround = true)
        {
            if ((_falling.value || _startFall.value || _startFallFromMovement) && !IsLanding())
            {
                return false;
            }

            bool grounded = _CheckGroundTouch(checkDistance, aboveTolerance,
                true, gradualStickToGround);

            if (!grounded && initiateFall && _gotoInteraction.value == false)
            {
                _OnInterruptNormalAnims();
                _StartFall();

                _OnAnimatorMove_ExternalForces(false);

                return true;
            }

            if (grounded)
            {
                _SetCurrentPlatform(_lastGroundTouch);
            }

            _OnAnimatorMove_ExternalForces(true);

            return false;
        }

        /// <summary>
        /// Works out the slope used for sliding. On a platform it measures the slope unless turning
        /// or in most jump states. Slopes below slideStartAngle × multiplier count as flat, and a
        /// flat reading within the inertia time reuses the last slope (with an angle of 20, 15
        /// counts as flat). Off a platform, the remembered slope is dropped once the last
        /// platform's inertia time has passed. The slide is then applied, and the slide animation
        /// is checked unless in a jump.
        /// </summary>
        protected override void _ApplyCurrentSlopeSlide()
        {
            bool checkAnimSlide = true;

            if (_currPlatformProperties == null)
            {
                if (_lastKnownPlatformProperties && Time.time - _lastSlideTime >=
                    _lastKnownPlatformProperties.slideInertiaTime * slideInertiaTimeMultiplier)
                {
                    _lastDetectedSlope = 0.0f;
                    _lastSlideTime = Time.time;
                }
            }
            else
            {
                if (!IsInTurnAnim() && (_jumpState.value == 0 || _jumpState.value == (int)ANIM_JUMP.BACKW_START
                    || _jumpState.value == (int)ANIM_JUMP.IDLE_START))
                {
                    float slopeAngle = OnAnimatorMove_DetectSlope();

                    if (Mathf.Abs(slopeAngle) < _currPlatformProperties.slideStartAngle * slideStartAngleMultiplier)
                    {
                        slopeAngle = 0.0f;
                    }

                    if (slopeAngle == 0.0f)
                    {
                        if (Time.time - _lastSlideTime < _currPlatformProperties.slideInertiaTime * slideInertiaTimeMultiplier)
                        {
                            slopeAngle = _lastDetectedSlope;
                        }
                    }
                    else
                    {
                        _lastSlideTime = Time.time;
                    }

                    _lastDetectedSlope = slopeAngle;

                    if (_jumpState.value == (int)ANIM_JUMP.IDLE_START)
                    {
                        checkAnimSlide = false;
                    }
                }
                else
                {
                    checkAnimSlide = false;
                }
            }
           

            _ApplyLastSlopeSlide();

            if (checkAnimSlide)
            {
                _CheckEnterSlideAnim();
            }
        }

        /// <summary>
        /// While sliding, moves pos along the spline facing by the current slide distance;
        /// otherwise ends the slide.
        /// </summary>
        protected void _ApplyLastSlopeSlide(ref Vector3 pos)
        {
            if (IsSliding())
            {
                Vector3 vec = CharOrientationOnSpline * Vector3.forward * _facingDirection;
                pos += vec * _GetCurrentSlideDistance();
            }
            else
            {
                _EndSlide(false);
            }
        }

        protected override void _ApplyLastSlopeSlide()
        {
            _ApplyLastSlopeSlide(ref _charPos);
        }

        /// <summary>
        /// A slide starting with a negative previous distance reverses facing, with the fast
        /// default ramp (1000) so the body turns quickly.
        /// </summary>
        protected override void _OnBeginSlideAnim()
        {
            base._OnBeginSlideAnim();

            if (_prevSlideDistance < 0.0f)
            {
                SetFacingDirection(-_facingDirection, c_defaultSplineRotCorrectionSpeed, c_rotToSplineSpeedChange);
            }
        }

        #endregion

        #region INTERACT

        /// <summary>
        /// Sets the interaction status when the goto flag changes. Starting a goto clears the start
        /// time. Leaving an interaction in progress, without a stored resume pose, computes an exit
        /// pose: the current position when facing the interactable, otherwise the closest spline
        /// point at the current height. Facing flips when the body is over 90 degrees from the
        /// facing orientation, and an exit turn is requested when the exit orientation is 90
        /// degrees or more away.
        /// </summary>
        protected override void _ComputeGotoInteractionData()
        {
            if (_gotoInteraction.value)
            {
                _gotoInteractStatus = INTERACT_STATUS.GOTO_INTERACT;
                _startInteractTime = Single.MaxValue;
            }
            else
            {
                bool isInInteraction = _gotoInteractStatus == INTERACT_STATUS.AT_INTERACT;
                _gotoInteractStatus = INTERACT_STATUS.RETURN_TO_START;

                if (isInInteraction)
                {
                    if (_resumeFromInteractPos.x == Single.MaxValue)
                    {
                        float closestDist;

                        if (_facingInteract)
                        {
                            closestDist = CharDistanceOnSpline / _currentSpline.Length;
                            _exitInteractPosition = _transform.position;
                        }
                        else
                        {
                            // The cache is cleared so the exit point comes from a full search, not
                            // from a lookup near the pre-interaction position.
                            ResetSplinePosCache();
                            closestDist = CharDistanceOnSpline / _currentSpline.Length;
                            _exitInteractPosition = _currentSpline.GetPositionOnSpline(closestDist);
                            _exitInteractPosition.y = _transform.position.y;
                        }

                        if (Quaternion.Angle(_charRotation, GetCharOrientation()) > 90.0f)
                        {
                            _facingDirection = -_facingDirection;
                        }

                        _exitInteractOrientation = _GetOrientationOnSpline(closestDist);
                    }
                    else
                    {
                        _exitInteractPosition = _resumeFromInteractPos;
                        _exitInteractOrientation = _resumeFromInteractOrientation;

                        if (Quaternion.Angle(_exitInteractOrientation,
                            GetCharOrientation()) > 90.0f)
                        {
                            _facingDirection = -_facingDirection;
                        }
                    }

                    _currRotToSplineSpeed = c_defaultSplineRotCorrectionSpeed;

                    if (Quaternion.Angle(_exitInteractOrientation, _charRotation) >= 90.0f)
                    {
                        InteractExitTurn = true;
                    }
                    else
                    {
                        InteractExitTurn = false;
                    }
                }
            }
        }

        /// <summary>
        /// Yaw-only spline orientation at a normalized parameter, reversed when facing is not +1.
        /// </summary>
        protected Quaternion _GetOrientationOnSpline(float splinePos)
        {
            Quaternion orientation = _currentSpline.GetOrientationOnSpline(splinePos);

            if (_facingDirection == 1)
            {
                orientation = GetCorrectedRotOnSpline(orientation);
            }
            else
            {
                Vector3 dir = orientation * Vector3.forward;
                dir.y = 0.0f;
                dir.Normalize();

                orientation = Quaternion.LookRotation(-dir);
            }

            return orientation;
        }

        /// <summary>
        /// While any interaction status is active, it claims the whole frame. Horizontal input sets
        /// facing from its sign, updates the turn direction and recomputes the exit orientation and
        /// exit-turn flag from the current spline position.
        /// </summary>
        protected override bool Update_Interact()
        {
            if (_gotoInteractStatus != INTERACT_STATUS.NONE)
            {
                if (_horizontalInput == 0.0f)
                {

                }
                else
                {
                    if (_horizontalInput < 0.0f)
                    {
                        _facingDirection = -1;
                    }
                    else
                    {
                        _facingDirection = 1;
                    }

                    _ComputeTurnDirectionFacing();
                    AnimStateManager.ChangeState(animator, ref _turnDirection,
                        _facingDirection * _turnDirectionFacing);

                    float closestDist = CharDistanceOnSpline / _currentSpline.Length;
                    _exitInteractOrientation = _GetOrientationOnSpline(closestDist);

                    if (Quaternion.Angle(_exitInteractOrientation, _charRotation) >= 90.0f)
                    {
                        InteractExitTurn = true;
                    }
                    else
                    {
                        InteractExitTurn = false;
                    }
                }

                _UpdateHorizontalSpeedFromInput(_horizontalInput, true, false, true);

                return true;
            }

            return false;
        }

        public float KeepOnGroundAtInteractSpeed
        {
            get { return _keepOnGroundAtInterfactSpeed; }
            set { _keepOnGroundAtInterfactSpeed = value; }
        }

        public float KeepOnGroundAtInteractDelay
        {
            get { return _keepOnGroundAtInteractDelay; }
            set { _keepOnGroundAtInteractDelay = value; }
        }

        /// <summary>
        /// Moves the character during interactions. The start time is taken on the first step with
        /// a status. At the interaction, root motion is applied freely off the spline with ground
        /// snapping. While walking there, root motion is applied only when _duringGotoInteraction
        /// is set. Either way it claims the step and may keep the character on the ground.
        /// </summary>
        protected override bool OnAnimatorMove_Interact()
        {
            if (_gotoInteractStatus == INTERACT_STATUS.NONE)
            {
                return false;
            }
            else
            {
                if (_startInteractTime == Single.MaxValue)
                {
                    _startInteractTime = Time.time;
                }
            }

            if (_IsLookingAtTarget())
            {
                _UpdateLookAtWeightFactor();
            }

            if (_gotoInteractStatus == INTERACT_STATUS.AT_INTERACT)
            {

                EnableGrounderIK(false);

                OnAnimatorMove_MoveOutsideSpline_Free(true);
                _RotateCharacter(_charRotation * animator.deltaRotation);

                _KeepOnGroundAtInteract();

                return true;
            }
            else
            {
                EnableGrounderIK(true);

                if (_duringGotoInteraction)
                {
                    OnAnimatorMove_MoveOutsideSpline_Free(true);
                    _RotateCharacter(_charRotation * animator.deltaRotation);
                }

                _KeepOnGroundAtInteract();

                return true;
            }
        }

        /// <summary>
        /// After the delay, and only with a non-zero speed, it snaps to ground using the interact
        /// step-up speed and a 2.0 snap threshold. Both settings are swapped in just for this check
        /// and then restored.
        /// </summary>
        protected void _KeepOnGroundAtInteract()
        {
            if (_keepOnGroundAtInterfactSpeed != 0.0f &&
                Time.time - _startInteractTime > _keepOnGroundAtInteractDelay)
            {
                float prevWalkStepUpSpeed = stepUpSpeed_Walk;
                stepUpSpeed_Walk = _keepOnGroundAtInterfactSpeed;

                float prevSnapToGroundThreshold = _snapToGroundThreshold;
                _snapToGroundThreshold = 2.0f;

                _CheckGroundTouch(Single.MaxValue, 1.0f, true, true);

                stepUpSpeed_Walk = prevWalkStepUpSpeed;
                _snapToGroundThreshold = prevSnapToGroundThreshold;
            }
        }

        #endregion

        #region JUMP

        /// <summary>
        /// Starts a jump on up input. It is refused when jump input is disabled, crouching, off a
        /// platform, or blocked by a wall while pushing forward. A backward jump (during a turn or
        /// with input away from facing) also needs JUMP_BACK, no stop-wall clip and freedom from a
        /// slide; it flips facing if not mid-turn and snaps rotation first. While the idle-jump
        /// start clip plays, the frame is claimed with no new jump.
        /// </summary>
        protected override bool Update_Jump()
        {
            if ((_usePlayerInputFlags & (1 << (int)PLAYER_INPUT.JUMP)) == 0)
            {
                return false;
            }

            if (_crouch.value)
            {
                return false;
            }

            if (_currPlatform == null)
            {
                return false;
            }

            if (_stopWall.value != 0 && _horizontalInputState.value > 0.0f)
            {
                return false;
            }

            if (_jumpState.value != 0)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_jump_idle_start_id)
                {
                    return true;
                }
            }

            if (_verticalInput > 0.0f)
            {
                if (_OccupiedWithTurn() || _horizontalInputState.value < 0)
                {
                    if (_IsInStopWallAnim())
                    {
                        return false;
                    }

                    if ((_usePlayerInputFlags & (1 << (int)PLAYER_INPUT.JUMP_BACK)) == 0)
                    {
                        return false;
                    }

                    if (!_CanMoveDuringSlide() || IsInSlideAnim())
                    {
                        return false;
                    }

                    if (!_OccupiedWithTurn())
                    {
                        _facingDirection = -_facingDirection;
                    }

                    _RotateCharacter(GetCharOrientation());
                    _transform.rotation = _charRotation;
                }
                else if (IsSliding() && !IsInSlideAnim())
                {
                    return false;
                }

                _ResetInterruptedAnimation();
                _EndFalling();
                // Forward when sliding or input points toward facing; run mode applies only
                // outside the slide animation.
                _BeginJump(IsSliding() || _horizontalInputState.value > 0,
                    (IsInSlideAnim() == false) ? _horizontalInputRunMode : false);

                return true;
            }

            return false;
        }

        protected override void _BeginJump(bool forward, bool fromRun)
        {
            base._BeginJump(forward, fromRun);
        }

        /// <summary>
        /// Moves the character by jump phase. Idle start and backward start follow the spline and
        /// can fall or exit; the backward start also stops at edges. Airborne phases scale
        /// horizontal motion by air control and apply external forces. Any drop below the phase's
        /// starting height adds to fall distance for the hard-fall check. It claims the step while
        /// any jump state is set, except during a wall stop or a turn.
        /// </summary>
        protected override bool OnAnimatorMove_Jump()
        {
            if (_stopWall.value != 0)
            {
                return false;
            }

            #region REDIRECTIONS

            if (_jumpState.value != 0)
            {
                if (_turn.value)
                {
                    return false;
                }

                EnableGrounderIK(false);

                float height = Single.MaxValue;

                switch (_jumpState.value)
                {
                    case (int)ANIM_JUMP.IDLE_START:
                        {
                            height = _charPos.y;
                            OnAnimatorMove_MoveOnSpline_NearPos();

                            // The idle-jump start may only begin a fall when no prior
                            // inter-dimension move is set.
                            if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f,
                                _priorToJumpMove == (uint)INTER_DIMEN_MOVE.NONE))
                            {
                                _ExitJumpState();
                            }

                            break;
                        }
                    case (int)ANIM_JUMP.IDLE:
                        {
                            OnAnimatorMove_MoveOnSpline_NearPos_Factor(_airControlFactor);

                            _OnAnimatorMove_ExternalForces(false);
                            _CheckGroundTouch(c_fallingGroundCheckHeight, 1.0f, true, false);

                            break;
                        }
                    case (int)ANIM_JUMP.STATIC:
                    case (int)ANIM_JUMP.DYNAMIC_END:
                        {
                            height = _charPos.y;

                            OnAnimatorMove_MoveOnSpline_NearPos_Factor(_airControlFactor);
                            _OnAnimatorMove_ExternalForces(false);

                            break;
                        }
                    case (int)ANIM_JUMP.STATIC_END:
                        {
                            height = _charPos.y;

                            OnAnimatorMove_MoveOnSpline_NearPos_Factor(_airControlFactor);
                            _OnAnimatorMove_ExternalForces(false);
                            _CheckGroundTouch(c_fallingGroundCheckHeight, 1.0f, true, false);

                            break;
                        }
                    case (int)ANIM_JUMP.BACKW_START:
                        {
                            height = _charPos.y;
                            OnAnimatorMove_MoveOnSpline_NearPos();

                            float tolerance = _GetJumpFallTolerance();

                            if (OnAnimatorMove_DetectGroundTouchOrFall(tolerance,
                                tolerance))
                            {
                                _ExitJumpState();
                            }
                            else if (_CheckStopAtEdge(c_forwardCheckEdgeDistance, 1.0f, tolerance))
                            {
                                return true;
                            }

                            break;
                        }
                }

                OnAnimatorMove_AdjustRotToSpline();

                if (height != Single.MaxValue)
                {
                    float dif = height - _charPos.y;

                    if (dif > 0.0f)
                    {
                        _currFallDistance += dif;
                        _lastFallDistance = _currFallDistance;

                        if (!_hardFall.value)
                        {
                            if (_currFallDistance > hardFallDistance)
                            {
                                AnimStateManager.ChangeState<bool>(animator, ref _hardFall, true);
                            }
                        }
                    }
                }

                return true;
            }

            return false;

            #endregion
        }

        #endregion

        #region LEDGES

        /// <summary>
        /// Handles ledges; returns true when it claims the frame. While hanging, input selects look
        /// back, drop, climb or refused climb. Otherwise, up input searches nearby grabbers above
        /// for a jump-to-grab or small-box climb, and down input searches grabbers below for a
        /// go-down-to-grab. Each climb or grab marks the state non-interruptable once and throws if
        /// that flag is already set.
        /// </summary>
        protected override bool Update_Ledges()
        {
            if ((_usePlayerInputFlags & (1 << (int)PLAYER_INPUT.LEDGE_GRAB)) == 0)
            {
                return false;
            }

            // Input pushing against the facing by more than 0.6. Facing +1 with input -0.8 gives
            // -0.8, which is below -0.6, so it counts.
            bool invInput = _facingDirection * _horizontalInput < -ledgeHangingHorizInputSensitivity;

            if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.PRE_CLIMB_LOW_PET ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING_LOOK_BACK)
            {
                bool hangingTryGoUp = false;
                bool goDown = false;
                bool lookBack = false;

                if (_ledgeGrabberType.value == (int)ANIM_LEDGE_TYPE.FRONT_GRAB ||
                    _ledgeGrabberType.value == (int)ANIM_LEDGE_TYPE.RIGHT_SIDE_GRAB ||
                    _ledgeGrabberType.value == (int)ANIM_LEDGE_TYPE.LEFT_SIDE_GRAB)
                {
                    if (invInput)
                    {
                        lookBack = true;
                    }
                }

                bool allowClimb = true;

                // Down input past 0.7 drops from the ledge, but only when not also pushing
                // backward; the frame is claimed either way.
                if (_verticalInput < -ledgeHangingDownInputSensitivity)
                {
                    goDown = true;
                }
                else if (_verticalInput > ledgeHangingUpInputSensitivity)
                {
                    LedgeGrab ledgeGrab = _targetLedgeGrabber.GetComponent<LedgeGrab>();

                    hangingTryGoUp = true;

                    // A ledge whose parent is on the NPC layer takes its climb permission from the
                    // pet's current grabber while the pet is grabbing.
                    if (ledgeGrab)
                    {
                        if (ledgeGrab.transform.parent && ledgeGrab.transform.parent.gameObject.layer ==
                            LayerMask.NameToLayer("NPC"))
                        {
                            PetController pc = GameManager.Instance.PetController;

                            if (pc && pc.IsInLedgeGrab() && pc.TargetLedgeGrabber)
                            {
                                allowClimb = pc.TargetLedgeGrabber.GetComponent<LedgeGrab>().allowClimb;
                            }
                        }
                        else
                        {
                            allowClimb = ledgeGrab.allowClimb;
                        }
                    }
                }

                if (goDown)
                {
                    if (!invInput)
                    {
                        _EnterFallFromLedgesSituation();
                    }

                    return true;
                }
                else if (hangingTryGoUp)
                {
                    // Up while looking back, without secondary vertical input, turns into a
                    // hang-go-down, except during the pet low-climb step.
                    if (lookBack && !_secondaryVerticalInput)
                    {
                        if (_ledgeClimb.value != (int)ANIM_LEDGE_STEPS.PRE_CLIMB_LOW_PET)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.HANGING_GO_DOWN);

                            if (_ledgesNoninterruptable)
                            {
                                throw new Exception("Ledged should not be already interruptable!");
                            }

                            SetStateAsNoninterruptable(true, "Update_Ledges");

                            _ledgesNoninterruptable = true;
                        }
                    }
                    else if (!invInput)
                    {
                        _InterruptMatchTarget(false);

                        if (allowClimb)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.HANGING_GO_UP);

                            if (_ledgesNoninterruptable)
                            {
                                throw new Exception("Ledged should not be already interruptable!");
                            }

                            SetStateAsNoninterruptable(true, "Update_Ledges");

                            _ledgesNoninterruptable = true;
                        }
                        else
                        {
                            // A refused climb enters the pet low-climb step and is not marked
                            // non-interruptable.
                            AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.PRE_CLIMB_LOW_PET);
                        }

                    }
                }
                else if (lookBack)
                {
                    AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.HANGING_LOOK_BACK);
                }
                else
                {
                    AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.HANGING);
                }

                return true;
            }

            // New grabs need vertical input, at least one grabber in range and no wall stop on
            // hit.
            if (_stopWall.value != (int)STOP_WALL_STATE.ON_HIT &&
             _ledgeGrabbers.Count != 0 && _verticalInput != 0.0f)
            {
                Quaternion charOrient = CharOrientationOnSpline;

                if (_facingDirection < 0)
                {
                    charOrient *= Quaternion.Euler(0.0f, 180.0f, 0.0f);
                }

                if (_verticalInput > 0.0f)
                {
                    Vector3 charForward = charOrient * Vector3.forward;

                    if (_OccupiedWithTurn() && invInput)
                    {
                        charOrient *= Quaternion.Euler(0.0f, 180.0f, 0.0f);
                    }

                    // Picks the highest grabber that the character faces (grabber forward against
                    // character forward), that is ahead beyond a small tolerance, and that fits a
                    // height tier. The tier index decides the grab type.
                    float maxHeight = float.MinValue;
                    Transform grabber = null;
                    int groundHeightId = (int)HEIGHT_ID.LARGE_HANG;
                    float distToGrabber = 0.0f;
                    ANIM_LEDGE_TYPE grabberType = ANIM_LEDGE_TYPE.PLATFORM;

                            foreach (Transform ledgeOriginalGrabber in _ledgeGrabbers)
                            {
                                Transform tr = ledgeOriginalGrabber;

                                if (tr == null)
                                {
                                    continue;
                                }

                                if (!tr.gameObject.activeInHierarchy)
                                {
                                    continue;
                                }

                                Vector3 grabberPos = tr.position;
                                float proposedMaxHeight = grabberPos.y - _charPos.y;
                                LedgeGrab grabberCpt = tr.GetComponent<LedgeGrab>();

                                // Height tiers from ledgeJumpUpHeights (four entries read); the
                                // fourth is scaled by the grabber's ledgeGrabUpFactor. The first
                                // tier whose limit covers the height is chosen, and tier 0 means
                                // the ledge is too low to grab.
                                for (int i = 0; i < 4; ++i)
                                {
                                    float ledgeUpHeight = ledgeJumpUpHeights[i];

                                    if (i == 3)
                                    {
                                        ledgeUpHeight *= grabberCpt.ledgeGrabUpFactor;
                                    }

                                    if (proposedMaxHeight <= ledgeUpHeight)
                                    {
                                        if (i == 0)
                                        {
                                            // VERY SMALL LEDGE
                                            break;
                                        }

                                        if (proposedMaxHeight > maxHeight)
                                        {
                                            if (grabberCpt)
                                            {
                                                _forcedLedgeGrabberType = grabberCpt.forceLedgeType;
                                            }
                                            else
                                            {
                                                _forcedLedgeGrabberType = ANIM_LEDGE_TYPE.UNKNOWN;
                                            }

                                            ANIM_LEDGE_TYPE tmpGrabberType = _forcedLedgeGrabberType;

                                            if (tmpGrabberType == ANIM_LEDGE_TYPE.UNKNOWN)
                                            {
                                                tmpGrabberType = _DetectLedgeGrabberType(tr);
                                            }

                                            if (Vector3.Dot(charForward, tr.forward) < 0.0f)
                                            {
                                                Plane testPlane = new Plane(charForward, _charPos);
                                                float distToPlane = testPlane.GetDistanceToPoint(tr.transform.position);

                                                float ledgeToTolerance = -0.015f;
                                                float ledgeToTolerance2 = 0.3f;
                                                // Running (movement above 1) requires the grabber at
                                                // least 0.3 ahead; otherwise 0.015 behind the
                                                // character plane is still accepted.
                                                float ledgeToToleranceMinUsed = _movement.value > 1.0f ? ledgeToTolerance2 : ledgeToTolerance;


                                                if (distToPlane > ledgeToToleranceMinUsed)
                                                {
                                                    grabberType = tmpGrabberType;
                                                    distToGrabber = distToPlane;
                                                    maxHeight = proposedMaxHeight;
                                                    grabber = tr;
                                                    groundHeightId = i;
                                                }
                                            }

                                            // Both breaks leave the tier loop once a covering tier
                                            // is found, whether or not the grabber was taken.
                                            break;
                                        }

                                        break;
                                    }
                                }
                            }


                    if (grabber != null)
                    {
                        // The tier index is matched against HEIGHT_ID values to choose between a
                        // jump to grab and a small-box climb.
                        switch (groundHeightId)
                        {
                            case (int)HEIGHT_ID.JUMP:
                            case (int)HEIGHT_ID.LARGE_HANG:
                                {
                                    LedgeGrab gc = grabber.GetComponent<LedgeGrab>();

                                    bool slideAnim = _startSlide.value || _sliding.value;

                                    // Standing still without input toward the ledge, only the
                                    // short jump within ledgeJumpDistance is allowed; farther
                                    // grabbers are ignored.
                                    if (!slideAnim && _movementSpeed.value == 0 && _horizontalInputState.value != 1.0f)
                                    {
                                        if (distToGrabber > ledgeJumpDistance *
                                            gc.ledgeJumpDistanceFactor)
                                        {
                                            break;
                                        }

                                        AnimStateManager.ChangeState<float>(animator, ref _ledgeJumpDistance, 0.0f);
                                    }
                                    else if (distToGrabber <= ledgeJumpDistance *
                                        gc.ledgeJumpDistanceFactor)
                                    {
                                        AnimStateManager.ChangeState<float>(animator, ref _ledgeJumpDistance, 0.0f);

                                    }
                                    else if (distToGrabber <= ledgeDynamicJumpDistance *
                                        gc.ledgeDynamicJumpDistanceFactor)
                                    {

                                        if (_movement.value > 1.0f && distToGrabber <
                                            ledgeRunJumpDistance * gc.ledgeJumpDistanceFactor)
                                        {
                                            AnimStateManager.ChangeState<float>(animator, ref
                                            _ledgeJumpDistance, 0.0f);
                                        }
                                        else
                                        {
                                            AnimStateManager.ChangeState<float>(animator, ref
                                            _ledgeJumpDistance, 1.0f);
                                        }
                                    }
                                    else if (distToGrabber <= ledgeLongJumpDistance *
                                        gc.ledgeLongJumpDistanceFactor)
                                    {
                                        AnimStateManager.ChangeState<float>(animator, ref _ledgeJumpDistance, 2.0f);
                                    }
                                    else
                                    {
                                        if (!slideAnim && _movementSpeed.value <= 1.0f)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            if (distToGrabber > ledgeRunLongJumpDistance *
                                            gc.ledgeRunLongJumpDistanceFactor)
                                            {
                                                break;
                                            }

                                            AnimStateManager.ChangeState<float>(animator, ref _ledgeJumpDistance, 3.0f);
                                        }
                                    }

                                    AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB);
                                    AnimStateManager.ChangeState<bool>(animator, ref _crouch, false);
                                    AnimStateManager.ChangeState<float>(animator, ref _ledgeGrabberType, (int)grabberType);

                                    // A turn still in progress is finished at once: the body snaps
                                    // to the final facing, reversing it first when pushing back.
                                    if (_OccupiedWithTurn())
                                    {
                                        if (invInput)
                                        {
                                            _RotateCharacter(GetCharOrientation() * Quaternion.Euler(0.0f, 180.0f, 0.0f));
                                            _facingDirection = -_facingDirection;
                                        }
                                        else
                                        {
                                            _RotateCharacter(GetCharOrientation());
                                        }

                                        transform.rotation = _charRotation;

                                        AnimStateManager.ChangeState<bool>(animator, ref _turn, false);
                                        _OnEndTurn();
                                    }

                                    _targetLedgeGrabber = grabber;

                                    _ResetInterruptedAnimation();

                                    if (_ledgesNoninterruptable)
                                    {
                                        throw new Exception("Ledged should not be already interruptable!");
                                    }

                                    SetStateAsNoninterruptable(true, "Update_Ledges 2");

                                    _ledgesNoninterruptable = true;
                                    _EndFalling();

                                    return true;
                                }
                            case (int)HEIGHT_ID.NORMAL_HANG:
                                {
                                    Vector3 charToGrabberVec = _charPos - grabber.position;
                                    charToGrabberVec.y = 0.0f;

                                    // Small-box climb only when within 1.1 units horizontally on
                                    // the grabber's front side, and only while a turn is more than
                                    // 35 degrees from done; otherwise returns false.
                                    if (charToGrabberVec.magnitude < c_ledgeClimbLowMaxDistance)
                                    {
                                        if (Vector3.Dot(charToGrabberVec, grabber.forward) > 0.0f)
                                        {
                                            if (!_OccupiedWithTurn())
                                            {
                                                return false;
                                            }

                                            if (_ClimbSmallBox(grabber.position, grabber.forward,
                                                distToSmallBoxClimbFromIdle, 1.0f))
                                            {
                                                _targetLedgeGrabber = grabber;
                                            }

                                            return true;
                                        }
                                    }

                                    break;
                                }
                        }
                    }
                }
                else if (!_prevCrouch)
                {
                    // Go-down search: picks the grabber with the smallest drop between
                    // c_jumpDownHeights[0] and [1], within ledgeGoDownDistance of the plane
                    // through the character facing forward. Once a grabber pointing the same way
                    // as the character is chosen, only other same-facing grabbers can replace it.
                    Vector3 charOrientVec = charOrient * Vector3.forward;

                    float currentProposedHeight = Single.MaxValue;
                    Transform currentGrabber = null;

                    bool isPetGrabber = false;

                    foreach (Transform originalLedgeGrabber in _ledgeGrabbers)
                    {
                        Transform tr = originalLedgeGrabber;

                        if (tr == null)
                        {
                            continue;
                        }

                        if (!tr.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        float proposedHeight = _charPos.y - tr.position.y;

                        int i;

                        for (i = 0; i < 2; ++i)
                        {
                            if (proposedHeight <= c_jumpDownHeights[i])
                            {
                                break;
                            }
                        }

                        if (i == 0)
                        {
                            continue;
                        }

                        if (i == 2)
                        {
                            continue;
                        }

                        if (proposedHeight < currentProposedHeight)
                        {
                            Plane testPlane = new Plane(charOrientVec, _charPos);
                            float distToPlane = testPlane.GetDistanceToPoint(tr.transform.position);

                            if (Math.Abs(distToPlane) <= ledgeGoDownDistance)
                            {
                                bool isForwardFacing;

                                isForwardFacing = Vector3.Dot(charOrientVec, tr.forward) > 0.0f;

                                if (!isPetGrabber || isForwardFacing)
                                {
                                    isPetGrabber = isForwardFacing;
                                    currentProposedHeight = proposedHeight;
                                    currentGrabber = tr;
                                }
                            }
                        }
                    }

                    if (currentGrabber != null)
                    {
                        // Probes ground 0.3 in front of the grabber. If ground is closer than
                        // minLedgeGroundHeightToHanging the grab is refused, unless that ground
                        // belongs to an NPC-parented object, which makes the grabber type TRIMESH.
                        Vector3 testPoint = currentGrabber.position + currentGrabber.forward * 0.3f;
                        Collider groundGo;
                        bool npcLedgeGrabber = false;

                        float groundDist = global::Utils.Geometry.CheckGroundDistance(testPoint, true, true, out groundGo);
                        if (groundDist < minLedgeGroundHeightToHanging)
                        {
                            if (groundGo)
                            {
                                if (groundGo.transform.parent && groundGo.transform.parent.gameObject.layer == LayerMask.NameToLayer("NPC"))
                                {
                                    npcLedgeGrabber = true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }

                        // A same-facing grabber means the character must turn around to hang, so
                        // facing reverses with a very fast ramp (50 × 200 = 10000).
                        if (isPetGrabber)
                        {
                            SetFacingDirection(-_facingDirection, c_defaultSplineRotCorrectionSpeed,
                                c_slowDownRotToSplineAng * 200);
                        }

                        AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.GO_DOWN_TO_GRAB);
                        AnimStateManager.ChangeState<bool>(animator, ref _crouch, false);

                        LedgeGrab transformGC = currentGrabber.GetComponent<LedgeGrab>();

                        if (transformGC)
                        {
                            _forcedLedgeGrabberType = transformGC.forceLedgeType;
                        }
                        else
                        {
                            _forcedLedgeGrabberType = ANIM_LEDGE_TYPE.UNKNOWN;
                        }

                        ANIM_LEDGE_TYPE tmpGrabberType = _forcedLedgeGrabberType;

                        if (tmpGrabberType == ANIM_LEDGE_TYPE.UNKNOWN)
                        {
                            tmpGrabberType = npcLedgeGrabber ? ANIM_LEDGE_TYPE.TRIMESH : _DetectLedgeGrabberType(currentGrabber);
                        }

                        AnimStateManager.ChangeState<float>(animator, ref _ledgeGrabberType, (int)tmpGrabberType);

                        _targetLedgeGrabber = currentGrabber;

                        _ResetInterruptedAnimation();

                        if (_ledgesNoninterruptable)
                        {
                            throw new Exception("Ledged should not be already interruptable!");
                        }

                        SetStateAsNoninterruptable(true, "Update_Ledges 4");

                        _ledgesNoninterruptable = true;
                        _EndFalling();

                        return true;

                    }
                }
            }

            return false;
        }

        void OnEnterHangingGoDown()
        {
        }

        /// <summary>
        /// Entering the hang-go-down clip reverses facing, sets the go-down step and resets the
        /// fall trajectory, claiming the state.
        /// </summary>
        protected override bool AnimEnterEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            bool res = base.AnimEnterEventHandler_Ledges(stateInfo);

            if (stateInfo.shortNameHash == c_state_ledge_hanginggodown_id)
            {
                _facingDirection = -_facingDirection;
                AnimStateManager.ChangeState<int>(animator, ref _ledgeClimb, (int)ANIM_LEDGE_STEPS.HANGING_GO_DOWN);
                _ResetFallingTrajectory();

                return true;
            }

            return res;
        }

        /// <summary>
        /// Leaving go-down-to-grab restores the correction speed and ramp raised by the facing flip
        /// when the grab started.
        /// </summary>
        protected override bool AnimExitEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_ledge_godowntograb_id)
            {
                _customSplineRotCorrectionSpeed = c_defaultSplineRotCorrectionSpeed;
                _currRotToSplineSpeedChange = c_rotToSplineSpeedChange;
            }

            return base.AnimExitEventHandler_Ledges(stateInfo);
        }

        /// <summary>
        /// Refuses a small-box climb in a blocked direction; the denied event fires only when not
        /// already in the denied step.
        /// </summary>
        protected override bool _ClimbSmallBox(Vector3 grabberPos, Vector3 grabberForward,
            float distToClimb, float smallBoxHeight)
        {
            if (!allowSmallBoxClimbRight && _facingDirection == 1 || !allowSmallBoxClimbLeft
                && _facingDirection == -1)
            {
                if (_ledgeClimb.value != (int)ANIM_LEDGE_STEPS.SMALL_BOX_CLIMB_DENIED)
                {
                    CustomEvent(ANIM_EVENTS.PLAYER_SMALL_BOX_DENIED);
                    _ResetInterruptedAnimation();
                }

                return false;
            }

            return base._ClimbSmallBox(grabberPos, grabberForward, distToClimb, smallBoxHeight);
        }

        /// <summary>
        /// Matches the avatar target's height to the ground a short way ahead, skipped during
        /// resets and transitions. The match uses a y-only position mask and zero rotation weight,
        /// from the current normalized time to its whole-loop part plus |endTime|: start 2.3 with
        /// endTime 0.8 ends at 2.8.
        /// </summary>
        protected void _SmallBoxHeightMatchTarget(float endTime, AvatarTarget avatarTarget)
        {
            if (_duringResetAnimator)
            {
                return;
            }

            if (animator.IsInTransition(0))
            {
                return;
            }

            Vector3 currCharOrientFwd = GetCharOrientation() * Vector3.forward;

            Vector3 testForwardGround = _charPos + currCharOrientFwd * smallBoxAdjustForwardDist;
            RaycastHit rayHit;

            Collider coll = CheckRayGroundTouch(testForwardGround, out rayHit,
                smallBoxAdjustDownDist, smallBoxAdjustTolerance);

            if (coll)
            {
                _ledgeMatchTargetPos = rayHit.point;
                _ledgeMatchTargetPos.y += smallBoxHeightBias + _smallBoxHeightBias;

                _ledgeAvatarTarget = avatarTarget;
                Vector3 f = new Vector3(0f, 1f, 0f);
                _ledgeMatchTarget = true;
                _ledgeMatchTargetAnim = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                _ledgeMatchTargetBias.x = _ledgeMatchTargetBias.y = _ledgeMatchTargetBias.z = 0f;
                _ledgeMatchTargetStart = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                _ledgeMatchTargetEnd = Mathf.Abs(endTime);

                float intPart = Mathf.Floor(_ledgeMatchTargetStart);

                _InterruptMatchTarget(false);
                animator.MatchTarget(_ledgeMatchTargetPos, Quaternion.identity, _ledgeAvatarTarget,
                    new MatchTargetWeightMask(f, 0f), _ledgeMatchTargetStart,
                    intPart + _ledgeMatchTargetEnd);
            }
        }

        /// <summary>
        /// Height match driven by the left foot.
        /// </summary>
        protected void OnSmallBoxMatchTarget_LeftFoot(float endTime)
        {
            _SmallBoxHeightMatchTarget(endTime, AvatarTarget.LeftFoot);
        }

        /// <summary>
        /// Height match driven by the root.
        /// </summary>
        protected void OnSmallBoxMatchTarget(float endTime)
        {
            _SmallBoxHeightMatchTarget(endTime, AvatarTarget.Root);
        }

        /// <summary>
        /// Moves the character for each ledge step while _ledgeClimb is non-zero, exiting any jump
        /// state first. Most steps ride the platform, follow root motion along the spline and
        /// rotate toward it. The local height is reused as a normalized start time for rotation
        /// blending, with MaxValue meaning none. It always claims the step and finishes with ledge
        /// collision events.
        /// </summary>
        protected override bool OnAnimatorMove_Ledges()
        {
            if (_ledgeClimb.value == 0)
            {
                return false;
            }

            EnableGrounderIK(false);

            if (_jumpState.value != 0)
            {
                _ExitJumpState();
            }

            float height = Single.MaxValue;

            if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING_GO_UP)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_ledge_hanginggoup_id)
                {
                    OnAnimatorMove_MoveOnSpline_NearPos(_ledge_startHangingGoUpCollision,
                        c_state_ledge_hanginggoup_id);

                    height = _ledgeHangingGoUp_startRotInterpolation;

                    // Within the go-up clip's first loop and after collision returns, ground is
                    // checked, and platform motion applies only when no fall started.
                    if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime <= 1.0f &&
                        animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= _ledge_startHangingGoUpCollision)
                    {
                        if (!OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f, true, true))
                        {
                            _OnAnimatorMove_MoveWithPlatform(true, false);
                        }
                    }
                    else
                    {
                        _UpdateCurrPlatformMove();
                        _OnAnimatorMove_MoveWithPlatform(true, false);
                    }
                }
                else
                {
                    _UpdateCurrPlatformMove();
                    _OnAnimatorMove_MoveWithPlatform(true, false);
                }

                _ledgeMatchTarget = false;
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING_GO_DOWN)
            {
                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false);

                bool onGround = false;
                bool startFalling = false;
                bool groundInteraction = false;

                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_ledge_hanginggodown_id)
                {
                    float animTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;

                    if (animTime < _ledge_startHangingGoDownStillHanging)
                    {
                        _UpdateCurrPlatformMove();
                        _OnAnimatorMove_MoveWithPlatform(true, false);
                        groundInteraction = true;
                    }
                    else if (animTime < _ledge_startHangingGoDownFallCollision)
                    {
                        // Between still-hanging and fall-collision times, ground contact triggers
                        // a landing once and drops the ledge state.
                        if (_CheckCollisionEvents_Fall_CheckGroundTouch(c_fallingGroundCheckHeight))
                        {
                            if (!_startLand.value && !_landing.value)
                            {
                                AnimStateManager.ChangeState<bool>(animator, ref _startLand, true);

                                if (_currPlatformProperties)
                                {
                                    _lastDetectedSlope = OnAnimatorMove_DetectSlope();
                                }

                                _OnLand();
                            }

                            _ResetLedgeBecauseOfFall();
                            startFalling = true;
                        }
                        else
                        {
                            _UpdateCurrPlatformMove();
                        }
                    }
                    else
                    {
                        float tolerance = _GetJumpFallTolerance();

                        if (OnAnimatorMove_DetectGroundTouchOrFall(tolerance, tolerance))
                        {
                            onGround = true;
                        }
                        
                        groundInteraction = true;

                        height = _ledge_startHangingGoDownFallCollision;
                    }
                }
                else
                {
                    _UpdateCurrPlatformMove();
                    _OnAnimatorMove_MoveWithPlatform(true, false);
                    groundInteraction = true;
                }

                // After landing or falling, rotation follows the spline; otherwise it follows the
                // animation and feeds the ramp.
                if (onGround || startFalling)
                {
                    OnAnimatorMove_AdjustRotToSpline();
                }
                else
                {
                    if (!groundInteraction)
                    {
                        _OnAnimatorMove_ExternalForces(false);
                    }

                    _RotateCharacter(_charRotation * animator.deltaRotation);
                    _UpdateSmoothRotToSpline(animator.deltaRotation);
                }

                _OnTurn();

                _ledgeMatchTarget = false;

                if (!startFalling)
                {
                    if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_ledge_hanginggodown_id)
                    {
                        float animTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;

                        // Late in the go-down clip a wall hit interrupts into a fall from ledge
                        // hang down.
                        if (animTime > _ledge_startHangingGoDownWallCollision &&
                            _CheckCollisionEvents_Wall(false, false, true))
                        {
                            _OnInterruptNormalAnims();
                            _StartFall((uint)ANIM_FALL.FROM_LEDGE_HANG_DOWN);
                        }
                    }
                }
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB_ON_PLACE ||
                (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING && (
                    (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_jumptograb_id) ||
                    (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_jumptograb_onplace_id)
                )))
            {
                // Jump-to-grab on place only applies external forces; before leaving the ground
                // the character rides the platform.
                if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.JUMP_TO_GRAB_ON_PLACE)
                {
                    _OnAnimatorMove_ExternalForces(false);
                }
                else if (!_jumpToLedgeLeftGround)
                {
                    _UpdateCurrPlatformMove();
                    _OnAnimatorMove_MoveWithPlatform(true);
                }
                else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING)
                {
                    _UpdateCurrPlatformMove();
                    _OnAnimatorMove_MoveWithPlatform(true, false);
                }
                else
                {
                    _OnAnimatorMove_ExternalForces(false);
                }

                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false);

                height = Single.MaxValue;

                OnAnimatorMove_RotateToSpline(0.0f, c_defaultSplineRotCorrectionSpeed);

                // Wall collisions are checked only outside the jump, hang and grab-from-fall
                // clips.
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_ledge_jumptograb_id &&
                    animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_ledge_jumptograb_onplace_id &&
                    animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_ledge_hanging_id &&
                    animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_ledge_grabfromfall_id)
                {
                    _CheckCollisionEvents_Wall(false, false, true);
                }
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.GO_DOWN_TO_GRAB ||
                (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING && animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                c_state_ledge_godowntograb_id))
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false);

                height = Single.MaxValue;

                OnAnimatorMove_RotateToSpline(0.0f, _customSplineRotCorrectionSpeed);
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.PRE_CLIMB_LOW_PET)
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false);

                height = Single.MaxValue;

                OnAnimatorMove_RotateToSpline(0.0f, c_defaultSplineRotCorrectionSpeed);
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.HANGING_LOOK_BACK)
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false);

                _RotateCharacter(_charRotation * animator.deltaRotation);
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.CLIMB ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.CLIMB_LOW)
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                // Climb root motion is applied outside transitions, or during the low-climb clip
                // even in transition.
                if (!animator.IsInTransition(0) ||
                    animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_ledge_climblow_id)
                {
                    OnAnimatorMove_MoveOnSpline_NearPos(_ledge_startClimbSmallCollision);
                }

                height = Single.MaxValue;

                OnAnimatorMove_RotateToSpline(0.0f, c_defaultSplineRotCorrectionSpeed);

                _CheckCollisionEvents_Wall(true, false, true);
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.SMALL_BOX_CLIMB ||
                _ledgeClimb.value == (int)ANIM_LEDGE_STEPS.SMALL_BOX_CLIMB_DENIED)
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                OnAnimatorMove_MoveOnSpline_NearPos();
                OnAnimatorMove_AdjustRotToSpline();
                _CheckGroundTouch(Single.MaxValue, 1.0f, true, false);
                _CheckCollisionEvents_Wall(false, false, true);
            }
            else if (_ledgeClimb.value == (int)ANIM_LEDGE_STEPS.CLIMB_MEDIUM)
            {
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                OnAnimatorMove_MoveOnSpline_NearPos(_ledge_startClimbMediumCollision);
                height = Single.MaxValue;

                OnAnimatorMove_RotateToSpline(0.0f, c_defaultSplineRotCorrectionSpeed);

                _CheckCollisionEvents_Wall(true, false, true);
            }

            // Steps that set a start time blend rotation to the spline from that normalized time.
            if (height != Single.MaxValue)
            {
                OnAnimatorMove_RotateToSpline(height);
            }

            _CheckCollisionEvents_Ledges();

            return true;
        }

        /// <summary>
        /// Returns the spline point nearest to the grabber, searched by vertical ray within ±10
        /// units of the character's distance, at the grabber's height. With length 50 and distance
        /// 5 the window is [0, 0.3].
        /// </summary>
        protected override Vector3 _GetGrabberPosition(Transform grabber)
        {
            float minOffsetSplinePos = (this._distanceOnSpline[0] - 10.0f) / _currentSpline.Length;

            if (minOffsetSplinePos < 0.0f)
            {
                minOffsetSplinePos = 0.0f;
            }

            float maxOffsetSplinePos = (this._distanceOnSpline[0] + 10.0f) / _currentSpline.Length;

            if (maxOffsetSplinePos > 1.0f)
            {
                maxOffsetSplinePos = 1.0f;
            }

            Ray reverseRay = new Ray(grabber.position, Vector3.up);

            float placePos = _currentSpline.GetClosestPointParamToRay(reverseRay, 5,
                minOffsetSplinePos, maxOffsetSplinePos, c_fallingGroundCheckHeight);

            Vector3 referencePos = _currentSpline.GetPositionOnSpline(placePos);

            referencePos = new Vector3(referencePos.x, grabber.position.y, referencePos.z);

            return referencePos;
        }

        #endregion


        #region MOVEMENT

        /// <summary>
        /// Creates the turn animator parameters; TurnDirection starts at 1.
        /// </summary>
        void _InitStateNames_Movement()
        {
            _turnDirection = new AnimState<float>("TurnDirection", 1.0f);
            _turnAnim = new AnimState<float>("TurnAnim", 0.0f);
            _turnReverseAnim = new AnimState<float>("TurnReverseAnim", 0.0f);

        }

        /// <summary>
        /// Resets turn facing and direction to 1, cancels any pending foot change and restores the
        /// remembered movement speed.
        /// </summary>
        void _ResetCharState_Movement(bool onlyAnimator)
        {
            _turnDirectionFacing = 1.0f;
            AnimStateManager.ChangeState<float>(animator, ref _turnDirection, 1.0f);
            _changeForwardFoot = false;

            _movementSpeedBeforeStopAtEdge = 1.0f;
        }

        /// <summary>
        /// Returns true and enters STOP_AT_EDGE when moving forward is unsafe. That is the case
        /// when no ground lies forwardDist ahead, nor a character width closer, or when rays
        /// against walls and death triggers hit. Those rays are cast forward at full and one-third
        /// height, and down from the point ahead. Already stopping returns true at once.
        /// </summary>
        protected bool _CheckStopAtEdge(float forwardDist, float distGround, float tolerance)
        {
            if (_movement.value == (int)ANIM_MOVEMENT.STOP_AT_EDGE)
            {
                return true;
            }

            Vector3 fwdDir = GetCharOrientation() * Vector3.forward;
            RaycastHit rayHit;

            Collider groundCollider = CheckRayGroundTouch(_charPos, out rayHit,
                distGround, tolerance, fwdDir * forwardDist);

            if (!groundCollider)
            {
                float charWidth = GetCharWidth() * groundCheckHorizDistFactor;

                groundCollider = CheckRayGroundTouch(_charPos, out rayHit,
                    distGround, tolerance, fwdDir * (forwardDist - charWidth));

                // On a missing floor the character also steps back 0.2 along the spline and
                // ground.
                if (!groundCollider)
                {
                    AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_AT_EDGE);
                    OnAnimatorMove_MoveOnSpline_MoveWith(-fwdDir * 0.2f, true);
                    _ExitJumpState();

                    return true;
                }
            }

            float charHeight = GetCharHeight();
            LayerMask wallLayerMask = _CheckRayGroundTouchLayersMask();

            Ray forwardRay = new Ray(_charPos + Vector3.up * charHeight, fwdDir);

            // A returned distance of -1 means nothing was hit.
            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, wallLayerMask,
                forwardDist, false).distance != -1.0f)
            {
                AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_AT_EDGE);
                _ExitJumpState();

                return true;
            }

            forwardRay.origin = _charPos + Vector3.up * charHeight / 3.0f;

            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, wallLayerMask,
                forwardDist, false).distance != -1.0f)
            {
                AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_AT_EDGE);
                _ExitJumpState();

                return true;
            }

            forwardRay.origin = _charPos + fwdDir * forwardDist + Vector3.up * charHeight;
            forwardRay.direction = Vector3.down;

            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, _CheckRayWallLayersMask(),
                charHeight + distGround).distance != -1.0f)
            {
                AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.STOP_AT_EDGE);
                _ExitJumpState();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same probes as the stop-at-edge check but behind the character and without state
        /// changes. True means backward motion is unsafe, and turn moves then keep only forward
        /// motion.
        /// </summary>
        protected bool _CheckBackDuringTurn(float forwardDist, float distGround, float tolerance)
        {
            Vector3 fwdDir = GetCharOrientation() * Vector3.forward;
            RaycastHit rayHit;

            Collider groundCollider = CheckRayGroundTouch(_charPos, out rayHit,
                distGround, tolerance, -fwdDir * forwardDist);

            if (!groundCollider)
            {
                float charWidth = GetCharWidth() * groundCheckHorizDistFactor;

                groundCollider = CheckRayGroundTouch(_charPos, out rayHit,
                    distGround, tolerance, -fwdDir * (forwardDist - charWidth));

                if (!groundCollider)
                {
                    return true;
                }
            }

            float charHeight = GetCharHeight();

            Ray forwardRay = new Ray(_charPos + Vector3.up * charHeight, -fwdDir);

            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, _CheckRayGroundTouchLayersMask(),
                forwardDist, false).distance != -1.0f)
            {
                return true;
            }

            forwardRay.origin = _charPos + Vector3.up * charHeight / 3.0f;

            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, _CheckRayGroundTouchLayersMask(),
                forwardDist, false).distance != -1.0f)
            {
                return true;
            }

            forwardRay.origin = _charPos - fwdDir * forwardDist + Vector3.up * charHeight;
            forwardRay.direction = Vector3.down;

            if (Utils.GetIntersectionPointRayWithDeathTriggers(forwardRay, true, _CheckRayWallLayersMask(),
                charHeight + distGround).distance != -1.0f)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts or continues a turn. Turns are spaced by a gap set by the current turn clip or
        /// the wounded state: a walk turn started at 10.0 allows the next from 10.25. Input against
        /// the facing flips facing and speed, aligns the body, sets the TurnDirection, TurnAnim and
        /// TurnReverseAnim parameters and claims the frame. An ongoing turn keeps claiming it until
        /// within the interrupt angle. It is skipped during most jumps, slides and edge stops.
        /// </summary>
        bool Update_Turn()
        {
            if (_jumpState.value != 0 && _jumpState.value != (int)ANIM_JUMP.BACKW_START)
            {
                return false;
            }

            if (!_CanMoveDuringSlide() || IsInSlideAnim())
            {
                return false;
            }

            if (_movement.value == (int)ANIM_MOVEMENT.STOP_AT_EDGE)
            {
                return false;
            }

            AnimatorStateInfo animStateInfo = animator.GetCurrentAnimatorStateInfo(0);
            float timeBetweenTurns = 0.0f;

            if (_emotionalStates[0])
            {
                timeBetweenTurns = c_timeBetweenTurns_Wounded;
            }
            else if (animStateInfo.shortNameHash == c_state_turn_on_spot_id)
            {
                timeBetweenTurns = c_timeBetweenTurns_OnSpot;
            }
            else if (animStateInfo.shortNameHash == c_state_turn_walk_id ||
                animStateInfo.shortNameHash == c_state_turn_walk_reverse_id)
            {
                timeBetweenTurns = c_timeBetweenTurns_Walk;
            }
            else if (animStateInfo.shortNameHash == c_state_turn_run_id ||
                animStateInfo.shortNameHash == c_state_turn_run_reverse_id)
            {
                timeBetweenTurns = c_timeBetweenTurns_Run;
            }

            if (_timeSinceTurn == Single.MaxValue || Time.time - _timeSinceTurn >= timeBetweenTurns)
            {
                if (_facingDirection * _horizontalInput < 0.0f)
                {
                    // Weak opposing input is also erased from _horizontalInput so later handlers
                    // ignore it.
                    if (Math.Abs(_horizontalInput) < c_minMovementToTurn)
                    {
                        _horizontalInput = 0.0f;
                        return false;
                    }

                    if (_turn.value)
                    {
                        _OnEndTurn();
                    }

                    _facingDirection = -_facingDirection;
                    _currHorizontalSpeed = -_currHorizontalSpeed;

                    _turnDirectionFacing = _DetectTurnFacingFromCurrentOrientation();

                    Vector3 fwd = CharOrientationOnSpline * Vector3.forward;
                    float ang = Mathf.Rad2Deg * Mathf.Acos(Vector3.Dot(_transform.forward, fwd));

                    // Within 5 degrees of the spline forward the turn side is +1.
                    if (ang < 5.0f)
                    {
                        _turnDirectionFacing = 1.0f;
                    }

                    // When the body is turned the other way, or more than 15 degrees off outside a
                    // turn, it snaps to the previous facing so the turn clip starts from a clean
                    // pose.
                    if (_turnDirectionFacing < 0.0f || (ang > 15.0f && !_turn.value))
                    {
                        _RotateCharacter(GetCharOrientation() * Quaternion.Euler(0.0f, 180.0f, 0.0f));
                        _transform.rotation = _charRotation;
                        _turnDirectionFacing = 1.0f;
                    }

                    AnimStateManager.ChangeState(animator, ref _turnDirection, _facingDirection *
                        _turnDirectionFacing);

                    AnimStateManager.ChangeState<bool>(animator, ref _turn, true);
                    _OnBeginTurn();

                    _ExitStopWall();

                    // 1 plays the full turn and 0 starts it from its beginning. It is 0 for crouch
                    // and on-spot turns, early in a walk or run turn, and after a dynamic jump at
                    // walking speed.
                    float walkReverseDelta = 1.0f;

                    if (animStateInfo.shortNameHash == c_state_idle_id ||
                        animStateInfo.shortNameHash == c_state_jump_idle_id ||
                        animStateInfo.shortNameHash == c_state_walk_id ||
                        animStateInfo.shortNameHash == c_state_soft_land_id ||
                        animStateInfo.shortNameHash == c_state_hard_land_id ||
                        animStateInfo.shortNameHash == c_state_stop_wall_id ||
                        animStateInfo.shortNameHash == c_state_stop_wall_loop_id ||
                        animStateInfo.shortNameHash == c_state_ledge_climblow_deny_id ||
                        animStateInfo.shortNameHash == c_state_stop_at_edge_id ||
                        animStateInfo.shortNameHash == c_state_stop_from_walk_id ||
                        animStateInfo.shortNameHash == c_state_jump_dynamic_id ||
                        animStateInfo.shortNameHash == c_state_jump_run_id ||
                        _landing.value || _startLand.value)
                    {
                        if (_horizontalInputRunMode)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.RUN);
                        }

                        if (_landing.value || _startLand.value ||
                            animStateInfo.shortNameHash == c_state_soft_land_id ||
                            animStateInfo.shortNameHash == c_state_hard_land_id)
                        {
                            walkReverseDelta = 1.0f;
                        }
                        else if (animStateInfo.shortNameHash == c_state_jump_dynamic_id &&
                            _movement.value <= (int)ANIM_MOVEMENT.WALK)
                        {
                            walkReverseDelta = 0.0f;
                        }
                    }
                    else if (animStateInfo.shortNameHash == c_state_crouch_idle_id ||
                            animStateInfo.shortNameHash == c_state_crouch_walk_id ||
                            animStateInfo.shortNameHash == c_state_turn_crouch_idle_id ||
                            animStateInfo.shortNameHash == c_state_turn_crouch_walk_id)
                    {
                        if (_horizontalInputRunMode)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.RUN);
                        }

                        walkReverseDelta = 0.0f;
                    }
                    else if (animStateInfo.shortNameHash == c_state_turn_on_spot_id ||
                        animStateInfo.shortNameHash == c_state_turn_run_id ||
                        animStateInfo.shortNameHash == c_state_turn_run_reverse_id ||
                        animStateInfo.shortNameHash == c_state_turn_walk_id ||
                        animStateInfo.shortNameHash == c_state_turn_walk_reverse_id)
                    {
                        if (_horizontalInputRunMode)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.RUN);
                        }

                        if (animStateInfo.shortNameHash == c_state_turn_on_spot_id)
                        {
                            walkReverseDelta = 0.0f;
                        }
                        else
                        {
                            // Reversing mid walk or run turn sets TurnDirection to +1, or -1 for
                            // the reverse clips.
                            if (animStateInfo.shortNameHash == c_state_turn_run_id ||
                            animStateInfo.shortNameHash == c_state_turn_walk_id)
                            {
                                AnimStateManager.ChangeState(animator, ref _turnDirection, 1.0f);
                            }
                            else // REVERSE
                            {
                                AnimStateManager.ChangeState(animator, ref _turnDirection, -1.0f);
                            }

                            float smallTurnThreshold = c_walkSmallTurnThreshold;

                            if (animStateInfo.shortNameHash == c_state_turn_run_id ||
                             animStateInfo.shortNameHash == c_state_turn_run_reverse_id)
                            {
                                smallTurnThreshold = c_runSmallTurnThreshold;
                            }

                            if (animStateInfo.normalizedTime < smallTurnThreshold)
                            {
                                walkReverseDelta = 0.0f;
                            }
                        }
                    }


                    if (animStateInfo.shortNameHash == c_state_turn_on_spot_id)
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _turnAnim, walkReverseDelta);
                        AnimStateManager.ChangeState<float>(animator, ref _turnReverseAnim, walkReverseDelta);
                    }
                    else if (_turnDirection.value < 0.0f)
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _turnAnim, walkReverseDelta);
                    }
                    else
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _turnReverseAnim, walkReverseDelta);
                    }

                    _timeSinceTurn = Time.time;

                    return true;
                }
            }

            // An ongoing turn claims the frame until within the clip's interrupt angle (10 by
            // default, 35 when crouched), updating speed from input while in a turn or stopping
            // clip.
            if (_turn.value)
            {
                Vector3 fwd = CharOrientationOnSpline * Vector3.forward;

                if (_facingDirection == -1)
                {
                    fwd = -fwd;
                }

                float ang = 10.0f;

                if (animStateInfo.shortNameHash == c_state_turn_on_spot_id)
                {
                    ang = c_idleTurnInterruptAngle;
                }
                else if (animStateInfo.shortNameHash == c_state_turn_walk_id ||
                animStateInfo.shortNameHash == c_state_turn_walk_reverse_id)
                {
                    ang = c_walkTurnInterruptAngle;
                }
                else if (animStateInfo.shortNameHash == c_state_turn_run_id ||
                animStateInfo.shortNameHash == c_state_turn_run_reverse_id)
                {
                    ang = c_runTurnInterruptAngle;
                }
                else if (animStateInfo.shortNameHash == c_state_turn_crouch_idle_id)
                {
                    ang = c_crouchIdleInterruptAngle;
                }
                else if (animStateInfo.shortNameHash == c_state_turn_crouch_walk_id)
                {
                    ang = c_crouchWalkInterruptAngle;
                }

                if (Vector3.Angle(fwd, _transform.forward) < ang)
                {
                    return false;
                }
                else
                {
                    if (IsInTurnAnim() || animStateInfo.shortNameHash == c_state_stop_from_walk_id)
                    {
                        _UpdateHorizontalSpeedFromInput(_horizontalInput, true, true, true);
                    }

                    if (_horizontalInput != 0.0f)
                    {
                        _timeSinceNoHorizInput = Single.MaxValue;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Each physics step during a turn, measures the remaining angle. The turn ends at the
        /// clip's end angle (5 idle, 90 crouch); otherwise TurnDirection is ramped unless that
        /// clip's speed is MaxValue.
        /// </summary>
        protected void _FixedUpdate_UpdateCurrentTurn()
        {
            if (_turn.value)
            {
                Vector3 fwd = CharOrientationOnSpline * Vector3.forward;

                if (_facingDirection == -1)
                {
                    fwd = -fwd;
                }

                _currTurnAngle = Vector3.Angle(fwd, _transform.forward);

                float turnDirSpeed = c_idleTurnDirectionSpeed;
                float endTurnAngle = c_idleEndTurnAngle;

                int animHash = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;

                if (animHash == c_state_turn_walk_id || animHash == c_state_turn_walk_reverse_id)
                {
                    endTurnAngle = c_walkEndTurnAngle;
                    turnDirSpeed = c_walkTurnDirectionSpeed;
                }
                else if (animHash == c_state_turn_run_id || animHash == c_state_turn_run_reverse_id)
                {
                    endTurnAngle = c_runEndTurnAngle;
                    turnDirSpeed = c_runTurnDirectionSpeed;
                }
                else if (animHash == c_state_turn_crouch_idle_id)
                {
                    endTurnAngle = c_crouchEndIdleAngle;
                    turnDirSpeed = c_crouchIdleTurnDirectionSpeed;
                }
                else if (animHash == c_state_turn_crouch_walk_id)
                {
                    endTurnAngle = c_crouchEndWalkAngle;
                    turnDirSpeed = c_crouchWalkTurnDirectionSpeed;
                }

                if (_currTurnAngle <= endTurnAngle)
                {
                    AnimStateManager.ChangeState<bool>(animator, ref _turn, false);
                    _OnEndTurn();
                }
                else if (turnDirSpeed != Single.MaxValue)
                {
                    _UpdateTurnDirectionTowardsFacingDirection(turnDirSpeed);
                }
            }
        }

        /// <summary>
        /// True only while turning and still at least 35 degrees from the target facing.
        /// </summary>
        protected bool _OccupiedWithTurn()
        {
            if (!_turn.value)
            {
                return false;
            }
            else if (_currTurnAngle < c_interruptTurnAngle)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// +1 or -1 depending on which side of the spline forward the transform points, using the
        /// sign of the cross product's y. Aligned or opposite within 1 degree gives +1.
        /// </summary>
        protected float _DetectTurnFacingFromCurrentOrientation()
        {
            Vector3 checkOrientation = CharOrientationOnSpline * Vector3.forward;
            float ang = Vector3.Angle(checkOrientation, _transform.forward);

            if (ang < 1.0f || Mathf.Abs(180 - ang) < 1.0f)
            {
                return 1.0f;
            }

            float res;

            if (Vector3.Cross(checkOrientation, _transform.forward).y < 0.0f)
            {
                res = -1.0f;
            }
            else
            {
                res = 1.0f;
            }

            return res;
        }

        /// <summary>
        /// Turn side follows the current body only while shuffling toward a look-at target or with
        /// shuffle speed; otherwise it is +1.
        /// </summary>
        protected void _ComputeTurnDirectionFacing()
        {
            if ((_currPendingLookAtTarget && lookAtMinAngle < 180.0f && _shuffleToLookAt) || _shuffleSpeed.value != 0.0f)
            {
                _turnDirectionFacing = _DetectTurnFacingFromCurrentOrientation();
            }
            else
            {
                _turnDirectionFacing = 1.0f;
            }
        }

        /// <summary>
        /// Ramps TurnDirection toward facing × turn side at the given speed per second; a speed of
        /// 0 jumps straight there. From -1 toward +1 at speed 10 and dt 0.02 it reaches -0.8.
        /// Values above 1 are left alone.
        /// </summary>
        protected void _UpdateTurnDirectionTowardsFacingDirection(float turnDirectionSpeed)
        {
            if (_turnDirection.value > 1.0f)
            {
                return;
            }

            float destTurnDir = _facingDirection * _turnDirectionFacing;

            if (_turnDirection.value != destTurnDir)
            {
                if (turnDirectionSpeed == 0.0f)
                {
                    _turnDirection.value = destTurnDir;
                }
                else if (_turnDirection.value < destTurnDir)
                {
                    _turnDirection.value += turnDirectionSpeed * Time.deltaTime;

                    if (_turnDirection.value > destTurnDir)
                    {
                        _turnDirection.value = destTurnDir;
                    }
                }
                else
                {
                    _turnDirection.value -= turnDirectionSpeed * Time.deltaTime;

                    if (_turnDirection.value < destTurnDir)
                    {
                        _turnDirection.value = destTurnDir;
                    }
                }

                AnimStateManager.ChangeState<float>(animator, ref _turnDirection, _turnDirection.value);
            }
        }

        /// <summary>
        /// Cancels an active turn; returns whether one was active.
        /// </summary>
        bool _ResetInterruptedAnimation_Turn()
        {
            if (_turn.value)
            {
                AnimStateManager.ChangeState<bool>(animator, ref _turn, false);
                _OnEndTurn();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Down input sets crouch each frame. On the first crouch frame it raises the crouch
        /// callback and clears a wall stop that no longer collides. When released, standing is
        /// refused while the space above, or a character width to either side, is blocked; the
        /// frame is then still claimed and the crouch flag stays off.
        /// </summary>
        protected bool Update_Crouch()
        {
            if (_movement.value == (int)ANIM_MOVEMENT.STOP_AT_EDGE)
            {
                return false;
            }

            if ((_usePlayerInputFlags & (1 << (int)PLAYER_INPUT.CROUCH)) == 0)
            {
                return false;
            }

            if (_verticalInput < 0.0f)
            {
                AnimStateManager.ChangeState<bool>(animator, ref _crouch, true);

                if (_prevCrouch == false)
                {
                    InvokeEventCallback(E_CHAR_EVENT_CALLBACK.Crouch);

                    if (_IsInStopWallAnim() || _stopWall.value != (int)STOP_WALL_STATE.NONE)
                    {
                        if (_CheckCollisionEvents_Wall(true, false, false) == false)
                        {
                            AnimStateManager.ChangeState<int>(animator, ref _stopWall, (int)STOP_WALL_STATE.NONE);
                        }
                    }
                }

                _prevCrouch = true;


                return true;
            }
            else
            {
                if (_prevCrouch)
                {
                    if (_CheckUncrouchCollide(0.0f))
                    {
                        return true;
                    }

                    float charWidth = GetCharWidth();

                    if (_CheckUncrouchCollide(charWidth) ||
                        _CheckUncrouchCollide(-charWidth))
                    {
                        return true;
                    }
                }
            }

            if (_prevCrouch)
            {
                InvokeEventCallback(E_CHAR_EVENT_CALLBACK.Uncrouch);
            }

            _prevCrouch = false;

            return false;
        }

        /// <summary>
        /// Converts spline-relative horizontal speed into facing-relative animator speed: facing -1
        /// with speed -2 gives 2. Outside slides, backward speed is zeroed unless allowed, and
        /// never allowed when the body is over 90 degrees from facing.
        /// </summary>
        protected override void _UpdateMovementSpeedFromHorizontalSpeed(bool allowBackwards)
        {
            if (_startSlide.value || _sliding.value)
            {
                AnimStateManager.ChangeState<float>(animator, ref _movementSpeed, _currHorizontalSpeed);
            }
            else
            {
                if (Quaternion.Angle(GetCharOrientation(), _charRotation) > 90.0f)
                {
                    allowBackwards = false;
                }

                if (_facingDirection == 1)
                {
                    if (!allowBackwards && _currHorizontalSpeed < 0)
                    {
                        _currHorizontalSpeed = 0;
                    }

                    AnimStateManager.ChangeState<float>(animator, ref _movementSpeed, _currHorizontalSpeed);
                }
                else
                {
                    if (!allowBackwards && _currHorizontalSpeed > 0)
                    {
                        _currHorizontalSpeed = 0;
                    }

                    AnimStateManager.ChangeState<float>(animator, ref _movementSpeed, -_currHorizontalSpeed);
                }
            }

            AnimStateManager.ChangeState<float>(animator, ref _absMovementSpeed, Math.Abs(_currHorizontalSpeed));
        }

        /// <summary>
        /// Applies a queued forward foot once the animator leaves transition. 0 gives -1 when
        /// facing +1 and +1 when facing -1; MaxValue gives the reverse; other values apply
        /// directly.
        /// </summary>
        void _FixedUpdate_Movement()
        {
            if (_changeForwardFoot && animator.IsInTransition(0) == false)
            {
                _changeForwardFoot = false;

                if (_changeForwardFootValue == 0.0f)
                {
                    if (_facingDirection == 1)
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, -1.0f);
                    }
                    else
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, 1.0f);
                    }
                }
                else if (_changeForwardFootValue == Single.MaxValue)
                {
                    if (_facingDirection == 1)
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, 1.0f);
                    }
                    else
                    {
                        AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, -1.0f);
                    }
                }
                else
                {
                    AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, _changeForwardFootValue);
                }
            }
        }

        /// <summary>
        /// Runs horizontal movement, honouring the RUN input bit. On starting to move out of idle
        /// or a walk stop, it swaps the forward foot.
        /// </summary>
        bool Update_Walk()
        {
            int movementId = _movement.value;

            bool playerControl = true;

            if ((_usePlayerInputFlags & (1 << (int)PLAYER_INPUT.RUN)) == 0)
            {
                playerControl = false;
            }

            bool movementRes = _UpdateHorizontalMovement(playerControl, _moveBackwardInsteadOfTurn);

            if (_restoreAnimStateInLastFrame == false)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_idle_id
                || animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_from_walk_id)
                {
                    if (movementId <= (uint)ANIM_MOVEMENT.IDLE && _movement.value > (uint)ANIM_MOVEMENT.IDLE)
                    {
                        if (_forwardFoot.value == 1.0f)
                        {
                            AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, -1.0f);
                        }
                        else
                        {
                            AnimStateManager.ChangeState<float>(animator, ref _forwardFoot, 1.0f);
                        }
                    }
                }
            }

            return movementRes;
        }

        /// <summary>
        /// Returns to IDLE unless in an edge or stop state, resetting idle events whenever it is
        /// not already idle. It never claims the frame.
        /// </summary>
        bool Update_Idle()
        {
            if (_movement.value != (uint)ANIM_MOVEMENT.IDLE)
            {
                _ResetCharState_IdleEvents();

                if (_movement.value != (int)ANIM_MOVEMENT.STOP_AT_EDGE &&
                    _movement.value != (int)ANIM_MOVEMENT.STOP_TOWARD &&
                    _movement.value != (int)ANIM_MOVEMENT.STOP_AWAY)
                {
                    AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.IDLE);
                }
            }

            Update_IdleEvents();
            return false;
        }

        /// <summary>
        /// Entering a turn clip restores height, queues a foot change (on-spot also resets the turn
        /// blend parameters and forces IDLE), checks crouch turns for aborting non-interruptable
        /// states, and leaves any wall stop.
        /// </summary>
        bool AnimEnterEventHandler_Turn(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_turn_run_id
                || stateInfo.shortNameHash == c_state_turn_run_reverse_id
                || stateInfo.shortNameHash == c_state_turn_walk_id
                || stateInfo.shortNameHash == c_state_turn_walk_reverse_id
                || stateInfo.shortNameHash == c_state_turn_on_spot_id
                || stateInfo.shortNameHash == c_state_turn_crouch_idle_id
                || stateInfo.shortNameHash == c_state_turn_crouch_walk_id)
            {
                if (stateInfo.shortNameHash == c_state_turn_on_spot_id)
                {
                    _RestoreHeight();

                    AnimStateManager.ChangeState<float>(animator, ref _turnAnim, -1.0f);
                    AnimStateManager.ChangeState<float>(animator, ref _turnReverseAnim, -1.0f);

                    _changeForwardFoot = true;
                    _changeForwardFootValue = Single.MaxValue;

                    AnimStateManager.ChangeState<int>(animator, ref _movement, (int)ANIM_MOVEMENT.IDLE);
                }
                else if (stateInfo.shortNameHash == c_state_turn_walk_id ||
                    stateInfo.shortNameHash == c_state_turn_walk_reverse_id)
                {
                    _RestoreHeight();

                    _changeForwardFoot = true;
                    _changeForwardFootValue = Single.MaxValue;
                }
                else if (stateInfo.shortNameHash == c_state_turn_run_id ||
                    stateInfo.shortNameHash == c_state_turn_run_reverse_id)
                {
                    _RestoreHeight();

                    _changeForwardFoot = true;
                    _changeForwardFootValue = 0.0f;
                }
                else if (stateInfo.shortNameHash == c_state_turn_crouch_idle_id ||
                    stateInfo.shortNameHash == c_state_turn_crouch_walk_id)
                {
                    _CheckAbordNonInterruptable();
                }

                _ExitStopWall();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaving a turn clip ends the turn unless the animator is still in that clip or has moved
        /// into another walk or run turn.
        /// </summary>
        bool AnimExitEventHandler_Turn(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_turn_on_spot_id ||
                    stateInfo.shortNameHash == c_state_turn_walk_id ||
                    stateInfo.shortNameHash == c_state_turn_walk_reverse_id ||
                    stateInfo.shortNameHash == c_state_turn_run_id ||
                    stateInfo.shortNameHash == c_state_turn_run_reverse_id ||
                    stateInfo.shortNameHash == c_state_turn_crouch_idle_id ||
                    stateInfo.shortNameHash == c_state_turn_crouch_walk_id)
            {
                if (_turn.value)
                {
                    if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != stateInfo.shortNameHash &&
                        animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_turn_walk_id &&
                        animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_turn_walk_reverse_id &&
                        animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_turn_run_id &&
                        animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_turn_run_reverse_id)
                    {
                        AnimStateManager.ChangeState<bool>(animator, ref _turn, false);
                        _OnEndTurn();
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Entering walk or idle ends any leftover jump state; walk also restores height and
        /// cancels a queued foot change.
        /// </summary>
        protected override bool AnimEnterEventHandler_Movement(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_walk_id)
            {
                _RestoreHeight();
                _changeForwardFoot = false;

                if (_jumpState.value != 0 || _jumpNoninterruptable)
                {
                    _ExitJumpState();
                }

                return true;
            }
            else if (stateInfo.shortNameHash == c_state_idle_id)
            {
                if (_jumpState.value != 0 || _jumpNoninterruptable)
                {
                    _ExitJumpState();
                }
            }

            if (base.AnimEnterEventHandler_Movement(stateInfo))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ends an active turn.
        /// </summary>
        protected void OnEndTurnAnimation()
        {
            if (_turn.value)
            {
                AnimStateManager.ChangeState<bool>(animator, ref _turn, false);
                _OnEndTurn();
            }
        }

        /// <summary>
        /// Moves the character during a turn. If not yet in a turn clip it predicts one from crouch
        /// and movement, then picks that clip's rotation speed; blending in uses a fast ramp
        /// (10000). A speed of 0 follows the animation's rotation until the smooth-out time. Motion
        /// is limited to forward when backward space is unsafe. The ramp is then restored and
        /// ground checked, and the step is always claimed.
        /// </summary>
        bool OnAnimatorMove_Turn()
        {
            if (!_turn.value)
            {
                return false;
            }

            int currentAnimState = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            int mustBeAnimState = currentAnimState;

            if (_crouch.value)
            {
                if (mustBeAnimState == c_state_crouch_idle_id || mustBeAnimState == c_state_crouch_walk_id ||
                    mustBeAnimState == c_state_turn_crouch_idle_id || mustBeAnimState == c_state_turn_crouch_walk_id)
                {
                    _UpdateCharControllerSize(crouchColliderHeight, 0.0f, false);
                }
            }

            if (mustBeAnimState != c_state_turn_on_spot_id && mustBeAnimState != c_state_turn_walk_id
            && mustBeAnimState != c_state_turn_walk_reverse_id && mustBeAnimState != c_state_turn_run_id
            && mustBeAnimState != c_state_turn_run_reverse_id && mustBeAnimState != c_state_turn_crouch_idle_id
            && mustBeAnimState != c_state_turn_crouch_walk_id)
            {
                if (_crouch.value)
                {
                    if (_movementSpeed.value > (uint)ANIM_MOVEMENT.WALK)
                    {
                        mustBeAnimState = c_state_turn_crouch_walk_id;
                    }
                    else
                    {
                        mustBeAnimState = c_state_crouch_idle_id;
                    }
                }
                else if (_movement.value > (uint)ANIM_MOVEMENT.WALK ||
                mustBeAnimState == c_state_jump_run_id)
                {
                    mustBeAnimState = c_state_turn_run_id;
                }
                else if (_movement.value > (uint)ANIM_MOVEMENT.IDLE)
                {
                    mustBeAnimState = c_state_turn_walk_id;
                }
                else
                {
                    mustBeAnimState = c_state_turn_on_spot_id;
                }
            }

            float pushTurnSpline = c_defaultSplineRotCorrectionSpeed;
            float pushTurnAnimLocation = 0.7f;
            bool inTransition = animator.IsInTransition(0);

            if (mustBeAnimState == c_state_turn_on_spot_id)
            {
                if (_emotionalStates[0])
                {
                    pushTurnSpline = c_idleTurnRotSpeed_Wounded;
                    pushTurnAnimLocation = c_idleTurnSmoothOutTime_Wounded;
                }
                else
                {
                    pushTurnSpline = c_idleTurnRotSpeed;
                    pushTurnAnimLocation = c_idleTurnSmoothOutTime;
                }
            }
            else if (mustBeAnimState == c_state_turn_walk_id || mustBeAnimState == c_state_turn_walk_reverse_id)
            {
                if (_emotionalStates[0])
                {

                    if (inTransition)
                    {
                        pushTurnSpline = c_walkTurnTransitionRotSpeed_Wounded;

                        _currRotToSplineSpeedChange = 10000.0f;
                    }
                    else
                    {
                        pushTurnSpline = c_walkTurnRotSpeed_Wounded;
                    }

                    pushTurnAnimLocation = c_walkTurnSmoothOutTime_Wounded;
                }
                else
                {

                    if (inTransition)
                    {
                        pushTurnSpline = c_walkTurnTransitionRotSpeed;

                        _currRotToSplineSpeedChange = 10000.0f;
                    }
                    else
                    {
                        pushTurnSpline = c_walkTurnRotSpeed;
                    }

                    pushTurnAnimLocation = c_walkTurnSmoothOutTime;
                }
            }
            else if (mustBeAnimState == c_state_turn_run_id || mustBeAnimState == c_state_turn_run_reverse_id)
            {
                if (_emotionalStates[0])
                {

                    if (inTransition)
                    {
                        pushTurnSpline = c_runTurnTransitionRotSpeed_Wounded;

                        _currRotToSplineSpeedChange = 10000.0f;
                    }
                    else
                    {
                        pushTurnSpline = c_runTurnRotSpeed_Wounded;
                    }

                    pushTurnAnimLocation = c_runTurnSmoothOutTime_Wounded;
                }
                else
                {

                    if (inTransition)
                    {
                        pushTurnSpline = c_runTurnTransitionRotSpeed;

                        _currRotToSplineSpeedChange = 10000.0f;
                    }
                    else
                    {
                        pushTurnSpline = c_runTurnRotSpeed;
                    }

                    pushTurnAnimLocation = c_runTurnSmoothOutTime;
                }
            }
            else if (mustBeAnimState == c_state_turn_crouch_idle_id ||
                mustBeAnimState == c_state_stop_wall_in_crouch_id)
            {
                pushTurnSpline = c_crouchIdleRotSpeed;
            }
            else if (mustBeAnimState == c_state_turn_crouch_walk_id)
            {
                pushTurnSpline = c_crouchWalkRotSpeed;
            }

            // A rotation speed of 0 switches to the default speed once the clip passes its
            // smooth-out time.
            if (pushTurnSpline == 0.0f && currentAnimState == mustBeAnimState)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime >
                    pushTurnAnimLocation)
                {
                    pushTurnSpline = c_defaultSplineRotCorrectionSpeed;
                }
            }

            bool detectedBack = _CheckBackDuringTurn(c_forwardCheckEdgeDistance, 1.0f, 0.4f);

            if (_turnStartBias != 0.0f)
            {
                OnAnimatorMove_MoveOnSpline_MoveWith(CharOrientationOnSpline * Vector3.forward * _facingDirection *
                    _turnStartBias, false, detectedBack);
                _turnStartBias = 0.0f;
            }

            // RotateToSpline(1.0) never starts interpolating, since normalized time cannot be both
            // at most 1 and above 1, so rotation comes from the animation.
            if (pushTurnSpline == 0.0f)
            {
                OnAnimatorMove_RotateToSpline(1.0f);
                OnAnimatorMove_MoveOnSpline_MoveWith(animator.deltaPosition, false, detectedBack);
            }
            else
            {
                OnAnimatorMove_MoveOnSpline_WithTurn(0.0f, pushTurnSpline,
                    detectedBack);
            }

            _currRotToSplineSpeedChange = c_rotToSplineSpeedChange;

            if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f))
            {

            }

            if (_horizontalInput == 0.0f && _CheckStopAtEdge(c_forwardCheckEdgeDistance, 1.0f, 0.4f))
            {
                return true;
            }

            return true;
        }

        /// <summary>
        /// Default movement step. It follows the spline except when stopped at an edge or idling
        /// while crouched, and probes ground, which can start a walking fall. It realigns to the
        /// spline or, while shuffling toward a look-at target, turns toward it and picks the facing
        /// from the side the body points. With no input in walk clips, it stops at edges if the
        /// last speed was above walking.
        /// </summary>
        bool OnAnimatorMove_HorizontalMovement()
        {
            if (_crouch.value)
            {
                int currentAnimState = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;

                if (currentAnimState == c_state_crouch_idle_id || currentAnimState == c_state_crouch_walk_id ||
                    currentAnimState == c_state_turn_crouch_idle_id || currentAnimState == c_state_turn_crouch_walk_id)
                {
                    _UpdateCharControllerSize(crouchColliderHeight, 0.0f, false);
                }
            }

            if (_movement.value != (int)ANIM_MOVEMENT.STOP_AT_EDGE &&
                !(
                (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_idle_id &&
                _crouch.value) ||
                animator.GetCurrentAnimatorStateInfo(0).shortNameHash ==
                    c_state_crouch_idle_id)
            )
            {
                OnAnimatorMove_MoveOnSpline_NearPos();
            }

            if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f))
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_walk_id)
                {
                    AnimStateManager.ChangeState<bool>(animator, ref _startFall, false);
                    _startFallFromMovement = true;
                }
            }

            if (!_IsLookingAtTarget())
            {
                OnAnimatorMove_AdjustRotToSpline();
            }
            else
            {
                if (_shuffleToLookAt && lookAtMaxAngle < 180.0f)
                {
                    if (_shuffleSpeed.value != 0.0f)
                    {
                        if (_shuffleTurnSpeed == 0.0f || _currPendingLookAtTarget == null)
                        {
                            _RotateCharacter(_charRotation * animator.deltaRotation);
                        }
                        else
                        {
                            _RotateCharacter(Quaternion.RotateTowards(_charRotation, Quaternion.LookRotation(
                          _GetLookAtDestinationVector()), _shuffleTurnSpeed * Time.fixedDeltaTime));
                        }

                        if (!_turn.value)
                        {
                            Quaternion splineRot = CharOrientationOnSpline;
                            Vector3 dir = splineRot * Vector3.forward;

                            if (Vector3.Dot(_transform.forward, dir) >= 0.0f)
                            {
                                SetFacingDirection(1, c_defaultSplineRotCorrectionSpeed);
                            }
                            else
                            {
                                SetFacingDirection(-1, c_defaultSplineRotCorrectionSpeed);
                            }
                        }
                    }

                    _ComputeTurnDirectionFacing();
                }
                else
                {
                    OnAnimatorMove_AdjustRotToSpline();
                }

                _UpdateLookAtWeightFactor();
            }

            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_walk_id || animator.
                GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_stop_from_walk_id)
            {
                // STOP AT EDGE WITHOUT JUMP LOGIC
                if (_horizontalInput == 0.0f)
                {
                    if (_movementSpeedBeforeStopAtEdge > (int)ANIM_MOVEMENT.WALK &&
                        _CheckStopAtEdge(c_forwardCheckEdgeDistance, 1.0f, 0.4f))
                    {
                        return true;
                    }
                }
                else
                {
                    _movementSpeedBeforeStopAtEdge = _movementSpeed.value;
                }
            }

            return false;
        }

        protected void _Update_MoveWithPlatform()
        {
        }

        /// <summary>
        /// Carries the character with the current platform's movement, along the spline when
        /// keepOnSpline is set, with the actual move fed to resume-interact and hand IK. Platform
        /// weight and the air-reduction timer apply whenever a platform exists.
        /// </summary>
        protected override void _OnAnimatorMove_MoveWithPlatform(bool keepOnSpline = false, bool keepOnGround = true)
        {
            if (_currPlatform)
            {
                Vector3 trMove = _ComputeUnderPlatformFinalMove(true);

                if (trMove.x != 0.0f || trMove.y != 0.0f || trMove.z != 0.0f)
                {
                    if (keepOnSpline)
                    {
                        Vector3 prevPos = _charPos;

                        OnAnimatorMove_MoveOnSpline_MoveWith(trMove, keepOnGround);
                        trMove = _charPos - prevPos;
                    }
                    else
                    {
                        _MoveCharTo(_charPos + trMove, keepOnGround);
                    }

                    _UpdateResumeInteractWhenPlatformIsMoving(trMove);
                    _AdjustMovingHandsIK(trMove);
                }

                _ApplyWeightToPlatform();

                _airReductionStartTime = Time.fixedTime;
            }
        }

        /// <summary>
        /// Applies platform inertia along the spline, keeping or dropping its vertical part.
        /// </summary>
        protected override void _ApplyCurrentPlatformInertia(bool onHeight = true)
        {
            if (_currPlatform)
            {
                if (onHeight)
                {
                    OnAnimatorMove_MoveOnSpline_MoveWith(_currPlatformInertia, false);
                }
                else
                {
                    Vector3 platformInertia = new Vector3(_currPlatformInertia.x, 0.0f, _currPlatformInertia.z);
                    OnAnimatorMove_MoveOnSpline_MoveWith(platformInertia, false);
                }
            }
        }

        /// <summary>
        /// During a wall stop, follows the spline and checks walls while blending. On hit a higher
        /// step-up speed is used briefly for a 1-unit ground probe; otherwise a fall resets
        /// horizontal movement. It realigns to the spline and claims the step.
        /// </summary>
        protected override bool OnAnimatorMove_Wall()
        {
            if (_stopWall.value != (int)STOP_WALL_STATE.NONE)
            {
                OnAnimatorMove_MoveOnSpline_NearPos();

                if (animator.IsInTransition(0))
                {
                    _CheckCollisionEvents_Wall(false, false, true);
                }

                if (_stopWall.value == (int)STOP_WALL_STATE.ON_HIT ||
                    _stopWall.value == (int)STOP_WALL_STATE.ON_HIT_LOOP)
                {
                    float prevRunStepUp = stepUpSpeed_Run;
                    float prevWalkStepUp = stepUpSpeed_Walk;
                    stepUpSpeed_Run = 5.0f;
                    stepUpSpeed_Walk = 5.0f;

                    OnAnimatorMove_DetectGroundTouchOrFall(1.0f, 0.4f);

                    stepUpSpeed_Run = prevRunStepUp;
                    stepUpSpeed_Walk = prevWalkStepUp;
                }
                else if (OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, 0.4f))
                {
                    _ResetHorizontalMovementState();
                }

                OnAnimatorMove_AdjustRotToSpline();

                return true;
            }

            return false;
        }

        #endregion
    }
}
