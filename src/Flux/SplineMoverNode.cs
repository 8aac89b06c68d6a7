/*
 * Graph node that puts an object on a spline, moves it along the spline to a target point, and
 * then fires End. Setting the Object or Spline port snaps the object to the nearest spline point.
 * Start records the start and end both as normalized parameters and as arc lengths. Each Update or
 * FixedUpdate tick then advances the arc length, converts it back to a parameter and places the
 * object. The Speed port sets the travel speed in arc-length units per second, optionally eased in
 * and out over the inertia distance, and in fixedUpdate mode the object is moved through its
 * Rigidbody.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Spline Mover", "Transform", "0.5 0.7 1")]
    public class SplineMoverNode : Node
    {
        #region Public Variables

        public float speed = 1f;
        /// <summary>
        /// Arc-length distance over which speed ramps up after the start and ramps down before the
        /// end; it is used only when useInertia is set.
        /// </summary>
        public float inertia = 1f;
        public bool align;
        public bool orient;
        public bool useInertia = true;
        /// <summary>
        /// When set, movement runs in FixedUpdate through the object's Rigidbody instead of writing
        /// the transform in Update.
        /// </summary>
        public bool fixedUpdate;

        #endregion // Public Variables

        #region Ports

        [InputCommandPort("Start", "OnStartMove")]
        private CommandPort start;

        [InputCommandPort("Stop", "OnStopMove")]
        private CommandPort stop;

        [InputDataPort("Object", "OnObjectOrSpline")]
        private GameObjectPort obj;

        [InputDataPort("Spline", "OnObjectOrSpline")]
        private GameObjectPort spline;

        [InputDataPort("Target", "")]
        private GameObjectPort target;

        [InputDataPort("Speed", "OnSpeed")]
        private DataPort<float> moveSpeed;

        [OutputCommandPort("End")]
        private CommandPort end;

        #endregion // Ports

        #region Private Variables

        private Vector3 _currentSpeed = Vector3.zero;
        private bool _moving = false;
        private bool _moveFollowPos = false;
        private Vector3 _followPos = Vector3.zero;
        /// <summary>
        /// Current and previous normalized spline parameters; comparing both against _endDistance
        /// shows when a step has passed the target.
        /// </summary>
        private float _splineDistance;
        private float _lastSplineDistance;
        private float _splineStep;
        private float _endDistance;
        private Vector3 _destinationPos = Vector3.zero;
        private Spline _spline;
        /// <summary>
        /// Start, end and current positions measured as arc length along the spline, which is the
        /// quantity the per-tick speed is applied to.
        /// </summary>
        private float _startArcLength;
        private float _endArcLength;
        private float _currArcLength;
        private float _direction;
        private Rigidbody _rigidbody;

        #endregion // Private Variables

        #region Node Implementation

        protected override void _Reset()
        {
            _spline = null;
            _moving = false;
            _moveFollowPos = false;
            _rigidbody = null;
            // Seeds the Speed port from the inspector value, so a move has a speed even if nothing
            // else sets that port.
            moveSpeed.Value = speed;
        }

        #endregion // Node Implementation     

        #region Private Functions

        private void _SnapToSpline()
        {
            if (obj.Value == null || spline.Value == null)
                return;

            if (spline.Value)
                _spline = spline.Value.GetComponent<Spline>();

            if (!_spline)
                return;

            if (fixedUpdate)
                _rigidbody = obj.Value.GetComponent<Rigidbody>();

            // Places the object at the nearest spline parameter and records it as the last
            // position, without starting a move.
            _splineDistance = _spline.GetClosestPointParam(obj.Value.transform.position, 5, 0f, 1f, 0.01f);
            _lastSplineDistance = _splineDistance;
            if (fixedUpdate)
                _rigidbody.MovePosition(_spline.GetPositionOnSpline(_splineDistance));
            else
                obj.Value.transform.position = _spline.GetPositionOnSpline(_splineDistance);

            if (align)
            {
                Vector3 tangent = _spline.GetTangentToSpline(_splineDistance);
                // Flattening the tangent limits alignment to a turn about the vertical axis; when
                // orient is also set, the orientation is applied afterwards.
                tangent.y = 0;
                if (fixedUpdate)
                    _rigidbody.MoveRotation(Quaternion.LookRotation(tangent.normalized));
                else
                    obj.Value.transform.rotation = Quaternion.LookRotation(tangent.normalized);
            }

            if (orient)
            {
                if (fixedUpdate)
                    _rigidbody.MoveRotation(_spline.GetOrientationOnSpline(_splineDistance));
                else
                    obj.Value.transform.rotation = _spline.GetOrientationOnSpline(_splineDistance);
            }
        }

        #endregion // Private Functions

        #region Node Callbacks

        private void OnObjectOrSpline()
        {
            _SnapToSpline();
        }

        private void OnStartMove()
        {
            if (obj.Value == null || spline.Value == null)
                return;

            if (fixedUpdate)
                _rigidbody = obj.Value.GetComponent<Rigidbody>();

            // Cleared first, so a spline object without a Spline component leaves _spline null and
            // the move is not started.
            _spline = null;
            if (spline.Value)
                _spline = spline.Value.GetComponent<Spline>();

            if (!_spline)
                return;

            _moving = true;
            _moveFollowPos = true;
            _currentSpeed = Vector3.zero;
            _splineDistance = _spline.GetClosestPointParam(obj.Value.transform.position, 5, 0f, 1f, 0.01f);
            _lastSplineDistance = _splineDistance;
            _startArcLength = _spline.ConvertNormalizedParameterToDistance(_splineDistance);
            _currArcLength = _startArcLength;
            // Without a Target the end is the spline's end parameter 1; with one, it is the spline
            // point closest to the target.
            _endDistance = 1f;
            if (target.Value)
                _endDistance = _spline.GetClosestPointParam(target.Value.transform.position, 5, 0f, 1f, 0.01f);
            _destinationPos = _spline.GetPositionOnSpline(_endDistance);
            _endArcLength = _spline.ConvertNormalizedParameterToDistance(_endDistance);
            float dirVal = _endArcLength - _startArcLength;
            // Direction is +1 when the end lies further along the spline and -1 when it lies
            // before the start; Mathf.Sign gives +1 when the two are equal.
            _direction = Mathf.Sign(dirVal);
            _splineStep = _direction * speed / _spline.Length;
            _followPos = _spline.GetPositionOnSpline(_splineDistance);
        }

        private void OnStopMove()
        {
            _moving = false;
            _moveFollowPos = false;
        }

        private void OnSpeed()
        {
            if (_moving)
                _splineStep = _direction * moveSpeed.Value / _spline.Length;
        }

        private void UpdateMove(float deltaTime)
        {
            if (_moving)
            {
                bool finish = false;

                if (_moveFollowPos)
                {
                    // The Speed port value is the full cruising speed; with inertia off, the
                    // object moves at it for the whole trip.
                    float accel = moveSpeed.Value;
                    float speed = accel;
                    if (useInertia)
                    {
                        // The ramp follows v = sqrt(2·a·d) with a = speed²/(2·inertia), which
                        // reaches full speed exactly at d = inertia. For example, speed 2 and
                        // inertia 1 give 0.63 at the start, where d counts as 0.1 so it is never
                        // zero, and 1.55 at d = 0.5.
                        float dist = System.Math.Abs(_currArcLength - _startArcLength);
                        if (dist < inertia)
                        {
                            speed = Mathf.Sqrt(2f * ((accel * accel / (2f * inertia)) * (dist + 0.1f)));
                        }
                        else
                        {
                            // Near the end the same curve runs backwards, so speed falls toward
                            // zero as the remaining arc length shrinks.
                            dist = Mathf.Abs(_currArcLength - _endArcLength);
                            if (dist < inertia)
                            {
                                speed = Mathf.Sqrt(2f * ((accel * accel / (2f * inertia)) * dist));
                            }
                        }
                    }

                    _currArcLength += _direction * speed * deltaTime;
                    // Clamping keeps the parameter within 0 to 1 when a step runs past either end
                    // of the spline.
                    _splineDistance = Mathf.Clamp(_spline.ConvertDistanceToNormalizedParameter(_currArcLength), 0f, 1f);

                    // The move ends when the sign of the gap to _endDistance flips between ticks,
                    // meaning this step crossed the target, or when the gap is under 0.001. The
                    // object is then snapped exactly onto the end point.
                    if ((Mathf.Sign(_endDistance - _lastSplineDistance) != Mathf.Sign(_endDistance - _splineDistance))
                        || (Mathf.Abs(_endDistance - _splineDistance) < 0.001f))
                    {
                        finish = true;
                        _moveFollowPos = false;
                        _splineDistance = _endDistance;
                    }

                    _followPos = _spline.GetPositionOnSpline(_splineDistance);
                    _lastSplineDistance = _splineDistance;
                }

                // The pose is written on every tick while moving, including the finishing tick, so
                // the object lands on the end point before End fires.
                float splineDistance = _splineDistance;
                Transform t = obj.Value.transform;
                if (fixedUpdate)
                    _rigidbody.MovePosition(_followPos);
                else
                    t.position = _followPos;

                if (align)
                {
                    Vector3 tangent = _spline.GetTangentToSpline(splineDistance);
                    tangent.y = 0;
                    if (fixedUpdate)
                        _rigidbody.MoveRotation(Quaternion.LookRotation(tangent.normalized));
                    else
                        t.rotation = Quaternion.LookRotation(tangent.normalized);
                }

                if (orient)
                {
                    if (fixedUpdate)
                        _rigidbody.MoveRotation(_spline.GetOrientationOnSpline(splineDistance));
                    else
                        t.rotation = _spline.GetOrientationOnSpline(splineDistance);
                }

                // End fires once per move because _moving is cleared here; Stop clears it without
                // firing End.
                if (finish)
                {
                    _moving = false;
                    end.Activate();
                }
            }
        }

        private void FixedUpdate()
        {
            if (!fixedUpdate)
                return;

            UpdateMove(Time.fixedDeltaTime);
        }

        /// <summary>
        /// Only one of Update and FixedUpdate drives the move, chosen by the fixedUpdate flag.
        /// </summary>
        private void Update()
        {
            if (fixedUpdate)
                return;

            UpdateMove(Time.deltaTime);
        }

        #endregion // Node Callbacks
    }
}
