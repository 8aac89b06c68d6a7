/*
 * Flux node that runs a turret. Shoot deploys it through the animator, or starts at once when
 * animate is off. Each LateUpdate then leads the moving target, fires bursts of pooled projectiles
 * at up to rate shots per second, and heats the barrel until heatUpTime, after which it cools for
 * cooldownTime and starts firing again. Stop cools the barrel and folds or idles the turret.
 * Bullet hits come back through OnBulletHit, which plays impact effects and kills a struck
 * character or, for area shots, the player. _Init must run first because it caches the transforms,
 * effects and projectile speed that everything else reads.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Flux;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Turret", "Actors", "1 0.62 0.226")]
	public class TurretNode : Node
	{
		/// <summary>
		/// Turret phases: DEPLOY and FOLD wait on animator states, and SHOOT and COOLDOWN alternate
		/// until Stop; LateUpdate does nothing in IDLE.
		/// </summary>
		private enum TURRET_STATES
		{
			IDLE,
			DEPLOY,
			SHOOT,
			FOLD,
			COOLDOWN
		}
		
		[InputCommandPort("Shoot", "OnShoot")]
		CommandPort shoot;
		
		[InputCommandPort("Stop", "OnStop")]
		CommandPort stop;
		
		[InputDataPort("Target", "")]
		GameObjectPort target;
		
		[InputDataPort("Track", "")]
		DataPort<bool> track;
		
		[OutputCommandPort("Fire")]
		CommandPort fire;
		
		[OutputCommandPort("Cool")]
		CommandPort cooldown;

        [InputDataPort("FolowSpeed", "OnParam")]
        DataPort<float> inFollowSpeed;

		public float deploySpeed = 0.5f;
		public float followSpeed = 5f;
		public float leadScale = 2f;
		public float rate = 12f;
		public float coneAngle = 1f;
		public float burstTime = 1f;
		public float burstWait = 0.2f;
		public float recoilDistance;
		public int heatUpTime = 4;
		public int cooldownTime = 1;
		public bool animate = true;
		
		public Animator turretAnimator;
		public GameObject turretGun;
		public GameObject gunBarrel;
		public GameObject turretMuzzle;
		public GameObject turretMuzzleFx;
		public GameObject projectile;
		public GameObject impactFx;
		public GameObject bulletCasing;
		public GameObject bulletEject;
		public Light muzzleFlash;
		public float keepImpactFx;
		public GameObject heatUpFx;
		
		float _fireTime = -1f;
		float _lastFireTime = -1f;
		float _burstStart = -1f;
		float _burstWaitStart = -1f;
		float _cooldownStartTime = -1f;
		
		Transform _turretGunTransform;
		Transform _gunBarrelTransform;
		Transform _turretMuzzleTransform;
		Transform _turretMuzzleFxTransform;
		Transform _targetTransform;
		/// <summary>
		/// Burst length is jittered by ±0.2 s once per Shoot or deploy; the pause after each burst
		/// is jittered by ±0.1 s every time a burst ends.
		/// </summary>
		float _burstRandomTime;
		float _burstRandomWait;
		
		bool _isFiring;
		
		Vector3 _lastTargetPos;
		Vector3 _targetVelocity;
		
		ParticleSystem _impactPsys;
		ParticleSystem _muzzlePsys;
		
		float _projectileSpeed;

		MaterialPropertyBlock _materialProps;
		const string _cBarrelColorName = "_EmissionColor";
		Renderer _barrelRenderer;
		ParticleSystem _heatupPfx;
		float _heatFactor;
		Vector3 _barrelPos;
		Vector3 _barrelRecoilPos;
		Coroutine _recoilCoroutine;
		TURRET_STATES _state;
		
		/// <summary>
		/// Holds one instantiated particle system per surface impact prefab, reused for every later
		/// hit on that surface type.
		/// </summary>
		Dictionary<GameObject, ParticleSystem> _hitFxDictionary;
		
		private void OnParam() {
			followSpeed = inFollowSpeed.Value;
		}

		protected override void _Reset()
		{
			_targetVelocity = Vector3.zero;
			muzzleFlash.intensity = 0f;
			// A reset turns tracking back on, overriding whatever the graph last wrote to Track.
			track.Value = true;
			if(gunBarrel != null) {
				_heatFactor = 0f;
				_SetBarrelHeat(_heatFactor);
			}
			_state = TURRET_STATES.IDLE;
			if(_recoilCoroutine != null) {
				StopCoroutine(_recoilCoroutine);
				_recoilCoroutine = null;
			}
		}
		
		private void OnShoot()
		{
			if(target.Value == null) {
				return;
			}
			
			_targetTransform = target.Value.transform;
			
			if(animate) {
				_state = TURRET_STATES.DEPLOY;
				turretAnimator.enabled = true;
				turretAnimator.SetBool("Open", true);
			} else {
				_state = TURRET_STATES.SHOOT;
				if(recoilDistance > 0f) {
					_barrelPos = _gunBarrelTransform.localPosition;
					// Stores the rest and recoil positions that Recoil lerps between,
					// recoilDistance apart.
					_barrelRecoilPos = _barrelPos-Quaternion.Inverse(_gunBarrelTransform.localRotation)*Vector3.forward*recoilDistance;
				}
				_isFiring = true;
				_lastTargetPos = _targetTransform.position;
				_burstRandomTime = burstTime + UnityEngine.Random.Range(-0.2f, 0.2f);
				// _fireTime starts the heat-up clock that LateUpdate measures against heatUpTime.
				_fireTime = Time.time;
			}
		}

		private void OnStop()
		{
			if(target.Value == null) {
				return;
			}
			muzzleFlash.intensity = 0f;
			
			// _CoolDownBarrel and _FoldTurret both time themselves from this shared start time.
			_cooldownStartTime = Time.time;
			StartCoroutine(_CoolDownBarrel());
			
			if(animate) {
				_state = TURRET_STATES.FOLD;
				StartCoroutine(_FoldTurret());
			} else {
				_state = TURRET_STATES.IDLE;
			}
		}

		protected override void _Init()
		{
			GameObject gObj;

			// Each effect prefab is instantiated once and kept stopped; Fire and the hit code move
			// and replay these single instances.
			if(impactFx) {
				gObj = Instantiate(impactFx) as GameObject;
				_impactPsys = gObj.GetComponent<ParticleSystem>();
				_impactPsys.Stop();
			} else {
				NodeError("Turret node has no impact particle sys!");
			}
			
			if(turretMuzzleFx) {
				gObj = Instantiate(turretMuzzleFx) as GameObject;
				_muzzlePsys = gObj.GetComponent<ParticleSystem>();
				_muzzlePsys.Stop();
				_turretMuzzleFxTransform = _muzzlePsys.transform;
			} else {
				NodeError("Turret node has no muzzle particle sys!");
			}
			
			if(heatUpFx) {
				gObj = Instantiate(heatUpFx) as GameObject;
				_heatupPfx = gObj.GetComponent<ParticleSystem>();
				_heatupPfx.Stop();
			} else {
				NodeError("Turret node has no heatup particle sys!");
			}
			
			if(gunBarrel != null) {
				_barrelRenderer = gunBarrel.GetComponent<Renderer>();
				_materialProps = new MaterialPropertyBlock();
				_gunBarrelTransform = gunBarrel.transform;
			}
			_turretGunTransform = turretGun.transform;
			_turretMuzzleTransform = turretMuzzle.transform;
			
			// The speed is read once from the projectile prefab and used as the muzzle speed in
			// AimAhead.
			var projectileScript = projectile.GetComponent<Projectile> ();
			_projectileSpeed = projectileScript.speed;
			
			_hitFxDictionary = new Dictionary<GameObject, ParticleSystem>();
			
			_state = TURRET_STATES.IDLE;
			_recoilCoroutine = null;
		}
		
		private void LateUpdate()
		{
			if(_state == TURRET_STATES.IDLE) {
				return;
			}
			
			// The effects are separate objects, so they are moved to the muzzle every active frame
			// to follow the gun.
			if(_muzzlePsys) {
				_turretMuzzleFxTransform.position = _turretMuzzleTransform.position;
				_turretMuzzleFxTransform.rotation = 
					_turretMuzzleTransform.rotation*Quaternion.Euler(-90, 0, 0);
			}
			if(_heatupPfx) {
				_heatupPfx.transform.position = _turretMuzzleTransform.position;
			}
			
			if(_state == TURRET_STATES.DEPLOY) {
				// Deploy ends when the animator reaches IdleOn; with tracking on, the animator is
				// switched off and the script takes over aiming the gun.
				if(turretAnimator.GetCurrentAnimatorStateInfo(0).IsName("IdleOn")) {
					if(track.Value) {
						turretAnimator.StopPlayback();
						turretAnimator.enabled = false;
					}
					
					_state = TURRET_STATES.SHOOT;
					if(recoilDistance > 0f) {
						_barrelPos = _gunBarrelTransform.localPosition;
						_barrelRecoilPos = _barrelPos-Quaternion.Inverse(_gunBarrelTransform.localRotation)*Vector3.forward*recoilDistance;
					}
					_isFiring = true;
					_lastTargetPos = _targetTransform.position;
					_burstRandomTime = burstTime + UnityEngine.Random.Range(-0.2f, 0.2f);
					_fireTime = Time.time;
				}
			}
			
			if(_state == TURRET_STATES.FOLD) {
				if(turretAnimator.GetCurrentAnimatorStateInfo(0).IsName("IdleOff")) {
					_state = TURRET_STATES.IDLE;
				}
			}
			
			if(_state == TURRET_STATES.COOLDOWN) {
				// After cooldownTime seconds a new cycle starts, and resetting _fireTime makes the
				// heat climb from zero again.
				if(Time.time-_cooldownStartTime > cooldownTime) {
					_state = TURRET_STATES.SHOOT;
					_burstStart = Time.time;
					_fireTime = Time.time;
					_isFiring = true;
					
					if(_heatupPfx) {
						_heatupPfx.Stop();
					}
				}
			}
			
			if(_state == TURRET_STATES.SHOOT) {
				if(track.Value) {
					// Update target velocity.
					var deltaPos = _targetTransform.position - _lastTargetPos;
					// Estimates target velocity from its frame-to-frame displacement.
					_targetVelocity = deltaPos / Time.deltaTime;
					_lastTargetPos = _targetTransform.position;
					
					// Calculate aim ahead.
					var vr = _targetVelocity;
					var delta = _targetTransform.position - _turretGunTransform.position;
					// AimAhead returns the intercept time; when there is no positive solution, the
					// gun keeps its current rotation.
					var aimAhead = AimAhead(delta, vr, _projectileSpeed);
					if(aimAhead > 0) {
						// Slerp turret towards aim ahead.
						var aimPos = _targetTransform.position + leadScale*aimAhead*vr; 
	                    var aimDir = (aimPos-_turretGunTransform.position).normalized;
	                    var targetRot = Quaternion.LookRotation(aimDir);                                
	                    // Using followSpeed * deltaTime as the Slerp factor eases the gun in;
	                    // followSpeed 5 at 60 fps closes about 8% of the remaining angle per
	                    // frame.
	                    _turretGunTransform.rotation = Quaternion.Slerp(
							_turretGunTransform.rotation, targetRot, followSpeed*Time.deltaTime);
					}
				}
				
				// Heat rises linearly; with heatUpTime 4 it is 0.5 after 2 s and reaches 1 at 4 s,
				// which switches to COOLDOWN, starts the barrel fade, plays the heat effect and
				// raises Cool.
				_heatFactor = (Time.time-_fireTime)/heatUpTime;
				if(_heatFactor >= 1f) {
					_isFiring = false;
					_state = TURRET_STATES.COOLDOWN;
					_cooldownStartTime = Time.time;
					
					StartCoroutine(_CoolDownBarrel());
					
					if(_heatupPfx) {
						_heatupPfx.Play();
					}
					
					cooldown.Activate();
				} else {
					_SetBarrelHeat(_heatFactor);
				}

				if(_isFiring) {
					if(Time.time-_burstStart < _burstRandomTime) {
						// Fires at most once per 1/rate seconds (rate 12 gives about 0.083 s);
						// frames in between switch the muzzle flash off.
						if(Time.time > _lastFireTime + 1f/rate) {
							Fire();
						} else {
							muzzleFlash.intensity = 0f;
						}
					} else {
						_burstRandomWait = burstWait + UnityEngine.Random.Range(-0.1f, 0.1f);
						_burstWaitStart = Time.time;
						_isFiring = false;
					}
				} else if(Time.time-_burstWaitStart > _burstRandomWait) {
					_burstStart = Time.time;
					_isFiring = true;
				}
			}
		}
		
		/// <summary>
		/// Solves |delta + vr t| = muzzleV t, a quadratic in t, using the root form 2c / (sqrt(d) -
		/// b). For a still target 10 units away with muzzleV 20: a = -400, b = 0, c = 100, d =
		/// 160000, so t = 200 / 400 = 0.5 s. Returns -1 when the discriminant is not positive.
		/// </summary>
		protected float AimAhead(Vector3 delta, Vector3 vr, float muzzleV)
		{
			float a = Vector3.Dot(vr, vr) - muzzleV * muzzleV;
		    float b = 2 * Vector3.Dot(vr, delta);
		    float c = Vector3.Dot(delta, delta);
		    float d = b * b - 4 * a * c;
		    
		    if(d > 0) {
				return 2 * c / (Mathf.Sqrt(d) - b);
			} else {
		    	return -1f;
			}
		}
		
		private void Fire()
		{
            // Spread is a random pitch and yaw of up to coneAngle degrees each way around the
            // muzzle direction.
            var offset = Quaternion.Euler(
					UnityEngine.Random.Range(-coneAngle, coneAngle), 
					UnityEngine.Random.Range(-coneAngle, coneAngle), 
                    0);
			var bulletObj = PrefabPoolManager.Instantiate(projectile, 
				_turretMuzzleTransform.position, 
				_turretMuzzleTransform.rotation*offset);
			// Each pooled bullet gets this turret's hit handler, and OnBulletHit removes it again
			// after the hit.
			bulletObj.GetComponent<Projectile>().BulletHitEventHandler += OnBulletHit;
			
			_lastFireTime = Time.time;

			if(bulletCasing != null && bulletEject != null) {
				PrefabPoolManager.Instantiate(bulletCasing, 
					bulletEject.transform.position, 
					bulletEject.transform.rotation);
			}
			
			_turretMuzzleFxTransform.position = _turretMuzzleTransform.position;
			_turretMuzzleFxTransform.rotation = _turretMuzzleTransform.rotation*Quaternion.Euler(-90, 0, 0);
			
			// Stopping before playing restarts the muzzle burst even while the previous one is
			// still playing.
			_muzzlePsys.Stop();
            _muzzlePsys.Play();
			
			muzzleFlash.intensity = 3f;
			fire.Activate();
			
			// A running recoil is cut off, so each shot restarts the kick from the rest position.
			if(_recoilCoroutine != null) {
				StopCoroutine(_recoilCoroutine);
			}
			if(recoilDistance > 0f) {
				_recoilCoroutine = StartCoroutine(Recoil());
			}
		}

		public void OnBulletHit(Projectile projectile, Collider collider, CommonCharController character, 
			SurfaceProperties surfProp, Vector3 pos, Vector3 dir, Vector3 normal)
		{
			// With keepImpactFx set, each hit spawns a timed pooled effect aligned to the surface
			// normal; otherwise a shared per-surface system is moved and replayed.
			if(keepImpactFx != 0f) {
				var impactRot = Quaternion.FromToRotation(Vector3.up, normal);
				PrefabPoolManager.InstantiateTimed<TimedPSysInstance>(impactFx, pos, impactRot, keepImpactFx);
			} else {
				// Area projectiles fall back to the turret's own impact system when the surface
				// has no effect.
				var hitFx = _GetHitPsys(surfProp, projectile.aoe > 0f);
				
				if(hitFx) {
					StartCoroutine(BulletHit(pos, normal, hitFx));
				}
			}
			
			// A direct hit kills the struck character with a shot death and pushes its spine body;
			// an area hit only checks for the Player layer within the aoe radius.
			if (projectile.aoe == 0f) {
				if (character != null) {
					character.Die(CommonCharController.ANIM_DEATH.DEATH_SHOT);

					var spineBody = character.spine.GetComponent<Rigidbody>();
					if(spineBody) {
						spineBody.AddForceAtPosition(dir*2f, pos, ForceMode.Impulse);
					}
				}
			} else if (Physics.CheckSphere (pos, projectile.aoe, 1 << LayerMask.NameToLayer ("Player"))) {
				CommonCharController pc = GameManager.Instance.PlayerController;
				if (pc) {
					pc.Die (CommonCharController.ANIM_DEATH.DEATH_HIT);
				}
			}
			
			projectile.BulletHitEventHandler -= OnBulletHit;
		}
		
		private ParticleSystem _GetHitPsys(SurfaceProperties surfProp, bool useImpactPsys = false)
		{
			if(surfProp != null && surfProp.impactFx != null) {
				ParticleSystem hitPsys = null;
				// On a miss the surface prefab is instantiated once and stored, even if it has no
				// ParticleSystem; in that case the stored null falls through to the fallback
				// below.
				if(_hitFxDictionary.TryGetValue(surfProp.impactFx, out hitPsys)) {
				} else {
					var hitFxObj = Instantiate(surfProp.impactFx) as GameObject;
					hitPsys = hitFxObj.GetComponent<ParticleSystem>();
					_hitFxDictionary.Add(surfProp.impactFx, hitPsys);
				}
				
                if(hitPsys != null) {
					return hitPsys;
				}
			}
			
			if(useImpactPsys) {
				return _impactPsys;
			} else {
				return null;
			}
		}
		
		IEnumerator BulletHit(Vector3 pos, Vector3 normal, ParticleSystem hitPsys)
        {
			var ht = hitPsys.transform;
			ht.position = pos;
			ht.up = normal;
            hitPsys.Play();
            
            // Emits for 0.2 s and then stops; because the system is shared, a new hit moves it
            // before the previous one has finished.
            yield return new WaitForSeconds(0.2f);
            hitPsys.Stop();
        }
		
		IEnumerator _CoolDownBarrel()
		{
			float k = 0f;
			while(k < 1f) {
				// Fades the last heat toward black over cooldownTime; k is updated after the
				// write, so the first frame keeps full heat.
				_SetBarrelHeat(_heatFactor*(1f-k));
				k = (Time.time-_cooldownStartTime) / cooldownTime;
				yield return null;
			}
		}
		
		IEnumerator Recoil()
		{
			float recoilStartTime = Time.time;
			float k = 0f;
			while(k < 1f) {
				_gunBarrelTransform.localPosition = Vector3.Lerp(_barrelPos, _barrelRecoilPos, k);
				// The kick back takes 1/(rate*8) s and the return takes seven times longer; with
				// rate 12 that is about 0.010 s plus 0.073 s, one full shot interval.
				k = (Time.time-recoilStartTime)*rate*8f;
				yield return null;
			}

			recoilStartTime = Time.time;
			k = 0f;
			while(k < 1f) {
				_gunBarrelTransform.localPosition = Vector3.Lerp(_barrelRecoilPos, _barrelPos, k);
				k = (Time.time-recoilStartTime)*rate*8f/7f;
				yield return null;
			}
			
			_recoilCoroutine = null;
		}
		
		private void _SetBarrelHeat(float factor)
		{
			// Does nothing until _Init has created the property block, which happens only when
			// gunBarrel is set.
			if(_materialProps == null) {
				return;
			}
			// Emission runs from black at factor 0 to white at 1 and is applied through a property
			// block instead of the shared material.
			Color emissionColor = Color.Lerp(Color.black, Color.white, factor);
			_materialProps.SetColor(_cBarrelColorName, emissionColor);
			if(_barrelRenderer) {
				_barrelRenderer.SetPropertyBlock(_materialProps);
			}
		}
		
		IEnumerator _FoldTurret()
		{
			float k = 0f;
			while (k < 1f) {
				// Slerps from the current rotation with a growing k and reaches the 90-degree
				// pitch within 0.2 s of _cooldownStartTime.
				_turretGunTransform.localRotation = Quaternion.Slerp(
					_turretGunTransform.localRotation, Quaternion.Euler (90, 0, 0), k);
				k = (Time.time-_cooldownStartTime) / 0.2f;
				yield return null;
			}
			
			_turretGunTransform.localRotation = Quaternion.Euler (90, 0, 0);
			
			// The animator is re-enabled and told to close only after the gun is parked;
			// LateUpdate switches to IDLE once the animator reaches IdleOff.
			turretAnimator.enabled = true;
			turretAnimator.SetBool("Open", false);
		}
	}
}
