// Stand-in for the engine's PlayerPrefs: kept in a file under persistentDataPath.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_values;
        static string s_loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                // When persistentDataPath points somewhere other than at the last load, values
                // that were set but not saved are dropped, and the file at the new path is read
                // instead.
                if (s_values == null || s_loadedFrom != path)
                {
                    s_values = new Dictionary<string, object>();
                    s_loadedFrom = path;
                    if (File.Exists(path))
                        foreach (string line in File.ReadAllLines(path))
                        {
                            string[] p = line.Split('\t');
                            if (p.Length != 3)
                                continue;
                            string key = Unescape(p[1]);
                            if (p[0] == "i")
                                s_values[key] = int.Parse(p[2], CultureInfo.InvariantCulture);
                            else if (p[0] == "f")
                                s_values[key] = float.Parse(p[2], CultureInfo.InvariantCulture);
                            else
                                s_values[key] = Unescape(p[2]);
                        }
                }
                return s_values;
            }
        }

        static string Escape(string s) { return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n"); }
        static string Unescape(string s) { return s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\"); }

        internal static void Forget()
        {
            s_values = null;
        }

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var p in Values)
            {
                if (p.Value is int)
                    sb.Append("i\t").Append(Escape(p.Key)).Append('\t').Append(((int)p.Value).ToString(CultureInfo.InvariantCulture));
                else if (p.Value is float)
                    sb.Append("f\t").Append(Escape(p.Key)).Append('\t').Append(((float)p.Value).ToString("R", CultureInfo.InvariantCulture));
                else
                    sb.Append("s\t").Append(Escape(p.Key)).Append('\t').Append(Escape((string)p.Value));
                sb.Append('\n');
            }
            // Save is the only method in this class that writes the file, unlike Unity, which also
            // writes the prefs to disk when the application quits.
            File.WriteAllText(FilePath, sb.ToString());
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void SetInt(string key, int value) { Values[key] = value; }
        public static void SetFloat(string key, float value) { Values[key] = value; }
        public static void SetString(string key, string value) { Values[key] = value; }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is int ? (int)v : defaultValue;
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is float ? (float)v : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, ""); }
        public static string GetString(string key, string defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is string ? (string)v : defaultValue;
        }
    }
}
