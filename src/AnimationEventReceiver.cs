/*
 * Relays an animation event's string to every ExternalAnimationEventHandler subscriber, doing
 * nothing when there are none.
 */
using UnityEngine;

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
