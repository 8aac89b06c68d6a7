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
			// spawned earlier are cleared from the list and re-added, and each re-add randomizes
			// scale again.
			Stage = CAPITALISM_STAGE.START;
            
            _playerPlane = new Plane();
		}

		protected void _GatherCapitalists()
		{
			if (_capitalists == null)
				return;
			
			_capitalists.Clear();

			if (!crowd)
				return;
			
			Transform[] transforms = crowd.GetComponentsInChildren<Transform>(false);
			
			foreach (Transform tm in transforms)
			{
				Capitalist cap = tm.GetComponent<Capitalist>();
				if (cap)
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
		}

        void _ProcessCapitalist(Capitalist cap, ref bool checkFall)
        {
        }

		#endregion
	}
}
