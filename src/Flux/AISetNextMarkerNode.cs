/*
 * Rewrites a marker's nextMarker link, which is the chain that the Get next marker node follows.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Set next marker", "AI", "0.7 0.8 1")]
	public class AISetNextMarkerNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Set", "SetMarker")]
		CommandPort get = null;

		[InputDataPort("Marker", "")]
		GameObjectPort inMarker = null;

		[InputDataPort("Next Marker", "")]
		GameObjectPort nextMarker = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void SetMarker()
		{
			if (inMarker.Value)
			{
				AIMarker marker = inMarker.Value.GetComponent<AIMarker>();
				if (marker != null)
				{
					// An empty Next Marker port unlinks the marker. If the object has no AIMarker
					// component, GetComponent yields null and the marker is unlinked as well.
					if (nextMarker.Value)
					{
						marker.nextMarker = nextMarker.Value.GetComponent<AIMarker>();
					}
					else
					{
						marker.nextMarker = null;
					}
					// Out fires only when the input object really was a marker.
					output.Activate();
				}
			}
		}
	}
}
