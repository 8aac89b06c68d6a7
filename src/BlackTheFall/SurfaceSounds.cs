/*
 * Holds a SurfaceSoundsSet on a GameObject as an inspector-editable component.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class SurfaceSounds : MonoBehaviour 
	{
		public SurfaceSoundsSet surfaceSounds;
	}
}
