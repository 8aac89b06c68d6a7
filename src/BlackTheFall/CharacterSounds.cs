/*
 * Plays a character's sounds and ground particle effects when the controller and animation call
 * in: footsteps, slides, ledge grabs, ragdoll hits, cloth rustles, voice clips, look-at sounds and
 * breathing that follows tiredness. Footstep, slide and ragdoll calls first run
 * DetectUnderSurfaceAudioProperties, which finds what is under the character, turns it into a
 * material name and looks up a SurfaceSoundsSet keyed "soundSet | material". The collider, mesh,
 * raycast hit and sound set it finds are kept in fields that later calls reuse. Clip variations
 * come from weighted random choosers that make a clip just played unlikely to repeat soon. Awake
 * must run before any controller event arrives, ResetState resets the footstep and cloth weights,
 * the FX cache and breathing, and FixedUpdate updates cloth volume and breathing.
 */
using UnityEngine;
// generic includes:
using System;
using System.Collections.Generic;

namespace BlackTheFall {
	/// <summary>
	/// Found through GetComponentInParent, so the CommonCharController may sit on this object or on
	/// any parent.
	/// </summary>
	public class CharacterSounds : MonoBehaviour {
		//-----------------------------
		//-
		//-		Member variables
		//-
		//-----------------------------	
		private CommonCharController _charController;
		/// <summary>
		/// Taken from GameManager.Instance in Awake; while unset, surface lookups fall back to a
		/// SurfaceSounds component on this object and ledge-grab sounds are skipped.
		/// </summary>
		private SoundManager _soundManager;
		/// <summary>
		/// Prefix of every surface dictionary key: soundSet "A" and material "wood" give the key "A
		/// | wood".
		/// </summary>
		public string soundSet = string.Empty;
		
		// Footsteps sounds
		public AudioSource footstepsAudioSource;
		/// <summary>
		/// One particle system per foot for the current ground FX, indexed by the foot argument of
		/// PlayFootstepSound, so that argument must be 0 to 3. It is refilled only when the
		/// collider under the character changes.
		/// </summary>
		protected ParticleSystem[] _lastUnderGroundFX = new ParticleSystem[4];
		/// <summary>
		/// Per-foot anchors under which a child named after the surface's groundFxName is searched
		/// for.
		/// </summary>
		public Transform[] _footFX = new Transform[4];
		/// <summary>
		/// Index of the last chosen variation (0 to 7). Footsteps, ledge grabs and ragdoll hits all
		/// set it through ChooseFootstep.
		/// </summary>
		protected uint _currAudioStep = 0;
		protected float _prevStepTime = 0;
		protected float _prevRagdollTime = 0;
		/// <summary>
		/// Movement of the last voiced step: an IDLE step that follows a RUN still uses run clips
		/// and the run stop volume.
		/// </summary>
		private CommonCharController.ANIM_MOVEMENT _prevAudioMovement = CommonCharController.ANIM_MOVEMENT.IDLE;
		/// <summary>
		/// Shared mesh of the last mesh collider found under the character; finding the same mesh
		/// again returns _lastUnderSoundSet at once without any name parsing or dictionary lookup.
		/// </summary>
		protected Mesh _lastUnderColliderMesh = null;
		protected SurfaceSoundsSet _lastUnderSoundSet = null;
		/// <summary>
		/// Collider that _lastUnderGroundFX was filled for; _ResetFXState clears it so the next
		/// footstep searches for the per-foot FX again.
		/// </summary>
		protected Collider _lastUnderGroundFXCollider = null;
		/// <summary>
		/// Set to false only while standing in a drowning trigger whose killPlayer flag is off; it
		/// stops ground particles but not sounds.
		/// </summary>
		protected bool _playSurfaceFX = true;
		/// <summary>
		/// Minimum gap in seconds between moving footsteps; idle steps, turns and shuffles are not
		/// held to it.
		/// </summary>
		public float minTimeBetweenFootsteps = 0.15f;
		
		// Footsteps sound events
		public GameObject soundEventMarker = null;
		protected float _lastSoundEvent = 0;
		/// <summary>
		/// Minimum seconds between two spawned soundEventMarker objects.
		/// </summary>
		public float soundEventFrequency = 1f;

		// Sounds fx internal info (to save sounds from another source and restore)
		protected Collider _lastUnderCollider = null;
		/// <summary>
		/// Written by each ground raycast; its point is passed to TriggerGroundResponse. The water
		/// path of surface detection does not update it.
		/// </summary>
		protected RaycastHit _lastRaycastHit;
		protected bool _slidingSound = false;
		public Transform fxRoot;
		/// <summary>
		/// Weight sum kept equal to the total of _audioStepProb so that ChooseFootstep can draw one
		/// number over the whole range.
		/// </summary>
		private float _audioStepProbSum = 0; // probabilities sum
		private float[] _audioStepProb = new float[8];
		
		// Lookat sounds
		public AudioSource lookatAudioSource;		// used to play a sound when the char looks at something (like an argonaut)
		/// <summary>
		/// Compared with the current look-at direction each update to get the angle turned since
		/// the last frame.
		/// </summary>
		protected Vector3 prevLookatDir;			// previous lookat dir
		protected bool prevLookingat = false;		// previous lookat state
		public float minLookatPitch = 0.4f;
		public float minLookatPitchSpeed = 40;
		public float maxLookatPitch = 2;
		public float maxLookatPitchSpeed = 180;
		/// <summary>
		/// At 60 fps the default 180 gives 3 degrees per frame; turning 3 degrees or more in a
		/// frame gives full volume before the IK weight is applied.
		/// </summary>
		public float lookatVolumeSpeedRef = 180; // the speed in degree/second that is taken as the reference to grow the lookat volume (0 to 1)

		// Impacts sounds
		public AudioSource impactsAudioSource;
		/// <summary>
		/// Average mass times average velocity (10 × 5 = 50 by default) is the reference momentum
		/// that a ragdoll hit's momentum is divided by to get its volume.
		/// </summary>
		public float ragdollAverageMass = 10;
		public float ragdollMinMass = 5;
		public float ragdollAverageVelocity = 5;
		public float ragdollMinImpactForce = 0.5f;
		public float ragdollMaxVolume = 2;

		// Cloth sounds.
		public AudioSource clothAudioSource;
		public AudioSource clothEventsAudioSource;		// 2nd source of cloth sounds used to play cloth events in parallel with the first no-event cloth sounds
		public bool synchClothVolumeWithMoveSpeed;		// sound volume is synch with movement speed
		/// <summary>
		/// The cloth chooser returns indices 0 to 7 and these arrays are indexed without a length
		/// check, so each needs at least _clothSoundsNo slots; empty slots just stay silent.
		/// </summary>
		public AudioClip[] clothSounds = new AudioClip[_clothSoundsNo];
		public Vector2 clothPitchRange = new Vector2(1,1);
		public AudioClip[] clothLongSounds = new AudioClip[_clothSoundsNo];
		public Vector2 clothLongPitchRange = new Vector2(1,1);
		public AudioClip[] clothEventsSounds = new AudioClip[_clothSoundsNo];
		public Vector2 clothEventsPitchRange = new Vector2(1,1);
		/// <summary>
		/// Chance per PlayClothEventSound call, compared with Random.value: with 0.1, about one
		/// call in ten that passes the time gate plays a sound.
		/// </summary>
		public float clothEventSoundProbability = 0.1f;
		private const uint _clothSoundsNo = 8;
		protected float _prevClothSoundTime = 0;
		protected float _prevClothEventSoundTime = 0;
		private float[] _audioClothProb = new float[_clothSoundsNo];
		private float _audioClothProbSum = 0; // probabilities sum

