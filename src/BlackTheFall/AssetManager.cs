/*
 * Wraps asynchronous scene and asset-bundle loads in operation objects that a coroutine can yield,
 * and adds a static manager that tracks bundles by name. A load operation is polled through Update
 * until it returns false or reports IsDone; as an IEnumerator it keeps a yielding coroutine
 * waiting until IsDone. On start the manager loads the manifest bundle and reads the manifest into
 * a static field through a manifest operation; only after that does it report Ready. Level loads
 * take a counted reference on the level's bundle and its manifest dependencies, and level unloads
 * release them. A bundle is unloaded when its count drops to zero.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace BlackTheFall {
    /// <summary>
    /// Base of the polled operations: Update returns true while it still needs calls, IsDone
    /// reports completion, Progress gives a 0 to 1 fraction, and ActivateScene releases a level
    /// held back from activation.
    /// </summary>
    public abstract class AssetBundleLoadOperation : IEnumerator
    {
        public object Current
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// A coroutine that yields this operation keeps waiting while this returns true, so the
        /// wait ends exactly when IsDone becomes true.
        /// </summary>
        public bool MoveNext()
        {
            return !IsDone();
        }

        /// <summary>
        /// Empty: an operation is not restarted.
        /// </summary>
        public void Reset()
        {
        }

        public abstract float Progress();
        public abstract bool Update();
        public abstract bool IsDone();
        public abstract void ActivateScene(string levelName);
        public abstract void ActivateScene();

    }

    /// <summary>
    /// Starts a scene load in its constructor. If the engine returns no AsyncOperation, the
    /// operation counts as done and reports zero progress.
    /// </summary>
    public class LoadLevelOperation : AssetBundleLoadOperation
    {
        AsyncOperation _operation;
        protected string _levelName;

        /// <summary>
        /// With activate false, the engine holds the load at 0.9 progress and keeps the scene
        /// inactive until ActivateScene sets allowSceneActivation to true.
        /// </summary>
        public LoadLevelOperation(string levelName, bool isAdditive, bool activate)
        {
            if (isAdditive)
            {
                _operation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelName, LoadSceneMode.Additive);
            }
            else
            {
                _operation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelName, LoadSceneMode.Single);
            }

            _levelName = levelName;

            if (_operation != null)
            {
                _operation.allowSceneActivation = activate;
            }
        }

        public override float Progress()
        {
            if (_operation != null)
            {
                return _operation.progress;
            }
            return 0.0f;
        }

        /// <summary>
        /// Acts only when the name matches the one this operation was created with, so a request
        /// for another level is ignored.
        /// </summary>
        public override void ActivateScene(string levelName)
        {
            if (_operation != null)
            {
                if (levelName == _levelName)
                {
                    _operation.allowSceneActivation = true;
                }
            }
        }

        public override void ActivateScene()
        {
            if (_operation != null)
            {
                _operation.allowSceneActivation = true;
            }
        }

        /// <summary>
        /// True while the scene is still loading. With no AsyncOperation it still returns true, so
        /// pollers rely on IsDone being true to drop it.
        /// </summary>
        public override bool Update()
        {
            if (_operation != null)
            {
                return !_operation.isDone;
            }
            return true;
        }

        public override bool IsDone()
        {
            return (_operation == null || _operation.isDone);
        }
    }

    /// <summary>
    /// Asset loads have no scene to activate, so both ActivateScene overloads do nothing.
    /// </summary>
    public abstract class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
    {
        public abstract T GetAsset<T>() where T : UnityEngine.Object;

        public override void ActivateScene(string levelName) { }
        public override void ActivateScene() { }
    }

    /// <summary>
    /// Already finished when constructed: it hands back the given object. GetAsset gives null when
    /// that object is not of type T.
    /// </summary>
    public class AssetBundleLoadAssetOperationSimulation : AssetBundleLoadAssetOperation
    {
        UnityEngine.Object _simulatedObject;

        public AssetBundleLoadAssetOperationSimulation(UnityEngine.Object simulatedObject)
        {
            _simulatedObject = simulatedObject;
        }

        public override T GetAsset<T>()
        {
            return _simulatedObject as T;
        }

        public override bool Update()
        {
            return false;
        }

        public override bool IsDone()
        {
            return true;
        }

        public override float Progress()
        {
            return 1.0f;
        }
    }

    /// <summary>
    /// Loads the AssetBundleManifest from the manifest bundle. Once the request completes, it
    /// publishes the manifest in AssetManager.AssetBundleManifestObject so that later bundle loads
    /// can look up dependencies.
    /// </summary>
    public class AssetBundleLoadManifestOperation : AssetBundleLoadAssetOperationFull
    {
        public AssetBundleLoadManifestOperation(string bundleName, string assetName, Type type) : base(bundleName, assetName,type)
        {
        }

        public override bool Update()
        {
            // The base call only starts the request and returns false as soon as the request has
            // started, so the completion check below is what ends polling here.
            base.Update();

            if (_request != null && _request.isDone)
            {
                AssetManager.AssetBundleManifestObject = GetAsset<AssetBundleManifest>();                
                return false;
            }
            else
                return true;
        }
    }

    

    /// <summary>
    /// Bookkeeping for one bundle held by AssetManager. The count starts at 1 for the load that
    /// created the entry, and each further LoadAssetBundle call for the same name adds one.
    /// </summary>
    public class LoadedAssetBundle
    {
        public AssetBundle assetBundle;
        public int referencedCount;

        public LoadedAssetBundle(AssetBundle assetBundle)
        {
            this.assetBundle = assetBundle;
            referencedCount = 1;
        }
    }

    /// <summary>
    /// Loads one asset from a bundle the manager holds. Done when the asset request finishes, or
    /// at once when the bundle could not be loaded.
    /// </summary>
    public class AssetBundleLoadAssetOperationFull : AssetBundleLoadAssetOperation
    {
        protected string _bundleName;
        protected string _assetName;
        protected Type _type;
        protected AssetBundleRequest _request;
        /// <summary>
        /// Copied from the error AssetManager recorded for the bundle. Once it is set, the
        /// operation stops polling and counts as done without ever making a request.
        /// </summary>
        protected string _error;

        public AssetBundleLoadAssetOperationFull(string bundleName, string assetName, Type type)
        {
            _bundleName = bundleName;
            _assetName = assetName;
            _type = type;
        }

        /// <summary>
        /// Null until the request has finished, and also null when the loaded asset is not a T.
        /// </summary>
        public override T GetAsset<T>()
        {
            if (_request != null && _request.isDone)
                return _request.asset as T;
            return null;
        }

        /// <summary>
        /// Starts the asset request once the bundle is loaded; true while more calls are needed.
        /// </summary>
        public override bool Update()
        {
            // Once a request exists or the bundle has failed, Update has nothing more to do.
            if (_request != null || _error != null)
                return false;

            // There are three outcomes: the bundle is loaded, it failed (error set), or it is not
            // loaded yet (null with no error). In the last case true is returned so the operation
            // is polled again.
            LoadedAssetBundle bundle = AssetManager.GetLoadedAssetBundle(_bundleName, out _error);
            if (bundle != null)
            {
                _request = bundle.assetBundle.LoadAssetAsync(_assetName, _type);
                return false;
            }

            if (_error != null)
                Debug.LogError("[AssetManager] " + _error);
            return _error == null;
        }

        public override bool IsDone()
        {
            // Done either when the bundle failed before any request was made or when the request
            // has finished. A bundle that never loads and never fails leaves the operation not
            // done.
            return (_request == null && _error != null) || (_request != null && _request.isDone);
        }

        public override float Progress()
        {
            // Stays at 0 until the bundle is available and the request has started.
            return _request != null ? _request.progress : 0.0f;
        }
    }

    /// <summary>
    /// Loads levels through the engine's scene manager and keeps reference-counted asset bundles
    /// (with the dependencies the manifest lists) from the AssetBundles folder under the data path.
    /// Ready once the manifest, if there is one, has been read.
    /// </summary>
    public class AssetManager : MonoBehaviour
    {
        /// <summary>
        /// The folder name doubles as the manifest bundle's name, so the manifest is read from
        /// AssetBundles/AssetBundles under the data path.
        /// </summary>
        public const string c_bundleFolder = "AssetBundles";

        /// <summary>
        /// Static, so it outlives any single manager; Start skips reading the manifest when this is
        /// already set.
        /// </summary>
        public static AssetBundleManifest AssetBundleManifestObject;

        static AssetManager _instance;
        public static AssetManager Instance { get { return _instance; } }

        /// <summary>
        /// Each gameplay scene "zXsY" comes with a static scene "zXsY_st" loaded before it.
        /// </summary>
        public bool useStaticScenes = true;

        public LoadingProfiler Profiler;

        bool _ready;
        public static bool Ready { get { return _instance != null && _instance._ready; } }

        /// <summary>
        /// These tables are static and shared by every manager instance: loaded bundles by name,
        /// load failures by name, level loads by level name until they are finished or unloaded,
        /// and the operations polled each frame.
        /// </summary>
        static Dictionary<string, LoadedAssetBundle> _loadedBundles = new Dictionary<string, LoadedAssetBundle>();
        static Dictionary<string, string> _bundleErrors = new Dictionary<string, string>();
        static Dictionary<string, LoadLevelOperation> _levelOperations = new Dictionary<string, LoadLevelOperation>();
        static List<AssetBundleLoadOperation> _inProgress = new List<AssetBundleLoadOperation>();

        void Awake()
        {
            // A second manager destroys only its own component and leaves its GameObject in place,
            // so the first instance keeps serving.
            if (_instance != null && _instance != this)
            {
                Destroy(this);
                return;
            }
            _instance = this;

            // Makes sure a LoadingProfiler exists on the same object, adding one if it is missing.
            Profiler = GetComponent<LoadingProfiler>();
            if (Profiler == null)
                Profiler = gameObject.AddComponent<LoadingProfiler>();
        }

        IEnumerator Start()
        {
            // Without a manifest bundle every level is a built-in scene.
            if (AssetBundleManifestObject == null && System.IO.File.Exists(BundlePath(c_bundleFolder)))
            {
                // The manifest bundle is loaded without dependencies because no manifest exists
                // yet to list them. The operation is then polled by Update, and the yield waits
                // for IsDone.
                LoadAssetBundle(c_bundleFolder, false);
                AssetBundleLoadManifestOperation op = new AssetBundleLoadManifestOperation(c_bundleFolder, "AssetBundleManifest", typeof(AssetBundleManifest));
                _inProgress.Add(op);
                yield return op;
            }
            // Set even if the manifest could not be read, because the manifest operation also ends
            // as done when its bundle failed to load.
            _ready = true;
            LoadingProfiler.AddEvent("AssetManager ready");
        }

        void Update()
        {
            // Walks backwards so that removing an entry does not skip the next one. An operation
            // leaves the list once its Update returns false or it reports done.
            for (int i = _inProgress.Count - 1; i >= 0; --i)
            {
                AssetBundleLoadOperation op = _inProgress[i];
                if (!op.Update() || op.IsDone())
                    _inProgress.RemoveAt(i);
            }
        }

        void OnDestroy()
        {
            // Only the registered instance clears the singleton, so destroying a rejected
            // duplicate leaves it in place.
            if (_instance == this)
                _instance = null;
        }

        static string BundlePath(string bundleName)
        {
            // Example: a bundle named level1 resolves to dataPath/AssetBundles/level1.
            return System.IO.Path.Combine(System.IO.Path.Combine(Application.dataPath, c_bundleFolder), bundleName);
        }

        /// <summary>
        /// Bundles are used unless the level-select debug menu turns them off.
        /// </summary>
        static bool UseAssetBundles()
        {
            return SceneLoadOverride.Instance == null || SceneLoadOverride.Instance.useAssetBundles;
        }

        public static LoadedAssetBundle GetLoadedAssetBundle(string bundleName, out string error)
        {
            LoadedAssetBundle bundle;
            // A recorded failure takes precedence over a loaded entry. A null result with a null
            // error means the bundle has not been loaded yet.
            if (_bundleErrors.TryGetValue(bundleName, out error))
                return null;
            _loadedBundles.TryGetValue(bundleName, out bundle);
            return bundle;
        }

        /// <summary>
        /// Adds a reference to the bundle, loading it and its dependencies on the first one. A
        /// missing file is recorded as an error only when required.
        /// </summary>
        static bool LoadAssetBundle(string bundleName, bool withDependencies)
        {
            LoadedAssetBundle loaded;
            // A bundle that is already loaded just gains a reference; its dependencies are not
            // counted again.
            if (_loadedBundles.TryGetValue(bundleName, out loaded))
            {
                loaded.referencedCount++;
                return true;
            }

            string path = BundlePath(bundleName);
            AssetBundle bundle = System.IO.File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            // A failed load stores an error string, which GetLoadedAssetBundle hands to waiting
            // asset operations. The bundle's dependencies are not loaded in that case.
            if (bundle == null)
            {
                _bundleErrors[bundleName] = "Asset bundle " + bundleName + " could not be loaded from " + path;
                return false;
            }

            // Clears a failure recorded by an earlier attempt, so later lookups find the new
            // bundle.
            _bundleErrors.Remove(bundleName);
            _loadedBundles.Add(bundleName, new LoadedAssetBundle(bundle));
            LoadingProfiler.AddEvent("Bundle " + bundleName);

            if (withDependencies && AssetBundleManifestObject != null)
            {
                // GetAllDependencies already lists indirect dependencies, so they are loaded
                // without recursing into their own, and each gains one reference per first load of
                // this bundle. Example: loading A, which needs B, gives A 1 and B 1; loading C,
                // which also needs B, raises B to 2; unloading A leaves B at 1.
                foreach (string dependency in AssetBundleManifestObject.GetAllDependencies(bundleName))
                    LoadAssetBundle(dependency, false);
            }
            return true;
        }

        /// <summary>
        /// Loads the level's bundle (when there is one) and starts loading the scene. With activate
        /// false the scene waits at 0.9 progress for FinishLoadLevel.
        /// </summary>
        public static AssetBundleLoadOperation LoadLevelAsync(string bundleName, string levelName, bool isAdditive, bool activate)
        {
            LoadingProfiler.AddEvent("Load " + levelName);

            // When the bundle file is missing or bundles are turned off, the scene is loaded by
            // name alone and no bundle reference is taken.
            if (UseAssetBundles() && System.IO.File.Exists(BundlePath(bundleName)))
                LoadAssetBundle(bundleName, true);

            LoadLevelOperation op = new LoadLevelOperation(levelName, isAdditive, activate);
            // A second load of the same level name replaces the earlier entry, so FinishLoadLevel
            // then reaches only the newest operation.
            _levelOperations[levelName] = op;
            return op;
        }

        /// <summary>
        /// Lets a level loaded without activation finish; a level not pending is ignored.
        /// </summary>
        public static void FinishLoadLevel(string levelName)
        {
            LoadLevelOperation op;
            // The entry is removed after activation, so a repeated call does nothing.
            if (_levelOperations.TryGetValue(levelName, out op))
            {
                LoadingProfiler.AddEvent("Activate " + levelName);
                op.ActivateScene(levelName);
                _levelOperations.Remove(levelName);
            }
        }

        /// <summary>
        /// Unloads the scene, then releases its bundle; the last unload of a group passes true to
        /// also free the assets nothing uses any more.
        /// </summary>
        public static IEnumerator UnloadLevelAsync(string bundleName, string levelName, bool unloadUnusedAssets)
        {
            LoadingProfiler.AddEvent("Unload " + levelName);
            // Drops any pending activation, so a later FinishLoadLevel for this name does nothing.
            _levelOperations.Remove(levelName);

            // The scene is unloaded only if it is loaded, but the bundle reference is released
            // either way.
            if (UnityEngine.SceneManagement.SceneManager.GetSceneByName(levelName).isLoaded)
            {
                AsyncOperation op = UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(levelName);
                // UnloadSceneAsync can return null, in which case there is nothing to wait for.
                if (op != null)
                    yield return op;
            }

            UnloadAssetBundle(bundleName);

            // Runs after the bundle release, so objects left by the freed bundle that nothing
            // references can be freed as well.
            if (unloadUnusedAssets)
                yield return Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Drops one reference; the last one unloads the bundle and its dependencies.
        /// </summary>
        public static void UnloadAssetBundle(string bundleName)
        {
            // Dependencies are released only when the bundle's own count reaches zero. This
            // mirrors LoadAssetBundle, which adds dependency references only on a bundle's first
            // load.
            if (ReleaseAssetBundle(bundleName) && AssetBundleManifestObject != null)
            {
                foreach (string dependency in AssetBundleManifestObject.GetAllDependencies(bundleName))
                    ReleaseAssetBundle(dependency);
            }
        }

        static bool ReleaseAssetBundle(string bundleName)
        {
            LoadedAssetBundle bundle;
            // Null, empty or unknown names are ignored, so unloading a level that was loaded
            // without a bundle releases nothing.
            if (string.IsNullOrEmpty(bundleName) || !_loadedBundles.TryGetValue(bundleName, out bundle))
                return false;

            // Returns true only when this call frees the bundle.
            if (--bundle.referencedCount > 0)
                return false;

            // Unload(false) frees the bundle but leaves objects already loaded from it in memory.
            bundle.assetBundle.Unload(false);
            _loadedBundles.Remove(bundleName);
            return true;
        }
    }
}
