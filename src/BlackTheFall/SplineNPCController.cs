using UnityEngine;

namespace BlackTheFall
{
	public class SplineNPCController : BaseSplineNPCController
	{
		protected override void SetupPerCharTypeConsts ()
		{
			// As the other NPCs: only animator layer 0 is non-synced and runs get no animator speed boost.
			_nonSyncedLayers = new int[] { 0 };
			c_runAnimatorSpeedIncrease = 0;
			c_horizSpeedSmoothBasedOnAnimatorSpeed = 25;
		}

		// Spawners place the NPC with SpawnNPC; a reset (which sets its place first) or a reactivation spawns
		// it where it stands: on its spline, over the ground below, alive.
		public override void Spawn ()
		{
			ResetCharState (false);
			OnSetDistanceOnSpline (CharDistanceOnSpline, _charPos);
			ResetSplinePosition (_charPos.y);
			if (!deathEffect || !deathEffect.ActivateEffect (ANIM_DEATH.ALIVE, Vector3.zero)) {
				EnableRagdoll (false);
				animator.speed = 1;
			}
		}
	}
}
