/*
 * Gives a spent casing a random push along its right axis when enabled, then after lifeTime
 * seconds returns its parent object to the pool or destroys it.
 */
using System;
using UnityEngine;

namespace BlackTheFall {
	public class BulletCasing : MonoBehaviour {
		
		public float lifeTime = 0.3f;
		
		float spawnTime = 0.0f;
		
		void OnEnable() {
			var body = this.GetComponent<Rigidbody>();
			// The int overload of Random.Range excludes the maximum, so the push speed is 1 or 2.
			var ejectionVel = UnityEngine.Random.Range(1, 3);
			body.velocity = transform.right * ejectionVel;
			
			spawnTime = Time.time;
		}
		
		void Update() {
			if(Time.time > spawnTime + lifeTime) {
				// Destroy root object
				if(!PrefabPoolManager.Release(transform.parent.gameObject)) {
					GameObject.Destroy(transform.parent.gameObject);
				}
			}
		}
	}
}
