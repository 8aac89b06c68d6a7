/*
 * Holds one crowd figure's STATE and changes it on trigger contacts and animation events, while
 * CapitalistCrowd moves each figure every frame according to that state. Trigger enters with food,
 * other figures, walls, the player trigger and the crowd's two follow triggers pick the next
 * state, and trigger exits release what the figure was holding to. The pusher field links figures
 * into chains, and those chains are walked to decide whether waiting or yielding still traces back
 * to the player.
 */
using UnityEngine;
using Rewired;

namespace BlackTheFall
{
    public class Capitalist : MonoBehaviour
    {
		/// <summary>
		/// Read by CapitalistCrowd every frame; OnTriggerExit sometimes sets it directly, which
		/// leaves the current animation running.
		/// </summary>
		public STATE state;
		/// <summary>
		/// Set by CapitalistCrowd.AddCapitalist; until then OnTriggerEnter ignores every contact.
		/// </summary>
		public CapitalistCrowd crowd;
		/// <summary>
		/// Timestamp for the crowd's follow and inertia delays, and the rate limit in
		/// _PushedWhileAtFood.
		/// </summary>
		public float lastEventTime;
		public Transform targetFood;
		public Vector2 targetVec;
		/// <summary>
		/// What this figure waits behind or yields to: another figure, a PlayerTrigger, or one of
		/// the crowd's follow triggers.
		/// </summary>
		public Transform pusher;
		/// <summary>
		/// Obstacle whose forward direction the crowd walks this figure along instead of toward the
		/// player.
		/// </summary>
		public Transform followOrientation;
		public MeshAnimator meshAnimator;

		/// <summary>
		/// Indices into meshAnimator.animations; walking and approaching food share clip 3.
		/// </summary>
		public const int idleAnimIdx = 2;
		public const int walkingAnimIdx = 3;
		public const int walkingBackAnimIdx = 1;
		public const int runAnimIdx = 9;
		public const int stopFromRunAnimIdx = 11;
		public const int fallDuringRunAnimIdx = 10;
		public const int approachingFoodAnimIdx = 3;
		public const int catchFoodAnimIdx = 8;
		public const int atFastFoodAnimIdx = 0;
		public const int pushedAnimIdx = 7;

		public AnimationCurve idleToWalkAnimCurve;
		public AnimationCurve idleToWalkBackAnimCurve;
		public AnimationCurve currAnimCurve;

        /// <summary>
        /// Number of pusher links _CheckForPushValidity follows before rejecting a push.
        /// </summary>
        private const uint _pushedMaxRows = 4;

		public enum STATE
		{
			IDLE,
			WAIT_FOR_BLACK_WAKEUP,
			FOLLOW_BLACK,
			FOLLOW_BLACK_NEAR,
			WAIT_FOR_BLACK,
			WAIT_FOR_BLACK_FAR,
			TURN_TO_BLACK,
			OUT_OF_BLACK_WAY,
			OUT_OF_BLACK_WAY_INERTIA,
			RESUME_POSITION,

			GO_TO_FOOD,
			AT_FOOD,
			MOVE_AROUND_FOOD,
			RUSH_TO_FAST_FOOD,
			AT_FAST_FOOD,
			PUSHED_AT_FAST_FOOD
		}

		void Start ()
		{
			if (meshAnimator)
			{
				if (state == STATE.FOLLOW_BLACK)
					meshAnimator.Play(walkingAnimIdx, false);
				else
					meshAnimator.Play(false);

                meshAnimator.eventReciever = gameObject;
			}

			// float.MaxValue marks targetVec as not yet set, which _PushedByPlayer tests.
			targetVec.x = float.MaxValue;
		}

		/// <summary>
		/// Always sets the state, but crossfades only for a non-negative index when a clip is
		/// playing and it differs from the requested one, so repeating a state never restarts its
		/// clip.
		/// </summary>
		public void PlayState(STATE stateIdx, int animIdx)
		{
			state = stateIdx;
			
			if (animIdx >= 0 && meshAnimator)
			{
				MeshAnimation animation = meshAnimator.currentAnimation;
				if (animation && animation != meshAnimator.animations[animIdx])
					meshAnimator.Crossfade(animIdx, 0.35f, false);
			}
		}

        #region Events

        void OnStopFromRun(float f)
        {
            PlayState(STATE.AT_FAST_FOOD, 0);
        }

