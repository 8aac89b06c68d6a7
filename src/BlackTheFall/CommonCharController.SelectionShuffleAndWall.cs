/*
 * Handles three areas of a character controller: applying a ledge grab to the platform underneath,
 * a master/child selection link with its animator layer blend and head look-at, and the
 * shuffle-in-place turn toward a pending look-at target. The largest part is the stop-wall check,
 * which derives stop distances from the current movement state and casts descending columns of
 * rays. A forward column runs first, then a lower small-wall column and a backward column. On a
 * hit it picks a stop-wall animator state, pushes the character off the wall, sets a match-target
 * point, and may kill the character when a crusher surface is involved. Stop-wall state persists
 * between calls in fields such as _lastUsedStopWallDistance, _stopWallMatchPos and _wallCollided,
 * with Single.MaxValue as the unset marker. Animator callbacks then move _stopWall to 5 on
 * entering a wall state, and start or shift the match target.
 */
using UnityEngine;
using System;
using Rewired;

namespace BlackTheFall {
public abstract partial class CommonCharController : MonoBehaviour {

	/// <summary>
	/// Attaches the character to the platform that owns the ledge grabber, or starts falling when
	/// the grabber is gone. The platform is the nearest ancestor tagged Platform, with Vector3.up
	/// as its normal. If requested, a one-off impulse of weightForce scaled by the platform's
	/// ledgeGrabWeightFactor is then pushed into it at _charPos along -_currPlatformWeightNormal.
	/// Example: weightForce 700 and factor 0.5 give 350 before the time-step adjustment.
	/// </summary>
	protected void _SetCurrentPlatformLedgeGrabber(Transform grabber, bool applyForceImpulse) {
		// A destroyed or null grabber fails Unity's bool conversion, so the ledge is treated as
		// lost and nothing else runs.
		if (!grabber) {
			_EnterFallFromLedgesSituation();
			return;
		}

		Transform platform = Utils.GetParentWithTag(grabber, "Platform");

		_SetCurrentPlatform(platform, Vector3.up);

		_UpdatePlatformInteractionAndMove(grabber, grabber.position);

		if (applyForceImpulse) {
			// APPLY A DOWNWARDS FORCE + THE WEIGHT OF THE CHARACTER TO THE PLATFORM
			float force = this.weightForce;
			if (_currPlatformProperties) {
				force *= _currPlatformProperties.ledgeGrabWeightFactor;
			}

			// A zero platform factor disables the impulse entirely.
			if (force != 0) {
				_AdjustForceBasedOnTimeStep(ref force);

				// With no dynamic rigidbody on the platform itself, the impulse goes to the active
				// non-kinematic rigidbodies below it instead. The shared list is cleared and
				// refilled with active children only (includeInactive false).
				if (!_currPlatformRigidbody || _currPlatformRigidbody.isKinematic) {
					_currPlatformRigidbodies.Clear();
					_currPlatform.GetComponentsInChildren<Rigidbody>(false, _currPlatformRigidbodies);
					for (int i = 0, imax = _currPlatformRigidbodies.Count; i < imax; ++i) {
						Rigidbody body = _currPlatformRigidbodies[i];
						if (!body.isKinematic) {
							SurfaceProperties surfProps = SurfaceProperties.GetComponent(body.gameObject);
							// A body with its own SurfaceProperties skips the impulse when its
							// factor is zero. A body without one gets the platform-scaled force
							// unchanged, and only when the platform has properties. Example: force
							// 350 and a body factor 2 give 700 on that body.
							if (surfProps) {
								if (surfProps.ledgeGrabWeightFactor != 0) {
		    						// Each body's own factor scales force for that body only.
		    						float bodyForce = force * surfProps.ledgeGrabWeightFactor;
		    						body.AddForceAtPosition(-_currPlatformWeightNormal * bodyForce, _charPos, ForceMode.Impulse);
								}
							} else if (_currPlatformProperties) {
								body.AddForceAtPosition(-_currPlatformWeightNormal * force, _charPos, ForceMode.Impulse);
							}
	    				}
					}
				} else if (_currPlatformProperties) {
		    		// A dynamic platform rigidbody takes the whole impulse, again only when
		    		// platform properties exist.
		    		_currPlatformRigidbody.AddForceAtPosition(-_currPlatformWeightNormal * force, _charPos, ForceMode.Impulse);
	    		}
			}
		}
	}

	/// <summary>
	/// Re-resolves the platform below by casting from _charPos within the fall-detection height; a
	/// miss leaves the current platform untouched.
	/// </summary>
	protected virtual void _ComputeCurrentUnderPlatform() {
		// COMPUTE CURRENT PLATFORM UNDER CHARACTER
		RaycastHit hitPointRay;
		Collider col = CheckRayGroundTouch(_charPos, out hitPointRay, c_fallDetectionHeight, c_aboveGroundStep);

		if (col) {
			_SetCurrentPlatform(hitPointRay);
		}
	}

	/// <summary>
	/// These events are fired from the SelectionMaster setter. The changing event fires on the
	/// character itself before the new master is stored, and the child events fire on the old and
	/// new master objects.
	/// </summary>
	public delegate void OnSelectionMasterChanging(CommonCharController newMaster);
	public event OnSelectionMasterChanging OnSelectionMasterChangingHandler;

	public delegate void OnDeselectChild(CommonCharController selectionChild);
	public event OnDeselectChild OnDeselectChildHandler;

	public delegate void OnSelectChild(CommonCharController selectionChild);
	public event OnSelectChild OnSelectChildHandler;

	/// <summary>
	/// Caches the animator index of the selection layer once, so the weight ramp can address it
	/// every frame.
	/// </summary>
	protected void _Awake_Selected() {
		_selected = false;
		_selectedLayerIdx = animator.GetLayerIndex("Selected Layer");
		_interestTarget = null;
	}

