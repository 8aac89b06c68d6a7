// Stand-in for the project's Script Execution Order settings: the scripts that run out of the default
// order (0). Objects loaded together with a scene wake in this order, then in hierarchy order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    static class ScriptOrder
    {
        static readonly Dictionary<string, int> s_order = new Dictionary<string, int>
        {
            // the environment gathers the player camera's settings when it wakes
            { "BlackTheFall.EnvManager", 100 },
        };

        internal static int Of(Type type)
        {
            int order;
            return s_order.TryGetValue(type.FullName, out order) ? order : 0;
        }

        // Awake and OnEnable for the active objects under the roots of a scene that has just loaded.
        internal static void Wake(GameObject[] roots)
        {
            var objects = new List<GameObject>();
            foreach (GameObject root in roots)
                if (root.activeInHierarchy)
                    GameObject.CollectActive(root, objects);
            var components = new List<Component>();
            foreach (GameObject go in objects)
                components.AddRange(go.GetComponentsRaw());
            // OrderBy is stable: equal orders keep hierarchy order
            foreach (Component c in components.OrderBy(c => Of(c.GetType())).ToArray())
                if (!c.gameObject.destroyed && !c.destroyed && c.gameObject.activeInHierarchy)
                    c.OnBecameActive();
        }
    }
}
