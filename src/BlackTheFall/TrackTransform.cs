/*
 * Each frame places this object trackDistance units along the tracked transform's forward axis,
 * and does nothing while no target is assigned.
 */
using UnityEngine;

namespace BlackTheFall {

	public class TrackTransform : MonoBehaviour {
		
		public Transform trackObject;
		public float trackDistance;
		
		void Update() {
			if (trackObject) {
				transform.position = trackObject.position + (trackObject.forward * trackDistance);
			}
		}
	}
}
