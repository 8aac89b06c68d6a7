/*
 * Registers itself with the pool manager on Start and, after lifeTime seconds, unregisters, runs
 * the OnTerminate hook, releases its object to the pool and removes this component.
 */
using UnityEngine;

namespace BlackTheFall {
	public class TimedPrefabInstance : MonoBehaviour {
	
		public float lifeTime = 0f;
	
		void Start() {
			PrefabPoolManager.Instance.RegisterTimedPrefabInstance(this);
			OnStart();
			Invoke("Terminate", lifeTime);
		}
	
		public void Terminate() {
			PrefabPoolManager.Instance.UnregisterTimedPrefabInstance(this);
			OnTerminate();
			PrefabPoolManager.Release(gameObject);
			DestroyImmediate(this);
		}
	
		public virtual void OnStart() {
		}
	
		public virtual void OnTerminate() {
		}
	}
}
