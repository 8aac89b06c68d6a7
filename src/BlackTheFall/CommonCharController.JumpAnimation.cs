/*
 * Runs the jump part of the character's animator state machine. The enter handler records in
 * _priorToJumpMove how the jump began and takes the noninterruptable lock, and OnJumpSound and the
 * landing check later read that value. OnJumpTouchGround asks _CheckJumpTouchGround whether the
 * character landed. That check moves _jumpState to 6 on ground, or to 5 while starting or
 * preparing a fall. On landing it plays a surface-dependent end sound and fires a ground response.
 * The exit handler releases the fall setup, leaves the jump state and clears bits of _updateBlock.
 */
using UnityEngine;

namespace BlackTheFall
{
	public abstract partial class CommonCharController
	{

		/// <summary>
		/// Landing step: when _CheckJumpTouchGround reports ground, plays the surface's landing
		/// sound and effect and fires the JUMP_LAND ground response.
		/// </summary>
		protected virtual void OnJumpTouchGround()
		{
			// Nothing is done while the animator is being reset, nor while _jumpState is still 0.
			if (_duringResetAnimator) return;

			if (_jumpState.value == 0) return;

			bool groundTouch = _CheckJumpTouchGround();

			if (groundTouch)
			{
				// Sounds
				bool soundDetected = false;
				// Only play sound when our foot touch the ground.
				if (_charSounds && _charSounds.footstepsAudioSource)
				{
					// Surface detection also caches the collider and hit under the character,
					// which the ground response below reuses; soundDetected is set even if no
					// sound set is found, so that cache is used whenever this branch runs.
					SurfaceSoundsSet surfaceSoundsSet = _charSounds.DetectUnderSurfaceAudioProperties();
					soundDetected = true;

					if (surfaceSoundsSet != null)
					{
						AudioClip sound = null;
						float volume = 1.0f;
						// The landing clip depends on which jump loop is playing on layer 0: the
						// run loop, the dynamic loop, or any other state, which takes the idle
						// clips.
						if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_run_id)
						{
							sound = surfaceSoundsSet.jumpRunEndSound;
							volume = surfaceSoundsSet.jumpRunEndVolume;
						}
						else if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_jump_dynamic_id)
						{
							sound = surfaceSoundsSet.jumpStaticEndSound;
							volume = surfaceSoundsSet.jumpStaticEndVolume;
						}
						else
						{
							sound = surfaceSoundsSet.jumpIdleEndSound;
							volume = surfaceSoundsSet.jumpIdleEndVolume;
						}

						// A set may leave a clip empty; then no sound and no sound event are
						// emitted, but the surface effect below can still play.
						if (sound != null)
						{
							_charSounds.impactsAudioSource.volume = volume;
							_charSounds.impactsAudioSource.PlayOneShot(sound, 1.0f);
							_charSounds.EmitSoundEvent();
						}

						if (_charSounds.CanPlaySurfaceFX)
							_charSounds.PlaySurfaceFX(surfaceSoundsSet, " JumpEnd");
					}
				}

