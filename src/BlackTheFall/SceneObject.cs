/*
 * Fills sceneManager in Awake from GameManager by the object's scene when not already set, then
 * calls OnAwake for subclasses.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class SceneObject : MonoBehaviour
	{
		[HideInInspector]
		public SceneManager sceneManager;

		// Use this for initialization
		void Awake()
		{
			if (sceneManager == null && GameManager.Instance != null)
			{
				sceneManager = GameManager.Instance.GetScene(gameObject.scene);
			}
			OnAwake();
		}

		protected virtual void OnAwake() { }


	}
}
