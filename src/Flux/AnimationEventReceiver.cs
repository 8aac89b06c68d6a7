/*
 * Forwards the string of an animation event calling ExternalAnimationEventProxy to each
 * ExternalAnimationEventHandler subscriber, or drops it when there are none.
 */
using UnityEngine;

namespace Flux
{
	public class AnimationEventReceiver : MonoBehaviour
	{
		public delegate void ExternalAnimationEvent(string param);
		public event ExternalAnimationEvent ExternalAnimationEventHandler;
		
		private void ExternalAnimationEventProxy(string param)
		{
			if (ExternalAnimationEventHandler != null)
			{
				ExternalAnimationEventHandler(param);
			}
		}
	}
}
