/*
 * Unloads the asset bundle named by bundleName through AssetManager when this component is
 * destroyed.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class SceneBundleUnloader : MonoBehaviour
	{
		public string bundleName;
		
		void OnDestroy()
		{
			AssetManager.UnloadAssetBundle(bundleName);
		}
	}
}