        void OnAfterBeingHit(float f)
		{
			if (state == STATE.PUSHED_AT_FAST_FOOD)
				PlayState(STATE.AT_FAST_FOOD, 0);
		}

        void OnAfterFallFromRun(float f)
        {
            PlayState(STATE.RUSH_TO_FAST_FOOD, runAnimIdx);
        }

		#endregion

		/// <summary>
		/// Branches are tested in order and the first match wins, so a tagged collider never
		/// reaches the follow-trigger checks below.
		/// </summary>
		void OnTriggerEnter(Collider other)
		{
			if (!crowd || crowd.Stage == CapitalistCrowd.CAPITALISM_STAGE.IDLE)
				return;

			if (other.CompareTag("CapitalistFood"))
			{
				switch (state)
				{
					case STATE.FOLLOW_BLACK:
					case STATE.FOLLOW_BLACK_NEAR:
					case STATE.WAIT_FOR_BLACK:
						CapitalistFood food = other.GetComponent<CapitalistFood>();
						// A figure claims a slot only while the food is below maxCapitalists;
						// otherwise it keeps following.
						if (food && food.currCapitalists < food.maxCapitalists)
						{
							++food.currCapitalists;
							PlayState(STATE.GO_TO_FOOD, approachingFoodAnimIdx);
							targetFood = other.transform;
						}
                        break;
					case STATE.GO_TO_FOOD:
						PlayState(STATE.AT_FOOD, catchFoodAnimIdx);
						break;
				}
			}
			else if (other.CompareTag("Revolutionary"))
			{
				switch (state)
				{
					case STATE.WAIT_FOR_BLACK_WAKEUP:
					case STATE.WAIT_FOR_BLACK:
					case STATE.WAIT_FOR_BLACK_FAR:
						Capitalist revCap = other.GetComponent<Capitalist>();
						if (revCap)
						{
							if (revCap.state == STATE.TURN_TO_BLACK || revCap.state == STATE.OUT_OF_BLACK_WAY || revCap.state == STATE.OUT_OF_BLACK_WAY_INERTIA)
							{
                                // Rejects the push when the other figure's pusher chain leads back
                                // to this figure or is four links long.
                                if (_CheckForPushValidity(0, transform, other.transform))
								    _PushedByPlayer(revCap.transform);
							}
						}
						break;
					case STATE.FOLLOW_BLACK:
					case STATE.FOLLOW_BLACK_NEAR:
						Capitalist cap = other.GetComponent<Capitalist>();
						if (cap)
						{
							if (cap.state == STATE.WAIT_FOR_BLACK)
							{
								// Joins the waiting line only if the waiting figure's chain still
								// ends at a follow trigger or at a figure waiting to wake up.
								if (_CheckIfWaitingForBlack(cap))
								{
									PlayState(STATE.WAIT_FOR_BLACK, idleAnimIdx);
									pusher = other.transform;
								}
							}
							else if (cap.state == STATE.WAIT_FOR_BLACK_WAKEUP)
							{
								PlayState(STATE.WAIT_FOR_BLACK, idleAnimIdx);
								pusher = other.transform;
							}
							else if (cap.state == STATE.TURN_TO_BLACK || cap.state == STATE.OUT_OF_BLACK_WAY || cap.state == STATE.OUT_OF_BLACK_WAY_INERTIA)
							{
								_PushedByPlayer(cap.transform);
							}
						}
						break;
					case STATE.AT_FOOD:
						_PushedWhileAtFood();
						break;
					case STATE.RUSH_TO_FAST_FOOD:
						Capitalist capFood = other.GetComponent<Capitalist>();
						// Runners pile up behind a figure already stopped at the fast food.
						if (capFood && capFood.state == STATE.AT_FAST_FOOD)
							PlayState(STATE.AT_FAST_FOOD, stopFromRunAnimIdx);
						break;
				}
			}
			else if (other.CompareTag("Wall"))
			{
				if (state == STATE.RUSH_TO_FAST_FOOD)
					PlayState(STATE.AT_FAST_FOOD, stopFromRunAnimIdx);
				else
				{
					// The first wall touch switches the whole crowd to RUSH, storing where it
					// began and the wall's rotation as the run direction, and disables this wall
					// collider.
					PlayState(STATE.RUSH_TO_FAST_FOOD, runAnimIdx);
					if (crowd.Stage != CapitalistCrowd.CAPITALISM_STAGE.RUSH)
					{
						crowd.Stage = CapitalistCrowd.CAPITALISM_STAGE.RUSH;
						crowd.rushReferencePos = transform.position;
						crowd.rushReferenceRot = other.transform.rotation;
						other.enabled = false;
					}
				}
			}
			else if (other.CompareTag("PlayerTrigger"))
			{
				if (state == STATE.AT_FOOD)
				{
					_PushedWhileAtFood();
				}
				else if (state == STATE.AT_FAST_FOOD)
				{
					PlayState(STATE.PUSHED_AT_FAST_FOOD, pushedAnimIdx);
				}
				else if (state == STATE.WAIT_FOR_BLACK || state == STATE.WAIT_FOR_BLACK_FAR || state == STATE.WAIT_FOR_BLACK_WAKEUP)
				{
					_PushedByPlayer(other.transform);
				}
			}
            else if (other == crowd.followPlayerTriggerFar)
			{
				if (state == STATE.FOLLOW_BLACK || state == STATE.WAIT_FOR_BLACK_FAR || state == STATE.RESUME_POSITION)
				{
					PlayState(STATE.FOLLOW_BLACK_NEAR, walkingAnimIdx);
					pusher = crowd.followPlayerTriggerFar.transform;
				}
			}
			else if (other == crowd.followPlayerTriggerNear)
			{
				if (state == STATE.FOLLOW_BLACK || state == STATE.FOLLOW_BLACK_NEAR || state == STATE.WAIT_FOR_BLACK_FAR || state == STATE.RESUME_POSITION)
				{
					PlayState(STATE.WAIT_FOR_BLACK, idleAnimIdx);
					pusher = crowd.followPlayerTriggerNear.transform;
				}
			}
			else if (other.tag == "Obstacle")
			{
				if (state == STATE.FOLLOW_BLACK || state == STATE.FOLLOW_BLACK_NEAR || state == STATE.WAIT_FOR_BLACK || state == STATE.WAIT_FOR_BLACK_FAR)
				{
					followOrientation = other.transform;
				}
			}
		}

