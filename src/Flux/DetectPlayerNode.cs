/*
 * While the player is inside the assigned trigger, casts rays each physics step from the source
 * object toward the player's head and chest, and reports changes between seen and unseen through
 * Detected and Hidden. Enable subscribes to the trigger's enter, stay and exit events, which only
 * set the tracking flag; disable and reset unsubscribe and clear both flags. A grace period,
 * looseTime, keeps the player counted as seen shortly after the last hit, so brief occlusion does
 * not fire Hidden.
 */
using UnityEngine;
using BlackTheFall;
using System;

namespace Flux
{
	[NodeDescription("Detect player","Events","1 0.84 0.62")]
    [AddComponentMenu("")]
    public class DetectPlayerNode : Node
    {
        [InputCommandPort("Enable", "OnEnableDetect")]
        private CommandPort		enable;
        [InputCommandPort("Disable", "OnDisableDetect")]
        private CommandPort		disable;

        [OutputCommandPort("Detected")]
        private CommandPort		detected;
		[OutputCommandPort("Hidden")]
        private CommandPort		hidden;

		public GenericTrigger	trigger;
		public GameObject		source;

		private GameObject		_player;
		private GameObject		_playerHead;
		private GameObject		_playerChest;
		private CommonCharController			_playerController;
		/// <summary>
		/// Set by the trigger callbacks; FixedUpdate casts rays only while this is true.
		/// </summary>
		private bool			_trackingPlayer;
		/// <summary>
		/// Last state reported through an output; an output fires only when the new state differs
		/// from this.
		/// </summary>
		private bool			_playerDetected;
		/// <summary>
		/// Time.time of the last successful ray, the base for the looseTime grace.
		/// </summary>
		private float			_playerLastSeenTime;

		/// <summary>
		/// Seconds after the last hit during which the player still counts as seen.
		/// </summary>
		public float			looseTime = 0.1f;

		protected override void _Reset()
		{
			_playerLastSeenTime = 0;
			OnDisableDetect();
		}

        protected override void _Init()
		{
			// Init throws when no object is tagged Player, so the node cannot start without a
			// player in the scene.
			_player = GameObject.FindWithTag("Player");
			if(_player == null)
				throw new Exception("TheEye control node could not find the player or the player head configured!");
			// Head and chest are found by fixed bone paths under the player object.
			_playerHead = _player.transform.Find("black_Bip01/black_Bip01 Pelvis/black_Bip01 Spine/black_Bip01 Spine1/black_Bip01 Neck/black_Bip01 Head").gameObject;
			_playerChest = _player.transform.Find("black_Bip01/black_Bip01 Pelvis/black_Bip01 Spine/black_Bip01 Spine1").gameObject;
			if(_player == null || _playerHead == null)
				throw new Exception("TheEye control node could not find the player or the player head configured!");

			_playerController = _player.GetComponent<CommonCharController>();
			if(_playerController == null)
				throw new Exception("Could not find the CommonCharController component on supplied player object!");
			_playerLastSeenTime = 0.0f;
			_playerDetected = false;
		}

		private void OnObjectEnter(GameObject obj)
		{
			if(obj.CompareTag("PlayerTrigger"))
			{
				_trackingPlayer = true;
			}
		}

		private void OnObjectStay(GameObject obj)
		{
			if(obj.CompareTag("PlayerTrigger"))
			{
				// Stay also sets tracking, so a player already inside when detection is enabled is
				// picked up on the next stay event.
				if(!_trackingPlayer)
					_trackingPlayer = true;
			}
		}

		private void OnObjectExit(GameObject obj)
		{
			if(obj.CompareTag("PlayerTrigger"))
			{
				_trackingPlayer = false;
			}
		}

		/// <summary>
		/// Each enable removes old handlers before adding them, so two enables in a row
		/// subscribe once.
		/// </summary>
		private void OnEnableDetect()
		{
			if(trigger != null)
			{
				trigger.OnObjectEnterHandler -= OnObjectEnter;
				trigger.OnObjectStayHandler -= OnObjectStay;
				trigger.OnObjectExitHandler -= OnObjectExit;
				trigger.OnObjectEnterHandler += OnObjectEnter;
				trigger.OnObjectStayHandler += OnObjectStay;
				trigger.OnObjectExitHandler += OnObjectExit;
			}
		}

		private void OnDisableDetect()
		{
			// Clearing the reported state means the first detection after re-enabling fires
			// Detected again.
			_playerDetected = false;
			_trackingPlayer = false;
			if(trigger != null)
			{
				trigger.OnObjectEnterHandler -= OnObjectEnter;
				trigger.OnObjectStayHandler -= OnObjectStay;
				trigger.OnObjectExitHandler -= OnObjectExit;
			}
		}

		private bool _DetectPlayer()
		{
			bool retValue = false;
			int	layerMask;
			// Only the Occluders and Player layers can be hit; everything else is ignored by both
			// rays.
			layerMask = ((1 << LayerMask.NameToLayer("Occluders")) | (1 << LayerMask.NameToLayer("Player")));

			RaycastHit hit;
			int	hitCount = 0;
			Vector3 dir = _playerHead.transform.position - source.transform.position;
			// Ray length is twice the distance to the bone, so it reaches the player; the first
			// hit counts only if its closest CommonCharController is tagged Player, so an occluder
			// in between blocks it.
			if(Physics.Raycast(source.transform.position, dir, out hit, 2.0f * dir.magnitude, layerMask))
			{
				CommonCharController controller = BlackTheFall.Utils.GetClosestParentWithComponent<CommonCharController>(hit.transform);
				if (controller && controller.gameObject.CompareTag("Player"))
				{
					hitCount++;
				}
			}
			dir = _playerChest.transform.position - source.transform.position;
			if (Physics.Raycast(source.transform.position, dir, out hit, 2.0f * dir.magnitude, layerMask))
			{
				CommonCharController controller = BlackTheFall.Utils.GetClosestParentWithComponent<CommonCharController>(hit.transform);
				if (controller && controller.gameObject.CompareTag("Player"))
				{
					hitCount++;
				}
			}
			// Either ray hitting is enough to count as seen and refresh the last-seen time.
			if(hitCount >= 1)
			{
				retValue = true;
				_playerLastSeenTime = Time.time;
			}
			return retValue;
		}

		private void FixedUpdate()
		{
			if (_trackingPlayer)
			{
				bool playerIsSeen = _DetectPlayer();
				if (!playerIsSeen)
				{
					// Example: looseTime 0.1 and last seen at 5.00; a miss at 5.06 still counts as
					// seen, a miss at 5.12 does not.
					if(Time.time - _playerLastSeenTime < looseTime)
						playerIsSeen = true;
				}

				if (_playerDetected != playerIsSeen)
				{
					_playerDetected = playerIsSeen;
					if (_playerDetected)
					{
						detected.Activate();
						Debug.Log("Detected!");
					}
					else
					{
						hidden.Activate();
						Debug.Log("Hidden!");
					}
				}
			}
		}
	}
}
