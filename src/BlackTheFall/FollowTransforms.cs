/*
 * Each LateUpdate puts this object on the top of a collider's bounds, at the x and z of another
 * transform. With only the collider set, it keeps its own x and z. With only the transform set, it
 * copies that transform's whole position.
 */
using UnityEngine;

namespace BlackTheFall {
	public class FollowTransforms : MonoBehaviour {
		public Transform followHorizontal;
		public Collider followHeightSurface;

		void LateUpdate() {
			if(followHeightSurface && followHorizontal) {
				transform.position = new Vector3(followHorizontal.position.x, followHeightSurface.bounds.max.y, followHorizontal.position.z);
			}
			else if(followHeightSurface) {
				transform.position = new Vector3(transform.position.x, followHeightSurface.bounds.max.y, transform.position.z);
			}
			else if(followHorizontal) {
				transform.position = followHorizontal.position;
			}
		}
	}
}
