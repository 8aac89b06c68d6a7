// Stand-in for the engine's scenes. Engine scene files are not written: a scene's content is what the
// host registered for that name (StandIn.Host.RegisterScene); a scene nobody registered loads empty.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Loads and unloads wait in a queue that the host advances with ProcessLoads. Build makes the
    /// scene's data and runs the registered builder. While the builder runs, new objects go to that
    /// scene through SceneForNewObjects. Build then wakes the scene's roots and marks the
    /// level-load time. A Scene value only points at shared SceneData, so it equals copies that
    /// come from the same load.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal float progressValue;

        public bool isDone { get { return done; } }
        public float progress { get { return done ? 1f : progressValue; } }
        public bool allowSceneActivation { get; set; } = true;

        internal void Complete()
        {
            done = true;
            progressValue = 1f;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single, Additive
    }

    internal class SceneData
    {
        public string name;
        public int handle;
        public bool loaded;
    }

    public struct Scene
    {
        internal SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name { get { return data != null ? data.name : null; } }
        public bool isLoaded { get { return data != null && data.loaded; } }
        public int handle { get { return data != null ? data.handle : 0; } }

        public bool IsValid()
        {
            return data != null;
        }

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            SceneData d = data;
            if (d != null)
                foreach (GameObject go in Runtime.RootObjects())
                    if (go.sceneRef.data == d)
                        list.Add(go);
            return list.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) { return a.data == b.data; }
        public static bool operator !=(Scene a, Scene b) { return a.data != b.data; }
        public override bool Equals(object o) { return o is Scene && ((Scene)o).data == data; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        class Load
        {
            public string name;
            public LoadSceneMode mode;
            public AsyncOperation op;
            public int frames;
            public Scene unload;
        }

        static readonly Dictionary<string, Action> s_registered = new Dictionary<string, Action>();
        // build settings order: the scenes in the order the host registered them
        static readonly List<string> s_buildOrder = new List<string>();
        static readonly List<SceneData> s_loaded = new List<SceneData>();
        static readonly List<Load> s_pending = new List<Load>();
        static SceneData s_active;
        static SceneData s_building;
        static SceneData s_dontDestroy;
        static int s_nextHandle = 1;

        internal static Scene SceneForNewObjects { get { return new Scene(s_building ?? s_active); } }
        internal static Scene DontDestroyScene { get { return new Scene(s_dontDestroy); } }
        internal static bool Building { get { return s_building != null; } }

        internal static void Reset()
        {
            s_registered.Clear();
            s_buildOrder.Clear();
            s_loaded.Clear();
            s_pending.Clear();
            s_dontDestroy = new SceneData { name = "DontDestroyOnLoad", handle = s_nextHandle++, loaded = true };
            s_active = new SceneData { name = "boot", handle = s_nextHandle++, loaded = true };
            s_loaded.Add(s_active);
            s_building = null;
        }

        internal static void Register(string name, Action build)
        {
            if (!s_registered.ContainsKey(name))
                s_buildOrder.Add(name);
            s_registered[name] = build;
        }

        public static int sceneCount { get { return s_loaded.Count; } }

        public static Scene GetActiveScene()
        {
            return new Scene(s_active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scene.data.loaded || scene.data == s_dontDestroy)
                return false;
            s_active = scene.data;
            return true;
        }

        public static Scene GetSceneAt(int index)
        {
            return new Scene(s_loaded[index]);
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_loaded)
                if (d.name == name)
                    return new Scene(d);
            return new Scene();
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            return Enqueue(sceneName, mode).op;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            return LoadSceneAsync(s_buildOrder[sceneBuildIndex], mode);
        }

        static Load Enqueue(string sceneName, LoadSceneMode mode)
        {
            // Every name is queued here, whereas Unity logs an error and returns null for a scene
            // that is not in the build.
            Load l = new Load { name = sceneName, mode = mode, op = new AsyncOperation() };
            s_pending.Add(l);
            return l;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName)
        {
            return UnloadSceneAsync(GetSceneByName(sceneName));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Unity does not unload the last loaded scene; here that scene is queued like any
            // other, and unloading it leaves no active scene.
            if (!scene.IsValid() || !scene.isLoaded)
                return null;
            Load l = new Load { unload = scene, op = new AsyncOperation() };
            s_pending.Add(l);
            return l.op;
        }

        static void Unload(SceneData d)
        {
            foreach (GameObject go in new Scene(d).GetRootGameObjects())
                go.DestroyNow();
            d.loaded = false;
            s_loaded.Remove(d);
            if (s_active == d)
                s_active = s_loaded.Count > 0 ? s_loaded[0] : null;
        }

        // Builds a scene now from what the host registered for its name; its objects wake once all exist.
        internal static Scene Build(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_loaded.ToArray())
                    Unload(d);
            SceneData scene = new SceneData { name = name, handle = s_nextHandle++, loaded = true };
            s_loaded.Add(scene);
            if (mode == LoadSceneMode.Single || s_active == null)
                s_active = scene;
            Action build;
            if (s_registered.TryGetValue(name, out build))
            {
                SceneData outer = s_building;
                s_building = scene;
                try
                {
                    build();
                }
                finally
                {
                    s_building = outer;
                }
                ScriptOrder.Wake(new Scene(scene).GetRootGameObjects());
            }
            Time.LevelLoaded();
            return new Scene(scene);
        }

        // Advances the pending loads once a frame: a load reaches 0.9 after a frame, then completes on the
        // next frame if its activation is allowed; one load completes at a time, in order.
        internal static void ProcessLoads()
        {
            if (s_pending.Count == 0)
                return;
            Load l = s_pending[0];
            if (l.name == null)
            {
                s_pending.RemoveAt(0);
                if (l.unload.data != null && l.unload.data.loaded)
                    Unload(l.unload.data);
                l.op.Complete();
                return;
            }
            if (l.frames == 0)
            {
                l.frames++;
                l.op.progressValue = 0.9f;
                return;
            }
            if (!l.op.allowSceneActivation)
                return;
            s_pending.RemoveAt(0);
            Build(l.name, l.mode);
            l.op.Complete();
        }
    }
}
