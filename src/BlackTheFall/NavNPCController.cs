/*
 * Places a non-player character on the ground when it spawns, and handles how it shows up as a
 * selectable target. Spawn casts a ray straight down that skips the NPC, Pet and non-collidable
 * layers. It moves the character to the hit point, registers the platform it hit, and resets its
 * ragdoll or death effect. Selection switches selectVolume between the "DesignatorTargets" and
 * "DesignatorIgnore" layers and forwards the state to its DesignatorTarget component.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class NavNPCController : NavCharController
	{
		public enum NPC_TYPE
		{
			UNKNOWN = 0,
			GUARD = 1,
			WORKER = 2,
			SENTINEL = 3,
			PET = 4
		};
		public NPC_TYPE npcType;

		public GameObject selectVolume;

		public int SelectID { get; private set; }

		#region Initialization

		/// <summary>
		/// Only layer 0 is listed as non-synced, and the run speed increase is set to zero.
		/// </summary>
		protected override void SetupPerCharTypeConsts()
		{
			_nonSyncedLayers = new int[] { 0 };
			c_runAnimatorSpeedIncrease = 0f;
			c_horizSpeedSmoothBasedOnAnimatorSpeed = 25.0f;
		}

		void Start()
		{
			// Spawns as soon as the scene starts, so the character is placed without any outside
			// call.
			Spawn();
		}

		public override void Spawn()
		{
			ResetCharState(false);
			_charPos = _transform.position;

			// We need to see where the ground is because we need some info from the raycast later
			Ray rayDown = new Ray (_charPos + Vector3.up, -Vector3.up);
			// Exclude some layers
			int mask = Physics.DefaultRaycastLayers;
			// These masks keep the downward ray from hitting this or other NPCs and pets, so it
			// stops on the ground below.
			mask &= ~Utils.GetCharNonCollidableLayersMask();
			mask &= ~(1<<LayerMask.NameToLayer("NPC"));
			mask &= ~(1<<LayerMask.NameToLayer("Pet"));
			// Now do the raycast 
			RaycastHit hitInfo = Utils.GetIntersectionPointRay(rayDown, mask, true, Mathf.Infinity, false, 0xff0000);
			
			// The character is moved only when the hit distance is zero or more; otherwise it
			// keeps its current position.
			if (hitInfo.distance >= 0f) 
			{
				_MoveCharacter(hitInfo.point + Vector3.up * c_fallingGroundCheckHeight);
			}
			
			_RotateCharacter(transform.rotation);
			
			// The calls above work on the cached position and rotation, so the transform is
			// updated from them here.
			_transform.position = _charPos;
			_transform.rotation = _charRotation;

			_SetCurrentPlatform(hitInfo);

			bool deathEffectTriggered = false;
			if(deathEffect)
			{
				deathEffectTriggered = deathEffect.ActivateEffect(ANIM_DEATH.ALIVE, new Vector3(0.0f, 0.0f, 0.0f));
			}
			// The ragdoll is turned off and animator speed reset only when no death effect was
			// activated.
			if(!deathEffectTriggered)
			{
				EnableRagdoll(false);
				
				animator.speed = 1f;
			}

		}

		#endregion

		#region Custom Methods

		public void SetSelectable(bool value)
		{
			if(selectVolume)
			{
				if(value)
					selectVolume.layer = LayerMask.NameToLayer("DesignatorTargets");
				else 
					selectVolume.layer = LayerMask.NameToLayer("DesignatorIgnore");
			}
		}

		protected override void OnSelected(bool selected)
		{
			DesignatorTarget target = selectVolume.GetComponent<DesignatorTarget>();
			
			if(target)
			{
				if(selected)
					target.Select(true);
				else 
					target.Deselect();
			}

			// A selected NPC is moved to the ignore layer so it can't be picked again until it is
			// deselected.
			SetSelectable(!selected);
		}

		public override void OnDenied()
		{
			DesignatorTarget target = selectVolume.GetComponent<DesignatorTarget>();
			
			if(target)
			{
				target.Denied();
			}
		}

		public override bool ValidateTarget(DesignatorTarget target)
		{

			// A target with only an interaction site is rejected; it must have a trigger with no
			// character already using it.
			if(target.interactionSite != null || target.interactionTrigger != null)
			{
				if(target.interactionTrigger == null)
					return false;
				else if(target.interactionTrigger.InteractingCharacter == null)
					return true;
				else return false;
			}

			return false;
		}

		#endregion
	}
}