		// Char sounds
		public AudioSource charAudioSource;
		/// <summary>
		/// The array overload of PlayCharSound indexes these with the char chooser (0 to 3) without
		/// a length check, so each needs at least _charSoundsNo slots.
		/// </summary>
		public AudioClip[] charIdleJumpSounds = new AudioClip[_charSoundsNo];
		public float charIdleJumpVolume = 1.0f;
		public AudioClip[] charDynamicJumpSounds = new AudioClip[_charSoundsNo];
		public float charDynamicJumpVolume = 1.0f;
		public AudioClip[] charRunJumpSounds = new AudioClip[_charSoundsNo];
		public float charRunJumpVolume = 1.0f;
		public AudioClip[] charLedgeJumpSounds = new AudioClip[_charSoundsNo];
		public float charLedgeJumpVolume = 1.0f;
		public AudioClip[] charLedgeGrabSounds = new AudioClip[_charSoundsNo];
		public float charLedgeGrabVolume = 1.0f;
		public AudioClip[] charLedgeClimbUpSounds = new AudioClip[_charSoundsNo];
		public float charLedgeClimbUpVolume = 1.0f;
		public AudioClip[] charLedgeClimbDownSounds = new AudioClip[_charSoundsNo];
		public float charLedgeClimbDownVolume = 1.0f;
		public AudioClip[] charSoftLandSounds = new AudioClip[_charSoundsNo];
		public float charSoftLandVolume = 1.0f;
		public AudioClip[] charHardLandSounds = new AudioClip[_charSoundsNo];
		public float charHardLandVolume = 1.0f;
		public AudioClip[] charFallDeathSounds = new AudioClip[_charSoundsNo];
		public float charFallDeathVolume = 1.0f;
		public AudioClip[] charSteamDeathSounds = new AudioClip[_charSoundsNo];
		public float charSteamDeathVolume = 1.0f;
		public AudioClip[] charFireDeathSounds = new AudioClip[_charSoundsNo];
		public float charFireDeathVolume = 1.0f;
		public AudioClip[] charBarbecueDeathSounds = new AudioClip[_charSoundsNo];
		public float charBarbecueDeathVolume = 1.0f;
		public AudioClip[] charCutDeathSounds = new AudioClip[_charSoundsNo];
		public float charCutDeathVolume = 1.0f;
		public AudioClip[] charHitDeathSounds = new AudioClip[_charSoundsNo];
		public float charHitDeathVolume = 1.0f;
		public AudioClip[] charCrushedDeathSounds = new AudioClip[_charSoundsNo];
		public float charCrushedDeathVolume = 1.0f;
		public AudioClip[] charExitMapDeathSounds = new AudioClip[_charSoundsNo];
		public float charExitMapDeathVolume = 1.0f;
		public AudioClip[] idleEventsSounds;
		public List<CharEventSound> charEventSounds;
		/// <summary>
		/// Filled in Awake from charEventSounds; several entries with the same event id share one
		/// list, and CharEventCallback picks from it at random.
		/// </summary>
		private Dictionary<CommonCharController.E_CHAR_EVENT_CALLBACK, List<AudioClip>> _charEventClips;
		private const uint _charSoundsNo = 4;
		/// <summary>
		/// Shared by both PlayCharSound(AudioClip[]) (0.05 s gate) and CharEventCallback (0.5 s
		/// gate), so each call pushes back the other's gate.
		/// </summary>
		protected float _prevCharSoundTime = 0;
		private float[] _audioCharProb = new float[_charSoundsNo];
		private float _audioCharProbSum = 0; // probabilities sum

		// Breathing
		public AudioSource breathingSource1;
		public AudioSource breathingSource2;
		/// <summary>
		/// The two breathing sources swap roles on some tiredness changes: the current one fades in
		/// a new clip while the previous one keeps its old clip and fades out.
		/// </summary>
		protected AudioSource _currBreathingSource;
		protected AudioSource _prevBreathingSource;
		public AudioClip breathSlow;
		public AudioClip breathNormalSlow;
		public AudioClip breathNormal;
		public AudioClip breathFastNormal;
		public AudioClip breathFast;
		/// <summary>
		/// float.MaxValue means no transition clip is waiting; any other value is the time the
		/// tiredness state changed, from which _currBreathingSlowSoundDelay is counted.
		/// </summary>
		protected float _breathingSlowTime = float.MaxValue;
		public float breathingSlowSoundDelay = 0.3f;
		public float fastBreathingSlowSoundDelay = 1.1f;
		public AnimationCurve slowNormalCurve = null;
		public AnimationCurve normalFastCurve = null;
		public AudioSource breathingChangeSource = null;
		public AudioClip breathNormalToSlow;
		public AudioClip breathFastToNormal;
		protected AudioClip _currBreathChangeClip;
		protected float _currBreathingSlowSoundDelay = 0;
		/// <summary>
		/// If the first tiredness state read equals this initial value, no change handling runs on
		/// the first update.
		/// </summary>
		protected CommonCharController.TIRED_STATE _prevTiredState = CommonCharController.TIRED_STATE.VERY_TIRED;

		
		//-----------------------------
		//-
		//-		Methods
		//-
		//-----------------------------
		protected virtual void Awake() {
			// The controller is needed here: the subscription below and most methods use it
			// without a null check.
			_charController = GetComponentInParent<CommonCharController>();
			// With no GameManager, _soundManager stays unset and the fallbacks in
			// _GetSurfaceAudioProperties and PlayLedgeGrabSound apply.
			if (GameManager.Instance != null) {
				_soundManager = GameManager.Instance.GetComponent<SoundManager>();
			}
			// Subscribe to character event callback
			_charController.CharEventCallbackHandler += CharEventCallback;
			// Initialize char event callback table
			_charEventClips = new Dictionary<CommonCharController.E_CHAR_EVENT_CALLBACK, List<AudioClip>>();
			// Groups clips by event id. Two entries for the same id add to one list instead of
			// replacing each other.
			foreach (CharEventSound eventSound in charEventSounds) {
				List<AudioClip> clips = null;
				if (!_charEventClips.TryGetValue(eventSound.eventId, out clips)) {
					clips = new List<AudioClip>();
					_charEventClips.Add(eventSound.eventId, clips);
				}
				clips.Add(eventSound.clip);
			}
		}

		/// <summary>
		/// Runs each reset step in turn and stops any slide loop, so the next slide call starts its
		/// loop again instead of seeing the old clip as already playing.
		/// </summary>
		public void ResetState() {
			_ResetFootstepsAudio();
			_ResetClothAudio();
			_ResetFXState();
			_ResetBreathing();
			StopLoopingSound();
		}

		public Collider LastUnderCollider {
			get { return _lastUnderCollider; }
		}
		
