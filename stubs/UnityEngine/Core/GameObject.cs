// Stand-in for the engine's GameObject: components, activation with OnEnable/OnDisable, tags, layers,
// scenes, lookups and messages.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's primitive shapes are defined here; Unity also has Cylinder, Cube, Plane
    /// and Quad.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere, Capsule
    }

    public enum SendMessageOptions
    {
        RequireReceiver, DontRequireReceiver
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        Transform _transform;
        bool _activeSelf = true;
        string _tag = "Untagged";
        internal Scene sceneRef;
        // created while a scene is being built: wakes when the whole scene exists
        internal bool dormant;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
            ActivateHierarchy();
        }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components)
                AddComponentRaw(t);
            ActivateHierarchy();
        }

        internal GameObject(string name, bool raw)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
            _components.Add(_transform);
            sceneRef = SceneManager.SceneForNewObjects;
            dormant = SceneManager.Building;
            Runtime.Register(this);
        }

        public Transform transform { get { return _transform; } }
        public GameObject gameObject { get { return this; } }

        public string tag
        {
            get { return _tag; }
            // Any string is stored here; Unity throws when the tag is not defined in its tag
            // manager.
            set { _tag = value; }
        }

        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }

        public Scene scene { get { return _transform.root.gameObject.sceneRef; } }

        public bool activeSelf { get { return _activeSelf; } }

        // the engine's older name: active in the hierarchy
        public bool active
        {
            get { return activeInHierarchy; }
            set { SetActive(value); }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !_activeSelf)
                    return false;
                Transform p = _transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string tag)
        {
            return _tag == tag;
        }

        internal void SetActiveNoNotify(bool value)
        {
            _activeSelf = value;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed)
                return;
            bool parentActive = _transform.parent == null || _transform.parent.gameObject.activeInHierarchy;
            _activeSelf = value;
            if (!parentActive)
                return;
            if (value)
                ActivateHierarchy();
            else
                DeactivateHierarchy(this);
        }

        // Awake (once) and OnEnable for the components of an object that is now active in the hierarchy.
        internal void ActivateHierarchy()
        {
            if (!activeInHierarchy || dormant && SceneManager.Building)
                return;
            var objects = new List<GameObject>();
            CollectActive(this, objects);
            foreach (GameObject go in objects)
                foreach (Component c in go._components.ToArray())
                    if (!go.destroyed && !c.destroyed)
                        c.OnBecameActive();
        }

        internal static void CollectActive(GameObject go, List<GameObject> into)
        {
            if (!go._activeSelf)
                return;
            go.dormant = false;
            into.Add(go);
            foreach (Transform child in go._transform.ChildList)
                CollectActive(child.gameObject, into);
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
                c.OnBecameInactive();
            foreach (Transform child in go._transform.ChildList.ToArray())
                if (child.gameObject._activeSelf)
                    DeactivateHierarchy(child.gameObject);
        }

        internal void MoveToScene(Scene s)
        {
            sceneRef = s;
        }

        // components
        internal List<Component> GetComponentsRaw()
        {
            return _components;
        }

        internal Component AddComponentRaw(Type type)
        {
            Component c;
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                if (type == typeof(RectTransform) && !(_transform is RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    rt.Attach(this);
                    int at = _components.IndexOf(_transform);
                    _transform.ReplaceWith(rt);
                    _components[at] = rt;
                    _transform = rt;
                }
                return _transform;
            }
            // A type that cannot be created as a Component throws here; Unity instead logs an
            // error and returns null for abstract or non-Component types.
            c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            _components.Add(c);
            foreach (object a in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                RequireComponent rc = (RequireComponent)a;
                foreach (Type rt in new[] { rc.m_Type0, rc.m_Type1 })
                    if (rt != null && GetComponent(rt) == null && !rt.IsAbstract)
                        AddComponentRaw(rt);
            }
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            Component c = AddComponentRaw(componentType);
            if (activeInHierarchy && !dormant)
                c.OnBecameActive();
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (!c.destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in _components)
                if (!c.destroyed && c.GetType().Name == type)
                    return c;
            return null;
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in _components)
                if (!c.destroyed && type.IsInstanceOfType(c))
                    list.Add(c);
            return list.ToArray();
        }

        public T[] GetComponents<T>()
        {
            return Array.ConvertAll(GetComponents(typeof(T)), c => (T)(object)c);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component[] all = GetComponentsInChildren(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T GetComponentInChildren<T>()
        {
            return (T)(object)GetComponentInChildren(typeof(T), false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(this, type, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            list.AddRange(go.GetComponents(type));
            foreach (Transform child in go._transform.ChildList)
                CollectInChildren(child.gameObject, type, includeInactive, list);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Array.ConvertAll(GetComponentsInChildren(typeof(T), includeInactive), c => (T)(object)c);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null && t.gameObject.activeInHierarchy)
                    return c;
            }
            return null;
        }

        public T GetComponentInParent<T>()
        {
            return (T)(object)GetComponentInParent(typeof(T));
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
        }

        // messages
        public void SendMessage(string methodName)
        {
            SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in _components.ToArray())
                if (c is MonoBehaviour && !c.destroyed)
                    received |= Messages.SendWithArg(c, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // destruction
        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (activeInHierarchy)
                DeactivateHierarchy(this);
            foreach (Transform child in _transform.ChildList.ToArray())
                child.gameObject.DestroyNow();
            foreach (Component c in _components.ToArray())
                c.DestroyComponent(false);
            _transform.SetParentRaw(null);
            destroyed = true;
            Runtime.Unregister(this);
        }

        // lookups
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                foreach (GameObject root in Runtime.RootObjects())
                {
                    if (root.name != first || !root.activeInHierarchy)
                        continue;
                    Transform t = path.Length == first.Length ? root.transform : root.transform.Find(path.Substring(first.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy)
                        return t.gameObject;
                }
                return null;
            }
            foreach (GameObject go in Runtime.AllObjects())
                if (go.name == name && go.activeInHierarchy)
                    return go;
            return null;
        }

        public static GameObject FindWithTag(string tag)
        {
            return FindGameObjectWithTag(tag);
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Runtime.AllObjects())
                if (go._tag == tag && go.activeInHierarchy)
                    return go;
            return null;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (GameObject go in Runtime.AllObjects())
                if (go._tag == tag && go.activeInHierarchy)
                    list.Add(go);
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}
