/*
 * Drives a character through an interaction by replacing its animator controller with an override
 * controller filled with interaction clips, then stepping a small state machine from Update. A
 * subclass must first store the character and its controller; OnStart then calls
 * SetupInteractionSequence, which builds the override controller and sets the state to START.
 * Update runs InteractionStart once and then InteractionRunning every frame until a subclass sets
 * END, at which point InteractionEnd runs once and the state returns to IDLE. OnFinish puts the
 * character's controller back, unless the character is dead, and clears the stored character
 * references. Subclasses add their behaviour by overriding the three Interaction hooks.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	public class BaseInteractNode : Node
	{
		/// <summary>
		/// Update acts only on START, RUNNING and END, so the IDLE and WAITING states leave the
		/// node inactive.
		/// </summary>
		protected enum E_INTERACTION_STATES
		{
			IDLE,
			START,
			RUNNING,
			END,
			WAITING
		};

		/// <summary>
		/// These single clips are used only when the matching clip set is unassigned. The plain
		/// clips are for a BlackController character and the Worker clips are for any other
		/// character.
		/// </summary>
		public AnimationClip startClip;
		public AnimationClip loopClip;
		public AnimationClip exitClip;
		
		public AnimationClip startClipWorker;
		public AnimationClip loopClipWorker;
		public AnimationClip exitClipWorker;
		
		/// <summary>
		/// When assigned, a clip set takes priority over the single clips above.
		/// </summary>
		public InteractClipSet playerClipSet;
		public InteractClipSet npcClipSet;
		
		/// <summary>
		/// Subclasses set these when a character begins interacting. Subclasses treat a non-null
		/// _player as busy and ignore a second character.
		/// </summary>
		protected GameObject _player;
		protected CommonCharController _playerController;
		protected RuntimeAnimatorController _playerAnimatorController;
		
		/// <summary>
		/// These are hashes of animator state names, computed in _Init. Subclasses compare them
		/// with AnimatorStateInfo.shortNameHash to tell which interaction state was entered or
		/// exited.
		/// </summary>
		protected int _interactStartID;
		protected int _interactLoopID;
		protected int _interactExitID;
		protected int _interactExitWithTurnID;
		
		protected E_INTERACTION_STATES _state;
		protected bool _cancelled;
		
		/// <summary>
		/// Clears the references without restoring the character's animator controller. OnFinish is
		/// the method that restores it.
		/// </summary>
		protected override void _Reset()
		{
			_cancelled = false;
			_playerController = null;
			_playerAnimatorController = null;
			_player = null;
			
			_state = E_INTERACTION_STATES.IDLE;
		}

		protected override void _Init()
		{
			_state = E_INTERACTION_STATES.IDLE;
			
			_interactStartID = Animator.StringToHash("InteractStart");
			_interactLoopID = Animator.StringToHash("InteractLoop");
			_interactExitID = Animator.StringToHash("InteractExit");
			_interactExitWithTurnID = Animator.StringToHash("InteractExitWithTurn");
		}

		/// <summary>
		/// Does nothing until a subclass has stored the character controller, so the order is:
		/// store the character, then start.
		/// </summary>
		protected void OnStart()
		{
			if(!_playerController)
			{
				return;
			}
			_state = E_INTERACTION_STATES.IDLE;
			SetupInteractionSequence();
		}
		
		/// <summary>
		/// A dead character keeps the interaction controller, but the node still drops its
		/// references and goes idle.
		/// </summary>
		protected virtual void OnFinish()
		{
			if(_playerController && !_playerController.IsDead())
			{
				_playerController.RestoreAnimatorController();
			}
			_playerController = null;
			_playerAnimatorController = null;
			_player = null;
			_state = E_INTERACTION_STATES.IDLE;
		}
		
		/// <summary>
		/// START moves to RUNNING in the same frame. An END set from inside InteractionRunning or
		/// from an animator callback therefore runs InteractionEnd on the next frame.
		/// </summary>
		void Update()
		{
			switch(_state)
			{
			case E_INTERACTION_STATES.START:
				InteractionStart();
				_state = E_INTERACTION_STATES.RUNNING;
				break;
			case E_INTERACTION_STATES.RUNNING:
				InteractionRunning();
				break;
			case E_INTERACTION_STATES.END:
				InteractionEnd();
				_state = E_INTERACTION_STATES.IDLE;
				break;
			}
		}
		
		/// <summary>
		/// The start slot follows ForwardFacingStartInteract, while the loop, exit and turn-exit
		/// slots follow ForwardFacingLoopInteract. Each slot first gets the default clip, even if
		/// it is null, and then gets the far or past variant only if that variant exists. Example:
		/// a forward-facing FAR start with no farForwardStart keeps forwardStart.
		/// </summary>
		protected void _SetupInteractionClipSet(AnimatorOverrideController interactOverrideController, InteractClipSet clipSet)
		{
			if (_playerController.ForwardFacingStartInteract)
			{
				interactOverrideController["start_char_interact"] = clipSet.forwardStart;
				if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.FAR)
				{
					if (clipSet.farForwardStart)
					{
						interactOverrideController["start_char_interact"] = clipSet.farForwardStart;
					}
				}
				else if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.PAST)
				{
					if (clipSet.pastForwardStart)
					{
						interactOverrideController["start_char_interact"] = clipSet.pastForwardStart;
					}
				}
			}
			else
			{
				interactOverrideController["start_char_interact"] = clipSet.backwardStart;
				if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.FAR)
				{
					if (clipSet.farBackwardStart)
					{
						interactOverrideController["start_char_interact"] = clipSet.farBackwardStart;
					}
				}
				else if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.PAST)
				{
					if (clipSet.pastBackwardStart)
					{
						interactOverrideController["start_char_interact"] = clipSet.pastBackwardStart;
					}
				}
			}
				
			// Loop and exit use their own facing flag, so a start clip and a loop clip can face
			// different ways.
			if (_playerController.ForwardFacingLoopInteract)
			{
				interactOverrideController["loop_char_interact"] = clipSet.forwardLoop;
				interactOverrideController["exit_char_interact"] = clipSet.forwardExit;
				interactOverrideController["exit_char_interact_turn"] = clipSet.forwardTurnExit;
				
				if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.FAR)
				{
					if (clipSet.farForwardLoop)
					{
						interactOverrideController["loop_char_interact"] = clipSet.farForwardLoop;
					}
					
					if (clipSet.farForwardExit)
					{
						interactOverrideController["exit_char_interact"] = clipSet.farForwardExit;
					}
					
					if (clipSet.farForwardTurnExit)
					{
						interactOverrideController["exit_char_interact_turn"] = clipSet.farForwardTurnExit;
					}
				}
				else if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.PAST)
				{
					if (clipSet.pastForwardLoop)
					{
						interactOverrideController["loop_char_interact"] = clipSet.pastForwardLoop;
					}
					
					if (clipSet.pastForwardExit)
					{
						interactOverrideController["exit_char_interact"] = clipSet.pastForwardExit;
					}
					
					if (clipSet.pastForwardTurnExit)
					{
						interactOverrideController["exit_char_interact_turn"] = clipSet.pastForwardTurnExit;
					}
				}
			}
			else
			{
				interactOverrideController["loop_char_interact"] = clipSet.backwardLoop;
				interactOverrideController["exit_char_interact"] = clipSet.backwardExit;
				interactOverrideController["exit_char_interact_turn"] = clipSet.backwardTurnExit;
				
				if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.FAR)
				{
					if (clipSet.farBackwardLoop)
					{
						interactOverrideController["loop_char_interact"] = clipSet.farBackwardLoop;
					}
					
					if (clipSet.farBackwardExit)
					{
						interactOverrideController["exit_char_interact"] = clipSet.farBackwardExit;
					}
					
					if (clipSet.farBackwardTurnExit)
					{
						interactOverrideController["exit_char_interact_turn"] = clipSet.farBackwardTurnExit;
					}
				}
				else if (_playerController.InteractingDistance == CommonCharController.INTERACTING_DISTANCE.PAST)
				{
					if (clipSet.pastBackwardLoop)
					{
						interactOverrideController["loop_char_interact"] = clipSet.pastBackwardLoop;
					}
					
					if (clipSet.pastBackwardExit)
					{
						interactOverrideController["exit_char_interact"] = clipSet.pastBackwardExit;
					}
					
					if (clipSet.pastBackwardTurnExit)
					{
						interactOverrideController["exit_char_interact_turn"] = clipSet.pastBackwardTurnExit;
					}
				}
			}
		}
		
		/// <summary>
		/// An existing override controller is not layered over. The new override is based on the
		/// character's DefaultAnimatorController, and a plain controller is used directly.
		/// </summary>
		protected virtual void SetupInteractionSequence()
		{
			_playerController.Interact = true;
			
			AnimatorOverrideController interactOverrideController = new AnimatorOverrideController();
			AnimatorOverrideController currentOverrideController = _playerAnimatorController as AnimatorOverrideController;
			if(currentOverrideController)
			{
				interactOverrideController.runtimeAnimatorController = _playerController.DefaultAnimatorController;
			}
			else
			{
				interactOverrideController.runtimeAnimatorController = _playerAnimatorController;
			}
			
			// The controller swap happens between StoreAnimatorState and RestoreAnimatorState.
			_playerController.StoreAnimatorState();
			
			// This is an exact type comparison, so a type derived from BlackController takes the
			// npc branch.
			if(_playerController.GetType() == typeof(BlackController))
			{
				if (playerClipSet)
				{
					_SetupInteractionClipSet(interactOverrideController, playerClipSet);
				}
				else
				{
					if(startClip)
					{
						interactOverrideController["start_char_interact"] = startClip;
					}
					if(loopClip)
					{
						interactOverrideController["loop_char_interact"] = loopClip;
					}
					// With no clip set, one exit clip fills both the plain exit slot and the
					// turn-exit slot.
					if(exitClip)
					{
						interactOverrideController["exit_char_interact"] = exitClip;
						interactOverrideController["exit_char_interact_turn"] = exitClip;
					}
				}
			}
			else
			{
				if (npcClipSet)
				{
					_SetupInteractionClipSet(interactOverrideController, npcClipSet);
				}
				else
				{
					if(startClipWorker)
					{
						interactOverrideController["start_char_interact"] = startClipWorker;
					}
					if(loopClipWorker)
					{
						interactOverrideController["loop_char_interact"] = loopClipWorker;
					}
					if(exitClipWorker)
					{
						interactOverrideController["exit_char_interact"] = exitClipWorker;
						interactOverrideController["exit_char_interact_turn"] = exitClipWorker;
					}
				}
			}
			
			_playerController.animator.runtimeAnimatorController = interactOverrideController;
			_playerController.RestoreAnimatorState();
			// START makes the next Update call InteractionStart.
			_state = E_INTERACTION_STATES.START;
		}

		protected virtual void InteractionStart()
		{}
		protected virtual void InteractionRunning()
		{}
		protected virtual void InteractionEnd()
		{}
	}
}
