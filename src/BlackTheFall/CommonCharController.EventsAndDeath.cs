/*
 * Drives a character's event animations and its death. Animator state-enter and state-exit
 * callbacks compare the entered state's short-name hash with hashes built once in
 * GenerateStatesHashCodes_Events. On a match they write the "Event", "EventLowPrio" and bool
 * parameters through AnimStateManager, and end-of-animation callbacks clear the low-priority
 * parameter again. Die picks a force and a sound for the death type, lets deathEffect handle it or
 * falls back to a ragdoll, then turns off triggers, IK and inventory and notifies the managers.
 * Fall distance and water depth checks both end in Die.
 */
using UnityEngine;
using System.Collections;
using System;
using RootMotion.FinalIK;

namespace BlackTheFall
{
    public abstract partial class CommonCharController : MonoBehaviour
    { 

        //------------------------------------------------ Funcs ------------------------------

        public virtual bool Denied
        {
            // A true request is written to the animator only when the character is not interacting
            // and both event parameters are 0, so a running event is never cut off; a false
            // request is always written.
            set
            {
                // You can request a character to exit out of an animation exactly when its idle
                if ( !value || (!IsInInteract() && _event.value == 0 && _eventLowPrio.value == 0))
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _denied, value);
                }
                // OnDenied and the Denied callback run for every true assignment, even when the
                // guard above kept the animator parameter unchanged.
                if (value)
                {
                    OnDenied();
                    InvokeEventCallback(E_CHAR_EVENT_CALLBACK.Denied);
                }
            }
            get
            {
                return _denied.value;
            }
        }

        //==========================================================
        public virtual void OnDenied()
        {

        }

        //==========================================================
        public virtual bool IsInDenied()
        {
            // The enter handler clears _denied as soon as the denied state starts, so the
            // animator's current layer 0 state is checked too; this keeps the result true for the
            // whole animation, not just until the state is entered.
            if (_denied.value || animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_denied_id)
            {
                return true;
            }
            return false;
        }

        //=======================================================================
        // return true if the action belongs to this group (Event)
        protected virtual bool AnimEnterEventHandler_Events(AnimatorStateInfo stateInfo)
        {

            // Each branch consumes the parameter that led into the entered state and returns true;
            // false is returned only when no state here matches, so the caller can try other
            // handler groups.
            if (stateInfo.shortNameHash == c_state_one_time_event_id)
            {
                // An Event value of 1 is turned into SMALL_BOX; any other value ends the custom
                // event with CUSTOM_EVENT_END.
                if (_event.value == 1)
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.SMALL_BOX);
                }
                else
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.CUSTOM_EVENT_END);
                }

                // A one-time event may start in the middle of a fall, a landing or a wall stop, so
                // all three are ended here to keep those flags from staying set while the event
                // plays.
                _EndFalling();
                _EndLanding();
                _ExitStopWall();
                return true;
            }

            else
            // this is the state we get when attempting to interact with a small box at first
            // in this case its similar to stopping on a wall
            if (stateInfo.shortNameHash == c_state_zapped_id)
            {
                // Clearing the trigger-like bool on entry stops the animator from going back into
                // the zapped state once it leaves.
                global::Utils.AnimStateManager.ChangeState(animator, ref _zapped, false);
                _ExitStopWall();
                return true;
            }

            else
            if (stateInfo.shortNameHash == c_state_denied_id)
            {
                // Clearing _denied on entry lets the denied state play only once per request;
                // IsInDenied still reports it through the state hash.
                global::Utils.AnimStateManager.ChangeState(animator, ref _denied, false);
                _ExitStopWall();

                return true;
            }
            else if (stateInfo.shortNameHash == c_state_crouch_down_id)
            {
                // _eventNoninterruptable makes sure SetStateAsNoninterruptable is called at most
                // once per event; _ResetCharState_Events clears the flag so the next event can
                // request it again.
                if (!_eventNoninterruptable)
                {
                    SetStateAsNoninterruptable(true, "AnimEnterEventHandler_Events 2");
                    _eventNoninterruptable = true;
                }

                // Moves the Event parameter on to the next step, so the animator goes from
                // crouching into pushing.
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_CROUCH_TO_PUSH);
                _ExitStopWall();
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_pressed_down_id)
            {
                if (!_eventNoninterruptable)
                {
                    SetStateAsNoninterruptable(true, "AnimEnterEventHandler_Events 3");
                    _eventNoninterruptable = true;
                }

                // Unlike the crouch branch, this one leaves the wall-stop state as it is.
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_PUSH_TO_PULL_NOARMS);
                return true;

            }
            // Knockdown and bump share the height restore, the jump, wall and movement resets and
            // the non-interruptable lock; they differ only in which event parameter they set.
            if (stateInfo.shortNameHash == c_state_knockdown_id || stateInfo.shortNameHash == c_state_bumped_id)
            {
                _RestoreHeight();
                // A knockdown takes over the main Event parameter (GENERIC_ARMS) and clears the
                // low-priority one, while a bump only sets the low-priority BUMPED value and
                // leaves Event alone.
                if (stateInfo.shortNameHash == c_state_knockdown_id)
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.GENERIC_ARMS);
                    global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.NONE);
                }
                else
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.BUMPED);
                }

                // These resets run after the parameters are set, so a knocked or bumped character
                // does not resume its jump, wall stop or horizontal motion when the event ends.
                _ExitJumpState();
                _ExitStopWall();
                _ResetHorizontalMovementState();
               

                if (!_eventNoninterruptable)
                {
                    SetStateAsNoninterruptable(true, "AnimEnterEventHandler_Events");
                    _eventNoninterruptable = true;
                }



                return true;
            }
            else if (stateInfo.shortNameHash == c_state_grab_player_id)
            {
                // Grabbing replaces the low-priority layer with NONE so that no upper-body
                // reaction overlaps the grab.
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.GRAB_PLAYER);
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.NONE);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_shmahut_id)
            {
                // Here the low-priority value is set and the main Event is cleared, the reverse of
                // the grab branch.
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.SHMAHUT);
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.NONE);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_surprise_id)
            {
                // Each surprise-style reaction first ends any active interaction through the
                // Interact property, so the reaction is not mixed with an interaction animation.
                if (_interact.value)
                {
                    Interact = false;
                }
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.SURPRISE_UPPER);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_surprise_from_above_id)
            {
                if (_interact.value)
                {
                    Interact = false;
                }
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.SURPRISE_FROM_ABOVE);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_surprise_designator_id)
            {
                if (_interact.value)
                {
                    Interact = false;
                }
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.DESIGNATOR);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_shrug_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.SHRUG);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_player_bump_id)
            {
                _RestoreHeight();
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_PLAYER_BUMP);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_look_behind_id)
            {
                _RestoreHeight();
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.LOOK_BEHIND);
                _ResetHorizontalMovementState();
                
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_nudge_forward_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_NUDGED_FORWARD);
                _ResetHorizontalMovementState();
                
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_nudge_backward_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_NUDGE_BACKWARD);
                _ResetHorizontalMovementState();
                
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_small_box_denied_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.X17_SMALL_BOX_DENIED);
                _ResetHorizontalMovementState();
                
                return true;
            }
            else if (stateInfo.shortNameHash == c_state_land_with_turn_id)
            {
                _EndFalling();
                global::Utils.AnimStateManager.ChangeState(animator, ref _startLand, false);
                global::Utils.AnimStateManager.ChangeState(animator, ref _landing, false);
                _OnLand();
                // The landing side is read straight from the animator's "Event" parameter, the
                // same parameter _event wraps. Only LAND_LEFT gives the left hero landing; any
                // other value, NONE included, gives the right one.
                int landEvent = animator.GetInteger("Event");
                if (landEvent == (int)ANIM_EVENTS.LAND_LEFT)
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.LAND_LEFT_HERO);
                }
                else
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.LAND_RIGHT_HERO);
                }
                _ResetHorizontalMovementState();
                
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_bark_surprise_id)
            {
                if (_interact.value)
                {
                    Interact = false;
                }
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.BARK_SUPRISED);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_pet_spotted_id)
            {
                if (_interact.value)
                {
                    Interact = false;
                }
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.PET_SPOTTED);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_selected_pet_id)
            {
                // Stops the item layer from being used while the pet selection animation plays.
                _itemLayerAllowedByAnim = false;
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.SELECT_PET);
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_wait_for_pet_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.WAIT_FOR_PET);
                // The look-at is only set when a custom event actor is assigned; with no actor the
                // character waits without turning its head.
                if (_customEventActor)
                {
                    SetLookAtTarget(_customEventActor.gameObject, 5f, 180, (uint)LOOKAT_PRIORITY.High, false, true, 500f);
                }
                return true;

            }
            else if (stateInfo.shortNameHash == c_state_pet_arrived_id)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.PET_ARRIVED);
                return true;

            }
            
            // No state in the event group matched.
            return false;

        }

        //===========================================
        public bool IsAnimBusy()
        {
            // this is a very specific function that checks if the low prio animation state is busy with something important
            if (_eventLowPrio.value == (int)ANIM_EVENTS_LP.SURPRISE_SPINE || _eventLowPrio.value == (int) ANIM_EVENTS_LP.SURPRISE_UPPER
                || _eventLowPrio.value == (int) ANIM_EVENTS_LP.BARK_SUPRISED_SPINE || _eventLowPrio.value == (int) ANIM_EVENTS_LP.BARK_SUPRISED
                || _eventLowPrio.value == (int)ANIM_EVENTS_LP.PET_SPOTTED_SPINE || _eventLowPrio.value == (int) ANIM_EVENTS_LP.PET_SPOTTED || _eventLowPrio.value == (int) ANIM_EVENTS_LP.SELECT_PET
                || _eventLowPrio.value == (int)ANIM_EVENTS_LP.SELECTED_PET)
            {
                return true;
            }

            // Only the surprise, bark, pet-spotted and pet-select values (in their spine and upper
            // forms) count as busy; shrug, designator and other low-priority values return false.
            return false;
        }

        // @@@@@@@@@@@@@@@@@@  - Death - @@@@@@@@@@@@@@@@@@@@@@
        protected virtual bool AnimEnterEventHandler_Death(AnimatorStateInfo stateInfo)
        {
            
                // Entering the crushed state marks the death as the animated crushed phase; the
                // exit handler then turns it into a ragdoll death.
                if (stateInfo.shortNameHash == c_state_death_crushed_id)
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _death, (int)ANIM_DEATH.DEATH_CRUSHED_ANIM);
                
                return true;
                }
            
            return false;
        }

        protected virtual bool AnimExitEventHandler_Death(AnimatorStateInfo stateInfo)
        {
            
            // Returns true for the crushed state even when _death holds another value, so the exit
            // is always treated as handled by the death group.
            if (stateInfo.shortNameHash == c_state_death_crushed_id)
            {
                // _death is set back to NONE just before Die, and Die is called with the ragdoll
                // variant, so the crushed animation ends in a ragdoll pushed by the crushed force.
                if (_death.value == (int)ANIM_DEATH.DEATH_CRUSHED_ANIM || _death.value == (int)ANIM_DEATH.DEATH_CRUSHED_RAGDOLL)
                {
                    global::Utils.AnimStateManager.ChangeState(animator, ref _death, (int)ANIM_DEATH.NONE);
                    Die(ANIM_DEATH.DEATH_CRUSHED_RAGDOLL);
                }
                return true;
            }
            
            return false;
        }

        protected virtual bool OnAnimatorMove_Death()
        {
            // While any death value is set, root motion moves and turns the character and Grounder
            // IK stays off, so feet are not pinned to the ground during death animations; true
            // tells the caller that movement was applied this frame.
            if (_death.value != (int)ANIM_DEATH.NONE)
            {
                _MoveCharacter(_charPos + animator.deltaPosition);
                _RotateCharacter(_charRotation * animator.deltaRotation);

                EnableGrounderIK(false);

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// The death id chooses the force and sound; the id is then stored in _death and passed to
        /// deathEffect.
        /// </summary>
        public virtual void Die(ANIM_DEATH id)
            {
            // A second call after death does nothing, so death sounds, forces and manager
            // notifications happen once.
            if(IsDead())
            {
                return;
            }

            // Stays zero for the types that set no force (crushed animation, drowned); a zero
            // force means the fallback below never turns on the ragdoll.
            Vector3 forceApplied = new Vector3(0, 0, 0);

            switch (id)
            {
                case ANIM_DEATH.DEATH_SUICIDE:
                    {
                    // Dividing the last per-step move by the fixed time step gives a velocity-like
                    // push: a move of (0.1, 0, 0) at a 0.02 s step gives (5, 0, 0).
                    forceApplied = _lastMoveVector / Time.fixedDeltaTime;
                    _charSounds.PlayCharSound(_charSounds.charCrushedDeathSounds, _charSounds.charCrushedDeathVolume);
                }
    
                    break;

                case ANIM_DEATH.DEATH_FALL:
                    {
                        forceApplied = _lastMoveVector / Time.fixedDeltaTime;
                    }
                    break;

                case ANIM_DEATH.DEATH_CRUSHED_ANIM:
                    {
                        // we just activate the animation and when its entered in the appropriate time, we change to ragdoll to get some effect in the crushed animation
                    }
                    break;

                case ANIM_DEATH.DEATH_CRUSHED_RAGDOLL:
                {
                        // Same velocity as the other cases, scaled by ragdollCrushedMultiplier;
                        // with a multiplier of 3 the (5, 0, 0) example becomes (15, 0, 0).
                        forceApplied = (ragdollCrushedMultiplier) * _lastMoveVector / Time.fixedDeltaTime;
                        _charSounds.PlayCharSound(_charSounds.charCrushedDeathSounds, _charSounds.charCrushedDeathVolume);
                }
                    break;

                case ANIM_DEATH.DEATH_SHOT:
                    {
                        forceApplied = _lastMoveVector / Time.fixedDeltaTime;
                    }
                    break;

                    case ANIM_DEATH.DEATH_PUNCH:
                    {
                        forceApplied = _lastMoveVector / Time.fixedDeltaTime;
                    }
                    break;


                    // All these types share one force formula; the inner switch below only adds a
                    // sound for some of them, and the generic trigger and electrocuted types play
                    // none.
                    case ANIM_DEATH.DEATH_GENERIC_TRIGGER:
                    case ANIM_DEATH.DEATH_STEAM:
                    case ANIM_DEATH.DEATH_FIRE:
                    case ANIM_DEATH.DEATH_ELECTROCUTED:
                    case ANIM_DEATH.DEATH_BARBECUE_FIELD:
                    case ANIM_DEATH.DEATH_CUT:
                    case ANIM_DEATH.DEATH_HIT:
                    case ANIM_DEATH.DEATH_EXIT_MAP:
                    {
                        forceApplied = _lastMoveVector / Time.fixedDeltaTime;

                        switch (id)
                        {
                            case ANIM_DEATH.DEATH_STEAM:
                                _charSounds.PlayCharSound(_charSounds.charSteamDeathSounds, _charSounds.charSteamDeathVolume);
                                break;
                            case ANIM_DEATH.DEATH_FIRE:
                                _charSounds.PlayCharSound(_charSounds.charFireDeathSounds, _charSounds.charFireDeathVolume);
                                break;
                            case ANIM_DEATH.DEATH_BARBECUE_FIELD:
                                _charSounds.PlayCharSound(_charSounds.charBarbecueDeathSounds, _charSounds.charBarbecueDeathVolume);
                                break;
                            case ANIM_DEATH.DEATH_CUT:
                                _charSounds.PlayCharSound(_charSounds.charCutDeathSounds, _charSounds.charCutDeathVolume);
                                break;
                            case ANIM_DEATH.DEATH_HIT:
                                _charSounds.PlayCharSound(_charSounds.charHitDeathSounds, _charSounds.charHitDeathVolume);
                                break;
                            case ANIM_DEATH.DEATH_EXIT_MAP:
                                _charSounds.PlayCharSound(_charSounds.charExitMapDeathSounds, _charSounds.charExitMapDeathVolume);
                                break;
                        }
    
                    }
                    break;

                // Drowning sets no force and no sound here.
                case ANIM_DEATH.DEATH_DROWNED:
                    {
                    }
                    break;
            }

            // _death is stored before effects, ragdoll and notifications run, so code called from
            // here already sees the new death type.
            global::Utils.AnimStateManager.ChangeState(animator, ref _death, (int)id);
            bool deathOverride = false;
            // deathEffect is asked first for an effect for this exact id; a true result overrides
            // the default handling below.
            if (deathEffect)
            {
                deathOverride = deathEffect.ActivateEffect(id, forceApplied);
            }

            // With no id-specific effect, a DEATH_ALL effect is tried; only when that also fails,
            // or there is no deathEffect, does a ragdoll start, and only when the force is
            // nonzero.
            if (!deathOverride)
            {
                if (deathEffect == null || !deathEffect.ActivateEffect(ANIM_DEATH.DEATH_ALL, forceApplied))
                {
                    if (forceApplied != Vector3.zero)
                    {
                        EnableRagdoll(true);
                        ApplyRagdollForce(bip01, forceApplied, 0.55f);
                    }
                }
            }

            // Clearing the look-at target and then all event parameters stops any head tracking or
            // event animation from carrying on into the death.
            SetLookAtTarget(null);

            _ResetCharState_Events();  // reset event and eventLowPrio state. 
            _AtOnCharacterDeathHandler();

            // Inventory is stowed and its slots reset so that no item is still held or slotted
            // after death.
            if (_itemInventory != null)
            {
                _itemInventory.StowItem(string.Empty);
                _itemInventory.ResetSlots();
            }

            // Needed to avoid annoying mono error spamming while playing through death/gameover screens
            AimIK aimIK = GetComponent<AimIK>();
            if(aimIK)
            {
                aimIK.solver.IKPositionWeight = 0.0f;
                aimIK.enabled = false;
            }

            // During the crushed animation phase the player trigger stays active; the later
            // ragdoll call passes a different id and turns it off then.
            if(id != ANIM_DEATH.DEATH_CRUSHED_ANIM)
            {
                if (playerTrigger != null)
                {
                    playerTrigger.gameObject.SetActive(false);
                }
            }

            if (proximityTrigger)
            {
                proximityTrigger.gameObject.SetActive(false);
            }
            if(largeProximityTrigger)
            {
                largeProximityTrigger.gameObject.SetActive(false);
            }
            if (marker)
            {
                marker.gameObject.SetActive(false);
            }
            // Only a character tagged "Player" notifies the environment and sound managers, and
            // each singleton is checked for existence first.
            if (tag == "Player")
            {
                EnvManager em = EnvManager.Instance;
                if (em)
                {
                    em.OnPlayerDied();
                }

                if(SoundManager.Instance)
                {
                    SoundManager.Instance.OnPlayerDied();
                }
            }

            // A positive timeout schedules the ragdoll shutdown; zero or less keeps the ragdoll
            // on.
            if(disableDeathRagdollTimeout > 0.0f)
            {
                StartCoroutine(DisableRagdollIter = DisableRagdollAfterDeath());
            }

            if (SelectionChild != null)
            {
                SelectionChild.SelectionMaster = null;
            }

            if(_charSounds)
            {
                _charSounds.StopBreathing();
            }

            if (JoystickUtility.Instance)
            {
                JoystickUtility.Instance.OnPlayerDeath();
            }

            // Deactivation comes last so every step above runs while the object is still active.
            if (disableOnDeath)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Waits disableDeathRagdollTimeout seconds, turns the ragdoll off and clears the stored
        /// handle.
        /// </summary>
        private IEnumerator DisableRagdollAfterDeath()
        {
            yield return new WaitForSeconds(disableDeathRagdollTimeout);

            EnableRagdoll(false);
            DisableRagdollIter = null;
        }

        /// <summary>
        /// Called with the fall distance accumulated so far; returns true only when that distance
        /// kills the character.
        /// </summary>
        protected bool _CheckDeathByFall()
        {

            // The limit is inclusive: with deathFallDistance 10, a fall of exactly 10 kills, and
            // so does 12.
            if (_currFallDistance >= deathFallDistance)
            {
                Debug.Log("Death by falling the distance " + _currFallDistance);
                _PlayLandingSound(true, true);
                Die(ANIM_DEATH.DEATH_FALL);

                StopCoroutine("ResetDeathFallDistance");
                StartCoroutine(ResetDeathFallDistance());
                return true;
            }

            // A nonzero distance that did not kill schedules a reset 0.2 s later, so short falls
            // do not add up across separate drops.
            if (_currFallDistance != 0.0f)
            {
                StopCoroutine("ResetDeathFallDistance");
                StartCoroutine(ResetDeathFallDistance());
            }

            return false;
        }

        /// <summary>
        /// Zeroes the stored fall distance 0.2 s after a check, unless the character is falling
        /// again by then, in which case the distance keeps adding up.
        /// </summary>
        private IEnumerator ResetDeathFallDistance()
        {
            yield return new WaitForSeconds(0.2f);
            
            if (!_falling.value)
            {
                _currFallDistance = 0.0f;
            }
        }

        /// <summary>
        /// The drowning trigger's collider while the character is inside one, otherwise null.
        /// </summary>
        public Collider CurrDeathTrigger
        {
            get { return _currDeathTrigger; }
        }

        public PlayerDeathTrigger.DEATH_TRIGGER_TYPE CurrDeathTriggerType
        {
            get { return _currDeathTriggerType; }
        }

        /// <summary>
        /// Only Drowned triggers are tracked here. The trigger's collider becomes the surface the
        /// foot effects follow in height, and a jumping or falling character gets a landing sound
        /// as it enters.
        /// </summary>
        public virtual void OnEnterDeathTrigger(PlayerDeathTrigger trigger)
        {
            if (trigger.deathType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
            {
                _currDeathTrigger = trigger.GetComponent<Collider>();
                _currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned;

                // The four foot effect slots are checked one by one; empty slots or slots without
                // FollowTransforms are skipped.
                for (uint i = 0; i < 4; ++i)
                {
                    if (_charSounds._footFX[i])
                    {
                        FollowTransforms followTransform = _charSounds._footFX[i].GetComponent<FollowTransforms>();
                        if (followTransform)
                        {
                            followTransform.followHeightSurface = _currDeathTrigger;
                        }
                    }
                }

                // The landing sound plays only when the character arrives mid-jump or falling, not
                // when it walks in.
                if (_jumpState.value != (int)ANIM_JUMPING.NONE || IsFalling())
                {
                    _PlayLandingSound(false, false);
                }
            }
        }

        /// <summary>
        /// Reverses OnEnterDeathTrigger for Drowned triggers: the collider is cleared, the type
        /// goes back to Generic and the foot effects stop following the surface.
        /// </summary>
        public virtual void OnExitDeathTrigger(PlayerDeathTrigger trigger)
        {
            if (trigger.deathType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned)
            {
                _currDeathTrigger = null;
                _currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic;

                for (uint i = 0; i < 4; ++i)
                {
                    if (_charSounds._footFX[i])
                    {
                        FollowTransforms followTransform = _charSounds._footFX[i].GetComponent<FollowTransforms>();
                        if (followTransform)
                        {
                            followTransform.followHeightSurface = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs each fixed step; it only acts while inside a Drowned trigger whose collider still
        /// exists.
        /// </summary>
        protected virtual void _FixedUpdate_Death()
        {

            if (_currDeathTriggerType == PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Drowned && _currDeathTrigger)
            {
                // Depth is the top of the trigger bounds minus the character's y position: a
                // surface at 2.0 and a character at 0.5 give 1.5, which kills when drownWaterDepth
                // is 1.2 or less.
                float surfaceMaxY = _currDeathTrigger.bounds.max.y;
                float dist = surfaceMaxY - _charPos.y;

                // Only a trigger with killPlayer set kills; otherwise the character can stay deep
                // in the water.
                if (dist >= drownWaterDepth)
                {
                    PlayerDeathTrigger comp = _currDeathTrigger.GetComponent<PlayerDeathTrigger>();

                    if (comp && comp.killPlayer)
                    {
                        Die(ANIM_DEATH.DEATH_DROWNED);
                        // Switching the type to Generic stops the check above from calling Die
                        // again on the next fixed steps.
                        _currDeathTriggerType = PlayerDeathTrigger.DEATH_TRIGGER_TYPE.Generic;
                    }
                }
            }
        }

        //- @@@@@@@@@@ - Events - @@@@@@@@@@@@@@

        private void GenerateStatesHashCodes_Events()
        {
            // Hashes every state name once; the enter handlers compare shortNameHash against these
            // values, so this has to run before any handler does.
            c_state_one_time_event_id = Animator.StringToHash(c_state_one_time_event);
            c_state_zapped_id = Animator.StringToHash(c_state_zapped);
            c_state_denied_id = Animator.StringToHash(c_state_denied);
            c_state_knockdown_id = Animator.StringToHash(c_state_knockdown);
            c_state_bumped_id = Animator.StringToHash(c_state_bumped);
            c_state_crouch_down_id = Animator.StringToHash(c_state_crouch_down);
            c_state_pressed_down_id = Animator.StringToHash(c_state_pressed_down);
            c_state_player_grabbed_id = Animator.StringToHash(c_state_player_grabbed);
            c_state_grab_player_id = Animator.StringToHash(c_state_grab_player);
            c_state_shmahut_id = Animator.StringToHash(c_state_shmahut);
            c_state_surprise_id = Animator.StringToHash(c_state_surprise);
            c_state_surprise_from_above_id = Animator.StringToHash(c_state_surprise_from_above);
            c_state_surprise_designator_id = Animator.StringToHash(c_state_surprise_designator);
            c_state_shrug_id = Animator.StringToHash(c_state_shrug);
            c_state_player_bump_id = Animator.StringToHash(c_state_player_bump);
            c_state_look_behind_id = Animator.StringToHash(c_state_look_behind);
            c_state_nudge_forward_id = Animator.StringToHash(c_state_nudge_forward);
            c_state_nudge_backward_id = Animator.StringToHash(c_state_nudge_backward);
            c_state_land_with_turn_id = Animator.StringToHash(c_state_land_with_turn);
            c_state_land_with_turn_other_dir_id = Animator.StringToHash(c_state_land_with_turn_other_dir);
            c_state_bark_surprise_id = Animator.StringToHash(c_state_bark_surprise);
            c_state_pet_spotted_id = Animator.StringToHash(c_state_pet_spotted);
            c_state_selected_pet_id = Animator.StringToHash(c_state_selected_pet);
            c_state_wait_for_pet_id = Animator.StringToHash(c_state_wait_for_pet);
            c_state_pet_arrived_id = Animator.StringToHash(c_state_pet_arrived);
            c_state_small_box_denied_id = Animator.StringToHash(c_state_small_box_denied);
        }

        /// <summary>
        /// Builds the wrappers for the animator parameters used by this group: the two integer
        /// event channels, named "Event" and "EventLowPrio", and the zapped and denied bools, which
        /// take their names from the state name strings. Idle events are initialised after them.
        /// </summary>
        private void _InitStateNames_Events()
        {
            _event = new global::Utils.AnimState<int>("Event", (int)ANIM_EVENTS.NONE);
            _eventLowPrio = new global::Utils.AnimState<int>("EventLowPrio", (int)ANIM_EVENTS_LP.NONE);
            _zapped = new global::Utils.AnimState<bool>(c_state_zapped, false);
            _denied = new global::Utils.AnimState<bool>(c_state_denied, false);

            _InitStateNames_IdleEvents();
        }

        /// <summary>
        /// Puts every event parameter back to NONE or false, resets idle events, stops any pending
        /// one-time event coroutine and clears the non-interruptable flag, so the next event starts
        /// clean; Die calls this.
        /// </summary>
        private void _ResetCharState_Events()
        {
            global::Utils.AnimStateManager.ChangeState(animator, ref _event, (int)ANIM_EVENTS.NONE);
            global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.NONE);
            _inOneTimeEvent = false;

            global::Utils.AnimStateManager.ChangeState(animator, ref _zapped, false);
            global::Utils.AnimStateManager.ChangeState(animator, ref _denied, false);

            _ResetCharState_IdleEvents();

            // The coroutine handle is cleared after stopping so that a later reset does not stop
            // it twice.
            if (ApplyOneTimeEventIter != null)
            {
                StopCoroutine(ApplyOneTimeEventIter);
                ApplyOneTimeEventIter = null;
            }

            _eventNoninterruptable = false;
        }

        /// <summary>
        /// Only the zapped flag is reset here; the other event parameters stay as they are.
        /// </summary>
        private void _ResetSelectionEventsStates()
        {
            global::Utils.AnimStateManager.ChangeState(animator, ref _zapped, false);
        }

        //========= Events ==============

        // Animation Events Delegate

        
        public delegate void OnEndCustomEvent(ANIM_EVENTS eventId);
        /// <summary>
        /// Subscribers get the id of each finished custom event animation before the low-priority
        /// parameter is cleared.
        /// </summary>
        public event OnEndCustomEvent OnEndCustomEventHandler = null;
        


        /// <summary>
        /// Receives the id of a finished event animation, tells any subscribers, then clears the
        /// low-priority parameter if it still holds that event.
        /// </summary>
        private void OnEndCustomEventAnim(int eventId)
        {
            // The handler is checked for null first, because an event with no subscribers cannot
            // be invoked.
            if (OnEndCustomEventHandler != null)
            {
                OnEndCustomEventHandler((ANIM_EVENTS)eventId);
            }

            int newValToAssign = eventId;
            // Spine variants end under their upper-body value, and SELECTED_PET ends under
            // SELECT_PET, so the finished id is mapped before it is compared.
            switch (eventId)
            {
                case (int)ANIM_EVENTS_LP.SURPRISE_SPINE:
                    newValToAssign = (int)ANIM_EVENTS_LP.SURPRISE_UPPER;
                    break;
                case (int)ANIM_EVENTS_LP.SURPRISE_DESIGNATOR_SPINE:
                    newValToAssign = (int)ANIM_EVENTS_LP.SURPRISE_DESIGNATOR;
                    break;
                case (int)ANIM_EVENTS_LP.SHRUG_SPINE:
                    newValToAssign = (int)ANIM_EVENTS_LP.SHRUG;
                    break;
                case (int)ANIM_EVENTS_LP.BARK_SUPRISED_SPINE:
                    newValToAssign = (int)ANIM_EVENTS_LP.BARK_SUPRISED;
                    break;
                case (int)ANIM_EVENTS_LP.PET_SPOTTED_SPINE:
                    newValToAssign = (int)ANIM_EVENTS_LP.PET_SPOTTED;
                    break;
                case (int)ANIM_EVENTS_LP.SELECTED_PET:
                    newValToAssign = (int)ANIM_EVENTS_LP.SELECT_PET;
                    break;
            }


            // The value is cleared only if it still matches. For example, a SURPRISE_SPINE end
            // while EventLowPrio holds SURPRISE_UPPER clears it to NONE, but a stale end event
            // does not wipe out a newer low-priority event.
            if (newValToAssign == _eventLowPrio.value)
            {
                global::Utils.AnimStateManager.ChangeState(animator, ref _eventLowPrio, (int)ANIM_EVENTS_LP.NONE);
            }
        }
        
    }
}
