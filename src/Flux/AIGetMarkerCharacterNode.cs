/*
 * Returns the character that owns a marker, based on the marker owner's CommonCharController
 * component. The marker component is cached when the Marker port delivers a value.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
	[AddComponentMenu("")]
	[NodeDescription("Get marker character", "AI", "0.7 0.8 1")]
	public class AIGetMarkerCharacterNode : Node
	{
		//-----------------------------------------------------
		//	Ports
		//-----------------------------------------------------
		[InputCommandPort("Get", "OnGet")]
		CommandPort get = null;

		[InputDataPort("Marker", "OnParam")]
		GameObjectPort marker = null;

		[OutputCommandPort("Out")]
		CommandPort output = null;

		[OutputCommandPort("None")]
		CommandPort none = null;

		[OutputDataPort("Character", "")]
		GameObjectPort character = null;

		AIMarker _marker = null;

		//-----------------------------------------------------
		//	Implementation
		//-----------------------------------------------------
		protected override void _Init()
		{
			_marker = null;
		}

		void OnGet()
		{
			// The cache is refreshed here only when empty; otherwise the marker from the last
			// OnParam call or port update is reused.
			if (_marker == null)
			{
				OnParam();
			}

			if (_marker != null && _marker.owner != null)
			{
				// The controller must sit on the owner object itself.
				CommonCharController charController = _marker.owner.GetComponent<CommonCharController>();
				if (charController != null)
				{
					character.Value = charController.gameObject;
					output.Activate();
					return;
				}
			}
			// Cleared on failure so downstream nodes do not read a stale character.
			character.Value = null;
			none.Activate();
		}

		/// <summary>
		/// Handler named by the Marker input port; a null value or an object without AIMarker
		/// leaves the cache empty.
		/// </summary>
		void OnParam()
		{
			if (marker.Value != null)
			{
				_marker = marker.Value.GetComponent<AIMarker>();
			}
			else
			{
				_marker = null;
			}
		}
	}
}
