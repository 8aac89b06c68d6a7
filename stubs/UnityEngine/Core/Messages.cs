// Stand-in for the engine's message dispatch: methods such as Awake, Start and Update are found by name
// (private ones too, the most derived declaration first) and called by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class Messages
    {
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_cache = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        internal static MethodInfo Find(Type type, string name)
        {
            Dictionary<string, MethodInfo> byName;
            if (!s_cache.TryGetValue(type, out byName))
                s_cache[type] = byName = new Dictionary<string, MethodInfo>();
            MethodInfo m;
            if (byName.TryGetValue(name, out m))
                return m;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (mi.Name != name || mi.IsGenericMethodDefinition || mi.GetParameters().Length > 1)
                        continue;
                    if (m == null || mi.GetParameters().Length < m.GetParameters().Length)
                        m = mi;
                }
                if (m != null)
                    break;
            }
            byName[name] = m;
            return m;
        }

        internal static bool Has(object target, string name)
        {
            return Find(target.GetType(), name) != null;
        }

        // Calls a message with no argument; a message written as a coroutine (IEnumerator Start()) is started as one.
        internal static bool Send(object target, string name)
        {
            return SendWithArg(target, name, null);
        }

        internal static bool SendWithArg(object target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
                return false;
            object r = Invoke(target, m, arg);
            IEnumerator e = r as IEnumerator;
            MonoBehaviour mb = target as MonoBehaviour;
            if (e != null && mb != null && mb.gameObject.activeInHierarchy)
                Coroutines.Start(mb, e, name);
            return true;
        }

        internal static object Call(object target, string name, object arg)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
                return null;
            return Invoke(target, m, arg);
        }

        static object Invoke(object target, MethodInfo m, object arg)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] args = ps.Length == 0 ? null : new object[] { arg ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Runtime.ReportException(ex.InnerException ?? ex);
                return null;
            }
            catch (ArgumentException ex)
            {
                Runtime.ReportException(ex);
                return null;
            }
        }
    }
}
