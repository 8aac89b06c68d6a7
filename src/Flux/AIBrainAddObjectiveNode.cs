/*
 * Hands a marker to a brain through AddMarker, then routes to Accepted or Rejected depending on
 * the bool that call returns.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Add objective", "AI", "0.7 0.8 1")]
	public class AIBrainAddObjectiveNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Set", "SetMarker")]
		CommandPort set = null;

		[InputDataPort("Marker", "")]
		GameObjectPort markerObject = null;

		[InputDataPort("Brain", "")]
		GameObjectPort brainObject = null;

		[OutputCommandPort("Accepted")]
		CommandPort accepted = null;

		[OutputCommandPort("Rejected")]
		CommandPort rejected = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void SetMarker()
		{
			// If either object is missing, or lacks its component, neither output fires.
			if (brainObject.Value != null && markerObject.Value != null)
			{
				AIBrain brain = brainObject.Value.GetComponent<AIBrain>();
				AIMarker marker = markerObject.Value.GetComponent<AIMarker>();

				if (brain != null && marker != null)
				{
					if (brain.AddMarker(marker))
					{
						accepted.Activate();
					}
					else
					{
						rejected.Activate();
					}
				}
			}
		}
	}
}