				if (HasGroundTouchResponse())
				{
					Collider groundCollider;
					Vector3 hitPoint;
					// Without the sound component's cached hit, a fresh ground raycast from the
					// character position supplies the collider and contact point.
					if (!soundDetected)
					{
						RaycastHit hit;
						groundCollider = CheckRayGroundTouch(GetCharPos(), out hit, float.MaxValue, c_aboveGroundStep);
						hitPoint = hit.point;
					}
					else
					{
						groundCollider = _charSounds.LastUnderCollider;
						hitPoint = _charSounds.LastRaycastHit.point;
					}

					// No response fires when neither path found a collider.
					if (groundCollider)
						TriggerGroundResponse(GROUND_TOUCH_EVENT.JUMP_LAND, groundCollider, hitPoint);
				}
			}

		}

		/// <summary>
		/// Uses the same tolerance for both arguments of the ground check. On touch it sets
		/// _jumpState to 6, runs the fall-death check, zeroes the fall distance, refreshes the
		/// slope when on a platform and writes float.MaxValue into _currPlatformPrevPos.x.
		/// Otherwise it sets up a fall and _jumpState becomes 5.
		/// </summary>
		protected virtual bool _CheckJumpTouchGround()
		{
			float fallTolerance = _GetJumpFallTolerance();

			if (_CheckCollisionEvents_Fall_CheckGroundTouch(fallTolerance, fallTolerance))
			{
				global::Utils.AnimStateManager.ChangeState(animator, ref _jumpState, 6);

				_CheckDeathByFall();

				_currFallDistance = 0.0f;

				if (_currPlatformProperties != null)
				{
					_lastDetectedSlope = OnAnimatorMove_DetectSlope();
				}

				_currPlatformPrevPos.x = float.MaxValue;

				return true;
			}
			else
			{
				// Jumps that began from idle (0), or with -1 or -2, start a real fall; any other
				// value only sets _fallFromJump to the ground-check height.
				if (_priorToJumpMove == 0 || _priorToJumpMove == -1 || _priorToJumpMove == -2)
				{
					_StartFall((uint)FALL_REASON.FALL_FROM_JUMP);
				}
				else
				{
					global::Utils.AnimStateManager.ChangeState(animator, ref _fallFromJump, c_fallingGroundCheckHeight);
				}

				global::Utils.AnimStateManager.ChangeState(animator, ref _jumpState, 5);

				return false;
			}
		}

		/// <summary>
		/// Maps the entered jump state to _priorToJumpMove and sets the _jump parameter back to
		/// false; returns false for states it does not handle.
		/// </summary>
		protected virtual bool AnimEnterEventHandler_Jump(AnimatorStateInfo stateInfo)
		{
			if (stateInfo.shortNameHash == c_state_jump_idle_start_id)
			{
				_priorToJumpMove = 0;
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_idle_id)
			{
				// When we reach the idle state, we have started the jump.

				_priorToJumpMove = 0;

				// The flag keeps SetStateAsNoninterruptable from being called again when the lock
				// is already held.
				if (_jumpNoninterruptable == false)
				{
					SetStateAsNoninterruptable(true, "_BeginJumpIdle");
					_jumpNoninterruptable = true;
				}

				// Entering the idle loop also resets the horizontal movement state.
				_ResetHorizontalMovementState();
				global::Utils.AnimStateManager.ChangeState(animator, ref _jump, false);
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_dynamic_id || stateInfo.shortNameHash == c_state_jump_dynamic_start_id)
			{
				if (_jumpNoninterruptable == false)
				{
					SetStateAsNoninterruptable(true, "_BeginJumpDynamic");
					_jumpNoninterruptable = true;
				}

				_priorToJumpMove = 1;
				global::Utils.AnimStateManager.ChangeState(animator, ref _jump, false);
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_run_start_id
				|| stateInfo.shortNameHash == c_state_jump_run_id)
			{
				// Run jumps do not take the noninterruptable lock here.
				_priorToJumpMove = 2;
				global::Utils.AnimStateManager.ChangeState(animator, ref _jump, false);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Start states need no work on exit; leaving a jump loop ends the fall-from-jump setup
		/// and, unless a new jump start is playing, the jump itself.
		/// </summary>
		protected virtual bool AnimExitEventHandler_Jump(AnimatorStateInfo stateInfo)
		{
			if (stateInfo.shortNameHash == c_state_jump_idle_start_id)
			{
				// When we exit this state, we are going to jump-idle-loop/jump-dynamic-loop/jump-run-loop.
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_idle_id
				|| stateInfo.shortNameHash == c_state_jump_dynamic_id
				|| stateInfo.shortNameHash == c_state_jump_run_id)
			{
				// When we exit this state, we are going to fall or jump-end.

				if (_fallFromJump.value != 0.0f)
				{
					// The fall lock is taken only if neither the fall nor the ledge lock is held
					// and the character is not sliding or landing.
					if (_fallNoninterruptable == false && _ledgesNoninterruptable == false
						&& _startSlide.value == false && _sliding.value == false
						&& _IsInLandingAnim() == false)
					{
						_fallNoninterruptable = true;
						SetStateAsNoninterruptable(true, "AnimExitEventHandler_Jump");
					}

					_ExitStopWall();

					global::Utils.AnimStateManager.ChangeState(animator, ref _fallFromJump, 0);
				}

				// The jump state is left only when the animator has not moved into one of the jump
				// start states.
				if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_jump_run_start_id
					&& animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_jump_dynamic_start_id
					&& animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_jump_idle_start_id)
				{
					_ExitJumpState();
				}

				// Bit 4 is always cleared; bits 0, 1 and 2 are cleared only if some bit remains
				// set afterwards. Example: 0x13 becomes 0x03 and then 0x00; 0x18 becomes 0x08 and
				// stays so; 0x10 simply becomes 0x00.
				_updateBlock &= 0xFFFFFFEFu; //~(1u << 4);
				if (_updateBlock != 0)
				{
					_updateBlock &= 0xFFFFFFFEu; //~(1u << 0);
					_updateBlock &= 0xFFFFFFFBu; //~(1u << 2);
					_updateBlock &= 0xFFFFFFFDu; //~(1u << 1);
				}

				global::Utils.AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, 0);

				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_run_start_id)
			{
				// When we exit jump_run_start, we are going to jump_run_loop.
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_jump_dynamic_start_id)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// The enter handler sets 0 (idle), 1 (dynamic) or 2 (run) jumps.
		/// </summary>
		protected virtual void OnJumpSound()
		{
			if (_charSounds)
			{
				// Play the characteristic jump sound.
				switch (_priorToJumpMove)
				{
					// Values other than 0, 1 and 2, such as the -1 and -2 the fall check tests
					// for, play no jump sound.
					case 0:
						_charSounds.PlayCharSound(_charSounds.charIdleJumpSounds, _charSounds.charIdleJumpVolume);
						break;
					case 1:
						_charSounds.PlayCharSound(_charSounds.charDynamicJumpSounds, _charSounds.charDynamicJumpVolume);
						break;
					case 2:
						_charSounds.PlayCharSound(_charSounds.charRunJumpSounds, _charSounds.charRunJumpVolume);
						break;
				}
			}
		}
	}

}
