/*
 * A ScriptableObject asset holding interaction animation clips sorted by phase (start, loop, exit,
 * exit with turn), by facing (forward or backward) and by distance (far, default, past);
 * BaseInteractNode reads it to fill a character's override controller.
 */
using UnityEngine;

namespace BlackTheFall
{
	[CreateAssetMenu(menuName = "BlackTheFall/Interact Clip Set")]
	public class InteractClipSet : ScriptableObject
	{
		/// <summary>
		/// The unprefixed clip in each group is the default; the far and past clips replace it only
		/// when they are assigned.
		/// </summary>
		public AnimationClip farForwardStart;
		public AnimationClip forwardStart;
		public AnimationClip pastForwardStart;

		public AnimationClip farBackwardStart;
		public AnimationClip backwardStart;
		public AnimationClip pastBackwardStart;
		
		
		public AnimationClip farForwardLoop;
		public AnimationClip forwardLoop;
		public AnimationClip pastForwardLoop;
		
		public AnimationClip farBackwardLoop;
		public AnimationClip backwardLoop;
		public AnimationClip pastBackwardLoop;
		
		
		public AnimationClip farForwardExit;
		public AnimationClip forwardExit;
		public AnimationClip pastForwardExit;
		
		public AnimationClip farForwardTurnExit;
		public AnimationClip forwardTurnExit;
		public AnimationClip pastForwardTurnExit;
		
		public AnimationClip farBackwardExit;
		public AnimationClip backwardExit;
		public AnimationClip pastBackwardExit;
		
		public AnimationClip farBackwardTurnExit;
		public AnimationClip backwardTurnExit;
		public AnimationClip pastBackwardTurnExit;
	}
}
