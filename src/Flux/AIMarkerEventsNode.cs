/*
 * Turns the configured marker's reached event into the Arrived output and publishes the arriving
 * brain's game object.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Marker events", "AI", "0.7 0.8 1")]
	public class AIMarkerEventsNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[OutputCommandPort("Arrived")]
		CommandPort arrived = null;

		[OutputDataPort("Brain", "")]
		GameObjectPort brainObject = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public AIMarker marker;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			if (marker != null)
			{
				// Removing before adding keeps exactly one subscription if _Init runs again; with
				// no marker assigned, Arrived never fires.
				marker.OnMarkerReached -= OnArrivedEvent;
				marker.OnMarkerReached += OnArrivedEvent;
			}
		}

		void OnArrivedEvent(AIBrain brain)
		{
			// The brain object is written before Arrived fires, so downstream nodes read the
			// arriving brain.
			brainObject.Value = brain.gameObject;
			arrived.Activate();
		}
	}
}
