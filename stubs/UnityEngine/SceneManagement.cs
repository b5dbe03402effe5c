// Stand-in for UnityEngine.SceneManagement: named scenes with no content of their own. The host
// loads and unloads them; objects made while a scene is active belong to it, and DontDestroyOnLoad
// objects survive every load.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handleValue;
        SceneManager.SceneData Data => SceneManager.Find(handleValue);
        public string name => Data?.name;
        public bool isLoaded => Data?.loaded == true;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            SceneManager.SceneData data = Data ?? throw new ArgumentException("The scene is invalid.");
            return data.roots.Where(g => g).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public override bool Equals(object other) => other is Scene s && s.handleValue == handleValue;
        public override int GetHashCode() => handleValue;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int handle;
            public string name;
            public bool loaded = true;
            public readonly List<GameObject> roots = new List<GameObject>();
        }

        static readonly List<SceneData> scenes = new List<SceneData>();
        static SceneData persistent, active;
        static int lastHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        internal static SceneData Find(int handle) =>
            handle == 0 ? null : persistent?.handle == handle ? persistent : scenes.FirstOrDefault(s => s.handle == handle);
        static Scene Of(SceneData data) => new Scene { handleValue = data?.handle ?? 0 };

        public static Scene GetActiveScene() => Of(active);
        public static Scene GetSceneByName(string name) => Of(scenes.FirstOrDefault(s => s.name == name));

        static readonly List<(string, LoadSceneMode)> requested = new List<(string, LoadSceneMode)>();

        // Loads an empty scene by name at the start of the next frame, as Unity does. Single mode first
        // unloads every other scene and destroys its objects.
        public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single) => requested.Add((name, mode));
        internal static void LoadRequested()
        {
            foreach ((string name, LoadSceneMode mode) in requested.ToList()) { requested.Remove((name, mode)); Load(name, mode); }
        }
        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) foreach (SceneData old in scenes.ToList()) Unload(old);
            SceneData data = new SceneData { handle = ++lastHandle, name = name };
            scenes.Add(data);
            active = data;
            sceneLoaded?.Invoke(Of(data), mode);
        }

        static void Unload(SceneData data)
        {
            foreach (GameObject root in data.roots.ToList()) if (root) Object.DestroyImmediate(root);
            data.loaded = false;
            // The handler still sees the unloaded scene's name.
            sceneUnloaded?.Invoke(Of(data));
            scenes.Remove(data);
            if (active == data) active = scenes.LastOrDefault();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData data = Find(scene.handleValue) ?? throw new ArgumentException("The scene is invalid.");
            RemoveRoot(go);
            go.sceneValue = scene;
            data.roots.Add(go);
        }

        internal static void AddRoot(GameObject go)
        {
            if (Find(go.sceneValue.handleValue) == null) go.sceneValue = GetActiveScene();
            Find(go.sceneValue.handleValue)?.roots.Add(go);
        }
        internal static void RemoveRoot(GameObject go) => Find(go.sceneValue.handleValue)?.roots.Remove(go);

        internal static void MoveToPersistent(GameObject go)
        {
            if (persistent == null) persistent = new SceneData { handle = ++lastHandle, name = "DontDestroyOnLoad" };
            MoveGameObjectToScene(go, Of(persistent));
        }

        // Engine reset: no scenes but an empty start-up scene, which the first Single load replaces.
        internal static void Reset()
        {
            requested.Clear();
            scenes.Clear();
            persistent = null;
            active = new SceneData { handle = ++lastHandle, name = "" };
            scenes.Add(active);
        }
    }
}
