/*
 * When an object tagged PlayerTrigger enters, looks up the manager of this object's own scene and,
 * if there is one, calls its FlushNextScene.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ActivateSceneTrigger : BaseTrigger
    {
        void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag("PlayerTrigger"))
            {
                SceneManager sm = GameManager.Instance.GetScene(gameObject.scene);
                if (sm != null)
                {
                    sm.FlushNextScene();
                }
            }
        }
    }
}
