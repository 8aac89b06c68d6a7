/*
 * Moves a pooled bullet by rigidbody velocity and detects hits two ways: a trigger check against
 * character triggers and a per-physics-step raycast against scenery layers. A raycast hit stops
 * the body and sets _hitRegistered, and the following FixedUpdate processes it: subscribers to
 * BulletHitEventHandler are notified, a surface sound may play, and the bullet either reflects and
 * continues or is released. Update releases the bullet when lifeTime or its distance budget runs
 * out. OnEnable resets per-shot state so pooled instances start fresh, and releasing clears all
 * event subscribers.
 */
using System;
using UnityEngine;

namespace BlackTheFall {

	public class Projectile : MonoBehaviour {

	    public float speed = 30.0f, distance = 1000.0f;
	    public float lifeTime = 0.5f;
		public float aoe = 0.0f;
		public float hitSoundProbability = 10;
		
		public GameObject soundSourcePrefab;
		
		public delegate void BulletHitEvent(Projectile projectile, Collider collider, CommonCharController character, SurfaceProperties surfProp, Vector3 pos, Vector3 dir, Vector3 normal);
		public event BulletHitEvent BulletHitEventHandler;
			
		float          spawnTime = 0.0f;
		/// <summary>
		/// Shared by all projectiles and built on the first enable; zero marks it as not built yet.
		/// </summary>
		private static int    _layerMask = 0;
		float          dist = 0.0f;
		private float  _speed = 0.0f;
		Rigidbody      _rigidbody;
	    private Vector3 _hitPoint;
	    private Vector3 _hitNormal;
		
		RaycastHit _hit;
		bool _hitRegistered = false;
		Transform _transform;
		
		void Awake() {
			_transform = transform;
		}

	    void OnEnable() {
	        if (_rigidbody == null)
	            _rigidbody = GetComponent<Rigidbody>();

			if (_layerMask == 0) {
				_layerMask = 1 << LayerMask.NameToLayer("Default") | 1 << LayerMask.NameToLayer("Props") | 1 << LayerMask.NameToLayer("Floor") | 1 << LayerMask.NameToLayer("Occluders") | 1 << LayerMask.NameToLayer("BreakableObjects");
			}

	        // Int overload: the offset is −10 to 9, so with the default speed of 30 each shot
	        // flies at 20 to 39.
	        _speed = speed + UnityEngine.Random.Range(-10, 10);
	        _rigidbody.velocity = _transform.forward * _speed;

	        spawnTime = Time.time;
	        dist = distance;
			_hitRegistered = false;
	    }

	    void OnTriggerEnter(Collider other) {
			if (other.CompareTag ("PlayerTrigger") || other.CompareTag("NPCTrigger")) {
				CommonCharController character = null;
				PlayerTrigger trigger = other.GetComponent<PlayerTrigger>();
				if(trigger) {
					character = trigger.controller;
					
					// Dead characters absorb nothing; the bullet keeps flying.
					if(character.IsDead()) {
						return;
					}

					// because raycast doesn't hit workers
					NavNPCController npc = character as NavNPCController;
					// Only workers and non-NPC characters are handled on this path; other NPC
					// types return and leave the bullet alive.
					if(npc && npc.npcType != NavNPCController.NPC_TYPE.WORKER) {
						return;
					}
					
					Vector3 hitDirection = _transform.forward;
	                // Backs the hit point up by one physics step of travel along the flight
	                // direction, approximating where the bullet entered.
	                _hitPoint = _rigidbody.position - hitDirection * Time.fixedDeltaTime * _speed;
	                _hitNormal = -hitDirection;
					
					// Character hits pass the character and no surface properties; raycast hits in
					// _ProcessHit pass the reverse.
					if (BulletHitEventHandler != null)
	                    BulletHitEventHandler(this, other, character, null, _hitPoint, hitDirection, _hitNormal);
					
					// The handler is cleared on this path too, as in ReleaseBullet.
					BulletHitEventHandler = null;
					if(!PrefabPoolManager.Release(gameObject)) {
						GameObject.Destroy (gameObject);
					}
				}
			}
	    }

	    void FixedUpdate() {
			if(!_hitRegistered) {
				// Inside FixedUpdate, Time.deltaTime is the fixed step, so the ray covers only
				// this step's travel; this local hides the dist field.
				float dist = Time.deltaTime * _speed;
				if (Physics.Raycast(_transform.position, _transform.forward, out _hit, dist, _layerMask)) {
					_hitRegistered = true;
					// Stopping the body holds the bullet short of the surface until the next step
					// processes the stored _hit.
					_rigidbody.velocity = Vector3.zero;
				}
			} else {
				_ProcessHit();
			}
	    }
		
		private void PlayAudioClip(Vector3 position, AudioClip clip) {
			GameObject soundSource = PrefabPoolManager.InstantiateTimed(soundSourcePrefab, position, Quaternion.identity, clip.length);
			AudioSource audioSource = soundSource.GetComponent<AudioSource>();
			audioSource.clip = clip;
			audioSource.loop = false;
			audioSource.Play();
		}

	    void Update() {
	        // Uses the base speed rather than the randomized _speed, so the distance budget
	        // shrinks at the same rate for every shot.
	        dist -= speed * Time.deltaTime;
	        if (Time.time > spawnTime + lifeTime ||
	            dist < 0.0f)
	        {
				ReleaseBullet();
	        }
	    }
		
		void ReleaseBullet() {
			BulletHitEventHandler = null;
			if(!PrefabPoolManager.Release(gameObject)) {
				GameObject.Destroy (gameObject);
			}
		}
		
		void _ProcessHit() {
			SurfaceProperties surfProp = SurfaceProperties.GetComponent(_hit.collider.gameObject);
			
			if (BulletHitEventHandler != null)
				BulletHitEventHandler(this, _hit.collider, null, surfProp, _hit.point, _transform.forward, _hit.normal);

			// hitSoundProbability is a percentage: Range(0, 100) yields 0 to 99, so a value of 10
			// plays a sound for 10 of those 100 outcomes.
			if(surfProp && soundSourcePrefab && surfProp.soundSet && UnityEngine.Random.Range(0, 100) < hitSoundProbability) {
				PlayAudioClip(_hit.point, surfProp.soundSet.GetNextClip());
			}

			if(surfProp && surfProp.reflectBullets) {
				// reflect ray
				var dir = Vector3.Reflect(_transform.forward, _hit.normal);
				_transform.forward = dir;
				// Offsetting 0.001 along the normal starts the bullet just outside the surface for
				// the next raycast.
				_transform.position = _hit.point + _hit.normal*0.001f;
				// _hitRegistered is cleared, so the next FixedUpdate raycasts along the new direction.
				_hitRegistered = false;
				_rigidbody.velocity = _transform.forward * _speed;
				_rigidbody.angularVelocity = Vector3.zero;
			} else {
				// Non-reflecting surfaces end the bullet; an ObjectFragment is first given the
				// impact point, direction and normal.
				var bf = _hit.collider.GetComponent<ObjectFragment>();
				if(bf) {
					bf.RegisterImpact(_hit.point, _transform.forward, _hit.normal);
				}
				
				ReleaseBullet();
			}
		}
	}
}
