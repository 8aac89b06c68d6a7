/*
 * Warms up the assigned shader variant collection in Awake unless it is already warmed.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class ShaderWarmup : MonoBehaviour
	{
		public ShaderVariantCollection shaders;

		// Use this for initialization
		void Awake()
		{
			if(!shaders.isWarmedUp)
				shaders.WarmUp();
		}
	}
}
