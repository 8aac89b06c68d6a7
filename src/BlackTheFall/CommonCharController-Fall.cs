/*
 * Drives a character's fall, landing and slide through the animator: layer-0 state enter and exit
 * hashes set the fall, land and slide flags, play landing sounds, check fall death and take the
 * noninterruptable lock or give it back. Slope detection probes the ground ahead, under and behind
 * the character to give a signed angle in degrees, and a smoothed slide distance is built from it.
 * Also holds the limb IK targets and weights, the grounder IK switch and the interaction-site
 * bookkeeping. Flag changes go through AnimStateManager.ChangeState, and _fallNoninterruptable
 * mirrors each SetStateAsNoninterruptable request made here so the lock is taken and released
 * once.
 */
using UnityEngine;
using Utils;

namespace BlackTheFall
{
public abstract partial class CommonCharController : MonoBehaviour
{


//------------------------------------------------------------

	protected virtual bool AnimEnterEventHandler_Fall(AnimatorStateInfo stateInfo)
	{
		// Returns true when the entered state is the fall loop, a soft or hard landing, or the
		// slide, and false for any other state.
		if (stateInfo.shortNameHash==c_state_fall_loop_id)
		{
            // With _event nonzero and layer 0 already in the fall loop, it returns at once, so the
            // fall setup below is not run a second time.
            if(_event.value != 0)
			{
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_fall_loop_id)
				{
                    return true;
                }
            }

			// The fall movement decrease is chosen from the speed at the moment of entry; a speed
			// of exactly 1.0 still counts as walking.
			if (_movementSpeed.value > 1.0f)
				_currFallMovementDecrease = c_fallRunMovementDecrease;
			else
				_currFallMovementDecrease = c_fallWalkMovementDecrease;

			ResetInput(false);
			// _StartFall sets _startFall, resets the trajectory and takes the noninterruptable
			// lock; the id 10 is used only in the lock's label text. The next line clears
			// _startFall again because the loop state has already been reached.
			_StartFall(10);
			AnimStateManager.ChangeState(animator, ref _startFall, false);
			AnimStateManager.ChangeState(animator, ref _falling, true);
			AnimStateManager.ChangeState(animator, ref _hardFall, false);
			_EndSlide(); // in case of double actions, the character could be sliding while trying to go to fall
			_ExitStopWall();
			// A fall can begin mid-jump, so the jump state is left here; otherwise both flags
			// would stay set.
			if (_jump.value)
				_ExitJumpState();

			return true;
		}
		else if (stateInfo.shortNameHash==c_state_soft_land_id || stateInfo.shortNameHash==c_state_hard_land_id)
		{
			// On a repeated landing only the start trigger is cleared, so the sound and the
			// fall-death check run once per landing.
			if (_IsInLandingAnim() || _landing.value)  // if another landing triggers before exiting previous on
				AnimStateManager.ChangeState(animator, ref _startLand, false);
			else
			{
				AnimStateManager.ChangeState(animator, ref _startLand, false);
				AnimStateManager.ChangeState(animator, ref _landing, true);
				// Hard or soft is decided by which landing state was entered, and die is false, so
				// only the land voice can play.
				_PlayLandingSound(stateInfo.shortNameHash==c_state_hard_land_id, false);
				_ExitStopWall();
				AnimStateManager.ChangeState(animator, ref _startFall, false);
				AnimStateManager.ChangeState(animator, ref _falling, false);
				AnimStateManager.ChangeState(animator, ref _hardFall, false);


				// This checks fall death and zeroes the fall distance, but becomeInter is false,
				// so the noninterruptable lock stays held; it is released later by _EndFalling, by
				// _CheckNoninterruptableFix_Fall, or by a slide entry.
				_OnEndFall(true, false);
			}
			
			return true;
		}
		else if (stateInfo.shortNameHash==c_state_slide_id)
		{
			// Entering a slide ends the fall without a death check and releases the lock, and
			// clears any landing flags so landing and sliding are not both set.
			_ResetFallingTrajectory();
			AnimStateManager.ChangeState(animator, ref _startSlide, false);
			AnimStateManager.ChangeState(animator, ref _sliding, true);
			// continue the fall even if the character enter a slide
			_OnEndFall(false, true);
			AnimStateManager.ChangeState(animator, ref _startLand, false);
			AnimStateManager.ChangeState(animator, ref _landing, false);
			return true;
		}
		
		return false;
	}