		/// <summary>
		/// Returns a copy of the last hit stored by a ground raycast in this class; water detection
		/// leaves it unchanged.
		/// </summary>
		public RaycastHit LastRaycastHit {
			get { return _lastRaycastHit; }
		}
		
		/// <summary>
		/// With no SoundManager, returns the SurfaceSounds set on this object for every material.
		/// Otherwise it looks up "soundSet | matName" and, if that misses, tries again using the
		/// text after the last '-' in the collider's name: a collider "Floor-wood" retries with
		/// "wood". The result is also stored in _lastUnderSoundSet for the mesh cache.
		/// </summary>
		protected SurfaceSoundsSet _GetSurfaceAudioProperties (string matName) {
			// Manager required
			if (!_soundManager) {
				SurfaceSounds surfaceSounds = GetComponent<SurfaceSounds>();
				if (surfaceSounds) {
					return surfaceSounds.surfaceSounds;
				}
				else
					return null;
			}
			
			// Find dictionary 
			string key = soundSet + " | " + matName;
			_lastUnderSoundSet = null;
			// A miss leaves _lastUnderSoundSet null, which is what is returned when the
			// collider-name retry also fails or cannot run.
			if (!_soundManager.SurfaceSetsDic.TryGetValue(key, out _lastUnderSoundSet)) {
				if (_lastUnderCollider != null) {
					string default_surface = _lastUnderCollider.name;	// take the last materials names after the minus
					int minus_pos = default_surface.LastIndexOf('-');
					if (minus_pos != -1) {
						matName = _lastUnderCollider.name.Substring(minus_pos+1);
						key = soundSet + " | " + matName;
						_soundManager.SurfaceSetsDic.TryGetValue(key, out _lastUnderSoundSet);
					}
				}
			}

			return _lastUnderSoundSet;
		}

		// Check if on a death water trigger
		protected bool _IsInWater() {
			if (_charController.CurrDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned) {
				return true;
			}
			return false;
		}
		
		public bool CanPlaySurfaceFX {
			get { return _playSurfaceFX; }
		}
		
		/// <summary>
		/// Finds the material under the character in one of three ways: water ("water") while in a
		/// drowning trigger; the text after the last '-' in the name for non-mesh colliders; for
		/// mesh colliders, the text after the last '-' in the mesh name, or else the renderer's
		/// shared material name. A mesh "Bridge-metal" gives "metal". It returns null for nothing
		/// under, a "NoSound" tag, or no usable name.
		/// </summary>
		public SurfaceSoundsSet DetectUnderSurfaceAudioProperties (float distToGround = 2.0f) {
			_playSurfaceFX = true;
			string matName;
			// Water uses the death trigger as the ground collider; a trigger that does not kill
			// turns off surface particles for this step.
			if (_IsInWater()) {
				_lastUnderCollider = _charController.CurrDeathTrigger;
				PlayerDeathTrigger trigger = _lastUnderCollider.GetComponent<PlayerDeathTrigger>();
				if (!trigger.killPlayer) {
					_playSurfaceFX = false;
				}
				matName = "water";
				_lastUnderColliderMesh = null;
			} else {
				// distToGround sets the ray length; a miss clears the cached set and mesh so the
				// next hit is looked up again.
				_lastUnderCollider = _charController.CheckRayGroundTouch (_charController.GetCharPos(), out _lastRaycastHit, distToGround, 0.4f);
				if (_lastUnderCollider == null) {
					_lastUnderSoundSet = null;
					_lastUnderColliderMesh = null;
					return null;
				}
				
				// If in some mesh collider then quickly get the material from there
				if (_lastUnderCollider.GetType() != typeof(MeshCollider)) {
					if (_lastUnderCollider.CompareTag("NoSound")) {
						return null;
					}
					string surf_name = _lastUnderCollider.name;	// take the last materials names after the minus
					int minus_pos = surf_name.LastIndexOf('-');
					if (minus_pos == -1) {
						return null;
					}
					matName = surf_name.Substring(minus_pos+1);
					_lastUnderColliderMesh = null;
				} else {
					MeshCollider underMeshCollider = (MeshCollider)_lastUnderCollider;
					// Cache hit on the same shared mesh returns before the NoSound tag check; the
					// tag is only checked when the mesh changes.
					if (underMeshCollider.sharedMesh == _lastUnderColliderMesh) {
						return _lastUnderSoundSet;
					}
					
					if (underMeshCollider.CompareTag("NoSound")) {
						return null;
					}
					
					_lastUnderColliderMesh = underMeshCollider.sharedMesh;
					_lastUnderSoundSet = null;
				
					// Check if name pattern is designer<i>MESHNAME-MATNAME</i>
					string mesh_name = underMeshCollider.sharedMesh.name;	// take the last materials names after the minus
					int minus_pos = mesh_name.LastIndexOf('-');
					if (minus_pos == -1) {
						// Mesh doesn't have the pattern, use the default material to know the surface type
						MeshRenderer underMeshRenderer = _lastUnderCollider.GetComponent<MeshRenderer>();
						if (!underMeshRenderer) {
							return null;
						}
						if (underMeshRenderer.sharedMaterial == null) {
							return null;
						}
						matName = underMeshRenderer.sharedMaterial.name;
					} else {
						matName = underMeshCollider.sharedMesh.name.Substring(minus_pos+1);
					}
				}
			}

			return _GetSurfaceAudioProperties (matName);

		}

		/// <summary>
		/// Spawns at most one marker per soundEventFrequency seconds: with 1, calls at t = 2.0, 2.5
		/// and 3.1 spawn at 2.0 and 3.1 only, because the test is strictly greater.
		/// </summary>
		public void EmitSoundEvent () {
			if (soundEventMarker == null) {
				return;
			}
			if (Time.time - _lastSoundEvent > soundEventFrequency) {
				Vector3 charPos = _charController.GetCharPos();
				Instantiate (soundEventMarker, charPos, Quaternion.identity);
				_lastSoundEvent = Time.time;
			}
		}

		public bool SlidingSound { get { return _slidingSound; } }
		/// <summary>
		/// Starts the surface's looping slide clip only when it differs from the clip already set,
		/// so calling this every frame does not restart the loop. It then sends a SLIDE ground
		/// response.
		/// </summary>
		public void PlaySlidingSound () {
			bool touchingGround = false;
			if (footstepsAudioSource != null) {
				SurfaceSoundsSet audioProps = DetectUnderSurfaceAudioProperties(2f);
				touchingGround = true;
				// A surface with no slide clip, or one already playing, leaves the footsteps
				// source unchanged.
				if (audioProps != null && audioProps.slidingSound && footstepsAudioSource.clip != audioProps.slidingSound) {
					footstepsAudioSource.loop = true;
					footstepsAudioSource.clip = audioProps.slidingSound;
					footstepsAudioSource.Play();
					_slidingSound = true;
				}
			}
			
			// touchingGround is set whenever a footsteps source exists, so the collider from
			// detection is used; without a source a short 0.2 ray finds the ground instead.
			if (_charController.HasGroundTouchResponse()) {
				Collider c = _lastUnderCollider;
				if (!touchingGround) {
					c = _charController.CheckRayGroundTouch (_charController.GetCharPos(), out _lastRaycastHit, 0.2f, 0.4f);
				}
				if (c) {
					_charController.TriggerGroundResponse(CommonCharController.GROUND_TOUCH_EVENT.SLIDE, c, _lastRaycastHit.point);
				}
			}
		}

