/*
 * Asks the brain on the Brain object for the marker registered under markerName. It publishes that
 * marker's game object and fires Out, or fires None otherwise.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get marker", "AI", "0.7 0.8 1")]
	public class AIBrainGetMarkerNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "GetMarker")]
		CommandPort get = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		[OutputCommandPort("None")]
		CommandPort none = null;

		[OutputDataPort("Marker", "")]
		GameObjectPort marker = null;

		[InputDataPort("Brain", "")]
		GameObjectPort brainObject = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string markerName = "";

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void GetMarker()
		{
			if (brainObject.Value != null)
			{
				AIBrain brain = brainObject.Value.GetComponent<AIBrain>();

				if (brain != null)
				{
					AIMarker outMarker = brain.GetMarker(markerName);
					if (outMarker != null)
					{
						marker.Value = outMarker.gameObject;
						output.Activate();
						return;
					}
				}
			}
			// Reached when there is no brain object, no AIBrain component or no matching marker;
			// the Marker port keeps whatever value it held before.
			none.Activate();
		}
	}
}