		/// <summary>
		/// At most once per moveAroundFoodDelay, picks a random point in the food's bounds pulled
		/// 70% toward its centre and stores it relative to the figure; e.g. bounds x 4 to 6, centre
		/// 5, random 1 gives 5 + 0.3 = 5.3, and a figure at x 2 gets targetVec.x 3.3.
		/// </summary>
		void _PushedWhileAtFood()
		{
			if (Time.time - lastEventTime > crowd.moveAroundFoodDelay)
			{
				lastEventTime = Time.time;

                if (targetFood)
                {
					Collider collider = targetFood.GetComponent<Collider>();
					if (collider)
					{
						targetVec.x = (Mathf.Lerp(collider.bounds.min.x, collider.bounds.max.x, Random.value) - targetFood.transform.position.x) * 0.3f;
						targetVec.x += targetFood.transform.position.x;
						targetVec.x -= transform.position.x;
						targetVec.y = (Mathf.Lerp(collider.bounds.min.z, collider.bounds.max.z, Random.value) - targetFood.transform.position.z) * 0.3f;
						targetVec.y += targetFood.transform.position.z;
						targetVec.y -= transform.position.z;
					}
				}

				PlayState(STATE.MOVE_AROUND_FOOD, walkingAnimIdx);
			}
		}

		/// <summary>
		/// Follows pusher links recursively; false when a link is null or is a transform without a
		/// Capitalist other than the follow triggers.
		/// </summary>
		bool _CheckIfWaitingForBlack(Capitalist cap)
		{
            if (cap.pusher == crowd.followPlayerTriggerFar.transform || cap.pusher == crowd.followPlayerTriggerNear.transform)
                return true;

            if (cap.pusher)
			{
				Capitalist parentCap = cap.pusher.GetComponent<Capitalist>();
				if (parentCap)
				{
					if (parentCap.state == STATE.WAIT_FOR_BLACK_WAKEUP)
						return true;

					return _CheckIfWaitingForBlack(parentCap);
				}
			}
			return false;
		}

