/*
 * Measures Object's speed each physics step from the change in its position, and raises commands
 * when the speed crosses either of two thresholds. It reads the Rigidbody's position when one is
 * present, otherwise the Transform's. Speed can be negative when motion runs against
 * `directionTransform`'s forward. Each threshold fires its Greater or Less output once per
 * crossing, using flag pairs that remember the last side reported. Enable and Disable pause
 * measuring and discard the previous sample.
 */
using UnityEngine;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Transform velocity", "Transform", "0.5 0.7 1")]
	public class TransformVelocityNode : Node
	{

        [InputDataPort("Object", "")]
        private GameObjectPort obj;
        [InputCommandPort("Enable", "OnEnableNode")]
        private CommandPort enable;
        [InputCommandPort("Disable", "OnDisableNode")]
        private CommandPort disable;

        public Transform directionTransform;

        /// <summary>
        /// _transform and _rigidBody are looked up on the first measurement after a reset and then
        /// reused.
        /// </summary>
        protected Transform _transform;
        protected Rigidbody _rigidBody;

		public float velocity1Threshold;
		public float velocity2Threshold;

		[OutputCommandPort("Velocity 1 >")]
		private CommandPort velocity1Bigger;
		/// <summary>
		/// These four flags record the last side reported for each threshold, so an output fires
		/// again only after the speed has crossed to the other side.
		/// </summary>
		protected bool _velocity1Bigger;
		[OutputCommandPort("Velocity 1 <")]
		private CommandPort velocity1Less;
		protected bool _velocity1Less;
		[OutputCommandPort("Velocity 2 >")]
		private CommandPort velocity2Bigger;
		protected bool _velocity2Bigger;
		[OutputCommandPort("Velocity 2 <")]
		private CommandPort velocity2Less;
		protected bool _velocity2Less;

		protected bool _enabled;

		/// <summary>
		/// An x of float.MaxValue marks that there is no previous sample yet.
		/// </summary>
		protected Vector3 _prevPos;
		protected float _lastVelocity;

		protected void _ComputeVelocity()
		{
			// MaxValue means "no reading"; FixedUpdate skips the threshold checks while it is set.
			_lastVelocity = float.MaxValue;

			if (obj.Value)
			{
                if (!_transform)
                {
                    _transform = obj.Value.transform;
                    if (_transform)
                    {
                        _rigidBody = _transform.GetComponent<Rigidbody>();
                    }
                }

				Vector3 transfPos;
                // The Rigidbody's position is preferred when the object has a Rigidbody.
                if (_rigidBody)
                {
					transfPos = _rigidBody.position;
                }
                else
                {
					transfPos = _transform.position;
                }

                if (_prevPos.x != float.MaxValue)
                {
					Vector3 dir = transfPos - _prevPos;
                    // Inside FixedUpdate, Time.deltaTime returns the fixed step. For example, 0.1
                    // units over a 0.02 s step gives 5.
                    if (Time.deltaTime != 0)
                    {
                        _lastVelocity = dir.magnitude / Time.deltaTime;
                    }
                    else
                    {
                        _lastVelocity = 0;
                    }
                    
					//Check direction
					if (directionTransform && Vector3.Dot(dir, directionTransform.forward) < 0)
					{
						_lastVelocity = -_lastVelocity;
					}
                }

				// The current position is stored on every pass, including the first one, which
				// only sets up the baseline.
				_prevPos = transfPos;
			}
		}

		protected override void _Reset()
		{
			_enabled = true;
			// Resetting all of x, y and z to MaxValue sets the no-sample marker and forces a fresh
			// transform lookup.
			_prevPos = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            _transform = null;
            _rigidBody = null;
		}

		private void OnEnableNode()
		{
			if (!_enabled)
			{
				_enabled = true;
				_lastVelocity = float.MaxValue;
				// Clearing the sample makes the first step after enabling only record a baseline,
				// so the gap while disabled does not count as movement.
				_prevPos.x = float.MaxValue;
			}
		}

		private void OnDisableNode()
		{
			if (_enabled)
			{
				_enabled = false;
				_lastVelocity = float.MaxValue;
				_prevPos.x = float.MaxValue;
			}
		}

		void FixedUpdate()
		{
			if (!_enabled)
			{
				return;
			}

			_ComputeVelocity();

			if (_lastVelocity != float.MaxValue)
			{
				// Example with threshold 2 and speeds 1, 3, 3, 1: Less fires, then Greater, then
				// nothing, then Less. A speed exactly equal to the threshold fires neither output.
				if (!_velocity1Bigger && _lastVelocity > velocity1Threshold)
				{
					velocity1Bigger.Activate();
					_velocity1Bigger = true;
					_velocity1Less = false;
				}
				else if (!_velocity1Less && _lastVelocity < velocity1Threshold)
				{
					velocity1Less.Activate();
					_velocity1Bigger = false;
					_velocity1Less = true;
				}

				// The second threshold is tracked independently by its own flag pair, so both
				// outputs can fire in the same step.
				if (!_velocity2Bigger && _lastVelocity > velocity2Threshold)
				{
					velocity2Bigger.Activate();
					_velocity2Bigger = true;
					_velocity2Less = false;
				}
				else if (!_velocity2Less && _lastVelocity < velocity2Threshold)
				{
					velocity2Less.Activate();
					_velocity2Bigger = false;
					_velocity2Less = true;
				}
			}
		}
	}

}
