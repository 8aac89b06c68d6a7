/*
 * Drives a character's item aim by keeping an angle in degrees, wrapped to 0-360, around a
 * horizontal axis perpendicular to the character's forward direction as captured at activation,
 * and placing aimTarget on a circle of radius _aimRange around the slot. For player slots, Update
 * reads the mouse or joystick to activate, deactivate, use the item and move the angle, and turns
 * the character when the angle crosses the up/down thresholds. For slots without input, aimTarget
 * is detached in Start, and Update reads the angle back from wherever the target has been moved.
 * The PrepareToActivate coroutine blends the AimIK weight in over activateTime, Update blends it
 * out, and LateUpdate points the item at aimTarget each frame while active.
 */
using RootMotion.FinalIK;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall {
	public class AngularAimSlot : AimSlot {

		public float angleSensitivity = 40.0f;
		public bool activateOnAxis = true;
		public float dynSensAtten = 2.0f;
		public float angleTurnThreshold = 1.0f;
		
		protected AimIK _aimIK;
		protected float _aimIKWeight;
		
		protected bool _pickTarget;
		protected bool _pickTargetCheck;
		protected bool _blendActivate;
		protected float _startTime;
		
		protected bool _playerTurning;
		protected float _angle;
		protected float _lastAngle;
		/// <summary>
		/// Set from the stick or mouse direction via Atan2, but only when the horizontal input
		/// exceeds 0.5 in magnitude.
		/// </summary>
		protected float _lastControlAngle;   //control angle used to turn the character (stick during joystick control)
		protected float _aimRange;
		protected float _originHeight;
		protected Vector3 _aimOffset;
		protected Vector3 _aimForward;
		protected Vector3 _aimRight;
		/// <summary>
		/// Crossing thresholds for turning the character: they start at 94 and 266, and after each
		/// turn they swap to 86 and 274 and back, giving 8 degrees of hysteresis on each side of 90
		/// and 270.
		/// </summary>
		protected float _turnUpAngle;
		protected float _turnDownAngle;
		protected bool _turnActive;
		
		protected bool _activateAfterTurn;
		
		protected bool _trackAimTarget;

		protected float _sensScale;


		// Use this for initialization
		void Start () {

			controller.OnBeginTurnHandler += new CommonCharController.OnBeginTurn(_OnCharacterStartTurn);
			controller.OnEndTurnHandler += new CommonCharController.OnEndTurn(_OnCharacterEndTurn);

			// The aim weight read here is the full weight that later blends ramp up to and down
			// from.
			_aimIK = controller.GetComponent<AimIK>();
			_aimIKWeight = _aimIK.solver.IKPositionWeight;
			
			_angle = 0.0f;
			_lastAngle = 0.0f;
			_lastControlAngle = 0.0f;
			_aimRange = 3.0f;
			
			_useMouse = true;
			_pickTarget = false;
			_pickTargetCheck = true;
			_blendActivate = false;
			_playerTurning = false;
			
			//since we are wrongly considering 0 degrees equal to right (like we do in action plane) and not up
			_turnUpAngle = 94.0f;
			_turnDownAngle = 266.0f;
			_turnActive = false;
			
			_activateAfterTurn = false;
			
			//if not using input we just setup the aim target
			if ( ! _useInput) { aimTarget.parent = null; }
		}


		/// <summary>
		/// Only slots without input honour external activation; it captures the aim frame relative
		/// to the character's current facing and restarts the blend-in coroutine.
		/// </summary>
		public override void Activate (bool value) {

			if (_useInput) { return; }

			IsActive = value;

			if (IsActive) {
				controller.UpdateAnimator();
				_aimOffset = transform.position - controller.transform.position;
				_aimForward = controller.transform.forward;
				// With forward pointing along +Z, Cross(forward, up) is -X, so _aimRight is +X;
				// the angle rotates about -_aimRight.
				_aimRight = -Vector3.Cross(_aimForward, Vector3.up).normalized;
				
				StopCoroutine("PrepareToActivate");
				StartCoroutine("PrepareToActivate");
			} else {
				_currentItem.Activate(false);
			}
		}


		void _OnCharacterStartTurn () {
			_turnActive = true;
		}

		/// <summary>
		/// If the controller turned by itself (not triggered by this slot), an active aim is
		/// mirrored so it keeps pointing the same way in the world; a deferred activation is
		/// completed instead.
		/// </summary>
		void _OnCharacterEndTurn () {
			if ( ! _playerTurning) {
				//we need to modify the target angles besides current angle to keep the effect
				if (IsActive) {
					// Mirrors about the vertical: for example 100 becomes 80 and 30 becomes 150.
					_angle = (((180.0f - _angle) % 360.0f) + 360.0f) % 360.0f;
					_lastAngle = _angle;
					// Toggles the threshold: 94 - Sign(4)*8 = 86, then 86 - Sign(-4)*8 = 94.
					_turnUpAngle = _turnUpAngle - Mathf.Sign(_turnUpAngle-90.0f) * 8;
					_turnDownAngle = _turnDownAngle - Mathf.Sign(_turnDownAngle-270.0f) * 8;
				} else if (_activateAfterTurn) {
					_activateAfterTurn = false;
					IsActive = true;
					_Activate();
				}
			}
			_playerTurning = false;
			_turnActive = false;
		}

		void _Activate () {

			//recalculate angle to keep was original aiming angle but ensure is not 90 .. 270
			//else it will automatically turn character in that direction
			if (_angle > 90 && _angle < 270) { 
				 _angle = (((180.0f - _angle) % 360.0f) + 360.0f) % 360.0f;	
				_lastAngle = _angle;
			}
			
			_turnUpAngle = 94.0f;
			_turnDownAngle = 266.0f;

			_aimOffset = transform.position - controller.transform.position;
			_aimForward = controller.transform.forward;
			_aimRight = -Vector3.Cross(_aimForward, Vector3.up).normalized;
			
			Vector3 aimForward = _aimForward;
			// Angle 0 points along the captured forward direction; larger angles rotate the aim
			// towards world up and over.
			Quaternion rotation = Quaternion.AngleAxis(_angle, -_aimRight);
			aimForward = rotation * aimForward;
			aimTarget.position = transform.position + aimForward * _aimRange;
			
			// Stopping by name first keeps a single ramp running when activation is retriggered.
			StopCoroutine("PrepareToActivate");
			StartCoroutine("PrepareToActivate");
		}
		
		
		void _Deactivate () {
			IsActive = false;
		}
		
		
		// Update is called once per frame
		void Update () {

			if (_currentItem == null) { return; }

			// Fades the AimIK weight out over activateTime from _startTime and disables the
			// component once the weight reaches exactly 0.
			if ( ! IsActive && _aimIK) { 
				if (_aimIK.solver.IKPositionWeight != 0) {
					float t = Mathf.Lerp(0.0f, 1.0f, (Time.time-_startTime) / activateTime);
					_aimIK.solver.IKPositionWeight = (1.0f - t) * _aimIKWeight;
				} else {
					_aimIK.enabled = false;
				}

				if (controller.GetLookAtTarget() == aimTarget.gameObject) {
					controller.SetLookAtTarget (null, 5.0f, 180.0f, 90, false, true, 0.0f, true , false);
				}
			}

			//character control in order to update angle
			if ( ! _useInput) {
				if ( IsActive ) {
					Vector3 aimDiff = aimTarget.position - controller.transform.position - _aimOffset;
					aimDiff.Normalize();
					// Vector3.Angle is unsigned (0-180); the sign of the cross product along
					// _aimRight picks the side, and the result is then wrapped into 0-360.
					_angle = Vector3.Angle (aimDiff, _aimForward);
					_angle = _angle * Mathf.Sign(Vector3.Dot(Vector3.Cross(aimDiff, _aimForward).normalized, _aimRight));
					_angle = ((_angle % 360.0f)+360.0f) % 360.0f;					
					// Maps the angle to 0-1: 90 gives 1, 270 gives 0, and 0 or 180 gives 0.5.
					controller.AimFactor = Mathf.Clamp((Mathf.Sin(_angle * Mathf.Deg2Rad) + 1.0f) / 2.0f, 0.0f, 1.0f);
				}

				return;
			}
			
			
			if (controller.IsDead()) {
				IsActive = false;
				return;
			}
			
			// Activation can come from a pending resume, the right mouse button, or the joystick
			// (either axis movement or the activate button, depending on activateOnAxis).
			if ( ! IsActive ) {
				//interrupted we need to decide if we want to resume active state or just cancel
				if (_resumeAfterInterrupt) {
					IsActive = true;
					_resumeAfterInterrupt = false;
				} else {

					if (Input.GetMouseButtonDown(1)) {
						IsActive = true;
						_useMouse = true;
					}
					if (activateOnAxis) {
						if (Input.GetAxis ("JoystickHAxis") != 0.0f || Input.GetAxis ("JoystickVAxis") != 0.0f) {
							IsActive = true;
							_useMouse = false;
						}
					} else {
						if (Input.GetButtonDown("JoystickItemActivate")) {
							IsActive = true;
							_useMouse = false;
						}
					}
				}
				
				
				if (IsActive) {

					// During a character turn, activation is postponed: the flag is kept and
					// _OnCharacterEndTurn performs _Activate when the turn finishes.
					if (_turnActive) {
						_activateAfterTurn = true;
						_Deactivate();
					} else {
						_Activate();
					}
				
				}
				
				
			} else {
				Transform origin = controller.transform;
				_originHeight = transform.position.y - origin.position.y;

				//check offset in case character has turned around in relation of camera
				if (Vector3.Dot(_aimOffset, origin.right) < 0) {
					// Reflect across up flips only y, so the net result negates the horizontal
					// offset and keeps its height; this moves the aim origin to the other side
					// after the character faces the other way.
					_aimOffset = Vector3.Reflect(- _aimOffset, Vector3.up);
				}

				float sensX = 0.0f;
				float sensY = 0.0f;
				
				if (_useMouse) {

					// Input is ignored while a turn is in progress, so the angle stays still
					// during the turn.
					if ( ! _turnActive) {
						sensY = Input.GetAxis ("MouseYAxis");
						sensX = Input.GetAxis ("MouseXAxis");
					}
					
					if (Input.GetMouseButtonDown (0)) {
						_currentItem.Use();
					}
					
					if ( ! Input.GetMouseButton(1)) {
						_Deactivate();
					}
					
				} else {
					
					float inputY = Input.GetAxis ("JoystickHAxis");
					float inputX = Input.GetAxis ("JoystickVAxis");

					if ( ! _turnActive) {
						sensX = inputY;
						sensY = inputX;
					}
					
					if ( (activateOnAxis && inputY == 0.0f && inputX == 0.0f) ||
					     (! activateOnAxis && Input.GetButtonDown("JoystickItemActivate")) ) {
						_Deactivate();
					}

					if (Input.GetButtonDown("JoystickSelect")) {
						_currentItem.Use();
					}

				}
				
				// The previous angle is saved before any change so the threshold crossing test
				// below compares this frame against the last one.
				_lastAngle = _angle;
				
				
				//update last control angle for detecting changes
				bool needUpdate = false;
				if (Mathf.Abs(sensX) > 0.5f) {
					float valueAngle = Mathf.Atan2(sensY, Mathf.Sign (_aimForward.x) * sensX ) * Mathf.Rad2Deg;
					_lastControlAngle = valueAngle;
				}
				
				//only recalculate angle if we have actual control input
				if (sensY != 0.0f || sensX != 0.0f) {
					needUpdate = true;
					
					// Blends between full and attenuated sensitivity; with the defaults 40 and 2,
					// _sensScale 0 gives 40 and 1 gives 20 degrees per second per unit of input.
					float sensitivity =  angleSensitivity * (1.0f-_sensScale) + _sensScale * angleSensitivity/dynSensAtten;
					float cameraRotationDot = Vector3.Dot(_aimForward, Camera.main.transform.right);
					
					// Vertical input dominates near 0 and 180 degrees (cos) and horizontal input
					// near 90 and 270 (sin); the camera sign keeps horizontal input matching the
					// screen direction.
					_angle += sensitivity * Time.deltaTime * 
						(sensY * Mathf.Cos(_angle * Mathf.Deg2Rad) + sensX * Mathf.Sin(_angle * Mathf.Deg2Rad) * Mathf.Sign(cameraRotationDot));
				}
				
				
				if (needUpdate) {
					
					//keep the angle 0-360
					if (_angle < 0) { _lastAngle = _lastAngle + 360.0f; }
					if (_angle > 360) { _lastAngle = _lastAngle - 360.0f; }
					_angle = (((_angle % 360.0f) + 360.0f) % 360.0f);
					
					//recalculat aimTarget position
					Vector3 aimForward = _aimForward;
					Quaternion rotation = Quaternion.AngleAxis(_angle, -_aimRight);
					aimForward = rotation * aimForward;
					aimTarget.position = transform.position + aimForward * _aimRange;
					
					
				}

				controller.AimFactor = Mathf.Clamp((Mathf.Sin(_angle * Mathf.Deg2Rad) + 1.0f) / 2.0f, 0.0f, 1.0f);
				
				
				if ( ! _turnActive) {
					
					// A sign change of the difference means the angle passed a threshold this
					// frame.
					if ( (Mathf.Sign(_angle-_turnUpAngle) != Mathf.Sign(_lastAngle-_turnUpAngle)) ||
					     (Mathf.Sign(_angle-_turnDownAngle) != Mathf.Sign(_lastAngle-_turnDownAngle))) {
						if ( ! controller.IsMoving()) {
							//rotate the character
							_playerTurning = true;
							SplineCharController splineController = controller as SplineCharController;
							if (fastTurn) {
								// fastTurn flips the facing immediately; otherwise a zero-speed
								// Move towards the opposite direction lets the controller perform
								// the turn.
								splineController.SetFacingDirection(- splineController.FacingDirection, 500.0f, 50.0f);
							} else {
								splineController.Move(-splineController.FacingDirection, 0.0f, false);
							}
							_turnUpAngle = _turnUpAngle - Mathf.Sign(_turnUpAngle-90.0f) * 8;
							_turnDownAngle = _turnDownAngle - Mathf.Sign(_turnDownAngle-270.0f) * 8;
						} else {
							// While moving, the character cannot turn, so the angle is pushed back
							// to its previous value.
							_angle = ((_lastAngle % 360.0f) + 360.0f) % 360.0f; //prevent character from turn and only change angle
						}
					}
				}
			}
		}

		
		void LateUpdate() {
			if (IsActive) {
				_currentItem.transform.LookAt( aimTarget );
			}
		}
		
		
		/// <summary>
		/// Shows the item but keeps it inactive while the weight ramps from 0 to the stored weight;
		/// if the slot is still active afterwards, the item is activated and action planes are
		/// turned off.
		/// </summary>
		IEnumerator PrepareToActivate() {
			
			_currentItem.Show();
			_currentItem.Activate(false);
			if (_aimIK) {
				_aimIK.enabled = true;
				_aimIK.solver.IKPositionWeight = 0.0f;
			}
			
			_startTime = Time.time;
			controller.SetLookAtTarget (aimTarget.gameObject, 5.0f , 180.0f, 90, false, true, 0.0f, true , false);
			
			bool waitingForIK = false;
			float t;
			
			while (IsActive && ! waitingForIK) {
				if (_aimIK) {
					t = 0.0f;
					while (t < 1.0f) {
						t = Mathf.Lerp(0.0f, 1.0f, (Time.time-_startTime) / activateTime);
						_aimIK.solver.IKPositionWeight = t * _aimIKWeight;

						yield return null;
					}
				}
				
				if (IsActive) {
					waitingForIK = true;
					_currentItem.Activate(true);
					_currentItem.UseActionPlanes(false);
				}
				
				yield return null;
			}
			yield break;
		}
		
	}

}