		/// <summary>
		/// Clearing the clip lets the next PlaySlidingSound see a different clip and start the loop
		/// again.
		/// </summary>
		public void StopLoopingSound () {
			if (footstepsAudioSource.clip) {
				footstepsAudioSource.Stop();
				footstepsAudioSource.clip = null;
				_slidingSound = false;
			}
		}

		/// <summary>
		/// Rate-limits the step, detects the surface, picks a variation with ChooseFootstep and
		/// plays it at a volume chosen by movement state. It can also emit AI sound events, trigger
		/// per-foot ground particles, and always tries a FOOTSTEP ground response. With onlyFx
		/// true, sound is skipped but particles and the response still run.
		/// </summary>
		public void PlayFootstepSound (CommonCharController.ANIM_MOVEMENT movement, uint foot, bool onlyFx = false) {
			float currTime = Time.time;
			float timeElapsed = currTime - _prevStepTime;
			// With the default 0.15, walking steps at 1.00 s and 1.10 s mean the second is
			// dropped; idle steps, turns and shuffles pass no matter the gap.
			if (!_charController.IsDuringTurn() && !_charController.IsDuringShuffleAnim() && movement != CommonCharController.ANIM_MOVEMENT.IDLE && timeElapsed < minTimeBetweenFootsteps) {
				// Filter out footsteps that are too near in time
				return;
			}
			
			bool touchingGround = false;
			if (footstepsAudioSource != null || onlyFx) {
				// After more than a second without a step the last movement is forgotten, so a
				// lone idle step does not get run clips or the run stop volume.
				if (timeElapsed > 1f) {
					// If changed state, then play ignore the max time between footstep sounds to play it
					_prevAudioMovement = CommonCharController.ANIM_MOVEMENT.IDLE;
				}
				
				_prevStepTime = currTime;
				SurfaceSoundsSet audioProps = DetectUnderSurfaceAudioProperties(2f);
				touchingGround = true;
				// Clip set order: crouch, then run (or idle right after a run), then walk. Each
				// index is bounds-checked, so a set with fewer than eight clips stays silent for
				// higher indices.
				if (audioProps != null) {
					if (!onlyFx) {
						_currAudioStep = ChooseFootstep();
						AudioClip footstepSound = null;
						Vector2 pitchRange = new Vector2(1,1);
						// Pitch is drawn from the chosen set's range before playing; the source
						// volume is reset to 1 so only the one-shot volume scale applies.
						if (_charController.IsInCrouch()) {
							if (_currAudioStep < audioProps.crouchStepSounds.Length) {
								footstepSound = audioProps.crouchStepSounds[_currAudioStep];
								pitchRange = audioProps.crouchStepPitch;
							}
						} else if (movement == CommonCharController.ANIM_MOVEMENT.RUN || (movement == CommonCharController.ANIM_MOVEMENT.IDLE && _prevAudioMovement == CommonCharController.ANIM_MOVEMENT.RUN)) {
							if (_currAudioStep < audioProps.runStepSounds.Length) {
								footstepSound = audioProps.runStepSounds[_currAudioStep];
								pitchRange = audioProps.runStepPitch;
							}
						} else {
							if (_currAudioStep < audioProps.walkStepSounds.Length) {
								footstepSound = audioProps.walkStepSounds[_currAudioStep];
								pitchRange = audioProps.walkStepPitch;
							}
						}
						// Volume branches go crouch, turn, shuffle, run, walk, then stop. Walk and
						// shuffle volumes scale with the absolute speed, and sound events fire for
						// run steps, run turns, walks above speed 0.7 and stops above 0.5.
						if (footstepSound != null) {
							float footPitch = UnityEngine.Random.Range(pitchRange.x, pitchRange.y);
							footstepsAudioSource.pitch = footPitch;
							footstepsAudioSource.volume = 1.0f;
							if (_charController.IsInCrouch()) {
								footstepsAudioSource.PlayOneShot(footstepSound, audioProps.crouchStepVolume);
							} else if (_charController.IsDuringTurn()) {
								if (_prevAudioMovement == CommonCharController.ANIM_MOVEMENT.RUN) {
									footstepsAudioSource.PlayOneShot(footstepSound, audioProps.runTurnStepVolume);
									EmitSoundEvent();
								} else {
									footstepsAudioSource.PlayOneShot(footstepSound, audioProps.walkTurnStepVolume);
								}
							} else if (_charController.IsDuringShuffleAnim()) {
								footstepsAudioSource.PlayOneShot(footstepSound, Math.Abs(_charController.ShuffleSpeed) * audioProps.walkTurnStepVolume);
							} else if (movement == CommonCharController.ANIM_MOVEMENT.RUN) {
								footstepsAudioSource.PlayOneShot(footstepSound, audioProps.runStepVolume);
								_prevAudioMovement = CommonCharController.ANIM_MOVEMENT.RUN;
								EmitSoundEvent();
							} else if (movement == CommonCharController.ANIM_MOVEMENT.WALK) {
								footstepsAudioSource.PlayOneShot(footstepSound, Math.Abs(_charController.MovementSpeed) * audioProps.walkStepVolume);
								_prevAudioMovement = CommonCharController.ANIM_MOVEMENT.WALK;
								if (_charController.MovementSpeed > 0.7f) {
									EmitSoundEvent();
								}
							} else {
								if (_prevAudioMovement == CommonCharController.ANIM_MOVEMENT.RUN) {
									footstepsAudioSource.PlayOneShot(footstepSound, audioProps.runStopStepVolume);
								} else {
										footstepsAudioSource.PlayOneShot(footstepSound, audioProps.walkStopStepVolume);
								}
								if (_charController.MovementSpeed > 0.5f) {
									EmitSoundEvent();
								}
							}
						}
					}
					
					// Play surface FX if available
					if (audioProps.groundFxName.Length != 0) {
						// The per-foot FX array is rebuilt only when the collider under the
						// character changes, by searching each foot anchor for a child named
						// groundFxName.
						if (_lastUnderCollider != _lastUnderGroundFXCollider) {
							_lastUnderGroundFXCollider = _lastUnderCollider;
							if (audioProps.groundFxName.Length != 0 && _playSurfaceFX) {
								for(uint i = 0; i < 4; i++) {
									_lastUnderGroundFX[i] = null;
									if (_footFX[i]) {
										GameObject fxTrans = Utils.GetChildWithName(_footFX[i], audioProps.groundFxName);
										if (fxTrans) {
											_lastUnderGroundFX[i] = fxTrans.GetComponent<ParticleSystem>();
										}
									}
								}
							}
						}
						// foot indexes the four-slot array without a check, so values above 3
						// would be out of range.
						if (_lastUnderGroundFX[foot] && _playSurfaceFX)
							_lastUnderGroundFX[foot].Play();
					}
				}
			}

			// Runs even when no sound played, so footstep-driven ground reactions do not depend on
			// having a sound set.
			if (_charController.HasGroundTouchResponse()) {
				Collider c = _lastUnderCollider;
				if (!touchingGround) {
					c = _charController.CheckRayGroundTouch (_charController.GetCharPos(), out _lastRaycastHit, 0.2f, 0.4f);
				}
				if (c) {
					_charController.TriggerGroundResponse(CommonCharController.GROUND_TOUCH_EVENT.FOOTSTEP, c, _lastRaycastHit.point);
				}
			}
		}
		
