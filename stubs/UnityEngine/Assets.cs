// Stand-in for UnityEngine's asset access. Resources finds every live object; a placeholder asset
// bundle is a text file listing the assets it holds, one per line as "name | type | detail", where the
// detail is a material's shader name, a shader's properties, a compute shader's kernels (separated
// by commas) or a model's material; the bundle turns them into blank assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live<T>().ToArray();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            T found = Engine.Live<T>().FirstOrDefault(o => o.name == path);
            if (found) return found;
            T made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = path;
            return made;
        }
    }

    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        static readonly List<string> open = new List<string>();
        string path;

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full) || open.Contains(full)) return null;
            AssetBundle bundle = new AssetBundle { path = full, name = Path.GetFileName(full) };
            foreach (string line in File.ReadAllLines(full))
            {
                string[] parts = line.Split('|').Select(p => p.Trim()).ToArray();
                if (parts.Length < 2 || parts[0].Length == 0 || parts[0].StartsWith("#")) continue;
                string[] detail = parts.Length > 2 && parts[2].Length > 0 ? parts[2].Split(',').Select(p => p.Trim()).ToArray() : new string[0];
                bundle.assets.Add(Make(parts[0], parts[1], detail, bundle));
            }
            open.Add(full);
            return bundle;
        }
        static Object Make(string name, string type, string[] detail, AssetBundle bundle)
        {
            switch (type)
            {
                case "Shader": return new Shader(name, detail);
                case "Material":
                    Shader shader = bundle.assets.OfType<Shader>().FirstOrDefault(s => s.name == detail.FirstOrDefault()) ?? Shader.Find(detail.FirstOrDefault() ?? "") ?? new Shader(detail.FirstOrDefault() ?? "Hidden/Placeholder");
                    return new Material(shader) { name = name };
                case "ComputeShader": return new ComputeShader(detail) { name = name };
                case "GameObject":
                    // A prefab: an object outside every scene, copied into the scene by Instantiate.
                    GameObject go = new GameObject(name);
                    SceneManagement.SceneManager.RemoveRoot(go);
                    go.sceneValue = default;
                    if (detail.Length > 0) Model(go, bundle.assets.OfType<Material>().First(m => m.name == detail[0]));
                    return go;
                case "Texture2D": return new Texture2D(4, 4) { name = name };
                default: throw new InvalidDataException("Unknown placeholder asset type " + type + " in " + bundle.name);
            }
        }
        // By the asset's full name or, as a bundle finds its files, by the file name alone (a shader's last
        // name segment).
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name || Path.GetFileNameWithoutExtension(a.name) == name);
        public void Unload(bool unloadAllLoadedObjects)
        {
            open.Remove(path);
            if (unloadAllLoadedObjects) foreach (Object asset in assets) DestroyImmediate(asset);
            Destroy(this);
        }
        // A model prefab (a GameObject whose detail names a material of the bundle): a blank mesh drawn
        // with that material.
        static void Model(GameObject go, Material material)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
