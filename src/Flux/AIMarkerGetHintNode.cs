/*
 * Checks whether a marker carries the configured hint string, firing Out if it does and None
 * otherwise.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get marker hint", "AI", "0.7 0.8 1")]
	public class AIMarkerGetHintNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "GetHint")]
		CommandPort get = null;

		[InputDataPort("Marker", "")]
		GameObjectPort inMarker = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		[OutputCommandPort("None")]
		CommandPort none = null;

		//-----------------------------------------------------
		//	Parameters
		//-----------------------------------------------------
		public string hint = "";

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		void GetHint()
		{
			if (inMarker.Value)
			{
				AIMarker marker = inMarker.Value.GetComponent<AIMarker>();
				if (marker != null)
				{
					// A marker with no hints array falls through to None instead of being
					// searched.
					if (marker.hints != null)
					{
						// Array.IndexOf matches by string equality, so the hint must match an
						// entry exactly, including case.
						if (System.Array.IndexOf(marker.hints, hint) != -1)
						{
							output.Activate();
							return;
						}
					}
				}
			}

			none.Activate();
		}
	}
}