	/// <summary>
	/// Clears the master link first, so its setter notifies the old master and deselects. It then
	/// raises Deselected unconditionally and drops the child reference directly rather than through
	/// SelectionChild.
	/// </summary>
	protected void _ResetCharState_Selection() {
		SelectionMaster = null;
		this.InvokeEventCallback(CommonCharController.E_CHAR_EVENT_CALLBACK.Deselected);
		this._child = null;
		this._selected = false;
		this._interestTarget = null;
	}

	/// <summary>
	/// Ramps the selection layer weight toward 1 while selected and toward 0 otherwise, at
	/// _selectedLayerWeightChangeSpeed per second, clamped at the ends. Animator calls stop once
	/// the end value is reached. Example: speed 4 at a 0.02 s frame adds 0.08 per frame, reaching 1
	/// on the thirteenth frame.
	/// </summary>
	protected void _UpdateSelectedLayerWeight() {
		if (_selected) {
			if (_selectedLayerWeight != 1) {
				this._selectedLayerWeight += this._selectedLayerWeightChangeSpeed * Time.deltaTime;
				if (this._selectedLayerWeight > 1) {
					this._selectedLayerWeight = 1;
				}
				animator.SetLayerWeight(_selectedLayerIdx, _selectedLayerWeight);
			}
		} else if (_selectedLayerWeight != 0) {
			this._selectedLayerWeight -= this._selectedLayerWeightChangeSpeed * Time.deltaTime;
			if (this._selectedLayerWeight < 0) {
				this._selectedLayerWeight = 0;
			}
			animator.SetLayerWeight(_selectedLayerIdx, _selectedLayerWeight);
		}
	}

	protected virtual void OnSelected(bool selected) { }

	/// <summary>
	/// Setting the same value does nothing. Selecting runs OnSelected(true), switches the _zapped
	/// animator state on unless interacting, and raises Selected. Deselecting clears the look-at
	/// target and raises Deselected. Both paths then step the layer weight once immediately.
	/// </summary>
	public virtual bool Selected {
		get {
			return _selected;
		}

		set {
			if (_selected != value) {
				_selected = value;

				if (_selected) {
					this.OnSelected(true);

					if (!this.IsInInteract()) {
						global::Utils.AnimStateManager.ChangeState(animator, ref this._zapped, true);
					}

					this.InvokeEventCallback(CommonCharController.E_CHAR_EVENT_CALLBACK.Selected);
				} else {
					this.OnSelected(false);

					// RESET LAST INTEREST OBJECT
					this.SetLookAtTarget(null, 5);
					this.InvokeEventCallback(CommonCharController.E_CHAR_EVENT_CALLBACK.Deselected);
				}

				this._UpdateSelectedLayerWeight();
			}
		}
	}

	/// <summary>
	/// Re-linking order matters. The old master is told first: its deselect handler fires and its
	/// _child is cleared. The changing event then receives the new master before it is stored.
	/// _selected is forced false when a master is assigned, so the Selected setter sees a change
	/// and replays the selection effects even if already selected; a null master deselects instead.
	/// Finally the new master's select handler fires and its _child points back here.
	/// </summary>
	public virtual CommonCharController SelectionMaster {
		get {
			return _master;
		}

		set {
			if (value == _master) {
				return;
			}

			// detach slaves in a master if any
			if (_master) {
				if (_master.OnDeselectChildHandler != null) {
					_master.OnDeselectChildHandler(this);
				}
				_master._child = null;
			}

			if (this.OnSelectionMasterChangingHandler != null) {
				this.OnSelectionMasterChangingHandler(value);
			}

			_master = value;

			if (_selected && value != null) {
				_selected = false;
			}

			this.Selected = (value != null);

			// attach slaves in a master if any
			if (_master) {
				if (_master.OnSelectChildHandler != null) {
					_master.OnSelectChildHandler(this);
				}
				_master._child = this;
			}
		}
	}

	/// <summary>
	/// Links are driven from the child side. The old child's master setter clears this object's
	/// _child, and the new child's setter sets it. The final assignment covers the case where value
	/// already had this master and its setter returned early. Passing null just detaches the old
	/// child.
	/// </summary>
	public virtual CommonCharController SelectionChild {
		get {
			return _child;
		}

		set {
			if (value == _child) {
				return;
			}

			if (_child) {
				_child.SelectionMaster = null;
			}

			if (value) {
				value.SelectionMaster = this;
			}

			_child = value;
		}
	}

