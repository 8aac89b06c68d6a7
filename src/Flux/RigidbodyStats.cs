/*
 * Reports rigidbody motion and raises threshold events, and also provides a command that switches
 * kinematic physics. RigidBodyStats recomputes a signed speed every physics step. It fires
 * Velocity > or Velocity < only when that speed crosses velocityThreshold, tracked by a pair of
 * edge flags. Angular speed is computed only by its own port handler. SetKinematicNode sets
 * isKinematic on the Object input's rigidbody from the Value input.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Rigidbody stats", "Physics", "0.8 0.62 1.0")]
	public class RigidBodyStats : Node
	{
		public Rigidbody rigidBody;
		public Transform directionTransform;
        [OutputDataPort("Velocity", "OnVelocity")]
        private DataPort<float> velocity;
        [OutputDataPort("Angular Velocity", "OnAngularVelocity")]
        private DataPort<float> angVelocity;
        public float velocityMultiply = 1.0f;
        public float angVelocityMultiply = 1.0f;
        
        public float velocityThreshold;
		public bool absoluteVelocity;
        /// <summary>
        /// Both flags start true, so no event fires until _Reset seeds them from a reading.
        /// </summary>
        protected bool _velocityBigger = true;
        protected bool _velocityLess = true;
		
		[OutputCommandPort("Velocity >")]
		private CommandPort velocityBigger;
		[OutputCommandPort("Velocity <")]
		private CommandPort velocityLess;
		
	    public RigidBodyStats() : base()
		{
		}
		
		/// <summary>
		/// Seeds the edge flags from the current reading so the matching event does not fire
		/// immediately. This compares against the scaled threshold, the same as FixedUpdate.
		/// </summary>
		protected override void _Reset() 
		{
            if (velocity.Value > (velocityThreshold * velocityMultiply))
            {
                _velocityBigger = true;
                _velocityLess = false;
            }
            else
            {
                _velocityBigger = false;
                _velocityLess = true;
            }
		}
		
        void FixedUpdate()
        {
            OnVelocity();

            // Both sides are scaled by velocityMultiply. With threshold 5 and multiply 2, a raw
            // speed of 6 outputs 12 against a limit of 10, so the event fires. A speed exactly at
            // the threshold fires neither event.
            if (!_velocityBigger && velocity.Value > (velocityThreshold * velocityMultiply))
            {
                velocityBigger.Activate();
                _velocityBigger = true;
                _velocityLess = false;
            }
            else if (!_velocityLess && velocity.Value < (velocityThreshold * velocityMultiply))
            {
                velocityLess.Activate();
                _velocityBigger = false;
                _velocityLess = true;
            }
        }
        
        private void OnVelocity()
	    {
	        if (rigidBody)
	        {
	            // World forward is used when no directionTransform is set.
	            Vector3 fwd = Vector3.forward;
	            if (directionTransform)
	            {
	                fwd = directionTransform.forward;
	            }
	            
	            // Without absoluteVelocity, the sign comes from the direction. Moving against fwd
	            // gives a negative speed, so reversing can fire Velocity < even at high speed.
	            if (absoluteVelocity)
	            {
	                velocity.Value = rigidBody.velocity.magnitude * velocityMultiply;
	            }
	            else if (Vector3.Dot(rigidBody.velocity, fwd) >= 0)
	            {
	                velocity.Value = rigidBody.velocity.magnitude * velocityMultiply;
	            }
	            else
	            {
	                velocity.Value = -rigidBody.velocity.magnitude * velocityMultiply;
	            }
	        }
	    }

        private void OnAngularVelocity()
        {
            if (rigidBody)
            {
                angVelocity.Value = rigidBody.angularVelocity.magnitude * angVelocityMultiply;
            }
        }
    }

    [AddComponentMenu("")]
    [NodeDescription("Set kinematic", "Physics", "0.8 0.62 1.0")]
    public class SetKinematicNode : Node
    {
        [InputCommandPort("Set", "OnSetKinematic")]
        private CommandPort set;
        [InputDataPort("Object", "")]
        private GameObjectPort obj;
        [InputDataPort("Value", "")]
        private DataPort<bool> value;

        public bool affectAnimator;
        
        public SetKinematicNode() : base()
        {
        }

        private void OnSetKinematic()
        {
            if(obj.Value ==null)
            {
                return;
            }

            Rigidbody rigidBody = obj.Value.GetComponent<Rigidbody>();
            if (rigidBody != null)
            {
                rigidBody.isKinematic = value.Value;

                // The Animator is turned off only when the body becomes non-kinematic; making the
                // body kinematic leaves the Animator as it was.
                if (affectAnimator && rigidBody.isKinematic == false)
                {
                    Animator anim = obj.Value.GetComponent<Animator>();
                    anim.enabled = false;
                }
            }
        }
    }
}
