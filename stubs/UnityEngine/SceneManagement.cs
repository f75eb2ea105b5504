// Stand-in for Unity's scene management (UnityEngine.SceneManagement): loaded scenes, their roots and load events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int h;
        internal Scene(int handle) { h = handle; }
        internal SceneManager.Data D => SceneManager.Get(h);
        public int handle => h;
        public string name => D?.name;
        public string path => D?.path ?? "";
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D?.loaded ?? false;
        public bool IsValid() => D != null;
        IEnumerable<GameObject> Roots() { int hh = h; return GameObject.all.Where(g => !g.destroyed && g.sceneHandle == hh && g.tr._parent == null); }
        public GameObject[] GetRootGameObjects() => Roots().ToArray();
        internal int RootIndex(GameObject g) => Roots().ToList().IndexOf(g);
        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene o) => h == o.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        internal sealed class Data { public int handle, buildIndex; public string name, path; public bool loaded; }
        internal const int DontDestroyOnLoadHandle = 1;
        static int nextHandle = 2, active;
        static readonly List<Data> scenes = new List<Data>();
        static readonly Data dontDestroy = new Data { handle = DontDestroyOnLoadHandle, buildIndex = -1, name = "DontDestroyOnLoad", path = "", loaded = true };
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        static int creating;
        // The scene being unloaded keeps its name and path for the sceneUnloaded handlers, as Unity hands it to them.
        static Data unloading;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() { active = Add("Main", 0).handle; }
        static Data Add(string name, int buildIndex) { var d = new Data { handle = nextHandle++, buildIndex = buildIndex, name = name, path = "Assets/Scenes/" + name + ".unity", loaded = true }; scenes.Add(d); return d; }
        internal static Data Get(int h) => h == DontDestroyOnLoadHandle ? dontDestroy : h == unloading?.handle ? unloading : scenes.FirstOrDefault(s => s.handle == h);
        internal static int ActiveHandle => creating != 0 ? creating : active;

        /// <summary>
        /// Not a Unity API: scenes exist only as build actions registered here, and each action
        /// creates the scene's objects.
        /// </summary>
        public static void RegisterScene(string sceneName, Action build) => builders[sceneName] = build;

        public static int sceneCount => scenes.Count;
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == DontDestroyOnLoadHandle || !scene.isLoaded) return false;
            var old = new Scene(active); active = scene.handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => index >= 0 && index < scenes.Count ? new Scene(scenes[index].handle) : throw new ArgumentException("Invalid scene index");
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name || s.path == name)?.handle ?? 0);
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go || !scene.IsValid() || go.transform.parent != null) throw new ArgumentException("MoveGameObjectToScene needs a root GameObject and a valid scene");
            bool was = go.InPlay && go.activeInHierarchy;
            go.MoveToScene(scene.handle);
            if (!was && go.activeInHierarchy) go.Activate();
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Loading runs at once here, whereas Unity finishes a LoadScene call in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Async(() => Load(sceneName, mode));
        /// <summary>
        /// The physics mode in the parameters is ignored.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => Async(() => Load(sceneName, parameters.loadSceneMode));

        static AsyncOperation Async(Action work)
        {
            var op = new AsyncOperation();
            HostLoop.Next(() => { work(); op.isDone = true; });
            return op;
        }

        static Scene Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in scenes.ToList()) Unload(s);
            // The build index is the scene's place in registration order plus one, so an
            // unregistered name gets 0, the same as the initial scene.
            int index = builders.Keys.ToList().FindIndex(k => string.Equals(k, sceneName, StringComparison.OrdinalIgnoreCase)) + 1;
            var d = Add(sceneName, index);
            int prev = creating; creating = d.handle;
            // A name with no registered action still gives an empty loaded scene, while Unity logs
            // an error and loads nothing for a scene missing from the build settings.
            try { if (builders.TryGetValue(sceneName, out var build)) build(); }
            finally { creating = prev; }
            var scene = new Scene(d.handle);
            foreach (var g in scene.GetRootGameObjects()) if (g.activeInHierarchy) g.Activate();
            if (mode == LoadSceneMode.Single) SetActiveScene(scene);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        static void Unload(Data d)
        {
            var scene = new Scene(d.handle);
            foreach (var g in scene.GetRootGameObjects()) Object.DestroyImmediate(g);
            d.loaded = false;
            scenes.Remove(d);
            if (active == d.handle) active = scenes.FirstOrDefault()?.handle ?? 0;
            unloading = d;
            try { sceneUnloaded?.Invoke(scene); }
            finally { unloading = null; }
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var d = Get(scene.handle);
            if (d == null || d.handle == DontDestroyOnLoadHandle || scenes.Count <= 1) return null;
            return Async(() => { if (scenes.Contains(d)) Unload(d); });
        }
    }
}
