/*
 * Trigger that reports filtered objects entering and leaving through events. Filters are collected
 * by AddFilterTag and AddFilterObject into hash sets. Once Flux's async init finishes, they are
 * copied into the lists that _CheckFilters scans. _touchedObjects records which objects are
 * inside, so an exit event is raised only for objects that raised an enter event.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall {
	public class GenericTrigger : BaseTrigger {
		#region Event management
		public delegate void OnObjectEnter(GameObject obj);

		public event OnObjectEnter OnObjectEnterHandler;

		public delegate void OnObjectExit(GameObject obj);
		public event OnObjectExit OnObjectExitHandler;

		public delegate void OnObjectStay(GameObject obj);
		public event OnObjectStay OnObjectStayHandler;

		#endregion // Event management
		#region Members

		private List<GameObject> _enteredObjects;
		private List<GameObject> _outsideObjects;

		private Dictionary<GameObject, bool> _touchedObjects;
		private HashSet<string> _filterTagsHash;
		private List<string> _filterTags;
		private HashSet<GameObject> _filterObjectHash;
		private List<GameObject> _filterObjects;

		#endregion // Members

		#region Unity methods
		/// <summary>
		/// Until _InitTags has run, or if no filter was ever added, _CheckFilters returns false and
		/// every collider is ignored.
		/// </summary>
		void OnTriggerEnter(Collider other)
		{
			// Filters the objects that are not in the provided tag list
			if (_CheckFilters (other) == false)
			{
				return;
			}

			_CheckObject (other.gameObject, true);
		}

		/// <summary>
		/// The enter event is raised both for a new object and for one already recorded. False is
		/// returned only when the object is recorded and entered is false.
		/// </summary>
		bool _CheckObject(GameObject obj, bool entered)
		{
			if (_touchedObjects.ContainsKey (obj))
			{
				if (!entered)
				{
					return false;
				}
			} else
			{
				_touchedObjects.Add (obj, true);
			}

			if (OnObjectEnterHandler != null) {
				OnObjectEnterHandler (obj);
			}

			return true;
		}

		void OnTriggerExit(Collider other)
		{
			// Filters the objects that are not in the provided tag list
			if (_CheckFilters (other) == false) {
				return;
			}

			// Objects that never passed OnTriggerEnter have no entry, so they raise no exit event.
			// The entry is removed afterwards, so a later enter is treated as new.
			if(_touchedObjects.ContainsKey(other.gameObject) && _touchedObjects[other.gameObject])
			{
				if(OnObjectExitHandler != null)
				{
					OnObjectExitHandler(other.gameObject);
				}

				_touchedObjects.Remove (other.gameObject);
			}
		}

		void Reset()
		{
			if(_touchedObjects != null)
			{
				_touchedObjects.Clear();
			}
		}

		/// <summary>
		/// Tags added here take effect only when _InitTags copies the set into _filterTags.
		/// _InitTags then sets the set to null.
		/// </summary>
		public void AddFilterTag(string tag)
		{
			if(_filterTagsHash == null)
			{
				_filterTagsHash = new HashSet<string> ();
			}
			if(!_filterTagsHash.Contains(tag))
			{
				_filterTagsHash.Add(tag);
			}
		}

		public void AddFilterObject(GameObject obj)
		{
			if(_filterObjectHash == null)
			{
				_filterObjectHash = new HashSet<GameObject> ();
			}
			if(!_filterObjectHash.Contains(obj))
			{
				_filterObjectHash.Add(obj);
			}
		}

		/// <summary>
		/// An object passes if it is one of the listed objects or has one of the listed tags.
		/// Objects are checked first, and the first match returns.
		/// </summary>
		bool _CheckFilters(Collider col)
		{
			if (_filterObjects != null) {
				int total = _filterObjects.Count;
				for(int i = 0; i < total; i++)
				{
					if(col.gameObject == _filterObjects[i])
					{
						return true;
					}
				}
			}

			if (_filterTags != null) {
				int total = _filterTags.Count;
				for(int i = 0; i < total; i++)
				{
					if(col.CompareTag(_filterTags[i]))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// The touched dictionary must exist before any trigger callback runs, because _CheckObject
		/// and OnTriggerExit use it without a null check.
		/// </summary>
		void Start()
		{
			if(Application.isPlaying)
			{
				MeshRenderer mesh = GetComponent<MeshRenderer>();

				if(mesh != null)
				{
					mesh.enabled = false;
				}
			}

			_enteredObjects = new List<GameObject>();
			_outsideObjects = new List<GameObject>();
			_touchedObjects = new Dictionary<GameObject, bool>();

			StartCoroutine (WaitForAsyncInit());
		}

		void _InitTags()
		{
			if (_filterTagsHash != null) {
				_filterTags = new List<string> (_filterTagsHash);
				_filterTagsHash = null;
			}

			if (_filterObjectHash != null) {
				_filterObjects = new List<GameObject> (_filterObjectHash);
				_filterObjectHash = null;
			}
		}

		/// <summary>
		/// Polls once per frame until AsyncInitPending is false, then builds the filter lists.
		/// </summary>
		IEnumerator WaitForAsyncInit()
		{
			while(Flux.GraphRuntimeManager.Instance.AsyncInitPending)
			{
				yield return null;
			}

			_InitTags();
		}
		#endregion // Unity methods
	}
}
