// Stand-in for the engine's asset bundles and WWW. A bundle file here is plain text: each line
// "<bundle>: <dependency> <dependency>..." is read as the manifest's dependency list; loading another
// asset from a bundle finds it under Resources. Nothing is downloaded, so the bundle cache stays empty.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleManifest : Object
    {
        internal readonly Dictionary<string, string[]> m_Dependencies = new Dictionary<string, string[]>();

        public string[] GetAllDependencies(string assetBundleName)
        {
            var all = new List<string>();
            var todo = new Stack<string>();
            todo.Push(assetBundleName);
            while (todo.Count > 0)
            {
                string[] deps;
                if (m_Dependencies.TryGetValue(todo.Pop(), out deps))
                    foreach (string d in deps)
                        if (d != assetBundleName && !all.Contains(d))
                        {
                            all.Add(d);
                            todo.Push(d);
                        }
            }
            return all.ToArray();
        }
    }

    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        string m_Text;

        static AssetBundle()
        {
            StandIn.Host.resetHooks.Add(() => s_loaded.Clear());
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string name = Path.GetFileName(path);
            if (!File.Exists(path) || s_loaded.Exists(b => b.name == name))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = name, m_Text = File.ReadAllText(path) };
            s_loaded.Add(bundle);
            return bundle;
        }

        Object LoadAsset(string name, Type type)
        {
            if (type == typeof(AssetBundleManifest))
            {
                AssetBundleManifest m = new AssetBundleManifest { name = name };
                foreach (string line in m_Text.Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        m.m_Dependencies[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Split(new[] { ' ', ',', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                }
                return m;
            }
            return Resources.Load(name, type);
        }

        public AssetBundleRequest LoadAssetAsync(string name, Type type)
        {
            AssetBundleRequest r = new AssetBundleRequest { asset = LoadAsset(name, type) };
            r.Complete();
            return r;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            destroyed = true;
        }
    }

    // the cache of downloaded bundles: the stand-in downloads none, so it is always clean
    public static class Caching
    {
        public static bool CleanCache()
        {
            return true;
        }
    }

    // only held in a field by the scene loader; nothing is downloaded
    public class WWW
    {
    }
}
