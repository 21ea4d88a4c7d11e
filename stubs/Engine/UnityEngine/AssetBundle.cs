// Stand-in for the Unity engine (UnityEngine): an asset bundle in the stand-in's plainest format, a
// JSON file of prefabs. A prefab node has a name, optionally an animator (parameters by type, layers
// with their default state), materials (which give it a SkinnedMeshRenderer) and children.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        // Like Unity, a file that is no bundle gives null and an error.
        public static AssetBundle LoadFromFile(string path)
        {
            // Only parse errors are caught, so a missing file throws here, whereas Unity's
            // LoadFromFile gives null and logs an error.
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    var bundle = new AssetBundle { name = Path.GetFileName(path) };
                    foreach (JsonElement prefab in document.RootElement.GetProperty("prefabs").EnumerateArray()) bundle.assets.Add(Build(prefab, null));
                    return bundle;
                }
            }
            catch (System.Exception exception) when (exception is JsonException || exception is KeyNotFoundException || exception is System.InvalidOperationException)
            {
                Debug.LogError("Unable to read header from archive file: " + path);
                return null;
            }
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return assets.OfType<T>().ToArray();
        }

        private static GameObject Build(JsonElement node, Transform parent)
        {
            var go = new GameObject(node.GetProperty("name").GetString(), false);
            go.transform.SetParent(parent, false);
            if (node.TryGetProperty("animator", out JsonElement animator))
            {
                Animator a = go.AddComponent<Animator>();
                a.controllerParameters = animator.GetProperty("parameters").EnumerateObject()
                    .Select(p => new AnimatorControllerParameter { name = p.Name, type = System.Enum.Parse<AnimatorControllerParameterType>(p.Value.GetString()) }).ToArray();
                a.layers = animator.GetProperty("layers").EnumerateObject().Select(l => new[] { l.Name, l.Value.GetString() }).ToArray();
            }
            if (node.TryGetProperty("materials", out JsonElement materials))
            {
                go.AddComponent<SkinnedMeshRenderer>().sharedMaterials = materials.EnumerateArray().Select(BuildMaterial).ToArray();
            }
            if (node.TryGetProperty("children", out JsonElement children))
            {
                foreach (JsonElement child in children.EnumerateArray()) Build(child, go.transform);
            }
            return go;
        }

        private static Material BuildMaterial(JsonElement node)
        {
            var material = new Material(Shader.Find(node.GetProperty("shader").GetString())) { name = node.GetProperty("name").GetString() };
            if (node.TryGetProperty("colors", out JsonElement colors))
            {
                foreach (JsonProperty color in colors.EnumerateObject())
                {
                    float[] c = color.Value.EnumerateArray().Select(v => v.GetSingle()).ToArray();
                    material.SetColor(color.Name, new Color(c[0], c[1], c[2], c[3]));
                }
            }
            return material;
        }
    }
}
