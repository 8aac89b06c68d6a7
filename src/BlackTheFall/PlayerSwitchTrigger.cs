/*
 * Notifies subscribers when a collider tagged Player enters or leaves, and hides its own mesh in
 * play mode so the volume shows only while editing. On enter, the other object must carry a
 * CommonCharController, which is stored in _player; otherwise an exception is thrown before any
 * handler runs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BlackTheFall
{
    public class PlayerSwitchTrigger : MonoBehaviour
    {
        public delegate void OnPlayerEnter();

        public delegate void OnPlayerExit();

        CommonCharController _player;

        public event OnPlayerEnter OnPlayerEnterHandler;
        public event OnPlayerExit OnPlayerExitHandler;

        void OnTriggerEnter(Collider other) {
            if (other.gameObject.CompareTag("Player")) {
                _player = other.GetComponent<CommonCharController>();
                if (_player == null)
                    throw new Exception(
                        "EXCEPTION: Character entering the GotoTargetTrigger doesn't have a CommonCharController script attached!");

                if (OnPlayerEnterHandler != null)
                    OnPlayerEnterHandler();
            }
        }

        /// <summary>
        /// Exit does not check for a controller, so exit handlers can run for an object whose entry
        /// threw before enter handlers were called.
        /// </summary>
        void OnTriggerExit(Collider other) {
            if (other.gameObject.CompareTag("Player")) {
                if (OnPlayerExitHandler != null)
                    OnPlayerExitHandler();
            }
        }

        void Start() {
            if (Application.isPlaying) {
                // hide the mesh
                MeshRenderer mesh = GetComponent<MeshRenderer>();

                if (mesh != null)
                    mesh.enabled = false;
            }
        }
    }
}
