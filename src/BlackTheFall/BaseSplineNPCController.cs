/*
 * Base for NPCs that move along a spline. SpawnNPC places the character at a given distance on its
 * spline, drops it onto the ground found by a downward raycast, and seeds the spline tracking
 * arrays. It then revives the character unless the death effect reports it destroyed, and
 * registers it with the NPC manager. Selection state is mirrored onto a separate volume's layer
 * and its DesignatorTarget component.
 */
using UnityEngine;
using UnityEngine.AI;

namespace BlackTheFall
{
	public abstract class BaseSplineNPCController : SplineCharController
	{
		
		public GameObject selectVolume;

		private NavMeshAgent navigationAgent;

		protected BaseSplineNPCController ()
		{

		}

		protected override void Awake ()
		{
			base.Awake ();
		}

		public void SpawnNPC (SpawnInfoData spawnData, int selectID = 0)
		{
			ResetCharState (false);
			_currentSpline = spawnData.Spline;
			transform.localPosition = new Vector3 (0, 0, 0);
			// Converts distance to a normalized spline parameter, e.g. distance 5 on a spline of
			// length 20 gives 0.25.
			float pos = spawnData.Distance / _currentSpline.Length;
			Vector3 posOnSplineIni = _currentSpline.GetPositionOnSpline (pos);
			Quaternion rotOnSpline = _currentSpline.GetOrientationOnSpline (pos);
			_charPos = new Vector3 (posOnSplineIni.x, spawnData.Height, posOnSplineIni.z);
			// The ray starts one unit above the spawn point and points straight down to find the
			// ground.
			Ray ray = new Ray (_charPos + Vector3.up, -Vector3.up);
			// The mask starts from every layer except Ignore Raycast, then drops the character
			// non-collidable layers, NPC and Pet, so the ray cannot land on other characters.
			int exclude_layers_mask = ~(Physics.IgnoreRaycastLayer);
			// exclude characters layers by name
			exclude_layers_mask &= ~(Utils.GetCharNonCollidableLayersMask ());
			exclude_layers_mask &= ~(1 << LayerMask.NameToLayer ("NPC"));
			exclude_layers_mask &= ~(1 << LayerMask.NameToLayer ("Pet"));
			RaycastHit hit = Utils.GetIntersectionPointRay (ray, 
                exclude_layers_mask, true, Mathf.Infinity, false, 16711680);
			// Places the character above the hit point by the falling ground check height.
			_MoveCharacter (hit.point + Vector3.up * c_fallingGroundCheckHeight);
			OnSetDistanceOnSpline (spawnData.Distance, _charPos);
			// Seeds slot 0 of the tracking arrays with the spawn spline, distance and parameter,
			// replacing values left from earlier use.
			_prevDistanceOnSplineSpline [0] = _currentSpline;
			_closestDistanceOnSpline [0] = spawnData.Distance;
			_prevPosOnSpline [0] = pos;
			_RotateCharacter (GetCorrectedRotOnSpline (rotOnSpline));
			_ComputeCurrentUnderPlatform ();
			
			bool destroyed = false;
			if (deathEffect) {
				destroyed = deathEffect.ActivateEffect (ANIM_DEATH.ALIVE, new Vector3 (0f, 0f, 0f));
			}
			// Ragdoll is turned off and animation resumed only when the death effect did not
			// report the object destroyed.
			if (!destroyed) {
				EnableRagdoll (false);
				animator.speed = 1;
			}

			SelectID = selectID;

			NPCManager.Instance.RegisterNPC (this);
		}

		//Evento cuando llega al final de spline
		private void OnArriveToSplineEvent (CommonCharController controller)
		{
			if (controller == this) {
				_use = false;
			}
		}

		public int SelectID { get; private set; }

		public void SetSelectable (bool value)
		{
			// A selectable NPC's volume sits on the designator targets layer, otherwise on the ignored one.
			if (selectVolume) {
				selectVolume.layer = LayerMask.NameToLayer (value ? "DesignatorTargets" : "DesignatorIgnore");
			}
		}

		protected override void OnSelected (bool selected)
		{
			DesignatorTarget designTarget = selectVolume.GetComponent< DesignatorTarget > ();
			if (designTarget) {
				if (selected) {
					designTarget.Select (true);
				} else {
					designTarget.Deselect ();
				}
			}
			// A selected NPC moves to the ignored layer, so it cannot be picked again until it is
			// deselected.
			SetSelectable (!selected);
		}

		public override void OnDenied ()
		{
			DesignatorTarget designTarget = selectVolume.GetComponent< DesignatorTarget > ();
			if (designTarget) {
				designTarget.Denied ();
			}
		}

		/// <summary>
		/// Looks up the NavMeshAgent on first access and caches it.
		/// </summary>
		public NavMeshAgent NavigationAgent {
			get {
				if (navigationAgent == null) {
					navigationAgent = GetComponent< NavMeshAgent >();
				}
				return navigationAgent;
			}
		}

	}
}
