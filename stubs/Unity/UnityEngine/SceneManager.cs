// Stand-in for the engine's scenes: a scene is built by the host's scene table (one builder per
// scene name, adding that scene's root objects) in place of the scene file.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        private static int nextHandle;
        public readonly int handle = ++nextHandle;
        public string name;
        public bool loaded;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
        public int handle => data?.handle ?? 0;

        /// <summary>
        /// A default Scene gives an empty array here, unlike Unity, which throws an
        /// ArgumentException when the scene is invalid or not loaded.
        /// </summary>
        public GameObject[] GetRootGameObjects() => data?.roots.Where(g => !g.IsDestroyed).ToArray() ?? new GameObject[0];

        internal void Add(GameObject go)
        {
            if (data != null && !data.roots.Contains(go)) data.roots.Add(go);
        }

        internal void Remove(GameObject go) => data?.roots.Remove(go);

        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        private static readonly List<SceneData> scenes = new List<SceneData>();
        private static SceneData active;

        internal static readonly Scene DontDestroyOnLoadScene = new Scene(new SceneData { name = "DontDestroyOnLoad", loaded = true });

        static SceneManager()
        {
            active = new SceneData { name = "Untitled", loaded = true };
            scenes.Add(active);
        }

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>The host's scene table: the builder adds the scene's root objects and components.</summary>
        public static void Register(string sceneName, Action builder)
        {
            builders[sceneName] = builder;
        }

        internal static IEnumerable<Scene> LoadedScenes()
            => scenes.Where(s => s.loaded).Select(s => new Scene(s)).Append(DontDestroyOnLoadScene).ToList();

        public static Scene GetActiveScene() => new Scene(active);

        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.loaded && s.name == name));

        public static Scene[] GetAllScenes() => scenes.Where(s => s.loaded).Select(s => new Scene(s)).ToArray();

        /// <summary>Loads the scene on the next frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var operation = new AsyncOperation();
            // Here a builder is found only by its exact scene name, while Unity's string overload
            // also accepts a scene path.
            if (!builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            EngineLoop.NextFrame(() =>
            {
                Load(sceneName, mode);
                operation.Complete();
            });
            return operation;
        }

        private static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var scene in scenes.Where(s => s.loaded).ToList())
                    Unload(scene);
            var data = new SceneData { name = sceneName, loaded = true };
            scenes.Add(data);
            var previous = active;
            if (mode == LoadSceneMode.Single || !previous.loaded) active = data;
            var wasBuilding = Runtime.building;
            Runtime.building = new Scene(data);
            Runtime.BeginDefer();
            try
            {
                builders[sceneName]();
            }
            finally
            {
                Runtime.building = wasBuilding;
                Runtime.EndDefer();
            }
            if (active != previous) activeSceneChanged?.Invoke(new Scene(previous), new Scene(active));
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        /// <summary>
        /// Only a scene name is looked up here, while Unity's string overload also accepts a scene
        /// path.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.isLoaded) return null;
            var operation = new AsyncOperation();
            EngineLoop.NextFrame(() =>
            {
                Unload(scene.data);
                operation.Complete();
            });
            return operation;
        }

        private static void Unload(SceneData data)
        {
            if (!data.loaded) return;
            foreach (var root in data.roots.ToList()) Runtime.DestroyNow(root);
            data.loaded = false;
            scenes.Remove(data);
            // Unity refuses to unload the last loaded scene, but here it is unloaded anyway. If no
            // other scene is loaded, it stays the active scene.
            if (active == data)
                active = scenes.FirstOrDefault(s => s.loaded) ?? data;
            sceneUnloaded?.Invoke(new Scene(data));
        }
    }
}
