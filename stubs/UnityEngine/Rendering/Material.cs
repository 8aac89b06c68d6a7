// Stand-in for the engine's Shader (found by name), Material and MaterialPropertyBlock: property dictionaries
// that keep what is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        Shader()
        {
        }

        // Every shader the game names exists here: the same object for the same name.
        public static Shader Find(string name)
        {
            Shader s;
            // A name not seen before makes and keeps a new shader. Unity's Find gives null for a
            // shader it cannot find, so code that checks for null never takes that branch here.
            if (!s_shaders.TryGetValue(name, out s))
                s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        // nothing reads shader globals back: nothing is drawn
        public static void SetGlobalTexture(string name, Texture value) { }
    }

    // Named values shared by Material and MaterialPropertyBlock.
    [Serializable]
    internal class PropertySet
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Set(string name, object v) { values[name] = v; }
        internal bool Has(string name) { return values.ContainsKey(name); }

        internal T Get<T>(string name, T fallback)
        {
            object v;
            return values.TryGetValue(name, out v) && v is T ? (T)v : fallback;
        }

        internal PropertySet Copy()
        {
            return new PropertySet { values = new Dictionary<string, object>(values) };
        }
    }

    public class Material : Object
    {
        PropertySet _props = new PropertySet();
        Shader _shader;

        Material()
        {
        }

        public Material(Shader shader)
        {
            _shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get { return _shader; } set { _shader = value; } }
        public Vector2 mainTextureOffset { get { return GetTextureOffset("_MainTex"); } set { SetTextureOffset("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }

        // shader keywords only change what would be drawn
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }

        /// <summary>
        /// Only names already set on this material, or copied into it, count here, so a new
        /// material answers false for every name. Unity checks the properties its shader declares,
        /// whether or not they were set.
        /// </summary>
        public bool HasProperty(string name) { return _props.Has(name); }

        public void SetFloat(string name, float value) { _props.Set(name, value); }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetColor(string name, Color value) { _props.Set(name, (Vector4)value); }
        public Color GetColor(string name) { return _props.Get(name, name == "_Color" ? (Vector4)Color.white : Vector4.zero); }
        public void SetVector(string name, Vector4 value) { _props.Set(name, value); }
        public void SetMatrix(string name, Matrix4x4 value) { _props.Set(name, value); }
        public void SetTexture(string name, Texture value) { _props.Set(name, value); }
        public void SetTextureOffset(string name, Vector2 value) { _props.Set(name + "_ST.offset", value); }
        public Vector2 GetTextureOffset(string name) { return _props.Get(name + "_ST.offset", Vector2.zero); }
        public void SetTextureScale(string name, Vector2 value) { _props.Set(name + "_ST.scale", value); }
        public Vector2 GetTextureScale(string name) { return _props.Get(name + "_ST.scale", Vector2.one); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _props = mat._props.Copy();
        }
    }

    public sealed class MaterialPropertyBlock
    {
        PropertySet _props = new PropertySet();

        public void Clear() { _props.values.Clear(); }

        public void SetFloat(string name, float value) { _props.Set(name, value); }
        public float GetFloat(string name) { return _props.Get(name, 0f); }
        public void SetColor(string name, Color value) { _props.Set(name, (Vector4)value); }
        public void SetVector(string name, Vector4 value) { _props.Set(name, value); }
        public Vector4 GetVector(string name) { return _props.Get(name, Vector4.zero); }
        public void SetFloatArray(string name, float[] values) { _props.Set(name, values); }
        public void SetVectorArray(string name, Vector4[] values) { _props.Set(name, values); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _props = other._props.Copy();
        }
    }

    public sealed class ShaderVariantCollection : Object
    {
        public bool isWarmedUp { get; private set; }
        public void WarmUp() { isWarmedUp = true; }
    }
}
