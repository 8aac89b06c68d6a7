/*
 * Drives the single player character: it turns input events into the horizontal and vertical
 * values that the spline movement base consumes each physics step. Awake registers the first
 * instance with the GameManager and destroys any later one. Spawn places the character on the
 * spawn spline and ground, then enables all input bits. The handlers attached in RegisterEvents or
 * EnablePlayerInput write into the _player* fields. FixedUpdate copies those fields into the
 * base-class inputs just before base.FixedUpdate runs. _usePlayerInputFlags records which input
 * groups are active and gates run mode, while the animator enter and exit hooks handle the
 * grabbed-by-guard state.
 */
using System;
using UnityEngine;
using Rewired;
using Utils;

namespace BlackTheFall
{
	public class BlackController : SplineCharController
	{
		/// <summary>
		/// Only toggled in Spawn, and only while this object is inactive; its active state then
		/// follows the Fez achievement, and hatObject takes the opposite state.
		/// </summary>
		public GameObject fezObject;
		public GameObject hatObject;
	
		/// <summary>
		/// Filled lazily in Spawn from GameManager.Instance.PlayerCamera; until then the turn,
		/// reset and free-camera code skip the camera because it is null.
		/// </summary>
		protected PlayerCameraController _cameraController;
		
		/// <summary>
		/// Looked up by the "FreeCamera" tag on the first EnableFreeCam call and cached afterwards.
		/// </summary>
		private GameObject _freeCamera;
		/// <summary>
		/// While true, FixedUpdate skips base.FixedUpdate entirely, so the character neither moves
		/// nor animates from input.
		/// </summary>
		protected bool _useFreeCamera;
		
		/// <summary>
		/// The guard NPC whose proximity trigger the player last entered; the grabbed state uses it
		/// to place the character in front of that guard.
		/// </summary>
		protected NavNPCController _nearGuard;
		
		// Input
		protected float _playerHorizontalInput;
		protected bool _playerHorizontalInputRunMode; // Activates walk/run mode only if horizontal movement (also applied on other input modes)

		/// <summary>
		/// Raw vertical value from the handlers; copied into _verticalInput on every
		/// non-free-camera FixedUpdate.
		/// </summary>
		protected float _playerVerticalInput;
		/// <summary>
		/// Set by ResetInput(true) or after a denied interaction; while set, collect presses are
		/// ignored until a release event arrives, so a held button cannot retrigger.
		/// </summary>
		protected bool _playerStartInputResetCollect;
		/// <summary>
		/// Same latch for vertical input: non-zero values are dropped until a zero value arrives.
		/// </summary>
		protected bool _playerStartInputResetVertical;
		
		/// <summary>
		/// Time.time of the last non-zero horizontal input; used to filter zero values that arrive
		/// within _noHorizInputTimeDelta of it.
		/// </summary>
		private float _lastHorizInputTime;
		/// <summary>
		/// Set from whichever horizontal or vertical handler last saw non-zero input, so it
		/// reflects the most recent device across handlers.
		/// </summary>
		private INPUT_TYPE _inputType = INPUT_TYPE.NONE;
		
		/// <summary>
		/// Window in seconds; for example, input 1 at t=2.00 and then 0 at t=2.03 drops the zero,
		/// while a zero at t=2.06 is stored.
		/// </summary>
		private float _noHorizInputTimeDelta = 0.05f;
		
		/// <summary>
		/// Smoothing rates assigned to horizontalSpeedSmoothVelocity; digital or analog and walk or
		/// run pick the pair, and Increase or Decrease is chosen by whether the input asks for more
		/// or less speed.
		/// </summary>
		protected float c_digitalControlMovementSpeedIncreaseVelocity = 10f;
		protected float c_digitalControlMovementSpeedDecreaseVelocity = 5.5f;
		
		protected float c_digitalControlMovementSpeedIncreaseVelocity_Run = 10f;
		protected float c_digitalControlMovementSpeedDecreaseVelocity_Run = 5.5f;
		
		protected float c_analogControlMovementSpeedIncreaseVelocity = 10f;
		protected float c_analogControlMovementSpeedDecreaseVelocity = 5.5f;
		
		protected float c_analogControlMovementSpeedIncreaseVelocity_Run = 10f;
		protected float c_analogControlMovementSpeedDecreaseVelocity_Run = 5.5f; 
		
