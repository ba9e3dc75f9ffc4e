// Stand-in for UnityEngine.SceneManagement: scenes built by registered builders, loaded at the next frame with sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;
        public int handle => id;
        public string name => SceneManager.Info(id)?.Name;
        public string path => name == null ? null : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => SceneManager.Info(id)?.BuildIndex ?? -1;
        public bool isLoaded => SceneManager.Info(id)?.Loaded ?? false;
        public bool IsValid() => SceneManager.Info(id) != null;
        internal bool IsAsset => id == 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int self = id;
            return GameObject.All.Where(g => g && g.transform.parent == null && g.scene.id == self).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => id;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo { public string Name; public int BuildIndex; public bool Loaded; }
        private static readonly Dictionary<int, SceneInfo> scenes = new();
        private static readonly List<int> loadOrder = new();
        private static readonly Dictionary<string, Action> builders = new();
        private static readonly List<string> buildOrder = new();
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pending = new();
        private static int nextId = 1, active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneInfo Info(int id) => scenes.TryGetValue(id, out SceneInfo info) ? info : null;
        internal static readonly Scene DontDestroyScene = Create("DontDestroyOnLoad", -1);

        /// <summary>Registers code that builds a scene's objects when it is loaded (the game stand-in's scenes).</summary>
        public static void RegisterScene(string name, Action build)
        {
            if (!builders.ContainsKey(name)) buildOrder.Add(name);
            builders[name] = build;
        }

        private static Scene Create(string name, int buildIndex)
        {
            int id = nextId++;
            scenes[id] = new SceneInfo { Name = name, BuildIndex = buildIndex, Loaded = true };
            if (buildIndex >= 0) loadOrder.Add(id);
            return new Scene { id = id };
        }

        public static int sceneCount => loadOrder.Count;
        public static int sceneCountInBuildSettings => buildOrder.Count;
        public static Scene GetSceneAt(int index) => new Scene { id = loadOrder[index] };
        public static Scene GetActiveScene() => new Scene { id = active };
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene old = GetActiveScene();
            active = scene.id;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneByName(string name) => new Scene { id = loadOrder.FirstOrDefault(id => scenes[id].Name == name) };
        public static Scene GetSceneByBuildIndex(int index) => new Scene { id = loadOrder.FirstOrDefault(id => scenes[id].BuildIndex == index) };
        /// <summary>
        /// Scenes made here get a build index of 1000 plus a counter, so sceneCount counts them and
        /// GetSceneByBuildIndex finds them, whereas Unity gives a created scene a build index of
        /// -1.
        /// </summary>
        public static Scene CreateScene(string name) => Create(name, 1000 + nextId);
        public static Scene CreateScene(string name, CreateSceneParameters parameters)
        {
            Scene scene = CreateScene(name);
            if ((parameters.localPhysicsMode & LocalPhysicsMode.Physics3D) != 0) Physics.LocalScenes.Add(scene.handle);
            return scene;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go) go.transform.root.gameObject.MoveToScene(scene); }

        public static void LoadScene(string name) => LoadScene(name, LoadSceneMode.Single);
        public static void LoadScene(string name, LoadSceneMode mode) => LoadSceneAsync(name, mode);
        public static void LoadScene(int buildIndex) => LoadScene(buildOrder[buildIndex]);
        public static AsyncOperation LoadSceneAsync(string name) => LoadSceneAsync(name, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int buildIndex, LoadSceneMode mode = LoadSceneMode.Single) => LoadSceneAsync(buildOrder[buildIndex], mode);
        public static AsyncOperation LoadSceneAsync(string name, LoadSceneMode mode)
        {
            if (!builders.ContainsKey(name)) { Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings"); return null; }
            bool done = false;
            var op = new AsyncOperation { doneWhen = () => done };
            pending.Add((name, mode, op));
            op.doneWhen = () => !pending.Any(p => p.op == op);
            return op;
        }
        /// <summary>
        /// This stub unloads during the call, destroying the roots and raising sceneUnloaded at
        /// once, and returns an operation even for an invalid scene; Unity unloads over later
        /// frames and returns null when the scene is not valid.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            Unload(scene);
            return new AsyncOperation();
        }
        public static AsyncOperation UnloadSceneAsync(string name) => UnloadSceneAsync(GetSceneByName(name));

        private static void Unload(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene.id == DontDestroyScene.id) return;
            foreach (GameObject root in scene.GetRootGameObjects()) root.DestroyNow();
            scenes[scene.id].Loaded = false;
            loadOrder.Remove(scene.id);
            sceneUnloaded?.Invoke(scene);
        }

        /// <summary>Loads the scenes asked for since the last frame; the engine loop calls it at the start of each frame.</summary>
        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                var (name, mode, op) = pending[0];
                if (mode == LoadSceneMode.Single)
                    foreach (int id in loadOrder.ToArray()) Unload(new Scene { id = id });
                Scene scene = Create(name, buildOrder.IndexOf(name));
                int previous = active;
                active = scene.id;
                builders[name]();
                if (mode == LoadSceneMode.Additive) active = previous;
                else activeSceneChanged?.Invoke(new Scene { id = previous }, scene);
                Time.LevelLoaded();
                pending.RemoveAt(0);
                sceneLoaded?.Invoke(scene, mode);
            }
        }
    }
}
