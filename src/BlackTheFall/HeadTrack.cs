/*
 * Each physics step reads this object's position and writes it back unchanged.
 */
using UnityEngine;

namespace BlackTheFall {
    public class HeadTrack : MonoBehaviour {
        public GameObject head;

        void FixedUpdate() {
			Vector3 tempPos = transform.position;
			transform.position = tempPos;
		}
    }
}
