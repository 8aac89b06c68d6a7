/*
 * Raises a static event when the player enters or leaves this zone, passing the zone's first child
 * transforms as close and far match targets on entry.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class WallZoneCollider : CollideZone
	{
		
		public delegate void WallZoneEvent (TRIGGER_TYPE trigger, Transform blackRootMatchTargetClose, Transform blackRootMatchTargetFar);
        public static event WallZoneEvent WallZoneEventHandler;

		protected override void Start ()
		{
			base.Start ();
		}

		protected override void Update ()
		{
		}

		void OnTriggerEnter (Collider other)
		{
			if (other.CompareTag ("Player")) {
				blackRootMatchTargetClose = null;
				blackRootMatchTargetFar = null;
				// GetComponentsInChildren includes this transform at index 0, so index 1 is the
				// first child. The zone needs at least one child.
				Transform[] targets = transform.GetComponentsInChildren<Transform> ();
                GameObject closeTarget = targets[1].gameObject;
                blackRootMatchTargetClose = closeTarget.transform;
                if (targets.Length > 2) {
                    GameObject farTarget = targets[2].gameObject;
                    blackRootMatchTargetFar = farTarget.transform;
                } else {
                    blackRootMatchTargetFar = null;
                }
                // Subscribers receive a null far target when only one child exists; on exit both
                // targets are null.
                if (WallZoneEventHandler != null)
                    WallZoneEventHandler(TRIGGER_TYPE.TRIGGER_ENTER, blackRootMatchTargetClose, blackRootMatchTargetFar);
			}
		}
		
		void OnTriggerExit (Collider other)
		{
			if (other.CompareTag ("Player"))
				if (WallZoneEventHandler != null)
                    WallZoneEventHandler(TRIGGER_TYPE.TRIGGER_EXIT, null, null);
		}
	}
}
