/*
 * Brings repeating markers back after they have been killed. AIMarker.KillMarker registers a
 * deactivated repeat marker here, and the next Update reactivates every queued marker, which
 * restarts each one's lifetime through OnEnable. The single instance is created on first access,
 * hidden, and kept across scene loads.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{
	public class AIMarkerManager : MonoBehaviour {

        private static AIMarkerManager _instance;

        public static AIMarkerManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("AIMarkerManager");
                    DontDestroyOnLoad (go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    _instance = go.AddComponent<AIMarkerManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Killed repeat markers waiting to be reactivated; the list is created on first
        /// registration.
        /// </summary>
        private List<AIMarker> _repeatMarkers;

        // manip interface
        public static void RegisterRepeatMarker(AIMarker marker)
        {
            if(Instance._repeatMarkers == null){
                Instance._repeatMarkers = new List<AIMarker>();
            }
            Instance._repeatMarkers.Add(marker);
        }

        public static void UnregisterRepeatMarker(AIMarker marker)
        {
            if(Instance._repeatMarkers == null){
                return;
            }

            Instance._repeatMarkers.Remove(marker);
        }

        /// <summary>
        /// Drops all queued markers, so they stay inactive.
        /// </summary>
        public static void Reset()
        {
            if(Instance._repeatMarkers != null){
                Instance._repeatMarkers.Clear();
            }
        }

        // Update is called once per frame
	    void Update () {
            // Every queued marker is reactivated one frame after it was killed, and the queue is
            // emptied. Reactivation does not requeue a marker, so the cached length stays valid
            // during the loop.
            if(_repeatMarkers != null && _repeatMarkers.Count > 0){
                for (int i = 0, length = _repeatMarkers.Count; i < length; i++) {
                    _repeatMarkers[i].gameObject.SetActive(true);
                }
                _repeatMarkers.Clear();
            }
	    }
	}
}
