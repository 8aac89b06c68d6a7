/*
 * Follows a marker's nextMarker link one step and outputs that marker's game object, or fires None
 * at the end of a chain.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get next marker", "AI", "0.7 0.8 1")]
	public class AIGetNextMarkerNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "GetMarker")]
		CommandPort get = null;

		[InputDataPort("Marker", "")]
		GameObjectPort inMarker = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		[OutputCommandPort("None")]
		CommandPort none = null;

		[OutputDataPort("Marker", "")]
		GameObjectPort outMarker = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void GetMarker()
		{
			// Unity object truthiness, so a destroyed game object counts as empty too.
			if (inMarker.Value)
			{
				AIMarker marker = inMarker.Value.GetComponent<AIMarker>();
				if (marker != null && marker.nextMarker != null)
				{
					outMarker.Value = marker.nextMarker.gameObject;
					output.Activate();
					return;
				}
			}
				
			// Cleared on failure so a stale marker cannot be walked again.
			outMarker.Value = null;
			none.Activate();
		}
	}
}
