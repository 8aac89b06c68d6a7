/*
 * Moves Object at constant speed in the direction toward Target's position at start. In dynamic
 * mode, the motion is handed to a DynamicMoveTo component that is added or reused on the object,
 * and Stop destroys that component. Otherwise this node moves the transform itself, in Update or
 * FixedUpdate depending on fixedUpdate.
 */
using UnityEngine;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Move Speed", "Transform", "0.5 0.7 1")]
    public class MoveWithSpeedNode : Node
    {
        [InputCommandPort("Start", "OnStartMove")]
        private CommandPort start;
        [InputCommandPort("Stop", "OnStopMove")]
        private CommandPort stop;
        [InputDataPort("Object")]
        private GameObjectPort obj;
        [InputDataPort("Target")]
        private GameObjectPort target;
		
		public float speed;
		public bool dynamic;

		bool _moving = false;

		Vector3 _dir;
		public bool fixedUpdate;


        public MoveWithSpeedNode()
        {
		}


		protected override void _Reset()
		{
			OnStopMove();
		}


        void OnStartMove()
        {
			// The direction is computed once and normalized, so speed is in units per second.
			_dir = (target.Value.transform.position - obj.Value.transform.position).normalized;
			if (dynamic) {
				var move = obj.Value.GetComponent<DynamicMoveTo>();
				if (move == null) {
					move = obj.Value.AddComponent<DynamicMoveTo>();
				}
                move.speed = speed;
                move.direction = _dir;
                move.fixedUpdate = fixedUpdate;
			}
			else {
				_moving = true;
			}
        }


        void OnStopMove()
        {
			if (dynamic) {
				var move = obj.Value.GetComponent<DynamicMoveTo>();
				if (move) {
					// Destroying the component ends a dynamic move; if there is none, Stop does
					// nothing.
					GameObject.Destroy(move);
				}
			}
			else {
				_moving = false;
			}
        }


        void Update()
        {
			if (fixedUpdate) {
				return;
			}

			if (_moving)
			{
				// For example, speed 2 at 60 frames per second moves about 0.033 units per frame.
				obj.Value.transform.position += _dir*speed*Time.smoothDeltaTime;
			}
        }


		void FixedUpdate()
		{
			if (!fixedUpdate) {
				return;
			}

			if (_moving)
			{
				obj.Value.transform.position += _dir*speed*Time.fixedDeltaTime;
			}
		}
    }
}
