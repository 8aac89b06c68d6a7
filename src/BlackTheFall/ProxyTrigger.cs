/*
 * Relays this object's trigger enter, stay and exit messages unchanged to C# event subscribers, so
 * code on another object can react to this collider; each message is dropped when it has no
 * subscribers.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ProxyTrigger : MonoBehaviour
    {
        public delegate void OnTriggerEnterEvent(Collider other);

        public delegate void OnTriggerExitEvent(Collider other);

        public delegate void OnTriggerStayEvent(Collider other);

        public event OnTriggerEnterEvent OnTriggerEnterHandler;
        public event OnTriggerStayEvent OnTriggerStayHandler;
        public event OnTriggerExitEvent OnTriggerExitHandler;

        void OnTriggerEnter(Collider other) {
            if (OnTriggerEnterHandler != null)
                OnTriggerEnterHandler(other);
        }

        /// <summary>
        /// Stay arrives on every physics step while the colliders overlap, so stay handlers run
        /// often.
        /// </summary>
        void OnTriggerStay(Collider other) {
            if (OnTriggerStayHandler != null)
                OnTriggerStayHandler(other);
        }

        void OnTriggerExit(Collider other) {
            if (OnTriggerExitHandler != null)
                OnTriggerExitHandler(other);
        }
    }
}