		/// <summary>
		/// Looks for a child named groundFxName plus suffix under fxRoot: with groundFxName "Dust"
		/// and suffix "Land" it plays "DustLand". A null set or missing fxRoot does nothing.
		/// </summary>
		public void PlaySurfaceFX (SurfaceSoundsSet audioProps, string suffix) {
			if (audioProps == null || fxRoot == null) {
				return;
			}
			PlaySurfaceFX(audioProps.groundFxName + suffix);
		}
		
		/// <summary>
		/// Plays the named particle system under fxRoot if it exists; unlike the overload above,
		/// fxRoot is not checked for null here.
		/// </summary>
		public void PlaySurfaceFX (string fxName) {
			GameObject fx = Utils.GetChildWithName(fxRoot, fxName);
			if (fx) {
				ParticleSystem fxPart = fx.GetComponent<ParticleSystem>();
				if (fxPart) {
					fxPart.Play();
				}
			}
		}
		
		public void StopSurfaceFX (string fxName) {
			GameObject fx = Utils.GetChildWithName(fxRoot, fxName);
			if (fx) {
				ParticleSystem fxPart = fx.GetComponent<ParticleSystem>();
				if (fxPart) {
					fxPart.Stop();
				}
			}
		}

		/// <summary>
		/// Sends only a FOOTSTEP ground response from a fresh 0.2 ray, with no sound or surface
		/// detection.
		/// </summary>
		public void EmitLastFootstep () {
			if (_charController.HasGroundTouchResponse()) {
				Collider c = _charController.CheckRayGroundTouch (_charController.GetCharPos(), out _lastRaycastHit, 0.2f, 0.4f);
				if (c != null) {
					_charController.TriggerGroundResponse(CommonCharController.GROUND_TOUCH_EVENT.FOOTSTEP, c, _lastRaycastHit.point);
				}
			}
		}

		/// <summary>
		/// Every one of the eight variations starts at weight 1, so the sum is 8.
		/// </summary>
		private void _ResetFootstepsAudio() {
			_audioStepProbSum = 8f;
			for(uint i = 0; i < 8; i++) {
				_audioStepProb[i] = 1;
			}
		}
		
		/// <summary>
		/// Draws a point over the weight sum and walks the running total to find its slot. Starting
		/// from all weights 1 (sum 8), a point of 2.5 passes 1, 2, 3 and picks index 2. That slot
		/// drops to -0.125, and the recovery loop below lifts it to 0, so it cannot be picked next
		/// call and gets back to weight 1 eight calls later. With all weights still 0 (before
		/// ResetState) nothing is picked, index 0 is returned, and each weight rises by 0.125.
		/// </summary>
		public uint ChooseFootstep () {
			float choosePoint = UnityEngine.Random.Range(0, _audioStepProbSum);
			uint currStep = 0;
			float offsetRanges = 0;
			for(uint i = 0; i < 8; i++) {
				offsetRanges += _audioStepProb[i];
				if (choosePoint < offsetRanges) {
					currStep = i;
					// Subtracting the weight plus 0.125 keeps the sum right once the slot is set
					// to -0.125.
					_audioStepProbSum -= _audioStepProb[i] + 0.125f;
					_audioStepProb[i] = -0.125f;
					break;
				}
			}
			// Every slot below full weight, including the one just picked, gains 0.125, and the
			// sum gains the same amount.
			for(uint i = 0; i < 8; i++) {
				if (_audioStepProb[i] < 1) {
					_audioStepProb[i] += 0.125f;
					_audioStepProbSum += 0.125f;
				}
			}
			return currStep;
		}
		
		/// <summary>
		/// Takes the material from the text after the last '-' in the grabber's name, or
		/// "metal_dull" if there is none. It then plays one crouch step clip from that surface at
		/// pitch and volume 1. It needs the SoundManager and does nothing if the key is missing.
		/// </summary>
		public void PlayLedgeGrabSound (Transform ledgeGrabber) {
			// Get Surface info from it's name
			if (!_soundManager || !ledgeGrabber) {
				return;
			}
			string ledgeGrabberName = ledgeGrabber.name;
			string matName = string.Empty;
			int dash_i = ledgeGrabberName.LastIndexOf('-');
			if (dash_i == -1) {
				// Default to metal
				matName = "metal_dull";
			} else {
				// Use funtion to convert material name to surface sound set
				matName = ledgeGrabberName.Substring(dash_i+1);
			}
			SurfaceSoundsSet surfaceProp;
			string key = soundSet + " | " + matName;
			if (!_soundManager.SurfaceSetsDic.TryGetValue(key, out surfaceProp)) {
				return;
			}
			// Moves the footstep chooser on too, so ledge grabs and footsteps share one rotation
			// of variations.
			_currAudioStep = ChooseFootstep();
			if (_currAudioStep >= surfaceProp.crouchStepSounds.Length) {
				return;
			}
			AudioClip snd = surfaceProp.crouchStepSounds[_currAudioStep];
			footstepsAudioSource.pitch = 1.0f;
			footstepsAudioSource.volume = 1.0f;
			footstepsAudioSource.PlayOneShot(snd, 1.0f);
		}

		/// <summary>
		/// Looped look-at sound whose volume follows how fast the look-at direction turns, scaled
		/// by the IK weight, and whose pitch moves between the min and max pitch as the turning
		/// speed goes from the min to the max pitch speed. Volume rises at 100 per second (almost
		/// at once) and falls at 1 per second.
		/// </summary>
		public void Update_Lookat() {
			if (lookatAudioSource) {
				// Check state change and play sound set
				float currFrameVolume = 0;
				float currFramePitch = 1;
				Vector3 currLookatDir = _charController.GetLookatDir();
				if (_charController.IsUsingLookatIK() && prevLookingat) {
					// Recover last look at transform
					float lookatDeltaAngle = Vector3.Angle(prevLookatDir, currLookatDir);
					// Example at 60 fps with the defaults: 180 × 1/60 = 3 degrees gives full
					// volume, so turning 1.5 degrees gives 0.5 before the IK weight.
					float normalizeAngle = lookatVolumeSpeedRef * Time.deltaTime;
					float volumeFactor = lookatDeltaAngle / normalizeAngle;
					if (volumeFactor > 1) {
						volumeFactor = 1;
					}
					currFrameVolume = volumeFactor * _charController.GetLookatIKWeight();
					// With the defaults, 40 and 180 deg/s give about 0.667 and 3 degrees per
					// frame; 1.5 degrees gives t ≈ 0.357 and pitch ≈ 0.4 + 1.6 × 0.357 ≈ 0.97.
					float minAngle = minLookatPitchSpeed * Time.deltaTime;
					float maxAngle = maxLookatPitchSpeed * Time.deltaTime;
					if (lookatDeltaAngle <= minAngle) {
						currFramePitch = minLookatPitch;
					} else if (lookatDeltaAngle >= maxAngle) {
						currFramePitch = maxLookatPitch;
					} else {
						currFramePitch = Mathf.Lerp(minLookatPitch, maxLookatPitch, (lookatDeltaAngle - minAngle) / (maxAngle - minAngle));
					}
				}
				// Store new lookat status
				prevLookatDir = currLookatDir;
				prevLookingat = true;
				// Adjust volume in its own fixed speed transition to reach the target value
				if (lookatAudioSource.volume != currFrameVolume) {
					if (lookatAudioSource.volume < currFrameVolume) {
						lookatAudioSource.volume += 100 * Time.deltaTime;
						if (lookatAudioSource.volume > currFrameVolume) {
							lookatAudioSource.volume = currFrameVolume;
						}
					} else {
						lookatAudioSource.volume -= 1f * Time.deltaTime;
						if (lookatAudioSource.volume < currFrameVolume) {
							lookatAudioSource.volume = currFrameVolume;
						}
					}
					if (lookatAudioSource.volume != 0) {
						if (!lookatAudioSource.isPlaying) {
							lookatAudioSource.Play();
						}
						lookatAudioSource.pitch = currFramePitch;
					} else {
						lookatAudioSource.Pause();
					}
				}
			}
		}
		
