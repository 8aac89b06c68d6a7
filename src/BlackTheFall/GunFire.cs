/*
 * Turns a turret toward a predicted intercept point on a target and, while isFiring is set, spawns
 * projectiles at a fixed rate within a random cone. Each Update estimates the target's velocity
 * from its movement since the last frame, solves for when a bullet at a fixed muzzle speed would
 * meet it, and slerps toward that lead point. Start must run first: it seeds the last target
 * position and creates the one impact particle system that OnBulletHit reuses for every hit.
 */
using System;
using UnityEngine;
using System.Collections;

namespace BlackTheFall {

	public class GunFire : MonoBehaviour {
		
		public GameObject projectile;
		
		public GameObject target;
		
		public GameObject impactFx;
		
		public float followSpeed = 5.0f;
		public float leadScale = 2.0f;
		public float rate = 12.0f;
		public float coneAngle = 1.0f;
		
		public bool isFiring = false;
		
		Vector3 _lastTargetPos = new Vector3();
		Vector3 _targetVelocity = new Vector3();
		float _lastFireTime = -1.0f;
		
		ParticleSystem _impactPsys;
		
		// Use this for initialization
		void Start () {
			_lastTargetPos = target.transform.position;
			_targetVelocity = Vector3.zero;
			
			var tempFx = (GameObject)GameObject.Instantiate(impactFx);
			_impactPsys = tempFx.GetComponent<ParticleSystem>();
			_impactPsys.Stop();
		}
		
		// Update is called once per frame
		void Update () {
			var aimAtPos = target.transform.position;
			var delta = aimAtPos - this.transform.position;
			// Velocity comes from this frame's displacement, e.g. a move of 0.5 units in 0.02 s
			// gives 25 units/s.
			_targetVelocity = (aimAtPos - _lastTargetPos) / Time.deltaTime;
			_lastTargetPos = target.transform.position;
			
			var vr = _targetVelocity;
			var muzzleV = 80.0f;
			var d = this.AimAhead(delta, vr, muzzleV);
			if(d > 0) {
				// leadScale stretches the lead: with d = 0.2 s, vr = (10,0,0) and leadScale 2, the
				// aim point is 4 units ahead of the target.
				var tweakedPos = target.transform.position + leadScale*d*vr;
				var tweakLookRotation = Quaternion.LookRotation( (tweakedPos - transform.position).normalized );
				transform.rotation = Quaternion.Slerp(transform.rotation, tweakLookRotation, followSpeed * Time.deltaTime);
			}
			
			// Fires at most once per frame, so with rate 12 shots are at least 1/12 ≈ 0.083 s
			// apart, and a rate above the frame rate is capped by it.
			if(isFiring && Time.time > _lastFireTime + (1.0f/rate)) {
				Fire();
			}
		}
		
		/// <summary>
		/// Solves |delta + vr·t| = muzzleV·t for t, i.e. (vr·vr − v²)t² + 2(vr·delta)t +
		/// delta·delta = 0, and returns a root written as 2c/(√disc − b).
		/// </summary>
		protected float AimAhead(Vector3 delta, Vector3 vr, float muzzleV) {
			var a = Vector3.Dot(vr, vr) - muzzleV * muzzleV;
			var b = 2 * Vector3.Dot(vr, delta);
			var c = Vector3.Dot(delta, delta);
				
			var vb = b*b - 4*a*c;
			if(vb > 0) {
				var d = 2*c / (Mathf.Sqrt(vb)-b);
				return d;
			} 
			// A discriminant of zero or less means no usable intercept; Update treats −1 as no
			// lead and keeps the current rotation.
			return -1.0f;
		}
		
		void Fire() {
			// Random pitch and yaw offsets in degrees, each within ±coneAngle, applied on top of
			// the current aim.
			var vx = UnityEngine.Random.Range(-coneAngle, coneAngle);
			var vy = UnityEngine.Random.Range(-coneAngle, coneAngle);
			var fireRotation = Quaternion.Euler(vx, vy, 0);
			GameObject.Instantiate(projectile, transform.position, transform.rotation * fireRotation);
			_lastFireTime = Time.time;
		}
		
		public void OnBulletHit(Collider collider, Vector3 pos) {
			StartCoroutine(BulletHit(pos));
		}
		
		/// <summary>
		/// Moves the shared particle system to the hit and plays it for 0.2 s; overlapping hits
		/// relocate the same system rather than spawning new ones.
		/// </summary>
		IEnumerator BulletHit(Vector3 pos) {
			_impactPsys.transform.position = pos;
			_impactPsys.Play();
			yield return new WaitForSeconds(0.2f);
			_impactPsys.Stop();
		}
	}
}