	/// <summary>
	/// Works in three stages: the surface impact sound (only with a footsteps source), the
	/// character voice, then the ground-touch reaction. die takes precedence over hard when picking
	/// the voice.
	/// </summary>
	protected void _PlayLandingSound(bool hard, bool die)
	{
		// play sound 
		bool ranFootstepsDetection = false;
		if (_charSounds && _charSounds.footstepsAudioSource)
		{
			ranFootstepsDetection = true;
			// Probes the surface under the character with unlimited distance; a null result skips
			// every surface sound and effect but still counts as a detection for the ground
			// reaction below.
			SurfaceSoundsSet surfKind = _charSounds.DetectUnderSurfaceAudioProperties(float.MaxValue);
            
			if (surfKind!=null)
			{
				AudioClip fallSound = surfKind.fallLandSound;
				float landVolume = surfKind.fallLandVolume;
				if (hard)
				{
					fallSound = surfKind.fallHardLandSound;
					landVolume = surfKind.fallHardLandVolume;
					if (_charSounds.CanPlaySurfaceFX)
						_charSounds.PlaySurfaceFX(surfKind, " HardFallEnd");
				}
				else
				{
					if (_charSounds.CanPlaySurfaceFX)
						_charSounds.PlaySurfaceFX(surfKind, " FallEnd");
				}

				if (fallSound!=null)
				{
					// Volume grows with the last fall distance and is capped only when the factor
					// is nonzero. Example: base 0.5, distance 4, factor 0.1 gives 0.9; with a
					// maximum of 0.8 it becomes 0.8.
					if (surfKind.fallDistanceVolumeFactor != 0f)
					{
						landVolume += _lastFallDistance * surfKind.fallDistanceVolumeFactor;
						if (landVolume>surfKind.fallDistanceMaxVolume)
							landVolume = surfKind.fallDistanceMaxVolume;
					}

					// The computed volume is set on the source and PlayOneShot uses scale 1, so
					// the source volume alone sets the loudness.
					_charSounds.impactsAudioSource.volume = landVolume;
					_charSounds.impactsAudioSource.PlayOneShot(fallSound, 1.0f);
					if (_lastFallDistance > fallLandSoundEventMinDistance)
						_charSounds.EmitSoundEvent();
				}
			}
		}

		if (_charSounds.charAudioSource)
		{
			if (die)
				_charSounds.PlayCharSound(_charSounds.charFallDeathSounds, _charSounds.charFallDeathVolume);
			else
			{
				if (hard)
					_charSounds.PlayCharSound(_charSounds.charHardLandSounds, _charSounds.charHardLandVolume);
				else
					_charSounds.PlayCharSound(_charSounds.charSoftLandSounds, _charSounds.charSoftLandVolume);
			}
		}

		// ground reaction (grass fall anims, etc) (only if not falling into grass)
		if (HasGroundTouchResponse())
		{
			Collider c;
			Vector3 hitPos;
			// Reuses the collider and hit point from the footsteps detection when it ran, and
			// casts a new downward ray only when it did not.
			if (!ranFootstepsDetection)
			{
				RaycastHit hitInfo;
				c = CheckRayGroundTouch(GetCharPos(), out hitInfo, float.MaxValue, c_aboveGroundStep);
				hitPos = hitInfo.point;
			}
			else
			{
				c = _charSounds.LastUnderCollider;
				hitPos = _charSounds.LastRaycastHit.point; // fast cast to get the points
			}
			if (c)
				TriggerGroundResponse(GROUND_TOUCH_EVENT.FALL_LAND, c, hitPos);
		}
	}


	protected virtual void _ResetFallingTrajectory()
	{
		// float.MaxValue marks that no falling trajectory is being tracked.
		_fallingStartTime = float.MaxValue;
	}


	protected void _EndLanding()
	{
		// The landing-related reset and the Landing update-block bit are cleared only if a landing
		// flag is set, but the Movement bit below is cleared on every call.
		if (_landing.value || _startLand.value)
		{
			_ResetLastFallFromLedgeGrab();
			_ResetFallingTrajectory();
			AnimStateManager.ChangeState(animator, ref _landing, false);
			AnimStateManager.ChangeState(animator, ref _startLand, false);
			// The mask clears just the Landing bit and leaves any other block bits as they are.
			_updateBlock &= (uint)~UpdateBlockTypes.Landing; // update bit = 0
		}
		if ((_updateBlock & (uint)UpdateBlockTypes.Movement) != 0)
			_updateBlock &= (uint)~UpdateBlockTypes.Movement; // update bit = 0
	}



	protected bool AnimExitEventHandler_Fall(AnimatorStateInfo stateInfo)
	{
		if (stateInfo.shortNameHash==c_state_fall_loop_id)
		{
			// Falling is ended only if layer 0 has really left the loop; if the current state is
			// still the fall loop, the flags are kept.
			if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_fall_loop_id)
				_EndFalling();
			return true;
		}
		else if (stateInfo.shortNameHash==c_state_soft_land_id || stateInfo.shortNameHash==c_state_hard_land_id)
		{
			_EndLanding();
			return true;
		}
		else if (stateInfo.shortNameHash==c_state_slide_id)
		{
			if (_charSounds.SlidingSound)
				_charSounds.StopLoopingSound();
			return true;
		}
		
