/*
 * Relays Animator state enter and exit callbacks to C# events, so other code can react to a state
 * without subclassing; subscribers get the same animator, state info and layer index, and nothing
 * happens when none are subscribed.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class CharAnimBehaviour : StateMachineBehaviour {

		public delegate void AnimEnterEvent(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);
		public delegate void AnimExitEvent(Animator animator, AnimatorStateInfo stateInfo, int layerIndex);

		public event AnimEnterEvent AnimEnterEventHandler;
		public event AnimExitEvent AnimExitEventHandler;

		override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
			if(AnimEnterEventHandler!=null)
				AnimEnterEventHandler(animator,stateInfo,layerIndex);
		}

		override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
			if(AnimExitEventHandler!=null)
				AnimExitEventHandler(animator, stateInfo, layerIndex);
		}


	}
}