		/// <summary>
		/// Rate-limited ragdoll hit sound. Volume is the limb mass times the hit speed, divided by
		/// the reference momentum and capped at ragdollMaxVolume. The surface comes from the
		/// character position, not the contact point. The transform parameter hides the component's
		/// own transform; the Rigidbody is read from the limb that was passed in.
		/// </summary>
		public void PlayRagdollSound (Transform transform, Collision collision) {
			if (impactsAudioSource == null) {
				return;
			}
			float currTime = Time.time;
			float timeElapsed = currTime - _prevRagdollTime;
			// Only one hit sound per 0.18 s, however many limbs collide.
			if (timeElapsed < 0.18f) {
				return;
			}
			_prevRagdollTime = currTime;
			
			SurfaceSoundsSet audioProps = DetectUnderSurfaceAudioProperties(2f);
			
			if (audioProps != null) {
				_currAudioStep = ChooseFootstep();
				if (_currAudioStep < audioProps.ragdollSounds.Length && audioProps.ragdollSounds [_currAudioStep]) {
					float referenceMomentum = ragdollAverageMass * ragdollAverageVelocity;
					float impactForce = 0;
					float weightFactor = ragdollAverageMass; // Default weight;
					Rigidbody rigb = transform.GetComponent<Rigidbody>();
					if (rigb) {
						weightFactor = rigb.mass;
						if (weightFactor < ragdollMinMass) {
							weightFactor = ragdollMinMass;
						}
					}
					// Hit speed is the largest part of the relative velocity along any contact
					// normal; with no contacts it stays 0 and the fallback below is used.
					for (int i = 0; i < collision.contacts.Length; i++) {
						float forceMag = Vector3.Project (collision.relativeVelocity, collision.contacts [i].normal).magnitude;
						if (impactForce < forceMag) {
							impactForce = forceMag;
						}
					}
					// Weak hits fall back to the character's last move per physics step as a
					// speed, then to the minimum force.
					if (impactForce < ragdollMinImpactForce) {
						impactForce = (_charController.LastMoveVector / Time.fixedDeltaTime).magnitude;
						if (impactForce < ragdollMinImpactForce) {
							impactForce = ragdollMinImpactForce;
						}
					}
					
					impactForce = weightFactor * impactForce;
					
					// Example: limb mass 12 and hit speed 4 give 48 / 50 = 0.96; very strong hits
					// stop at ragdollMaxVolume.
					float volume = impactForce / referenceMomentum;
					if (volume > ragdollMaxVolume) {
						volume = ragdollMaxVolume;
					}
					impactsAudioSource.volume = volume;
					impactsAudioSource.pitch = 1.0f;
					impactsAudioSource.PlayOneShot(audioProps.ragdollSounds [_currAudioStep], 1.0f);
				}
			}
		}

		/// <summary>
		/// Does nothing with no controller or after death; breathing updates only run from here.
		/// </summary>
		void FixedUpdate() {
			if (!_charController || _charController.IsDead()) {
				return;
			}
			// Only a clip already playing on the cloth source follows movement speed, capped at 1.
			if (synchClothVolumeWithMoveSpeed && clothAudioSource.isPlaying) {
				clothAudioSource.volume = _charController.AbsMovementSpeed;
				if (clothAudioSource.volume > 1) {
					clothAudioSource.volume = 1;
				}
			}
			_Update_Breathing();
		}

		/// <summary>
		/// Plays a short or long cloth variation at most every 0.05 s. In sync mode the clip is set
		/// and restarted so its volume can follow speed in FixedUpdate; otherwise PlayOneShot
		/// layers it.
		/// </summary>
		public void PlayClothSound (bool longSound) {
			if (clothAudioSource == null) {
				return;
			}
			float currTime = Time.time;
			float timeElapsed = currTime - _prevClothSoundTime;
			if (timeElapsed < 0.05f) {
				return;
			}
			_prevClothSoundTime = currTime;
			// The chooser moves on even if the chosen slot is empty, in which case nothing plays.
			uint clothSoundId = _ChooseClothSound();
			if (longSound) {
				if (clothLongSounds[clothSoundId]) {
					float pitch = UnityEngine.Random.Range(clothLongPitchRange.x, clothLongPitchRange.y);
					clothAudioSource.pitch = pitch;
					if (synchClothVolumeWithMoveSpeed) {
						// Note: since the volume is being changed by the movement speed the ouput volume will be higher than the specified currently since it will multiply the volume with the movement speed
						clothAudioSource.clip = clothLongSounds[clothSoundId];
						clothAudioSource.volume = _charController.MovementSpeed;
						clothAudioSource.Play();
					} else {
						clothAudioSource.PlayOneShot(clothLongSounds[clothSoundId]);
					}
				}
			} else if (clothSounds[clothSoundId]) {
				float pitch = UnityEngine.Random.Range(clothPitchRange.x, clothPitchRange.y);
				clothAudioSource.pitch = pitch;
				if (synchClothVolumeWithMoveSpeed) {
					// Note: since the volume is being changed by the movement speed the ouput volume will be higher than the specified currently since it will multiply the volume with the movement speed
					clothAudioSource.clip = clothSounds[clothSoundId];
					clothAudioSource.volume = _charController.AbsMovementSpeed;
					if (clothAudioSource.volume > 1) {
						clothAudioSource.volume = 1;
					}
					clothAudioSource.Play();
				} else {
					clothAudioSource.PlayOneShot(clothSounds[clothSoundId]);
				}
			}
		}

		/// <summary>
		/// Cloth events play on their own source so they can overlap ordinary cloth sounds. The
		/// timestamp is only set when the probability check passes, so calls that fail it do not
		/// delay the next try.
		/// </summary>
		public void PlayClothEventSound () {
			if (clothEventsAudioSource == null) {
				return;
			}
			float currTime = Time.time;
			float timeElapsed = currTime - _prevClothEventSoundTime;
			if (timeElapsed < 0.05f) {
				return;
			}
			if (UnityEngine.Random.value > clothEventSoundProbability) {
				return;
			}
			_prevClothEventSoundTime = currTime;
			uint clothSoundId = _ChooseClothSound();
			if (clothEventsSounds[clothSoundId]) {
				float pitch = UnityEngine.Random.Range(clothEventsPitchRange.x, clothEventsPitchRange.y);
				clothEventsAudioSource.pitch = pitch;
				clothEventsAudioSource.PlayOneShot(clothEventsSounds[clothSoundId]);
			}
		}

