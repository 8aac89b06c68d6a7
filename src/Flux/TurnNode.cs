/*
 * Rotates npcObject about its vertical axis by angle degrees over time seconds at a constant rate.
 * Start sets the rate and resets progress, Update applies each frame's share and fires End once
 * the full amount is reached, and Stop halts the turn without firing End.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Turn", "AI/Old", "0.7 0.7 0.8")]
    public class TurnNode : Node
    {
        // INPUTS
        // Turns the character on 'time' up to 'angle'
        [InputCommandPort("Start", "OnStartTurn")]
        CommandPort start;
        // Stops the character turning. Turn node is NOT evaluated
        [InputCommandPort("Stop", "OnStopTurn")]
        CommandPort stop;
        
        // OUTPUTS
        // Invokes when the character completes the rotation
        [OutputCommandPort("End")]
        CommandPort end;
        
        // VARIABLES
        // Npc gameObject
        public GameObject npcObject;

        public float angle;

        public float time;

        private bool _turning;
        private float _startTime;
        private float _anglePerFrame;
        private float _totalRotation;
        
        protected override void _Reset()
        {
            _turning = false;
            _anglePerFrame = 0;
            _totalRotation = 0;
        }

        #region Turn Methods

        void OnStartTurn()
        {
            _turning = true;
            // The rate is kept positive, in degrees per second, and the sign is applied in Update.
            // For example, angle -90 with time 2 gives 45 per second turned in the negative
            // direction. With time 0 the rate is infinite and the whole angle is covered in one
            // frame.
            _anglePerFrame = Mathf.Abs(angle/time);
            _totalRotation = 0;
        }

        void OnStopTurn()
        {
            _turning = false;
        }

        #endregion

        void Update()
        {
            if (_turning)
            {
                // The step is capped by the amount still remaining, so the last frame lands
                // exactly on angle. For example, 45 per second at 0.5 s with 10 degrees left turns
                // 10 degrees, not 22.5.
                float theAngle = Mathf.Min(_anglePerFrame*Time.deltaTime, Mathf.Abs(angle) - _totalRotation);
                npcObject.transform.Rotate(0, Mathf.Sign(angle)*theAngle, 0);
                _totalRotation += theAngle;

                if (_totalRotation >= Mathf.Abs(angle))
                {
                    _turning = false;
                    end.Activate();
                }
            }
        }
    }
}
