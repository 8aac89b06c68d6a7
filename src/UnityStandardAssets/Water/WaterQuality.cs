/*
 * The same three quality levels, running from Low at 0 up to High at 2.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace UnityStandardAssets.Water
{
	public enum WaterQuality
	{
		High = 2,
		Medium = 1,
		Low = 0
	}

}