		private void _ResetClothAudio() {
			_audioClothProbSum = (float)_clothSoundsNo;
			for(uint i = 0; i < _clothSoundsNo; i++) {
				_audioClothProb[i] = 1;
			}
		}
		
		/// <summary>
		/// Same weighted scheme as ChooseFootstep, over its own eight weights.
		/// </summary>
		private uint _ChooseClothSound () {
			float choosePoint = UnityEngine.Random.Range(0, _audioClothProbSum);
			uint currSoundNo = 0;
			float offsetRanges = 0;
			for(uint i = 0; i < _clothSoundsNo; i++) {
				offsetRanges += _audioClothProb[i];
				if (choosePoint < offsetRanges) {
					currSoundNo = i;
					_audioClothProbSum -= _audioClothProb[i] + 0.125f;
					_audioClothProb[i] = -0.125f;
					break;
				}
			}
			for(uint i = 0; i < _clothSoundsNo; i++) {
				if (_audioClothProb[i] < 1) {
					_audioClothProb[i] += 0.125f;
					_audioClothProbSum += 0.125f;
				}
			}
			return currSoundNo;
		}

		/// <summary>
		/// Voice sound from a set of up to four variations, rate-limited to 0.05 s with the shared
		/// voice timestamp. The target source is stopped first so a new voice clip cuts off the
		/// last one. With no source given, charAudioSource is used.
		/// </summary>
		public void PlayCharSound (AudioClip[] sounds, float volume, AudioSource source = null) {
			if (source == null) {
				source = charAudioSource;
			}
			float currTime = Time.time;
			float timeElapsed = currTime - _prevCharSoundTime;
			if (timeElapsed < 0.05f) {
				return;
			}
			_prevCharSoundTime = currTime;
			uint clothSoundId = _ChooseCharSound();
			if (sounds[clothSoundId]) {
				if (source.isPlaying) {
					source.Stop();
				}
				source.PlayOneShot(sounds[clothSoundId], volume);
			}
		}

		/// <summary>
		/// Plays one given clip with no time gate, stopping the source first. It still moves the
		/// voice chooser on, keeping the array overload's rotation going.
		/// </summary>
		public void PlayCharSound (AudioClip sound, float volume, AudioSource source = null) {
			if (source == null) {
				source = charAudioSource;
			}
			_ChooseCharSound();
			if (source.isPlaying) {
				source.Stop();
			}
			source.PlayOneShot(sound, volume);
		}

		private void _ResetCharAudio() {
			_audioCharProbSum = (float)_charSoundsNo;
			for(uint i = 0; i < _charSoundsNo; i++) {
				_audioCharProb[i] = 1;
			}
		}
		
		/// <summary>
		/// Same weighted scheme with a step of 0.25 over four slots: a picked slot sits at 0 after
		/// the call and is back at weight 1 four calls later.
		/// </summary>
		private uint _ChooseCharSound () {
			float choosePoint = UnityEngine.Random.Range(0, _audioCharProbSum);
			uint currSoundNo = 0;
			float offsetRanges = 0;
			for(uint i = 0; i < _charSoundsNo; i++) {
				offsetRanges += _audioCharProb[i];
				if (choosePoint < offsetRanges) {
					currSoundNo = i;
					_audioCharProbSum -= _audioCharProb[i] + 0.25f;
					_audioCharProb[i] = -0.25f;
					break;
				}
			}
			for(uint i = 0; i < _charSoundsNo; i++) {
				if (_audioCharProb[i] < 1) {
					_audioCharProb[i] += 0.25f;
					_audioCharProbSum += 0.25f;
				}
			}
			return currSoundNo;
		}

		/// <summary>
		/// Sets the clip and plays it, so it replaces whatever charAudioSource was playing and can
		/// be ended by StopIdleEventSound.
		/// </summary>
		public void PlayIdleEventSound (int eventId) {
			if (charAudioSource && eventId < idleEventsSounds.Length) {
				if (idleEventsSounds[eventId]) {
					charAudioSource.clip = idleEventsSounds[eventId];
					charAudioSource.Play();
				}
			}
		}

		public void StopIdleEventSound () {
			if (charAudioSource && charAudioSource.isPlaying) {
				charAudioSource.Stop();
			}
		}

		private void _ResetFXState() {
			_lastUnderGroundFXCollider = null;
		}

		/// <summary>
		/// Only events with configured clips react. A 0.5 s gate on the shared voice timestamp
		/// keeps event voices apart, and the clip is picked evenly from the list, because
		/// Random.Range with ints excludes the upper bound.
		/// </summary>
		private void CharEventCallback (CommonCharController.E_CHAR_EVENT_CALLBACK eventId) {
			List<AudioClip> clips = null;
			if (_charEventClips.TryGetValue(eventId, out clips)) {
				float currTime = Time.time;
				float timeElapsed = currTime - _prevCharSoundTime;
				// Setting the shared timestamp here also blocks the array PlayCharSound for the
				// next 0.05 s.
				if (timeElapsed < 0.5f) {
					return;
				}
				_prevCharSoundTime = currTime;
				if (charAudioSource && charAudioSource.isPlaying) {
					charAudioSource.Stop();
				}
				PlayCharSound(clips[UnityEngine.Random.Range(0, clips.Count)], 1, null);
			}
		}

		/// <summary>
		/// Sets the remembered state back to VERY_TIRED, cancels any waiting transition clip, and
		/// stops and forgets both sources, so the next change makes breathingSource1 current again.
		/// </summary>
		protected void _ResetBreathing () {
			_prevTiredState = CommonCharController.TIRED_STATE.VERY_TIRED;
			_breathingSlowTime = float.MaxValue;
			if (_currBreathingSource) {
				_currBreathingSource.Stop();
				_currBreathingSource = null;
			}
			if (_prevBreathingSource) {
				_prevBreathingSource.Stop();
				_prevBreathingSource = null;
			}
		}

		/// <summary>
		/// The first call after a reset makes source 1 current and source 2 previous; later calls
		/// swap them. The old current keeps its clip so it can fade out.
		/// </summary>
		protected void _ChangedBreathSources () {
			if (_currBreathingSource == null) {
				_currBreathingSource = breathingSource1;
				_prevBreathingSource = breathingSource2;
				return;
			}
			_prevBreathingSource = _currBreathingSource;
			if (_prevBreathingSource == breathingSource1) {
				_currBreathingSource = breathingSource2;
			} else {
				_currBreathingSource = breathingSource1;
			}
		}

		/// <summary>
		/// Stops all breathing sources but keeps their roles, so the next state change goes on from
		/// where they were.
		/// </summary>
		public void StopBreathing () {
			if (_currBreathingSource) {
				_currBreathingSource.Stop();
			}
			if (_prevBreathingSource) {
				_prevBreathingSource.Stop();
			}
			if (breathingChangeSource) {
				breathingChangeSource.Stop();
			}
		}
		
