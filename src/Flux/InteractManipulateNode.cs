/*
 * Runs a manipulate interaction for a character supplied on the Character data port. OnChar stores
 * the first character it receives, which must be tagged Player or NPC, together with its
 * controller. Activate then calls OnStart, which swaps the animator controller through the base
 * class and subscribes to the character's animation events and animator enter and exit callbacks.
 * Those callbacks play Start, Loop and Fail on an optional target animator and fire the Start,
 * Loop, End and Event outputs. The interaction ends when the loop count is reached or when a held
 * interaction is released. Handlers are removed in InteractionEnd or when the character dies, and
 * the Finish input restores the controller.
 */
using UnityEngine;
using System;
using BlackTheFall;

namespace Flux
{
[AddComponentMenu("")]
[NodeDescription("Manipulate", "Interact", "0.85 0.85 0.2")]
public class InteractManipulateNode : BaseInteractNode
{	
	[InputCommandPort("Activate", "OnStart")]
	CommandPort activate;
	/// <summary>
	/// When false, End is never fired, and reaching the start state sets _failed so that the exit
	/// plays Fail on the target.
	/// </summary>
	[InputDataPort("Enable", "")]
	DataPort<bool> enabled;
	
	[OutputCommandPort("Start")]
	CommandPort start;
	[OutputCommandPort("End")]
	CommandPort end;
	[OutputCommandPort("Reset")]
	CommandPort reset;
	[OutputCommandPort("Loop")]
	CommandPort loop;
	[OutputCommandPort("Event")]
	CommandPort clipEvent;
	
	[InputDataPort("Character", "OnChar")]
	GameObjectPort character;
	
	[InputCommandPort("Finish", "OnFinish")]
	CommandPort finish;
	
	public Animator targetAnimator;
	/// <summary>
	/// With holdKey set, the interaction stops as soon as the character stops using it. Only
	/// without holdKey does reaching the exit state fire End.
	/// </summary>
	public bool holdKey;
	/// <summary>
	/// If true, _loopCounter survives a stopped interaction and keeps counting toward
	/// animationLoopCount.
	/// </summary>
	public bool noReset;
	/// <summary>
	/// This name is compared with animation event strings. When it is empty, the Event output never
	/// fires.
	/// </summary>
	public string eventName;
	public int animationLoopCount = 1;
	
	protected int _loopCounter;
	protected bool _interacting;
	protected bool _completed;
	protected bool _failed;
	
	protected override void _Reset()
	{
		base._Reset();
		_interacting = false;
		_completed = false;
		_failed = false;
		_loopCounter = 0;
		enabled.Value = true;
	}
	
