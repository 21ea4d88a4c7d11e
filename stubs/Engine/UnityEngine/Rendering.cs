// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering): renderers, shaders, materials and
// render queues. Nothing is drawn; a material keeps its values, keywords and render queue, and knows
// its shader's properties.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Renderer, shader and material records for code that sets up materials. Shader.Find builds a
    /// fresh Shader from a fixed table on each call and returns null for any other name.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class Texture : Object
    {
    }

    public sealed class Shader : Object
    {
        // The HDRP shaders the plugin asks for, with the property names HDRP documents for them.
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[] { "_BaseColor", "_BaseColorMap", "_SurfaceType", "_Metallic", "_Smoothness", "_EmissiveColor", "_EmissiveColorMap", "_AlphaCutoffEnable", "_AlphaCutoff", "_AlphaCutoffShadow", "_DoubleSidedEnable" },
            ["HDRP/Unlit"] = new[] { "_UnlitColor", "_UnlitColorMap", "_SurfaceType", "_AlphaCutoffEnable", "_AlphaCutoff", "_DoubleSidedEnable", "_EmissiveColor" },
        };

        internal HashSet<string> properties;

        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported
        {
            get { return true; }
        }

        public static Shader Find(string name)
        {
            return Known.TryGetValue(name, out string[] names) ? new Shader { name = name, properties = new HashSet<string>(names) } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; private set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) { return shader.properties.Contains(name); }
        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { return values.TryGetValue(name, out object v) ? (Color)v : default; }
        public void SetFloat(string name, float value) { values[name] = value; }
        public float GetFloat(string name) { return values.TryGetValue(name, out object v) ? (float)v : 0f; }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return values.TryGetValue(name, out object v) ? (Texture)v : null; }
        public void SetTextureScale(string name, Vector2 value) { values[name + "_ST.scale"] = value; }
        public Vector2 GetTextureScale(string name) { return values.TryGetValue(name + "_ST.scale", out object v) ? (Vector2)v : Vector2.one; }
        public void SetTextureOffset(string name, Vector2 value) { values[name + "_ST.offset"] = value; }
        public Vector2 GetTextureOffset(string name) { return values.TryGetValue(name + "_ST.offset", out object v) ? (Vector2)v : Vector2.zero; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        AlphaTest = 2450
    }
}