		/// <summary>
		/// On a tiredness change it picks clips and may swap sources; each frame it sets the
		/// volumes of both sources, then it may play a transition clip. Moving up (RESTING to
		/// RESTING_TIRED, TIRED to TIRED_VERY_TIRED) swaps sources so the faster clip fades in.
		/// Entering those states from above keeps the current source and sets the slower clip on
		/// the previous one. It then plans a transition clip after a delay.
		/// </summary>
		protected void _Update_Breathing () {
			if (breathingSource1 == null || breathingSource2 == null) {
				return;
			}
			// Both sources are required; without either, breathing does nothing.
			CommonCharController.TIRED_STATE currTiredState = _charController.TiredState;
			if (currTiredState != _prevTiredState) {
				// Set time to check when the tiredness state changed
				_breathingSlowTime = float.MaxValue;
				switch(currTiredState) {
				case CommonCharController.TIRED_STATE.RESTING:
					_ChangedBreathSources ();
					if (_currBreathingSource.clip != breathSlow) {
						_currBreathingSource.clip = breathSlow;
					}
					break;
				case CommonCharController.TIRED_STATE.RESTING_TIRED:
					// Coming up from RESTING, the new current gets the normal clip while the
					// previous one keeps the slow clip it was given in RESTING.
					if (_prevTiredState == CommonCharController.TIRED_STATE.RESTING) {
						_ChangedBreathSources ();
						if (_currBreathingSource.clip != breathNormal) {
							_currBreathingSource.clip = breathNormal;
						}
					} else {
						// else we'll be lower while we wait the slow time delay if changed since we're swapping audio sources
						if (_prevBreathingSource.clip != breathSlow) {
							_prevBreathingSource.clip = breathSlow;
						}
						_breathingSlowTime = Time.time;
						_currBreathChangeClip = breathNormalToSlow;
						_currBreathingSlowSoundDelay = breathingSlowSoundDelay;
					}
					break;
				case CommonCharController.TIRED_STATE.TIRED:
					if (_prevTiredState == CommonCharController.TIRED_STATE.TIRED_VERY_TIRED) {
						_ChangedBreathSources ();
					}
					if (_currBreathingSource.clip != breathNormal) {
						_currBreathingSource.clip = breathNormal;
					}
					break;
				case CommonCharController.TIRED_STATE.TIRED_VERY_TIRED:
					// Coming up from TIRED, the new current gets the fast clip while the previous
					// one keeps the normal clip.
					if (_prevTiredState == CommonCharController.TIRED_STATE.TIRED) {
						_ChangedBreathSources ();
						if (_currBreathingSource.clip != breathFast) {
							_currBreathingSource.clip = breathFast;
						}
					} else {
						// else we'll be lower while we wait the slow time delay if changed since we're swapping audio sources
						if (_prevBreathingSource.clip != breathNormal) {
							_prevBreathingSource.clip = breathNormal;
						}
						_breathingSlowTime = Time.time;
						_currBreathChangeClip = breathFastToNormal;
						_currBreathingSlowSoundDelay = fastBreathingSlowSoundDelay;
					}
					break;
				case CommonCharController.TIRED_STATE.VERY_TIRED:
					if (_currBreathingSource.clip != breathFast) {
						_currBreathingSource.clip = breathFast;
					}
					break;
				}
				// Only the current source is started here; the previous one keeps whatever it was
				// doing for the crossfade.
				if (!_currBreathingSource.isPlaying) {
					_currBreathingSource.Play();
				}
				_prevTiredState = currTiredState;
			}
			// Steady states give the current source full volume and silence the previous one. The
			// two in-between states split volume by TiredStateFactor: without a curve, a factor of
			// 0.3 gives current 0.3 and previous 0.7.
			switch(currTiredState) {
			case CommonCharController.TIRED_STATE.RESTING:
				_currBreathingSource.volume = 1;
				if (_prevBreathingSource) {
					_prevBreathingSource.volume = 0;
				}
				break;
			case CommonCharController.TIRED_STATE.RESTING_TIRED:
				// Interpolate volume between both sources using tiredness state factor
				// Apply sound curve correction if exists
				float currVolumeFactor = _charController.TiredStateFactor;
				// With a curve, _ApplyCurvedVolume sets both volumes, and the curved value is what
				// is compared with 0.8 below.
				if (slowNormalCurve != null) {
					currVolumeFactor = _ApplyCurvedVolume(slowNormalCurve, currVolumeFactor);
				} else {
					_currBreathingSource.volume = currVolumeFactor;
					if (_prevBreathingSource) {
						_prevBreathingSource.volume = 1 - currVolumeFactor;
					}
				}
				// If sound is over the threshold and the intro sound is still playing then stop it
				if (currVolumeFactor > 0.8f && breathingChangeSource && breathingChangeSource.clip == breathNormalToSlow && breathingChangeSource.isPlaying) {
					breathingChangeSource.Stop();
				}
				break;
			case CommonCharController.TIRED_STATE.TIRED:
				_currBreathingSource.volume = 1;
				if (_prevBreathingSource) {
					_prevBreathingSource.volume = 0;
				}
				break;
			case CommonCharController.TIRED_STATE.TIRED_VERY_TIRED:
				// Interpolate volume between both sources using tiredness state factor
				// Apply sound curve correction if exists
				float prevVolumeFactor = _charController.TiredStateFactor;
				if (normalFastCurve != null) {
					prevVolumeFactor = _ApplyCurvedVolume(normalFastCurve, prevVolumeFactor);
				} else {
					_currBreathingSource.volume = prevVolumeFactor;
					if (_prevBreathingSource) {
						_prevBreathingSource.volume = 1 - prevVolumeFactor;
					}
				}
				// If sound is over the threshold and the intro sound is still playing then stop it
				if (prevVolumeFactor > 0.8f && breathingChangeSource && breathingChangeSource.clip == breathFastToNormal && breathingChangeSource.isPlaying) {
					breathingChangeSource.Stop();
				}
				break;
			case CommonCharController.TIRED_STATE.VERY_TIRED:
				_currBreathingSource.volume = 1;
				if (_prevBreathingSource) {
					_prevBreathingSource.volume = 0;
				}
				break;
			}
			// Play intro breath sound when detected slow breathing (slow/normal/fast)
			if (_breathingSlowTime != float.MaxValue && breathingChangeSource && _currBreathChangeClip && Time.time - _breathingSlowTime >= _currBreathingSlowSoundDelay) {
				breathingChangeSource.clip = _currBreathChangeClip;
				if (!breathingChangeSource.isPlaying) {
					breathingChangeSource.Play();
				}
				// Disable detection until next tiredness state change
				_breathingSlowTime = float.MaxValue;
			}
		}

		/// <summary>
		/// Evaluates the curve at the tiredness factor. A value of 0 or more goes to the current
		/// source and silences the previous one; a negative value silences the current source and
		/// gives its magnitude to the previous one, so -0.4 gives previous volume 0.4. The curved
		/// value is returned for the 0.8 threshold check.
		/// </summary>
		private float _ApplyCurvedVolume (AnimationCurve c, float f) {
			f = c.Evaluate(f);
			if (f >= 0) {
				_currBreathingSource.volume = f;
				_prevBreathingSource.volume = 0;
			} else {
				_currBreathingSource.volume = 0;
				_prevBreathingSource.volume = -f;
			}
			return f;
		}
}
}