	/// <summary>
	/// While a character is already engaged, a new value is ignored.
	/// </summary>
	void OnChar()
	{
		if(character.Value)
		{
			if(_player!=null)
			{
				return;
			}
			_player = character.Value;

			if (_player.tag != "Player" && _player.tag != "NPC") {
				throw new Exception ("Invalid parameter sent to the Manipulate interact node. Should be either Player or NPC!");
			}

			_playerController = _player.GetComponent<CommonCharController>();
			
			_playerAnimatorController = _playerController.animator.runtimeAnimatorController;
		}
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
	
	/// <summary>
	/// Each call adds one subscription per handler. These are removed in InteractionEnd or in the
	/// death branch of InteractionRunning. InteractLoop is set here, and a non-hold loop clears it
	/// on entering the loop state.
	/// </summary>
	protected override void SetupInteractionSequence()
	{
		base.SetupInteractionSequence();
		
			_playerController.ExternalAnimationEventHandler += new CommonCharController.ExternalAnimationEvent(OnClipEvent);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler += new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler += new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
			 _loopCounter = 0;
			_completed = false;
			_interacting = true;
			_playerController.InteractLoop = true;
	}
	
	/// <summary>
	/// Setting END makes the next Update run InteractionEnd, which unhooks the handlers.
	/// </summary>
	void _StopInteraction()
	{
		_interacting = false;
		_playerController.GotoInteraction = false;
		if(!noReset)
		{
			_loopCounter = 0;
		}
		if(enabled.Value)
		{
			end.Activate();
		}
		
		_state = E_INTERACTION_STATES.END;
	}

	protected override void InteractionRunning()
	{
		if(_playerAnimatorController ==null)
		{
			return;
		}
		// A dead character's handlers are removed here and the interaction stopped, then the
		// state is forced to IDLE, which overrides the END set by _StopInteraction, so
		// InteractionEnd does not run.
		if(_playerController.IsDead())
		{
			_playerController.ExternalAnimationEventHandler -= new CommonCharController.ExternalAnimationEvent(OnClipEvent);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler -= new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
			_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler -= new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
			_StopInteraction();
			_playerController = null;
			_playerAnimatorController = null;
			_player = null;
			_state = E_INTERACTION_STATES.IDLE;
		}
		else
		{
			// The flag checks stop a release after completion or failure from firing End a second
			// time.
			if(holdKey && !_playerController.IsUsingInteraction() && _interacting && !_completed && !_failed)
			{
				_StopInteraction();
			}	
		}
	}
	
	/// <summary>
	/// Removing with new delegate instances works because delegates compare equal when their target
	/// and method match.
	/// </summary>
	protected override void InteractionEnd()
	{
		_playerController.ExternalAnimationEventHandler -= new CommonCharController.ExternalAnimationEvent(OnClipEvent);
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimEnterEventHandler -= new CharAnimBehaviour.AnimEnterEvent(ManipulateStateStart);
		_playerController.animator.GetBehaviour<CharAnimBehaviour>().AnimExitEventHandler -= new CharAnimBehaviour.AnimExitEvent(ManipulateStateEnd);
		base.InteractionEnd();
	}
	
	/// <summary>
	/// Dispatches on the entered state's hash. In the start state, the hold check runs first, so a
	/// released key clears _interacting before the target's Start would play.
	/// </summary>
	void ManipulateStateStart(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if(stateInfo.shortNameHash == _interactStartID)
		{
			if(holdKey && !_playerController.IsUsingInteraction())
			{
				_StopInteraction();
			}
			if(_interacting)
			{
				if(targetAnimator!=null)
				{
					targetAnimator.speed = 1f;
					targetAnimator.Play("Start");
				}
			}
			if(!enabled.Value)
			{
				_failed = true;
			}
		}
		// Entering either exit state freezes the target animator. A failed interaction then
		// replays Fail at normal speed.
		if(stateInfo.shortNameHash == _interactExitID || stateInfo.shortNameHash == _interactExitWithTurnID)
		{
			_playerController.GotoInteraction = false;
			if(targetAnimator != null)
			{
				targetAnimator.speed = 0f;
				targetAnimator.StopPlayback();
			}
			if(!holdKey && enabled.Value)
			{
				_completed = true;
				end.Activate();
			}
			if(_failed)
			{
				if(targetAnimator != null)
				{
					targetAnimator.speed = 1f;
					targetAnimator.Play("Fail");
				}
			}
		}
		// Each loop entry restarts the target's Loop from time 0, keeping it in step with the
		// character's loop.
		if(stateInfo.shortNameHash == _interactLoopID && _interacting)
		{
			if(targetAnimator != null)
			{
				targetAnimator.Play("Loop", 0, 0f);
			}
			if(!holdKey)
			{
				_playerController.InteractLoop = false;
			}
		}
	}
	/// <summary>
	/// Fires Start when the start state exits and Loop when each loop pass exits. It also counts
	/// completed loops toward animationLoopCount.
	/// </summary>
	void ManipulateStateEnd(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if(stateInfo.shortNameHash == _interactStartID && _interacting)
		{
			start.Activate();
		}
		if(stateInfo.shortNameHash == _interactLoopID)
		{
			if(_interacting)
			{
				loop.Activate();
			}
			_loopCounter++;
			// animationLoopCount of 0 loops forever; with 1 the first completed loop ends the
			// interaction. The count keeps rising after that, but End fires only once per
			// interaction.
			if(animationLoopCount!=0 && _loopCounter>=animationLoopCount && !_completed)
			{
				_completed = true;
				_playerController.GotoInteraction = false;
				if(enabled.Value)
				{
					end.Activate();
				}
			}
		}
	}
}
}
