/*
 * A one-shot trigger: the first time a collider tagged PlayerTrigger enters while enabled, every
 * listed action runs, then every listed object is activated, and the component disables itself.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ObjectsEnableAction : MonoBehaviour
    {
        /// <summary>
        /// The base hook does nothing; subclasses override it to supply what the trigger runs.
        /// </summary>
        public virtual void Run() { }
    }

    public class ObjectsEnableTrigger : BaseTrigger
    {
        public ObjectsEnableAction[] enableActions;
        public GameObject[] enableObjects;

        void OnTriggerEnter(Collider other) {
            // Unity still sends trigger messages to a disabled component, so this check is what
            // keeps the trigger firing only once.
            if (!this.enabled) return;

            if (other.CompareTag("PlayerTrigger")) {
                for (int i=0; i<enableActions.Length; i++) {
                    enableActions[i].Run();
                }

                for (int i=0; i<enableObjects.Length; i++) {
                    enableObjects[i].SetActive(true);
                }

                this.enabled = false;
            }
        }
    }
}
