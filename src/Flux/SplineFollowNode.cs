/*
 * Keeps Object on a spline and moves it along the spline toward Target's nearest spline point
 * whenever the target gets farther away than `distance`. Setting the object or spline port, or
 * Start, snaps the object to its closest spline point and caches its transforms and a position
 * tracker; Start then turns on following. Each frame, _SplineFollow checks the gap and computes
 * the destination as an arc length. It advances the current arc length at constant speed or with
 * SmoothDamp, converts back to a normalized parameter, then places and optionally rotates the
 * object. Moving and Idle fire when a move begins and when it ends.
 */
using UnityEngine;
using System;
using Utils;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Spline Follow", "Transform", "0.5 0.7 1")]
    public class SplineFollowNode : Node
    {
        [InputCommandPort("Start", "OnStartMove")]
        private CommandPort start;
        [InputCommandPort("Stop", "OnStopMove")]
        private CommandPort stop;
        [InputDataPort("Object", "OnObjectOrSpline")]
        private GameObjectPort obj;
        [InputDataPort("Spline", "OnObjectOrSpline")]
        private GameObjectPort spline;
        [InputDataPort("Target")]
        private GameObjectPort target;
        [OutputCommandPort("Moving")]
        private CommandPort moving;
        [OutputCommandPort("Idle")]
        private CommandPort idle;

        /// <summary>
        /// Gap between object and target that triggers a new move.
        /// </summary>
        public float distance = 1.0f;
        public float speed = 1.0f;
        public bool align;
        public bool orient;
        /// <summary>
        /// Smoothing time passed to SmoothDamp; when useInertia is false, the object moves at
        /// constant speed instead.
        /// </summary>
        public float inertia = 1.0f;
        public bool useInertia = true;

        float _currentSpeed = 0.0f;
		bool _moving;
        bool _moveFollowPos;
        bool _following;
        Vector3 _followPos;
		float _splineDistance;                              // position on spline as a number between 0 and 1
		float _lastSplineDistance = 0.0f;					// last position on spline
		float _splineStep;									// difference in spline distance to move along spline
		float _endDistance;									// position of the target on the spline
        Vector3 _destinationPos;
        Spline _spline;
        Vector3 _lastDestinationPos;
        /// <summary>
        /// Arc lengths are distances along the spline, while the _splineDistance values are
        /// normalized parameters from 0 to 1.
        /// </summary>
        float _startArcLength = 0.0f;
        float _endArcLength = float.MaxValue;
        float _currArcLength = 0.0f;
        /// <summary>
        /// +1 or -1: the sign of the destination arc length minus the current one.
        /// </summary>
        float _direction = 0.0f;
        SplinePositionTrack _splineTracker;

        Transform _objTransform;                            // for caching transforms
        Transform _targetTransform;
        /// <summary>
        /// Looked up only in fixed mode. When present, position and rotation go through
        /// MovePosition and MoveRotation; otherwise the transform is set directly.
        /// </summary>
        Rigidbody _rigidbody;                              // fixed update mode
        public bool fixedUpdate;


        public SplineFollowNode()
        {
		}


        protected override void _Reset()
        {
			_spline = null;
			_moving = false;
			_following = false;
			_moveFollowPos = false;
            // MaxValue marks that no end has been set; _SnapToSpline replaces it with the current
            // arc length the first time it runs.
            _endArcLength = float.MaxValue;
            _startArcLength = 0.0f;
            _objTransform = null;
            _targetTransform = null;
            _rigidbody = null;
		}


        void _SnapToSpline()
        {
			// All three inputs are required, because the target transform is cached here as well.
			if (obj.Value == null || spline.Value == null || target.Value == null) {
				return;
			}
			if (spline.Value) {
				_spline = spline.Value.GetComponent<Spline>();
            }

			if (_spline == null) {
				return;
			}
            _objTransform = obj.Value.transform;                            // for caching transforms
            _targetTransform = target.Value.transform;
            if (fixedUpdate && _objTransform) {
                _rigidbody = obj.Value.GetComponent<Rigidbody>();         // fixed update mode
            }
            _splineTracker = new SplinePositionTrack(_spline);

			// The object is placed on the closest point found, so a snap can move it sideways onto
			// the spline.
			_splineDistance = _spline.GetClosestPointParam(_objTransform.position, 5, 0.0f, 1.0f, 0.01f);
			_lastSplineDistance = _splineDistance;

            if (fixedUpdate && _rigidbody) {
                _rigidbody.MovePosition(_spline.GetPositionOnSpline(_splineDistance));
            }
            else {
                _objTransform.position = _spline.GetPositionOnSpline(_splineDistance);
            }
            _currArcLength = _spline.ConvertNormalizedParameterToDistance(_splineDistance);
            // This happens only on the first snap after a reset; later snaps keep the previous
            // end.
            if (_endArcLength == float.MaxValue) {
                _endArcLength = _currArcLength;
            }

            if (align) {
                var direction = _spline.GetTangentToSpline(_splineDistance); 
                // Zeroing y makes align turn the object only about the vertical axis. If both
                // align and orient are set, orient is applied last and its rotation wins.
                direction.y = 0.0f;
                if (fixedUpdate && _rigidbody) {
                    _rigidbody.MoveRotation(Quaternion.LookRotation(direction.normalized));
                }
                else {
                    _objTransform.rotation = Quaternion.LookRotation(direction.normalized);
                }
            }
            if (orient) {
                if (fixedUpdate && _rigidbody) {
                    _rigidbody.MoveRotation(_spline.GetOrientationOnSpline(_splineDistance));
                }
                else {
                    _objTransform.rotation = _spline.GetOrientationOnSpline(_splineDistance);
                }
            }
            // The last destination starts at the snapped position, so _ComputeFollowPosition
            // ignores a target whose spline point is within 0.1 units of it.
            if (fixedUpdate && _rigidbody) {
                _lastDestinationPos = _rigidbody.position;
            }
            else {
                _lastDestinationPos = _objTransform.position;
            }
        }


        void OnObjectOrSpline()
        {
            _SnapToSpline();
		}


        void OnStartMove()
        {
			// The spline is read from the port again, so a change made since the last snap takes
			// effect.
			_spline = null;
			if (spline.Value) {
				_spline = spline.Value.GetComponent<Spline>();
            }
			if (_spline == null || obj.Value == null || target.Value == null) {
				return;
			}

            _SnapToSpline();

            _following = true;
            // Clearing the SmoothDamp velocity makes each Start accelerate from rest.
            _currentSpeed = 0.0f;
		}


        void OnStopMove()
        {
            _following = false;
            _moving = false;
            _moveFollowPos = false;
			idle.Activate();
		}


        bool _ComputeFollowPosition()
        {
            _startArcLength = _spline.ConvertNormalizedParameterToDistance(_splineDistance);
            // The target is mapped to a spline parameter by the tracker, then converted to arc
            // length so it can be compared with the current arc length.
            _endDistance = _splineTracker.GetSplineParam(_targetTransform.position);
            _endArcLength = _spline.ConvertNormalizedParameterToDistance(_endDistance);
            _currArcLength = _startArcLength;

            var destinationPos = _spline.GetPositionOnSpline(_endDistance);
            // Returns false when the destination is within 0.1 units of the last one, so small
            // target movements do not start a move.
            if(Vector3.Magnitude(_lastDestinationPos - destinationPos)<0.1f){
                return false;
            }
            _lastDestinationPos = _destinationPos;
            _destinationPos = destinationPos;

            var delta = _endArcLength-_startArcLength;
            // For example, at arc length 3 with the target at 7, the direction is +1.
            _direction = Mathf.Sign(delta);
            _splineStep = _direction * speed / _spline.Length;

            return true;
        }


        void _SplineFollow()
        {
            if (_following) {
                Vector3 targetPos;
                if (fixedUpdate && _rigidbody) {
                    targetPos = _rigidbody.position;
                }
                else {
                    targetPos = _objTransform.position;
                }

                // A move starts only when the target is far enough away and the destination has
                // changed. This check runs every frame while following, so a destination can be
                // recomputed mid-move, restarting from the current arc length.
                if (Vector3.Magnitude(targetPos - _targetTransform.position) > distance && _ComputeFollowPosition()) {
                    _moving = true;
                    _moveFollowPos = true;
                    moving.Activate();
                }
            }

            if (_moving) {

                var active = false;
                if (_moveFollowPos) {

                    var delta = speed;
                    if (useInertia) {
                        // SmoothDamp eases the arc length toward the end, capped at `speed`, and
                        // keeps its velocity in _currentSpeed. Time.deltaTime is used in both
                        // update modes.
                        _currArcLength = Mathf.SmoothDamp(_currArcLength, _endArcLength, ref _currentSpeed, inertia, speed, Time.deltaTime);
                    }
                    else {
                        // Constant speed: for example, speed 2 over 0.5 seconds advances 1 unit
                        // along the spline.
                        _currArcLength += _direction * delta * Time.deltaTime;
                    }

                    // The clamp keeps the parameter within 0 to 1 when a step would pass either
                    // end of the spline.
                    _splineDistance = Mathf.Clamp(_spline.ConvertDistanceToNormalizedParameter(_currArcLength), 0.0f, 1.0f);
                    // An overshoot shows as a sign flip of end minus parameter between frames. For
                    // example, with end 0.6, last 0.58 and now 0.61, the parameter snaps to 0.6
                    // and the move finishes.
                    if (Mathf.Sign(_endDistance - _lastSplineDistance) != Mathf.Sign(_endDistance - _splineDistance))
                    {
                        _splineDistance = _endDistance;
                        active = true;
                        _moveFollowPos = false;
                    }

                    _lastSplineDistance = _splineDistance;
              
                }
                _followPos = _spline.GetPositionOnSpline(_splineDistance);
                if (fixedUpdate && _rigidbody) {
                    _rigidbody.MovePosition(_followPos);
                }
                else {
                    _objTransform.position = _followPos;
                }

                if (align) {
                    var direction = _spline.GetTangentToSpline(_splineDistance);
                    direction.y =0.0f;
                    if (fixedUpdate && _rigidbody) {
                        _rigidbody.MoveRotation(Quaternion.LookRotation(direction.normalized));
                    }
                    else {
                        _objTransform.rotation = Quaternion.LookRotation(direction.normalized);
                    }
                }
                if (orient) {
                    if (fixedUpdate && _rigidbody) {
                        _rigidbody.MoveRotation(_spline.GetOrientationOnSpline(_splineDistance));
                    }
                    else {
                        _objTransform.rotation = _spline.GetOrientationOnSpline(_splineDistance);
                    }
                }

                // The move ends on an overshoot or when within 0.1 units of the destination.
                // Following stays on, so a later target move starts a new one.
                if (active || Vector3.Magnitude(_followPos - _destinationPos) < 0.1f) {

                    _moving = false;
                    _currentSpeed = 0.0f;
                    idle.Activate();
                }
            }
        }


         /// <summary>
         /// Exactly one of Update and FixedUpdate runs the follow step, depending on fixedUpdate.
         /// </summary>
         void Update()
        {
            if (!fixedUpdate) {
                _SplineFollow();
            }
        }


		void FixedUpdate()
		{
            if (fixedUpdate) {
                _SplineFollow();
            }
		}
	}
}
