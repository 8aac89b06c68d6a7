/*
 * Drives a position t between 0 and 1 toward either end over time, like a reversible tween.
 * Forward and Backward set _direction as the target end and start a new leg from the current
 * position. Update or FixedUpdate, chosen by fixedUpdate, lerps toward the target each frame,
 * writes t and fires Tick, and fires End on arrival. Stop freezes the position where it is, and
 * Reset sets it back to 0.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Direction Timer", "Timing", "0.8 1.0 0.7")]
	public class DirectionTimerNode : Node
	{
	    [InputCommandPort("Forward", "OnForward")]
        private CommandPort startFwd;
        [InputCommandPort("Backward", "OnBackward")]
        private CommandPort startBack;
        [InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;
        [InputCommandPort("Reset", "OnReset")]
        private CommandPort reset;
        [OutputCommandPort("End")]
        private CommandPort end;
        [OutputCommandPort("Tick")]
        private CommandPort tick;
        [OutputDataPort("t", "")]
        private DataPort<float> time;

		public float duration;
        public bool fixedUpdate;
        private float _startTime;
        private bool _running;
        private float _currentPos;
        private float _startPos;
        /// <summary>
        /// Target end of travel: 1 for forward, 0 for backward. _Reset sets it to 0.
        /// </summary>
        private float _direction;
        /// <summary>
        /// Time for the current leg, scaled by the distance left, so a full sweep from end to end
        /// always takes duration.
        /// </summary>
        private float _currentDuration;
		
	    public DirectionTimerNode() : base()
		{
		}
		
		protected override void _Reset() 
		{
            _running = false;
            _currentPos = 0.0f;
            _direction = 0.0f;
            _currentDuration = duration;
		}

        private void OnReset()
        {
            _Reset();
        }

		private void OnForward() 
		{
            // The exact comparison holds because arrival sets _currentPos to exactly 1.
            if (_currentPos == 1.0f)
            {
                time.Value = 1.0f;
                end.Activate();
                return;
            }

            // A forward request while already moving forward is ignored, so the clock does not
            // restart.
            if (!_running || _direction == 0.0f)
            {
                _running = true;
                _direction = 1.0f;
                _startTime = Time.time;
                // For example, duration 2 at position 0.25 gives a forward leg of 1.5 seconds;
                // backward from there would take 0.5.
                _currentDuration = duration * (1.0f - _currentPos);
                _startPos = _currentPos;
            }
		}

        private void OnBackward()
        {
            if (_currentPos == 0.0f)
            {
                time.Value = 0.0f;
                end.Activate();
                return;
            }

            if (!_running || _direction == 1.0f)
            {
                _running = true;
                _direction = 0.0f;
                _startTime = Time.time;
                _currentDuration = duration * _currentPos;
                _startPos = _currentPos;
            }
        }

        private void OnStop()
        {
            _running = false;
        }

	    void FixedUpdate()
		{
			if(fixedUpdate && _running)
			{
                float t = Time.time - _startTime;
                // Lerp clamps its fraction, so the position stays at the target even when a frame
                // overshoots the leg time.
                _currentPos = Mathf.Lerp(_startPos, _direction, t / _currentDuration);
				time.Value = _currentPos;
				
				if(t >= _currentDuration) 
				{
                    _currentPos = _direction;
                    time.Value = _direction;
                    _running = false;
					end.Activate();
				}

                tick.Activate();
			}
		}
		
	    void Update()
		{
			if(!fixedUpdate && _running)
			{
                float t = Time.time - _startTime;
                _currentPos = Mathf.Lerp(_startPos, _direction, t / _currentDuration);
                time.Value = _currentPos;
				
				if(t >= _currentDuration) 
                {
                    _currentPos = _direction;
                    time.Value = _direction;
                    _running = false;
					end.Activate();
				}

                tick.Activate();
			}
		}
	}	
}
