/*
 * Pushes the rigidbody on the Object input with the Force vector. OnApply either adds the force
 * once or, when continuous, starts ApplyForce, which adds it after every physics step until Stop.
 * _AddForce applies the force at the Position input when that port is connected, and otherwise at
 * the centre of mass.
 */
using UnityEngine;
using System.Collections;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Force", "Physics", "0.8 0.62 1.0")]
    public class ForceNode : Node
    {
        [InputCommandPort("Apply", "OnApply")]
        private CommandPort apply;
        [InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;
        [InputDataPort("Force", "")]
        private DataPort<Vector3> force;
        [InputDataPort("Position", "")]
        private DataPort<Vector3> forcePos;
        [InputDataPort("Object", "")]
        private GameObjectPort obj;

        public ForceMode mode;
        public bool continuous;

        private Rigidbody _rigidbody;
        /// <summary>
        /// The handle of the running loop, used only as a flag: null means no loop is running.
        /// </summary>
        private Coroutine _applyForceRunning;

        public ForceNode() : base()
        {
        }

        private void OnApply()
        {
            _rigidbody = obj.Value.GetComponent<Rigidbody>();
            if (_rigidbody != null)
            {
               // If a loop is already running, the code falls through to the else branch and adds
               // one extra force at once.
               if (continuous && _applyForceRunning == null)
               {
                   _applyForceRunning = StartCoroutine(ApplyForce());
               }
               else
               {
                   _AddForce();
               }
            }
        }

        private void OnStop()
        {
            _applyForceRunning = null;
            StopAllCoroutines();
        }

        IEnumerator ApplyForce()
        {
            while (true)
            {
                yield return new WaitForFixedUpdate();
                _AddForce();
            }
        }

        private void _AdjustForceBasedOnTimeStep(ref Vector3 force)
        {
            // Scales impulses by the physics step relative to 0.01666; with a step of 0.02 the
            // factor is about 1.2.
            force *= Time.fixedDeltaTime / 0.01666f;
        }

        private void _AddForce()
        {
            Vector3 frc = force.Value;
            if (mode == ForceMode.Impulse)
            {
                _AdjustForceBasedOnTimeStep(ref frc);
            }

            if (forcePos.Connected)
            {
                _rigidbody.AddForceAtPosition(frc, forcePos.Value, mode);
            }
            else
            {
                _rigidbody.AddForce(frc, mode);
            }
        }
    }
}
