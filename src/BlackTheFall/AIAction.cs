/*
 * Runs one unit of AI behaviour as a component. AIBrain starts and ends it through OnStart and
 * OnEnd, which raise the matching events and set or clear the running flag. While the flag is set,
 * Update calls Run every frame, which raises OnRunEvent. EndSignal lets the action finish itself
 * and then pass a named signal on to its brain.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class AIAction : MonoBehaviour
    {
        public delegate void ActionStart();
        public delegate void ActionEnd();
        public delegate void OnRun();
        public event ActionStart OnActionStartEvent;
        public event ActionEnd OnActionEndEvent;
        public event OnRun OnRunEvent;
        public AIBrain brain;
        [HideInInspector]
        public string customEndSignal = string.Empty;

        protected bool _running;
        public bool IsRunning{
            get{return _running;}
        }

        public virtual void OnStart()
        {
            if(OnActionStartEvent != null)
                OnActionStartEvent();

            _running = true;
        }

        /// <summary>
        /// The base method ignores reset; AIBrain.RestartAction passes true when it ends and
        /// restarts an action that is already running.
        /// </summary>
        public virtual void OnEnd(bool reset = false)
        {
            if(OnActionEndEvent != null)
                OnActionEndEvent();

            _running = false;
        }

        public virtual void Run()
        {
            if(OnRunEvent != null)
                OnRunEvent();
        }

        /// <summary>
        /// Run is polled only while the flag is set, so an action that was never started, or has
        /// been ended, does nothing per frame.
        /// </summary>
        private void Update()
        {
            if(_running){
                Run();
            }
        }

        /// <summary>
        /// The action is ended first and the signal is sent second. AIBrain.Signal delivers the
        /// signal a frame later, so states see it after this action has already stopped.
        /// </summary>
        public void EndSignal(string signal)
        {
            brain.EndAction(this);
            brain.Signal(signal);
        }
    }
}
