/*
 * Slows a rigidbody until it nearly stops, then removes its physics. OnApply sets a heavy mass,
 * uses the Drag input for both linear and angular drag, and raises the damping flag. FixedUpdate
 * then checks the speed every physics step. Once the speed falls below speedThreshold, it destroys
 * the MeshCollider and the Rigidbody, clears the flag and fires Idle.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Damper", "Physics", "0.8 0.62 1.0")]
	public class DamperNode : Node
	{
        [InputCommandPort("Apply", "OnApply")]
        private CommandPort apply;
        [InputDataPort("Drag", "")]
        private DataPort<float> drag;
        [InputDataPort("Object", "")]
        private GameObjectPort obj;

        [OutputCommandPort("Idle")]
        private CommandPort idle;

        /// <summary>
        /// Compared against velocity magnitude. A value of zero never triggers, because a magnitude
        /// is never below zero.
        /// </summary>
        public float speedThreshold = 0.1f;
        /// <summary>
        /// OnApply sets this, and _Reset or reaching rest clears it; while it is false, FixedUpdate
        /// does nothing.
        /// </summary>
        private bool _damping;
        
	    public DamperNode() : base()
		{
		}
		
		protected override void _Reset() 
		{
			_damping = false;
		}
		
        private void OnApply()
        {
            _damping = true;

            Rigidbody rigidBody = obj.Value.GetComponent<Rigidbody>();
            if (rigidBody != null)
            {
                rigidBody.mass = 1000.0f;
                rigidBody.drag = drag.Value;
                rigidBody.angularDrag = drag.Value; 
            }
        }

        void FixedUpdate()
        {
            if (_damping)
            {
                Rigidbody rigidBody = obj.Value.GetComponent<Rigidbody>();
                if (rigidBody != null)
                {
                    if (rigidBody.velocity.magnitude < speedThreshold)
                    {
                        MeshCollider collider = obj.Value.GetComponent<MeshCollider>();
                        if (collider)
                        {
                            Destroy(collider);
                        }

                        Destroy(rigidBody);
                        _damping = false;
                        idle.Activate();
                    }
                }
            }
        }
	}
}
