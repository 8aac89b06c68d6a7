/*
 * Plays an Animator state by name, with an optional crossfade, and fires End when it finishes.
 * Without useTime, Update measures elapsed time against the state's length once the state is
 * current. With useTime, the Time port instead sets the state's normalized time directly, and End
 * fires once that time reaches the end. The animator comes from the inspector or, if unset, from
 * the Object port's GameObject, and can be disabled after playback.
 */
using UnityEngine;

namespace Flux {
    [UnityEngine.AddComponentMenu("")]
    [NodeDescription("Play state", "Animation", 1.0f, 0.52f, 0.80f)]
    public class PlayStateNode : Node {
        [InputCommandPort("Play","OnPlay")]
        private CommandPort play;
        [InputDataPort("Time","OnTime")]
        private DataPort<float> time;
        [InputDataPort("Object","OnObject")]
        private GameObjectPort obj;
        [OutputCommandPort("End")]
        private CommandPort end;

        public Animator animator;
        public string stateName;
        public float crossfadeTime;
        public bool useTime;
        public bool disableAnimator;
        
        private Vector3 _startPos;
        private bool _playingClip;
        /// <summary>
        /// Stays at a large placeholder after Play until Update sees the target state current and
        /// reads its real length, so End cannot fire early during a crossfade.
        /// </summary>
        private float _clipLength;
        private float _startPlayTime;
        /// <summary>
        /// Hashed once in _Init, so the state name must be set before init; later edits to
        /// stateName do not change the state Update compares against.
        /// </summary>
        private int _stateNameHash;

        protected override void _Reset() {
            _playingClip = false;
        }
 
        protected override void _Init() {
            _stateNameHash = Animator.StringToHash(stateName);
        }

        /// <summary>
        /// Re-enables a disabled animator and resets speed to 1, so a state played after an earlier
        /// disableAnimator run actually advances.
        /// </summary>
        private void OnPlay() {
            if (!animator) {
                OnObject();
            }

            if (animator) {
                if (!animator.enabled) {
                    animator.enabled = true;
                }

                _playingClip = true;
                _clipLength = 10000.0f;
                _startPlayTime = Time.time;
                animator.speed = 1.0f;

                if (useTime) {
                    OnTime();
                }
                else if (crossfadeTime > 0.0f) {
                    animator.CrossFade(stateName, crossfadeTime);
                }
                else {
                    animator.Play(stateName);
                }
            }
        }

        /// <summary>
        /// Time is a normalized state time on layer 0; 0 is the start and 1 the end, and End fires
        /// from 0.999 up to tolerate float inaccuracy.
        /// </summary>
        private void OnTime() {
            if (useTime && animator) {        
                if (crossfadeTime > 0.0f) {
                    animator.CrossFade(stateName, crossfadeTime, 0, time.Value);
                }
                else {     
                    animator.Play(stateName, 0, time.Value);
                }   

                if (time.Value >= 0.999) {
                    end.Activate();
                }
            }
        }

        private void OnObject() {
            if (obj.Value) {
                animator = obj.Value.GetComponent<Animator>();
            }
        }

        private void Update() {
            if (_playingClip) {            
                AnimatorStateInfo currStateInfo = animator.GetCurrentAnimatorStateInfo(0);

                // shortNameHash matches the hash made from the plain state name, without the layer
                // prefix.
                if (currStateInfo.shortNameHash == _stateNameHash) {
                    _clipLength = currStateInfo.length;
                }
                
                // Example: with a real length of 2 s, End fires on the first frame more than 2 s
                // after Play, and _playingClip is cleared so End fires only once.
                if (Time.time-_startPlayTime > _clipLength) {
                    _playingClip = false;
                    end.Activate();

                    if (disableAnimator) {
                        animator.enabled = false;
                    }
                }
            }
        }
    }
} // namespace
