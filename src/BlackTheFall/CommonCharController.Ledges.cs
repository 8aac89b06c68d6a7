/*
 * Handles ledge grabbing: detecting a grabbable ledge while falling, classifying the grabber,
 * hanging, climbing and letting go. Animator parameters are AnimState objects created by
 * _InitStateNames_Ledges and written through AnimStateManager.ChangeState. _ledgeClimb is the
 * central one: 0 means no ledge state, and the grab, hang and climb paths set other codes.
 * _CheckCollisionEvents_Ledges scans _ledgeGrabbers to start a grab, and _FixedUpdate_Ledges keeps
 * the grabber type parameter in step with the geometry. The animator enter handler and the
 * OnBecomeInterruptable callbacks advance or release the state, freeing the noninterruptable lock
 * a grab or climb took through _ledgesNoninterruptable.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


namespace BlackTheFall
{

	public partial class CommonCharController
	{
		/// <summary>
		/// AnimEnterEventHandler_Ledges compares shortNameHash against these ids, so they must be
		/// set before any ledge enter event is handled.
		/// </summary>
		private void GenerateStatesHashCodes_Ledges()
		{
			c_state_ledge_jumptograb_id = Animator.StringToHash(c_state_ledge_jumptograb);
			c_state_ledge_jumptograb_onplace_id = Animator.StringToHash(c_state_ledge_jumptograb_onplace);
			c_state_ledge_godowntograb_id	= Animator.StringToHash(c_state_ledge_godowntograb);
			c_state_ledge_hanging_id			= Animator.StringToHash(c_state_ledge_hanging);
			c_state_ledge_hanging_look_back_id= Animator.StringToHash(c_state_ledge_hanging_look_back);
			c_state_ledge_hanging_look_forward_id= Animator.StringToHash(c_state_ledge_hanging_look_forward);
			c_state_ledge_hanging_look_backloop_id = Animator.StringToHash(c_state_ledge_hanging_look_backloop);
			c_state_ledge_hanginggoup_id = Animator.StringToHash(c_state_ledge_hanginggoup);
			c_state_ledge_hangingtrygoup_id = Animator.StringToHash(c_state_ledge_hangingtrygoup);
			c_state_ledge_hanginggodown_id	= Animator.StringToHash(c_state_ledge_hanginggodown);

			c_state_ledge_climbmiddle_id		= Animator.StringToHash(c_state_ledge_climbmiddle);
			c_state_ledge_climblow_id			= Animator.StringToHash(c_state_ledge_climblow);
			c_state_ledge_climblow_deny_id = Animator.StringToHash(c_state_ledge_climblow_deny);
			c_state_ledge_grabfromfall_id = Animator.StringToHash(c_state_ledge_grabfromfall);
		}

		public bool IsInLedgeGrab()
		{
			return ((_ledgeClimb.value != 0) ? true : false);
		}

		public bool IsInLedgeGrabTransition()
		{
			// True for any nonzero _ledgeClimb except 6, the value _ResetStateToHanging sets.
			return ((_ledgeClimb.value != 0) && (_ledgeClimb.value != 6) ? true : false);
		}

		private void _InitStateNames_Ledges()
		{
			_ledgeClimb = new global::Utils.AnimState<int>("LedgeClimb", 0);
			_ledgeGrabberType = new global::Utils.AnimState<float>("LedgeGrabberType", 0.0f);
			_ledgeJumpDistance = new global::Utils.AnimState<float>("LedgeJumpDistance", 0.0f);
			_prepareLedgeGrab = new global::Utils.AnimState<float>("PrepareLedgeGrab", 0.0f);
			_smallBoxClimb = new global::Utils.AnimState<float>("SmallBoxHeight", 0.0f);

			// _ResetCharState_Ledges takes a non-null list as the sign that these fields were
			// initialized.
			_ledgeGrabbers = new List<Transform>();
		}

		private void _ResetCharState_Ledges(bool onlyAnimator)
		{
			if (_ledgeGrabbers != null)
			{
				// With onlyAnimator the known grabbers are kept and only the parameters and flags
				// are reset.
				if (onlyAnimator == false)
					_ledgeGrabbers.Clear();

				global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 0);
				global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 0.0f);
				global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeJumpDistance, 0.0f);
				global::Utils.AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, 0.0f);
				global::Utils.AnimStateManager.ChangeState(animator, ref _smallBoxClimb, 0.0f);


				_ledgesNoninterruptable = false;
				_ledgeGrabInterruptable = false;
				_ledgeFallInterruptable = false;
				_ledgeClimbupInterruptable = false;
				_targetLedgeGrabber = null;

				_currPlatform = null;
				_currPlatformRigidbody = null;

				_grabLedgePlayed = false;
			}
		}

		public event LedgeGrabEvent LedgeGrabEventHandler;

		/// <summary>
		/// Checked in order: a name containing ShortWall wins, then a Pet tag on the parent or
		/// grandparent, then the wall raycast, which yields WALL or PLATFORM.
		/// </summary>
		protected ANIM_LEDGE_TYPE _DetectLedgeGrabberType(Transform grabber)
		{
			if (grabber.name.Contains("ShortWall"))
			{
				return ANIM_LEDGE_TYPE.SHORT_WALL;
			}

			ANIM_LEDGE_TYPE animLedgeType = _DetectLedgeGrabberType_Pet(grabber);
			if (animLedgeType == ANIM_LEDGE_TYPE.ON_PET)
				return animLedgeType;

			return _DetectLedgeGrabberType_Wall(grabber);
		}

		protected ANIM_LEDGE_TYPE _DetectLedgeGrabberType_Pet(Transform grabber)
		{
			if (grabber.parent)
			{
				if (grabber.parent.CompareTag("Pet"))
					return ANIM_LEDGE_TYPE.ON_PET;

				if (grabber.parent.parent && grabber.parent.parent.CompareTag("Pet"))
					return ANIM_LEDGE_TYPE.ON_PET;
			}

			return ANIM_LEDGE_TYPE.WALL;
		}

		protected ANIM_LEDGE_TYPE _DetectLedgeGrabberType_Wall(Transform grabber)
		{
			// Ignores the non-collidable layers and the Player, NPC and Debris layers.
			int layerMask = Physics.DefaultRaycastLayers;
			layerMask &= ~Utils.GetCharNonCollidableLayersMask();
			layerMask &= ~( (1 << LayerMask.NameToLayer("Player"))
						  | (1 << LayerMask.NameToLayer("NPC"))
						  | (1 << LayerMask.NameToLayer("Debris"))
						  );

			RaycastHit hit;
			// The probe starts one unit below the grabber and looks along -forward; a hit within
			// c_ledgeGrabberWallCheckHorizDistance counts as a wall under the ledge, no hit as a
			// platform.
			if (_HitWallTest(grabber.position + Vector3.down, 0.3f, -grabber.forward, c_ledgeGrabberWallCheckHorizDistance, layerMask, out hit, false, false) == true)
			{
				return ANIM_LEDGE_TYPE.WALL;
			}

			return ANIM_LEDGE_TYPE.PLATFORM;
		}

		protected void _FixedUpdate_Ledges()
		{
			_AdjustMovingLedgeMatchTarget();

			// Update without animation inmediately.
			if (_targetLedgeGrabber)
			{
				// Types 3 and 4 and any type forced by the LedgeGrab component are not
				// re-detected.
				if (_ledgeGrabberType.value == 4.0f || _ledgeGrabberType.value == 3.0f)
					return;

				if (_forcedLedgeGrabberType != ANIM_LEDGE_TYPE.UNKNOWN)
					return;

				// Pet is tested only when the wall test reports WALL, so a PLATFORM result is
				// kept.
				ANIM_LEDGE_TYPE newType = _DetectLedgeGrabberType_Wall(_targetLedgeGrabber);
				if (newType == ANIM_LEDGE_TYPE.WALL)
					newType = _DetectLedgeGrabberType_Pet(_targetLedgeGrabber);
				float typeDest = (int)newType;

				if (typeDest != _ledgeGrabberType.value)
				{
					// Moves the stored value by 2 per second toward typeDest without overshooting;
					// from 1.0 toward 2.0 at deltaTime 0.02 it becomes 1.04, and from 1.99 it
					// clamps to 2.0.
					if (typeDest < _ledgeGrabberType.value)
					{
						// Smooth the transition between platform and wall types.
						_ledgeGrabberType.value -= 2.0f * Time.deltaTime;

						if (typeDest > _ledgeGrabberType.value)
							_ledgeGrabberType.value = typeDest;
					}
					else if (typeDest > _ledgeGrabberType.value)
					{
						_ledgeGrabberType.value += 2.0f * Time.deltaTime;

						if (typeDest < _ledgeGrabberType.value)
							_ledgeGrabberType.value = typeDest;
					}

					global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, typeDest);
				}
			}
		}

		protected void _ResetLastFallFromLedgeGrab()
		{
			_fallFromLedgeGrabber = null;
		}

		protected virtual Vector3 _GetGrabberPosition(Transform grabber)
		{
			return grabber.position;
		}

		protected bool _FallFromDisabledLedge()
		{
			// Only in states 6 and 11; the method returns true there even when the grabber is
			// still valid, and false in every other state.
			if (_ledgeClimb.value == 6 || _ledgeClimb.value == 11)
			{
				// Comparing with null also catches a destroyed grabber through Unity's object
				// equality.
				if (_targetLedgeGrabber == null || (_targetLedgeGrabber.gameObject.activeInHierarchy == false) )
				{
					_EnterFallFromLedgesSituation();

					if (_targetLedgeGrabber)
					{
						_ledgeGrabbers.Remove(_targetLedgeGrabber);
						Debug.Log("Removed disabled ledge grabber: " + _targetLedgeGrabber.name);
					}
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true when a new grab starts or the hanging check applies; with _ledgeClimb at 0
		/// and no grab, control ends in _FallFromDisabledLedge, which then returns false.
		/// </summary>
		protected virtual bool _CheckCollisionEvents_Ledges()
		{
			if (_ledgeClimb.value == 0)
			{
				bool ledgeGrabDetected = false;
				bool ledgePrepareGrabDetected = false;

				// A negative _prepareLedgeGrab is driven by the fall loop: past 60% of the clip
				// the rest is mapped onto -1..0. Example: normalizedTime 0.8 gives (0.8-0.6)/0.4 =
				// 0.5, then -(1-0.5) = -0.5; at 1.0 or more the result reaches or exceeds 0 and is
				// clamped to 0.
				if (-1.0f <= _prepareLedgeGrab.value && _prepareLedgeGrab.value < 0.0f)
				{
					if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_fall_loop_id)
					{
						float normTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
						if (normTime > 0.6f)
						{
							normTime = (normTime - 0.6f) / (1.0f - 0.6f);
							normTime = -1.0f * (1.0f - normTime);

							if (normTime > 0.0f)
								normTime = 0.0f;

							global::Utils.AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, normTime);
						}
					}
				}

				if (_currFallDistance < maxGrabFallDistance)
				{
					// When a fall don't start, grab a ledge.
					if (!_startFallFromMovement)
					{
						if (_ledgeGrabbers.Count != 0)
						{
							// jumpToFall holds while a jump is active and _fallFromJump is below
							// 0.95; the scan runs only when it is false.
							bool jumpToFall = _jumpState.value != 0 && _fallFromJump.value < 0.95f;
							if (jumpToFall == false)
							{
								// The first grabber that passes every test is grabbed and the loop
								// breaks, so list order decides between candidates.
								foreach (Transform grabber in _ledgeGrabbers)
								{
									// Missing and inactive grabbers are skipped, as is the one
									// recorded when the hanging-go-down state was entered.
									if ((grabber == null) || (grabber == _fallFromLedgeGrabber)
										|| ((grabber.gameObject.activeInHierarchy == false)))
									{
										continue;
									}

									LedgeGrab ledgeGrab = grabber.GetComponent<LedgeGrab>();

									if (ledgeGrab == null || ledgeGrab.allowGrabFromFall == false)
										continue;

									Vector3 ledgeForward = GetCharOrientation() * Vector3.forward;
									ledgeForward.y = 0.0f;
									ledgeForward.Normalize();
									// The plane passes through the character with its horizontal
									// facing as normal; a negative distance puts the grabber
									// behind the character.
									Plane charForwardPlane = new Plane(ledgeForward, _charPos);

									Vector3 grabberPos = _GetGrabberPosition(grabber.transform);

									float distToPlane = charForwardPlane.GetDistanceToPoint(grabberPos);
									if (distToPlane < 0.0f)
									{
										continue;
									}
									else
									{
										int layerMask = Physics.DefaultRaycastLayers;
										layerMask &= ~Utils.GetCharNonCollidableLayersMask();
										layerMask &= ~((1 << LayerMask.NameToLayer("Player"))
													  | (1 << LayerMask.NameToLayer("NPC")));

										// Casts down from half a unit along the grabber's forward,
										// over at most the normal capsule height; a non-negative
										// distance counts as a hit, and the grabber is skipped.
										Vector3 posToTestWall = grabberPos + 0.5f * grabber.forward;
										Ray rayWall = new Ray(posToTestWall, Vector3.down);
										RaycastHit hitWall = Utils.GetIntersectionPointRay(rayWall, layerMask, true, _normalCapsuleHeight);
										if (hitWall.distance >= 0.0f)
										{
											continue;
										}
										else if (Vector3.Dot(grabber.transform.forward, ledgeForward) >= 0.0f)
										{
											continue;
										}
										else
										{
											float heightDiff = grabber.position.y - _transform.position.y;

											// The prepare-grab window is not checked while
											// _jumpState is 1 or 2.
											if (_jumpState.value != 1 && _jumpState.value != 2)
											{
												float localMaxPrepareFromJumpHeightGrab = (jumpToFall != false) ? horizDistPrepareGrabFromJump : horizDistPrepareGrabFromFall;

												if (distToPlane < localMaxPrepareFromJumpHeightGrab)
												{
													float minHeightGrabFromJump = (jumpToFall != false) ? vertDistPrepareGrabFromJumpMin : vertDistPrepareGrabFromFallMin;
													float maxHeightGrabFromJump = (jumpToFall != false) ? vertDistPrepareGrabFromJumpMax : vertDistPrepareGrabFromFallMax;

													if (heightDiff >= minHeightGrabFromJump && heightDiff <= maxHeightGrabFromJump)
													{
														ledgePrepareGrabDetected = true;
													}
												}

											}

											float localMaxHeightGrabFromJump =  (jumpToFall != false) ? horizDistToGrabFromJump : horizDistToGrabFromFall;
											float localMinHeightGrabFromJump = (jumpToFall != false) ? vertDistToGrabFromJumpMin : vertDistToGrabFromFallMin;
											float localMaxHeightGrabFromJump2 = (jumpToFall != false) ? vertDistToGrabFromJumpMax : vertDistToGrabFromFallMax;


											// A grabber beyond the horizontal limit or outside the
											// vertical band is rejected; one inside both starts
											// the grab.
											if (distToPlane > localMaxHeightGrabFromJump)
											{
												continue;
											}
											else if (heightDiff < localMinHeightGrabFromJump || heightDiff > localMaxHeightGrabFromJump2)
											{
												continue;
											}
											else
											{
												// 9 marks a grab started by this scan.
												global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 9);
												_ResetFallingTrajectory();
												_targetLedgeGrabber = grabber;
												_forcedLedgeGrabberType = ledgeGrab.forceLedgeType;


												ANIM_LEDGE_TYPE detectedType = _forcedLedgeGrabberType;
												if (detectedType == ANIM_LEDGE_TYPE.UNKNOWN)
													detectedType = _DetectLedgeGrabberType(_targetLedgeGrabber);
												global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, (int)detectedType);

												_ResetInterruptedAnimation();
												_EndFalling();
												// Throws if the ledge lock is already held, so the
												// lock is never taken twice.
												if (_ledgesNoninterruptable != false)
												{
													throw new Exception("Ledged should not be already interruptable!");
												}
												SetStateAsNoninterruptable(true, "_CheckCollisionEvents_Ledges");
												_ledgesNoninterruptable = true;

												// Clearing _fallFromLedgeGrabber lets the grabber
												// last let go of be grabbed again.
												_ResetLastFallFromLedgeGrab();
												
												ledgeGrabDetected = true;
												break;
											}
										}
									}
								}
							}
						}

						// _prepareLedgeGrab ramps at 5 per second up to 0.99 while a prepare
						// window is found and back down to 0 otherwise; at deltaTime 0.02 it moves
						// 0.1 per frame, so 0 reaches 0.99 in ten frames.
						if (ledgePrepareGrabDetected == true)
						{
							if (_prepareLedgeGrab.value < 1.0)
							{
								float newValue = _prepareLedgeGrab.value + 5.0f * Time.deltaTime;
								if (newValue > 0.99f)
									newValue = 0.99f;
								global::Utils.AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, newValue);
							}
						}
						else
						{
							if (_prepareLedgeGrab.value > 0.0)
							{
								float newValue = _prepareLedgeGrab.value - 5.0f * Time.deltaTime;
								if (newValue < 0.0f)
									newValue = 0.0f;
								global::Utils.AnimStateManager.ChangeState(animator, ref _prepareLedgeGrab, newValue);
							}

						}

						return ledgeGrabDetected;
					}
				}
			}

			return _FallFromDisabledLedge();
		}

		protected virtual bool _ClimbSmallBox(Vector3 grabberPos, Vector3 grabberForward, float distToClimb, float smallBoxHeight)
		{
			// grabberPos.x equal to float.MaxValue is treated as no target position; the same
			// value is written into _climbSmallBoxPos.x and only the animator state changes.
			if (grabberPos.x != float.MaxValue)
			{
				_climbSmallBoxPos = grabberPos + grabberForward * distToClimb;

				int layerMask = Physics.DefaultRaycastLayers;
				layerMask &= ~Utils.GetCharNonCollidableLayersMask();
				layerMask &= ~((1 << LayerMask.NameToLayer("Player"))
							  | (1 << LayerMask.NameToLayer("NPC"))
							  | (1 << LayerMask.NameToLayer("Debris"))
							  );

				// The target height snaps to the surface hit by a downward ray of up to 1.2 times
				// heightSmallWall; without a hit the character's current height is used.
				Ray ray = new Ray(_climbSmallBoxPos, Vector3.down);
				RaycastHit hit = Utils.GetIntersectionPointRay(ray, layerMask, true, heightSmallWall * 1.2f);
				if (hit.distance >= 0.0f)
				{
					_climbSmallBoxPos.y = hit.point.y;
				}
				else
				{
					_climbSmallBoxPos.y = _charPos.y;
				}
			}
			else
			{
				_climbSmallBoxPos.x = float.MaxValue;
			}

			// _ledgeClimb 3 starts the small box climb, with _forwardFoot set to -1; the method
			// always returns true.
			global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 3);
			global::Utils.AnimStateManager.ChangeState(animator, ref _smallBoxClimb, smallBoxHeight);
			global::Utils.AnimStateManager.ChangeState(animator, ref _forwardFoot, -1.0f);

			_ResetInterruptedAnimation();
			if (_ledgesNoninterruptable != false)
			{
				throw new Exception("Ledged should not be already interruptable!");
			}
			SetStateAsNoninterruptable(true, "Update_Ledges 3");
			_ledgesNoninterruptable = true;

			_EndFalling();
			_EndLanding();

			return true;
		}

		protected virtual bool Update_NonInterruptable_Ledges()
		{
			// During states 3 and 4 horizontal speed keeps following input although the state is
			// noninterruptable.
			if (_ledgeClimb.value == 3
				|| _ledgeClimb.value == 4)
			{
				_UpdateHorizontalSpeedFromInput(_horizontalInput, true, true, true);
				return true;
			}

			return false;
		}

		protected bool _ResetInterruptedAnimation_Ledges()
		{
			// Clears all three flags and reports whether any had been set.
			if (_ledgeGrabInterruptable == true || _ledgeFallInterruptable == true || _ledgeClimbupInterruptable == true)
			{
				_ledgeGrabInterruptable = false;
				_ledgeFallInterruptable = false;
				_ledgeClimbupInterruptable = false;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Releases the ledge lock and marks the hang as interruptable; skipped during animator
		/// reset, while falling, or with no ledge state.
		/// </summary>
		private void OnBecomeInterruptable_LedgesHanging()
		{
			if (_duringResetAnimator)
				return;

			// If we are falling, don't check climb.
			if (_startFall.value || _falling.value)
				return;

			if (_ledgeClimb.value == 0)
				return;

			if (_ledgesNoninterruptable != false)
			{
				SetStateAsNoninterruptable(false, "OnBecomeInterruptable_LedgesHanging");
				_ledgesNoninterruptable = false;
			}

			_ledgeGrabInterruptable = true;
		}

		private void OnBecomeInterruptable_LedgesGoDown()
		{
			if (_duringResetAnimator)
				return;

			// If we are falling, don't check climb.
			if (_startFall.value || _falling.value)
				return;

			if (_ledgeClimb.value == 0)
				return;

			if (_ledgesNoninterruptable != false)
			{
				SetStateAsNoninterruptable(false, "OnBecomeInterruptable_LedgesGoDown");
				_ledgesNoninterruptable = false;
			}

			_ledgeGrabInterruptable = true; // Hanging state.

			// Also sets _ledgeClimb back to 6 and passes the grabber on without a force impulse.
			_ResetStateToHanging(false);
		}

		private void OnBecomeInterruptable_LedgesGoUp()
		{
			if (_duringResetAnimator)
				return;

			// If we are falling, don't check climb.
			if (_startFall.value || _falling.value)
				return;

			// States 3 and 4 are not ended here.
			if (_ledgeClimb.value == 3 || _ledgeClimb.value == 4)
				return;

			if (_ledgesNoninterruptable != false)
			{
				SetStateAsNoninterruptable(false, "AnimExitEventHandler_Ledges");
				_ledgesNoninterruptable = false;
			}

			_ledgeFallInterruptable = true;

			// ExitLedgeGrab fires only if a ledge state was still set, but character collision is
			// re-enabled in every case that gets this far.
			if (_ledgeClimb.value != 0)
			{
				global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 0);
				InvokeEventCallback(E_CHAR_EVENT_CALLBACK.ExitLedgeGrab);
			}

			_EnableCharCollision(true);
		}

		protected virtual void OnLedgeJumpSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayCharSound(_charSounds.charLedgeJumpSounds, _charSounds.charLedgeJumpVolume);
			}
		}

		protected virtual void OnLedgeClimbUpSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayCharSound(_charSounds.charLedgeClimbUpSounds, _charSounds.charLedgeClimbUpVolume);
			}
		}

		protected virtual void OnLedgeClimbDownSound()
		{
			if (_charSounds)
			{
				_charSounds.PlayCharSound(_charSounds.charLedgeClimbDownSounds, _charSounds.charLedgeClimbDownVolume);
			}
		}

		protected virtual void OnLedgeGrab()
		{
			if (_duringResetAnimator)
				return;

			if (_ledgeClimb.value == 0)
				return;

			// _grabLedgePlayed makes this run once per grab; _ResetCharState_Ledges clears it.
			if (!_grabLedgePlayed)
			{
				if (_charSounds)
				{
					_charSounds.PlayLedgeGrabSound(_targetLedgeGrabber);
					_charSounds.PlayCharSound(_charSounds.charLedgeGrabSounds, _charSounds.charLedgeGrabVolume);
				}

				_ResetStateToHanging(true);
				if (CharEventCallbackHandler != null)
					CharEventCallbackHandler(E_CHAR_EVENT_CALLBACK.LedgeGrab);

				_grabLedgePlayed = true;
			}
		}

		protected virtual void _ResetStateToHanging(bool applyForceImpulse)
		{
			// 6 is the hanging value of _ledgeClimb; the target grabber is then handed to
			// _SetCurrentPlatformLedgeGrabber.
			global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 6);

			_SetCurrentPlatformLedgeGrabber(_targetLedgeGrabber, applyForceImpulse);
		}


		protected virtual void PlayerProximityEventHandler(TRIGGER_TYPE trigger, PLAYER_PROXIMITY_COLLIDER colliderType, Transform collider)
		{

		}

		/// <summary>
		/// Returns true when the state belongs to the ledge set, false otherwise.
		/// </summary>
		protected virtual bool AnimEnterEventHandler_Ledges(AnimatorStateInfo stateInfo)
		{
			if (stateInfo.shortNameHash == c_state_ledge_jumptograb_id
				|| stateInfo.shortNameHash == c_state_ledge_jumptograb_onplace_id
				|| stateInfo.shortNameHash == c_state_ledge_hanging_id
				|| stateInfo.shortNameHash == c_state_ledge_climbmiddle_id
				|| stateInfo.shortNameHash == c_state_ledge_climblow_id)
			{
				if (stateInfo.shortNameHash == c_state_ledge_climblow_id)
				{
					global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 4);
				}
				else if (stateInfo.shortNameHash == c_state_ledge_hanging_id)
				{
					// Listeners get BEGIN_HANGING with the target grabber when the hanging state
					// is entered.
					if (LedgeGrabEventHandler != null)
						LedgeGrabEventHandler(LEDGE_EVENT.BEGIN_HANGING, _targetLedgeGrabber);
				}

				_ExitStopWall();
				// Every state in this group leaves the stop-wall state and clears
				// _jumpToLedgeLeftGround.
				_jumpToLedgeLeftGround = false;

				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_climblow_deny_id)
			{
				// Only moves 13 to 14; any other value is left unchanged.
				if (_ledgeClimb.value == 13)
				{
					global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 14);
				}

				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_hanging_look_back_id
				   || stateInfo.shortNameHash == c_state_ledge_hanging_look_backloop_id
				   || stateInfo.shortNameHash == c_state_ledge_hanging_look_forward_id)
			{
				_InterruptMatchTarget(false);
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_godowntograb_id)
			{
				_InterruptMatchTarget(false);

				_ExitStopWall();
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_hanginggodown_id)
			{
				_InterruptMatchTarget(false);

				// Letting go records the grabber in _fallFromLedgeGrabber, so the fall-grab scan
				// skips it until a new grab clears it.
				_fallFromLedgeGrabber = _targetLedgeGrabber;
				_OnBeginTurn();
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_hangingtrygoup_id)
			{
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_hanginggoup_id)
			{
				_InterruptMatchTarget(false);
				return true;
			}
			else if (stateInfo.shortNameHash == c_state_ledge_grabfromfall_id)
			{
				// Entering the grab-from-fall state sets 10 whatever the previous value was.
				global::Utils.AnimStateManager.ChangeState(animator, ref _ledgeClimb, 10);
				return true;
			}

			return false;
		}
	}
}
