/*
 * Send event obtains a relay for eventName from the runtime manager at init. On Send it runs that
 * relay with its own graph as caller, which receivers can use to filter by sender.
 */
using BlackTheFall;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Send event", "Events", "1 0.84 0.62")]
	public class SendEventNode : Node
	{
		public string eventName = string.Empty;
		[InputCommandPort("Send", "OnSend")]
		CommandPort send;

		GraphEventRelay _eventRelay;

		protected override void _Init()
		{
			// The null check makes repeated _Init calls register only once.
			if (_eventRelay == null)
			{
				_eventRelay = GraphRuntimeManager.Instance.RegisterEventSender(eventName, parentGraph);
			}
		}

		void OnSend()
		{
			if (_eventRelay != null)
			{
				_eventRelay.Run(parentGraph);
			}
		}

		void OnDestroy()
		{
			if (_eventRelay != null)
			{
				GraphRuntimeManager.Instance.UnregisterEventSender(eventName, parentGraph);
			}
		}
	}
}
