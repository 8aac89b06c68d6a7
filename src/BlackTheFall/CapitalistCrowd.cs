using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
    /// <summary>
    /// Owns the list of figures and the crowd stage. Figures read their tuning values from here.
    /// </summary>
    public class CapitalistCrowd : MonoBehaviour
    {
		public Transform crowd;
		protected List<Capitalist> _capitalists;
		public Collider followPlayerTriggerNear;
		public Collider followPlayerTriggerFar;
		public Vector2 capitalistMinScales = new Vector2(0.95f, 0.9f);
		public Vector2 capitalistMaxScales = new Vector2(1.05f, 1.1f);
		public float collidersMinScale = 0.7f;
		public float collidersMaxScale = 1.6f;

        protected Plane _playerPlane = new Plane();

		public float outOfWayRotSpeed = 360;
		public float outOfWayMoveBackRot = 110;
		public float playerPusherInertiaDuration = 0.1f;
        public float turnToFollowSpeed = 180;
		public Vector2 followPlayerDelay;
        public float rushDistToTimeRatio = 0.5f;
        public float probToFallDuringRun = 0.01f;
		public float probToFallCheckDelta = 0.5f;

		public float startWalkThreshold = 1;
        public Vector2 starWalkInterval = new Vector2(0, 2);
		public float walkSpeed = 1.5f;
		public float walkBackSpeed = 2.5f;
		public float runSpeed = 4.5f;
		public float turnToFoodSpeed = 300;
		public float moveAroundFoodDelay = 3;

		public enum CAPITALISM_STAGE
		{
			IDLE,
			START,
			RUSH
		}
		protected CAPITALISM_STAGE _stage;
		public Vector3 rushReferencePos;
		public Quaternion rushReferenceRot;
        public float rushReferenceTime;

		protected float lastFallProbCheck;

        #region Init
        
		/// <summary>
		/// The list is created before any Start runs, so a factory's prewarm spawns can add to it.
		/// </summary>
		void Awake()
		{
			_capitalists = new List<Capitalist>();
			_stage = CAPITALISM_STAGE.IDLE;
		}

		void Start()
		{
			// Moving to START gathers every active child figure as WAIT_FOR_BLACK_WAKEUP. Figures
			// already in the list, such as prewarm spawns, keep their state and scale.
			Stage = CAPITALISM_STAGE.START;
            
            _playerPlane = new Plane();
		}

		protected void _GatherCapitalists()
		{
			if (_capitalists == null)
				return;
			
			_capitalists.RemoveAll(c => c == null);

			if (!crowd)
				return;
			
			Transform[] transforms = crowd.GetComponentsInChildren<Transform>(false);
			
			foreach (Transform tm in transforms)
			{
				Capitalist cap = tm.GetComponent<Capitalist>();
				if (cap && !_capitalists.Contains(cap))
					AddCapitalist(cap, Capitalist.STATE.WAIT_FOR_BLACK_WAKEUP);
			}
		}

		public void AddCapitalist(Capitalist cap, Capitalist.STATE state)
		{
            cap.crowd = this;
            _capitalists.Add(cap);

            float r = Random.value;
			float scaleX = Mathf.Lerp(capitalistMinScales.x, capitalistMaxScales.x, r);
			r = Random.value;
			float scaleY = Mathf.Lerp(capitalistMinScales.y, capitalistMaxScales.y, r);
			// Scale multiplies the current value, so adding the same figure again compounds it. X
			// and z share one factor to keep the footprint proportional.
			cap.transform.localScale = new Vector3(cap.transform.localScale.x * scaleX, cap.transform.localScale.y * scaleY, cap.transform.localScale.z * scaleX);
			foreach (CapsuleCollider col in cap.GetComponents<CapsuleCollider>())
				col.radius *= Mathf.Lerp(collidersMinScale, collidersMaxScale, Random.value);

			if (state == Capitalist.STATE.WAIT_FOR_BLACK_WAKEUP)
			{
				cap.PlayState(Capitalist.STATE.WAIT_FOR_BLACK_WAKEUP, Capitalist.idleAnimIdx);
			}
			else if (state == Capitalist.STATE.FOLLOW_BLACK)
			{
                // Back-dating by startWalkThreshold lets a spawned follower count as already past
                // its start delay.
                cap.lastEventTime = Time.time - startWalkThreshold;
                cap.PlayState(Capitalist.STATE.FOLLOW_BLACK, Capitalist.walkingAnimIdx);
			}
            else
            {
                // Other states get a start time in the future, within starWalkInterval.
                cap.lastEventTime = Time.time + Mathf.Lerp(starWalkInterval.x, starWalkInterval.y, Random.value);
            }
		}

		public CAPITALISM_STAGE Stage
		{
			get { return _stage; }
			// Side effects run only on an actual change, so assigning the same stage again does
			// not regather or reset the rush time.
			set
			{
				if (_stage != value)
				{
					_stage = value;
					
					if (value == CAPITALISM_STAGE.START)
					{
						_GatherCapitalists();
					}
					if (value == CAPITALISM_STAGE.RUSH)
					{
						rushReferenceTime = Time.time;
					}
				}
			}
		}

		#endregion

		#region Update

		void Update()
		{
			if (_stage == CAPITALISM_STAGE.IDLE)
				return;

			// Runners roll for a fall once every probToFallCheckDelta seconds; at most one falls
			// per roll.
			bool checkFall = false;
			if (Time.time - lastFallProbCheck > probToFallCheckDelta)
			{
				lastFallProbCheck = Time.time;
				checkFall = true;
			}

			// MaxValue marks the player plane as stale, so it is rebuilt once this frame on first use.
			_playerPlane.distance = float.MaxValue;

			foreach (Capitalist cap in _capitalists)
				_ProcessCapitalist(cap, ref checkFall);
		}

        void _ProcessCapitalist(Capitalist cap, ref bool checkFall)
        {
			Transform tm = cap.transform;
			Transform player = followPlayerTriggerNear.transform;

			// In the rush every figure not yet at the fast food (the last states) starts running,
			// later the farther it stands from where the rush began.
			if (_stage == CAPITALISM_STAGE.RUSH && cap.state < Capitalist.STATE.RUSH_TO_FAST_FOOD
				&& Time.time - rushReferenceTime >= (tm.position - rushReferencePos).magnitude * rushDistToTimeRatio)
			{
				cap.PlayState(Capitalist.STATE.RUSH_TO_FAST_FOOD, Capitalist.runAnimIdx);
			}

			switch (cap.state)
			{
				case Capitalist.STATE.FOLLOW_BLACK:
				case Capitalist.STATE.FOLLOW_BLACK_NEAR:
					// Walks startWalkThreshold seconds after its last event: toward the player, or
					// along the obstacle it touches.
					if (Time.time - cap.lastEventTime >= startWalkThreshold)
						_Walk(tm, cap.followOrientation ? cap.followOrientation.forward : player.position - tm.position, turnToFollowSpeed, walkSpeed);
					break;
				case Capitalist.STATE.WAIT_FOR_BLACK:
				case Capitalist.STATE.WAIT_FOR_BLACK_FAR:
					// Once nothing holds it, it follows again after its delay (lastEventTime is
					// back-dated by a random part of followPlayerDelay).
					if (!cap.pusher && Time.time - cap.lastEventTime > followPlayerDelay.y)
						cap.PlayState(Capitalist.STATE.FOLLOW_BLACK, Capitalist.walkingAnimIdx);
					break;
				case Capitalist.STATE.TURN_TO_BLACK:
					// Turns to the pusher until within outOfWayMoveBackRot, then backs out of the way.
					if (cap.pusher)
					{
						Vector3 dir = cap.pusher.position - tm.position;
						dir.y = 0;
						if (Vector3.Angle(dir, tm.forward) > outOfWayMoveBackRot)
							tm.rotation = Quaternion.RotateTowards(tm.rotation, Quaternion.LookRotation(dir), outOfWayRotSpeed * Time.deltaTime);
						else
							cap.PlayState(Capitalist.STATE.OUT_OF_BLACK_WAY, Capitalist.walkingBackAnimIdx);
					}
					break;
				case Capitalist.STATE.OUT_OF_BLACK_WAY:
				case Capitalist.STATE.OUT_OF_BLACK_WAY_INERTIA:
					{
						// Faces the player's path and walks backwards, away from it on its own side.
						if (_playerPlane.distance == float.MaxValue)
							_playerPlane.SetNormalAndPosition(player.right, player.position);
						Vector3 dir = _playerPlane.GetDistanceToPoint(tm.position) < 0 ? player.right : -player.right;
						tm.rotation = Quaternion.RotateTowards(tm.rotation, Quaternion.LookRotation(dir), outOfWayRotSpeed * Time.deltaTime);
						tm.position -= tm.forward * walkBackSpeed * Time.deltaTime;

						if (cap.state == Capitalist.STATE.OUT_OF_BLACK_WAY_INERTIA && Time.time - cap.lastEventTime > playerPusherInertiaDuration)
							cap.ResumeAfterBeingPushed();
					}
					break;
				case Capitalist.STATE.GO_TO_FOOD:
					if (cap.targetFood)
						_Walk(tm, cap.targetFood.position - tm.position, turnToFoodSpeed, walkSpeed);
					break;
				case Capitalist.STATE.MOVE_AROUND_FOOD:
					{
						// targetVec is the way left to the new spot by the food, relative to the figure.
						Vector3 way = new Vector3(cap.targetVec.x, 0, cap.targetVec.y);
						Vector3 move = Vector3.ClampMagnitude(way, walkSpeed * Time.deltaTime);
						if (way.sqrMagnitude > 0)
							tm.rotation = Quaternion.RotateTowards(tm.rotation, Quaternion.LookRotation(way), turnToFoodSpeed * Time.deltaTime);
						tm.position += move;
						cap.targetVec -= new Vector2(move.x, move.z);
						if (cap.targetVec.sqrMagnitude < 0.0001f)
							cap.PlayState(Capitalist.STATE.AT_FOOD, Capitalist.catchFoodAnimIdx);
					}
					break;
				case Capitalist.STATE.RUSH_TO_FAST_FOOD:
					// A fallen runner lies until its animation ends (OnAfterFallFromRun).
					if (cap.meshAnimator && cap.meshAnimator.currentAnimation == cap.meshAnimator.animations[Capitalist.fallDuringRunAnimIdx])
						break;
					if (checkFall && Random.value < probToFallDuringRun)
					{
						checkFall = false;
						cap.PlayState(Capitalist.STATE.RUSH_TO_FAST_FOOD, Capitalist.fallDuringRunAnimIdx);
						break;
					}
					_Walk(tm, rushReferenceRot * Vector3.forward, turnToFoodSpeed, runSpeed);
					break;
			}
        }

		/// <summary>
		/// Turns toward dir on the ground at turnSpeed degrees a second and moves forward at speed.
		/// </summary>
		void _Walk(Transform tm, Vector3 dir, float turnSpeed, float speed)
		{
			dir.y = 0;
			if (dir.sqrMagnitude > 0)
				tm.rotation = Quaternion.RotateTowards(tm.rotation, Quaternion.LookRotation(dir), turnSpeed * Time.deltaTime);
			tm.position += tm.forward * speed * Time.deltaTime;
		}

		#endregion
	}
}
