using UnityEngine;
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace BlackTheFall {
    /// <summary>
    /// Lets a coroutine yield on a load. MoveNext stays true until IsDone, and Current is always
    /// null, so the coroutine resumes once per frame until the load completes.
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
        public bool MoveNext()
        {
            return !IsDone();
        }

        public void Reset()
        {
        }

        public abstract float Progress();
        public abstract bool Update();
        public abstract bool IsDone();
        public abstract void ActivateScene(string levelName);
        public abstract void ActivateScene();

    }

    public class LoadLevelOperation : AssetBundleLoadOperation
    {
        AsyncOperation _operation;
        protected string _levelName;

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
                // With activate false, Unity holds progress at 0.9 and isDone stays false until
                // ActivateScene is called.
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

        public override void ActivateScene(string levelName)
        {
            if (_operation != null)
            {
                // A call naming a different level is ignored.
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
            // A null operation counts as done, so coroutines waiting on it still finish.
            return (_operation == null || _operation.isDone);
        }
    }

    public abstract class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
    {
        public abstract T GetAsset<T>() where T : UnityEngine.Object;

        public override void ActivateScene(string levelName) { }
        public override void ActivateScene() { }
    }

    /// <summary>
    /// Completes at once with a preset object. GetAsset returns null when that object is not a T.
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

    public class AssetBundleLoadManifestOperation : AssetBundleLoadAssetOperationFull
    {
        public AssetBundleLoadManifestOperation(string bundleName, string assetName, Type type) : base(bundleName, assetName,type)
        {
        }

        public override bool Update()
        {
            base.Update();

            // Publishes the manifest globally once the request finishes; returns true until then.
            if (_request != null && _request.isDone)
            {
                AssetManager.AssetBundleManifestObject = GetAsset<AssetBundleManifest>();                
                return false;
            }
            else
                return true;
        }
    }

    

    public class LoadedAssetBundle
    {
        public AssetBundle assetBundle;
        /// <summary>
        /// Starts at 1, counting the load that created the entry.
        /// </summary>
        public int referencedCount;

        public LoadedAssetBundle(AssetBundle assetBundle)
        {
            this.assetBundle = assetBundle;
            referencedCount = 1;
        }
    }
}
