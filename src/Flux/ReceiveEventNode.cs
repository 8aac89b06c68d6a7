/*
 * Receive event registers with the runtime manager under eventName and relays each incoming call
 * to Out, optionally accepting only calls from a chosen sender graph. OnDestroy detaches the
 * handler and unregisters.
 */
using BlackTheFall;

namespace Flux
{
	[UnityEngine.AddComponentMenu("")]
	[NodeDescription("Receive event", "Events", "1 0.84 0.62")]
	public class ReceiveEventNode : Node
	{
		[OutputCommandPort("Out")]
		CommandPort output;

		public string eventName = string.Empty;
		public Graph sender;

		GraphEventRelay	_eventRelay;
		protected bool	_restricted = false;

		protected override void _Init()
		{
			_eventRelay = GraphRuntimeManager.Instance.RegisterEventReceiver(eventName, parentGraph);
			// Removing the handler before adding it keeps a repeated _Init from subscribing twice.
			_eventRelay.OnCallEvent -= OnReceiveEvent;
			_eventRelay.OnCallEvent += OnReceiveEvent;
			// The restriction is decided once, at init. If sender is cleared afterwards,
			// _restricted stays true and every call is rejected.
			if (sender != null)
			{
				_restricted = true;
			}
		}

		void OnReceiveEvent(Graph caller)
		{
			if (_restricted)
			{
				if (sender == null || sender != caller)
				{
					return;
				}
			}
			output.Activate();
		}

		void OnDestroy()
		{
			if (_eventRelay != null)
			{
				_eventRelay.OnCallEvent -= OnReceiveEvent;
				GraphRuntimeManager.Instance.UnregisterEventReceiver(eventName, parentGraph);
			}
		}
	}
}
