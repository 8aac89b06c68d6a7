/*
 * Registers itself with GraphRuntimeManager on Awake and unregisters on destroy, letting nodes
 * look up this scene's variable container.
 */
using UnityEngine;

using Flux;

namespace Flux
{
    public class SceneData : MonoBehaviour
    {
        [HideInInspector]
        [SerializeField]
        public VariableContainer varContainer;

        void Awake()
        {
            GraphRuntimeManager.Instance.RegisterSceneData(this);
        }

        void OnDestroy()
        {
            GraphRuntimeManager.Instance.UnregisterSceneData(this);
        }
    }
}
