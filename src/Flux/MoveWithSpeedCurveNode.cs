/*
 * Moves Object in a straight line toward where Target was at start, with speed shaped by two
 * curves. Start fixes the direction and begins acceleration, where speed is `speed` times
 * startSpeed at the elapsed time. Stop switches to braking, which scales the last reached speed by
 * endSpeed from time zero until endSpeed gives zero, then fires End. HardStop halts at once and
 * fires End. fixedUpdate chooses whether Update or FixedUpdate drives the motion; the other
 * returns immediately.
 */
using UnityEngine;
using System;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Move Speed Curves", "Transform", "0.5 0.7 1")]
    public class MoveWithSpeedCurveNode : Node
    {
        [InputCommandPort("Start", "OnStartMove")]
        private CommandPort start;
        [InputCommandPort("Stop", "OnStopMove")]
        private CommandPort stop;
        [InputCommandPort("HardStop", "OnHardStopMove")]
        private CommandPort hardStop;
        [OutputCommandPort("End")]
        private CommandPort end;
        [InputDataPort("Object")]
        private GameObjectPort obj;
        [InputDataPort("Target")]
        private GameObjectPort target;
        
        public float speed;
        public AnimationCurve startSpeed;
        public AnimationCurve endSpeed;
        public bool fixedUpdate;

        bool _moving = false;
        bool _braking = false;

        /// <summary>
        /// Fixed at Start, so a target that moves later is not tracked, and the object keeps going
        /// past it until stopped.
        /// </summary>
        Vector3 _dir;

        /// <summary>
        /// Seconds since the current phase began; reset to 0 on start and stop, so each curve is
        /// evaluated from its beginning.
        /// </summary>
        float _time = 0;
        /// <summary>
        /// Last acceleration speed, used as the basis for braking. For example, with speed 4 and
        /// startSpeed at 0.5 when Stop arrives, braking starts from 2.
        /// </summary>
        float _currentSpeed = 0;


        public MoveWithSpeedCurveNode()
        {
        }


        protected override void _Reset()
        {
            // OnStopMove sets braking, which the next line clears, so a node that has been reset
            // stays still.
            OnStopMove();
            _braking = false;
            _time = 0;
            _currentSpeed = speed;
            startSpeed.postWrapMode = WrapMode.ClampForever;
            if (startSpeed != null) {
                startSpeed.keys[0].value = 0.0f;
                startSpeed.keys[1].value = 1.0f;
            }
            if (endSpeed != null) {
                endSpeed.keys[0].value = 1.0f;
                endSpeed.keys[1].value = 0.0f;
            }
        }


        void OnStartMove()
        {
            // Start does nothing if either curve is missing.
            if (startSpeed == null || endSpeed == null) {
                return;
            }
            _dir = (target.Value.transform.position - obj.Value.transform.position).normalized;
            
            _moving = true;
			_braking = false;
			_time = 0.0f;
            _currentSpeed = speed;
        }


        void OnStopMove()
        {
            _moving = false;
            _braking = true;
            _time = 0.0f;
        }


        void OnHardStopMove()
        {
            _moving = false;
            _braking = false;
            _time = 0.0f;
            end.Activate();
        }


        void Update()
        {
			if (fixedUpdate) {
				return;
			}

			if (_moving || _braking)
			{
				var delta = _currentSpeed;

				if (!_braking) {
					delta = speed*startSpeed.Evaluate(_time);
					_currentSpeed = delta;
				}
				else {
					delta = _currentSpeed*endSpeed.Evaluate(_time);
					// Braking ends only when endSpeed evaluates to exactly zero; End fires on that
					// frame, and that frame's step is zero.
					if (delta == 0) {
						_braking = false;
						end.Activate();
					}
				}

				// smoothDeltaTime advances curve time and also scales this frame's step.
				_time += Time.smoothDeltaTime;

				obj.Value.transform.position += _dir*delta*Time.smoothDeltaTime;
			}
        }


		void FixedUpdate()
		{
			if (!fixedUpdate) {
				return;
			}

			if (_moving || _braking)
			{
				var delta = _currentSpeed;

				if (!_braking) {
					_currentSpeed = speed*startSpeed.Evaluate(_time);
				}
				else {
					delta = _currentSpeed*endSpeed.Evaluate(_time);
					if (delta == 0) {
						_braking = false;
						end.Activate();
					}
				}

				_time += Time.smoothDeltaTime;

				obj.Value.transform.position += _dir*delta*Time.fixedDeltaTime;
			}
		}
    }
}
