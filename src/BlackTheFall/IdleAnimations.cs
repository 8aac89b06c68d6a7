using UnityEngine;

namespace BlackTheFall {
    public class IdleAnimations : MonoBehaviour {
        public Animator animator;

        /// <summary>
        /// 0 means the resting pose.
        /// </summary>
        protected int _currAnim;
        protected int _prevAnim;
        protected float _animEndTime;
        protected float _animDelay;

        public int maxAnimId = 4;
        public float minTime = 2f;
        public float maxTime = 5f;

        // Use this for initialization
        void Start () {
            c_state_idle_id = Animator.StringToHash ("Idle");
            _currAnim = 0;
            _animEndTime = Time.time;
            // The delay is uniform between minTime and maxTime, e.g. 2 + 0.5 * 3 = 3.5 seconds.
            _animDelay = minTime + (Random.value * (maxTime - minTime));
        }
        
        // Update is called once per frame
        void Update () {
            // if we are not currently at the idle state, wait for it and then proceed to a new idle anim
            if (_currAnim != 0) {
                // Wait until the blend into Idle has finished, so the next delay counts only time
                // spent resting.
                if (animator.GetCurrentAnimatorStateInfo (0).shortNameHash == c_state_idle_id &&
                    !animator.IsInTransition (0)) {
                    _prevAnim = _currAnim;
                    _currAnim = 0;
                    _animEndTime = Time.time;
                    _animDelay = minTime + (Random.value * (maxTime - minTime));
                } else {
                    // Keep writing 0 so the animator leaves the current idle animation and heads
                    // back to rest.
                    animator.SetInteger("Anim",0);
                }
            }

            // if we are in idle, and enough time has elapsed, proceed to next anim
            if (_currAnim == 0 && Time.time - _animEndTime > _animDelay) {
                // select new anim
                do {
                    // Random.Range with int bounds excludes the max, so this picks ids 1 to
                    // maxAnimId-1; with the default of 4 that is 1, 2 or 3.
                    _currAnim = Random.Range(1, maxAnimId);
                } while (_currAnim == _prevAnim && maxAnimId > 2);

                animator.SetInteger("Anim",_currAnim); 
            }
        }

        protected static int c_state_idle_id = 0;
    }
}