	/// <summary>
	/// Only a character with a master turns its head. While standing still in an idle or denied
	/// state, it looks at the master's head target once that target is at least
	/// lookAtMasterDistanceThreshold away on x or z. Every other case clears the look-at using the
	/// same parameter set.
	/// </summary>
	protected virtual void _Update_Selected() {
		if (this._master != null) {
			// HEAD LOOK AT MASTER
			if (!this.IsMoving()) {
				if (this.IsInIdle() || this.IsInDenied()) {
					GameObject goalHeadRef = this._master.headTarget.gameObject;
					// Distances are checked per axis rather than as a straight-line distance, and
					// height is ignored. Example: with a threshold of 1, offsets of x 0.8 and z
					// 0.9 keep the head unturned.
					if (goalHeadRef && (Mathf.Abs(goalHeadRef.transform.position.x - this._charPos.x) >= this.lookAtMasterDistanceThreshold || Mathf.Abs(goalHeadRef.transform.position.z - this._charPos.z) >= this.lookAtMasterDistanceThreshold)) {
						this.SetLookAtTarget(goalHeadRef, 5, 180, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
					} else {
						this.SetLookAtTarget(null, 5, 180, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
					}
				} else {
					this.SetLookAtTarget(null, 5, 180, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
				}
			} else {
				this.SetLookAtTarget(null, 5, 180, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
			}
		}
	}

	// interest target move (e.g. shuffle), both during synched anim and lookAt
	protected Transform _interestTarget = null;
	public Transform InterestTarget { get { return _interestTarget; } set { _interestTarget = value; } }
	public float ShuffleSpeed { get { return _shuffleSpeed.value; } }
	/// <summary>
	/// Shuffling counts while the shuffle value's magnitude is at least c_fallingGroundCheckHeight,
	/// or while shuffle-to-look-at is enabled and a look-at target is pending. IsDuringShuffleAnim
	/// checks only the first condition.
	/// </summary>
	public bool IsDuringShuffle() { return Math.Abs(_shuffleSpeed.value) >= c_fallingGroundCheckHeight || (_shuffleToLookAt && _currPendingLookAtTarget != null); }
	public bool IsDuringShuffleAnim() { return Math.Abs(_shuffleSpeed.value) >= c_fallingGroundCheckHeight; }

	/// <summary>
	/// Decays the shuffle speed toward zero by slowSpeed per second from either sign, snapping it
	/// to 0 against the _minIdleEventWeight threshold, and pushes each change to the animator. A
	/// speed of exactly 0 is left alone.
	/// </summary>
	protected void _Update_SlowShuffle(float slowSpeed) {
		if (this._shuffleSpeed.value > 0) {
			this._shuffleSpeed.value -= slowSpeed * Time.deltaTime;
			if (this._shuffleSpeed.value < _minIdleEventWeight) {
				this._shuffleSpeed.value = 0;
			}
			global::Utils.AnimStateManager.ChangeState(animator, ref this._shuffleSpeed, this._shuffleSpeed.value);
		} else if (this._shuffleSpeed.value < 0) {
			this._shuffleSpeed.value += slowSpeed * Time.deltaTime;
			if (this._shuffleSpeed.value > _minIdleEventWeight) {
				this._shuffleSpeed.value = 0;
			}
			global::Utils.AnimStateManager.ChangeState(animator, ref this._shuffleSpeed, this._shuffleSpeed.value);
		}
	}

	/// <summary>
	/// Returns the flattened unit direction from the character to the pending look-at target.
	/// Callers must ensure _currPendingLookAtTarget is set. A target straight above or below gives
	/// a zero vector.
	/// </summary>
	protected Vector3 _GetLookAtDestinationVector() {
		Vector3 lookAtVec = _currPendingLookAtTarget.transform.position - _charPos;
		lookAtVec.y = 0;

		lookAtVec = Vector3.Normalize(lookAtVec);
		return lookAtVec;
	}

	/// <summary>
	/// Returns, in degrees, how far past the tolerated angle the character is facing. This is the
	/// unsigned 0–180 angle between the look-at direction and the flattened forward, minus 0.6
	/// times the tolerance; the tolerance is first multiplied by _platformInertiaFactor while a
	/// shuffle is already running. Example: a 90° angle with tolerance 30 and no shuffle gives 90 -
	/// 18 = 72. The raw angle is returned through angleDif.
	/// </summary>
	protected float _ComputeAngleDifForShuffle(Vector3 lookAtVec, float shuffleAngleTolerance, out float angleDif) {
		Vector3 forwardLookDirection = _charRotation * Vector3.forward;
		forwardLookDirection.y = 0;
		angleDif = Vector3.Angle(lookAtVec, forwardLookDirection);
		float adjustedAngleDif = shuffleAngleTolerance;
		if (this._shuffleSpeed.value != 0) {
			adjustedAngleDif *= _platformInertiaFactor;
		}
		adjustedAngleDif *= 0.6f;
		float finalAngleDif = angleDif - adjustedAngleDif;

		return finalAngleDif;
	}

	/// <summary>
	/// Returns true while the remaining angle exceeds difToShuffleTolerance, meaning the character
	/// should turn in place. Otherwise it returns false without touching the speed.
	/// </summary>
	protected bool _UpdateShuffleSpeed(Vector3 lookAtVec, float shuffleAngleTolerance, float fullSpeedAngle, out float angleDif) {
		float finalAngleDif = _ComputeAngleDifForShuffle(lookAtVec, shuffleAngleTolerance, out angleDif);

		// should we walk in place?
		if (finalAngleDif > difToShuffleTolerance) {
			Vector3 forwardLookDirection = _charRotation * Vector3.forward;
			forwardLookDirection.y = 0;
			forwardLookDirection.Normalize();

			float newShuffleSpeed = 0;
			// Only the sign of the cross product's y component is used, choosing the shuffle
			// direction from which side of forward the target lies on.
			float dotProduct = Vector3.Cross(lookAtVec, forwardLookDirection).y;
			if (dotProduct < 0) {
				newShuffleSpeed = -1;
			} else {
				newShuffleSpeed = 1;
			}
			// Nothing is recomputed once the speed already sits at full +1 or -1 in the wanted
			// direction.
			if (this._shuffleSpeed.value != newShuffleSpeed) {
				float prevShuffleSpeed = _shuffleSpeed.value;

				// gets the magnitude of shuffle speed, if it were set as 1 or -1
				if (finalAngleDif > fullSpeedAngle) {
					this._shuffleSpeed.value = 1;
				} else {
					// gets the magnitude of shuffle speed
					this._shuffleSpeed.value = finalAngleDif / fullSpeedAngle;
					if (this._shuffleSpeed.value < 0.1f) {
						this._shuffleSpeed.value = 0.1f;
					}
				}

				// applies shuffle direction (negative speed)
				if (newShuffleSpeed < 0) {
					this._shuffleSpeed.value = -this._shuffleSpeed.value;
				}

				// limits the change of shuffle speed per frame
				float gainInShuffleSpeed = shuffleSpeedMaxGain * Time.deltaTime;
				float speedDif = System.Math.Abs(this._shuffleSpeed.value - prevShuffleSpeed);
				if (speedDif > gainInShuffleSpeed) {
					if (this._shuffleSpeed.value > prevShuffleSpeed) {
						this._shuffleSpeed.value = prevShuffleSpeed + gainInShuffleSpeed;
					} else {
						this._shuffleSpeed.value = prevShuffleSpeed - gainInShuffleSpeed;
					}
				}

				global::Utils.AnimStateManager.ChangeState(animator, ref this._shuffleSpeed, this._shuffleSpeed.value);
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns true while the character still needs to turn toward the pending look-at target.
	/// Beyond lookAtMaxAngle, _pauseWeightBlendLookAt is left as it is. Between the limits it is
	/// cleared and turning continues until within lookAtMinAngle + 1 degree. Once aligned, or with
	/// no target, no shuffle-to-look-at, or a min angle of 180 or more, the shuffle speed decays
	/// instead.
	/// </summary>
	protected virtual bool _FixedUpdate_LookAtShuffle() {
		// is the lookAt Object in sufficient angle dif from current orientation?
		if (_currPendingLookAtTarget && lookAtMinAngle < 180 && _shuffleToLookAt) {
			float angleDif;
			_UpdateShuffleSpeed(_GetLookAtDestinationVector(), lookAtMinAngle, shuffleFullSpeedAngle, out angleDif);
			if (angleDif > lookAtMaxAngle) {
				return true;
	   		} else {
	    		_pauseWeightBlendLookAt = false;
	    		if (angleDif > lookAtMinAngle+1) {
	    			return true;
	    		} else {
	    			_Update_SlowShuffle(shuffleSlowdownSpeed);
					return false;
	    		}
			}
		}
		_Update_SlowShuffle(shuffleSlowdownSpeed);
		return false;
	}

	protected bool _IsInStopWall() {
		// Ledge-climb values 3 and 4 count as stop-wall alongside any nonzero _stopWall value.
		// This check reads state values, while _IsInStopWallAnim reads the current base-layer
		// animator state.
		if (_ledgeClimb.value == 3 || _ledgeClimb.value == 4 || _stopWall.value != 0) {
			return true;
		}
		return false;
	}

	protected bool _IsInStopWallAnim() {
		AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
		if (stateInfo.shortNameHash == c_state_stop_wall_id ||
			stateInfo.shortNameHash == c_state_stop_wall_loop_id ||
			stateInfo.shortNameHash == c_state_stop_wall_push_id ||
			stateInfo.shortNameHash == c_state_stop_wall_in_crouch_id ||
			stateInfo.shortNameHash == c_state_stop_wall_in_crouch_loop_id ||
			stateInfo.shortNameHash == c_state_stop_wall_from_jump_id) {
			return true;
		}
		return false;
	}

	private void _InitStateNames_Wall() {
		// Registers _stopWall against its animator parameter with 0, the value _IsInStopWall
		// treats as not at a wall.
		_stopWall = new global::Utils.AnimState<int>(c_state_stop_wall, 0);
	}

	/// <summary>
	/// Returns each wall field to its idle value. Setting _stopWallMatchPos.x to Single.MaxValue
	/// marks that no match target is pending, which OnWallMatchTarget checks.
	/// </summary>
	private void _ResetCharState_Wall() {
		global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 0);
		_stopWallNoninterruptable = false;
		_wallCollided = false;
		_wallCollideFromJump = false;
		_duringStopWallMatchTarget = false;
		_stopWallMatchPos.x = Single.MaxValue;
		_smallBoxWall = false;
		_smallBoxHeightBias = 0;
	}

	// PLEASE NOTE:
	// - distWall is the _charPos + distance over testDir in where the wall boundary is, when the char is in stop wall position
	// - backTolerance is the distance from _charPos over negative testDir, usually tests forward or lateral walls
	protected bool _HitWallTest(Vector3 startPos, float distWall, Vector3 testDir, float backTolerance, int layersMask, out RaycastHit hitPointRayWall, bool onlyWithMovingCol, bool drawRay = false) {
		// The ray starts backTolerance behind startPos and spans distWall + backTolerance, so a
		// wall already overlapping the start slightly is still found. Example: distWall 0.5 and
		// backTolerance 0.2 give a 0.7 ray starting 0.2 back. Without a collision trigger a
		// layer-masked scene raycast is used. With one, only the _colliders list is tested,
		// optionally restricted to moving colliders.
		startPos -= (testDir * backTolerance);
		Ray ray = new Ray(startPos, testDir);
		if (collisionTrigger == null) {
			hitPointRayWall = Utils.GetIntersectionPointRay(ray, layersMask, true, distWall+backTolerance);
		} else {
			hitPointRayWall = Utils.GetIntersectionPointRayColliders(ray, _colliders, onlyWithMovingCol, distWall+backTolerance, drawRay);
		}

		// A hit counts only when its distance lies between 0 and the full ray length.
		if (hitPointRayWall.distance >= 0 && hitPointRayWall.distance <= (distWall+backTolerance)) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Casts from height above _charPos, never drawing the debug ray.
	/// </summary>
	protected bool _HitWallTest(float height, float distWallStop, Vector3 testDir, float backTolerance, int layersMask, out RaycastHit hitPointRayWall, bool onlyWithMovingCol) {
		Vector3 startPos = _charPos + Vector3.up * height;
		return _HitWallTest(startPos, distWallStop, testDir, backTolerance, layersMask, out hitPointRayWall, onlyWithMovingCol, false );
	}

	/// <summary>
	/// Refuses hits the character must not treat as a wall: the collider refused on a previous ray,
	/// the surface being slid on, or a surface whose canBeWall is false. Each refusal is stored in
	/// lastRefusedCollider so the caller's descending loops skip that collider on lower rays.
	/// surfProps stays null when the first rule refuses a hit.
	/// </summary>
	private bool _HitWallTest(float height, float distWallStop, Vector3 testDir, float backTolerance, int layersMask, out RaycastHit hitPointRayWall, ref Collider lastRefusedCollider, out SurfaceProperties surfProps, bool onlyWithMovingCol) {
		bool hitWall = _HitWallTest(height, distWallStop, testDir, backTolerance, layersMask, out hitPointRayWall, onlyWithMovingCol);
		surfProps = null;
		if (hitWall) {
			if (hitPointRayWall.collider == lastRefusedCollider || (IsSliding() && _lastKnownPlatformProperties.transform == hitPointRayWall.collider.transform)) {
				lastRefusedCollider = hitPointRayWall.collider;
				hitWall = false;
			} else {
				surfProps = SurfaceProperties.GetComponent(hitPointRayWall.collider.gameObject);
				if (surfProps && surfProps.canBeWall == false) {
					lastRefusedCollider = hitPointRayWall.collider;
					hitWall = false;
				}
			}
		}
		return hitWall;
	}

	/// <summary>
	/// Pushes the character back along -testDir when the wall, projected to the character's height,
	/// is closer than distWallStop. At or inside minDistWallStop it snaps to exactly
	/// minDistWallStop from the wall; otherwise it moves at most c_moveFromWallSpeed per second,
	/// never past the distWallStop point. When both distances are equal, any closer position snaps.
	/// Example: stop 0.6, min 0.3, current 0.5 and speed 2 at 0.02 s move the character 0.04.
	/// </summary>
	private void _CheckCollisionEvents_MoveFromWall(RaycastHit hitPointRayWall, float distWallStop, float minDistWallStop, Vector3 testDir) {
		Vector3 projWallCharPos = hitPointRayWall.point;
		projWallCharPos.y = _charPos.y;

		float distToWallProj = (_charPos - projWallCharPos).magnitude;
		if (distToWallProj < distWallStop) {
			if (distToWallProj <= minDistWallStop) {
				_MoveCharacter(projWallCharPos - testDir * minDistWallStop);
			} else {
				Vector3 wallDist = (hitPointRayWall.point - (distWallStop * testDir));
				wallDist.y = _charPos.y;
				Vector3 distVec = wallDist - _charPos;
				float destDist = distVec.magnitude;
				float dist = c_moveFromWallSpeed * Time.deltaTime;
				if (dist > destDist) {
					dist = destDist;
				}
				_MoveCharacter(_charPos - testDir * dist);
			}
		}

		// ADAPTS MATCH TARGET (IN CASE THE MOVING WALL MOVED IN THE INTERVAL)
		if (animator.isMatchingTarget) {
			if (_duringStopWallMatchTarget) {
				// _stopWallMatchColPoint is updated even when _BiasWallMatchTarget ignores a delta
				// below its threshold, so such small moves are dropped rather than accumulated.
				Vector3 bias = hitPointRayWall.point - _stopWallMatchColPoint;
				if (bias.x != 0 || bias.y != 0 || bias.z != 0) {
					_stopWallMatchColPoint = hitPointRayWall.point;
					_BiasWallMatchTarget(bias);
				}
			} else {
				_InterruptMatchTarget(false);
			}
		}
	}

	protected int _CheckRayWallLayersMask() {
		// -5 has every bit set except bit 2, so that layer is excluded from the start. Character
		// non-collidable layers and the Player and NPC layers are then cleared as well.
		int layersMask = -5;
		layersMask &= ~Utils.GetCharNonCollidableLayersMask();
		layersMask &= ~((1 << LayerMask.NameToLayer("Player")) | (1 << LayerMask.NameToLayer("NPC")));
		return layersMask;
	}

	/// <summary>
	/// Runs the full stop-wall test for one step. It returns true when the character is held by a
	/// wall or has climbed a small box, and false otherwise. After choosing stop distances from the
	/// state, it runs up to three descending ray columns. The first is a forward column from the
	/// character's height or a factor of it. The second is a lower forward column for small walls,
	/// used when the first misses and the character is not falling. The third is a backward column
	/// for things pressing from behind.
	/// </summary>
	protected virtual bool _CheckCollisionEvents_Wall(bool useWallAnim = true, bool jumpInWall = false, bool backwardCheck = true) {
        // Outside stop-wall, the sticky distance and match position are reset to Single.MaxValue,
        // so a new approach starts from the state-based distances.
        if (this._stopWall.value == 0) {
			this._stopWallMatchPos.x = Single.MaxValue;
			_lastUsedStopWallDistance = Single.MaxValue;
		}

		bool nonDegeneratedState = false;
		// Being at a wall already, or in ledge-climb 3/4, marks a state in which a new wall
		// animation must not start from the forward column.
		if (_stopWall.value != 0 || _ledgeClimb.value == 3 || _ledgeClimb.value == 4) {
			nonDegeneratedState = true;
		}

		// Interaction blocks the whole test only when wall animations are requested.
		if (useWallAnim && IsInInteract()) {
			return false;
		}

		bool startMoveCharacterFromWall = true;
		// During ledge-climb 3/4 the forward columns are skipped, and only the backward check can
		// run.
		if (_ledgeClimb.value == 3 || _ledgeClimb.value == 4) {
			startMoveCharacterFromWall = false;
		}

		float charHeight;
		if (_crouch.value) {
			charHeight = crouchColliderHeight;
		} else {
			charHeight = GetCharHeight();
		}
		float height, heightSmallBox;
		bool falling = _startFall.value || _falling.value || _startFallFromMovement || _IsInFallAnim() || _IsInLandingAnim();
		// jumpWallAnim covers a jump still short of 0.95 on the fall-from-jump value. With
		// _priorToJumpMove at 0, that jump never plays a wall animation.
		bool jumpWallAnim = _jumpState.value != 0 && _fallFromJump.value < 0.95f;
		if (jumpWallAnim && _priorToJumpMove == 0) {
			useWallAnim = false;
		}
		float distWallStop, distWallStopBelow;
		float maxHeight = Single.MaxValue;
		float maxHeightHeightFactor = 0;

		// STOP DISTANCES BASED ON CURRENT STATE
		if (_crouch.value) {
			// Distance priority runs crouch first (sticky if set), then the sticky distance, then
			// a fall not from a jump. After that come a jump or any ledge climb, then running
			// (_movement 2), then walking. The jump or climb case also sets distWallStopJump_Above
			// for rays at or above charHeight times its height factor.
			if (_lastUsedStopWallDistance != Single.MaxValue) {
				distWallStop = _lastUsedStopWallDistance;
				distWallStopBelow = _lastUsedStopWallDistance;
			} else {
				distWallStop = distWallStopCrouch;
				distWallStopBelow = distWallStopCrouch;
			}
		} else if (_lastUsedStopWallDistance != Single.MaxValue) {
			distWallStop = _lastUsedStopWallDistance;
			distWallStopBelow = _lastUsedStopWallDistance;
		} else if (falling && _jumpState.value == 0) {
			distWallStop = distWallStopFall;
			distWallStopBelow = distWallStopFall;
		} else if (jumpWallAnim || _ledgeClimb.value != 0) {
			distWallStop = distWallStopJump;
			distWallStopBelow = distWallStopJump;
			maxHeight = distWallStopJump_Above;
			maxHeightHeightFactor = distWallStopJump_Above_HeightFactor;
		} else if (_movement.value == 2) {
			distWallStop = distWallStopRun;
			distWallStopBelow = distWallStopRun;
		} else {
			distWallStop = distWallStopWalk;
			distWallStopBelow = distWallStopWalk;
		}

		// LAYERS MASK (FOR RAYCASTS CHECK)
		int layersMask = _CheckRayWallLayersMask();

		Vector3 testDir = GetCharOrientation() * Vector3.forward;

		// STOP WALL FROM TURNING
		if (_turn.value && !jumpWallAnim) {
			useWallAnim = false;
		}

		SurfaceProperties surfProps = null;
		bool stop = false;
		bool hitWall = false;
		Collider lastRefusedCollider = null;

		// moveConfirmed compares the last step with the facing. It is 2 when no previous position
		// exists (_prevPos.x at Single.MaxValue) and 0 for a step under 0.00001 on both x and z.
		// It is 1 for a step with a non-negative forward component, and -1 for a backward step.
		int moveConfirmed = 2; // NOT_MATCH_FLAGS
		if (_prevPos.x != Single.MaxValue) {
			Vector3 posDif = _charPos - _prevPos;
			posDif.y = 0;
			if (Mathf.Abs(posDif.x) < 0.00001f && Mathf.Abs(posDif.z) < 0.00001f) {
				moveConfirmed = 0; // REFUSED
			} else {
				float dotProd = Vector3.Dot(testDir, posDif);
				if (dotProd >= 0f) {
					moveConfirmed = 1; // CONFIRMED
				} else {
					moveConfirmed = -1; // REVERSE_CONFIRMED
				}
			}
		}

		if (startMoveCharacterFromWall) {
			bool safeMove = false;
			// safeMove holds when the character is not at a wall and either stood still or stepped
			// backwards. The forward column is then skipped, unless moving colliders exist; in
			// that case it runs, but only against moving colliders.
			if (_stopWall.value == 0 && moveConfirmed != 1 && moveConfirmed != 2) {
				safeMove = true;
			}

			if (!safeMove || _hasMovingColliders) {
				// walkFall covers jumping outside jumpInWall and any ledge climb or fall; it casts
				// from the full height down to wallCheckMinHeight. It is cancelled while landing
				// or when _priorToJumpMove is 0. Otherwise rays start at the full or factored
				// height and stop above the small-wall height.
				bool walkFall = (_jumpState.value != 0 && !jumpInWall) || (_ledgeClimb.value != 0 || _startFall.value || _falling.value) || _startFallFromMovement;
				if (_IsInLandingAnim()) {
					walkFall = false;
				} else if (_priorToJumpMove == 0) {
					walkFall = false;
				}
				if (walkFall) {
					height = charHeight;
					heightSmallBox = this.wallCheckMinHeight;
				} else {
					if (jumpInWall) {
						height = charHeight;
					} else {
						height = charHeight * heightFactorNormalWall;
					}
					heightSmallBox = heightSmallWall + c_onGroundCheckHeight;
				}

				float heightFactor = 1f;
				if (_lastUsedStopWallDistance != Single.MaxValue) {
					// Once a stop distance is sticky, the reach is extended by half; for example,
					// 0.4 becomes 0.6.
					heightFactor = 1.5f;
				}
				bool hitWallMove = false;
				// Each pass lowers the ray by wallCheckPlatformMinWidth and stops at the first
				// accepted hit; the do-while casts at least once. Outside walkFall, a surface with
				// a smallBoxHeightFactor other than 1 counts only when the ray is above
				// heightSmallWall times that factor. Otherwise the hit is ignored and the column
				// continues.
				do {
					if (maxHeight != Single.MaxValue && !jumpInWall && height >= charHeight * maxHeightHeightFactor) {
						hitWallMove = _HitWallTest(height, maxHeight * heightFactor, testDir, distWallStopTolerance, layersMask, out _hitPointRayWall, ref lastRefusedCollider, out surfProps, safeMove);
					} else {
						hitWallMove = _HitWallTest(height, distWallStop * heightFactor, testDir, distWallStopTolerance, layersMask, out _hitPointRayWall, ref lastRefusedCollider, out surfProps, safeMove);
					}

					if (hitWallMove) {
						if (surfProps) {
							if (!walkFall && surfProps.smallBoxHeightFactor != 1f) {
								if (height > heightSmallWall * surfProps.smallBoxHeightFactor) {
									break;
								} else { // small wall box
									hitWallMove = false;
								}
							} else {
								break;
							}
						} else {
							break;
						}
					}
					height -= wallCheckPlatformMinWidth;
				} while (height > heightSmallBox);

				if (hitWallMove) {
					// The wall animation runs only when requested, when no wall or climb state is
					// active, and when the surface, if any, allows stopWallAnimation.
					_useWallAnim = useWallAnim && !nonDegeneratedState;
					if (_useWallAnim && surfProps && !surfProps.stopWallAnimation) {
						useWallAnim = false;
						_useWallAnim = false;
					}

					if (_useWallAnim) {
						_ResetHorizontalMovementState();
						this.InterruptItem = true;

						// Running upright or jumping into the wall picks 2 or 3 at random,
						// crouching picks 4 and walking picks 1. Value 5, set by the enter handler
						// once a wall state starts, is never overwritten here. Running also leaves
						// a current 2 or 3 alone.
						if ((_movement.value == 2 && _crouch.value == false) || jumpInWall) {
							if (_stopWall.value != 2 && _stopWall.value != 3 && _stopWall.value != 5) {
								if (UnityEngine.Random.value < 0.5f) {
									global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 2);
								} else {
									global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 3);
								}
							}
						} else if (_crouch.value == true) {
							if (_stopWall.value != 5) {
								global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 4);
							}
						} else if (_stopWall.value != 5) {
							global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 1);
						}
					}

					_CheckCollisionEvents_MoveFromWall(_hitPointRayWall, distWallStop, distWallStopBelow, testDir);

					// MATCH TARGET
					float matchDistance;
					if (_crouch.value) {
						matchDistance = this.distWallMatchTargetCrouch;
					} else {
						matchDistance = this.distWallMatchTarget;
					}

					// The match position lies matchDistance back from the wall point along
					// -testDir. The wall point is kept so a moving wall can be followed later.
					_stopWallMatchPos = _hitPointRayWall.point - (matchDistance * testDir);
					_stopWallMatchColPoint = _hitPointRayWall.point;

					// INITIALIZE WALL COLLISION TIMER
					if (_wallCollided == false) {
						_wallCollided = true;
						_startWallCollisionTime = Time.fixedTime;
					}
					if (jumpWallAnim) {
						_wallCollideFromJump = true;
						_wallColliderFromJumpTime = _startWallCollisionTime;
					}

					// STOP WALL
					stop = true;

					// CHECK WHETHER WALL WILL MOVE
					if (surfProps && surfProps.crusher) {
						hitWall = true;
					}

					// CHECK SMALL BOX WALL
					if (surfProps) {
						_smallBoxWall = surfProps.smallBox;
						_smallBoxHeightBias = surfProps.smallBoxHeightBias;
					} else {
						_smallBoxWall = false;
						_smallBoxHeightBias = 0;
					}

					// The sticky distance becomes the larger of the match and stop distances.
					if (matchDistance > distWallStop) {
						_lastUsedStopWallDistance = matchDistance;
					} else {
						_lastUsedStopWallDistance = distWallStop;
					}
					_lastUsedStopWallHeight = height;
				} else if (!walkFall) {
					// Low-wall pass, run only when not falling or climbing, using state-specific
					// lower distances. Rays run from just below heightSmallWall down to
					// wallCheckMinHeight inclusive, reusing the heightFactor chosen above. A hit
					// at or below heightSmallerWall passes useSmallBox 0 to the climb.
					if (jumpWallAnim || _ledgeClimb.value != 0) {
						distWallStop = distWallStopJump;
						distWallStopBelow = distWallStopJump;
					} else if (_startFall.value || _falling.value || _startFallFromMovement) {
						distWallStop = distWallStopFall;
						distWallStopBelow = distWallStopFall;
					} else if (_crouch.value) {
						distWallStop = distWallStopCrouch;
					} else if (_movement.value == 2) {
						distWallStop = distWallStopRun_Bellow;
						distWallStopBelow = distWallStop;
					} else {
						distWallStop = distWallStopWalk_Bellow;
						distWallStopBelow = distWallStop;
					}

					height = heightSmallWall - c_onGroundCheckHeight;
					heightSmallBox = this.wallCheckMinHeight;
					float useSmallBox = 1f;
					lastRefusedCollider = null;
					do {
						hitWallMove = _HitWallTest(height, distWallStop * heightFactor, testDir, distWallStopTolerance, layersMask, out _hitPointRayWall, ref lastRefusedCollider, out surfProps, safeMove);
						if (hitWallMove) {
							if (height <= heightSmallerWall) {
								useSmallBox = 0f;
							}
							break;
						}
						height -= wallCheckPlatformMinWidth;
					} while (height >= heightSmallBox);

					if (hitWallMove) {
						// Only a surface marked smallBox can be climbed, and never while crouched
						// or when a small-box wall is set during a wall or climb state. Other hits
						// either play the crouch wall-in (state 4) or just stop and push off the
						// wall.
						bool useSmallBoxClimb = false;
						_useWallAnim = useWallAnim;
						if (_smallBoxWall && nonDegeneratedState) {
							_useWallAnim = false;
						}
						if (_useWallAnim) {
							if ((surfProps != null) && surfProps.smallBox) {
								useSmallBoxClimb = true;
							} else {
								_useWallAnim = false;
							}
						}

						bool smallBoxClimbed = false;
						if (useSmallBoxClimb && !_crouch.value) {
							smallBoxClimbed = _ClimbSmallBox(_hitPointRayWall.point, -testDir, distToSmallBoxClimbFromMovement, useSmallBox);
						} else {
							if (_crouch.value && useWallAnim) {
								if (_stopWall.value != 5) {
									global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 4);
								}
								_ResetHorizontalMovementState();

								// MATCH TARGET
								_stopWallMatchPos = _hitPointRayWall.point - (this.distWallMatchTargetCrouch * testDir);
								_stopWallMatchColPoint = _hitPointRayWall.point;
							}

							_CheckCollisionEvents_MoveFromWall(_hitPointRayWall, distWallStop, distWallStopBelow, testDir);

							// STOP WALL
							stop = true;
						}

						// INITIALIZE WALL COLLISION TIMER
						if (_wallCollided == false) {
							_wallCollided = true;
							_startWallCollisionTime = Time.fixedTime;
						}

						// Small-box fields stay set only when a climb actually started. A
						// successful climb returns at once, skipping the backward check.
						if (surfProps && smallBoxClimbed) {
							_smallBoxWall = surfProps.smallBox;
							_smallBoxHeightBias = surfProps.smallBoxHeightBias;
						} else {
							_smallBoxWall = false;
							_smallBoxHeightBias = 0;
						}
						_lastUsedStopWallDistance = distWallStop;
						_lastUsedStopWallHeight = height;

						// END OF SMALL BOX CLIMB
						if (smallBoxClimbed) {
							return true;
						}
					}
				}
			}
		}

		if (backwardCheck) {
			// MOVING OBJECTS MIGHT HIT A STUCK PLAYER OR NPC
			bool normalState = false;
			// The backward column runs after a backward step or with no previous position, or
			// whenever moving colliders exist. normalState is passed as onlyWithMovingCol, so in
			// the latter case only moving colliders are tested.
			if (moveConfirmed != -1 && moveConfirmed != 2) {
				normalState = true;
			}

			if (!normalState || _hasMovingColliders) {
				height = charHeight;
				heightSmallBox = this.wallCheckMinHeight;
				// Rays go along -testDir from full height down to wallCheckMinHeight inclusive,
				// starting distWallStopBackTolerance in front of the character. Turning uses
				// separate distances, and the run-turn states have their own.
				float checkStep = distWallStopBackTolerance;

				distWallStop = distWallStopBack;
				distWallStopBelow = distWallStopBack;
				if (_turn.value) {
					if ((animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_run_id ||
						 animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_turn_run_reverse_id)) {
						distWallStop = distWallStopBack_Turn_Run;
						distWallStopBelow = distWallStopBack_Turn_Run;
					} else {
						distWallStop = distWallStopBack_Turn;
						distWallStopBelow = distWallStopBack_Turn;
					}
				}

				lastRefusedCollider = null;
				bool test = false;
				do {
					test = _HitWallTest(height, distWallStop, -testDir, checkStep, layersMask, out _hitPointRayWall, ref lastRefusedCollider, out surfProps, normalState);
					// Only surfaces without properties, or with backwardCollide, count from
					// behind. Anything else is discarded and the next lower ray is tried.
					if (test && (surfProps == null || surfProps.backwardCollide)) {
						break;
					}
					test = false;
					height -= wallCheckPlatformMinWidth;
				} while (height >= heightSmallBox);

				if (test) {
					// The push away from a back wall is skipped when a forward stop already
					// positioned the character, or during ledge-climb 3/4.
					if (!stop && _ledgeClimb.value != 3 && _ledgeClimb.value != 4) {
						_CheckCollisionEvents_MoveFromWall(_hitPointRayWall, distWallStop, distWallStopBelow, -testDir);
					}

					// INITIALIZE WALL COLLISION TIMER
					if (_wallCollided == false) {
						_wallCollided = true;
						_startWallCollisionTime = Time.fixedTime;
					}

					// DIE
					if (hitWall || ((_ledgeClimb.value == 3 || _ledgeClimb.value == 4) && (surfProps && surfProps.crusher))) {
						Die(CommonCharController.ANIM_DEATH.DEATH_CRUSHED_RAGDOLL);
					} else if (stop && surfProps && surfProps.crusher) {
						Die(CommonCharController.ANIM_DEATH.DEATH_CRUSHED_RAGDOLL);
					}

					stop = true;
				}
			}
		}

		if (stop) {
			return true;
		}

		// NO STOP WALL TEST
		_wallCollided = false;
		_wallCollideFromJump = false;
		return false;
	}

	/// <summary>
	/// Leaves the wall state. Resetting _stopWall to 0 and interrupting matching happen only when a
	/// wall state was active. Separately, the noninterruptable flag is lifted if this wall code set
	/// it.
	/// </summary>
	protected void _ExitStopWall() {
		if (_stopWall.value != 0) {
			global::Utils.AnimStateManager.ChangeState(animator, ref _stopWall, 0);
			this._InterruptMatchTarget(false);
		}

		if (_stopWallNoninterruptable) {
			SetStateAsNoninterruptable(false, "AnimExitEventHandler_Wall");
			_stopWallNoninterruptable = false;
		}
	}

	/// <summary>
	/// Handles entry into wall animator states. The three wall-in states move _stopWall to 5, which
	/// the wall test's state choice leaves untouched, and the standing and from-jump entries also
	/// end falling. The loop and push states are claimed without changes. Returns false for any
	/// other state.
	/// </summary>
	protected bool AnimEnterEventHandler_Wall(AnimatorStateInfo stateInfo) {
		// simple WallIn entrance
		if (stateInfo.shortNameHash == c_state_stop_wall_from_jump_id) {
			global::Utils.AnimStateManager.ChangeState(animator, ref this._stopWall, 5);
			_EndFalling();
			return true;
		}

		if (stateInfo.shortNameHash == c_state_stop_wall_in_crouch_id) {
			global::Utils.AnimStateManager.ChangeState(animator, ref this._stopWall, 5);
			return true;
		}

		if (stateInfo.shortNameHash == c_state_stop_wall_id) {
			global::Utils.AnimStateManager.ChangeState(animator, ref this._stopWall, 5);
			_EndFalling();
			return true;
		}

		if (stateInfo.shortNameHash == c_state_stop_wall_loop_id) {
			return true;
		}
		if (stateInfo.shortNameHash == c_state_stop_wall_push_id) {
			return true;
		}
		if (stateInfo.shortNameHash == c_state_stop_wall_in_crouch_loop_id) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Relays a push to listeners as the PushWall callback; nothing is sent when no handler is
	/// registered.
	/// </summary>
	private void OnPushWall() {
		if (this.CharEventCallbackHandler != null) {
			this.CharEventCallbackHandler(CommonCharController.E_CHAR_EVENT_CALLBACK.PushWall);
		}
	}

	/// <summary>
	/// Starts wall target matching only when the wall test stored a match position, recording the
	/// current base-layer normalized time as its start.
	/// </summary>
	private void OnWallMatchTarget() {
		if (this._stopWallMatchPos.x != Single.MaxValue) {
			this._stopWallMatchTargetStart = this.animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
			this._duringStopWallMatchTarget = true;
			_UpdateWallMatchTarget();
		}
	}

	/// <summary>
	/// Shifts the match position by a moving wall's displacement, but only during wall matching and
	/// only when some axis moved more than _minIdleEventWeight. It then reapplies the target.
	/// </summary>
	private void _BiasWallMatchTarget(Vector3 bias) {
		if (this._duringStopWallMatchTarget) {
			if (Mathf.Abs(bias.x) > _minIdleEventWeight || Mathf.Abs(bias.y) > _minIdleEventWeight || Mathf.Abs(bias.z) > _minIdleEventWeight) {
				this._stopWallMatchPos += bias;
				this._UpdateWallMatchTarget();
			}
		}
	}
}

}
