/*
 * Declares update-callback registration and removal, plus a prefab test for GameObjects.
 */
namespace JaltaVan.Shared
{
	using UnityEngine;

	public interface IUnityEditorHelper
	{
		void AddUpdateListener(System.Action listener);
		void RemoveUpdateListener(System.Action listener);
		bool IsPrefab(GameObject testObject);
	}
}