		return false;
	}


	/// <summary>
	/// The lock is requested only when _fallNoninterruptable is false, so repeated calls never
	/// stack requests; id serves only as label text.
	/// </summary>
	protected void _StartFall(uint id = (uint)FALL_REASON.LOST_GROUND)
	{
		_ResetFallingTrajectory();
		AnimStateManager.ChangeState(animator, ref _startFall, true);
		if (!_fallNoninterruptable)
		{
			_fallNoninterruptable = true;
			SetStateAsNoninterruptable(true, "_StartFall " + id);
		}
	}
	
	/// <summary>
	/// Returns true when a fall flag or _startFallFromMovement was active; that path releases the
	/// lock through _OnEndFall. Otherwise any lock still held is released here and false is
	/// returned.
	/// </summary>
	protected bool _EndFalling()
	{
		_ResetFallingTrajectory();

		if (_startFall.value || _falling.value || _startFallFromMovement)
		{
			AnimStateManager.ChangeState(animator, ref _startFall, false);
			AnimStateManager.ChangeState(animator, ref _falling, false);
			AnimStateManager.ChangeState(animator, ref _hardFall, false);
			_startFallFromMovement = false;

			_OnEndFall(false, true);

			return true;
		}

		if (_fallNoninterruptable)
		{
			_fallNoninterruptable = false;
			SetStateAsNoninterruptable(false, "_EndFalling");
		}

		return false;
	}


	/// <summary>
	/// Every call zeroes the current fall distance; the death check runs only when checkDeathByFall
	/// is set, and the lock is released only when becomeInter is set.
	/// </summary>
	protected void _OnEndFall(bool checkDeathByFall, bool becomeInter)
	{
		if (checkDeathByFall)
			_CheckDeathByFall();
		_currFallDistance = 0;
		if (becomeInter)
			if (_fallNoninterruptable)
			{
				_fallNoninterruptable = false;
				SetStateAsNoninterruptable(false, "_OnEndFall");
			}
	}


	protected virtual void _CheckNoninterruptableFix_Fall()
	{
		// Releases a lock still held after every fall and land flag has cleared, unless layer 0 is
		// still in a fall, landing or any jump state, where the lock can legitimately remain.
		if (_fallNoninterruptable && !_startFall.value && !_falling.value && !_startFallFromMovement &&
			!_startLand.value && !_landing.value)
		{
			AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
			int shortHash = stateInfo.shortNameHash;
			if ( shortHash != c_state_fall_loop_id && shortHash != c_state_soft_land_id &&
				 shortHash != c_state_hard_land_id && 
				 shortHash != c_state_jump_idle_id && shortHash != c_state_jump_idle_start_id &&
				 shortHash != c_state_jump_dynamic_id && shortHash != c_state_jump_dynamic_start_id &&
				 shortHash != c_state_jump_run_id && shortHash != c_state_jump_run_start_id)
			{
				_fallNoninterruptable = false;
				SetStateAsNoninterruptable(false, "_CheckNoninterruptableFix_Fall");
			}
		}
	}




	// slide

	public bool IsSliding()
	{
		// Sliding counts as active while a slope is detected or while the decaying slide distance
		// is still larger than c_fallingGroundCheckHeight.
		if (_lastDetectedSlope != 0 || Mathf.Abs(_prevSlideDistance) > c_fallingGroundCheckHeight)
			return true;
		return false;
	}


	protected float _GetCurrentSlideDistance()
	{
		// lower the last slide and add current slide
		float f = _lastKnownPlatformProperties.slideInertiaFactor * slideInertiaFactorMultiplier;
		// Exponential smoothing: the old distance decays by f and the new slope adds its share
		// scaled by (1-f). Example: f 0.8, previous 0.5, slope 10, velocity product 1, step 0.02
		// gives 0.4 + 0.04 = 0.44. Each call advances the stored value.
		_prevSlideDistance = _prevSlideDistance * f + _lastDetectedSlope * _lastKnownPlatformProperties.slideVelocity 
							* slideVelocityMultiplier * Time.fixedDeltaTime*(1f-f);
		return _prevSlideDistance;
	}


	protected bool _CanMoveDuringSlide()
	{
		// With no current platform properties, movement is always allowed.
		if (_currPlatformProperties == null)  // this is possible
			return true;
		// Example: a threshold of 30 allows movement on a slope of -25 but not on one of 35.
		if (Mathf.Abs(_lastDetectedSlope) < _currPlatformProperties.slideNoMoveAngle*slideNoMoveAngleMultiplier)
			return true;
		return false;
	}
	

	protected virtual void _OnBeginSlideAnim()
	{
	}

	public bool IsInSlideAnim()
	{
		if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash==c_state_slide_id)
			return true;
		return false;
	}


	/// <summary>
	/// Clears the slide flags and restarts the slide timer; with mantainLastSlide the slope and the
	/// accumulated distance survive, so IsSliding can still report true.
	/// </summary>
	protected virtual void _EndSlide(bool mantainLastSlide=false)
	{
		AnimStateManager.ChangeState(animator, ref _startSlide, false);
		AnimStateManager.ChangeState(animator, ref _sliding, false);
		_slideAnimStartTime = float.MaxValue;

		if (!mantainLastSlide)
		{
			_prevSlideDistance = 0.0f;
			_lastDetectedSlope = 0.0f;
		}

		if (_charSounds.SlidingSound)
			_charSounds.StopLoopingSound();
	}


	protected void _CheckEnterSlideAnim()
	{
		// Only acts while IsSliding; a slope the character can move on clears any slide flags
		// instead.
		if (IsSliding())
		{
			_ExitStopWall();
			if (!_CanMoveDuringSlide())
			{
				if (!_startSlide.value && !_sliding.value)
				{
					// wait timeout for continusing F+ for moving down an inclined floor
					float timeOut = 0.0f;
					// In the walk state the slide animation waits moveAgainstSlideTime, so the
					// player can keep walking down briefly; in any other state the timeout is 0
					// and the slide starts on the first call.
					if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash==c_state_walk_id)
						timeOut = moveAgainstSlideTime;

					// The timer starts on the first call only; _EndSlide puts the sentinel back.
					if (_slideAnimStartTime == float.MaxValue)
						_slideAnimStartTime = Time.time;

					// The sliding sound is requested on every call while waiting for the timeout.
					_charSounds.PlaySlidingSound();
				
					// check time elapsed
					if (Time.time-_slideAnimStartTime>=timeOut)
					{
						AnimStateManager.ChangeState(animator, ref _startSlide, true);
						_OnBeginSlideAnim();
					}
				}
				else
				{
					// check if the slide is still in effect
					if (HasGroundTouchResponse())
					{
						RaycastHit hitInfo;
						// While already sliding, a short 0.2 ray keeps triggering the slide ground
						// reaction.
						Collider c = CheckRayGroundTouch(GetCharPos(), out hitInfo, 0.2f, c_aboveGroundStep);
						if (c)
							TriggerGroundResponse(GROUND_TOUCH_EVENT.SLIDE, c, hitInfo.point);
					}
				}
			}
			else
			{
				if (_startSlide.value)
					AnimStateManager.ChangeState(animator, ref _startSlide, false);
				if (_sliding.value)
					AnimStateManager.ChangeState(animator, ref _sliding, false);
			}
		}
	}




	// when moving on inclined ground, the controller can't completly move forward to those surfaces
	// in this phase a better slide is decided also in base to the slief of the ground
	protected virtual float OnAnimatorMove_DetectSlope()
	{
		// Returns a signed slope in degrees, or 0 when none is found; a platform forceSlope of
		// zero or more replaces the whole detection.
		float scaleRatio = 1f;

		if (_currPlatformProperties)
			if (_currPlatformProperties.forceSlope >= 0)
				return _currPlatformProperties.forceSlope;

		float checkDist = GetCharWidth()*groundCheckHorizDistFactor*scaleRatio;
		float growHorz = 3.0f;
		float vertOffset = 0.5f;
		Vector3 orient = GetCharOrientation()*Vector3.forward;
		// check front
		RaycastHit hitInfo;
		// First probe is at checkDist ahead; on a miss it tries under the character, then behind.
		// A hit behind widens checkDist by 25% and sets invertDir.
		Collider c = CheckRayGroundTouch(_charPos, out hitInfo, growHorz, vertOffset, orient*checkDist);

		bool needSearchInv = true;
		bool hasNormalPointInv = true;
		bool invertDir = false;
		if (c==null)
		{
			hasNormalPointInv = false;
			c = CheckRayGroundTouch(_charPos, out hitInfo, growHorz, vertOffset, Vector3.zero);
			if (c==null)
			{
				c = CheckRayGroundTouch(_charPos, out hitInfo, growHorz, vertOffset, -orient*checkDist);
				if (c != null)
				{
					checkDist += checkDist*0.25f;
					needSearchInv = false;
					invertDir = true;
				}
			}
		}

		if (c) // search more far away down
		{
			RaycastHit hitInfo2;
			// A second point is sought behind the character. If that misses and the first hit was
			// ahead, it tries under the character, then twice as far ahead, swapping the two hits.
			c = CheckRayGroundTouch(_charPos, out hitInfo2, growHorz, vertOffset, -orient*checkDist);
			if (c==null && hasNormalPointInv)
			{
				c = CheckRayGroundTouch(_charPos, out hitInfo2, growHorz, vertOffset, Vector3.zero);
				if (c==null)
				{
					c = CheckRayGroundTouch(_charPos, out hitInfo2, growHorz, vertOffset, orient*checkDist*2f);
					if (c)
					{
						RaycastHit tmp = hitInfo2;
						hitInfo2 = hitInfo;
						hitInfo = tmp;
						needSearchInv = false;
					}
				}
			}

			if (c)
			{
				Vector3 charPos = GetCharPos();
				float heightMin = hitInfo.point.y-charPos.y;
				float heightMax = hitInfo2.point.y-charPos.y;

                
				// if the two point are almost at the same height, the slide will be not detected
				if (hitInfo.point.y!=hitInfo2.point.y)  // mind that hitInfo could be reversed (hitInfo2 is always the lower one)
				{
					// The heights must differ, and without a forced result one point must lie
					// within _minIdleEventWeight above the character and the other not below it,
					// or the reverse.
					if (!needSearchInv ||
						(heightMin<_minIdleEventWeight && heightMax>(-0.001f)) || 
						(heightMin>(-0.001f) && heightMax<_minIdleEventWeight)) 
					{
						float dot = Vector3.Dot(hitInfo.normal, hitInfo2.normal);
						// Normals must agree to under 60 degrees, so a step or a corner is not
						// taken as a slope.
						if (dot>0.5f)
						{
							// 90 degrees minus the angle between normal and facing gives the
							// incline along the facing: flat ground gives 0, and a dot of 0.5
							// gives 30 degrees. The smaller of the two is kept.
							float ret = 1.5707964f-Mathf.Acos(Mathf.Abs(Vector3.Dot(hitInfo.normal, orient)));
							float ret2 = 1.5707964f-Mathf.Acos(Mathf.Abs(Vector3.Dot(hitInfo2.normal, orient)));
							if (ret2<ret)
								ret = ret2;
							ret *= Mathf.Rad2Deg;

							// check goGround response first, because might be that it has opposite slope than the other ground
							if (Mathf.Abs(heightMin)<_minIdleEventWeight)
								invertDir = true;
							// The sign flips when the reference point is not below the character,
							// or when inverted and the other point is not above it; && binds
							// tighter than || here.
							if (!invertDir && hitInfo.point.y>=charPos.y || invertDir && hitInfo2.point.y<=charPos.y)
								ret = -ret; // reverse

							return ret;
						}
					}
				}
			}
			else
				return 0.0f;
		}

		return 0.0f;
	}



