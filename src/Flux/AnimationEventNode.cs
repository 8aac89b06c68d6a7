/*
 * Fires the Event output when an animation event on the Object port's GameObject passes a string
 * equal to eventName. Enable subscribes to that object's receiver, adding one if it is missing,
 * and Disable unsubscribes. A new Object value detaches the previously subscribed receiver before
 * subscribing again.
 */
using UnityEngine;

using Flux;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Animation event", "Animation", "1 0.52 0.8")]
	public class AnimationEventNode : Node
	{
		public string eventName;

        [InputCommandPort("Enable", "OnEnableEvents")] private CommandPort enable;
        [InputCommandPort("Disable", "OnDisableEvents")] private CommandPort disable;
        [InputDataPort("Object", "OnObject")] private GameObjectPort obj;
        [OutputCommandPort("Event")] private CommandPort run;

		private AnimationEventReceiver subscribedReceiver;
		
		private void _EnableEvents()
		{
			if (obj.Value)
			{
				AnimationEventReceiver receiver = obj.Value.GetComponent<AnimationEventReceiver>();
				if (!receiver)
				{
					receiver = obj.Value.AddComponent<AnimationEventReceiver>();
				}
				// Removing first keeps repeated Enable calls from subscribing twice, which would
				// activate Event twice per animation event.
				receiver.ExternalAnimationEventHandler -= OnAnimationEvent;
				receiver.ExternalAnimationEventHandler += OnAnimationEvent;
				subscribedReceiver = receiver;
			}
		}

		private void OnEnableEvents()
		{
			_EnableEvents();
		}

		private void OnDisableEvents()
		{
			if (obj.Value)
			{
				AnimationEventReceiver receiver = obj.Value.GetComponent<AnimationEventReceiver>();
				if (receiver)
				{
					receiver.ExternalAnimationEventHandler -= OnAnimationEvent;
				}
			}
		}

		void OnAnimationEvent(string param)
		{
			// An empty eventName matches nothing, so the node stays silent until a name is set.
			if (eventName != string.Empty && param == eventName)
			{
				run.Activate();
			}
		}

		private void OnObject()
		{
			if (subscribedReceiver)
			{
				subscribedReceiver.ExternalAnimationEventHandler -= OnAnimationEvent;
				subscribedReceiver = null;
			}
			_EnableEvents();
		}
	}
}
