/*
 * Runs interactions reported by an InteractionTrigger. _Init subscribes to the trigger's enter,
 * exit, start and end events, removing each handler first so that a repeated init does not
 * double-subscribe. Enter and exit publish the character and fire In or Out. A start event stores
 * the first character and calls OnStart, which swaps the animator controller through the base
 * class and hooks the animation callbacks. Loop completion, a released hold, the Stop input or the
 * character's death all lead to EndInteraction. EndInteraction fires Interrupt if the interaction
 * is incomplete, then End, and plays Exit on the target. The trigger's end event also calls
 * OnFinish, which unhooks the handlers, restores the controller and fires Finished.
 */
using BlackTheFall;
using UnityEngine;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Interaction", "Interact", "0.85 0.85 0.2")]
	public partial class InteractionNode : BaseInteractNode
	{
		[InputCommandPort("Enable", "OnEnableTrigger")]
		CommandPort enable;
		[InputCommandPort("Disable", "OnDisableTrigger")]
		CommandPort disable;
		[InputCommandPort("Stop", "OnStopInteract")]
		CommandPort stop;

		[OutputCommandPort("Begin")]
		CommandPort begin;
		[OutputCommandPort("Start")]
		CommandPort start;
		[OutputCommandPort("End")]
		CommandPort end;
		[OutputCommandPort("Interrupt")]
		CommandPort interrupt;
		[OutputCommandPort("Finished")]
		CommandPort finished;
		[OutputCommandPort("Reset")]
		CommandPort reset;
		[OutputCommandPort("Loop")]
		CommandPort loop;
		[OutputCommandPort("Event")]
		CommandPort clipEvent;

		[OutputCommandPort("In")]
		CommandPort characterIn;
		[OutputCommandPort("Out")]
		CommandPort characterOut;
		[OutputDataPort("Character", "")]
		GameObjectPort character;

		public InteractionTrigger trigger;
		public Animator targetAnimator;
		/// <summary>
		/// _Init overwrites this with holdKey, so the inspector value is replaced.
		/// </summary>
		public bool continuous;
		public bool holdKey;
		public bool noReset;
		public string eventName;
		public int animationLoopCount = 1;
		/// <summary>
		/// When true, an aborted stop clears Interact. Otherwise, and for every non-aborted stop,
		/// GotoInteraction is cleared instead.
		/// </summary>
		public bool canAbort = true;

		protected int _loopCounter;
		protected bool _interacting;
		protected bool _completed;
		protected bool _failed;
		/// <summary>
		/// Makes Exit play at most once per interaction. It is reset in SetupInteractionSequence.
		/// </summary>
		protected bool _exitAnim;
		private bool _enabled;
		/// <summary>
		/// Guards EndInteraction so End fires once per interaction, even when loop completion is
		/// followed by the trigger's end event.
		/// </summary>
		private bool _ended;
		
		/// <summary>
		/// The handlers are removed before base._Reset clears _playerController, because after that
		/// they could no longer be reached.
		/// </summary>
		protected override void _Reset()
		{
			if(_playerController)
			{
				_playerController.ExternalAnimationEventHandler -= new CommonCharController.ExternalAnimationEvent(OnClipEvent);
				_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler -= new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
				_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler -= new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
			}
			base._Reset();
			_interacting = false;
			_completed = false;
			_failed = false;
			_loopCounter = 0;
			_enabled = true;
			_ended = false;
			trigger.ResetSite();
		}

		protected override void _Init()
		{
			base._Init();
			if(trigger==null)
			{
				NodeError("InteractionNode does not have an InteractionTrigger assigned!");
			}
			trigger.OnCharacterEnterEvent -= new BlackTheFall.InteractionTrigger.OnCharacterEnter(OnCharEnterTrigger);
			trigger.OnCharacterEnterEvent += new BlackTheFall.InteractionTrigger.OnCharacterEnter(OnCharEnterTrigger);
			trigger.OnCharacterExitEvent -= new BlackTheFall.InteractionTrigger.OnCharacterExit(OnCharExitTrigger);
			trigger.OnCharacterExitEvent += new BlackTheFall.InteractionTrigger.OnCharacterExit(OnCharExitTrigger);
			trigger.OnStartInteractEvent -= new BlackTheFall.InteractionTrigger.OnStartInteract(OnInteractStartTrigger);
			trigger.OnStartInteractEvent += new BlackTheFall.InteractionTrigger.OnStartInteract(OnInteractStartTrigger);
			trigger.OnEndInteractEvent -= new BlackTheFall.InteractionTrigger.OnEndInteract(OnInteractEndTrigger);
			trigger.OnEndInteractEvent += new BlackTheFall.InteractionTrigger.OnEndInteract(OnInteractEndTrigger);
			continuous = holdKey;
		}

		void OnEnableTrigger()
		{
			trigger.activeInteraction = true;
		}
		void OnDisableTrigger()
		{
			trigger.activeInteraction = false;
		}
		/// <summary>
		/// A Stop command always takes the non-aborted path, so it clears GotoInteraction.
		/// </summary>
		void OnStopInteract()
		{
			if(_playerController!=null)
			{
				_StopInteraction(false);
			}
		}

	void OnCharEnterTrigger(CommonCharController controller)
	{
		if(controller)
		{ 
			character.Value = controller.gameObject;
			characterIn.Activate();
		}
	}
	
	void OnCharExitTrigger(CommonCharController controller)
	{
		if(controller)
		{
			character.Value = controller.gameObject;
			characterOut.Activate();
		}
	}
	
		/// <summary>
		/// OnStart runs even when a second character is ignored, and it reuses the stored
		/// controller. If nothing is stored, OnStart stops at its null check.
		/// </summary>
		private void OnInteractStartTrigger(CommonCharController controller)
		{
			if (controller != null)
			{
				if (_player != null)
				{
					return;
				}
				_player = controller.gameObject;
				
				_playerController = controller;
				_playerAnimatorController = _playerController.animator.runtimeAnimatorController;
				_ended = false;
			}
			OnStart();
		}

		/// <summary>
		/// Publishes the character, fires Interrupt only if the loop count was not reached, then
		/// fires End. It also plays the target's Exit once.
		/// </summary>
		private void EndInteraction()
		{
			if(!_ended)
			{
				if(_playerController != null)
				{
					character.Value = _playerController.gameObject;
				}
				if(!_completed)
				{
					interrupt.Activate();
				}
				end.Activate();
				_ended = true;
				_interacting = false;
				if (!noReset)
				{
					_loopCounter = 0;
				}
				
				if(!_exitAnim && targetAnimator != null)
				{
					targetAnimator.speed = 1f;
					targetAnimator.Play("Exit");
					_exitAnim = true;
				}
			}
		}
		


		/// <summary>
		/// EndInteraction has no effect here if the interaction already ended, so only the
		/// finishing steps run.
		/// </summary>
		private void OnInteractEndTrigger(CommonCharController controller)
		{
			EndInteraction();
			OnFinish();
		}


		void OnClipEvent(string param)
		{
			if(eventName!=string.Empty)
			{
				if(param==eventName)
				{
					clipEvent.Activate();
				}
			}
		}

		protected override void SetupInteractionSequence()
		{
			base.SetupInteractionSequence();
			
			_playerController.ExternalAnimationEventHandler += new CommonCharController.ExternalAnimationEvent(OnClipEvent);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler += new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler += new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
			 _loopCounter = 0;
			_completed = false;
			_ended = false;
			_interacting = true;

			_playerController.InteractLoop = true;
			_exitAnim = false;
		}

		/// <summary>
		/// Sets END so that the next Update unhooks the handlers through InteractionEnd.
		/// </summary>
		private void _StopInteraction(bool aborted)
		{
			if (aborted && canAbort)
			{
				_playerController.Interact = false;
			}
			else
			{
				_playerController.GotoInteraction = false;
			}
			if (_enabled)
			{
				EndInteraction();
			}

			_state = E_INTERACTION_STATES.END;
		}

		protected override void InteractionRunning()
		{
			if(_playerAnimatorController ==null)
			{
				return;
			}
			if(_playerController.IsDead())
			{
				_UnhookHandlers();
				_StopInteraction(true);
				_playerController = null;
				_playerAnimatorController = null;
				_player = null;
				_state = E_INTERACTION_STATES.IDLE;
			}
			else
			{
				// HasAbortedInteraction chooses the path. Example: with canAbort true, an abort
				// clears Interact; otherwise GotoInteraction is cleared.
				if(continuous && !_playerController.IsUsingInteraction() && _interacting && !_completed && !_failed)
				{
					_StopInteraction(_playerController.HasAbortedInteraction());
				}	
			}
		}
		
		/// <summary>
		/// Removing a delegate that is not subscribed does nothing, so calling this from both
		/// InteractionEnd and OnFinish has no effect the second time.
		/// </summary>
		protected void _UnhookHandlers()
		{
			if(_playerController)
			{
				_playerController.ExternalAnimationEventHandler -= new CommonCharController.ExternalAnimationEvent(OnClipEvent);
				CharAnimBehaviour _behaviour = _playerController.animator.GetBehaviour<CharAnimBehaviour>();
				if(_behaviour != null)
				{
					_behaviour.AnimEnterEventHandler -= new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
					_behaviour.AnimExitEventHandler -= new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
				}
				else
				{
					Debug.LogError("Could not get interacting character animator behaviour");
				}
			}
		}
		
		protected override void InteractionEnd()
		{
			_UnhookHandlers();
			base.InteractionEnd();
		}
		
		/// <summary>
		/// Handlers are removed before base.OnFinish drops the controller reference.
		/// </summary>
		protected override void OnFinish()
		{
			_UnhookHandlers();
			base.OnFinish();
			finished.Activate();
		}
		
		/// <summary>
		/// With animationLoopCount 2, the second loop exit sets _completed, so EndInteraction skips
		/// Interrupt. A count of 0 never completes.
		/// </summary>
		void ManipulateStateEnd(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			if(stateInfo.shortNameHash == _interactStartID && _interacting)
			{
				character.Value = _playerController.gameObject;
				start.Activate();
			}
			if(stateInfo.shortNameHash == _interactLoopID)
			{
				if(_interacting)
				{
					character.Value = _playerController.gameObject;
					loop.Activate();
				}
				_loopCounter++;
				if(animationLoopCount!=0 && _loopCounter>=animationLoopCount )
				{
					_completed = true;
					if(_enabled)
					{
						EndInteraction();
					}
					_state = E_INTERACTION_STATES.END;
				}
			}
		}
	}
}