//------------------------------------------------------------
// grounderIK

	public void EnableGrounderIK(bool enable)
	{
		// Turning off always applies, but turning on is refused while the grounder is temporarily
		// disabled.
		if (_grounderIK)
		{
			if (_grounderIK.enabled!=enable)
			{
				if (!enable || !_grounderIKTempDisabled)
					_grounderIK.enabled = enable;
			}
		}
	}

	protected void _TempDisableGrounderIK(bool disable = true)
	{
		// Records the flag and toggles the component only when its state differs.
		_grounderIKTempDisabled = disable;
		if (_grounderIK && _grounderIK.enabled==disable)
			_grounderIK.enabled = !disable;
	}

	//------------------------------------------------------------

	public Transform GetIKTarget(ANIM_IK_TARGET target)
	{
		return _ikTargets[(int)target];
	}

	/// <summary>
	/// Stores the target even when no solver exists for that limb, and passes it on when one does.
	/// </summary>
	public void SetIKTarget(ANIM_IK_TARGET target, Transform t)
	{
		_ikTargets[(int)target] = t;
		if (_ikSolvers[(int)target] != null)
			_ikSolvers[(int)target].target = t;
	}


	public void SetIKWeight(ANIM_IK_TARGET target, float w, bool forRotationToo)
	{
		_ikWeights[(int)target] = w;
		if (_ikSolvers[(int)target] != null)
		{
			// A nonzero foot weight turns the grounder off, and a zero weight asks for it back
			// (still subject to the temporary disable).
			if (target==ANIM_IK_TARGET.LeftFoot || target==ANIM_IK_TARGET.RightFoot)
			{
				if (_grounderIK != null)
				{
					if (w!=0)
						EnableGrounderIK(false);
					else
						EnableGrounderIK(true);
				}
			}
			// The position weight is always set; the rotation weight is set only with
			// forRotationToo. Nothing reaches a solver when none is mapped, though the weight is
			// still stored.
			_ikSolvers[(int)target].SetIKPositionWeight(w);
			if (forRotationToo)
				_ikSolvers[(int)target].SetIKRotationWeight(w);
		}
	}


	protected void _Awake_IK()
	{
		// The look-at solver's configured weight is saved as the maximum and then zeroed; the CCD
		// look-at is preferred, and LookAtIK is fetched only when none is already assigned.
		if (lookAtCCDIK)
		{
			_maxLookAtIKWeight = lookAtCCDIK.solver.IKPositionWeight;
			lookAtCCDIK.solver.IKPositionWeight = 0f;
		}
		else
		{
			if (_lookAtIK == null)
			{
				_lookAtIK = GetComponent<RootMotion.FinalIK.LookAtIK>();
				if (_lookAtIK)
				{
					_maxLookAtIKWeight = _lookAtIK.solver.IKPositionWeight;
					_lookAtIK.solver.IKPositionWeight = 0f;
				}
			}
		}
	}


	protected void _InitState_IK()
	{
		_bipedIK = GetComponent<RootMotion.FinalIK.BipedIK>();
		if (_bipedIK)
		{
			// These slots are indexed by (int)ANIM_IK_TARGET elsewhere, so this order decides
			// which limb each enum value drives.
			_ikSolvers[0] = _bipedIK.solvers.rightHand;
			_ikSolvers[1] = _bipedIK.solvers.leftHand;
			_ikSolvers[2] = _bipedIK.solvers.rightFoot;
			_ikSolvers[3] = _bipedIK.solvers.leftFoot;
		}

		_grounderIK = GetComponent<RootMotion.FinalIK.GrounderBipedIK>();
	}



	private void _ResetCharState_IK()
	{
		// Clears every target and sets each weight to 0; the zero foot weights also ask for the
		// grounder back.
		for (int i=0; i<ik_targets_no; i++)
		{
			SetIKTarget((ANIM_IK_TARGET)i, null);
			SetIKWeight((ANIM_IK_TARGET)i, 0f, true);
		}
	}


	public void UpdateInteractionIK(Transform interactRoot)
	{
		// Resets all limbs first, so a grabber missing under the new root leaves that limb with no
		// target.
		_ResetCharState_IK();

		GameObject go = interactRoot.GetChildWithName("right_hand_grabber", true);
		if (go)
			SetIKTarget(ANIM_IK_TARGET.RightHand, go.transform);

		go = interactRoot.GetChildWithName("left_hand_grabber", true);
		if (go)
			SetIKTarget(ANIM_IK_TARGET.LeftHand, go.transform);

		go = interactRoot.GetChildWithName("right_foot_grabber", true);
		if (go)
			SetIKTarget(ANIM_IK_TARGET.RightFoot, go.transform);

		go = interactRoot.GetChildWithName("left_foot_grabber", true);
		if (go)
			SetIKTarget(ANIM_IK_TARGET.LeftFoot, go.transform);
	}


	private void OnRightHandIK_On()
	{
		// Ignored while the animator is resetting; On sets only the position weight to 1 and needs
		// a target, while Off zeroes position and rotation.
		if (_duringResetAnimator)
			return;

		if (_ikTargets[(int)ANIM_IK_TARGET.RightHand])
			SetIKWeight(ANIM_IK_TARGET.RightHand, 1f, false);
	}

	private void OnRightHandIK_Off()
	{
		if (_duringResetAnimator)
			return;

		SetIKWeight(ANIM_IK_TARGET.RightHand, 0f, true);
	}


	protected void _AdjustMovingHandsIK(Vector3 bias)
	{
		// Only hands whose weight is nonzero have their temporary targets shifted by bias.
		if (_ikWeights[(int)ANIM_IK_TARGET.RightHand]!=0)
		{
			_tempRightHandTarget.transform.position += bias;
		}
		if (_ikWeights[(int)ANIM_IK_TARGET.LeftHand]!=0)
		{
			_tempLeftHandTarget.transform.position += bias;
		}
	}



	private void OnRightHandIKFixed_On()
	{
	}

	private void OnRightHandIKFixed_Off()
	{
	}

	private void OnLeftHandIKFixed_On()
	{
	}

	private void OnLeftHandIKFixed_Off()
	{
	}


	private void OnHandsIKFixed_On()
	{
		OnRightHandIKFixed_On();
		OnLeftHandIKFixed_On();
	}
	
	private void OnHandsIKFixed_Off()
	{
		OnRightHandIKFixed_Off();
		OnLeftHandIKFixed_Off();
	}




	private System.Collections.IEnumerator RightHandIKOn()
	{
		float currWeight = _ikWeights[(int)ANIM_IK_TARGET.RightHand];
		while (currWeight<1f)
		{
			// The ramp reads the stored weight each frame, so outside changes are picked up.
			// Example: speed 2 and a 0.02 frame step add 0.04, so 0 to 1 takes 25 frames, clamped
			// at 1.
			currWeight = _ikWeights[(int)ANIM_IK_TARGET.RightHand] + c_handIKWeightSpeed*Time.deltaTime;
			if (currWeight>1f)
				currWeight = 1f;
			SetIKWeight(ANIM_IK_TARGET.RightHand, currWeight, true);
			yield return null;
		}

		yield break;
	}
	
	private System.Collections.IEnumerator RightHandIKOff()
	{
		float currWeight = _ikWeights[(int)ANIM_IK_TARGET.RightHand];
		while (currWeight>0f)
		{
			// Same ramp as above, going down and clamped at 0.
			currWeight = _ikWeights[(int)ANIM_IK_TARGET.RightHand] - c_handIKWeightSpeed*Time.deltaTime;
			if (currWeight<0f)
				currWeight = 0f;
			SetIKWeight(ANIM_IK_TARGET.RightHand, currWeight, true);
			yield return null;
		}
		
		yield break;
	}

	private System.Collections.IEnumerator LeftHandIKOn()
	{
		float currWeight = _ikWeights[(int)ANIM_IK_TARGET.LeftHand];
		while (currWeight<1f)
		{
			currWeight = _ikWeights[(int)ANIM_IK_TARGET.LeftHand] + c_handIKWeightSpeed*Time.deltaTime;
			if (currWeight>1f)
				currWeight = 1f;
			SetIKWeight(ANIM_IK_TARGET.LeftHand, currWeight, true);
			yield return null;
		}
		
		yield break;
	}
	
	private System.Collections.IEnumerator LeftHandIKOff()
	{
		float currWeight = _ikWeights[(int)ANIM_IK_TARGET.LeftHand];
		while (currWeight>0f)
		{
			currWeight = _ikWeights[(int)ANIM_IK_TARGET.LeftHand] - c_handIKWeightSpeed*Time.deltaTime;
			if (currWeight<0f)
				currWeight = 0f;
			SetIKWeight(ANIM_IK_TARGET.LeftHand, currWeight, true);
			yield return null;
		}
		
		yield break;
	}




	private void OnLeftHandIK_On()
	{
		if (_duringResetAnimator)
			return;

		if (_ikTargets[(int)ANIM_IK_TARGET.LeftHand])
			SetIKWeight(ANIM_IK_TARGET.LeftHand, 1f, false);
	}
	
	private void OnLeftHandIK_Off()
	{
		if (_duringResetAnimator)
			return;

		SetIKWeight(ANIM_IK_TARGET.LeftHand, 0f, true);
	}



	private void OnRightFootIk_On()
	{
		if (_duringResetAnimator)
			return;
		
		if (_ikTargets[(int)ANIM_IK_TARGET.RightFoot])
			SetIKWeight(ANIM_IK_TARGET.RightFoot, 1f, false);
	}
	
	private void OnRightFootIk_Off()
	{
		if (_duringResetAnimator)
			return;
		
		SetIKWeight(ANIM_IK_TARGET.RightFoot, 0f, true);
	}
	
	private void OnLeftFootIK_On()
	{
		if (_duringResetAnimator)
			return;
		
		if (_ikTargets[(int)ANIM_IK_TARGET.LeftFoot])
			SetIKWeight(ANIM_IK_TARGET.LeftFoot, 1f, false);
	}
	
	private void OnLeftFootIK_Off()
	{
		if (_duringResetAnimator)
			return;
		
		SetIKWeight(ANIM_IK_TARGET.LeftFoot, 0f, true);
	}



	private void Update_IK()
	{
	}


	protected void _InitStateNames_Interaction()
	{
		// Builds the interaction flags; start and loop take their names from constants.
		_gotoInteraction = new AnimState<bool>("GotoInteraction", false);
		_interact = new AnimState<bool>("Interact", false);
		_interactStart = new AnimState<bool>(c_state_interact_start, false);
		_interactLoop = new AnimState<bool>(c_state_interact_loop, false);
		_interactCancel = new AnimState<bool>("InteractCancel", false);
		_interactExitTurn = new AnimState<bool>("InteractTurnExit", false);
	}


	protected virtual void _ResetCharState_Interaction(bool onlyAnimator)
	{
		// onlyAnimator keeps the registered sites; the active site is always reset and every
		// interaction flag is cleared.
		if (!onlyAnimator)
			if (_interactionSites!=null)
				if (_interactionSites.Count!=0)
					_interactionSites.Clear();
		if (_activeInteraction!=null)
		{
			_activeInteraction.ResetSite();
			_activeInteraction = null;
		}
		_use = false;

		AnimStateManager.ChangeState(animator, ref _gotoInteraction, false);
		AnimStateManager.ChangeState(animator, ref _interactStart, false);
		AnimStateManager.ChangeState(animator, ref _interact, false);
		AnimStateManager.ChangeState(animator, ref _interactLoop, false);
		AnimStateManager.ChangeState(animator, ref _interactCancel, false);
		AnimStateManager.ChangeState(animator, ref _interactExitTurn, false);

		_gotoInteractStatus = INTERACT_STATUS.AT_START;
		// float.MaxValue marks that no match-target end time is pending.
		_interactMatchTargetEndTime = float.MaxValue;

		_arrivedFromInteractDirty = false;
		_facingInteract = false;
	}


	public void AbortInteract()
	{
		// The abort flag stays set until a later Use(true) clears it.
		_abortInteract = true;
		this.Use(false);
	}


	public void Use(bool value)
	{
		_use = value;
		if (!value)
		{
			// A deferred interaction that is still waiting is simply cancelled, with
			// GotoInteraction left alone; only without one are GotoInteraction and the active site
			// cleared.
			if (_waitingInteraction!=null)
			{
				StopCoroutine(_waitingInteraction);
				_waitingInteraction = null;
			}
			else
			{
				GotoInteraction = false;		
				_activeInteraction = null;
			}
		}
		else
		{
			_abortInteract = false;
		}
	}


	public bool UseInteractionSite(InteractionTrigger trigger)
	{
		if (_interactionSites==null)
		{
			Debug.LogWarning("The character " + this.name + " is trying to interact with " + trigger.transform.parent.name + " but no interaction sites are available!");
			return false;
		}

        // Only registered triggers are used. While a one-time event plays or an animator
        // controller restore is pending, use is deferred to a coroutine that replaces any earlier
        // one, and true is still returned.
        if (_interactionSites.Contains(trigger))
        {
			if (IsPlayingOneTimeEvent() || _restoreAnimatorController)
			{
				if (_waitingInteraction!=null)
					StopCoroutine(_waitingInteraction);
				_waitingInteraction = StartCoroutine(WaitForInteraction(trigger));
			} else
			{
				_UseInteractionSite(trigger);
			}
            return true;
        }
        return false;
	}


	System.Collections.IEnumerator WaitForInteraction(InteractionTrigger trigger)
	{
		// Polls once per frame until both conditions clear, then uses the site.
		while (IsPlayingOneTimeEvent() || _restoreAnimatorController)
			yield return null;
		_waitingInteraction = null;
		_UseInteractionSite(trigger);

		yield break;
	}


	protected void _UseInteractionSite(InteractionTrigger trigger)
	{
		// The trigger is told first; Use(true) clears the abort flag, and only then does the site
		// become active.
		trigger.InteractionUse(this);
		Use(true);
		_activeInteraction = trigger;
	}


    protected virtual void OnRegisterInteraction() { }

    protected virtual void OnUnregisterInteraction() { }
	
	public void RegisterInteraction(InteractionTrigger trigger)
	{
		// The list is created on the first registration; duplicates are ignored, and the hook
		// fires only on a real addition.
		if (_interactionSites==null)
			_interactionSites = new System.Collections.Generic.List<InteractionTrigger>();
		if (!_interactionSites.Contains(trigger))
		{
			_interactionSites.Add(trigger);
			OnRegisterInteraction();
		}
	}
	
	public void UnregisterInteraction(InteractionTrigger trigger)
	{
		if (_interactionSites==null)
			return;
		// Unknown triggers are ignored, and the hook fires only on a real removal.
		int i = _interactionSites.IndexOf(trigger);
		if (i!=-1)
		{
			_interactionSites.RemoveAt(i);
			OnUnregisterInteraction();
		}
	}
	
	public virtual bool IsUsingInteraction()
	{
		return _use;
	}

	public bool HasAbortedInteraction()
	{
		return _abortInteract;
	}
	
	public int GetInteractionID(AnimationClip clip)
	{
		int typeId = 0;
		// TryGetValue leaves 0 when the clip name is not listed, so unknown clips give id 0.
		_interactionDictionary.TryGetValue(clip.name, out typeId);
		
		return typeId;
	}



	public bool Interact
	{
		get {return _interact.value; }
		set
		{
			// Clearing Interact also clears the loop and cancel flags.
			AnimStateManager.ChangeState(animator, ref _interact, value);
			if (!value)
			{
				AnimStateManager.ChangeState(animator, ref _interactLoop, false);
				AnimStateManager.ChangeState(animator, ref _interactCancel, false);
			}
		}
	}

	public bool InteractLoop
	{
		get {return _interactLoop.value; }
		set { AnimStateManager.ChangeState(animator, ref _interactLoop, value); }
	}

	public bool InteractCancel
	{
		get {return _interactCancel.value; }
		set
		{
			AnimStateManager.ChangeState(animator, ref _interactCancel, value);
		}
	}

	public bool InteractExitTurn
	{
		get { return _interactExitTurn.value; }
		set { AnimStateManager.ChangeState(animator, ref _interactExitTurn, value); }
	}


	public virtual bool GotoInteraction
	{
		get { return _gotoInteraction.value; }
		set
		{
			// Setting the current value again does nothing. Turning it on resets the wall state,
			// clears crouch, starts the interact flag and records the start position and rotation;
			// the goto data is recomputed on both transitions.
			if (_gotoInteraction.value != value)
			{
				if (value)
				{
					_ResetCharState_Wall(); // so to be able to turn around
				}


				AnimStateManager.ChangeState(animator, ref _gotoInteraction, value);
				if (value)
				{
					_duringGotoInteraction = true;
					AnimStateManager.ChangeState(animator, ref _crouch, false);
					AnimStateManager.ChangeState(animator, ref _interactStart, true);
					_charInteractPos = _charPos;
					_charInteractOrientation = _charRotation;
				}

				_ComputeGotoInteractionData();
			}
		}
	}


	protected void _UpdateResumeInteractWhenPlatformIsMoving(Vector3 platformMove)
	{
		if (_gotoInteractStatus == INTERACT_STATUS.GOTO_INTERACT)
		{
			_interactMatchTargetDirty = true;  // _charInteractPos has changed!
			// _resumeFromInteractPos.x at float.MaxValue means no resume position is set, so the
			// platform motion is applied to the interaction start position instead.
			if (_resumeFromInteractPos.x!=float.MaxValue)
				_resumeFromInteractPos += platformMove;
			else
				_charInteractPos += platformMove;
		}
		else if (_gotoInteractStatus == INTERACT_STATUS.AT_INTERACT)
		{
			if (_resumeFromInteractPos.x!=float.MaxValue)
				_resumeFromInteractPos += platformMove;
			else
				_charInteractPos += platformMove;
		}
		else if (_gotoInteractStatus == INTERACT_STATUS.RETURN_TO_START)
		{
			// On the way back, only the exit position follows the platform, and the match target
			// is marked for recompute.
			_exitInteractPosition += platformMove;
			_interactMatchTargetDirty = true;
		}
	}
}

}  // namespace
