/*
 * Handles the character's animator-driven events, one-time animation clips, random idle animations
 * and falling and landing. CustomEvent stores an event id in _event or _eventLowPrio, and
 * AnimExitEventHandler_Events clears it when the matching animator state exits, then tells
 * OnEndCustomEventHandler subscribers. ApplyOneTimeEvent places a clip into an override controller
 * at once, or queues it in a coroutine until interaction, the current one-time event and any
 * pending controller restore are over. Update_IdleEvents picks weighted random idle events, and
 * two coroutines fade the _applyIdleEvent weight in and out. Landing is found by
 * _CheckCollisionEvents_Fall through _CheckGroundTouch, _CheckCapsuleGroundTouch and
 * CheckRayGroundTouch, which fill _lastGroundTouch for _AdjustToFloor and _OnLand.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Utils;


///////////////////////////////////////////////////////////////////////////////
// Begins CommonCharController
// * Useful methods that are common to player and NPCs
///////////////////////////////////////////////////////////////////////////////
namespace BlackTheFall
{
	public abstract partial class CommonCharController : MonoBehaviour
	{

		///////////////////////////////////////////////////////////////////////////////
		// Begins ANIM_EVENTS
		///////////////////////////////////////////////////////////////////////////////
		#region ANIM_EVENTS

		protected virtual bool AnimExitEventHandler_Events(AnimatorStateInfo stateInfo)
		{
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_one_time_event_id)
			{
				// Only values below FIRST_CUSTOM_EVENT are cleared, so a custom event stored in
				// _event after the one-time clip began stays set.
				if(_event.value < (uint) CommonCharController.ANIM_EVENTS.FIRST_CUSTOM_EVENT)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				// ApplyOneTimeEvent and _ApplyOneTimeEventRoutine hold back any new one-time clip
				// while this flag is set.
				_restoreAnimatorController = true;
				_restoreAnimatorCurrAnim = c_state_one_time_event_id;
				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_zapped_id)
			{
				return true;
			}

		
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_denied_id)
			{
				// Denial is a bool state, so leaving the state just sets it back to false.
				AnimStateManager.ChangeState( animator, ref _denied, false);
				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_crouch_down_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_CROUCH || 
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_UNCROUCH)
				{
					// The noninterruptable lock is released only together with the matching event,
					// and _eventNoninterruptable is cleared so the next exit does not release it
					// again.
					AnimStateManager.ChangeState( animator, ref _event,(uint) CommonCharController.ANIM_EVENTS.NONE );

					if(_eventNoninterruptable)
					{
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Events 2");
						_eventNoninterruptable = false;
					}
				}
				return true;
			}
			

			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_pressed_down_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_PRESS || 
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_UNPRESS)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );

					if(_eventNoninterruptable)
					{
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Events 3");
						_eventNoninterruptable = false;
					}
				}
				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_knockdown_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.KNOCKDOWN)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
					// A knockdown also drops any pending low-priority event, so that event does
					// not play after the character gets up.
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );

					if(_eventNoninterruptable)
					{
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Events");
						_eventNoninterruptable = false;
					}
				}

				// Subscribers are told even if _event already held another id, because the state
				// itself has ended.
				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.KNOCKDOWN);
				}

				return true;
			}
			

			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_bumped_id)
			{
				// BUMPED may have been stored in either event field, so each field is checked and
				// cleared on its own. Only the low-priority path releases the noninterruptable
				// lock.
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.BUMPED)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.BUMPED)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );

					if(_eventNoninterruptable)
					{
						SetStateAsNoninterruptable(false, "AnimExitEventHandler_Events");
						_eventNoninterruptable = false;
					}
				}

				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.BUMPED);
				}

				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_grab_player_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.GRAB_PLAYER ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.GRAB_PLAYER_FAR)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				// Both grab variants report GRAB_PLAYER to subscribers.
				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.GRAB_PLAYER);
				}

				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_shmahut_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.SHMAHUT)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SHMAHUT)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				return true;
			}
			

			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_surprise_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SURPRISE)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				return true;
			}
			

			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_surprise_from_above_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.SURPRISE_FROM_ABOVE)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.SURPRISE_FROM_ABOVE);
				}

				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_surprise_designator_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SURPRISE_DESIGNATOR)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.SURPRISE_DESIGNATOR);
				}

				return true;
			}
			
	
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_shrug_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SHRUG)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.SHRUG);
				}

				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_player_bump_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.FIRST_CUSTOM_EVENT)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				// Here the low-priority event is cleared whatever id it holds.
				AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				
				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.FIRST_CUSTOM_EVENT);
				}
				
				return true;
			}
			

			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_look_behind_id)
			{
				// Either SIRENE variant ends with the look-behind state.
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SIRENE_BEHAVIOUR ||
				   _eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.SIRENE_BEHAVIOUR_SMALL_BOX)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				return true;
			}
			
			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_nudge_forward_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.NUDGE_FORWARD ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.NUDGE_FORWARD_REVERSE)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_nudge_backward_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.NUDGE_BACKWARD ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.NUDGE_BACKWARD_REVERSE)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				return true;
			}
			
			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_small_box_denied_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_SMALL_BOX_DENIED ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.PLAYER_SMALL_BOX_DENIED_REVERSE)
				{
					AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				
				return true;
			}


			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_land_with_turn_id || 
			   stateInfo.shortNameHash == c_state_land_with_turn_other_dir_id)
			{
				if(_event.value == (uint) CommonCharController.ANIM_EVENTS.LAND_WITH_TURN ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.LAND_WITH_TURN_RUN ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.LAND_WITH_TURN_REVERSE ||
				   _event.value == (uint) CommonCharController.ANIM_EVENTS.LAND_WITH_TURN_RUN_REVERSE)
				{
					// The event is cleared only if layer 0 is not now in the other-direction
					// state. Leaving the first landing state for the other-direction one keeps the
					// event set until that state exits too.
					if(animator.GetCurrentAnimatorStateInfo(0).shortNameHash != c_state_land_with_turn_other_dir_id)
					{
						AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
					}
				}

				return true;
			}
			
			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_bark_surprise_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.BARK_SURPRISE)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_pet_spotted_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.BARK_PET_SPOTTED)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_selected_pet_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.BARK_WAIT_FOR_PET)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				// Once the selected-pet state ends, the animation no longer allows the item layer.
				_itemLayerAllowedByAnim = false;

				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_wait_for_pet_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.WAIT_FOR_PET_RETRY)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}

				if(OnEndCustomEventHandler != null)
				{
					OnEndCustomEventHandler(ANIM_EVENTS.WAIT_FOR_PET);
				}

				return true;
			}

			
			/////////////////////////////////////////////////////
			if(stateInfo.shortNameHash == c_state_pet_arrived_id)
			{
				if(_eventLowPrio.value == (uint) CommonCharController.ANIM_EVENTS.BARK_PET_ARRIVED)
				{
					AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) CommonCharController.ANIM_EVENTS.NONE );
				}
				// Passes a null target at the highest look-at priority, so any lower-priority
				// look-at request cannot take over at this moment.
				SetLookAtTarget(null, 5.0f, 180, (uint)LOOKAT_PRIORITY.Highest);

				return true;
			}
			
			
			// No listed state matched, so callers can try their own handlers.
			return false;
		}
		
		
		
		/// <summary>
		/// Does nothing here and returns false. Subclasses override it to take over root-motion
		/// handling for their events.
		/// </summary>
		protected virtual bool OnAnimatorMove_Events()
		{
			return false;
		}



		// An event with no actor to look at.
		public void CustomEvent(CommonCharController.ANIM_EVENTS eventId)
		{
			CustomEvent(eventId, null);
		}


		/// <summary>
		/// Stores the actor for later use. The ids listed below go into the high-priority _event
		/// field, which the exit handler clears and which can be paired with a noninterruptable
		/// lock. Every other id goes into _eventLowPrio.
		/// </summary>
		public virtual void CustomEvent(CommonCharController.ANIM_EVENTS eventId, Transform actor)
		{
			_customEventActor = actor;


			// True means the id is routed to _eventLowPrio. The switch sets it to false for the
			// high-priority ids.
			bool reroll_animState = true;
			switch(eventId)
			{
				case CommonCharController.ANIM_EVENTS.FIRST_CUSTOM_EVENT:
				case CommonCharController.ANIM_EVENTS.KNOCKDOWN:
				case CommonCharController.ANIM_EVENTS.BUMPED:
				case CommonCharController.ANIM_EVENTS.SHMAHUT:
				case CommonCharController.ANIM_EVENTS.SURPRISE_FROM_ABOVE:

				case CommonCharController.ANIM_EVENTS.NUDGE_FORWARD:
				case CommonCharController.ANIM_EVENTS.NUDGE_BACKWARD:
			
				case CommonCharController.ANIM_EVENTS.PLAYER_SMALL_BOX_DENIED:
			
				case CommonCharController.ANIM_EVENTS.LAND_WITH_TURN:
				case CommonCharController.ANIM_EVENTS.LAND_WITH_TURN_REVERSE:

					reroll_animState = false;
					break;

				default:
					break;
			}
			if(reroll_animState)
			{
				AnimStateManager.ChangeState( animator, ref _eventLowPrio, (uint) eventId );
			}
			else
			{
				AnimStateManager.ChangeState( animator, ref _event, (uint) eventId );
			}


		}

		#endregion
		///////////////////////////////////////////////////////////////////////////////
		// Ends ANIM_EVENTS
		///////////////////////////////////////////////////////////////////////////////
		
		
		
		///////////////////////////////////////////////////////////////////////////////
		// Begins one time event
		///////////////////////////////////////////////////////////////////////////////
		#region one time event


		public event OnExitOneTimeEvent OnExitOneTimeEventHandler;


		/// <summary>
		/// Assigning a new runtimeAnimatorController resets the Animator. For that reason the state
		/// is stored before the swap and restored after it, and the event parameter is set only
		/// once the override is in place.
		/// </summary>
		protected void _EnterInOneTimeEvent(AnimationClip clip, bool loop)
		{
			// A new override is built on the base _animatorController each time, so clips from
			// earlier one-time events are not kept.
			AnimatorOverrideController animatorOverride = new AnimatorOverrideController();
			animatorOverride.runtimeAnimatorController = _animatorController;
			
			StoreAnimatorState();
			
			animatorOverride["char_one_time_event"] = clip;
			
			animator.runtimeAnimatorController = animatorOverride;
			
			RestoreAnimatorState();
			
			if(loop)
			{
				AnimStateManager.ChangeState( animator, ref _event, (uint) ANIM_EVENTS.ONE_TIME_EVENT_LOOPED );
			}
			else
			{
				AnimStateManager.ChangeState( animator, ref _event, (uint) ANIM_EVENTS.ONE_TIME_EVENT );
			}
			
			_inOneTimeEvent = true;

			// A one-time event ends any fall in progress.
			_EndFalling();
			// float.MaxValue in x marks the previous platform position as unknown.
			// _ResetCharState_Fall and _OnLand write the same marker.
			_currPlatformPrevPos.x = float.MaxValue;
		}


		/// <summary>
		/// A lower priority is ignored while a one-time event is playing. An equal or higher
		/// priority replaces it. The priority is recorded before any deferral, so a queued request
		/// already blocks weaker ones.
		/// </summary>
		public void ApplyOneTimeEvent(AnimationClip clip, uint priority, bool loop = false)
		{
			if(IsPlayingOneTimeEvent() && priority < _lastEventPriority)
			{
				return;
			}
			_lastEventPriority = priority;


			// Only the latest request is kept: a queued clip that has not started yet is dropped.
			if(ApplyOneTimeEventIter != null)
			{
				StopCoroutine(ApplyOneTimeEventIter);
				ApplyOneTimeEventIter = null;
			}


			// During an interaction the clip waits unless GotoInteraction is set. In that case the
			// request is dropped, and any earlier queued request has already been stopped above.
			if(IsInInteract())
			{
				if(!GotoInteraction)
				{
					StartCoroutine(ApplyOneTimeEventIter = _ApplyOneTimeEventRoutine(clip, loop));
				}

				return;
			}


			if(IsPlayingOneTimeEvent() || _restoreAnimatorController)
			{
				StartCoroutine(ApplyOneTimeEventIter = _ApplyOneTimeEventRoutine(clip, loop));
				return;
			}


			_EnterInOneTimeEvent(clip, loop);
		}


		/// <summary>
		/// Polls every frame until no interaction, no one-time event and no controller restore are
		/// pending, then applies the clip. ApplyOneTimeEventIter is cleared first, so a new request
		/// after this point no longer stops it.
		/// </summary>
		System.Collections.IEnumerator _ApplyOneTimeEventRoutine(AnimationClip clip, bool loop)
		{
			while(IsInInteract() || IsPlayingOneTimeEvent() || _restoreAnimatorController)
			{
				yield return null;
			}

			ApplyOneTimeEventIter = null;
			
			_EnterInOneTimeEvent(clip, loop);
		}


		/// <summary>
		/// Resets _event only while it holds a value below FIRST_CUSTOM_EVENT, so a custom event is
		/// not cut short.
		/// </summary>
		public void StopOneTimeEvent()
		{
			if(_event.value < (uint) CommonCharController.ANIM_EVENTS.FIRST_CUSTOM_EVENT)
			{
				AnimStateManager.ChangeState( animator, ref _event, (uint) CommonCharController.ANIM_EVENTS.NONE );
			}
		}


		public bool IsPlayingOneTimeEvent()
		{
			return _inOneTimeEvent;
		}


		#endregion
		///////////////////////////////////////////////////////////////////////////////
		// Ends one time event
		///////////////////////////////////////////////////////////////////////////////
		
		
		
		///////////////////////////////////////////////////////////////////////////////
		// Begins CharEventCallback
		// * Send to our owner a certain event
		///////////////////////////////////////////////////////////////////////////////
		#region CharEventCallback


		public event CharEventCallback CharEventCallbackHandler;
		
		
		/// <summary>
		/// Does nothing when there are no subscribers.
		/// </summary>
		protected virtual void InvokeEventCallback(E_CHAR_EVENT_CALLBACK callback)
		{
			if(CharEventCallbackHandler != null)
			{
				CharEventCallbackHandler(callback);
			}
		}


		#endregion
		///////////////////////////////////////////////////////////////////////////////
		// Ends CharEventCallback
		///////////////////////////////////////////////////////////////////////////////
		
		
		
		///////////////////////////////////////////////////////////////////////////////
		// Begins Idle events
		///////////////////////////////////////////////////////////////////////////////
		#region Idle events
		
		
		private void _InitStateNames_IdleEvents()
		{
			// _applyIdleEvent is the blend weight of the idle event, which rests at
			// _minIdleEventWeight. _currIdleEvent stores the chosen event index as a float, and
			// int.MaxValue means no event is chosen.
			_applyIdleEvent				= new AnimState<float>("ApplyIdleEvent", _minIdleEventWeight);
			_currIdleEvent				= new AnimState<float>("CurrIdleEvent", (float) int.MaxValue);
		}


		protected void _ResetCharState_IdleEvents()
		{
			_ResetIdleEvents();
		}

		
		void _ResetIdleEvents()
		{
			// The named StopCoroutine calls work because both coroutines are always started by
			// their string names in this class.
			AnimStateManager.ChangeState( animator, ref _applyIdleEvent, _minIdleEventWeight);
			AnimStateManager.ChangeState( animator, ref _currIdleEvent,  (float) int.MaxValue);
			
			StopCoroutine("_StartIdleEvent");
			StopCoroutine("_StopIdleEvent");

			// Starts the wait for the next idle event from now and restores the full forced-pick
			// window.
			_playEventTime					= Time.time;
			_playIdleEvent					= false;

			_currMaxTimeBetweenIdleEvents	= maxTimeBetweenIdleEvents;
		}


		/// <summary>
		/// True only while the weight is above its resting value, which includes the fade in and
		/// the fade out.
		/// </summary>
		public bool IsPlayingIdleEventAnim()
		{
			if(_applyIdleEvent.value > _minIdleEventWeight)
			{
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Starts the fade in only if the weight is at rest and the id matches the event picked by
		/// _PickIdleEvent while _playIdleEvent is set. _playEventTime becomes the start time of the
		/// fade.
		/// </summary>
		void OnIdleEventStart(int eventId)
		{
			if(_applyIdleEvent.value <= _minIdleEventWeight)
			{
				if(_playIdleEvent && (int) _currIdleEvent.value == eventId)
				{
					_playEventTime = Time.time;
					StopCoroutine("_StartIdleEvent");
					StartCoroutine("_StartIdleEvent");
				}
			}
		}


		/// <summary>
		/// Clears _playIdleEvent before the fade out starts, so Update_IdleEvents waits
		/// minTimeBetweenIdleEvents from now before it picks again.
		/// </summary>
		protected void _StopCurrentIdleEvent()
		{
			_playIdleEvent	= false;
			_playEventTime 	= Time.time;
			StopCoroutine("_StopIdleEvent");
			StartCoroutine("_StopIdleEvent");
		}


		/// <summary>
		/// Ignores the call unless the weight is raised and the id is the current event.
		/// </summary>
		void OnIdleEventEnd(int eventId)
		{
			if(_applyIdleEvent.value > _minIdleEventWeight)
			{
				if((int) _currIdleEvent.value == eventId)
				{
					_StopCurrentIdleEvent();
				}
			}
		}

		/// <summary>
		/// Ramps the weight linearly from 0 to 1 over c_idleEventTransitionTime. For example, with
		/// a 0.5 s transition the weight is 0.5 after 0.25 s. The elapsed time is clamped to the
		/// transition time, so the exact equality test that ends the loop is sure to be reached.
		/// </summary>
		System.Collections.IEnumerator _StartIdleEvent()
		{
			while(true)
			{
				float timeDelta	= (Time.time - _playEventTime);
				if(timeDelta > c_idleEventTransitionTime)
				{
					timeDelta = c_idleEventTransitionTime;
				}
				
				AnimStateManager.ChangeState( animator, ref _applyIdleEvent, timeDelta / c_idleEventTransitionTime);
				if(timeDelta == c_idleEventTransitionTime)
				{
					break;
				}
				
				yield return null;
			}
		}

		
		
		System.Collections.IEnumerator _StopIdleEvent()
		{
			while(true)
			{
				float timeDelta	= (Time.time - _playEventTime);
				if(timeDelta > c_idleEventTransitionTime)
				{
					timeDelta = c_idleEventTransitionTime;
				}
				
				// Fades from 1 to 0 over the same time, starting at 1 even if the fade in had not
				// finished.
				AnimStateManager.ChangeState( animator, ref _applyIdleEvent, 1.0f - (timeDelta / c_idleEventTransitionTime) );
				if(timeDelta == c_idleEventTransitionTime)
				{
					break;
				}

				yield return null;
			}

			// After the fade the weight returns to its resting value and the idle sound is
			// stopped.
			AnimStateManager.ChangeState( animator, ref _applyIdleEvent, _minIdleEventWeight );

			_charSounds.StopIdleEventSound();
		}


		/// <summary>
		/// Returns false when the probability roll fails. Once _currMaxTimeBetweenIdleEvents has
		/// passed since _playEventTime, the roll is skipped and a pick is forced.
		/// </summary>
		protected bool _PickIdleEvent()
		{
			float randomVal;
			if(Time.time - _playEventTime < _currMaxTimeBetweenIdleEvents)
			{
				randomVal = Random.Range(0.0f, 1.0f);
				if(randomVal > idleEventProbability)
				{
					return false;
				}
			}

			_currMaxTimeBetweenIdleEvents = maxTimeBetweenIdleEvents;


			// Weighted choice that leaves out the current event. For example, with weights [1, 2,
			// 3] and current event 1 the sum is 4. A roll of 0.7 picks index 0, and a roll of 2.5
			// passes 1 and reaches the running sum 4 at index 2.
			float weightsSum = 0;
			float randomSum	 = 0;

			for(uint i = 0; i < idleEventsProbabilities.Length; ++i)
			{
				if(i != (int)_currIdleEvent.value)
				{
					weightsSum += idleEventsProbabilities[i];
				}
			}
			
			// If every other weight is zero, no event is chosen but true is still returned, so
			// Update_IdleEvents sets _playIdleEvent with _currIdleEvent at int.MaxValue.
			if(weightsSum == 0)
			{
				AnimStateManager.ChangeState( animator, ref _currIdleEvent, (float) int.MaxValue);
				return true;
			}
			
			randomVal = Random.Range(0, weightsSum);

			uint nextEventId = 0;
			weightsSum		 = 0;
			for(uint i = 0; i < idleEventsProbabilities.Length; ++i)
			{
				if(i != (int)_currIdleEvent.value)
				{
					weightsSum += idleEventsProbabilities[i];
					if(randomVal <= weightsSum)
					{
						nextEventId = i;
						break;
					}
				}
			}

			AnimStateManager.ChangeState( animator, ref _currIdleEvent, (float) nextEventId);

			return true;
		}
		
		/// <summary>
		/// The sound plays only for the event that is active now.
		/// </summary>
		void OnIdleEventSound(int eventId)
		{
			if(_playIdleEvent && (int) _currIdleEvent.value == eventId)
			{
				_charSounds.PlayIdleEventSound(eventId);
			}
		}
		
		
		protected void Update_IdleEvents()
		{
			if(_playIdleEvent)
			{
				// An item in use stops the idle event only once the fade in has fully reached 1.0.
				if(IsUsingAnItem() && _applyIdleEvent.value == 1.0f)
				{
					_StopCurrentIdleEvent();
				}
			}
			else
			{
				if(!IsUsingAnItem() && Time.time - _playEventTime > minTimeBetweenIdleEvents )
				{
					if(_PickIdleEvent())
					{
						_playIdleEvent = true;
					}
					else
					{
						// A failed roll moves the next try delay seconds later. Both values shift
						// by the same amount, so the forced pick still comes
						// maxTimeBetweenIdleEvents after the last reset. For example, with max 20
						// and delay 2, after one failure the shifted elapsed time and the window
						// of 18 cross at the same real moment.
						_playEventTime 					+= idleEventProbabilityDelay;
						_currMaxTimeBetweenIdleEvents	-= idleEventProbabilityDelay;
					}
				}
			}
		}
		#endregion
		///////////////////////////////////////////////////////////////////////////////
		// Ends Idle events
		///////////////////////////////////////////////////////////////////////////////
		
		
		
		///////////////////////////////////////////////////////////////////////////////
		// Begins Fall
		///////////////////////////////////////////////////////////////////////////////
		#region Fall


		void GenerateStatesHashCodes_Fall()
		{
			// These hashes are compared with shortNameHash in _IsInLandingAnim and _IsInFallAnim,
			// so this must run before those checks.
			c_state_fall_loop_id	= Animator.StringToHash(c_state_fall_loop);
			c_state_soft_land_id	= Animator.StringToHash(c_state_soft_land);
			c_state_hard_land_id	= Animator.StringToHash(c_state_hard_land);
			c_state_slide_id		= Animator.StringToHash(c_state_slide);
		}


		/// <summary>
		/// The setter keeps _lastFallDistance equal to the distance last assigned here.
		/// </summary>
		public float CurrFallDistance
		{
			set 
			{ 
				_currFallDistance = value;
				_lastFallDistance = value;
			}

			get{return _currFallDistance;}
		}


		/// <summary>
		/// Any of the three flags counts as falling, so a fall that started from movement counts
		/// before the animator flags are set.
		/// </summary>
		public bool IsFalling()
		{
			if(!_falling.value && !_startFall.value && !_startFallFromMovement)
			{
				return false;
			}
			return true;
		}
		
		
		void _InitStateNames_Fall()
		{
			_startFall					= new AnimState<bool>("StartFall", false);
			_falling					= new AnimState<bool>("Falling", false);
			_startLand					= new AnimState<bool>("StartLand", false);
			_landing					= new AnimState<bool>("Landing", false);
			_hardFall					= new AnimState<bool>("HardFall", false);
			_startSlide					= new AnimState<bool>("StartSlide", false);
			_sliding					= new AnimState<bool>("Sliding", false);
		}

		
		void _ResetCharState_Fall()
		{
			_currFallDistance			= 0;
			_lastFallDistance			= 0;
			_fallNoninterruptable		= false;
			_lastDetectedSlope			= 0;
			_lastSlideTime				= 0;
			_prevSlideDistance			= 0;
			// float.MaxValue marks that no fall has started, so Update_NonInterruptable_Fall's
			// elapsed time is negative and still passes its check.
			_fallingStartTime			= float.MaxValue;
			_startFallFromMovement	    = false;
			
			AnimStateManager.ChangeState( animator, ref _startFall, 		false);
			AnimStateManager.ChangeState( animator, ref _falling, 		false);
			AnimStateManager.ChangeState( animator, ref _startLand, 		false);
			AnimStateManager.ChangeState( animator, ref _landing, 			false);
			AnimStateManager.ChangeState( animator, ref _hardFall, 		false);
			AnimStateManager.ChangeState( animator, ref _startSlide, 		false);
			AnimStateManager.ChangeState( animator, ref _sliding, 			false);		

			_currPlatformPrevPos.x = float.MaxValue;
		}

		
		protected virtual bool Update_Fall()
		{
			return _startFall.value || _falling.value || _startFallFromMovement;
		}
		
		
		/// <summary>
		/// While falling from movement, ledges and then jumps are still checked for
		/// _jumpFromFallAllowTime seconds after _fallingStartTime. A ledge grab takes the place of
		/// the jump check. It returns true for as long as any fall flag is set.
		/// </summary>
		protected bool Update_NonInterruptable_Fall()
		{
			if(_startFallFromMovement)
			{
				if(Time.time - _fallingStartTime <= _jumpFromFallAllowTime)
				{
					if(!Update_Ledges()) 
					{
						Update_Jump();
					}
				}
				return true;
			}
			
			if(_startFall.value || _falling.value)
			{
				return true;
			}
			
			return false;
		}
		
		
		protected bool _ResetInterruptedAnimation_Fall()
		{
			// Landing is ended at once, and false is returned in every case.
			_EndLanding();
			
			return false;
		}

		void OnBecomeInterruptable_Fall()
		{
			if(_duringResetAnimator)
			{
				return;
			}


			if(!_falling.value && !_startFall.value && !_startFallFromMovement)
			{
				if(_fallNoninterruptable)
				{
					_fallNoninterruptable = false;

					SetStateAsNoninterruptable(false, "OnBecomeInterruptable_Fall");
				}


				
				// Once the character is not falling, the FALL update is blocked.
				// OnBecomeInterruptable_Fall_Walk lifts the block again.
				_updateBlock |= BLOCK_FUNCTIONS.FALL;
			}
		}
		

		void OnBecomeInterruptable_Fall_Interact()
		{
			if(_duringResetAnimator)
			{
				return;
			}
		}


		void OnBecomeInterruptable_Fall_Walk()
		{
			if(_duringResetAnimator)
			{
				return;
			}

			_updateBlock &= ~BLOCK_FUNCTIONS.FALL;
		}

		
		/// <summary>
		/// Ground marked as a pet floor is rejected. A collider without SurfaceProperties counts as
		/// valid ground.
		/// </summary>
		protected virtual bool _ValidateGround(Collider collider)
		{
			SurfaceProperties properties = SurfaceProperties.GetComponent(collider.gameObject);
			if(properties && properties.petFloor)
			{
				return false;
			}
			
			return true;
		}

		
		protected virtual int _CheckRayGroundTouchLayersMask()
		{
			// Starts from Unity's default raycast layers, then removes the character
			// non-collidable layers and the Player and NPC layers, so characters never count as
			// ground.
			int mask =  Physics.DefaultRaycastLayers & (~Utils.GetCharNonCollidableLayersMask());
			mask &= ~(1 << LayerMask.NameToLayer("Player"));
			mask &= ~(1 << LayerMask.NameToLayer("NPC"));
			return mask;
		}


		/// <summary>
		/// Casts down from tolerance above pos plus bias and returns the first valid collider
		/// within distGround below pos. float.MaxValue as distGround removes the limit, and a
		/// layersMask of 0 means the default mask.
		/// </summary>
		public Collider CheckRayGroundTouch(Vector3 pos, out RaycastHit hitPoint, float distGround, float tolerance = 0.40f, Vector3 bias = default(Vector3), int layersMask = 0)
		{
			Vector3 startPos 	= pos + Vector3.up * tolerance + bias;
			
			Ray ray 			= new Ray(startPos, -Vector3.up);
			
			if(layersMask == 0)
			{
				layersMask = _CheckRayGroundTouchLayersMask();
			}


			float rayCastDist = Mathf.Infinity;
			if(distGround != float.MaxValue)
			{
				rayCastDist = distGround + tolerance;
			}


			bool track = false;
			do
			{
				// With a collision trigger set, only the character's own _colliders are tested,
				// and any hit is returned without ground checks.
				if (collisionTrigger == null)
				{
					hitPoint = Utils.GetIntersectionPointRay(ray, layersMask, true, rayCastDist, false, 0xFF0000);
				}
				else
				{
					hitPoint = Utils.GetIntersectionPointRayColliders(ray, _colliders, false, rayCastDist, false, 0xFF0000);
				}

				// A negative distance is treated as no hit, which ends the loop and returns null.
				if(hitPoint.distance >= 0.0f)
				{
					if(distGround == float.MaxValue || hitPoint.distance <= distGround + tolerance)
					{
						if (collisionTrigger != null)
						{
							return hitPoint.collider;							
						}
						else if(_ValidateGround(hitPoint.collider))
						{
							// A collider is skipped when its parent, grandparent or
							// great-grandparent is this character, so the character's own child
							// colliders are not taken for ground.
							if(hitPoint.collider.transform.parent != transform &&
							   (hitPoint.collider.transform.parent == null || 
							    (hitPoint.collider.transform.parent.parent != transform &&
							    	(hitPoint.collider.transform.parent.parent == null || hitPoint.collider.transform.parent.parent.parent != transform))))
							{
								return hitPoint.collider;
							}
						}
						// A rejected hit moves the ray start just below the hit by
						// c_fallingGroundCheckHeight. Tolerance shrinks by the same amount, so the
						// window distGround + tolerance still ends at the same height below pos.
						float tol = Vector3.Magnitude(startPos - hitPoint.point) + c_fallingGroundCheckHeight;
						startPos -= Vector3.up * tol;
						ray = new Ray(startPos, -Vector3.up);
						tolerance -= tol;
						continue;
					}
				}
				track = true;
				break;
			}while(!track);
			
			return null;
		}


		/// <summary>
		/// Probes the centre first, then behind and then ahead along the facing direction, each
		/// offset by character width times groundCheckHorizDistFactor. hitPoint keeps the result of
		/// the last probe that ran.
		/// </summary>
		protected bool _CheckCapsuleGroundTouch(Vector3 centerPos, out RaycastHit hitPoint, float checkDistance, float aboveTolerance)
		{
			Collider col = CheckRayGroundTouch(centerPos, out hitPoint, checkDistance, aboveTolerance);

			Vector3 side = GetCharOrientation() * Vector3.forward;
			if(!col)
			{
				float dist = GetCharWidth() * groundCheckHorizDistFactor;
				col = CheckRayGroundTouch(centerPos, out hitPoint, checkDistance, aboveTolerance, -side * dist);

				if(!col)
				{
					col = CheckRayGroundTouch(centerPos, out hitPoint, checkDistance, aboveTolerance, side * dist);
					if(!col)
					{
						return false;
					}
				}
			}
			
			return true;
		}


		public event OnLandEvent OnLandEventHandler;

		protected virtual void _OnLand()
		{
			if(OnLandEventHandler != null)
			{
				// The surface is null when the last ground probe found nothing, which shows as a
				// negative distance.
				Collider currLandSurface = _lastGroundTouch.distance >= 0 ? _lastGroundTouch.collider : null;

				OnLandEventHandler(currLandSurface);
			}

			_currPlatformPrevPos.x = float.MaxValue;
		}


		
		/// <summary>
		/// Only acts while standing, not landing, falling or sliding. It limits how far groundPosY
		/// moves from the current height in one frame. For example, with stepUpSpeed_Walk 2 and
		/// deltaTime 0.02 the step is 0.04, so ground 0.1 above moves the character up only 0.04.
		/// </summary>
		protected void _AdjustToFloor(ref float groundPosY)
		{
			if(!_startLand.value && !_landing.value && !_falling.value && !IsSliding())
			{
				Transform moveTr 		= _lastGroundTouch.transform;
				// The cached platform properties are used unless the surface just touched is a
				// different transform.
				SurfaceProperties props = _currPlatformProperties;
				if(_currPlatform != moveTr && moveTr)
				{
					props = SurfaceProperties.GetComponent(moveTr.gameObject);
				}
				// Surfaces with floorSnap are left at the exact height of the hit.
				if(props && props.floorSnap)
				{
					return;
				}


				float deltaY = groundPosY - _charPos.y;
				// A height gap larger than _snapToGroundThreshold is left unchanged.
				if(Mathf.Abs(deltaY) > _snapToGroundThreshold)
				{
					return;
				}
				
				float speed;
				
				// A movement speed value above 1 uses the run step rate. Any other value uses the
				// walk rate.
				if (_movementSpeed.value > 1.0f)
				{
					speed = stepUpSpeed_Run * Time.deltaTime;
				}
				else
				{
					speed = stepUpSpeed_Walk * Time.deltaTime;
				}
				
				if (Mathf.Abs(deltaY) > speed)
				{
					if (deltaY > 0)
					{
						groundPosY = _charPos.y + speed;
					}
					else
					{
						groundPosY = _charPos.y - speed;
					}
				}
				
			}
		}


		public void MoveToGround(float checkDistance, float aboveTolerance)
		{
			if (_CheckGroundTouch(checkDistance, aboveTolerance, true, false))
			{
				
			}
		}


		protected bool _CheckGroundTouch(float checkDistance)
		{
			return _CheckGroundTouch(checkDistance, 1.0f, true);
		}

		/// <summary>
		/// Fills _lastGroundTouch from the capsule probe. With stickToGround the character is moved
		/// onto the hit height, gradually when gradualStickToGround is set. The grounder IK is
		/// turned on only when both side probes also land on its layers.
		/// </summary>
		protected virtual bool _CheckGroundTouch(float checkDistance, float aboveTolerance, bool stickToGround, bool gradualStickToGround = true)
		{
			if(!_CheckCapsuleGroundTouch(_charPos, out _lastGroundTouch, checkDistance, aboveTolerance))
			{
				if(_groundTouchGizmo)
				{
					_groundTouchGizmo.SetActive(false);
				}
				return false;
			}
			
			
			if(stickToGround)
			{
				Vector3 targetPos 	= _charPos;
				targetPos.y 		= _lastGroundTouch.point.y;
				
				if(gradualStickToGround)
				{
					_AdjustToFloor(ref targetPos.y);
				}

				_MoveCharacter(targetPos);
	
	
				
				Vector3 side = GetCharOrientation() * Vector3.forward;
				// The side probes are 0.25 units from the centre along the facing direction.
				float dist = 0.25f;
				if(_grounderIK)
				{
					// Mathf.Pow(2, layer) is the layer's bit, for example 256 for layer 8. That
					// bit is tested against the grounder solver's layer mask.
					if(((int) Mathf.Pow(2, _lastGroundTouch.collider.gameObject.layer) & ((RootMotion.FinalIK.Grounder)_grounderIK).solver.layers.value) == 0)
					{
						_TempDisableGrounderIK();
					}
					else
					{
						RaycastHit hitPoint;
						Collider col = CheckRayGroundTouch(_charPos, out hitPoint, checkDistance, aboveTolerance, side * dist);
						
						if(col == null || ((int) Mathf.Pow(2, col.gameObject.layer) & ((RootMotion.FinalIK.Grounder)_grounderIK).solver.layers.value) == 0)
						{
							_TempDisableGrounderIK();
						}
						else
						{
							col = CheckRayGroundTouch(_charPos, out hitPoint, checkDistance, aboveTolerance, -side * dist);
							
							if(col == null || ((int) Mathf.Pow(2, col.gameObject.layer) & ((RootMotion.FinalIK.Grounder)_grounderIK).solver.layers.value) == 0)
							{
								_TempDisableGrounderIK();
							}
							else
							{
								_TempDisableGrounderIK(false);
							}
						}
					}
				}
			}
			
			return true;
		}


		
		protected bool _CheckCollisionEvents_Fall_CheckGroundTouch(float distGround = 0.01f, float aboveTolerance = 1.0f)
		{
			// The aboveTolerance argument is not passed on; the probe always uses a tolerance of
			// 1.0. A hit also makes the touched collider the current platform.
			bool touch = _CheckGroundTouch(distGround, 1.0f, true);
			
			if(touch)
			{
				_SetCurrentPlatform(_lastGroundTouch);
				
				return true;
			}
			
			return false;
		}

		
		protected bool _IsInLandingAnim()
		{
			if(animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_soft_land_id || 
			   animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_hard_land_id)
			{
				return true;
			}
			return false;
		}
		
		protected bool _IsInFallAnim()
		{
			if(animator.GetCurrentAnimatorStateInfo(0).shortNameHash == c_state_fall_loop_id)
			{
				return true;
			}
			return false;
		}
		
		protected bool IsLanding()
		{
			return _IsInLandingAnim() || _startLand.value || _landing.value;
		}
		

		/// <summary>
		/// Returns false only when nothing about a fall or landing is active. Otherwise it returns
		/// true, whether or not a landing was found this call.
		/// </summary>
		protected virtual bool _CheckCollisionEvents_Fall()
		{
			bool landing	= IsLanding();
			bool inFallAnim	= _IsInFallAnim();
			if(!inFallAnim && !landing && !_falling.value && !_startFall.value && !_startFallFromMovement)
			{
				return false;
			}
			
			
			bool didLand = false;
			if(landing)
			{
				didLand = true;
			}
			
			// A wall hit cancels the horizontal part of the fall movement. If the character was
			// already landing, the check stops here.
			if(_CheckCollisionEvents_Wall(didLand, false, true))
			{
				_fallStartMovement.x = 0;
				_fallStartMovement.z = 0;
				if(didLand)
				{
					return true;
				}
			}
			
			// float.MaxValue means no wall collider from a jump. Otherwise ledge grabs wait
			// wallJumpCollisionCanGrabDuration after that collision.
			if(_wallColliderFromJumpTime == float.MaxValue || Time.fixedTime - _wallColliderFromJumpTime >= wallJumpCollisionCanGrabDuration)
			{
				if(_CheckCollisionEvents_Ledges())
					return true;
			}
			
			bool sliding = _startSlide.value || _sliding.value || IsInSlideAnim();
			
			// Ground is probed only when not already landing or sliding. Touching ground switches
			// the falling flags to startLand, ends a fall from movement and resets its path,
			// raises the land event, clears crouch and checks fall damage.
			if(!landing && !sliding && _CheckCollisionEvents_Fall_CheckGroundTouch(c_fallingGroundCheckHeight, 1.0f))
			{
				AnimStateManager.ChangeState( animator, ref _falling, 			false);
				AnimStateManager.ChangeState( animator, ref _startFall, 			false);
				AnimStateManager.ChangeState( animator, ref _startLand, 			true);

				if(_currPlatformProperties)
				{
					// The slope is measured only when a platform with SurfaceProperties is set.
					_lastDetectedSlope		= OnAnimatorMove_DetectSlope();
				}

				if(_startFallFromMovement)
				{
					_startFallFromMovement = false;
					_ResetFallingTrajectory();
				}

				_OnLand();

				AnimStateManager.ChangeState(animator, ref _crouch, false);
				
				_CheckDeathByFall();
			}
			
			return true;
		}
		
		
		#endregion
		///////////////////////////////////////////////////////////////////////////////
		// Ends Fall
		///////////////////////////////////////////////////////////////////////////////
	}
}
