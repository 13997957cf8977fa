// Stand-in for Unity's Shader, Material and MaterialPropertyBlock. Shader.Find returns only shaders the host has
// registered (Shader.Register, a host hook), else null. Materials keep the textures, floats, colours, texture
// scales and offsets (all seen by HasProperty), keywords, tags and render queue set on them; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Registered = new();

        public bool isSupported { get; private set; }
        public int renderQueue => 2000;

        public static Shader Find(string name)
        {
            lock (s_Registered) return name != null && s_Registered.TryGetValue(name, out var shader) && shader ? shader : null;
        }

        // Host hook (not Unity API): makes a supported shader that Find(name) returns from now on.
        public static Shader Register(string name)
        {
            var shader = new Shader { name = name, isSupported = true };
            lock (s_Registered) s_Registered[name] = shader;
            return shader;
        }
    }

    // Property values by name, as kept by Material and MaterialPropertyBlock.
    internal sealed class PropertyValues : Dictionary<string, object>
    {
        internal PropertyValues() { }
        internal PropertyValues(PropertyValues other) : base(other) { }
        internal T Get<T>(string name, T fallback) => TryGetValue(name, out var v) && v is T t ? t : fallback;
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyValues m_Values = new();

        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.m_Values) m_Values[pair.Key] = pair.Value; }
    }

    public class Material : Object
    {
        // Fields only (no auto-properties) so that Instantiate's field copy duplicates every collection.
        PropertyValues m_Values = new();
        Dictionary<string, Vector2> m_Scales = new(), m_Offsets = new();
        List<string> m_Keywords = new();
        Dictionary<string, string> m_Tags = new();
        int m_RenderQueue = -1;
        Shader m_Shader;

        public Material(Shader shader)
        {
            m_Shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = "";
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values = new PropertyValues(source.m_Values);
            m_Scales = new Dictionary<string, Vector2>(source.m_Scales);
            m_Offsets = new Dictionary<string, Vector2>(source.m_Offsets);
            m_Keywords = new List<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
            m_RenderQueue = source.m_RenderQueue;
        }

        internal override Object CloneObject()
        {
            var copy = new Material(this);
            copy.hideFlags = hideFlags;
            return copy;
        }

        // -1 (the default) means "the shader's queue".
        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public void SetFloat(string name, float value) => m_Values[name] = value;
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public float GetFloat(string name) => m_Values.Get(name, 0f);
        public Texture GetTexture(string name) => m_Values.Get<Texture>(name, null);
        // Unity asks the shader; the stand-in's shaders declare no properties, so this reports what was set.
        public bool HasProperty(string name) => m_Values.ContainsKey(name) || m_Scales.ContainsKey(name) || m_Offsets.ContainsKey(name);

        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set { m_Keywords.Clear(); foreach (var k in value ?? Array.Empty<string>()) EnableKeyword(k); }
        }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag);
            else m_Tags[tag] = val;
        }
    }
}
