// Stand-in for the Unity engine (UnityEngine core module): materials, shaders and textures; property values are kept in dictionaries.
using System.Collections.Generic;

namespace UnityEngine
{
    // Property storage shared by Material and MaterialPropertyBlock.
    internal sealed class ShaderProperties
    {
        public readonly Dictionary<string, float> floats = new();
        public readonly Dictionary<string, Color> colors = new();
        public readonly Dictionary<string, Vector4> vectors = new();
        public readonly Dictionary<string, Texture> textures = new();

        public bool IsEmpty => floats.Count == 0 && colors.Count == 0 && vectors.Count == 0 && textures.Count == 0;
        public bool Has(string name) => floats.ContainsKey(name) || colors.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name);
        public void Clear() { floats.Clear(); colors.Clear(); vectors.Clear(); textures.Clear(); }

        public ShaderProperties Copy()
        {
            var c = new ShaderProperties();
            foreach (var p in floats) c.floats[p.Key] = p.Value;
            foreach (var p in colors) c.colors[p.Key] = p.Value;
            foreach (var p in vectors) c.vectors[p.Key] = p.Value;
            foreach (var p in textures) c.textures[p.Key] = p.Value;
            return c;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new();
        internal static readonly ShaderProperties globals = new();

        // Every name finds a shader; the same name gives the same instance.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // An unknown name gets a new shader here, while Unity's Shader.Find returns null for a
            // shader it does not have.
            if (!byName.TryGetValue(name, out var s) || !s) byName[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalColor(string name, Color value) => globals.colors[name] = value;
        public static void SetGlobalFloat(string name, float value) => globals.floats[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals.vectors[name] = value;
        /// <summary>
        /// The values are dropped, so nothing can read them back, while Unity stores the array as a
        /// global shader property.
        /// </summary>
        public static void SetGlobalVectorArray(string name, Vector4[] values) { }
    }

    public class Material : Object
    {
        ShaderProperties props = new();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            props = source.props.Copy();
            name = source.name;
        }

        // A material answers yes for every property it has been given a value for.
        public bool HasProperty(string name) => props.Has(name);
        public void SetFloat(string name, float value) => props.floats[name] = value;
        public void SetColor(string name, Color value) => props.colors[name] = value;
        public void SetVector(string name, Vector4 value) => props.vectors[name] = value;
        public Color GetColor(string name) => props.colors.TryGetValue(name, out var v) ? v : props.vectors.TryGetValue(name, out var w) ? new Color(w.x, w.y, w.z, w.w) : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderProperties props = new();
        public bool isEmpty => props.IsEmpty;
        public void Clear() => props.Clear();
        public void SetFloat(string name, float value) => props.floats[name] = value;
        public void SetColor(string name, Color value) => props.colors[name] = value;
        public void SetVector(string name, Vector4 value) => props.vectors[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            props.Clear();
            if (other == null) return;
            foreach (var p in other.props.floats) props.floats[p.Key] = p.Value;
            foreach (var p in other.props.colors) props.colors[p.Key] = p.Value;
            foreach (var p in other.props.vectors) props.vectors[p.Key] = p.Value;
            foreach (var p in other.props.textures) props.textures[p.Key] = p.Value;
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Sprite : Object { }
}