		protected override void Awake()
		{
			// The base Awake runs first, so base initialisation happens even on the duplicate
			// instance that is destroyed below.
			base.Awake();
			
			if( GameManager.Instance == null ){
				throw( new Exception("BlackController cannot find the GameManager object!") );
			}
			
			// Only one player may exist: the first Awake claims
			// GameManager.Instance.PlayerController, and any later instance destroys its parent
			// object and skips the shader setup.
			if( GameManager.Instance.PlayerController != null ){
				// Ok, there is a player controller already, destroy this as we only allow one player at a time!
				Destroy( transform.parent.gameObject );
				return;
			}else{
				// This is player instance. Set the reference!
				GameManager.Instance.PlayerController = this;
			}
			
			// Materials exposing _RimIntensity are switched to "Standard (Rim)" when that shader
			// is found. Because sharedMaterials are edited, every renderer using the same material
			// sees the change.
			Shader defaultShader = Shader.Find("Standard (Rim)");
			if( defaultShader ){
				SkinnedMeshRenderer[] skinnedMeshRenderers = GetComponentsInChildren<SkinnedMeshRenderer>();
				for( int i=0,skinnedLen=skinnedMeshRenderers.Length;i<skinnedLen;++i ){
					for( int j=0,materialCount=skinnedMeshRenderers[i].sharedMaterials.Length;j<materialCount;++j ){
						if( skinnedMeshRenderers[i].sharedMaterials[j].HasProperty("_RimIntensity") ){
							skinnedMeshRenderers[i].sharedMaterials[j].shader = defaultShader;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Assigns the per-character tuning values read by the base controller for ledges, turning
		/// and spline rotation correction.
		/// </summary>
		protected override void SetupPerCharTypeConsts()
		{
			// Ledge
			_ledgeGoDownHangingFacing_startRotInterpolation = 0.55f;
			_ledgeHangingGoUp_startRotInterpolation = 0.9f;
			
			//---
			_ledge_startHangingGoUpCollision = ledgeHangingHorizInputSensitivity;
			_ledge_startHangingGoDownFallCollision = 0.9f;
			_ledge_startHangingGoDownStillHanging = 0.5f;
			_ledge_startHangingGoDownWallCollision = 0.65f;
			_ledge_startClimbSmallCollision = 0.85f;
			_ledge_startClimbMediumCollision = 0.85f;
			
			// Turning
			c_turnOnSpotDuration = 0.4f;
			c_turnInWalkDuration = 0.4f;
			c_turnInRunDuration = 0.533f;
			c_turnInCrouchIdleDuration = 1.133f;
			c_turnInCrouchWalkDuration = 1.333f;
			
			c_idleTurnInterruptAngle = 10f;
			c_walkTurnInterruptAngle = 10f;
			c_runTurnInterruptAngle = 10f;
			c_crouchIdleInterruptAngle = 90f;
			c_crouchWalkInterruptAngle = 90f;
			
			// Chained assignment: both the default and the current custom correction speed start
			// at 600.
			c_defaultSplineRotCorrectionSpeed = _customSplineRotCorrectionSpeed = 600f;
			
			ledgeGoDownPrepareDistance = 0.4f;
			
			_nonSyncedLayers = new int[]{ 0, 1, 2 };
		}
		
		/// <summary>
		/// Besides the base reset, clears player input with untilRelease set, so buttons held
		/// across the reset are ignored until released; the camera is reset only on a full reset.
		/// </summary>
		protected override void ResetCharState( bool onlyAnimator = false )
		{
			base.ResetCharState( onlyAnimator );
			
			ResetInput( true );
			
			if( !onlyAnimator && _cameraController ){
				_cameraController.ResetState();
			}
			
			_nearGuard = null;
		}
		
		// This function is called when we should be spawning...
		public override void Spawn()
		{
			// A full reset (not only the animator) so input latches, the camera state and the
			// guard reference are cleared before placement.
			ResetCharState( false );
			
			SpawnInfoData spawnInfo = GameDataManager.Instance.SpawnData;
			
			// XXX Be carefull with spline! It could have been moved (see SplinePlatform) or deleted (if spawn point
			//     is inside a captain, that captain could be deactivated and thus the spline, that belongs to the
			//     captain's hierarchy, could have been destroyed!
			// Good assumptions:
			//		-) If the GameManager stored a spline in the spawn info, we are sure we have an independent spline!
			//		-) In all other cases, the spline (if any) is a child of the player gameObject
			if( fezObject != null && !fezObject.activeSelf ){
				// Fez and hat are mutually exclusive; the swap only happens when the fez object
				// exists and is currently inactive.
				bool fezHat = false;
				fezHat = SteamAchievements.IsAchievementUnlocked(ConsoleEvents.Achievement.Fez);
				fezObject.SetActive(fezHat);
				if( hatObject ){
					hatObject.SetActive(!fezHat);
				}
			}
			
			// Spline comes straight from the spawn data; the following division by its Length and
			// the position lookups expect it to be set.
			_currentSpline = spawnInfo.Spline;
			
			if( _currentSpline ){
				_currentPreprocessSpline = _currentSpline.GetComponent<PreprocessSpline>();
			}

			transform.localPosition = new Vector3(0f,0f,0f);
			// Converts the stored arc distance to the spline's normalised parameter; for example,
			// a distance of 5 on a spline of length 20 gives t = 0.25.
			float t = spawnInfo.Distance / _currentSpline.Length;
			Vector3 localPositionOnSpline = _currentSpline.GetPositionOnSpline(t);
			Quaternion rotOnSpline = _currentSpline.GetOrientationOnSpline(t);

			// Horizontal position comes from the spline, and height comes from the spawn data
			// rather than the spline.
			_charPos = new Vector3(localPositionOnSpline.x, spawnInfo.Height, localPositionOnSpline.z);
			
			// First we need to find where we should place the character so he doesn't go through the ground
			Ray ray = new Ray(_charPos + Vector3.up, -Vector3.up);
			
			// -5 is every bit set except bit 2. The character's non-collidable layers and the
			// Player, NPC, Pet and Debris layers are then cleared, so the ground ray only hits
			// world geometry.
			int maskBit = -5;
			maskBit &= ~Utils.GetCharNonCollidableLayersMask();
			maskBit &= ~(1<<LayerMask.NameToLayer("Player") | 1<<LayerMask.NameToLayer("NPC") 
						| 1<<LayerMask.NameToLayer("Pet") | 1<<LayerMask.NameToLayer("Debris"));
			
			// The ray starts one unit above the spawn point and casts straight down with no
			// distance limit to find the ground under the character.
			RaycastHit hit = Utils.GetIntersectionPointRay(ray, maskBit, true, Mathf.Infinity, false, 0xFF0000);
			// Places the character c_fallingGroundCheckHeight above the hit point rather than on
			// it.
			_MoveCharacter(hit.point + Vector3.up * c_fallingGroundCheckHeight);
			
			OnSetDistanceOnSpline( spawnInfo.Distance, _charPos );
			
			_RotateCharacter(GetCorrectedRotOnSpline(rotOnSpline));
			
			// Seeds slot 0 of the previous and closest spline tracking with the spawn spline,
			// distance and t, so the first movement step starts from the spawn location.
			_prevDistanceOnSplineSpline[0] = _currentSpline;
			_closestDistanceOnSpline[0] = spawnInfo.Distance;
			_prevPosOnSpline[0] = t;
			transform.position = _charPos;
			transform.rotation = _charRotation;
			_currPlatform = null;
			_currPlatformRigidbody = null;
			// The platform fields are cleared first, so the character is attached only to whatever
			// the ground ray hit.
			_SetCurrentPlatform( hit );

			bool needRagdollCleanup = false;
			if( deathEffect ){
				// ActivateEffect with ALIVE returns whether it handled ragdoll cleanup; when it
				// returns false, the block below disables the ragdoll and restores animator speed
				// directly.
				needRagdollCleanup = deathEffect.ActivateEffect(ANIM_DEATH.ALIVE, Vector3.zero);
			}
			
			// The ActivateEffect call above should ensure we start alive (using the thrash machinery) but sometimes, seems
			// it doesn't actually clean ragdoll components, so here is a brute force approach to make sure we get alive!
			if( !needRagdollCleanup ){
				EnableRagdoll(false);
				animator.speed = 1f;
			}
			
			// Did we already acquired an instance of the player camera controller?
			if( _cameraController == null ){
				// nope, get the latest instance known by the GameManager
				_cameraController = GameManager.Instance.PlayerCamera;
			}
			
			// int.MaxValue sets every input flag bit, including bit 512, which allows run mode.
			_usePlayerInputFlags = int.MaxValue;
		}
		
		/// <summary>
		/// The handlers attached here are the same set that EnablePlayerInput detaches and
		/// reattaches; each of its calls removes a handler before adding it back, so the
		/// subscriptions do not stack.
		/// </summary>
		protected override void RegisterEvents()
		{
			base.RegisterEvents();
			
			InputController.HorizontalInputEventHandler += HorizontalInputEventHandler;
			InputController.VerticalInputEventHandler += VerticalInputEventHandler;
			InputController.VerticalInputEventHandler2 += VerticalInputClimbEventHandler;
			InputController.MouseInputEventHandler += MouseInputEventHandler;
			InputController.CollectInputEventHandler += OnCollectInputInteract;
			InputController.AdditionalInputEventHandler += AdditionalInputEventHandler;
			
			OnCharacterDeathHandler += PlayerDeathEventLog;
		}
		
		protected override void UnregisterEvents()
		{
			base.UnregisterEvents();
			
			InputController.HorizontalInputEventHandler -= HorizontalInputEventHandler;
			InputController.VerticalInputEventHandler -= VerticalInputEventHandler;
			InputController.VerticalInputEventHandler2 -= VerticalInputClimbEventHandler;
			InputController.MouseInputEventHandler -= MouseInputEventHandler;
			InputController.CollectInputEventHandler -= OnCollectInputInteract;
			InputController.AdditionalInputEventHandler -= AdditionalInputEventHandler;
		}
		
		/// <summary>
		/// Each physics step, copies the latest player input into the base-class input fields and
		/// then runs the base movement update; the copy must come first or the base step would use
		/// the previous values.
		/// </summary>
		protected override void FixedUpdate()
		{
			if( !_useFreeCamera ){
				// Input immunity is applied in each input handler because it is needed for input type thresholding
				// etc ...
				_horizontalInput = _playerHorizontalInput;
				_horizontalInputRunMode = _playerHorizontalInputRunMode;
				_verticalInput = _playerVerticalInput;
				
				base.FixedUpdate();
			}else{
				// While the free camera is active, input is still cleared every step, with
				// untilRelease set, so movement keys used to fly the camera do not reach the
				// character when it is turned off.
				ResetInput(true); // Since we don't call the base.FixedUpdate here, we have to reset input right here
			}
			
			if( Debug.isDebugBuild ){
				// Special debug combinations for killing Black
				Rewired.Player playerInput = InputController.Instance.PlayerInput;
				if( playerInput != null ){
					// Debug builds only: holding Run and Crouch with horizontal below -0.5 and
					// pressing Cancel kills the character; Shift+X does the same from the
					// keyboard.
					if( playerInput.GetButton("Run") && playerInput.GetButton("Crouch") && playerInput.GetAxis("Horizontal") < -0.5f && playerInput.GetButtonDown("Cancel") ){
						Die( ANIM_DEATH.DEATH_SUICIDE );
					}
				}
				
				if( Input.GetKeyDown(KeyCode.X) ){
					if( Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ){
						Die( ANIM_DEATH.DEATH_SUICIDE );
					}
				}
				
				// LET's DEBUG CONTROLS!
				if( Input.GetKeyDown(KeyCode.F2) ){
					EnableFreeCam( !_useFreeCamera );
				}else if( _useFreeCamera && Input.GetKeyDown(KeyCode.F3) ){
					EnableFreeCam( false );
					GameManager.Instance.SpawnAtClosestCheckpoint( _freeCamera.transform.position );
				}
			}
		}
		
		/// <summary>
		/// Does nothing unless both the tagged free camera and the player camera controller exist.
		/// Otherwise it swaps which of the two is active and sets InterruptItem to the same value
		/// as enable.
		/// </summary>
		public void EnableFreeCam( bool enable )
		{
			if( _freeCamera == null ){
				_freeCamera = GameObject.FindWithTag("FreeCamera");
			}
			
			if( _freeCamera && _cameraController ){
				_useFreeCamera = enable;
				Utils.EnableComponents( _freeCamera, enable );
				_cameraController.gameObject.SetActive( !enable );
				
				InterruptItem = enable;
			}
		}
		
		/// <summary>
		/// Logs a "Death" session event with the death code and position, but only when the dying
		/// controller is this one and a session log exists.
		/// </summary>
		private void PlayerDeathEventLog( CommonCharController controller )
		{
			if( controller==this ){
				ANIM_DEATH deathCode = (ANIM_DEATH)_death.value;
				
				if( GameManager.Instance.sessionLog != null )
				{
					GameManager.Instance.sessionLog.AddEvent("Death", Time.realtimeSinceStartup, deathCode.ToString(), 
						new GameSessionEventLocation(transform.position));
				}
			}
		}
		
		protected override void OnRegisterInteraction()
		{
			base.OnRegisterInteraction();
		}
		
		protected override void OnUnregisterInteraction()
		{
			base.OnUnregisterInteraction();
		}

		/// <summary>
		/// isInput true is a press and false is a release. A release clears the collect latch and
		/// _use, while a press tries to interact. Presses are ignored during animator restore, map
		/// events (event values at or above MAP) and a latched reset.
		/// </summary>
		private void OnCollectInputInteract(bool isInput=false)
		{
			if( _restoreAnimatorController ){
				return;
			}

			if( _event.value >= (int)ANIM_EVENTS.MAP || _eventLowPrio.value >= (int)ANIM_EVENTS.MAP ){
				return;
			}
			
			if( isInput ){
				if( _playerStartInputResetCollect ){
					return;
				}
			}else{
				_playerStartInputResetCollect = false;
			}
			
			if( isInput ){
				if( CanInteract() ){
					bool interactionTriggered = false;
					// With exactly one site it is used directly; otherwise, among active sites,
					// the nearest one in front of the character wins over the nearest overall. For
					// example, a site 3 units ahead beats a site 1 unit behind.
					if( _interactionSites != null ){
						if( _interactionSites.Count == 1 ) {
							if( _interactionSites[0].InteractionUse( this ) ) {
								interactionTriggered = true;
							} else {
								InvokeEventCallback(E_CHAR_EVENT_CALLBACK.InteractDenied);
							}
						}else{
							// Check for the closest interactable object and/or forward
							InteractionTrigger closestSite = null;
							InteractionTrigger forwardSite = null;
							float closestDist = float.MaxValue;
							float forwardDist = float.MaxValue;
							foreach( InteractionTrigger site in _interactionSites ) {
								if( site.activeInteraction ) {
									Vector3 vToSite = ( site.target.transform.position - transform.position );
									float distance = Vector3.Magnitude( vToSite );
									if( distance < closestDist ) {
										closestDist = distance;
										closestSite = site;
									}
		
									// A positive dot product with transform.forward means the site
									// lies in the half-space in front of the character.
									if( Vector3.Dot( vToSite, transform.forward ) > 0 && distance < forwardDist ) {
										forwardDist = distance;
										forwardSite = site;
									}
								}
							}

							if( forwardSite != null ) {
								if( forwardSite.InteractionUse( this ) ) {
									interactionTriggered = true;
								} else {
									InvokeEventCallback(E_CHAR_EVENT_CALLBACK.InteractDenied);
								}
							}else if( closestSite != null ) {
								if( closestSite.InteractionUse( this ) ) {
									interactionTriggered = true;
								} else {
									InvokeEventCallback(E_CHAR_EVENT_CALLBACK.InteractDenied);
								}
							}
						}
					}
					
					// _use is set on every press that passes CanInteract, whether or not an
					// interaction fired.
					_use = true;
					// Null or empty site lists also end here. Denied is raised only if the denied
					// state is not already playing, and the collect latch then blocks repeats
					// until release.
					if( interactionTriggered == false ) {
						if( animator.GetCurrentAnimatorStateInfo( 0 ).shortNameHash != c_state_denied_id ) {
							Denied = true;
							_playerStartInputResetCollect = true;
						}
					}
				}
			}else{
				_use = false;
			}
		}
		
		protected override void _OnBeginTurn()
		{
			base._OnBeginTurn();
			
			// The camera turn factor drops to 0 for the duration of a turn and returns to 1 in
			// _OnEndTurn.
			if( _cameraController ) {
				_cameraController.TurnFactor = 0.0f;
			}
		}
		
		protected override void _OnTurn()
		{
			base._OnTurn();
		}
		
		protected override void _OnEndTurn()
		{
			base._OnEndTurn();
			
			if( _cameraController ) {
				_cameraController.TurnFactor = 1.0f;
			}
		}
		
		/// <summary>
		/// Ledge-grab triggers feed _ledgeGrabbers, and NPC triggers track the nearest guard.
		/// </summary>
		protected override void PlayerProximityEventHandler( TRIGGER_TYPE trigger, PLAYER_PROXIMITY_COLLIDER colliderType, Transform collider ) 
		{
			if( colliderType==PLAYER_PROXIMITY_COLLIDER.LEDGE_GRAP) {
				if( trigger == TRIGGER_TYPE.TRIGGER_ENTER ) {
					// Added only if active, not already listed, and carrying a LedgeGrab that is
					// not marked for the pet, so the list holds no duplicates.
					if( collider.gameObject.activeInHierarchy && _ledgeGrabbers.Contains( collider ) == false ) {
						LedgeGrab lg = collider.GetComponent<LedgeGrab>();
						if( lg && !lg.ForPet ){
							_ledgeGrabbers.Add( collider );
						}
					}
				} else if( trigger == TRIGGER_TYPE.TRIGGER_EXIT ) {
					if( _ledgeGrabbers.Contains( collider ) ) {
						// Leaving the grabber the character last fell from clears that record
						// before removal.
						if( collider == _fallFromLedgeGrabber ) {
							_ResetLastFallFromLedgeGrab();
						}
						_ledgeGrabbers.Remove( collider );
					}
				}
			}else if( colliderType == PLAYER_PROXIMITY_COLLIDER.NPC ){
				PlayerTrigger pt = collider.GetComponent<PlayerTrigger>();
				if( pt && pt.controller ){
					NavNPCController npc = pt.controller as NavNPCController;
					if( npc && npc.npcType == NavNPCController.NPC_TYPE.GUARD ){
						// Any trigger other than enter clears _nearGuard, even if it belongs to a
						// different guard from the one stored.
						if( trigger == TRIGGER_TYPE.TRIGGER_ENTER ){
							_nearGuard = npc;
						}else{
							_nearGuard = null;
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Handles entry into the player-grabbed animator state. It forces the PLAYER_GRABBED
		/// event, cancels jump, wall stop and horizontal movement, and marks the state
		/// noninterruptable once; other states go to the base.
		/// </summary>
		protected override bool AnimEnterEventHandler_Events( AnimatorStateInfo stateInfo )
		{
			if( stateInfo.shortNameHash == c_state_player_grabbed_id ) {
				AnimStateManager.ChangeState( animator, ref _event, ANIM_EVENTS.PLAYER_GRABBED );
				AnimStateManager.ChangeState( animator, ref _eventLowPrio, ANIM_EVENTS.NONE );
				
				_ExitJumpState();
				_ExitStopWall();
				_ResetHorizontalMovementState();
				
				// The _eventNoninterruptable flag keeps the noninterruptable call paired with the
				// single release in AnimExitEventHandler_Events.
				if( !_eventNoninterruptable ) {
					SetStateAsNoninterruptable( true, "AnimEnterEventHandler_Events" );
					_eventNoninterruptable = true;
				}
				
				if( _nearGuard ){
					Vector3 charToGuard = new Vector3( _nearGuard.GetCharPos().x, 0f, _nearGuard.GetCharPos().z )
									- new Vector3( _charPos.x, 0f, _charPos.z );
					// Distances are taken on the XZ plane only. The snap happens only when the
					// guard is farther than c_fallingGroundCheckHeight, so very close positions
					// are left alone.
					if( charToGuard.magnitude > c_fallingGroundCheckHeight ){
						charToGuard.Normalize();
						// Faces the character toward the guard, then places it at the guard's
						// position plus an offset in a frame that points from guard to character:
						// 0.8 units along that direction and 0.2 units sideways.
						_RotateCharacter( Quaternion.FromToRotation( Vector3.forward, charToGuard ) );
						
						Quaternion guardRotation = Quaternion.FromToRotation( Vector3.forward, -charToGuard );
						Vector3 empiricFix = guardRotation * new Vector3( -0.2f, 0f, 0.8f );
						_MoveCharacter( _nearGuard.GetCharPos() + empiricFix );
					}
				}
				
				return true;
			}else{
				return base.AnimEnterEventHandler_Events( stateInfo );
			}
		}

		
		protected override bool AnimExitEventHandler_Events( AnimatorStateInfo stateInfo )
		{
			// Clears the events and noninterruptable mark only if PLAYER_GRABBED is still the
			// active event, so another event set meanwhile is not overwritten.
			if( stateInfo.shortNameHash == c_state_player_grabbed_id ) {
				if( _event.value == (int)ANIM_EVENTS.PLAYER_GRABBED ) {
					AnimStateManager.ChangeState( animator, ref _event, ANIM_EVENTS.NONE );
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, ANIM_EVENTS.NONE );
					
					if( _eventNoninterruptable ) {
						SetStateAsNoninterruptable( false, "AnimExitEventHandler_Events" );
						_eventNoninterruptable = false;
					}
				}
				
				return true;
			}else{
				return base.AnimExitEventHandler_Events( stateInfo );
			}
		}

		/// <summary>
		/// Clears both player-side input fields; the base-class copies are cleared by
		/// base.ResetInput. With untilRelease, the collect and vertical latches make held buttons
		/// ineffective until their release is seen.
		/// </summary>
		public override void ResetInput( bool untilRelease )
		{
			base.ResetInput( untilRelease );
			
			_playerHorizontalInput = 0f;
			_playerHorizontalInputRunMode = false;
			_playerVerticalInput = 0f;
			
			if( untilRelease ){
				_playerStartInputResetCollect = true;
				_playerStartInputResetVertical = true;
			}
			
			// Cleared unconditionally, so secondary vertical input never survives a reset.
			_secondaryVerticalInput = false;
		}
		
		
		public int InputFlags{
			get{
				return _usePlayerInputFlags;
			}
		}
		
		/// <summary>
		/// flags 0 applies to all input at once: all six handlers are detached and reattached when
		/// enabling, with every bit set. When disabling, all bits are cleared and any held movement
		/// is zeroed in both the player and base fields.
		/// </summary>
		public void EnablePlayerInput( bool enable, int flags = 0 )
		{
			if( flags == 0 ){
				InputController.HorizontalInputEventHandler -= HorizontalInputEventHandler;
				InputController.VerticalInputEventHandler -= VerticalInputEventHandler;
				InputController.VerticalInputEventHandler2 -= VerticalInputClimbEventHandler;
				InputController.MouseInputEventHandler -= MouseInputEventHandler;
				InputController.CollectInputEventHandler -= OnCollectInputInteract;
				InputController.AdditionalInputEventHandler -= AdditionalInputEventHandler;
				
				if( enable ){
					_usePlayerInputFlags = 0x7fffffff;
					InputController.HorizontalInputEventHandler += HorizontalInputEventHandler;
					InputController.VerticalInputEventHandler += VerticalInputEventHandler;
					InputController.VerticalInputEventHandler2 += VerticalInputClimbEventHandler;
					InputController.MouseInputEventHandler += MouseInputEventHandler;
					InputController.CollectInputEventHandler += OnCollectInputInteract;
					InputController.AdditionalInputEventHandler += AdditionalInputEventHandler;
				}else{
					_usePlayerInputFlags = 0;
					if( _playerHorizontalInput != 0f ){
						_playerHorizontalInput = 0f;
						_playerHorizontalInputRunMode = false;
						_horizontalInput = 0f;
						_horizontalInputRunMode = false;
					}
					
					if( _playerVerticalInput != 0f ){
						_playerVerticalInput = 0f;
						_verticalInput = 0f;
					}
				}
			}else{
				// Nonzero flags toggle only the listed bits. Bits 2, 4, 8, 16 and 32 also detach
				// or attach their handlers, while 64, 128, 256, 512 and 1024 only change the mask.
				// Bit 1 is not handled here.
				if( (flags & 2) != 0 ){
					InputController.HorizontalInputEventHandler -= HorizontalInputEventHandler;
					// Removing before adding keeps one subscription even if enable is called
					// repeatedly.
					if( enable ){
						_usePlayerInputFlags |= 2;
						InputController.HorizontalInputEventHandler += HorizontalInputEventHandler;
					}else{
						_usePlayerInputFlags &= ~2;
						// Zeroes the base horizontal input too, so the character stops on the next
						// physics step instead of keeping the last value.
						if( _playerHorizontalInput != 0f ){
							_playerHorizontalInput = 0f;
							_playerHorizontalInputRunMode = false;
							_horizontalInput = 0f;
							_horizontalInputRunMode = false;
						}
					}
				}
				
				if( (flags & 4) != 0) {
					InputController.VerticalInputEventHandler -= VerticalInputEventHandler;
					InputController.VerticalInputEventHandler2 -= VerticalInputClimbEventHandler;
					// Bit 4 covers both vertical channels: the primary handler and the climb
					// handler.
					if( enable ){
						_usePlayerInputFlags |= 4;
						InputController.VerticalInputEventHandler += VerticalInputEventHandler;
						InputController.VerticalInputEventHandler2 += VerticalInputClimbEventHandler;
					}else{
						_usePlayerInputFlags &= ~4;
						if( _playerVerticalInput != 0f ){
							_playerVerticalInput = 0f;
							_verticalInput = 0f;
						}
					}
				}
				
				if( (flags & 8) != 0 ){
					InputController.MouseInputEventHandler -= MouseInputEventHandler;
					if( enable ){
						_usePlayerInputFlags |= 8;
						InputController.MouseInputEventHandler += MouseInputEventHandler;
					}else{
						_usePlayerInputFlags &= ~8;
					}
				}
				
				if( (flags & 16) != 0 ){
					InputController.CollectInputEventHandler -= OnCollectInputInteract;
					if( enable ){
						_usePlayerInputFlags |= 16;
						InputController.CollectInputEventHandler += OnCollectInputInteract;
					}else{
						_usePlayerInputFlags &= ~16;
					}
				}
				
				if( (flags & 32) != 0 ){
					InputController.AdditionalInputEventHandler -= AdditionalInputEventHandler;
					if( enable ){
						_usePlayerInputFlags |= 32;
						InputController.AdditionalInputEventHandler += AdditionalInputEventHandler;
					}else{
						_usePlayerInputFlags &= ~32;
					}
				}
				
				if( (flags & 64) != 0 ){
					if( enable ){
						_usePlayerInputFlags |= 64;
					}else{
						_usePlayerInputFlags &= ~64;
					}
				}
				
				if( (flags & 256) != 0 ){
					if( enable ){
						_usePlayerInputFlags |= 256;
					}else{
						_usePlayerInputFlags &= ~256;
					}
				}
				
				if( (flags & 1024) != 0 ){
					if( enable ){
						_usePlayerInputFlags |= 1024;
					}else{
						_usePlayerInputFlags &= ~1024;
					}
				}
				
				if( (flags & 128) != 0 ){
					if( enable ){
						_usePlayerInputFlags |= 128;
					}else{
						_usePlayerInputFlags &= ~128;
					}
				}
				
				// Bit 512 is the one that HorizontalInputEventHandler checks before allowing run
				// mode.
				if( (flags & 512) != 0 ){
					if( enable ){
						_usePlayerInputFlags |= 512;
					}else{
						_usePlayerInputFlags &= ~512;
					}
				}
			}
		}
		
		//---
		
		public INPUT_TYPE InputType {
			get {
				return _inputType;
			}
		}

		/// <summary>
		/// Ignores input during animator restore or reset, and for any controller that is not the
		/// registered player. Picks a smoothing rate, then stores the input with run mode allowed
		/// only when flag 512 is set.
		/// </summary>
		public void HorizontalInputEventHandler( float input, INPUT_TYPE inputType, bool isRunMode=true )
		{
			if( _restoreAnimatorController ){
				return;
			}
			
			if( GameManager.Instance.PlayerController != this ){
				return; // there might be two instances of this event handler (for instance playable character switching, kill old, create new)
			}
			
			// Check if some event is pushing it's way
			if( _duringResetAnimator ){
				// A reset event is being performed, the position and rotations could be invalid, so ignore input
				return;
			}

			bool useRunMode = isRunMode;
			
			// Interactions force walk speed, which also changes the doubled comparison value
			// below.
			if( IsInInteract() ){
				useRunMode = false; // Interactions don't suppor run!
			}
			
			float currentInput = input;
			
			// Run mode is twice as fast as walk
			if( useRunMode ){
				currentInput *= 2f;
			}
			
			// The input is compared against current speed in walk units. For example, a controller
			// input of 0.5 in run mode becomes 1.0. If the current speed is 1.5 with the same
			// sign, the input asks for less, and because |1.5| > 1 the analog Decrease_Run rate is
			// used. An opposite-signed input always takes an Increase rate.
			if( currentInput == 0 || System.Math.Sign(_currHorizontalSpeed) == System.Math.Sign(currentInput) ){
				if( System.Math.Abs(_currHorizontalSpeed) > System.Math.Abs(currentInput) ){
					if( inputType == INPUT_TYPE.CONTROLLER ){
						if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
							horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedDecreaseVelocity_Run;
						}else{
							horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedDecreaseVelocity;
						}
					}else{
						if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
							horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedDecreaseVelocity_Run;
						}else{
							horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedDecreaseVelocity;
						}
					}
				}else{
					if( inputType == INPUT_TYPE.CONTROLLER ){
						if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
							horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedIncreaseVelocity_Run;
						}else{
							horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedIncreaseVelocity;
						}
					}else{
						if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
							horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedIncreaseVelocity_Run;
						}else{
							horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedIncreaseVelocity;
						}
					}
					
				}
			}else{
				if( inputType == INPUT_TYPE.CONTROLLER ){
					if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
						horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedIncreaseVelocity_Run;
					}else{
						horizontalSpeedSmoothVelocity = c_analogControlMovementSpeedIncreaseVelocity;
					}
				}else{
					if( System.Math.Abs(_currHorizontalSpeed) > 1.0f ){
						horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedIncreaseVelocity_Run;
					}else{
						horizontalSpeedSmoothVelocity = c_digitalControlMovementSpeedIncreaseVelocity;
					}
				}
			}
			
			// The smoothing rate above is already assigned even when this filter then drops the
			// zero input.
			if( input == 0f ){
				// Use a time delta from the last non-zero input we did receive: a legacy keyboard bug sends zero
				// horizontal input before any real input.
				if( Time.time - _lastHorizInputTime < _noHorizInputTimeDelta ){
					return;
				}
			}else{
				_lastHorizInputTime = Time.time; // Reset Time Delta
				// _inputType is updated only by non-zero input, so releasing the stick does not
				// change the reported device.
				_inputType = inputType; // To be used by the Interaction events! Please note that this value is ambiguous. It can have the input type of the event handlers (horizontal, vertical, mouse)
			}
			
			_playerHorizontalInput = input;
			if( (_usePlayerInputFlags & 512) != 0 ){
				_playerHorizontalInputRunMode = useRunMode;
			}else{
				_playerHorizontalInputRunMode = false;
			}
		}
		
		/// <summary>
		/// Stores vertical input, honouring the release latch. While the animator is being reset
		/// the value is not stored, but the device type and secondary flag still update.
		/// </summary>
		public void VerticalInputEventHandler( float input, INPUT_TYPE inputType )
		{
			if( _restoreAnimatorController ){
				return;
			}
			
			if( GameManager.Instance.PlayerController != this ){
				return; // there might be two instances of this event handler, (for instance playable character switching: kills old one,
				        // create new (???) so let's just double-check
			}
			
			if( input != 0f ){
				if( _playerStartInputResetVertical ){
					return;
				}
			}else{
				_playerStartInputResetVertical = false;
			}
			
			// Check if some event is pushing it's way
			if( !_duringResetAnimator ){
				_playerVerticalInput = input;
			}
			
			if( input != 0f ){
				_inputType = inputType;
				_secondaryVerticalInput = false;
			}
		}
		
		public void VerticalInputClimbEventHandler( float input, INPUT_TYPE inputType )
		{
			if( _restoreAnimatorController ){
				return;
			}
			
			if( GameManager.Instance.PlayerController != this ){
				return; // there might be two instances of this event handler, (for instance playable character switching: kills old one,
				        // create new (???) so let's just double-check
			}
			
			// Keyboard input arriving here is forwarded to the primary vertical handler, but only
			// when non-zero; that handler's latch and filters then apply.
			if( inputType == INPUT_TYPE.KEYBOARD ){
				// If Keyboard input comes from here, it is because of some legacy keyboard bug, so we
				// forward it to the default vertical input event handler instead.
				if( input != 0f ){
					VerticalInputEventHandler(input,inputType);
				}
			}else{
				// Vertical questionable input. When climbing a ledge, forcing vertical input also interfiers with camera. It seems
				// 3 out of 4 people hate it!
				if( _ledgeClimb.value == ANIM_LEDGE_CLIMB.BASE_HANG_DROP && Mathf.Abs(input) > 0.5f ){
					if( inputType != INPUT_TYPE.NONE ){
						_inputType = inputType;
					}
					_playerVerticalInput = input;
					_secondaryVerticalInput = true;
				}
			}
		}
		
		public void AdditionalInputEventHandler( ADDITIONAL_INPUT code, INPUT_TYPE inputType )
		{
			if( _restoreAnimatorController ){
				return;
			}
			
			if( GameManager.Instance.PlayerController != this ){
				return; // there might be two instances of this event handler, (for instance playable character switching: kills old one,
				        // create new (???) so let's just double-check
			}
			
			// Cancel while hanging in BASE_HANG_DROP acts as full downward vertical input (-1).
			if( code == ADDITIONAL_INPUT.CANCEL ){
				if( _ledgeClimb.value == ANIM_LEDGE_CLIMB.BASE_HANG_DROP ){
					_playerVerticalInput = -1f;
				}
			}
		}
		
		private void MouseInputEventHandler( int buttons )
		{
		}
		
		// Disables selection of interaction targets or actual character controller
		public override bool ValidateTarget( DesignatorTarget target )
		{
			if( target.interactionSite != null || target.interactionTrigger != null ){
				return false;
			}
			
			if( target.character != null && target.character == SelectionChild ){
				return false;
			}
			
			if( target.marker && target.marker.owner && target.marker.owner.GetComponent<LedgeGrab>() && SelectionChild!=GameManager.Instance.PetController ){
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// With animation, the character plays a nudge backward if the pet is in front (dot ≥ 0) or
		/// forward otherwise, and no target point is stored. Without animation, _nudgePos is set
		/// 0.8 units from the pet along the pet-to-character line.
		/// </summary>
		public void OnPetNudge( Vector3 petPos, bool useAnim=true )
		{
			if( useAnim ){
				if( Vector3.Dot( petPos - _charPos, transform.forward ) >= 0f ){
					CustomEvent(ANIM_EVENTS.NUDGE_BACKWARD,null);
				}else{
					CustomEvent(ANIM_EVENTS.NUDGE_FORWARD,null);
				}
				
				_nudgePos.x = float.MaxValue;
			}else{
				Vector3 movetoPetDt = _charPos - petPos;
				float mag = movetoPetDt.magnitude;
				// For example, character at (1,0,0) and pet at the origin give a magnitude of 1, a
				// scaled offset of (0.8,0,0) and _nudgePos (1.8,0,0). Near-coincident positions
				// fall back to 0.8 units behind the character.
				if( mag > 0.001f ){
					movetoPetDt *= 0.8f / mag;
				}else{
					movetoPetDt = -transform.forward * 0.8f;
				}
				
				_nudgePos = _charPos + movetoPetDt;
			}
		}
	}
}
