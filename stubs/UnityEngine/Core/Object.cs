// Stand-in for the engine's object model (UnityEngine.Object): names, instance ids, destruction,
// instantiation by deep copy, and lookups over the live objects of the stand-in's world.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int s_nextId = 1;
        readonly int _instanceId;
        string _name = "";
        internal bool destroyed;
        internal bool pendingDestroy;

        public Object()
        {
            _instanceId = s_nextId++;
        }

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null)
                return false;
            return this == o;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn)
                return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        // destruction
        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
                return;
            Runtime.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object,
        /// unlike Unity, which refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
                return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component)
                go = ((Component)target).gameObject;
            if (go != null)
                go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // instantiation
        public static Object Instantiate(Object original)
        {
            return ObjectCopier.Copy(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return ObjectCopier.Copy(original, null, false, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return ObjectCopier.Copy(original, parent, true, position, rotation);
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCopier.Copy(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        // lookups
        public static Object FindObjectOfType(Type type)
        {
            foreach (Object o in Runtime.FindObjects(type, false))
                return o;
            return null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Runtime.FindObjects(type: typeof(T), includeInactive: false).ConvertAll(o => (T)o).ToArray();
        }
    }

    // Deep copy of a GameObject hierarchy for Instantiate: components copied field by field (public and
    // [SerializeField] fields of game scripts, all fields of engine components), references to objects
    // inside the copied hierarchy remapped to their copies.
    static class ObjectCopier
    {
        internal static Object Copy(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject srcGo = original as GameObject;
            Component srcComp = original as Component;
            if (srcGo == null && srcComp != null)
                srcGo = srcComp.gameObject;

            if (srcGo == null)
            {
                // plain asset (ScriptableObject, Material...): shallow field copy
                Object clone = (Object)Activator.CreateInstance(original.GetType(), true);
                var map = new Dictionary<object, object>();
                // Every field of the asset is copied here, including private, readonly and
                // unserialized ones, unlike Unity's Instantiate, which copies only the fields its
                // serializer keeps.
                CopyFields(original, clone, map, true);
                clone.name = original.name + "(Clone)";
                if (clone is ScriptableObject)
                    Messages.Send(clone, "Awake");
                return clone;
            }

            var remap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject copy = CloneHierarchy(srcGo, remap, pairs);
            copy.name = srcGo.name + "(Clone)";

            foreach (var p in pairs)
            {
                // scripts and serializable classes that keep state outside their serialized fields
                // rebuild it from the serialized copy, as the engine's serializer lets them
                if (p.Key is ISerializationCallbackReceiver)
                    ((ISerializationCallbackReceiver)p.Key).OnBeforeSerialize();
                CopyFields(p.Key, p.Value, remap, IsEngineType(p.Key.GetType()));
            }
            foreach (var p in pairs)
                if (p.Value is ISerializationCallbackReceiver)
                    ((ISerializationCallbackReceiver)p.Value).OnAfterDeserialize();

            Transform t = copy.transform;
            if (parent != null)
                t.SetParent(parent, worldSpace && !position.HasValue);
            if (position.HasValue)
                t.position = position.Value;
            if (rotation.HasValue)
                t.rotation = rotation.Value;

            copy.ActivateHierarchy();

            if (srcComp != null)
                return (Object)remap[srcComp];
            return copy;
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<object, object> remap, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject dst = new GameObject(src.name, true);
            dst.tag = src.tag;
            dst.layer = src.layer;
            dst.SetActiveNoNotify(src.activeSelf);
            dst.hideFlags = src.hideFlags;
            remap[src] = dst;
            if (src.transform is RectTransform)
                ((RectTransform)src.transform).CopyTo(dst);

            Transform st = src.transform, dt = dst.transform;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            remap[st] = dt;

            foreach (Component c in src.GetComponentsRaw())
            {
                if (c is Transform)
                    continue;
                Component nc = dst.AddComponentRaw(c.GetType());
                remap[c] = nc;
                pairs.Add(new KeyValuePair<Component, Component>(c, nc));
            }

            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneHierarchy(st.GetChild(i).gameObject, remap, pairs);
                child.transform.SetParentRaw(dt);
            }
            return dst;
        }

        internal static bool IsEngineType(Type t)
        {
            return t.Assembly == typeof(Object).Assembly;
        }

        static readonly Dictionary<Type, List<FieldInfo>> s_fields = new Dictionary<Type, List<FieldInfo>>();

        static List<FieldInfo> Fields(Type type, bool all)
        {
            List<FieldInfo> list;
            if (s_fields.TryGetValue(type, out list))
                return list;
            list = new List<FieldInfo>();
            // Component's own fields (its object, whether it woke and started) belong to the copy, not the original.
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && !all)
                        continue;
                    if (all || IsEngineType(t) || (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), true))
                        list.Add(f);
                }
            }
            s_fields[type] = list;
            return list;
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> remap, bool all)
        {
            foreach (FieldInfo f in Fields(src.GetType(), all))
            {
                if (typeof(Delegate).IsAssignableFrom(f.FieldType) && !all)
                    continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), remap, 0));
            }
        }

        static object CopyValue(object v, Dictionary<object, object> remap, int depth)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Delegate)
                return v;
            object mapped;
            if (remap.TryGetValue(v, out mapped))
                return mapped;
            if (v is Object || depth > 8)
                return v;
            Type t = v.GetType();
            if (t.IsValueType)
                return v;
            if (v is Array)
            {
                Array a = (Array)v;
                Array na = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    na.SetValue(CopyValue(a.GetValue(i), remap, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList l = (IList)v;
                IList nl = (IList)Activator.CreateInstance(t);
                foreach (object e in l)
                    nl.Add(CopyValue(e, remap, depth + 1));
                return nl;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is IEnumerable))
            {
                // as the engine's serializer, a class without a parameterless constructor (a graph's node link) is made without one
                object n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                // Registering the copy makes two fields that share one serializable instance share
                // its single copy, unlike Unity, whose serializer (without SerializeReference)
                // stores each such field inline and so gives the clone two separate instances.
                remap[v] = n;
                if (v is ISerializationCallbackReceiver)
                    ((ISerializationCallbackReceiver)v).OnBeforeSerialize();
                foreach (FieldInfo f in Fields(t, false))
                    f.SetValue(n, CopyValue(f.GetValue(v), remap, depth + 1));
                if (n is ISerializationCallbackReceiver)
                    ((ISerializationCallbackReceiver)n).OnAfterDeserialize();
                return n;
            }
            // Any other reference, such as a Dictionary or HashSet, is returned unchanged, so the
            // original and the copy share one instance, unlike Unity, which does not serialize
            // such types and leaves the clone with whatever its constructor or field initializer
            // made.
            return v;
        }
    }
}
