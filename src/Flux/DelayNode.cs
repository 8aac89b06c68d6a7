/*
 * Fires Run once, a set time after each Start. OnStart takes the wait from the Delay input, or
 * from the delay field when the input is zero, and launches DelayFunc. Stop and _Reset cancel the
 * wait with StopAllCoroutines, and _running tracks whether a wait is pending.
 */
using UnityEngine;
using System.Collections;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Delay", "Timing", "0.8 1.0 0.7")]
	public class DelayNode : Node
	{
	    [InputCommandPort("Start", "OnStart")]
        private CommandPort start;
        [InputCommandPort("Stop", "OnStop")]
        private CommandPort stop;
		[OutputCommandPort("Run")]
		private CommandPort end;
        [InputDataPort("Delay", "OnDelay")]
        private DataPort<float> delayInput;
		
		public float delay;
        private float _delayTime;
        private bool _running;
		/// <summary>
		/// When true, a Start during a pending wait restarts the wait from zero; when false, that
		/// Start is ignored.
		/// </summary>
		public bool resetOnStart = true;
		
	    public DelayNode() : base()
		{
		}
		
		protected override void _Reset() 
		{
            StopAllCoroutines();
            _running = false;
            _delayTime = delay;
		}

        private void OnStart() 
		{
            if (_running)
            {
                if (resetOnStart)
                {
                    StopAllCoroutines();
                    _running = false;
                }
                else
                {
                    return;
                }
            }

            _delayTime = delayInput.Value;
            if (_delayTime == 0)
            {
                _delayTime = delay;
            }

			_running = true;
			StartCoroutine(DelayFunc());
		}
        
        private void OnStop()
        {
            StopAllCoroutines();
            _running = false;
        }

		IEnumerator DelayFunc()
		{
			// The wait length is fixed here when the coroutine starts, so a later OnDelay does not
			// change a wait already under way.
			yield return new WaitForSeconds(_delayTime);

            _running = false;
			end.Activate();
		}

        private void OnDelay()
        {
            _delayTime = delayInput.Value;
        }
	}
}
