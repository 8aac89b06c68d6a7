using BlackTheFall;
using UnityEngine;

namespace Flux
{
	public partial class InteractionNode
	{
		/// <summary>
		/// Entering the start state fires Begin and starts the target; entering the last counted loop
		/// lets the character leave the loop (a hold-key interaction loops until the key is released);
		/// entering an exit state fires Reset unless noReset keeps the count.
		/// </summary>
		void ManipulateStateStart(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
			if(stateInfo.shortNameHash == _interactStartID && _interacting)
			{
				character.Value = _playerController.gameObject;
				begin.Activate();
				if(targetAnimator != null)
				{
					targetAnimator.speed = 1f;
					targetAnimator.Play("Start");
				}
			}
			if(stateInfo.shortNameHash == _interactLoopID && _interacting)
			{
				if(targetAnimator != null)
				{
					targetAnimator.Play("Loop", 0, 0f);
				}
				if(!continuous && animationLoopCount != 0 && _loopCounter + 1 >= animationLoopCount)
				{
					_playerController.InteractLoop = false;
				}
			}
			if(stateInfo.shortNameHash == _interactExitID || stateInfo.shortNameHash == _interactExitWithTurnID)
			{
				// The interaction itself ends where it always does (the counted loop, the stop, the
				// released key or the trigger's end): a transition enters this state before the last
				// loop's exit is counted.
				_playerController.GotoInteraction = false;
				if(!noReset)
				{
					character.Value = _playerController.gameObject;
					reset.Activate();
				}
			}
		}
	}
}