        /// <summary>
        /// True when the chain reaches a non-figure transform, such as a PlayerTrigger; false on a
        /// null link, a link back to pushed, or the row limit.
        /// </summary>
        bool _CheckForPushValidity(uint row, Transform pushed, Transform pusher)
        {
            if (row == _pushedMaxRows)
                return false;

            Capitalist cap = pusher.GetComponent<Capitalist>();
            if (cap)
            {
                if (!cap.pusher)
                    return false;

                if (cap.pusher == pushed)
                    return false;

                return _CheckForPushValidity(row + 1, pushed, cap.pusher);
            }

            return true;
        }

		void _PushedByPlayer(Transform another)
		{
			pusher = another.transform;
			PlayState(STATE.TURN_TO_BLACK, idleAnimIdx);

			// Only the first push seeds targetVec, with the figure's own x and z.
			if (targetVec.x == float.MaxValue)
			{
				targetVec.x = transform.position.x;
				targetVec.y = transform.position.z;
			}
		}

		/// <summary>
		/// In START, a figure still in inertia that holds a pusher waits, any other follows; in
		/// RUSH it returns to the fast food; in IDLE nothing changes.
		/// </summary>
		public void ResumeAfterBeingPushed()
		{
			switch (crowd.Stage)
			{
				case CapitalistCrowd.CAPITALISM_STAGE.START:
					if (state == STATE.OUT_OF_BLACK_WAY_INERTIA && pusher)
						PlayState(STATE.WAIT_FOR_BLACK, idleAnimIdx);
					else
						PlayState(STATE.FOLLOW_BLACK, walkingAnimIdx);
					break;
				case CapitalistCrowd.CAPITALISM_STAGE.RUSH:
					PlayState(STATE.AT_FAST_FOOD, 0);
					break;
			}
		}

		void OnTriggerExit(Collider other)
		{
			if (!crowd)
				return;
			
			// Releasing the followed obstacle takes priority over every other exit.
			if (other.transform == followOrientation)
			{
				followOrientation = null;
				return;
			}

			if (other.CompareTag("CapitalistFood"))
			{
				switch (state)
				{
					case STATE.MOVE_AROUND_FOOD:
						PlayState(STATE.AT_FOOD, catchFoodAnimIdx);
						break;
				}
			}
			else if (state == STATE.OUT_OF_BLACK_WAY)
			{
				if (other.transform == pusher)
				{
					// lastEventTime marks the start of the playerPusherInertiaDuration the crowd
					// waits before resuming.
					PlayState(STATE.OUT_OF_BLACK_WAY_INERTIA, walkingBackAnimIdx);
					lastEventTime = Time.time;
				}
			}
			else if (state == STATE.OUT_OF_BLACK_WAY_INERTIA)
			{
				if (other.transform == pusher)
				{
					// Clearing the pusher makes ResumeAfterBeingPushed choose FOLLOW_BLACK.
					pusher = null;
				}
			}
			else if (state == STATE.TURN_TO_BLACK)
			{
				if (other.transform == pusher)
				{
					ResumeAfterBeingPushed();
				}
			}
			else if (state == STATE.FOLLOW_BLACK_NEAR)
			{
				if (other.transform == pusher && pusher == crowd.followPlayerTriggerFar.transform)
				{
					pusher = null;
					state = STATE.FOLLOW_BLACK;
				}
			}
			else if (state == STATE.WAIT_FOR_BLACK)
			{
				if (other.transform == pusher)
				{
                    // Near the player the figure keeps its pusher and waits in FAR; otherwise it
                    // is released with lastEventTime back-dated, e.g. followPlayerDelay (1, 3) and
                    // random 0.5 back-date it by 1 second, so the crowd's check against 3 seconds
                    // starts it following 2 seconds later.
                    if (pusher == crowd.followPlayerTriggerNear.transform || pusher.tag == "PlayerTrigger")
						state = STATE.WAIT_FOR_BLACK_FAR;
                    else
                    {
                        pusher = null;
                        lastEventTime = Time.time - Random.value * (crowd.followPlayerDelay.y - crowd.followPlayerDelay.x);
                    }
				}
			}
			else if (state == STATE.WAIT_FOR_BLACK_FAR)
			{
                if (other == crowd.followPlayerTriggerFar)
				{
					pusher = null;
					// Same release and random back-dating as a figure leaving its waiting pusher.
					lastEventTime = Time.time - Random.value * (crowd.followPlayerDelay.y - crowd.followPlayerDelay.x);
				}
			}
		}
    }
}
