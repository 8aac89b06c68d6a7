using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
	/// <summary>
	/// The boot loading screen: once the asset manager is ready (so the menu has started loading)
	/// it stays up for duration seconds of real time, then raises OnScreenEndHandler once
	/// (GameDirector lets the waiting main menu in then).
	/// </summary>
	public class LoadingScreen : MonoBehaviour
	{
		public delegate void OnScreenEnd();
		public event OnScreenEnd OnScreenEndHandler;

		public float duration = 3f;

		IEnumerator Start()
		{
			while (!AssetManager.Ready)
				yield return null;

			yield return new WaitForSecondsRealtime(duration);

			if (OnScreenEndHandler != null)
				OnScreenEndHandler();
		}
	}
}
