// Stand-in for UnityEngine.SceneManagement (Unity engine): scenes built by the host's registered builders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly int _handle;
        internal Scene(int handle) => _handle = handle;
        private SceneManager.Info Data => SceneManager._all.TryGetValue(_handle, out var i) ? i : null;
        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data?.Loaded ?? false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => SceneManager.Roots(_handle).ToArray();
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal sealed class Info
        {
            public string Name;
            public int BuildIndex;
            public bool Loaded = true;
        }

        internal static readonly Dictionary<int, Info> _all = new Dictionary<int, Info>();
        internal static readonly List<int> _loaded = new List<int>();
        internal static readonly List<(string Name, Action Build)> _registry = new List<(string, Action)>();
        internal static int _active, _ddol = -1, _nextHandle;
        internal static int? _building;

        static SceneManager() => Reset();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static void Reset()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            _all.Clear();
            _loaded.Clear();
            _registry.Clear();
            _building = null;
            _nextHandle = 0;
            _all[_ddol] = new Info { Name = "DontDestroyOnLoad", BuildIndex = -1 };
            _active = NewScene("Untitled", -1);
        }

        private static int NewScene(string name, int buildIndex)
        {
            _all[++_nextHandle] = new Info { Name = name, BuildIndex = buildIndex };
            _loaded.Add(_nextHandle);
            return _nextHandle;
        }

        internal static IEnumerable<GameObject> Roots(int handle) => EngineHost._objects.OfType<GameObject>().Where(g => !g._destroyed && g.transform.parent == null && g._scene == handle);

        public static int sceneCount => _loaded.Count;
        public static Scene GetActiveScene() => new Scene(_active);
        public static Scene GetSceneAt(int index) => new Scene(_loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(_loaded.FirstOrDefault(h => _all[h].Name == name));

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = _active;
            _active = scene._handle;
            if (old != _active) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        /// <summary>
        /// Unity accepts only root objects here and reports an error for a child, but this stub
        /// moves the whole hierarchy that go sits in.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.transform.root.gameObject._scene = scene._handle;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Load(_registry.FindIndex(r => r.Name == sceneName), sceneName, mode);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneBuildIndex < _registry.Count ? sceneBuildIndex : -1, "Scene" + sceneBuildIndex, mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.Queue(() => Async(() => LoadScene(sceneName, mode)));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => EngineHost.Queue(() => Async(() => LoadScene(sceneBuildIndex, mode)));

        private static bool _async;

        private static void Async(Action load)
        {
            _async = true;
            try { load(); }
            finally { _async = false; }
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        /// <summary>
        /// Unity will not unload the last loaded scene, but this stub queues the unload anyway,
        /// which leaves no loaded scene and the active handle unchanged.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene) => scene.isLoaded ? EngineHost.Queue(() => Unload(scene._handle)) : null;

        private static void Unload(int handle)
        {
            foreach (var g in Roots(handle).ToArray()) EngineHost.DestroyNow(g);
            _all[handle].Loaded = false;
            _loaded.Remove(handle);
            sceneUnloaded?.Invoke(new Scene(handle));
            if (_active == handle && _loaded.Count > 0) SetActiveScene(new Scene(_loaded[0]));
        }

        private static void Load(int index, string name, LoadSceneMode mode)
        {
            // Unity loads nothing for a scene missing from the build settings and reports an
            // error, but this stub warns and loads an empty scene under that name.
            if (index < 0) Debug.LogWarning("Scene '" + name + "' is not registered with EngineHost.RegisterScene; loading it empty.");
            else name = _registry[index].Name;
            var old = _active;
            if (mode == LoadSceneMode.Single)
                foreach (var h in _loaded.ToArray()) Unload(h);
            var handle = NewScene(name, index);
            // As in Unity, a scene loaded with LoadScene reports isLoaded only from the next frame.
            if (!_async)
            {
                _all[handle].Loaded = false;
                EngineHost.Queue(() => _all[handle].Loaded = _loaded.Contains(handle));
            }
            if (mode == LoadSceneMode.Single) _active = handle;
            var outer = _building;
            _building = handle;
            try
            {
                // Unity completes a LoadScene in the next frame, but here the builder runs and
                // sceneLoaded fires before the call returns, and only isLoaded is deferred.
                EngineHost.Build(index < 0 ? null : _registry[index].Build);
            }
            finally
            {
                _building = outer;
            }
            sceneLoaded?.Invoke(new Scene(handle), mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(new Scene(old), new Scene(handle));
        }
    }
}
