/*
 * Implements IUnityEditorHelper without the editor: IsPrefab answers false for every object, and
 * Update invokes listeners, which starts as an empty delegate.
 */
namespace JaltaVan.Shared
{
	using System;
	using UnityEngine;

	public class UnityEditorHelper : IUnityEditorHelper
	{
		private System.Action listeners = delegate
		{
		};

		public void AddUpdateListener(System.Action listener)
		{
		}

		public void RemoveUpdateListener(System.Action listener)
		{
		}

		private void Update()
		{
			this.listeners();
		}

		public bool IsPrefab(GameObject testObject)
		{
			return false;
		}
	}
}
