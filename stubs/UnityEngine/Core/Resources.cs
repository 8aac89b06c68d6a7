// Stand-in for the engine's Resources: assets are files under Resources/ beside the program. Text assets
// are read from .xml/.txt/.bytes/.json; art the code loads ships as a blank placeholder file and loads as
// an empty object of the asked type.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text);
        }

        internal TextAsset(byte[] bytes)
        {
            _bytes = bytes;
        }

        public string text { get { return Encoding.UTF8.GetString(_bytes); } }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object loaded;

        public Object asset { get { return loaded; } }
    }

    public static class Resources
    {
        static readonly string[] s_textExtensions = { ".xml", ".txt", ".bytes", ".json", ".csv" };

        internal static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string basePath = Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(basePath);
            if (!Directory.Exists(dir))
                return null;
            foreach (string file in Directory.GetFiles(dir, Path.GetFileName(basePath) + ".*"))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                Object asset;
                if (Array.IndexOf(s_textExtensions, ext) >= 0)
                {
                    if (!systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                        continue;
                    asset = new TextAsset(File.ReadAllBytes(file));
                }
                else
                {
                    Type t = systemTypeInstance == typeof(Object) ? typeof(Texture2D) : systemTypeInstance;
                    // Prefabs and components are skipped, so loading a GameObject gives null here,
                    // unlike Unity, which returns the prefab asset.
                    if (t.IsAbstract || t == typeof(TextAsset) || typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject))
                        continue;
                    asset = (Object)Activator.CreateInstance(t, true);
                }
                asset.name = Path.GetFileName(path);
                return asset;
            }
            return null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            return LoadAsync(path, typeof(T));
        }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            ResourceRequest r = new ResourceRequest();
            // The load runs at once, so the request is complete before it is returned, unlike
            // Unity, which finishes it over later frames.
            r.loaded = Load(path, type);
            r.Complete();
            return r;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation op = new AsyncOperation();
            op.Complete();
            return op;
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Runtime.FindObjects(type, true).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Runtime.FindObjects(typeof(T), true).ConvertAll(o => (T)o).ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Runtime.RegisterAsset(so);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }
    }
}
