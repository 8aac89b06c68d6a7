// Stand-in for the engine's player loop: the live objects, the order of the per-frame messages,
// Invoke timers and deferred destruction.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    static class Runtime
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Component> s_components = new List<Component>();
        static readonly List<Object> s_assets = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> s_toDestroy = new List<KeyValuePair<Object, float>>();

        class InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public float at;
            public float repeat;
        }

        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();

        // engine parts that act once a frame (animators, agents, audio...), after Update
        internal static readonly List<Action> frameHooks = new List<Action>();
        internal static readonly List<Exception> exceptions = new List<Exception>();

        internal static void Reset()
        {
            // objects that OnDestroy handlers create while the world empties go too
            for (int pass = 0; pass < 10 && s_objects.Exists(go => !go.destroyed); pass++)
                foreach (GameObject go in s_objects.ToArray())
                    if (!go.destroyed && go.transform.parent == null)
                        go.DestroyNow();
            s_objects.Clear();
            s_components.Clear();
            s_assets.Clear();
            s_toDestroy.Clear();
            s_invokes.Clear();
            exceptions.Clear();
            Coroutines.Clear();
        }

        internal static void Register(GameObject go)
        {
            s_objects.Add(go);
        }

        internal static void Unregister(GameObject go)
        {
            s_objects.Remove(go);
        }

        internal static void RegisterComponent(Component c)
        {
            s_components.Add(c);
        }

        internal static void UnregisterComponent(Component c)
        {
            s_components.Remove(c);
        }

        internal static void RegisterAsset(Object o)
        {
            s_assets.Add(o);
        }

        internal static IEnumerable<GameObject> AllObjects()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (!go.destroyed && go.scene.isLoaded)
                    yield return go;
        }

        internal static IEnumerable<GameObject> RootObjects()
        {
            foreach (GameObject go in AllObjects())
                if (go.transform.parent == null)
                    yield return go;
        }

        internal static List<Object> FindObjects(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            if (typeof(GameObject).IsAssignableFrom(type) || type == typeof(Object))
                foreach (GameObject go in AllObjects())
                    if (includeInactive || go.activeInHierarchy)
                        list.Add(go);
            if (type != typeof(GameObject))
            {
                foreach (Component c in s_components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c) && c.gameObject.scene.isLoaded && (includeInactive || c.gameObject.activeInHierarchy))
                        list.Add(c);
                foreach (Object o in s_assets)
                    if (!o.destroyed && type.IsInstanceOfType(o))
                        list.Add(o);
            }
            return list;
        }

        internal static void ReportException(Exception ex)
        {
            exceptions.Add(ex);
            Debug.LogException(ex);
        }

        // destruction at the end of the frame
        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.pendingDestroy && delay > 0f)
                return;
            obj.pendingDestroy = delay <= 0f;
            s_toDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        static void ProcessDestroys()
        {
            foreach (var p in s_toDestroy.ToArray())
            {
                if (p.Value > Time.time)
                    continue;
                s_toDestroy.Remove(p);
                if (!p.Key.destroyed)
                    p.Key.DestroyNow();
            }
        }

        // Invoke / InvokeRepeating
        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_invokes.Add(new InvokeEntry { target = target, method = method, at = Time.time + time, repeat = repeat });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            s_invokes.RemoveAll(e => e.target == target && (method == null || e.method == method));
        }

        static void ProcessInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(e))
                    continue;
                if (e.target == null)
                {
                    s_invokes.Remove(e);
                    continue;
                }
                if (e.at > Time.time || !e.target.gameObject.activeInHierarchy)
                    continue;
                if (e.repeat > 0f)
                    e.at += e.repeat;
                else
                    s_invokes.Remove(e);
                Messages.Send(e.target, e.method);
            }
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (Component c in s_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb != null && !mb.destroyed && mb.started && mb.isActiveAndEnabled && mb.gameObject.scene.isLoaded)
                    list.Add(mb);
            }
            return list;
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in Running())
                if (!mb.destroyed && mb.isActiveAndEnabled && Messages.Has(mb, message))
                    Messages.Send(mb, message);
        }

        static void RunStarts()
        {
            foreach (Component c in s_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || mb.started || mb.destroyed || !mb.awoken || !mb.isActiveAndEnabled)
                    continue;
                mb.started = true;
                Messages.Send(mb, "Start");
            }
        }

        // the physics step: each active non-kinematic rigidbody moves by its velocity (no gravity, no collision
        // response); one under another body is a jointed part (a ragdoll's bone) and stays, joints being unsimulated
        static void MoveBodies()
        {
            foreach (Component c in s_components.ToArray())
            {
                Rigidbody body = c as Rigidbody;
                if (body != null && !body.destroyed && !body.isKinematic && body.gameObject.activeInHierarchy && body.gameObject.scene.isLoaded
                    && (body.transform.parent == null || body.transform.parent.GetComponentInParent<Rigidbody>() == null))
                    body.position += body.velocity * Time.fixedDeltaTime;
            }
        }

        // One frame of the player loop.
        internal static void Step()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            RunStarts();

            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixed();
                CallAll("FixedUpdate");
                MoveBodies();
                Coroutines.Tick(Coroutine.Wait.Fixed);
                Time.EndFixed();
            }

            RunStarts();
            CallAll("Update");
            ProcessInvokes();
            Coroutines.Tick(Coroutine.Wait.Frame);
            foreach (Action hook in frameHooks.ToArray())
                hook();
            CallAll("LateUpdate");
            SceneManager.ProcessLoads();
            // OnGUI is called once a frame here, unlike Unity, which may call it several times a
            // frame, once for each GUI event such as layout, repaint or input.
            CallAll("OnGUI");
            Coroutines.Tick(Coroutine.Wait.EndOfFrame);
            ProcessDestroys();
        }

        internal static void BroadcastAll(string message, object arg)
        {
            foreach (Component c in s_components.ToArray())
                if (c is MonoBehaviour && !c.destroyed && ((MonoBehaviour)c).isActiveAndEnabled)
                    Messages.SendWithArg(c, message, arg);
        }
    }
}
