/*
 * Drives a pet NPC moved by animator root motion on top of a navigation controller: spawning and
 * despawning, folding, jumps and ledge moves toward anchor transforms, facing an enemy or target,
 * sidestepping a nearby character, and surface and water sounds. Animator state enter and exit
 * events pass through the fold, waypoint and ownership handlers before the base, and the first
 * that claims a state ends the dispatch. Each move step follows root motion or blends it toward a
 * stored match target by the clip's normalized time. Flags and anchors such as _duringJump and
 * _jumpAnchor are set by start calls and cleared by the matching end handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Rewired;
using System;
using Utils;

namespace BlackTheFall
{
    public class PetController : NavNPCController
    {
        /// <summary>
        /// Normalized-time thresholds for the ledge hanging clips, read by OnAnimatorMove_Ledges:
        /// from GoUpCollision on, the go-up clip checks for ground touch; below GoDownStillHanging
        /// the go-down clip still rides the platform; between the two go-down values only the
        /// platform move is updated.
        /// </summary>
        protected float _ledge_startHangingGoUpCollision;
        protected float _ledge_startHangingGoDownStillHanging;
        protected float _ledge_startHangingGoDownFallCollision;

        /// <summary>
        /// Per-character tuning read by the base controller and the ledge code; the thresholds are
        /// fractions of a clip, so 0.45 means 45% through the hanging-go-down clip.
        /// </summary>
        protected override void SetupPerCharTypeConsts()
        {
            _ledge_startHangingGoUpCollision = 0.99f;
            _ledge_startHangingGoDownStillHanging = 0.45f;
            _ledge_startHangingGoDownFallCollision = 0.9f;
            c_fallDetectionHeight = 1.5f;
            _nonSyncedLayers = new int[] { 0 };
            c_runAnimatorSpeedIncrease = 1;
            c_horizSpeedSmoothBasedOnAnimatorSpeed = 25;
        }

        /// <summary>
        /// Ledge-grab object shown only while the pet hangs: enabled on entering the hanging state
        /// and disabled on leaving it, on ExitLedgeGrab and on reset.
        /// </summary>
        public LedgeGrab playerLedgeGrab;
        /// <summary>
        /// Colliders swapped by _EnablePetCollision: colliderLedge serves any ledge phase,
        /// colliderFolded serves the folded pose, and the two folded wall blockers are shown only
        /// when a wall is found in front of or behind the fold target.
        /// </summary>
        public Collider colliderLedge;
        public Collider colliderFolded;
        public Collider colliderFoldedForwardWall;
        public Collider colliderFoldedBackwardWall;
        public Collider colliderUnfolded;

        /// <summary>
        /// Direction the pet travels along, kept apart from the visible body rotation:
        /// _RotateCharacterHeading adds the target-facing yaw on top of it, so the body can turn
        /// toward a target while the heading stays on the path.
        /// </summary>
        protected Quaternion _headingRotation = Quaternion.identity;

        /// <summary>
        /// Creates the AnimState wrappers used by the reset and event code and caches state-name
        /// hashes; the hash fields are static, and StringToHash gives the same value for the same
        /// name, so every instance writes identical values.
        /// </summary>
        protected override void InitStateNames()
        {
            base.InitStateNames();

            _InitStateNames_Fold();
            _InitStateNames_Waypoint();
            _InitStateNames_Ownership();

            _GenerateStatesHashCodes_Jump();
            _GenerateStatesHashCodes_Fold();
            _GenerateStatesHashCodes_Waypoint();
            _GenerateStatesHashCodes_Ownership();
        }

        /// <summary>
        /// Set by Spawn so Start does not spawn a second time when a caller has already spawned the
        /// pet between Awake and Start; ResetSpawn clears it.
        /// </summary>
        private bool _spawned = false;
        /// <summary>
        /// Animator layer indices looked up in Awake; GetLayerIndex returns -1 for a missing layer
        /// name, and _Update_Posture checks for -1 before touching a layer.
        /// </summary>
        private int _playerMasterLayerIdx = 0;
        private int _guardMasterLayerIdx = 0;

        protected override void Awake()
        {
            base.Awake();

            // The pet registers itself as GameManager's PetController right below, so a missing
            // GameManager stops Awake with an exception.
            if (GameManager.Instance == null)
            {
                throw new System.Exception("PetController cannot find the GameManager object!");
            }

            GameManager.Instance.PetController = this;

            _playerMasterLayerIdx = animator.GetLayerIndex("PosturePlayer");
            _guardMasterLayerIdx = animator.GetLayerIndex("PostureGuard");

            _spawned = false;
        }

        /// <summary>
        /// Spawns here only when nothing has spawned the pet since Awake cleared the flag.
        /// </summary>
        private void Start()
        {
            if (_spawned) return;

            Spawn();
        }

        public void ResetSpawn()
        {
            _spawned = false;
        }

        /// <summary>
        /// Puts the pet on the ground under its current position: resets state, casts down from one
        /// unit above, lifts the pet c_fallingGroundCheckHeight above the hit, attaches it to the
        /// hit platform, revives it and places the navigation agent when no dynamic surface is set.
        /// </summary>
        public override void Spawn()
        {
            _spawned = true;

            ResetCharState();

            // Starting with no dynamic surface means only _SetCurrentPlatform below can set one;
            // if it does not, the navigation agent is moved to the spawn position at the end.
            _currentDynNavSurface = null;

            _charPos = _transform.position;

            Ray ray = new Ray(_charPos + Vector3.up, -Vector3.up);
            int hitSet1Mask = _CheckRayGroundTouchLayersMask();
            RaycastHit hit = Utils.GetIntersectionPointRay(ray, hitSet1Mask);
            // A negative distance from the ray helper means no ground was found, and then the pet
            // keeps its current position.
            if (hit.distance >= 0)
            {
                _MoveCharacter(hit.point + Vector3.up * c_fallingGroundCheckHeight);
            }
            _RotateCharacter(_transform.rotation);

            _SetCurrentPlatform(hit);

            // When the death effect reports true from ActivateEffect, ragdoll and animator speed
            // are left as it set them; otherwise the ragdoll is switched off and the animator runs
            // at speed 1.
            bool justDisableRagdoll = false;
            if (deathEffect != null)
            {
                justDisableRagdoll = deathEffect.ActivateEffect(ANIM_DEATH.ALIVE, new Vector3());
            }
            if (!justDisableRagdoll)
            {
                EnableRagdoll(false);
                animator.speed = 1;
            }

            if (DynamicNavigation == null)
            {
                MoveNavigationAgent(_charPos, true);
            }

            OnExitFromInteractEventHandler();
        }

        /// <summary>
        /// Unregisters the reset helper, detaches the pet from GameManager and its master, then
        /// destroys the parent game object, which takes every other child of that parent with it.
        /// </summary>
        public void Despawn()
        {
            ResetCharacter resetCharacter = GetComponentInChildren<ResetCharacter>();
            if (resetCharacter)
            {
                resetCharacter.Unregister();
            }

            GameManager.Instance.PetController = null;
            if (SelectionMaster)
            {
                SelectionMaster = null;
            }

            Destroy(_transform.parent.gameObject);
        }

        /// <summary>
        /// Returns every pet-specific state to rest: no anchors, not jumping, unfolded, no waypoint
        /// pose, facing straight ahead, Master and Reselect at 0, ledge and fold colliders off and
        /// folding allowed again.
        /// </summary>
        protected override void ResetCharState(bool onlyAnimator = false)
        {
            base.ResetCharState(onlyAnimator);

            if (playerLedgeGrab)
            {
                playerLedgeGrab.gameObject.SetActive(false);
            }

            _exitLedgeAnchor = null;
            _jumpAnchor = null;
            _duringJump = false;
            _moveInsteadOfJump = false;

            AnimStateManager.ChangeState(animator, ref _folded, 0);
            _foldMatchTarget = false;
            // Runs after _folded is set to 0, so it takes the unfolded branch unless a ledge phase
            // is still set.
            _EnablePetCollision(false);

            colliderUnfolded.enabled = false;

            foldingTrigger.activeInteraction = true;

            AnimStateManager.ChangeState(animator, ref _waypoint, 0);
            _waypointMatchTarget = false;

            _ResetCharState_TargetFacing();

            // Master 0 is the value used for a player master, as in the Selected setter.
            AnimStateManager.ChangeState(animator, ref _animatorMaster, 0); // player PosturePlayer layer
            AnimStateManager.ChangeState(animator, ref _reselect, 0);

            snapToSpline = true;
        }

        protected override void UnregisterEvents()
        {
            base.UnregisterEvents();

            // Removes the designator ignore entry that the Selected setter registers for a player
            // master.
            DesignatorTarget.UnregisterIgnore(designatorTarget);
        }

        protected void _EnablePetUnfoldedCollision(bool enable)
        {

        }

        /// <summary>
        /// Picks the active collider from the posture: during any ledge phase only colliderLedge
        /// follows enable; otherwise colliderFolded follows enable only while folded and
        /// colliderLedge is off. Both wall blockers are switched off first and can only come back
        /// when enabling during a running fold match.
        /// </summary>
        protected void _EnablePetCollision(bool enable)
        {
            if (colliderFoldedForwardWall)
            {
                colliderFoldedForwardWall.gameObject.SetActive(false);
            }
            if (colliderFoldedBackwardWall)
            {
                colliderFoldedBackwardWall.gameObject.SetActive(false);
            }

            if (_ledgeClimb.value != (int)LEDGE_CLIMB_PHASE.NONE)
            {
                if (colliderLedge)
                {
                    colliderLedge.enabled = enable;
                }
                if (colliderFolded)
                {
                    colliderFolded.enabled = false;
                }
                if (colliderUnfolded)
                {
                    colliderUnfolded.enabled = false;
                }
            }
            else
            {
                if (colliderFolded)
                {
                    if (_folded.value != 0)
                    {
                        colliderFolded.enabled = enable;

                        if (enable && _foldMatchTarget)
                        {
                            // The probe starts one unit above the fold target and looks forward,
                            // then backward, within radius 1.2; the first wall found picks the
                            // blocker, so a wall in front wins over one behind.
                            Vector3 from = _foldMatchTargetPos;
                            from.y += 1;
                            float checkRadius = 1.2f;
                            Vector3 checkDir = _transform.forward;

                            RaycastHit hit;
                            if (_HitWallTest(from, checkRadius, checkDir, 0, _CheckRayWallLayersMask(), out hit, false, false))
                            {
                                colliderFoldedForwardWall.gameObject.SetActive(true);
                            }
                            else if (_HitWallTest(from, checkRadius, -checkDir, 0, _CheckRayWallLayersMask(), out hit, false, false))
                            {
                                colliderFoldedBackwardWall.gameObject.SetActive(true);
                            }
                        }
                    }
                    else
                    {
                        colliderFolded.enabled = false;
                    }
                }
                if (colliderLedge)
                {
                    colliderLedge.enabled = false;
                }
            }
        }

        protected override void _CheckCollisionEvents()
        {
            _CheckCollisionEvents_Fall();
        }

        /// <summary>
        /// Skipped until the character is initiated and while deltaTime is 0; posture layer weights
        /// are blended before the base update runs.
        /// </summary>
        protected override void FixedUpdate()
        {
            if (!_charInitiated) return;

            if (Time.deltaTime == 0) return;

            _Update_Posture();

            base.FixedUpdate();
        }

        protected override void _FixedUpdate_Death()
        {
            // The pet drowns once the water over it is drownWaterDepth deep. Unlike the player it
            // does not ask the trigger's killPlayer: pets die in any death trigger.
            if (_currDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned && _currDeathTrigger)
            {
                // Example: water top at y 3.0, pet at y 1.8 and drownWaterDepth 1.0 give 1.2 >=
                // 1.0, so the pet drowns; at y 2.2 the depth is 0.8 and nothing happens.
                if (_currDeathTrigger.bounds.max.y - _charPos.y >= drownWaterDepth)
                {
                    Die(ANIM_DEATH.DEATH_DROWNED);
                }
            }
        }

        /// <summary>
        /// Returns at once for a pet already dead, so the teardown below runs once per life.
        /// </summary>
        public override void Die(ANIM_DEATH id)
        {
            if (IsDead())
            {
                return;
            }

            // A dead pet leaves its master, stops barking and facing, drops a fold, jump or
            // waypoint pose, and can no longer be folded until it spawns again.
            if (SelectionMaster)
            {
                SelectionMaster = null;
            }
            SetEnemy(null);
            Bark(false);
            FacingTarget = null;
            _duringJump = false;
            _moveInsteadOfJump = false;
            _jumpAnchor = null;
            _exitLedgeAnchor = null;
            AnimStateManager.ChangeState(animator, ref _folded, 0);
            AnimStateManager.ChangeState(animator, ref _waypoint, 0);
            _foldMatchTarget = false;
            _waypointMatchTarget = false;
            foldingTrigger.activeInteraction = false;

            // Pet-side cleanup runs before base.Die, and collisions are switched off only after
            // it.
            base.Die(id);

            _EnablePetCollision(false);
            // Drowning ends the water state, so the check above does not run again.
            if (_currDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
            {
                _OnExitWaterSurface();
            }
        }

        protected override void Update()
        {
            base.Update();
        }

        protected override bool Update_Jump()
        {
            return false; // base controller does not care about jump because does not use normal jump animaitons
        }

        protected override bool Update_Item()
        {
            return false; // NPC controller does not care about items
        }

        /// <summary>
        /// Lowers a layer weight at 4 per second and clamps at 0; from 1 at 60 frames per second it
        /// reaches 0 after 15 frames, 0.25 s. A weight already at 0 is not written.
        /// </summary>
        protected void _DecreasePostureLayerWeight(int layerIndex)
        {
            float val = animator.GetLayerWeight(layerIndex);
            if (val > 0)
            {
                val -= 4 * Time.deltaTime;
                if (val < 0)
                {
                    val = 0;
                }
                animator.SetLayerWeight(layerIndex, val);
            }
        }

        /// <summary>
        /// Raises a layer weight at 4 per second and clamps at 1, so a full blend-in also takes
        /// 0.25 s; a weight already at 1 is not written.
        /// </summary>
        protected void _IncreasePostureLayerWeight(int layerIndex)
        {
            float val = animator.GetLayerWeight(layerIndex);
            if (val < 1)
            {
                val += 4 * Time.deltaTime;
                if (val > 1)
                {
                    val = 1;
                }
                animator.SetLayerWeight(layerIndex, val);
            }
        }

        /// <summary>
        /// With the player as master the PosturePlayer layer fades in. With any other master the
        /// player layer fades out first while the guard layer is held at full weight, and once the
        /// player layer is at 0 the guard layer fades in. With no master the last blend stays.
        /// </summary>
        protected void _Update_Posture()
        {
            if (_master)
            {
                if (_master == GameManager.Instance.PlayerController)
                {
                    if (_playerMasterLayerIdx != -1)
                    {
                        _IncreasePostureLayerWeight(_playerMasterLayerIdx);
                    }
                }
                else
                {
                    if (_playerMasterLayerIdx != -1 && animator.GetLayerWeight(_playerMasterLayerIdx) > 0)
                    {
                        _DecreasePostureLayerWeight(_playerMasterLayerIdx);
                        if (_guardMasterLayerIdx != -1)
                        {
                            animator.SetLayerWeight(_guardMasterLayerIdx, 1);
                        }
                    }
                    else
                    {
                        if (_guardMasterLayerIdx != -1)
                        {
                            _IncreasePostureLayerWeight(_guardMasterLayerIdx);
                        }
                    }
                }
            }
        }

        public override Quaternion GetCharHeading()
        {
            return _headingRotation;
        }

        /// <summary>
        /// Stores rot as the heading, refreshes the facing angle, then applies heading times a yaw
        /// of _targetFacingRot degrees; with _targetFacingRot 90 the body stands 90 degrees about
        /// the up axis from the path while GetCharHeading still returns rot.
        /// </summary>
        protected override void _RotateCharacterHeading(Quaternion rot)
        {
            _headingRotation = rot;

            _Update_FacingChar();

            Quaternion targetRot = Quaternion.AngleAxis(_targetFacingRot, Vector3.up);
            Quaternion finalRot = rot * targetRot;
            // The base method is called directly so this class's _RotateCharacter override does
            // not replace _headingRotation with the combined rotation.
            base._RotateCharacter(finalRot);
        }

        /// <summary>
        /// Plain rotations such as root motion and match targets set heading and body together,
        /// which drops any facing offset until the next heading rotation.
        /// </summary>
        protected override void _RotateCharacter(Quaternion rot)
        {
            _headingRotation = rot;

            base._RotateCharacter(rot);
        }

        /// <summary>
        /// The heading is saved around the base call and restored, so whatever rotation ground
        /// following applies leaves _headingRotation unchanged; with followGround 0 nothing runs.
        /// </summary>
        protected override void _FollowGround(float followFactor)
        {
            if (followGround != 0)
            {
                Quaternion saveRot = _headingRotation;
                base._FollowGround(followFactor);
                _headingRotation = saveRot;
            }
        }

        /// <summary>
        /// While folded, the folded box collider's y size serves as width; unfolded, or without a
        /// box collider, the base width is used.
        /// </summary>
        public override float GetCharWidth()
        {
            if (_folded.value != 0 && colliderFolded)
            {
                BoxCollider collider = colliderFolded.GetComponent<BoxCollider>();
                if (collider)
                {
                    return collider.size.y;
                }
            }
            return base.GetCharWidth();
        }

        /// <summary>
        /// Folded uses the folded box's z size; unfolded uses the z size of charCapsule when it is
        /// a BoxCollider; in every other case _normalCapsuleHeight.
        /// </summary>
        public override float GetCharHeight()
        {
            if (_folded.value != 0)
            {
                if (colliderFolded)
                {
                    BoxCollider collider = colliderFolded.GetComponent<BoxCollider>();
                    if (collider)
                    {
                        return collider.size.z;
                    }
                }
            }
            else
            {
                BoxCollider collider = charCapsule as BoxCollider;
                if (collider)
                {
                    return collider.size.z;
                }
            }
            return _normalCapsuleHeight;
        }

        public override Vector3 GetCharPos()
        {
            return _charPos;
        }

        /// <summary>
        /// Rejects ground marked playerOnlyFloor, except the platform the pet already stands on,
        /// which is always accepted.
        /// </summary>
        protected override bool _ValidateGround(Collider collider)
        {
            if (_currPlatform != collider.transform)
            {
                SurfaceProperties surfProps = SurfaceProperties.GetComponent(collider.gameObject);
                if (surfProps && surfProps.playerOnlyFloor)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Events from other animators are ignored, and entering any new state stops a playing idle
        /// event clip.
        /// </summary>
        protected override void AnimEnterEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator != this.animator) return;

            if (IsPlayingIdleEventAnim())
            {
                _StopCurrentIdleEvent();
            }

            // The interact loop and the ledge jump, hang and go-down states cancel the waypoint
            // pose even when a later handler then claims the state.
            if (stateInfo.shortNameHash == c_state_interact_loop_id ||
                     stateInfo.shortNameHash == c_state_ledge_jumptograb_id ||
                     stateInfo.shortNameHash == c_state_ledge_hanginggodown_id ||
                     stateInfo.shortNameHash == c_state_ledge_hanginggoup_id ||
                     stateInfo.shortNameHash == c_state_ledge_godowntograb_id)
            {
                AnimStateManager.ChangeState(animator, ref _waypoint, 0);
            }

            bool res = AnimEnterEventHandler_Fold(stateInfo);
            if(res)
            {
                return;
            }

            res = AnimEnterEventHandler_Waypoint(stateInfo);
            if (res)
            {
                return;
            }

            res = AnimEnterEventHandler_Ownership(stateInfo);
            if(res)
            {
                return;
            }

            // Only reached when no fold, waypoint or ownership handler claimed the state; entering
            // walk clears facing and the waypoint pose before base handling.
            if(stateInfo.shortNameHash == c_state_walk_id)
            {
                _ResetCharState_TargetFacing();
                AnimStateManager.ChangeState(animator, ref _waypoint, 0);
                _waypointMatchTarget = false;
            }

            base.AnimEnterEventHandler(animator, stateInfo, layerIndex);
        }

        protected override void AnimExitEventHandler(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (animator != this.animator) return;

            // Same claim order as the enter handler; leaving walk resets facing.
            bool res = AnimExitEventHandler_Fold(stateInfo);
            if (res)
            {
                return;
            }

            res = AnimExitEventHandler_Waypoint(stateInfo);
            if (res)
            {
                return;
            }

            res = AnimExitEventHandler_Ownership(stateInfo);
            if (res)
            {
                return;
            }

            if (stateInfo.shortNameHash == c_state_walk_id)
            {
                _ResetCharState_TargetFacing();
            }

            base.AnimExitEventHandler(animator, stateInfo, layerIndex);
        }

        #region Jump State

        /// <summary>
        /// Raised on JumpEventHandler with the current anchor: BEGIN_JUMP on entering JumpStart or
        /// AvoidJump, END_JUMP from _ExitJumpState.
        /// </summary>
        public enum JUMP_EVENT
        {
            BEGIN_JUMP = 1,
            END_JUMP = 2
        };

        public delegate void JumpEvent(JUMP_EVENT id, Transform anchor);

        /// <summary>
        /// END_JUMP after a real jump ends in _ExitJumpState; END_MOVE after a move-to ends in
        /// _EndMoveTo, including the short move that replaces a jump.
        /// </summary>
        public enum TRAVERSE_EVENT
        {
            END_JUMP = 1,
            END_MOVE = 2
        };

        public delegate void TraverseEvent(TRAVERSE_EVENT id);

        private void _GenerateStatesHashCodes_Jump()
        {
            c_state_jump_start_id = Animator.StringToHash(c_state_jump_start);
            c_state_jump_loop_id = Animator.StringToHash(c_state_jump_loop);
            c_state_jump_end_id = Animator.StringToHash(c_state_jump_end);
            c_state_avoid_jump_id = Animator.StringToHash(c_state_avoid_jump);
        }

        private const string c_state_jump_start = "JumpStart";
        protected static int c_state_jump_start_id = 0;
        private const string c_state_jump_loop = "JumpLoop";
        protected static int c_state_jump_loop_id = 0;
        private const string c_state_jump_end = "JumpEnd";
        protected static int c_state_jump_end_id = 0;

        private const string c_state_avoid_jump = "AvoidJump";
        protected static int c_state_avoid_jump_id = 0;

        protected override void _InitStateNames_Jump()
        {
            // _avoidJump is created before the base jump names are set up.
            _avoidJump = new AnimState<bool>(c_state_avoid_jump, false);

            base._InitStateNames_Jump();
        }

        protected override void _ResetCharState_Jump()
        {
            // The AvoidJump flag is lowered before the base jump reset.
            AnimStateManager.ChangeState(animator, ref _avoidJump, false);

            base._ResetCharState_Jump();
        }

        protected AnimState<bool> _avoidJump;

        /// <summary>
        /// _duringJump spans from a successful Jump call until _ExitJumpState or an ended move-to;
        /// _moveInsteadOfJump marks a Jump turned into MoveTo; _jumpAnchor is the landing target
        /// the arc interpolates to.
        /// </summary>
        protected bool _duringJump = false;
        protected bool _moveInsteadOfJump = false;
        protected Transform _jumpAnchor = null;

        public event JumpEvent JumpEventHandler;
        public event TraverseEvent TraverseEventHandler;

        /// <summary>
        /// A move-to ends only when no jump is in progress, unless forced, so while _duringJump is
        /// set, including a move that replaces a jump, only a forced call ends it. Ending raises
        /// END_MOVE and clears both jump flags; with nothing moving the call does nothing.
        /// </summary>
        protected override void _EndMoveTo(bool force)
        {
            if (_movingTo)
            {
                if (force || !_duringJump)
                {
                    if (Debug.isDebugBuild)
                    {
                        if (force)
                        {
                            Debug.Log("PET: End move to (forced).");
                        }
                        else
                        {
                            Debug.Log("PET: End move to.");
                        }
                    }

                    base._EndMoveTo(force);

                    if (TraverseEventHandler != null)
                    {
                        TraverseEventHandler(TRAVERSE_EVENT.END_MOVE);
                    }

                    _duringJump = false;
                    _moveInsteadOfJump = false;
                }
            }
        }

        /// <summary>
        /// Whether the jump began off a dynamic surface and whether it lands on static navigation;
        /// _IsOnStaticNav reports the first during takeoff and flight and the second once landing
        /// has begun.
        /// </summary>
        private bool _jumpFromStaticNav = false;
        private bool _jumpToStaticNav = false;

        protected override bool _IsOnStaticNav()
        {
            if (_jumpState.value != (int)JUMP_STATE_PHASE.NONE)
            {
                if(_jumpState.value == (int)JUMP_STATE_PHASE.JUMP_LAND || _jumpState.value == (int)JUMP_STATE_PHASE.JUMP_TO_GROUND_FINISHED)
                {
                    return _jumpToStaticNav;
                }
                else
                {
                    return _jumpFromStaticNav;
                }
            }
            else
            {
                // Outside a jump, static navigation means no dynamic surface is set.
                if (DynamicNavigation)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// If the jump held the non-interruptable lock when its animation was interrupted, the jump
        /// is exited so flags, events and collisions are restored, and true reports it was handled.
        /// </summary>
        protected override bool _ResetInterruptedAnimation_Jump()
        {
            if (_jumpNoninterruptable)
            {
                _ExitJumpState();
                return true;
            }

            return false;
        }

        protected override bool Update_NonInterruptable_Jump()
        {
            if (_jumpNoninterruptable)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts a jump to anchor, returning false while a jump, ledge phase, fall start or fall
        /// is running. Close anchors become a MoveTo; otherwise the Jump flag is raised, the state
        /// is locked as non-interruptable, collisions and folding are off until _ExitJumpState.
        /// dynSurf only chooses whether landing counts as static navigation.
        /// </summary>
        public bool Jump(Transform anchor, DynamicNavSurface dynSurf = null)
        {
            if (_jump.value != false || _jumpState.value != (int)JUMP_STATE_PHASE.NONE)
            {
                return false;
            }

            if (_ledgeClimb.value != (int)LEDGE_CLIMB_PHASE.NONE) return false;

            if (_startFall.value || _falling.value)
            {
                return false;
            }

            if (Debug.isDebugBuild)
            {
                Debug.Log("PET: jump");
            }

            _duringJump = true;
            _moveInsteadOfJump = false;

            if (!DynamicNavigation)
            {
                _jumpFromStaticNav = true;
            }
            else
            {
                _jumpFromStaticNav = false;
            }

            if (dynSurf)
            {
                _jumpToStaticNav = false;
            }
            else
            {
                _jumpToStaticNav = true;
            }

            AnimStateManager.ChangeState(animator, ref _waypoint, 0);
            _waypointMatchTarget = false;

            // Distance is measured at the anchor's height, so only the horizontal gap counts: pet
            // at (0,0,0) and anchor at (1,3,0) give 1, below smallGapHoriz 1.5, so the pet walks
            // there instead of jumping. The pet's own y is restored afterwards.
            float charPosY = _charPos.y;
            _charPos.y = anchor.position.y;
            float distanceToLedge = (anchor.position - _charPos).magnitude;
            _charPos.y = charPosY;

            if (distanceToLedge < smallGapHoriz)
            {
                if (Debug.isDebugBuild)
                {
                    Debug.Log("PET: MoveTo instead of jump");
                }

                _moveInsteadOfJump = true;

                // Returns true with _duringJump and _moveInsteadOfJump both set; an ended move in
                // _EndMoveTo clears them.
                MoveTo(anchor.position, 1, c_onGroundCheckHeight);

                return true;
            }

            AnimStateManager.ChangeState(animator, ref _jump, true);
            foldingTrigger.activeInteraction = false;

            // The jump lock must be free here; a lock still held raises an exception instead of
            // being taken a second time.
            if(_jumpNoninterruptable)
            {
                throw new System.Exception("Jump not be already interruptable!");
            }
            SetStateAsNoninterruptable(true, "Pet ledge jump");
            _jumpNoninterruptable = true;

            // The anchor is stored after the lock so OnJumpLeaveGround, the arc and the jump
            // events can read it.
            _jumpAnchor = anchor;

            _EnablePetCollision(false);

            // if we are in idle state, shuffle to the target ledge
            Vector3 shuffleDir = anchor.position - _charPos;
            shuffleDir.y = 0;
            shuffleDir.Normalize();
            float idleShuffle;
            // Angle between current facing and the flattened direction to the anchor; above
            // shuffleToJumpTolerance, 40 degrees by default, the pet is first turned toward the
            // anchor.
            float angleBetDirAndOrient = _ComputeAngleDifForShuffle(shuffleDir, _orientateAngleTolerance, out idleShuffle);
            if (angleBetDirAndOrient > shuffleToJumpTolerance)
            {
                OrientateTowards(anchor);
            }

            // Jumping out of water ends the water state and stops its surface effects.
            if(_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                _OnExitWaterSurface();
            }

            return true;
        }

        /// <summary>
        /// Runs only for a jump this class started: calls the base exit, raises END_JUMP and
        /// TraverseEvent END_JUMP while the anchor is still set, then clears flags and the anchor
        /// and restores collisions and folding.
        /// </summary>
        protected override void _ExitJumpState()
        {
            if (_duringJump)
            {
                if (Debug.isDebugBuild)
                {
                    Debug.Log("PET: ExitJumpState");
                }

                base._ExitJumpState();

                if (JumpEventHandler != null)
                {
                    JumpEventHandler(PetController.JUMP_EVENT.END_JUMP, _jumpAnchor);
                }

                if (TraverseEventHandler != null)
                {
                    TraverseEventHandler(PetController.TRAVERSE_EVENT.END_JUMP);
                }

                _duringJump = false;
                _moveInsteadOfJump = false;
                _EnablePetCollision(true);
                _jumpAnchor = null;
                foldingTrigger.activeInteraction = true;
            }
        }

        /// <summary>
        /// JumpStart and AvoidJump both begin the JUMP_START phase, raise BEGIN_JUMP, stop any
        /// ledge match and fire the Jump callback; loop and end states are claimed without action
        /// so the caller does not pass them on.
        /// </summary>
        protected override bool AnimEnterEventHandler_Jump(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_jump_start_id ||
                 stateInfo.shortNameHash == c_state_avoid_jump_id)
            {
                if (stateInfo.shortNameHash == c_state_avoid_jump_id)
                {
                    AnimStateManager.ChangeState(animator, ref _avoidJump, false);
                }

                AnimStateManager.ChangeState(animator, ref _jumpState, (int)JUMP_STATE_PHASE.JUMP_START);

                if (JumpEventHandler != null)
                {
                    JumpEventHandler(PetController.JUMP_EVENT.BEGIN_JUMP, _jumpAnchor);
                }

                _ledgeMatchTarget = false;

                InvokeEventCallback(E_CHAR_EVENT_CALLBACK.Jump);
                return true;
            }
            else if (stateInfo.shortNameHash == c_state_jump_loop_id ||
                stateInfo.shortNameHash == c_state_jump_end_id)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaving JumpEnd or AvoidJump ends the jump; leaving start or loop only claims the event.
        /// </summary>
        protected override bool AnimExitEventHandler_Jump(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_jump_start_id ||
                 stateInfo.shortNameHash == c_state_jump_loop_id ||
                 stateInfo.shortNameHash == c_state_jump_end_id ||
                 stateInfo.shortNameHash == c_state_avoid_jump_id)
            {
                if (stateInfo.shortNameHash == c_state_jump_end_id ||
                     stateInfo.shortNameHash == c_state_avoid_jump_id)
                {
                    _ExitJumpState();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Precomputes the arc for OnAnimatorMove_Jump. Example with defaults, horizontal 6 and
        /// vertical 2: height gain 6*0.3 + 2*0.6 = 3.0, speed 10 + 0.5*6 = 13, duration 6/13 ≈ 0.46
        /// plus 0.03*(2+3) = 0.15, about 0.61 s.
        /// </summary>
        protected override void OnJumpLeaveGround()
        {
            _jumpStartTime = Time.time;
            _jumpStartPos = _charPos;

            Vector3 distVector = _charPos - _jumpAnchor.position;
            float heightDist = Mathf.Abs(distVector.y);
            distVector.y = 0;
            float horzDist = distVector.magnitude;
            _jumpHeightGain = horzDist * jumpHeightFactors.x + heightDist * jumpHeightFactors.y;
            float velocity = jumpVelocity;
            velocity += jumpVelocityDistanceFactor * horzDist;
            _jumpDuration = horzDist / velocity;
            _jumpDuration += jumpDurationHeightFactor * (heightDist + _jumpHeightGain);

            base.OnJumpLeaveGround();
        }

        /// <summary>
        /// x scales the horizontal distance and y the vertical distance into the extra arc height.
        /// </summary>
        public Vector2 jumpHeightFactors = new Vector2(0.3f, 0.6f);

        protected float _jumpStartTime;
        protected float _jumpDuration;
        protected Vector3 _jumpStartPos;
        protected float _jumpHeightGain;

        /// <summary>
        /// Degrees per second the jump turns toward the anchor; at 500 a 90-degree error closes in
        /// 0.18 s.
        /// </summary>
        protected float _jumpRotCorrectionSpeed = 500;

        /// <summary>
        /// Until landing begins, turns the root rotation toward the flattened direction to the
        /// anchor, so only yaw is corrected.
        /// </summary>
        protected void _OnAnimatorMove_JumpRotation()
        {
            if (_jumpAnchor)
            {
                if (_jumpState.value != (int)JUMP_STATE_PHASE.JUMP_LAND &&
                    _jumpState.value != (int)JUMP_STATE_PHASE.JUMP_TO_GROUND_FINISHED)
                {
                    Quaternion orRot = animator.rootRotation;

                    Vector3 vecFromPetToAnchor = _jumpAnchor.position - _charPos;
                    vecFromPetToAnchor.y = 0;
                    vecFromPetToAnchor.Normalize();

                    orRot = Quaternion.RotateTowards(orRot, Quaternion.LookRotation(vecFromPetToAnchor, Vector3.up),
                        _jumpRotCorrectionSpeed * Time.deltaTime);
                    _RotateCharacter(orRot);
                }
            }
        }

        /// <summary>
        /// Takes over root motion while any jump flag or phase is set, except in the shuffle state.
        /// Flight phases follow a straight interpolation from start to anchor plus a sine bump and
        /// switch to JUMP_TO_GROUND_FINISHED when t reaches 1; other phases apply root motion and
        /// check ground or fall off static navigation.
        /// </summary>
        protected override bool OnAnimatorMove_Jump()
        {
            if (_avoidJump.value || _jump.value || _jumpState.value != (int)JUMP_STATE_PHASE.NONE)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_shuffle_id)
                {
                    float maxFallHeightOnCurrentAnim = float.MaxValue;
                    switch (_jumpState.value)
                    {
                        case (int)JUMP_STATE_PHASE.JUMP_LEAVE_GROUND:
                        case (int)JUMP_STATE_PHASE.JUMP_LAND_TO_GROUND:
                        case (int)JUMP_STATE_PHASE.JUMP_TO_GROUND:
                            {
                                maxFallHeightOnCurrentAnim = _charPos.y;

                                _OnAnimatorMove_JumpRotation();

                                // Time based, not clip based: with a 0.6 s duration, 0.3 s after
                                // takeoff t is 0.5 and the sine term adds the full
                                // _jumpHeightGain, the top of the arc; t is clamped so the pet
                                // ends exactly on the anchor.
                                float t = (Time.time - _jumpStartTime) / _jumpDuration;
                                if (t > 1)
                                {
                                    t = 1;
                                }

                                Vector3 pos = new Vector3();
                                pos.x = Mathf.Lerp(_jumpStartPos.x, _jumpAnchor.position.x, t);
                                pos.y = Mathf.Lerp(_jumpStartPos.y, _jumpAnchor.position.y, t);
                                pos.z = Mathf.Lerp(_jumpStartPos.z, _jumpAnchor.position.z, t);


                                pos.y += _jumpHeightGain * Mathf.Sin(t * Mathf.PI);

                                _MoveCharacter(pos);

                                if (t == 1)
                                {
                                    AnimStateManager.ChangeState(animator, ref _jumpState, (int)JUMP_STATE_PHASE.JUMP_TO_GROUND_FINISHED);
                                }
                            }
                            break;
                        default:
                            {
                                _OnAnimatorMove_JumpRotation();

                                _MoveCharacter(_charPos + animator.deltaPosition);
                                if(!_IsOnStaticNav())
                                {
                                    OnAnimatorMove_DetectGroundTouchOrFall(0.5f, 1, false, true);
                                }
                            }
                            break;
                    }

                    // In flight phases the reference height is the y before this step's move, so a
                    // drop within the step adds to the fall distance; a rise gives a negative
                    // value and is ignored.
                    if (maxFallHeightOnCurrentAnim != float.MaxValue)
                    {
                        float verticalDistanceFromMaxFallHeight = maxFallHeightOnCurrentAnim - _charPos.y;
                        if (verticalDistanceFromMaxFallHeight > 0)
                        {
                            _currFallDistance += verticalDistanceFromMaxFallHeight;
                            _lastFallDistance = _currFallDistance;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        protected override void OnJumpPrepareLand()
        {

        }

        /// <summary>
        /// Probes the ground each call, with fall detection only off static navigation, and always
        /// reports the touch as found.
        /// </summary>
        protected override bool _CheckJumpTouchGround()
        {
            OnAnimatorMove_DetectGroundTouchOrFall(0.5f, 1, false, !_IsOnStaticNav());
            return true;
        }

        /// <summary>
        /// On landing: picks a landing sound from the surface below unless in a drowning trigger,
        /// else a water splash; then sends JUMP_LAND to any ground response and resets the fall
        /// distance. During an animator reset the whole handler, the reset included, is skipped.
        /// </summary>
        protected override void OnJumpTouchGround()
        {
            if (_duringResetAnimator)
            {
                return;
            }

            bool testRes = _CheckJumpTouchGround();
            if(testRes)
            {
                bool playedSound = false;
                if (_charSounds && _charSounds.footstepsAudioSource)
                {
                    SurfaceSoundsSet jumpEndSounds = null;
                    // In a drowning trigger no surface set is looked up, which sends the code to
                    // the water branch below.
                    if (CurrDeathTriggerType != PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
                    {
                        jumpEndSounds = _charSounds.DetectUnderSurfaceAudioProperties(float.MaxValue);
                    }

                    // playedSound is set whenever the sound component and its footstep source
                    // exist, even if nothing plays; the ground response then uses the component's
                    // last under-surface hit instead of a new ray.
                    playedSound = true;
                    if (jumpEndSounds != null)
                    {
                        AudioClip sound = jumpEndSounds.jumpStaticEndSound;
                        if (sound != null)
                        {
                            float vol = jumpEndSounds.jumpStaticEndVolume;

                            _charSounds.impactsAudioSource.volume = vol;
                            _charSounds.impactsAudioSource.PlayOneShot(sound, 1);

                            _charSounds.EmitSoundEvent();

                            _charSounds.PlaySurfaceFX(jumpEndSounds, " JumpEnd");   // ANIM_SOUND.JUMP_END
                        }
                    }
                    else if (jumpInWater != null && _charSounds.LastUnderCollider)
                    {
                        SurfaceProperties surface = SurfaceProperties.GetComponent(_charSounds.LastUnderCollider.gameObject);
                        if (surface)
                        {
                            if (surface.isWater)
                            {
                                _PlayWaterSound(jumpInWater);

                                _charSounds.PlaySurfaceFX("Water JumpEnd");
                            }
                        }
                        else
                        {
                            // could not detect a surface a no jump penalty, consider it water if the character is in water death trigger
                            if (CurrDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
                            {
                                _PlayWaterSound(jumpInWater);

                                _charSounds.PlaySurfaceFX("Water JumpEnd");
                            }
                        }
                    }
                }

                // notify player of fall land
                if (HasGroundTouchResponse())
                {
                    Collider lastContactCollider;
                    Vector3 lastContactPoint;
                    if (!playedSound)
                    {
                        RaycastHit raycastHit;
                        lastContactCollider = CheckRayGroundTouch(GetCharPos(), out raycastHit, float.MaxValue, c_aboveGroundStep, default(Vector3), 0);
                        lastContactPoint = raycastHit.point;
                    }
                    else
                    {
                        lastContactCollider = _charSounds.LastUnderCollider;
                        lastContactPoint = _charSounds.LastRaycastHit.point;
                    }

                    if (lastContactCollider)
                    {
                        TriggerGroundResponse(GROUND_TOUCH_EVENT.JUMP_LAND, lastContactCollider, lastContactPoint);
                    }
                }
            }

            _currFallDistance = 0;
        }
        #endregion

        #region Ledge

        /// <summary>
        /// Target of a ledge exit set by ExitLedgeGrab; cleared when the hanging go-up or go-down
        /// state ends, and on reset and death.
        /// </summary>
        protected Transform _exitLedgeAnchor = null;

        /// <summary>
        /// Start position plus the summed root-motion deltas gives where the pet would be without
        /// matching; the match code blends that toward the target.
        /// </summary>
        private Vector3 _matchTargetAnimStartPos;
        private Vector3 _noMatchTargetAnimDeltaPos;

        /// <summary>
        /// _ledgeRotMatchTarget is true only for a ledge grabber target, the one case where
        /// rotation is matched too; _ledgeMatchTargetStarted is set when matching begins and
        /// cleared on leaving the jump-to-grab or go-down-to-grab state.
        /// </summary>
        protected bool _ledgeRotMatchTarget;
        protected Quaternion _ledgeMatchTargetRot;
        protected bool _ledgeMatchTargetStarted;

        /// <summary>
        /// Animation event that starts matching from now to endTime in normalized time. The target
        /// is the first set of _jumpAnchor, _exitLedgeAnchor and _targetLedgeGrabber; with none
        /// set, or during an animator reset, it does nothing.
        /// </summary>
        protected override void OnLedgeMatchTarget(float endTime)
        {
            if (_duringResetAnimator || (_targetLedgeGrabber == null && _exitLedgeAnchor == null && _jumpAnchor == null))
            {
                return;
            }

            _ledgeMatchTarget = true;
            _ledgeMatchTargetStarted = true;
            _matchTargetAnimStartPos = _charPos;
            _noMatchTargetAnimDeltaPos = new Vector3();

            // The clip is remembered so matching stops if the animator leaves it.
            _ledgeMatchTargetAnim = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;

            if (_jumpAnchor)
            {
                _ledgeMatchTargetPos = _jumpAnchor.position;
                _ledgeMatchTargetRot = _jumpAnchor.rotation;
                _ledgeRotMatchTarget = false;
            }
            else if (_exitLedgeAnchor)
            {
                _ledgeMatchTargetPos = _exitLedgeAnchor.position;
                _ledgeMatchTargetRot = _exitLedgeAnchor.rotation;
                _ledgeRotMatchTarget = false;
            }
            else
            {
                _ledgeMatchTargetPos = _targetLedgeGrabber.position;
                _ledgeMatchTargetRot = _targetLedgeGrabber.rotation;
                _ledgeRotMatchTarget = true;
            }

            // Bias starts at zero; _AdjustMovingLedgeMatchTarget adds it to a moving target's
            // position.
            _ledgeMatchTargetBias.x = _ledgeMatchTargetBias.y = _ledgeMatchTargetBias.z = 0;
            _ledgeMatchTargetStart = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            _ledgeMatchTargetEnd = endTime;

            _ledgeAvatarTarget = AvatarTarget.Root;

            _EnablePetCollision(false);
        }

        /// <summary>
        /// Keeps a running match on a moving target: matching stops when there is no target, the
        /// clip changed or endTime has passed; otherwise a moved target replaces the stored
        /// position with its new position plus bias and interrupts the animator's built-in match
        /// target.
        /// </summary>
        protected override void _AdjustMovingLedgeMatchTarget(Transform matchTargetTransform)
        {
            if (_ledgeMatchTarget == false) return;

            if (matchTargetTransform == null || _ledgeMatchTargetAnim != animator.GetCurrentAnimatorStateInfo(0).shortNameHash ||
                 animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= _ledgeMatchTargetEnd)
            {
                _ledgeMatchTarget = false;
                return;
            }

            Vector3 distStaticToGrabber = _ledgeMatchTargetPos - _charPos;
            Vector3 distDynamicToGrabber = matchTargetTransform.position + _ledgeMatchTargetBias - _charPos;

            // Stored-target distance minus current-target distance reduces to stored target minus
            // current target, so _charPos cancels out; a shift of 1e-5 or more on any axis counts
            // as movement.
            Vector3 changeDist = distStaticToGrabber - distDynamicToGrabber;

            // seems that floting comparisons wirh zero are very unstable... so I consider margins
            if (Math.Abs(changeDist.x) >= 1e-05f || Math.Abs(changeDist.y) >= 1e-05f || Math.Abs(changeDist.z) >= 1e-05f)
            {
                animator.InterruptMatchTarget(false);

                _ledgeMatchTargetPos = matchTargetTransform.position + _ledgeMatchTargetBias;
            }
        }

        /// <summary>
        /// The exit anchor is checked before the jump anchor here, the reverse of
        /// OnLedgeMatchTarget; with neither, the base adjusts the grabber target.
        /// </summary>
        protected override void _AdjustMovingLedgeMatchTarget()
        {
            if (_exitLedgeAnchor)
            {
                _AdjustMovingLedgeMatchTarget(_exitLedgeAnchor);
            }
            else if (_jumpAnchor)
            {
                _AdjustMovingLedgeMatchTarget(_jumpAnchor);
            }
            else
            {
                base._AdjustMovingLedgeMatchTarget();
            }
        }

        /// <summary>
        /// _foldMatchTarget is set by the fold animation event and _validFoldMatchTarget by the
        /// Fold state entry; both must be true before OnAnimatorMove_HorizontalMovement blends
        /// toward _foldMatchTargetPos and _foldMatchTargetRot.
        /// </summary>
        private bool _foldMatchTarget;
        private bool _validFoldMatchTarget;
        protected float _foldMatchTargetStartTime;
        protected float _foldMatchTargetEndTime;
        private Vector3 _foldMatchTargetPos;
        private Quaternion _foldMatchTargetRot;

        /// <summary>
        /// Animation event that starts fold matching from the current normalized time to endTime
        /// and restarts the root-motion sum at the current position; target position and rotation
        /// come from the earlier Fold state entry.
        /// </summary>
        protected void OnFoldMatchTarget(float endTime)
        {
            _foldMatchTarget = true;
            _foldMatchTargetStartTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            _foldMatchTargetEndTime = endTime;
            _noMatchTargetAnimDeltaPos = new Vector3();
            _matchTargetAnimStartPos = _charPos;
        }

        private bool _waypointMatchTarget;
        protected float _waypointMatchTargetStartTime;
        protected float _waypointMatchTargetEndTime;
        protected Quaternion _waypointMatchTargetStartRot;

        /// <summary>
        /// Animation event that starts turning from the current rotation toward the master over the
        /// span up to endTime.
        /// </summary>
        protected void OnWaypointMatchTarget(float endTime)
        {
            _waypointMatchTarget = true;
            _waypointMatchTargetStartTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            _waypointMatchTargetEndTime = endTime;
            _waypointMatchTargetStartRot = _charRotation;
        }

        private bool _interactMatchTarget;
        protected float _interactMatchTargetStartTime;
        private int _interactMatchTargetAnim;

        /// <summary>
        /// Starts interaction matching for the current clip, clearing the dirty flag; skipped
        /// during an animator reset.
        /// </summary>
        protected override void OnInteractMatchTarget(float endTime)
        {
            if (_duringResetAnimator) return;

            _interactMatchTargetAnim = animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            _interactMatchTarget = true;
            _interactMatchTargetStartTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            _interactMatchTargetEndTime = endTime;
            _interactMatchTargetDirty = false;
        }

        /// <summary>
        /// Runs only while walking into or out of an interaction, not at NONE or AT_INTERACT. Root
        /// motion is applied, and while matching runs, position and rotation blend toward the start
        /// pose for GOTO_INTERACT or the exit pose otherwise.
        /// </summary>
        protected override bool OnAnimatorMove_Interact()
        {
            if (_gotoInteractStatus == INTERACT_STATUS.NONE) return false;
            if (_gotoInteractStatus == INTERACT_STATUS.AT_INTERACT) return false;

            if (_interactMatchTarget)
            {
                if (_interactMatchTargetAnim != animator.GetCurrentAnimatorStateInfo(0).shortNameHash)
                {
                    _interactMatchTarget = false;
                }
            }

            Quaternion orRot = animator.rootRotation;
            Vector3 pos = _charPos + animator.deltaPosition;

            if (_interactMatchTarget)
            {
                // Example: start 0.2, end 0.6 and normalized time 0.4 give t 0.5, so the position
                // lies halfway between root motion and the target.
                float dur = _interactMatchTargetEndTime - _interactMatchTargetStartTime;
                float t = (animator.GetCurrentAnimatorStateInfo(0).normalizedTime - _interactMatchTargetStartTime) / dur;
                if (t > 1)
                {
                    t = 1;
                }

                if (_gotoInteractStatus == INTERACT_STATUS.GOTO_INTERACT)
                {
                    pos = pos * (1 - t) + _startInteractPos * t;
                    orRot = Quaternion.Slerp(orRot, _startInteractOrientation, t);
                }
                else
                {
                    pos = pos * (1 - t) + _exitInteractPosition * t;
                    orRot = Quaternion.Slerp(orRot, _exitInteractOrientation, t);
                }
            }

            _MoveCharacter(pos);
            _RotateCharacter(orRot);

            // During navigation the agent's velocity is set from this step's displacement, so it
            // reports the movement root motion produced.
            if (_DuringNavigation())
            {
                navigationAgent.velocity = (_charPos - _prevPos) / Time.deltaTime;
            }

            return true;
        }

        /// <summary>
        /// Entering the interact start or either exit state ends any running interaction match.
        /// </summary>
        protected override bool AnimEnterEventHandler_Interact(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_interact_start_id)
            {
                _interactMatchTarget = false;
            }
            else if (stateInfo.shortNameHash == c_state_interact_exit_id ||
                      stateInfo.shortNameHash == c_state_interact_exit_with_turn_id)
            {
                _interactMatchTarget = false;
            }

            return base.AnimEnterEventHandler_Interact(stateInfo);
        }

        /// <summary>
        /// Starts a ledge move and always returns true. A higher ledge selects climb-up with
        /// grabber type 1; a lower one selects a climb-down grab with type 1 when the flattened
        /// vector from pet to ledge points along the ledge's forward and 5 when it points against
        /// it.
        /// </summary>
        public bool LedgeGrab(Transform ledge)
        {
            Vector3 pi = ledge.position - _charPos;
            pi.y = 0;

            if (ledge.position.y > _charPos.y)
            {
                AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LEDGE_CLIMB_PHASE.LEDGE_CLIMB_UP);
                AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 1);
            }
            else
            {
                if (Vector3.Dot(ledge.forward, pi) >= 0)
                {
                    AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 1);
                }
                else
                {
                    AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 5);
                }

                AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LEDGE_CLIMB_PHASE.LEDGE_GRAB); // climb down
            }

            _targetLedgeGrabber = ledge;

            _ResetInterruptedAnimation();

            // The ledge lock must be free; one still held raises an exception.
            if(_ledgesNoninterruptable)
            {
                throw new System.Exception("Ledged should not be already interruptable!");
            }
            SetStateAsNoninterruptable(true, "Pet LedgeGrab");
            _ledgesNoninterruptable = true;

            // Shuffle
            pi.Normalize();
            float idleShuffle;
            float angleBetDirAndOrient = _ComputeAngleDifForShuffle(pi, _orientateAngleTolerance, out idleShuffle);
            // Climbing down always turns the pet toward the ledge; climbing up turns only past
            // shuffleToJumpTolerance.
            if (angleBetDirAndOrient > shuffleToJumpTolerance ||
                 _ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.LEDGE_GRAB)
            {
                OrientateTowards(ledge);
            }

            foldingTrigger.activeInteraction = false;

            return true;
        }

        /// <summary>
        /// Valid only while in FALL_FROM_LEDGEGRAB, false otherwise. A higher anchor selects go-up
        /// with type 5 when the anchor lies along the grabber's forward and 1 when behind it; a
        /// lower anchor selects go-down with type 1. The lock is taken only if not already held.
        /// </summary>
        public bool ExitLedgeGrab(Transform anchor)
        {
            if (_ledgeClimb.value != (int)LEDGE_CLIMB_PHASE.FALL_FROM_LEDGEGRAB) return false;

            if (anchor.position.y > _charPos.y)
            {
                AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LEDGE_CLIMB_PHASE.GRAB_GO_UP);
                Vector3 vecFromPetToAnchor = anchor.position - _charPos;
                vecFromPetToAnchor.y = 0;
                if (Vector3.Dot(_targetLedgeGrabber.forward, vecFromPetToAnchor) >= 0)
                {
                    AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 5);
                }
                else
                {
                    AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 1);
                }
            }
            else
            {
                AnimStateManager.ChangeState(animator, ref _ledgeClimb, (int)LEDGE_CLIMB_PHASE.GRAB_GO_DOWN);
                AnimStateManager.ChangeState(animator, ref _ledgeGrabberType, 1);
            }

            if (!_ledgesNoninterruptable)
            {
                SetStateAsNoninterruptable(true, "Pet ledge exit");
                _ledgesNoninterruptable = true;
            }

            if (playerLedgeGrab)
            {
                playerLedgeGrab.gameObject.SetActive(false);
            }

            _exitLedgeAnchor = anchor;

            return true;
        }

        /// <summary>
        /// Entering the hanging state enables ledge collision and shows the ledge-grab object;
        /// whenever the base claims a ledge state, any running ledge match stops.
        /// </summary>
        protected override bool AnimEnterEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_ledge_hanging_id)
            {
                _EnablePetCollision(true);

                if (playerLedgeGrab)
                {
                    playerLedgeGrab.gameObject.SetActive(true);
                }
            }

            bool res = base.AnimEnterEventHandler_Ledges(stateInfo);
            if (res)
            {
                _ledgeMatchTarget = false;
            }
            return res;
        }

        /// <summary>
        /// Leaving jump-to-grab or go-down-to-grab marks matching as not started; leaving hanging
        /// hides the ledge object and drops collision; leaving go-down or go-up restores collision,
        /// forgets the exit anchor and allows folding again.
        /// </summary>
        protected override bool AnimExitEventHandler_Ledges(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_ledge_jumptograb_id)
            {
                _ledgeMatchTargetStarted = false;
            }
            else if (stateInfo.shortNameHash == c_state_ledge_godowntograb_id)
            {
                _ledgeMatchTargetStarted = false;
            }
            else if (stateInfo.shortNameHash == c_state_ledge_hanging_id)
            {
                _EnablePetCollision(false);

                if (playerLedgeGrab)
                {
                    playerLedgeGrab.gameObject.SetActive(false);
                }
            }
            else if (stateInfo.shortNameHash == c_state_ledge_hanginggodown_id)
            {
                _EnablePetCollision(true);

                _exitLedgeAnchor = null;
                foldingTrigger.activeInteraction = true;
            }
            else if (stateInfo.shortNameHash == c_state_ledge_hanginggoup_id)
            {
                _EnablePetCollision(true);

                _exitLedgeAnchor = null;
                foldingTrigger.activeInteraction = true;
            }

            return base.AnimExitEventHandler_Ledges(stateInfo);
        }

        protected override void OnLedgeClimbUpSound()
        {
            base.OnLedgeClimbUpSound();

            _charSounds.PlaySurfaceFX("Dust JumpStart");    // ANIM_SOUND.JUMP_START
        }

        protected override void OnLedgeClimbDownSound()
        {
            base.OnLedgeClimbDownSound();

            _charSounds.PlaySurfaceFX("Dust JumpStart");    // ANIM_SOUND.JUMP_START
        }

        /// <summary>
        /// Plays the fall-land clip of the surface below at its volume; the surface effect plays
        /// whenever a surface set is found, even without a clip.
        /// </summary>
        protected virtual void OnLedgeClimbDownLandingSound()
        {
            if (_charSounds && _charSounds.footstepsAudioSource)
            {
                SurfaceSoundsSet jumpEndSounds = _charSounds.DetectUnderSurfaceAudioProperties(float.MaxValue);
                if (jumpEndSounds != null)
                {
                    AudioClip sound = jumpEndSounds.fallLandSound;
                    if (sound != null)
                    {
                        _charSounds.impactsAudioSource.volume = jumpEndSounds.fallLandVolume;
                        _charSounds.impactsAudioSource.PlayOneShot(sound, 1);

                        _charSounds.EmitSoundEvent();
                    }

                    _charSounds.PlaySurfaceFX(jumpEndSounds, " JumpEnd");   // ANIM_SOUND.JUMP_END
                }
            }
        }

        /// <summary>
        /// Skipped during an animator reset so resetting does not replay the takeoff sound and
        /// dust.
        /// </summary>
        protected override void OnLedgeJumpSound()
        {
            if (_duringResetAnimator)
            {
                return;
            }

            base.OnLedgeJumpSound();

            _charSounds.PlaySurfaceFX("Dust JumpStart");    // ANIM_SOUND.JUMP_START
        }

        protected override void OnLedgeGrab()
        {
            if (_duringResetAnimator)
            {
                return;
            }

            base.OnLedgeGrab();

            _charSounds.PlaySurfaceFX("Dust JumpEnd");
        }

        /// <summary>
        /// Same as the climb-down landing but with the hard-land clip and volume.
        /// </summary>
        protected virtual void OnLedgeClimbUpLandingSound()
        {
            if (_charSounds && _charSounds.footstepsAudioSource)
            {
                SurfaceSoundsSet jumpEndSounds = _charSounds.DetectUnderSurfaceAudioProperties(float.MaxValue);
                if (jumpEndSounds != null)
                {
                    AudioClip sound = jumpEndSounds.fallHardLandSound;
                    if (sound != null)
                    {
                        _charSounds.impactsAudioSource.volume = jumpEndSounds.fallHardLandVolume;
                        _charSounds.impactsAudioSource.PlayOneShot(sound, 1);

                        _charSounds.EmitSoundEvent();
                    }

                    _charSounds.PlaySurfaceFX(jumpEndSounds, " JumpEnd");   // ANIM_SOUND.JUMP_END
                }
            }
        }
        #endregion

        /// <summary>
        /// Water is assumed when the last collider below is water, or has no surface properties
        /// while the pet is in a drowning trigger; with no collider below, the dry jump sound and
        /// dust play.
        /// </summary>
        protected override void OnJumpSound()
        {
            if (_charSounds)
            {
                bool isWater = false;
                if (_charSounds.LastUnderCollider)
                {
                    SurfaceProperties surface = SurfaceProperties.GetComponent(_charSounds.LastUnderCollider.gameObject);
                    if (surface)
                    {
                        if (surface.isWater)
                        {
                            isWater = surface.isWater;
                        }
                    }
                    else
                    {
                        if (CurrDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
                        {
                            isWater = true;
                        }
                    }
                }

                if (!isWater)
                {
                    _charSounds.PlayCharSound(_charSounds.charIdleJumpSounds, _charSounds.charIdleJumpVolume, _charSounds.impactsAudioSource);

                    _charSounds.PlaySurfaceFX("Dust JumpStart");    // ANIM_SOUND.JUMP_START
                }
                else
                {
                    _PlayWaterSound(jumpFromWater);

                    _charSounds.PlaySurfaceFX("Water JumpStart");
                }
            }
        }

        /// <summary>
        /// Skipped when deltaTime is 0; after the base move the facing is updated, then avoidance
        /// may shift the pet away from a nearby character.
        /// </summary>
        protected override void OnAnimatorMove()
        {
            if (Time.deltaTime == 0) return;

            base.OnAnimatorMove();

            _Update_FacingChar();

            _AvoidCharacter();
        }

        /// <summary>
        /// A valid fold match takes over horizontal movement: the root-motion position is blended
        /// toward the fold target by t, rotation slerps toward the fold rotation and the agent is
        /// moved along. Otherwise the base runs, and during a waypoint match with a master the pet
        /// turns toward it.
        /// </summary>
        protected override bool OnAnimatorMove_HorizontalMovement()
        {
            if (_foldMatchTarget && _validFoldMatchTarget)
            {
                float dur = _foldMatchTargetEndTime - _foldMatchTargetStartTime;
                float t = (animator.GetCurrentAnimatorStateInfo(0).normalizedTime - _foldMatchTargetStartTime) / dur;
                if (t > 1)
                {
                    t = 1;
                }

                _noMatchTargetAnimDeltaPos += animator.deltaPosition;
                Vector3 pos = _matchTargetAnimStartPos + _noMatchTargetAnimDeltaPos;
                // Example: start (0,0,0), summed delta (0.4,0,0), target (2,0,0) and t 0.5 give
                // (1.2,0,0).
                pos = pos * (1 - t) + _foldMatchTargetPos * t;

                Quaternion rotation = animator.rootRotation;
                rotation = Quaternion.Slerp(rotation, _foldMatchTargetRot, t);

                Vector3 prevPos = _charPos;
                _RotateCharacter(rotation);

                _MoveCharacter(pos);

                if(NavigationAgent)
                {
                    // The agent's enabled flag is saved before the move and written back after it.
                    bool reactivate = navigationAgent.enabled;
                    MoveNavigationAgent(pos, true);
                    navigationAgent.enabled = reactivate;
                }

                return true;
            }

            bool ok = base.OnAnimatorMove_HorizontalMovement();

            if (_waypointMatchTarget && _master)
            {
                Vector3 dirToMaster = _master.transform.position - _charPos;
                dirToMaster.y = 0;

                // A master straight above or below gives a zero vector, for which no look rotation
                // is made.
                if (dirToMaster != Vector3.zero)
                {
                    Quaternion newLookRot = Quaternion.LookRotation(dirToMaster);

                    float dur = _waypointMatchTargetEndTime - _waypointMatchTargetStartTime;
                    float t = (animator.GetCurrentAnimatorStateInfo(0).normalizedTime - _waypointMatchTargetStartTime) / dur;
                    if (t > 1)
                    {
                        t = 1;
                    }

                    Quaternion rotation = Quaternion.Slerp(_waypointMatchTargetStartRot, newLookRot, t);
                    _RotateCharacter(rotation);
                }
            }

            return ok;
        }

        /// <summary>
        /// smallGapHoriz is the horizontal anchor distance under which Jump walks instead;
        /// shuffleToJumpTolerance is the degrees off before the pet turns first; jumpVelocity,
        /// jumpVelocityDistanceFactor and jumpDurationHeightFactor set the arc duration in
        /// OnJumpLeaveGround.
        /// </summary>
        public float jumpVerticalTolerance = 2;
        public float smallGapHoriz = 1.5f;
        public float smallGapVert = 0.2f;
        public float shuffleToJumpTolerance = 40;
        public float jumpVelocity = 10.0f;
        public float jumpVelocityDistanceFactor = 0.5f;
        public float jumpDurationHeightFactor = 0.03f;

        /// <summary>
        /// Degrees per second the pet turns toward the grabber when no match controls its rotation.
        /// </summary>
        protected float _ledgeRotCorrectionSpeed = 500;

        /// <summary>
        /// Shared ledge move step: without a ledge match and with a grabber, yaw turns toward the
        /// grabber. Matching stops if the clip changed; while it runs, the root-motion path blends
        /// toward the target and, for a grabber, rotation too, facing against its forward when
        /// inverseOrient is set.
        /// </summary>
        protected void _OnAnimatorMove_MatchTarget(bool inverseOrient)
        {
            Quaternion orRot = animator.rootRotation;
            if (!_ledgeMatchTarget && !_ledgeRotMatchTarget && _targetLedgeGrabber)
            {
                Vector3 vecFromPetToGrabber = _targetLedgeGrabber.position - _charPos;
                vecFromPetToGrabber.y = 0;
                vecFromPetToGrabber.Normalize();

                orRot = Quaternion.RotateTowards(orRot, Quaternion.LookRotation(vecFromPetToGrabber, Vector3.up),
                    _ledgeRotCorrectionSpeed * Time.deltaTime);
            }

            if (_ledgeMatchTarget)
            {
                if (_ledgeMatchTargetAnim != animator.GetCurrentAnimatorStateInfo(0).shortNameHash)
                {
                    _ledgeMatchTarget = false;
                }
            }

            Vector3 pos;
            if (_ledgeMatchTarget)
            {
                _noMatchTargetAnimDeltaPos += animator.deltaPosition;
                pos = _matchTargetAnimStartPos + _noMatchTargetAnimDeltaPos;
                float dur = _ledgeMatchTargetEnd - _ledgeMatchTargetStart;
                float t = (animator.GetCurrentAnimatorStateInfo(0).normalizedTime - _ledgeMatchTargetStart) / dur;
                if (t > 1)
                {
                    t = 1;
                }
                pos = pos * (1 - t) + _ledgeMatchTargetPos * t;

                if (_ledgeRotMatchTarget)
                {
                    if (inverseOrient)
                    {
                        // The pet faces opposite the target's forward, so it ends with its back to
                        // the way the grabber points.
                        Vector3 dir = _ledgeMatchTargetRot * Vector3.forward;
                        Quaternion invered = Quaternion.LookRotation(-dir);
                        orRot = Quaternion.Slerp(orRot, (invered), t);
                    }
                    else
                    {
                        orRot = Quaternion.Slerp(orRot, _ledgeMatchTargetRot, t);
                    }
                }
            }
            else
            {
                pos = _charPos + animator.deltaPosition;
            }

            _MoveCharacter(pos);
            _RotateCharacter(orRot);
        }

        /// <summary>
        /// Chooses ledge movement from the climb phase and, for some phases, the current clip and
        /// its normalized time. Every path returns true, so once a ledge phase is set no other
        /// movement handler runs; only NONE returns false.
        /// </summary>
        protected override bool OnAnimatorMove_Ledges()
        {
            if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.NONE) return false;

            if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.GRAB_GO_UP)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_hanginggoup_id)
                {
                    // In the go-up clip the pet rides the platform before normalized 0.99; from
                    // 0.99 to 1 ground touch or fall is checked and riding resumes only when that
                    // returns false; past 1 it rides the platform again.
                    if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime <= 1)
                    {
                        if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime >= _ledge_startHangingGoUpCollision)
                        {
                            if (!OnAnimatorMove_DetectGroundTouchOrFall(c_fallDetectionHeight, c_aboveGroundStep, true, true))
                            {
                                // move with platform
                                _OnAnimatorMove_MoveWithPlatform(true, false);
                            }

                        }
                        else
                        {
                            // update platform move
                            _UpdateCurrPlatformMove();

                            // move with platform
                            _OnAnimatorMove_MoveWithPlatform(true, false);
                        }
                    }
                    else
                    {
                        // update platform move
                        _UpdateCurrPlatformMove();

                        // move with platform
                        _OnAnimatorMove_MoveWithPlatform(true, false);
                    }
                }
                else
                {
                    // update platform move
                    _UpdateCurrPlatformMove();

                    // move with platform
                    _OnAnimatorMove_MoveWithPlatform(true, false);
                }

                _OnAnimatorMove_MatchTarget(false);

                return true;
            }
            else if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.GRAB_GO_DOWN)
            {
                // External forces apply only when none of the three flags is set; here that is the
                // go-down clip between normalized 0.45 and 0.9, where only the platform move is
                // updated.
                bool usePhysics = false;
                bool animMove = false;
                bool dynPlatMove = false;

                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_hanginggodown_id)
                {
                    float normTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                    if (normTime < _ledge_startHangingGoDownStillHanging)
                    {
                        _UpdateCurrPlatformMove();

                        _OnAnimatorMove_MoveWithPlatform(true, false);

                        dynPlatMove = true;
                    }
                    else if (normTime < _ledge_startHangingGoDownFallCollision)
                    {
                        _UpdateCurrPlatformMove();
                    }
                    else
                    {
                        dynPlatMove = true;
                    }
                }
                else
                {
                    _UpdateCurrPlatformMove();

                    _OnAnimatorMove_MoveWithPlatform(true, false);

                    dynPlatMove = true;
                }

                if(!usePhysics && !animMove && !dynPlatMove)
                {
                    _OnAnimatorMove_ExternalForces(false);
                }

                _OnTurn();

                _OnAnimatorMove_MatchTarget(false);

                // The rotation is set back to the plain root rotation after matching, so go-down
                // keeps neither match nor correction rotation.
                _RotateCharacter(animator.rootRotation);

                return true;
            }
            else if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.LEDGE_CLIMB_UP ||
                      _ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.GRAB_GO || // play takeoff animation
                      (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.FALL_FROM_LEDGEGRAB && animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_jumptograb_id))
            {
                // GRAB_GO uses external forces only; before the jump-to-ledge leaves the ground
                // the pet rides the platform, and after takeoff only the fall-from-grab case keeps
                // riding it. All use inverseOrient, so a grabber target ends facing against its
                // forward.
                if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.GRAB_GO)
                {
                    _OnAnimatorMove_ExternalForces(false);
                }
                else if (!_jumpToLedgeLeftGround)
                {
                    // update platform move
                    _UpdateCurrPlatformMove();

                    // climb up to ledge or ledge to ledge, move with platform
                    _OnAnimatorMove_MoveWithPlatform(true, true);
                }
                else if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.FALL_FROM_LEDGEGRAB)
                {
                    // update platform move
                    _UpdateCurrPlatformMove();

                    // climb down to ledge
                    _OnAnimatorMove_MoveWithPlatform(true, false);
                }
                else
                {
                    // climb up, do not move with platform
                    _OnAnimatorMove_ExternalForces(false);
                }

                _OnAnimatorMove_MatchTarget(true);

                return true;
            }
            else if(_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.LEDGE_GRAB || // play in climb down till hitting the floor before playing fall
                (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.FALL_FROM_LEDGEGRAB && animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_ledge_godowntograb_id)) // play align wall animation
            {
                // update platform move
                _UpdateCurrPlatformMove();

                // climb down or align wall, move with platform
                _OnAnimatorMove_MoveWithPlatform(true, false);

                // Climb-down and wall align blend position and rotation directly, and the rotation
                // always targets the opposite of the stored match rotation, whatever the target
                // source.
                Quaternion orRot = animator.rootRotation;
                Vector3 pos = _charPos + animator.deltaPosition;
                if (_ledgeMatchTarget)
                {
                    float dur = _ledgeMatchTargetEnd - _ledgeMatchTargetStart;
                    float t = (animator.GetCurrentAnimatorStateInfo(0).normalizedTime - _ledgeMatchTargetStart) / dur;
                    if (t > 1)
                    {
                        t = 1;
                    }
                    pos = pos * (1 - t) + _ledgeMatchTargetPos * t;
                    Vector3 dir = _ledgeMatchTargetRot * Vector3.forward;
                    Quaternion invered = Quaternion.LookRotation(-dir);
                    orRot = Quaternion.Slerp(orRot, (invered), t);
                }

                _MoveCharacter(pos);
                _RotateCharacter(orRot);

                return true;
            }
            else if (_ledgeClimb.value == (int)LEDGE_CLIMB_PHASE.FALL_FROM_LEDGEGRAB)
            {
                // Hanging after a fall from a grab: ride the platform, apply root motion, face
                // opposite the grabber's rotation by adding 180 degrees, then test whether the
                // ledge was disabled.
                _UpdateCurrPlatformMove();
                _OnAnimatorMove_MoveWithPlatform(true, false);

                _MoveCharacter(_charPos + animator.deltaPosition);

                if(_targetLedgeGrabber)
                {
                    _RotateCharacter(_targetLedgeGrabber.rotation * Quaternion.AngleAxis(180, Vector3.up));
                }

                _FallFromDisabledLedge();

                return true;
            }

            return true;
        }

        protected override bool _CheckCollisionEvents_Ledges()
        {
            if (_FallFromDisabledLedge())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Proximity triggers keep two things: the list of pet-usable ledge grabbers in range, only
        /// active ones with LedgeGrab.ForPet and no duplicates, and the character to avoid. Leaving
        /// the grabber the pet last fell from resets that fall record.
        /// </summary>
        protected override void PlayerProximityEventHandler(TRIGGER_TYPE trigger, PLAYER_PROXIMITY_COLLIDER colliderType, Transform collider)
        {
            if (colliderType == PLAYER_PROXIMITY_COLLIDER.LEDGE_GRAP)
            {
                if (trigger == TRIGGER_TYPE.TRIGGER_ENTER)
                {
                    if (collider.gameObject.activeInHierarchy && !_ledgeGrabbers.Contains(collider))
                    {
                        LedgeGrab ledgeGrab = collider.GetComponent<LedgeGrab>();
                        if (ledgeGrab)
                        {
                            if (ledgeGrab.ForPet)
                            {
                                _ledgeGrabbers.Add(collider);
                            }
                        }
                    }
                }
                else if (trigger == TRIGGER_TYPE.TRIGGER_EXIT)
                {
                    if (_ledgeGrabbers.Contains(collider))
                    {
                        if (collider == _fallFromLedgeGrabber)
                        {
                            _ResetLastFallFromLedgeGrab();
                        }
                        _ledgeGrabbers.Remove(collider);
                    }
                }
            }
            if (colliderType == PLAYER_PROXIMITY_COLLIDER.PLAYER)
            {
                if (trigger == TRIGGER_TYPE.TRIGGER_ENTER)
                {
                    // One avoid target at a time; the latest enter replaces it and any exit clears
                    // it.
                    _avoidCharacter = collider;
                }
                else if (trigger == TRIGGER_TYPE.TRIGGER_EXIT)
                {
                    _avoidCharacter = null;
                }
            }
        }

        public Transform _facingTarget = null;
        /// <summary>
        /// Target the pet turns toward while no enemy is set.
        /// </summary>
        public Transform FacingTarget
        {
            get { return _facingTarget; }
            set { _facingTarget = value; }
        }

        /// <summary>
        /// Reports facing while a target was last in range; _lastTargetFacing is cleared once
        /// facing eases back past 1.
        /// </summary>
        protected override bool _IsFacingTarget()
        {
            if (_lastTargetFacing != null) return true;

            return false;
        }

        /// <summary>
        /// An enemy takes priority and uses enemyRange; with neither enemy nor facing target the
        /// enemy path runs with null and eases facing back. A facing target has unlimited range.
        /// </summary>
        protected void _Update_FacingChar()
        {
            if (enemy || _facingTarget == null)
            {
                _Update_TargetFacing(enemy, enemyRange, enemyMinAnimSpeed, enemyMinAnimSpeedRange);
            }
            else
            {
                _Update_TargetFacing(_facingTarget, float.MaxValue, facingTargetMinAnimSpeed, facingTargetMinAnimSpeedRange);
            }
        }
        /// <summary>
        /// With a facing target, walk speed drops to 0.6 at distance 1 or less and is back to full
        /// at 4.
        /// </summary>
        public float facingTargetMinAnimSpeed = 0.6f;
        public Vector2 facingTargetMinAnimSpeedRange = new Vector2(1, 4);
        /// <summary>
        /// Animator speed moves 25 per second toward its target, so going from 0.6 to 1 takes 0.016
        /// s.
        /// </summary>
        protected const float _nearTargetAnimSpeedChange = 25;

        /// <summary>
        /// _targetFacingRot is the yaw in degrees added to the heading; _targetFacing is the dot of
        /// heading and direction to target, 1 ahead and -1 behind; _strafeOrientation gives the
        /// target's side.
        /// </summary>
        protected float _targetFacingRot = 0;
        public float targetFacingChangeSpeed = 5;
        protected AnimState<float> _targetFacing;
        protected AnimState<float> _strafeOrientation;
        protected Transform _lastTargetFacing = null;

        /// <summary>
        /// Acts only in the walk state with a target: beyond targetRange facing eases back; within
        /// it, facing values are written and animator speed is steered toward a distance-based
        /// value. Out of walk or with no target, facing eases back. The facing angle is recomputed
        /// at the end.
        /// </summary>
        protected void _Update_TargetFacing(Transform target, float targetRange, float minAnimSpeed, Vector2 minAnimSpeedRange)
        {
            if (target != null)
            {
                if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_walk_id)
                {
                    Vector3 vecToTarget = target.position - _charPos;
                    vecToTarget.y = 0;
                    float distToTarget = vecToTarget.magnitude;
                    // A target at the same horizontal spot returns early and also skips the angle
                    // update.
                    if(distToTarget == 0)
                    {
                        return;
                    }
                    if (distToTarget >= targetRange)
                    {
                        _Update_TargetFacing_Leave();
                    }
                    else
                    {
                        _lastTargetFacing = target;
                        vecToTarget = vecToTarget / distToTarget;

                        Vector3 direction = _headingRotation * Vector3.forward;

                        float value = Vector3.Dot(vecToTarget, direction);
                        AnimStateManager.ChangeState(animator, ref _targetFacing, value);

                        Vector3 cross = Vector3.Cross(direction, vecToTarget);
                        // The sign of the cross product's y gives the side; Mathf.Sign returns 1
                        // for 0, so a target dead ahead or behind counts as positive.
                        float orientation = Mathf.Sign(cross.y);
                        AnimStateManager.ChangeState(animator, ref _strafeOrientation, orientation);

                        float targetAnimSpeed = 1;
                        if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_walk_id)
                        {
                            if (distToTarget <= minAnimSpeedRange.x)
                            {
                                targetAnimSpeed = minAnimSpeed;
                            }
                            else if (distToTarget >= minAnimSpeedRange.y)
                            {
                                targetAnimSpeed = 1;
                            }
                            else
                            {
                                // Linear ramp from minAnimSpeed to 1: range (1,4), minAnimSpeed
                                // 0.4 and distance 2.5 give fraction 0.5 and speed 0.5 + 0.5*0.4 =
                                // 0.7.
                                targetAnimSpeed = (distToTarget - minAnimSpeedRange.x) / (minAnimSpeedRange.y - minAnimSpeedRange.x);
                                targetAnimSpeed += (1 - targetAnimSpeed) * minAnimSpeed;
                            }
                        }

                        // Scaled by the movement speed multiplier, then approached at 25 per
                        // second without overshooting.
                        targetAnimSpeed *= _movementAnimatorSpeed;
                        if (animator.speed < targetAnimSpeed)
                        {
                            animator.speed += _nearTargetAnimSpeedChange * Time.deltaTime;
                            if (animator.speed > targetAnimSpeed)
                            {
                                animator.speed = targetAnimSpeed;
                            }
                        }
                        else if (animator.speed > targetAnimSpeed)
                        {
                            animator.speed -= _nearTargetAnimSpeedChange * Time.deltaTime;
                            if (animator.speed < targetAnimSpeed)
                            {
                                animator.speed = targetAnimSpeed;
                            }
                        }
                    }
                }
                else
                {
                    _Update_TargetFacing_Leave();
                }
            }
            else
            {
                _Update_TargetFacing_Leave();
            }

            _Update_TargetFacing_Rotation();
        }

        /// <summary>
        /// Maps facing to an angle: 1 gives 0, 0 gives 90 and -1 gives 180 degrees, negated for a
        /// target on the negative side. Example: value 0.5 gives t 0.75 and 45 degrees.
        /// </summary>
        protected void _Update_TargetFacing_Rotation()
        {
            float t = (_targetFacing.value + 1) / 2;
            _targetFacingRot = 180 * (1 - t);

            if (_strafeOrientation.value < 0)
            {
                _targetFacingRot = -_targetFacingRot;
            }
        }

        /// <summary>
        /// Eases facing back toward 1 at targetFacingChangeSpeed per second, 5 by default, so from
        /// -1 it takes 0.4 s, and raises animator speed back to 1; _lastTargetFacing is cleared
        /// only on the step that passes 1.
        /// </summary>
        protected void _Update_TargetFacing_Leave()
        {
            if (_targetFacing.value < 1)
            {
                _targetFacing.value += targetFacingChangeSpeed * Time.deltaTime;
                if (_targetFacing.value > 1)
                {
                    _targetFacing.value = 1;
                    _lastTargetFacing = null;
                }
                AnimStateManager.ChangeState(animator, ref _targetFacing, _targetFacing.value);
                if (animator.speed < 1)
                {
                    animator.speed += _nearTargetAnimSpeedChange * Time.deltaTime;
                    if (animator.speed > 1)
                    {
                        animator.speed = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Straight-ahead facing with the heading equal to the current body rotation.
        /// </summary>
        private void _ResetCharState_TargetFacing()
        {
            AnimStateManager.ChangeState(animator, ref _targetFacing, 1.0f);
            AnimStateManager.ChangeState(animator, ref _strafeOrientation, 1.0f);
            _headingRotation = _charRotation;
            _targetFacingRot = 0;
            _lastTargetFacing = null;
        }

        /// <summary>
        /// During a ledge phase or jump the base look-at shuffle is replaced: orienting to the
        /// target is tried first, and when that returns false the shuffle is slowed with 15 and
        /// false is returned.
        /// </summary>
        protected override bool _FixedUpdate_LookAtShuffle()
        {
            if (_ledgeClimb.value != (int)LEDGE_CLIMB_PHASE.NONE || _jump.value || _jumpState.value != (int)JUMP_STATE_PHASE.NONE)
            {
                if (_FixedUpdate_OrientateToTarget()) return true;

                _Update_SlowShuffle(15);

                return false;
            }

            return base._FixedUpdate_LookAtShuffle();
        }

        /// <summary>
        /// _avoidCharDist is the gap the pet keeps from the avoided character; _avoidCharDistStart
        /// is the distance at which avoidance begins.
        /// </summary>
        protected Transform _avoidCharacter;
        protected float _avoidCharDist = 1;
        protected float _avoidCharDistStart = 2;

        /// <summary>
        /// Heading forward while the movement speed is above c_fallingGroundCheckHeight, a zero
        /// vector otherwise.
        /// </summary>
        protected Vector3 _VectorOfMovement()
        {
            if (_absMovementSpeed.value > c_fallingGroundCheckHeight)
            {
                return (_headingRotation * Vector3.forward);
            }
            else
            {
                return new Vector3();
            }
        }

        /// <summary>
        /// Pushes the pet sideways off a line through dirOrigin along dir until refPos is
        /// _avoidCharDist from it, at most 5 units per second. If the push runs along colliderDir,
        /// it goes against colliderDir instead, and if that still closes in on the character the
        /// pet returns to its previous position.
        /// </summary>
        private void _AvoidCharacter_MoveOutsideDir(Vector3 dir, Vector3 dirOrigin, Vector3 refPos, float moveSign, Vector3 colliderDir)
        {
            dir.Normalize();
            Plane movementPlane = new Plane(Vector3.Cross(dir, Vector3.up), dirOrigin);
            float distToPlane = movementPlane.GetDistanceToPoint(refPos);

            // Example: 0.3 from the plane with _avoidCharDist 1 gives a push of 0.7, capped to
            // 5/60 ≈ 0.083 per step at 60 frames per second.
            float moveOuput = _avoidCharDist - Mathf.Abs(distToPlane);
            if (moveOuput > _avoidCharDist)
            {
                moveOuput = Mathf.Lerp(moveOuput, 0, (moveOuput - _avoidCharDist) / (_avoidCharDistStart - _avoidCharDist));
            }

            if (moveOuput > 0)
            {
                if (moveOuput > 5 * Time.deltaTime)
                {
                    moveOuput = 5 * Time.deltaTime;
                }

                // With moveSign 1 the plane passes through the pet and refPos is the other
                // character, so the pet moves to the side away from it; with -1 the plane passes
                // through the other character and refPos is the pet, so the pet moves further to
                // its own side.
                Vector3 moveVect = -movementPlane.normal * moveSign * Mathf.Sign(distToPlane) * moveOuput;
                colliderDir.y = 0;
                if(colliderDir != Vector3.zero && Vector3.Dot(moveVect, colliderDir) > 0)
                {
                    moveVect = -moveOuput * colliderDir.normalized;
                    Vector3 distToCharFav = (_charPos - _avoidCharacter.position);
                    distToCharFav.y = 0;
                    Vector3 distToCharAfter = distToCharFav + moveVect;
                    if(distToCharFav.magnitude > distToCharAfter.magnitude)
                    {
                        _MovePet(_prevPos);
                        return;
                    }
                }
                Vector3 dest = _charPos + moveVect;
                _MovePet(dest);
            }
        }

        /// <summary>
        /// Skipped while folded, on a ledge, interacting or jumping, with nothing to avoid, or when
        /// the pet already moved away this step. Within _avoidCharDistStart a moving pet sidesteps
        /// off its own path; a still pet inside _avoidCharDist sidesteps a moving character's path,
        /// or else backs straight away.
        /// </summary>
        protected void _AvoidCharacter()
        {
            if (IsFolded() || IsInLedgeGrab() || IsInInteract() || IsJumping()) return;

            if (!_avoidCharacter) return;

            Vector3 distToChar = _charPos - _avoidCharacter.position;
            distToChar.y = 0;
            float distToCharMag = distToChar.magnitude;

            Vector3 prevDistToChar = _prevPos - _avoidCharacter.position;
            prevDistToChar.y = 0;
            float prefDistToCharMag = prevDistToChar.magnitude;

            if (prefDistToCharMag < distToCharMag) return;

            if (distToCharMag < _avoidCharDistStart)
            {
                Vector3 charMoveVect = _VectorOfMovement();
                if (charMoveVect != Vector3.zero)
                {
                    CommonCharController ctrl = Utils.GetClosestParentWithComponent<CommonCharController>(_avoidCharacter);
                    if (ctrl)
                    {
                        if (ctrl.LastMoveVector.magnitude > c_fallingGroundCheckHeight)
                        {
                            _AvoidCharacter_MoveOutsideDir(charMoveVect, _charPos, _avoidCharacter.position, 1, ctrl.LastMoveVector.normalized);
                            return;
                        }
                    }
                    _AvoidCharacter_MoveOutsideDir(charMoveVect, _charPos, _avoidCharacter.position, 1, Vector3.zero);
                    return;
                }
                else if (distToCharMag < _avoidCharDist)
                {
                    CommonCharController ctrl = Utils.GetClosestParentWithComponent<CommonCharController>(_avoidCharacter);
                    Vector3 lastMove = ctrl ? ctrl.LastMoveVector : Vector3.zero;
                    lastMove.y = 0;
                    if (ctrl)
                    {
                        if (Mathf.Abs(lastMove.x) > 0.001f || Mathf.Abs(lastMove.z) > 0.001f)
                        {
                            _AvoidCharacter_MoveOutsideDir(ctrl.LastMoveVector, _avoidCharacter.position, _charPos, -1, Vector3.zero);
                            return;
                        }
                    }

                    // Example: distance 0.6 gives 0.4, capped to 5*deltaTime per step.
                    float moveDist = _avoidCharDist - distToCharMag;
                    if (moveDist > 5 * Time.deltaTime)
                    {
                        moveDist = 5 * Time.deltaTime;
                    }

                    _MovePet(_charPos + (distToChar.normalized * moveDist));
                }
            }
        }

        /// <summary>
        /// Moves through the navigation agent when it is present and enabled, otherwise sets the
        /// position directly.
        /// </summary>
        protected void _MovePet(Vector3 pos)
        {
            if (navigationAgent && navigationAgent.enabled)
            {
                MoveNavigationAgent(pos, true);
            }
            else
            {
                _MoveCharacter(pos);
            }
        }

        protected AIMarker _foldMarker;
        protected AIMarker _unfoldMarker;

        /// <summary>
        /// Looked up lazily among all children, inactive ones included, by exact object name and
        /// cached; when nothing matches it stays null and the search runs again on the next get.
        /// </summary>
        public AIMarker FoldMarker
        {
            get
            {
                if(_foldMarker == null)
                {
                    _foldMarker = Array.Find(GetComponentsInChildren<AIMarker>(true), 
                        delegate (AIMarker m)
                        {
                            return m.gameObject.name == "FoldMarker";
                        });
                }
                return _foldMarker;
            }
        }

        /// <summary>
        /// Same lazy, cached lookup for the child named UnfoldMarker.
        /// </summary>
        public AIMarker UnfoldMarker
        {
            get
            {
                if (_unfoldMarker == null)
                {
                    _unfoldMarker = Array.Find(GetComponentsInChildren<AIMarker>(true),
                        delegate (AIMarker m)
                        {
                            return m.gameObject.name == "UnfoldMarker";
                        });
                }
                return _unfoldMarker;
            }
        }

        public bool IsFolded()
        {
            return (_folded.value != 0);
        }

        /// <summary>
        /// Its activeInteraction is off during jumps, ledge moves and death and back on when they
        /// end.
        /// </summary>
        public InteractionTrigger foldingTrigger;

        #region Fold Anim
        private const string c_state_fold = "Fold";
        protected static int c_state_fold_id = 0;
        private const string c_state_folded = "Folded";
        protected static int c_state_folded_id = 0;
        private const string c_state_unfold = "Unfold";
        protected static int c_state_unfold_id = 0;

        private void _GenerateStatesHashCodes_Fold()
        {
            c_state_fold_id = Animator.StringToHash(PetController.c_state_fold);
            c_state_folded_id = Animator.StringToHash(PetController.c_state_folded);
            c_state_unfold_id = Animator.StringToHash(PetController.c_state_unfold);
        }

        private void _InitStateNames_Fold()
        {
            _folded = new AnimState<float>(c_state_folded, 0);
        }

        /// <summary>
        /// Folded animator value: nonzero while folded, set to 1 on entering Fold and 0 on entering
        /// Unfold. foldedSnapToSplineDistance bounds the gap to BlackController's spline for
        /// snapping; nudgePlayerAtFold falls back to BlackController's position when the snap point
        /// is unusable.
        /// </summary>
        protected AnimState<float> _folded;
        public bool nudgePlayerAtFold = false;
        public float foldedSnapToSplineDistance = 1;
        public bool snapToSpline = true;

        /// <summary>
        /// No ground following while folded, in the Folded state or in any ledge phase.
        /// </summary>
        protected override bool _CanFollowGround()
        {
            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_folded_id || _folded.value != 0) return false;

            if (_ledgeClimb.value != (int)LEDGE_CLIMB_PHASE.NONE) return false;

            return base._CanFollowGround();
        }

        /// <summary>
        /// Fold entry ends any move-to, marks folded, turns off the agent and picks a target: first
        /// a snap point on BlackController's spline when it is the folding character, else a point
        /// 2 units from it when farther. Folded entry stops movement; Unfold clears folded and
        /// re-places the agent off dynamic surfaces.
        /// </summary>
        protected virtual bool AnimEnterEventHandler_Fold(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_fold_id)
            {
                _EndMoveTo(true);

                _folded.value = 1;

                bool navAgentWasEnabled = false;
                NavMeshAgent agent = NavigationAgent;
                if (agent && agent.enabled)
                {
                    navAgentWasEnabled = true;
                    agent.enabled = false;
                }

                _validFoldMatchTarget = false;
                if (snapToSpline && foldingTrigger.InteractingCharacter == GameManager.Instance.BlackController && GameManager.Instance.BlackController.CurrentSpline != null)
                {
                    Vector2 _petPos2 = new Vector2(_charPos.x, _charPos.z);
                    Vector3 blackPos = GameManager.Instance.BlackController.GetCharPos();

                    // The spline parameter closest to a vertical ray through the pet is searched
                    // in 5 steps over 0 to 1; only the horizontal distance to that point is
                    // compared.
                    Ray ray = new Ray(_charPos, Vector3.up);
                    const int steps = 5;
                    float param = GameManager.Instance.BlackController.CurrentSpline.GetClosestPointParamToRay(ray, steps, 0, 1, 1);
                    Vector3 closestPoint = GameManager.Instance.BlackController.CurrentSpline.GetPositionOnSpline(param);

                    Vector2 monsterPoint = new Vector2(closestPoint.x, closestPoint.z);

                    float distToSpline = Vector2.Distance(_petPos2, monsterPoint);

                    if (distToSpline <= foldedSnapToSplineDistance)
                    {
                        // Keep-out radius is 1.8 times the mean width: widths 1.0 and 0.6 give
                        // 1.44, and a snap point closer than that is pushed straight away from
                        // BlackController to exactly 1.44.
                        float margin = 1.8f * (GameManager.Instance.BlackController.GetCharWidth() + this.GetCharWidth()) / 2;

                        Vector2 blackPos2 = monsterPoint - new Vector2(blackPos.x, blackPos.z);
                        float distToBlackPos2 = blackPos2.magnitude;
                        if (distToBlackPos2 <= margin)
                        {
                            monsterPoint += blackPos2 * (margin - distToBlackPos2) / distToBlackPos2;

                            closestPoint.x = monsterPoint.x;
                            closestPoint.z = monsterPoint.y;
                        }

                        closestPoint.y = _charPos.y;

                        // raycast to see if there is ground
                        RaycastHit raycastHit;
                        // The snap point needs ground below it and, if the agent was active, a
                        // clear NavMesh line from the pet; NavMesh.Raycast returns true when that
                        // line is blocked.
                        if (CheckRayGroundTouch(closestPoint, out raycastHit, 1.5f, 0.5f, default(Vector3), 0) != null)
                        {
                            _validFoldMatchTarget = true;

                            if(navAgentWasEnabled)
                            {
                                NavMeshHit hit = new NavMeshHit();
                                if (NavMesh.Raycast(_charPos, closestPoint, out hit, NavMesh.AllAreas))
                                {
                                    _validFoldMatchTarget = false;
                                }
                            }
                        }

                        // With nudging on, an unusable snap point is passed to BlackController's
                        // OnPetNudge and the pet folds at BlackController's position instead.
                        if(!_validFoldMatchTarget && nudgePlayerAtFold)
                        {
                            GameManager.Instance.BlackController.OnPetNudge(closestPoint, false);

                            closestPoint = blackPos;
                            _validFoldMatchTarget = true;
                        }

                        if (_validFoldMatchTarget)
                        {
                            Quaternion snapRot = GameManager.Instance.BlackController.CurrentSpline.GetOrientationOnSpline(param);
                            float angle = Quaternion.Angle(snapRot, _charRotation);
                            // The spline orientation is turned 180 degrees when more than 90
                            // degrees off the pet's rotation, so the fold keeps the pet's general
                            // direction.
                            if(angle > 90)
                            {
                                snapRot = snapRot * Quaternion.Euler(0, 180, 0);
                            }

                            _FoldMatchTarget(closestPoint, snapRot);
                        }
                    }
                }

                if(!_validFoldMatchTarget && foldingTrigger.InteractingCharacter == GameManager.Instance.BlackController)
                {
                    Vector3 VecFromBlackToPet = (_charPos - GameManager.Instance.BlackController.transform.position);
                    VecFromBlackToPet.y = 0;

                    float dist = VecFromBlackToPet.magnitude;

                    float maxDistFromPlayer = 2;

                    // Example: 5 units from BlackController gives a point 2 units out on the same
                    // line; at 2 or less no target is set and the fold happens in place.
                    if(dist > maxDistFromPlayer)
                    {
                        Vector3 foldPos = GameManager.Instance.BlackController.transform.position + VecFromBlackToPet * (maxDistFromPlayer / dist);
                        RaycastHit raycastHit;
                        if (CheckRayGroundTouch(foldPos, out raycastHit, 1f, 0.5f, default(Vector3), 0) != null)
                        {
                            _FoldMatchTarget(foldPos, _charRotation);
                            _validFoldMatchTarget = true;
                        }
                    }
                }

                // Event value 40 is set on entering Fold; Folded entry and exit skip their
                // collision and match changes while the value is 40 or 41.
                AnimStateManager.ChangeState(animator, ref _event, 40);

                return true;
            }
            else if (stateInfo.shortNameHash == c_state_folded_id)
            {
                if (_event.value != 40 && _event.value != 41)
                {
                    _EnablePetCollision(true);
                    _foldMatchTarget = false;
                }
                Move(0, 0, false);
                AnimStateManager.ChangeState(animator, ref _shuffleSpeed, 0);

                return true;
            }
            else if (stateInfo.shortNameHash == c_state_unfold_id)
            {
                _folded.value = 0;
                
                if(_currentDynNavSurface == null)
                {
                    NavMeshAgent agent = NavigationAgent;
                    if (agent != null)
                    {
                        MoveNavigationAgent(_charPos, false);
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// The ground check runs with _charPos moved to the target, so the stored target sits on
        /// the ground there; the real position is then restored and the ground orientation reset.
        /// </summary>
        protected void _FoldMatchTarget(Vector3 pos, Quaternion rot)
        {
            _foldMatchTargetRot = rot;

            // ground check with real pos so the pet ground adjustment is avoided
            Vector3 saveCharPos = _charPos;
            _charPos = pos;
            _CheckGroundTouch(float.MaxValue, 0.5f, true, false);
            _foldMatchTargetPos = _charPos;
            _charPos = saveCharPos;

            _lastFollowGroundOrientation = Quaternion.identity;
        }

        protected virtual bool AnimExitEventHandler_Fold(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_fold_id)
            {
                return true;
            }
            else if (stateInfo.shortNameHash == c_state_folded_id)
            {
                if (_event.value != 40 && _event.value != 41)
                {
                    _EnablePetCollision(false);
                    _foldMatchTarget = false;
                }
                return true;
            }
            else if (stateInfo.shortNameHash == c_state_unfold_id)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Waypoint Anim
        private const string c_state_waypoint_enter = "WaypointEnter";
        protected static int c_state_waypoint_enter_id = 0;

        protected AnimState<float> _waypoint;

        private void _GenerateStatesHashCodes_Waypoint()
        {
            c_state_waypoint_enter_id = Animator.StringToHash(PetController.c_state_waypoint_enter);
        }

        private void _InitStateNames_Waypoint()
        {
            _waypoint = new AnimState<float>("Waypoint", 0);
        }

        /// <summary>
        /// Marks the waypoint pose, stops any waypoint turn and plays the idle jump-end clip of the
        /// surface within 2 units below.
        /// </summary>
        protected virtual bool AnimEnterEventHandler_Waypoint(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_waypoint_enter_id)
            {
                _waypoint.value = 1;
                _waypointMatchTarget = false;

                _EnablePetUnfoldedCollision(true);

                SurfaceSoundsSet jumpEndSounds = _charSounds.DetectUnderSurfaceAudioProperties(2f);
                if (jumpEndSounds != null && jumpEndSounds.jumpIdleEndSound)
                {
                    _charSounds.PlayCharSound(jumpEndSounds.jumpIdleEndSound, jumpEndSounds.jumpIdleEndVolume, _charSounds.impactsAudioSource);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Leaving the waypoint state drops the pose and stops any waypoint turn.
        /// </summary>
        protected virtual bool AnimExitEventHandler_Waypoint(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_waypoint_enter_id)
            {
                _waypointMatchTarget = false;
                AnimStateManager.ChangeState(animator, ref _waypoint, 0);

                _EnablePetUnfoldedCollision(false);

                return true;
            }

            return false;
        }
        #endregion

        #region Ownership
        private const string c_state_bark = "Bark";
        protected static int c_state_bark_id = 0;
        private const string c_state_reselect = "Reselect";
        protected static int c_state_reselect_id = 0;

        /// <summary>
        /// enemy is the facing and look-at target set by SetEnemy; within enemyRange, walking slows
        /// to enemyMinAnimSpeed at distance 1 or less and is back to full at 4.
        /// </summary>
        public Transform enemy = null;
        public float enemyRange = 4;
        public float enemyMinAnimSpeed = 0.4f;
        public Vector2 enemyMinAnimSpeedRange = new Vector2(1, 4);
        protected AnimState<bool> _bark;
        /// <summary>
        /// Master is 0 for a player master and 1 for any other; Reselect is raised when Selected is
        /// set to its current value and cleared when the Reselect state exits.
        /// </summary>
        protected AnimState<float> _animatorMaster;
        protected AnimState<float> _reselect;
        public DesignatorTarget designatorTarget;

        private void _GenerateStatesHashCodes_Ownership()
        {
            c_state_bark_id = Animator.StringToHash(c_state_bark);
            c_state_reselect_id = Animator.StringToHash(c_state_reselect);
        }

        private void _InitStateNames_Ownership()
        {
            _bark = new AnimState<bool>(c_state_bark, false);
            _targetFacing = new AnimState<float>("TargetFacing", 1);
            _strafeOrientation = new AnimState<float>("StrafeOrientation", 1);
            _animatorMaster = new AnimState<float>("Master", 0);
            _reselect = new AnimState<float>(c_state_reselect, 0);
        }
        #region BT Actions
        /// <summary>
        /// Sets the enemy and a highest-priority look-at on it; clearing passes null with the same
        /// priority.
        /// </summary>
        public void SetEnemy(Transform e)
        {
            enemy = e;
            if (e)
            {
                SetLookAtTarget(e.gameObject, 5.0f, 180.0f, (uint)LOOKAT_PRIORITY.Highest, false, true, 0, true, false);
            }
            else
            {
                SetLookAtTarget(null, 5.0f, 180.0f, (uint)LOOKAT_PRIORITY.Highest, false, true, 0, false, false);
            }
        }

        public void Bark(bool bark)
        {
            AnimStateManager.ChangeState(animator, ref _bark, bark);
        }
        #endregion
        /// <summary>
        /// Only a real change reaches base.Selected. On selecting, a player master registers the
        /// designator ignore and Master 0; another master unregisters it and sets Master 1. Setting
        /// the current value again raises Reselect and unregisters the ignore instead.
        /// </summary>
        public override bool Selected
        {
            set
            {
                if (_selected != value)
                {
                    if (value)
                    {
                        if (_master == GameManager.Instance.PlayerController)
                        {
                            DesignatorTarget.RegisterIgnore(designatorTarget, _master);

                            AnimStateManager.ChangeState(animator, ref _animatorMaster, 0);
                        }
                        else
                        {
                            DesignatorTarget.UnregisterIgnore(designatorTarget);

                            AnimStateManager.ChangeState(animator, ref _animatorMaster, 1);
                        }
                    }
                    base.Selected = value;
                }
                else
                {
                    AnimStateManager.ChangeState(animator, ref _reselect, 1);

                    DesignatorTarget.UnregisterIgnore(designatorTarget);
                }
            }
        }

        protected bool AnimEnterEventHandler_Ownership(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_reselect_id)
            {

                return true;
            }
            else if (stateInfo.shortNameHash == c_state_bark_id)
            {
                return true;
            }

            return false;
        }

        protected bool AnimExitEventHandler_Ownership(AnimatorStateInfo stateInfo)
        {
            if (stateInfo.shortNameHash == c_state_reselect_id)
            {
                // The Reselect parameter is cleared on leaving that state.
                AnimStateManager.ChangeState(animator, ref _reselect, 0);
                return true;
            }
            else if (stateInfo.shortNameHash == c_state_bark_id)
            {
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// The Denied flag is raised only when not jumping but can always be cleared; OnDenied and
        /// the Denied callback fire on every true assignment, even while jumping.
        /// </summary>
        public override bool Denied
        {
            get { return _denied.value; }
            set
            {
                if (value == false || !(IsJumping()))
                {
                    AnimStateManager.ChangeState(animator, ref _denied, value);
                }

                if (value == true)
                {
                    OnDenied();

                    InvokeEventCallback(E_CHAR_EVENT_CALLBACK.Denied);
                }
            }
        }

        /// <summary>
        /// With a master: in denied, ledge grab or folded, the high-priority look-at is cleared and
        /// base is skipped. Otherwise, when idle or denied and not moving or jumping, the pet looks
        /// at its interest target if it is far enough on x or z and close enough in 3D, also
        /// skipping base.
        /// </summary>
        protected override void _Update_Selected()
        {
            // Disable idle look when dragging
            if (_master != null)
            {
                if(animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_denied_id || IsInLedgeGrab() || IsFolded())
                {
                    SetLookAtTarget(null, 5, 180, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
                    return;
                }
                else
                {
                    if (_interestTarget != null && !IsInLedgeGrab() && !IsMoving() && !IsJumping())
                    {
                        if (IsInIdle() || IsInDenied())
                        {
                            if (_interestTarget)
                            {
                                if ((Mathf.Abs(_interestTarget.position.x - _charPos.x) >= lookAtMasterDistanceThreshold ||
                                     Mathf.Abs(_interestTarget.position.z - _charPos.z) >= lookAtMasterDistanceThreshold))
                                {
                                    // check for the distance to the interes tpoint
                                    if (Vector3.Distance(_interestTarget.position, _charPos) < lookAtInterestTargetMaxDist)
                                    {
                                        SetLookAtTarget(_interestTarget.gameObject, 5.0f, 180.0f, (uint)LOOKAT_PRIORITY.High, false, true, 0, true, false);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            base._Update_Selected();
        }


        public float lookAtInterestTargetMaxDist = 10;

        /// <summary>
        /// Accepts only designator targets whose marker owner is tagged LedgeGrab or carries an
        /// InteractionTrigger with site PetStretch.
        /// </summary>
        public override bool ValidateTarget(DesignatorTarget target)
        {
            if(target.marker && target.marker.owner != null)
            {
                if(target.marker.owner.CompareTag("LedgeGrab"))
                {
                    return true;
                }
                else
                {
                    InteractionTrigger trigger = target.marker.owner.GetComponent<InteractionTrigger>();
                    if(trigger && trigger.siteName == "PetStretch")
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        #region Land
        /// <summary>
        /// After a real ground hit, an unfolded pet becomes foldable again; a different dynamic
        /// surface under the landing collider replaces the current one, and landing off dynamic
        /// surfaces with the agent enabled moves the agent to the pet.
        /// </summary>
        protected override void _OnLand()
        {
            base._OnLand();

            if (_lastGroundTouch.distance >= 0)
            {
                if (!IsFolded())
                {
                    if (!foldingTrigger.activeInteraction)
                    {
                        foldingTrigger.activeInteraction = true;
                    }
                }

                DynamicNavSurface dynSurf = DynamicNavSurface.GetComponent(_lastGroundTouch.collider.gameObject);
                if (dynSurf != _currentDynNavSurface)
                {
                    DynamicNavigation = dynSurf;

                    if (!dynSurf)
                    {
                        if (NavigationAgent.enabled)
                        {
                            MoveNavigationAgent(_charPos, true);
                        }
                    }
                }
            }
        }
        #endregion

        #region Nav and platforms

        /// <summary>
        /// Dynamic surface the pet navigates on; null makes _IsOnStaticNav true outside jumps.
        /// </summary>
        private DynamicNavSurface _currentDynNavSurface = null;

        public DynamicNavSurface DynamicNavigation
        {
            get { return _currentDynNavSurface; }
            set { _currentDynNavSurface = value; }
        }

        /// <summary>
        /// On a platform change outside ledge grabs and jumps, or during a move replacing a jump,
        /// updates the dynamic surface from the new platform or its children and turns the agent
        /// off for one. A move-to whose target angle is above 1 skips this. With no surface and no
        /// jump, a disabled agent is re-placed.
        /// </summary>
        protected override void _SetCurrentPlatform(Transform platform, Vector3 weightNormal)
        {
            Transform savePlatform = _currPlatform;
            base._SetCurrentPlatform(platform, weightNormal);

            if (savePlatform != _currPlatform && !IsInLedgeGrab())
            {
                if ((!IsJumping() && !_duringJump) || _moveInsteadOfJump)
                {
                    if (_movingTo && _moveToTarget != null)
                    {
                        float angle = _AngleToMoveToTarget();
                        if (angle > 1)
                        {
                            return;
                        }
                    }
                    if (_currPlatform)
                    {
                        DynamicNavSurface newDynNavSurf = DynamicNavSurface.GetComponent(_currPlatform.gameObject);
                        if (newDynNavSurf == null)
                        {
                            newDynNavSurf = _currPlatform.GetComponentInChildren<DynamicNavSurface>();
                        }

                        if (newDynNavSurf != DynamicNavigation)
                        {
                            if (newDynNavSurf)
                            {
                                if (NavigationAgent)
                                {
                                    NavigationAgent.enabled = false;
                                }
                                DynamicNavigation = newDynNavSurf;
                            }
                            else
                            {
                                DynamicNavigation = null;
                            }
                        }

                    }

                    if (DynamicNavigation == null)
                    {
                        if (!_duringJump)
                        {
                            if (NavigationAgent && !NavigationAgent.enabled)
                            {
                                MoveNavigationAgent(_charPos, false);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        public AudioClip jumpInWater;
        public AudioClip jumpFromWater;

        #region character sounds
        /// <summary>
        /// Footsteps play only while the water layer weight is exactly 0, so any blend into water
        /// mutes them.
        /// </summary>
        protected override void OnFoot1Audio()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                if (_charSounds)
                {
                    _charSounds.PlayFootstepSound(ANIM_MOVEMENT.WALK, 0);
                }
            }
        }

        protected override void OnFoot2Audio()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                if (_charSounds)
                {
                    _charSounds.PlayFootstepSound(ANIM_MOVEMENT.WALK, 1);
                }
            }
        }

        /// <summary>
        /// Feet 2 and 3 go through OnFootFX, which plays the footstep with the extra flag set.
        /// </summary>
        protected virtual void OnFoot3Audio()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(2);
            }
        }

        protected virtual void OnFoot4Audio()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(3);
            }
        }

        protected void OnFoot1FX()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(0);
            }
        }

        protected void OnFoot2FX()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(1);
            }
        }

        protected void OnFoot3FX()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(2);
            }
        }

        protected void OnFoot4FX()
        {
            if (animator.GetLayerWeight(_emotionalStateLayerIdx[(int)EMOTION_STATE_PHASE.WATER]) == 0)
            {
                OnFootFX(3);
            }
        }

        /// <summary>
        /// Also silenced by the water emotional state, checked on top of the layer weight its
        /// callers test.
        /// </summary>
        protected void OnFootFX(uint foot)
        {
            if (!_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                if (_charSounds)
                {
                    _charSounds.PlayFootstepSound(ANIM_MOVEMENT.WALK, foot, true);
                }
            }
        }

        /// <summary>
        /// Pitch and volume of the shared footstep source are forced to 1 before the one-shot.
        /// </summary>
        protected void _PlayWaterSound(AudioClip clip)
        {
            if (clip)
            {
                _charSounds.footstepsAudioSource.pitch = 1;
                _charSounds.footstepsAudioSource.volume = 1;
                _charSounds.footstepsAudioSource.PlayOneShot(clip, 1);
            }
        }

        /// <summary>
        /// Draws footstep indices from ChooseFootstep up to 10 times until a filled slot turns up;
        /// if all draws hit empty slots nothing plays. Indices must fit the array, 8 slots by
        /// default.
        /// </summary>
        protected void _PlaySoundFromSet(AudioClip[] set)
        {
            uint footSet;
            AudioClip selectedClip;
            uint loopCount = 0;
            do
            {
                footSet = _charSounds.ChooseFootstep();
                selectedClip = set[footSet];
                loopCount++;
            } while (!selectedClip && loopCount < 10);

            if (selectedClip)
            {
                _charSounds.footstepsAudioSource.pitch = 1;
                _charSounds.footstepsAudioSource.volume = 1;
                _charSounds.footstepsAudioSource.PlayOneShot(selectedClip, 1);
            }
        }

        public AudioClip[] waterPullSounds = new AudioClip[8];
        public AudioClip[] waterPushSounds = new AudioClip[8];
        public AudioClip[] waterIdlePullSounds = new AudioClip[8];
        public AudioClip[] waterIdlePushSounds = new AudioClip[8];

        /// <summary>
        /// Moving water sounds play only at or above c_minSpeedForStopWalk and the idle ones only
        /// below it, all only in the water state.
        /// </summary>
        private void OnWaterPullSound()
        {
            if (_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                if (_charSounds && _charSounds.footstepsAudioSource && _movementSpeed.value >= c_minSpeedForStopWalk)
                {
                    _PlaySoundFromSet(waterPullSounds);
                    _charSounds.PlaySurfaceFX("Water Pull");    // ANIM_SOUND.WATER_PULL
                }
            }
        }

        private void OnWaterPushSound()
        {
            if (_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                if (_charSounds && _charSounds.footstepsAudioSource && _movementSpeed.value >= c_minSpeedForStopWalk)
                {
                    _PlaySoundFromSet(waterPushSounds);
                    _charSounds.PlaySurfaceFX("Water Push");    // ANIM_SOUND.WATER_PUSH
                }
            }
        }

        private void OnWaterIdlePullSound()
        {
            if (_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                if (_charSounds && _charSounds.footstepsAudioSource && _movementSpeed.value < c_minSpeedForStopWalk)
                {
                    _PlaySoundFromSet(waterIdlePullSounds);
                    _charSounds.PlaySurfaceFX("Water Idle Pull");    // ANIM_SOUND.WATER_IDLE_PULL
                }
            }
        }

        private void OnWaterIdlePushSound()
        {
            if (_emotionalStates[(int)EMOTION_STATE_PHASE.WATER])
            {
                if (_charSounds && _charSounds.footstepsAudioSource && _movementSpeed.value < c_minSpeedForStopWalk)
                {
                    _PlaySoundFromSet(waterIdlePushSounds);
                    _charSounds.PlaySurfaceFX("Water Idle Push");    // ANIM_SOUND.WATER_IDLE_PUSH
                }
            }
        }

        #endregion

        #region Death triggers

        /// <summary>
        /// Only drowning triggers are recorded; the collider's bounds feed the depth check in
        /// _FixedUpdate_Death. Other trigger types leave the state unchanged.
        /// </summary>
        public override void OnEnterDeathTrigger(PlayerDeathTrigger trigger)
        {
            if (trigger.deathType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
            {
                _currDeathTrigger = trigger.GetComponent<Collider>();
                _currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned;
            }
        }

        public override void OnExitDeathTrigger(PlayerDeathTrigger trigger)
        {
            if (trigger.deathType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
            {
                _OnExitWaterSurface();
            }
        }

        /// <summary>
        /// Resets the trigger type to Generic, drops the collider and stops all four water surface
        /// effects.
        /// </summary>
        private void _OnExitWaterSurface()
        {
            _currDeathTrigger = null;
            _currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic;
            _charSounds.StopSurfaceFX("Water Pull");
            _charSounds.StopSurfaceFX("Water Push");
            _charSounds.StopSurfaceFX("Water Idle Pull");
            _charSounds.StopSurfaceFX("Water Idle Push");
        }
#endregion

        /// <summary>
        /// Speed scale stored through ForcedSpeedScale, 1 by default.
        /// </summary>
        private float _forcedSpeedScale = 1;

        public float ForcedSpeedScale
        {
            get { return _forcedSpeedScale; }
            set { _forcedSpeedScale = value; }
        }
    }
}
