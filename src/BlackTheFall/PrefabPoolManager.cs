using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	/// <summary>
	/// Pools prefab instances: Release deactivates an instance and keeps it under the manager for
	/// the next Instantiate of its prefab. Timed instances release themselves when their time is
	/// up. The manager creates itself on first use and lives across scene loads.
	/// </summary>
	public class PrefabPoolManager : MonoBehaviour
	{
		private static PrefabPoolManager _instance;

		public static PrefabPoolManager Instance
		{
			get
			{
				if (_instance == null)
				{
					GameObject go = new GameObject("PrefabPoolManager");
					DontDestroyOnLoad(go);
					_instance = go.AddComponent<PrefabPoolManager>();
				}
				return _instance;
			}
		}

		private Dictionary<GameObject, Stack<GameObject>> _free = new Dictionary<GameObject, Stack<GameObject>>();
		private Dictionary<GameObject, GameObject> _prefabOf = new Dictionary<GameObject, GameObject>();
		private HashSet<GameObject> _released = new HashSet<GameObject>();
		private List<TimedPrefabInstance> _timedInstances = new List<TimedPrefabInstance>();

		/// <summary>
		/// A released instance of the prefab if there is one, else a new copy.
		/// </summary>
		public static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
		{
			PrefabPoolManager pool = Instance;
			Stack<GameObject> free;
			GameObject instance = null;

			if (pool._free.TryGetValue(prefab, out free))
			{
				// Instances destroyed while pooled (scene unloads, Destroy calls) are dropped.
				while (instance == null && free.Count > 0)
					instance = free.Pop();
			}

			if (instance == null)
			{
				instance = Object.Instantiate(prefab, position, rotation) as GameObject;
				pool._prefabOf[instance] = prefab;
				return instance;
			}

			pool._released.Remove(instance);
			instance.transform.SetParent(null);
			instance.transform.position = position;
			instance.transform.rotation = rotation;
			instance.SetActive(true);
			return instance;
		}

		public static T InstantiateTimed<T>(GameObject prefab, Vector3 position, Quaternion rotation, float lifeTime) where T : TimedPrefabInstance
		{
			GameObject instance = Instantiate(prefab, position, rotation);
			T timed = instance.AddComponent<T>();
			timed.lifeTime = lifeTime;
			return timed;
		}

		public static GameObject InstantiateTimed(GameObject prefab, Vector3 position, Quaternion rotation, float lifeTime)
		{
			return InstantiateTimed<TimedPrefabInstance>(prefab, position, rotation, lifeTime).gameObject;
		}

		/// <summary>
		/// False when the object did not come from the pool; the caller destroys it then.
		/// </summary>
		public static bool Release(GameObject instance)
		{
			if (_instance == null || instance == null)
				return false;

			PrefabPoolManager pool = _instance;
			GameObject prefab;
			if (!pool._prefabOf.TryGetValue(instance, out prefab))
				return false;

			if (pool._released.Add(instance))
			{
				instance.SetActive(false);
				instance.transform.SetParent(pool.transform);

				Stack<GameObject> free;
				if (!pool._free.TryGetValue(prefab, out free))
				{
					free = new Stack<GameObject>();
					pool._free.Add(prefab, free);
				}
				free.Push(instance);
			}
			return true;
		}

		/// <summary>
		/// On a respawn: timed instances end now and every pooled instance goes back to the pool.
		/// </summary>
		public static void Reset()
		{
			if (_instance == null)
				return;

			foreach (TimedPrefabInstance timed in _instance._timedInstances.ToArray())
			{
				if (timed != null)
				{
					timed.CancelInvoke("Terminate");
					timed.Terminate();
				}
			}
			_instance._timedInstances.Clear();

			foreach (GameObject instance in new List<GameObject>(_instance._prefabOf.Keys))
			{
				if (instance == null)
				{
					_instance._prefabOf.Remove(instance);
					_instance._released.Remove(instance);
				}
				else
					Release(instance);
			}
		}

		/// <summary>
		/// On leaving the game: every pooled instance, in use or not, is destroyed and forgotten.
		/// </summary>
		public static void Clear()
		{
			if (_instance == null)
				return;

			foreach (GameObject instance in _instance._prefabOf.Keys)
			{
				if (instance != null)
					Destroy(instance);
			}
			_instance._prefabOf.Clear();
			_instance._free.Clear();
			_instance._released.Clear();
			_instance._timedInstances.Clear();
		}

		public void RegisterTimedPrefabInstance(TimedPrefabInstance timed)
		{
			if (!_timedInstances.Contains(timed))
				_timedInstances.Add(timed);
		}

		public void UnregisterTimedPrefabInstance(TimedPrefabInstance timed)
		{
			_timedInstances.Remove(timed);
		}
	}
}
