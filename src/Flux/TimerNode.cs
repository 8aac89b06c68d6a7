/*
 * Counts up from Start and reports progress t as a fraction of duration. Update or FixedUpdate,
 * chosen by fixedUpdate, writes t and fires Tick each frame while running, and fires End once the
 * elapsed time reaches duration. Stop halts the timer without keeping the elapsed time, and Reset
 * restarts the clock.
 */
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Timer", "Timing", "0.8 1.0 0.7")]
	public class TimerNode : Node
	{
	    [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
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
		
	    public TimerNode() : base()
		{
		}
		
		protected override void _Reset() 
		{
            _running = false;
		}

        private void OnStart() 
		{
            // A Start while running is ignored and does not restart the clock; Reset does that.
            if (!_running)
            {
                _startTime = Time.time;
                _running = true;
            }
		}

        private void OnReset()
        {
            // Leaves _running unchanged, so a stopped timer stays stopped.
            _startTime = Time.time;
        }

        private void OnStop()
        {
            _running = false;
        }

	    /// <summary>
	    /// Unlike the Update path, t is not clamped and can briefly exceed 1. A zero duration gives
	    /// 1.
	    /// </summary>
	    void FixedUpdate()
		{
			if(fixedUpdate && _running)
			{
                float t = Time.time - _startTime;
				time.Value = duration > 0 ? t / duration : 1.0f;
				
				if(t >= duration) 
				{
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
                // With duration 2 and 0.5 seconds elapsed, t is 0.25. A zero duration ends on the
                // first frame with t at 1.
                if (t >= duration)
                {
                    time.Value = 1.0f;
                    _running = false;
                    end.Activate();
                }
                else
                {
                    time.Value = Mathf.Clamp(t / duration, 0.0f, 1.0f);
                }

                tick.Activate();
			}
		}
	}	
}
