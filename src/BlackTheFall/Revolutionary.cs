/*
 * Drives one crowd member through a small state machine, with mesh-animation crossfades, reacting
 * to trigger contacts with the player, the sentinel, other members and obstacles. The trigger
 * enter and exit handlers choose the next state and record in pusher whoever is moving this
 * member. They also save a return spot once, treating float.MaxValue in resumePosX as "none
 * saved". Within this class every state change goes through PlayState, which also takes a
 * per-transition speed curve from the owning RevolutionCrowd. ApplyMovement uses that curve to
 * ease motion during the 0.1 s crossfade, while ChooseIdleEventAnim and the float-taking private
 * handlers at the end run random idle clips and send the member back to the wall.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class Revolutionary : MonoBehaviour
	{
        /// <summary>
        /// When a push spreads through the crowd, BACKGROUND members are skipped. LOW_DETAIL
        /// members are not set as the MeshAnimator's eventReciever, and the factory turns some
        /// FOREGROUND spawns into OLDER or WOUNDED.
        /// </summary>
        public enum REV_TYPE
        {
            FOREGROUND = 0,
            BACKGROUND = 1,
            OLDER = 2,
            WOUNDED = 3,
            LOW_DETAIL = 4,
            STA = 5
        }

        public enum STATE
        {
            UNINITIATED = 0,
            AT_THE_WALL = 4,                // Head against the wall
            TURN_TO_SENTINEL = 5,           // Complete a 180 turn to look at sentinel
            OUT_OF_SENTINEL_WAY = 7,        // Sentinel pushes it
            OUT_OF_SENTINEL_WAY_INERTIA = 8,// Sentinel pushes it
            LOOKING_AT_SENTINEL = 9,        // Looking at the sentinel
            OUT_OF_REV_WAY = 10,            // One rev is on their way
            OUT_OF_REV_WAY_INERTIA = 11,    // One rev is on their way
            OUT_OF_PLAYER_WAY = 12,         // Player pushes it
            RESUME_POSITION = 14,           // Go back to same relative position to sentinel
            WALL_DESTROY_SURPRISE= 15,       // Pushed and wall destroyed, not time to cheer yet
            CHEER = 16                          // Do cheer
        };

        public STATE state;
        public REV_TYPE revType;
		public RevolutionCrowd crowd;
        /// <summary>
        /// Set to Time.time when an inertia or settle state begins, while _PushedByPlayer writes -2
        /// (when leaving the wall) or -3 instead.
        /// </summary>
        public float lastEventTime;
        /// <summary>
        /// The transform currently moving this member, which may be the player, the sentinel,
        /// another Revolutionary or an obstacle. OnAfterBeingHit clears it.
        /// </summary>
        public Transform pusher;

		public float excitement;

		// Continue movement after bump
		public float resumePosX;
		/// <summary>
		/// resumePosX also serves as the flag: float.MaxValue there means no spot is saved. The
		/// first push by the sentinel or another member stores x and z, and later pushes keep that
		/// first value.
		/// </summary>
		public float resumePosZ;

        public MeshAnimator meshAnimator;

        // Animations
        public const int walkingBackAnimIdx = 2;
        public const int surpriseAnimIdx = 5;
        public const int cheerAnimIdx = 6;

        /// <summary>
        /// These are indexes into meshAnimator.animations. Stare-at-wall and stare-at-sentinel are
        /// both clip 0, so PlayState cannot tell them apart.
        /// </summary>
        public const int stareAtWallAnimIdx = 0;
        public const int scaredBySentinelAnimIdx = 10;
        public const int stareAtSentinelAnimIdx = 0;
        public const int walkToSentinelAnimIdx = 1;

        public const int hitAnimIdx = 4;
        /// <summary>
        /// Clip 3 appears in none of PlayState's transition cases, so a crossfade to or from it
        /// gets no speed curve.
        /// </summary>
        public const int defaultAnimIdx = 3;

        public const int idleEvent1AnimIdx = 7;
        public const int idleEvent2AnimIdx = 8;
        public const int idleEvent3AnimIdx = 9;
        /// <summary>
        /// Checked cumulatively in ChooseIdleEventAnim. With 0.1 each, a draw below 0.1 picks event
        /// 1, below 0.2 event 2, below 0.3 event 3, and anything else (70%) plays no event. If the
        /// sum passes 1, the later events lose their share.
        /// </summary>
        public float idleEvent1Prob = 0.1f;
        public float idleEvent2Prob = 0.1f;
        public float idleEvent3Prob = 0.1f;

        /// <summary>
        /// After a draw that plays no event, the next check comes 1 to 2 s later, blended between
        /// these two times by a random weight. After an idle event ends, the wait is the full
        /// idleAfterEventDelay.
        /// </summary>
        public const float idleNewEventTime1 = 1.0f;
        public const float idleNewEventTime2 = 2.0f;
        public const float idleAfterEventDelay = 4.0f;
        /// <summary>
        /// Holds float.MaxValue while an idle event clip is running, which blocks new draws until
        /// EndIdleEvent stores the current time.
        /// </summary>
        public float lastIdleEventTime;

        // Anim transitions
        public AnimationCurve currAnimCurve;
        /// <summary>
        /// The Time.time at which PlayState started its last crossfade; ApplyMovement measures its
        /// easing window from here.
        /// </summary>
        public float crossFadeStartTime;
        public const float crossFadeDuration = 0.1f;

        public AudioSource audioSource;
        /// <summary>
        /// The rate limiter for OnCoughSound.
        /// </summary>
        protected float _lastCoughSoundEventTime = 0.0f;

        public void ChooseIdleEventAnim()
        {
            if (lastIdleEventTime == float.MaxValue)
                return;

            if (Time.time - lastIdleEventTime > idleAfterEventDelay)
            {
                float rndVal = UnityEngine.Random.value;
                if (rndVal < idleEvent1Prob)
                {
                    // An idle event keeps the AT_THE_WALL state and only swaps the clip; the
                    // MaxValue marker then stops further draws.
                    PlayState(STATE.AT_THE_WALL, idleEvent1AnimIdx);
                    lastIdleEventTime = float.MaxValue;
                }
                else if (rndVal < idleEvent1Prob + idleEvent2Prob)
                {
                    PlayState(STATE.AT_THE_WALL, idleEvent2AnimIdx);
                    lastIdleEventTime = float.MaxValue;
                }
                else if (rndVal < idleEvent1Prob + idleEvent2Prob + idleEvent3Prob)
                {
                    PlayState(STATE.AT_THE_WALL, idleEvent3AnimIdx);
                    lastIdleEventTime = float.MaxValue;
                }
                else
                {
                    // Example: a second draw of 0.25 gives a wait of 0.25·1 + 0.75·2 = 1.75 s.
                    // lastIdleEventTime becomes now − (4 − 1.75) = now − 2.25, so the > 4 s test
                    // passes again just after 1.75 s.
                    rndVal = UnityEngine.Random.value;
                    // Recompute the time we should start checking if we need to play an idle anim again
                    lastIdleEventTime = Time.time - (idleAfterEventDelay - (idleNewEventTime1 * rndVal + idleNewEventTime2 * (1.0f - rndVal)));
                }                
            }
        }

        public void Start()
        {
            // Without a MeshAnimator the member never starts its wall clip.
            if (meshAnimator)
            {
                if (revType != REV_TYPE.LOW_DETAIL)
                    meshAnimator.eventReciever = this.gameObject;

                // The coroutine is started by name, so this string must match the method name
                // below.
                StartCoroutine("PlayRevolutionaryWallAnim");
            }
        }

        System.Collections.IEnumerator PlayRevolutionaryWallAnim()
        {
            // A random 0–2 s delay per instance, so members do not all start their wall clip in
            // step.
            yield return new WaitForSeconds(UnityEngine.Random.value * 2.0f);
            // force makes the crossfade run even when clip 0 is already the current one.
            PlayState(STATE.AT_THE_WALL, 0, true);
        }

        /// <summary>
        /// Moves by dir·speed on each call, and speed is applied as given. Within crossFadeDuration
        /// of the last crossfade, the step is scaled by currAnimCurve at normalised time; for
        /// example, 0.05 s in evaluates the curve at 0.5. With no curve, or after 0.1 s, the member
        /// moves at full speed.
        /// </summary>
        public void ApplyMovement(Vector3 dir, float speed)
        {
            if (currAnimCurve != null)
            {
                float timeInAnim = Time.time - crossFadeStartTime;
                if (timeInAnim < crossFadeDuration)
                {
                    float speedInterpol = currAnimCurve.Evaluate(timeInAnim / crossFadeDuration);
                    transform.position += dir * speed * speedInterpol;
                }
                else
                    transform.position += dir * speed;
            }
            else
                transform.position += dir * speed;
        }

        // animIdx -1: don't change animation
        public void PlayState(STATE stateIdx, int animIdx, bool force = false)
        {
            // The state is written even when animIdx is -1, so callers can change state while
            // keeping the running clip.
            if (state != stateIdx)
                state = stateIdx;

            // animIdx must be a valid index into meshAnimator.animations. A negative value, or no
            // animator, leaves the animation untouched.
            if (animIdx >= 0 && meshAnimator)
            {
                MeshAnimation crtState = meshAnimator.currentAnimation;

                // When no clip is current yet, no crossfade starts, but the state change still
                // stands.
                if (crtState)
                {
                    // Asking for the clip already playing does nothing unless force is set.
                    if (force || (crtState != meshAnimator.animations[animIdx]))
                    {
                        // Get current index
                        uint crtIdx = 0;
                        // A linear search for the current clip. If the clip is not in the array,
                        // crtIdx ends at Length, no case below matches and currAnimCurve stays
                        // null.
                        for (crtIdx = 0; crtIdx < meshAnimator.animations.Length; ++crtIdx)
                        {
                            if (crtState == meshAnimator.animations[crtIdx])
                                break;
                        }

                        // Cleared first, so any pair without a listed curve (standing to standing,
                        // or walk to the same walk) moves at full speed.
                        currAnimCurve = null;

                        // Chooses the easing curve from the from/to clip pair. Standing clips
                        // (wall, hit, surprise, cheer, idle events, scared) going to forward or
                        // backward walking use idleToWalk or idleToWalkBack. Walking going to
                        // standing uses walkToIdle or walkBackToIdle, and switching walk direction
                        // uses walkToWalkBack or walkBackToWalk. crowd must be set whenever one of
                        // these pairs comes up.
                        switch (crtIdx)
                        {
                            case stareAtWallAnimIdx:
                            case hitAnimIdx:
                            case surpriseAnimIdx:
                            case cheerAnimIdx:
                            case idleEvent1AnimIdx:
                            case idleEvent2AnimIdx:
                            case idleEvent3AnimIdx:
                            case scaredBySentinelAnimIdx:
                                {
                                    switch (animIdx)
                                    {
                                        case walkToSentinelAnimIdx:
                                            currAnimCurve = crowd.idleToWalkAnimCurve;
                                            break;
                                        case walkingBackAnimIdx:
                                            currAnimCurve = crowd.idleToWalkBackAnimCurve;
                                            break;
                                    }
                                }
                                break;
                            case walkToSentinelAnimIdx:
                                {
                                    switch (animIdx)
                                    {
                                        case stareAtWallAnimIdx:
                                        case hitAnimIdx:
                                        case surpriseAnimIdx:
                                        case cheerAnimIdx:
                                        case idleEvent1AnimIdx:
                                        case idleEvent2AnimIdx:
                                        case idleEvent3AnimIdx:
                                        case scaredBySentinelAnimIdx:
                                            currAnimCurve = crowd.walkToIdleAnimCurve;
                                            break;
                                        case walkingBackAnimIdx:
                                            currAnimCurve = crowd.walkToWalkBackAnimCurve;
                                            break;
                                    }
                                }
                                break;
                            case walkingBackAnimIdx:
                                {
                                    switch (animIdx)
                                    {
                                        case stareAtWallAnimIdx:
                                        case hitAnimIdx:
                                        case surpriseAnimIdx:
                                        case cheerAnimIdx:
                                        case idleEvent1AnimIdx:
                                        case idleEvent2AnimIdx:
                                        case idleEvent3AnimIdx:
                                        case scaredBySentinelAnimIdx:
                                            currAnimCurve = crowd.walkBackToIdleAnimCurve;
                                            break;
                                        case walkToSentinelAnimIdx:
                                            currAnimCurve = crowd.walkBackToWalkAnimCurve;
                                            break;
                                    }
                                }
                                break;
                        }

                        meshAnimator.Crossfade(animIdx, crossFadeDuration, true);
                        // Stamped right after the crossfade starts, so ApplyMovement's easing
                        // window lines up with it.
                        crossFadeStartTime = Time.time;
                    }
                }
            }
        }

        void OnTriggerEnter(Collider other)
        {
            // Nothing here reacts until the crowd has left the IDLE stage.
            if (!crowd || crowd.Stage == RevolutionCrowd.REVOLUTION_STAGE.IDLE)
                return;

            bool bIsPlayer = false;
            // Tags are tested in order: Revolutionary, then PlayerTrigger, then SentinelTrigger
            // and Obstacle. Only one branch applies per contact.
            bool bIsRevolutionary = other.tag == "Revolutionary";
            if (!bIsRevolutionary)
                bIsPlayer = other.tag == "PlayerTrigger";

            if (bIsRevolutionary || bIsPlayer)
            {
                switch (state)
                {
                    case STATE.AT_THE_WALL:
                        {
                            // At the wall only the player can push; touching another member is
                            // ignored.
                            if (bIsPlayer)
                                _PushedByPlayer(other.transform);
                        }
                        break;
                    case STATE.RESUME_POSITION:
                        {
                            // Just race to return
                        }
                        break;
                    case STATE.OUT_OF_PLAYER_WAY:
                        {
                            // If collider is rev and pusher is player or another rev pushed by player
                            if (bIsRevolutionary)
                            {
                                // Passes a player push on: the touched member is pushed, with this
                                // member as its pusher, only when it is not ahead along this
                                // member's forward direction. _PushedByPlayer may still ignore it.
                                Revolutionary other_rev = other.GetComponent<Revolutionary>();
                                // If pushed, then rev in our front is pushed by player and pushes us as moving together towards sentinel
                                if (other_rev && !_RevolutionaryIsInFront(other_rev.transform))
                                    other_rev._PushedByPlayer(transform);
                            }
                        }
                        break;
                    // Spreads a push from the sentinel or another member to its neighbours; a
                    // player contact switches to a player push.
                    case STATE.OUT_OF_SENTINEL_WAY:
                    case STATE.OUT_OF_SENTINEL_WAY_INERTIA:
                    case STATE.OUT_OF_REV_WAY:
                    case STATE.OUT_OF_REV_WAY_INERTIA:
                        {
                            // If collider is rev and pusher is player or another rev pushed by player
                            if (bIsRevolutionary)
                            {
                                Revolutionary rev = other.GetComponent<Revolutionary>();
                                // Don't wait for background, "fat" guys
                                if (rev && rev.revType != REV_TYPE.BACKGROUND)
                                {
                                    // If it's the first one colliding, then spread in and let's colide with the next ones
                                    if ((rev.pusher == null || rev.state == STATE.LOOKING_AT_SENTINEL) &&
                                        rev.state != STATE.OUT_OF_SENTINEL_WAY &&
                                        rev.state != STATE.OUT_OF_SENTINEL_WAY_INERTIA &&
                                        rev.state != STATE.TURN_TO_SENTINEL && pusher != rev.pusher)
                                    {
                                        // Reached only when the other member is free (no pusher)
                                        // or just looking at the sentinel, is not being moved by
                                        // or turning to the sentinel, and is not driven by this
                                        // member's own pusher. The last check keeps members
                                        // sharing one pusher from pushing each other. The other
                                        // member takes this member as pusher and enters
                                        // OUT_OF_REV_WAY with its current clip.
                                        rev.pusher = transform;
                                        rev.PlayState(STATE.OUT_OF_REV_WAY, -1);
                                        // This checks the other worker's resumePosX before
                                        // saving the other worker's return spot.
                                        if (rev.resumePosX == float.MaxValue)
                                        {
                                            rev.resumePosX = rev.transform.position.x;
                                            rev.resumePosZ = rev.transform.position.z;
                                        }
                                    }
                                }
                            }
                            else if (bIsPlayer)
                                _PushedByPlayer(other.transform);
                        }
                        break;
                    default:
                        break;
                }
            }
            else if (other.tag == "SentinelTrigger")
            {
                if (crowd.Stage != RevolutionCrowd.REVOLUTION_STAGE.IDLE)
                {
                    // Only members standing, looking, resuming or being moved by another member
                    // react. Those pushed by the player, already turning, or pushed by the
                    // sentinel ignore it.
                    if (state == STATE.AT_THE_WALL ||
                        state == STATE.RESUME_POSITION ||
                        state == STATE.LOOKING_AT_SENTINEL ||
                        state == STATE.OUT_OF_REV_WAY ||
                        state == STATE.OUT_OF_REV_WAY_INERTIA)
                    {
                        // Every such contact overwrites crowd.sentinel with this trigger's
                        // transform and makes it the pusher. TURN_TO_SENTINEL keeps the current
                        // clip.
                        crowd.sentinel = other.transform;
                        pusher = other.transform;
                        if (state == STATE.AT_THE_WALL)
                        {
                            PlayState(STATE.TURN_TO_SENTINEL, -1);
                        }
                        else
                        {
                            PlayState(STATE.TURN_TO_SENTINEL, -1);
                        }
                        // Saves the return spot only once, so a member pushed several times
                        // returns to where it stood before the first push.
                        if (resumePosX == float.MaxValue)
                        {
                            resumePosX = transform.position.x;
                            resumePosZ = transform.position.z;
                        }
                    }
                }
            }
            else if (other.tag == "Obstacle")
            {
                // Obstacles are ignored while the member is being moved by the sentinel or another
                // member, or is returning.
                if(state != STATE.OUT_OF_SENTINEL_WAY &&
                   state != STATE.OUT_OF_SENTINEL_WAY_INERTIA &&
                   state != STATE.TURN_TO_SENTINEL &&
                   state != STATE.OUT_OF_REV_WAY &&
                   state != STATE.OUT_OF_REV_WAY_INERTIA &&
                   state != STATE.RESUME_POSITION)
                {
                    // An obstacle never replaces a player, sentinel or member pusher; it only
                    // fills an empty slot or replaces another obstacle.
                    if(pusher == null || pusher.tag == "Obstacle")
                        pusher = other.transform;
                }
            }
        }

        protected bool _RevolutionaryIsInFront(Transform rev)
        {
            // A positive dot product of forward with the offset means ahead. Example: forward
            // (0,0,1) and offset (1,0,2) give 2, so ahead. A member exactly to the side gives 0
            // and counts as not ahead.
            if (Vector3.Dot(transform.forward, rev.transform.position - transform.position) > 0.0f)
                return true;

            return false;
        }

        protected void _PushedByPlayer(Transform player)
        {
            // Ignored while GameManager.Instance.BlackController is disabled. Otherwise the member
            // plays the hit clip and takes the given transform as pusher: the player trigger, or a
            // member passing the push on.
            if (!GameManager.Instance.BlackController.enabled)
                return;

            if (state == STATE.AT_THE_WALL)
            {
                lastEventTime = -2.0f;
            }
            else
            {
                lastEventTime = -3.0f;
            }

            pusher = player;
            PlayState(STATE.OUT_OF_PLAYER_WAY, hitAnimIdx);
        }

        public void ResumeAfterBeingPushed()
        {
            // Settles a pushed member according to the crowd stage. In APROACHING_WALL every
            // member goes to LOOKING_AT_SENTINEL. In the two destroying stages, members with a
            // saved spot look at the sentinel with the stage's clip, and others take
            // WALL_DESTROY_SURPRISE or CHEER. In any other stage nothing changes, not even
            // lastEventTime.
            switch (crowd.Stage)
            {
                case RevolutionCrowd.REVOLUTION_STAGE.APROACHING_WALL:
                    {
                        PlayState(STATE.LOOKING_AT_SENTINEL, stareAtSentinelAnimIdx);
                        lastEventTime = Time.time;
                    }
                    break;

                case RevolutionCrowd.REVOLUTION_STAGE.DESTROYING_WALL_START:
                    {
                        if (resumePosX != float.MaxValue)
                        {
                            PlayState(STATE.LOOKING_AT_SENTINEL, surpriseAnimIdx);
                        }
                        else
                        {
                            PlayState(STATE.WALL_DESTROY_SURPRISE, surpriseAnimIdx);
                        }
                        lastEventTime = Time.time;
                    }
                    break;

                case RevolutionCrowd.REVOLUTION_STAGE.DESTROYING_WALL:
                    {
                        if (resumePosX != float.MaxValue)
                        {
                            PlayState(STATE.LOOKING_AT_SENTINEL, cheerAnimIdx);
                        }
                        else
                        {
                            PlayState(STATE.CHEER, cheerAnimIdx);
                        }
                        lastEventTime = Time.time;
                    }
                    break;
            }
        }

		void OnTriggerExit(Collider other)
		{
			if (!crowd)
				return;

			if (other.tag == "SentinelTrigger")
			{
                // Leaving the sentinel's trigger while still pushed by it starts the walking-back
                // inertia phase. From any other state the member settles through
                // ResumeAfterBeingPushed.
                if (state == STATE.OUT_OF_SENTINEL_WAY)
                {
                    PlayState(STATE.OUT_OF_SENTINEL_WAY_INERTIA, walkingBackAnimIdx);
                    lastEventTime = Time.time;
                }
                else
                    ResumeAfterBeingPushed();
			}
			else if (other.tag == "Revolutionary")
			{
				// A member pushed by the player, or standing at the wall, ignores neighbours
				// leaving. Otherwise only its own pusher leaving starts the inertia phase.
				if (state != STATE.OUT_OF_PLAYER_WAY &&
                    state != STATE.AT_THE_WALL)
				{
					if (other.transform == pusher)
                    {
                        PlayState(STATE.OUT_OF_REV_WAY_INERTIA, walkingBackAnimIdx);
                        lastEventTime = Time.time;
					}
				}
			}
		}

        private void OnCoughSound(float f)
        {
            // Plays at most one cough per 0.4 s, and never over a sound already playing on this
            // source. The stamp updates even when playback is skipped. Example: calls at 1.0, 1.3
            // and 1.5 s play at 1.0, ignore 1.3, and at 1.5 play only if the source is idle.
            // Because the stamp starts at 0, calls in the first 0.4 s of play do nothing.
            if (audioSource && crowd.coughSound && Time.time - _lastCoughSoundEventTime > 0.4f)
            {
                if(!audioSource.isPlaying)
                    audioSource.PlayOneShot(crowd.coughSound);

                _lastCoughSoundEventTime = Time.time;
            }
        }

        private void EndIdleEvent(float f)
        {
            // Ends an idle event by going back to the wall clip. Storing Time.time clears the
            // MaxValue marker, so ChooseIdleEventAnim waits the full 4 s before drawing again.
            PlayState(STATE.AT_THE_WALL, stareAtWallAnimIdx);
            lastIdleEventTime = Time.time;
        }

        private void OnAfterBeingHit(float f)
        {
            // Acts only when a pusher is recorded. It returns the member to the wall state and
            // clears pusher, so the member can be pushed or drawn into a chain again.
            if (pusher)
            {
                PlayState(STATE.AT_THE_WALL, stareAtWallAnimIdx);

                pusher = null;
            }
        }
	}
}
