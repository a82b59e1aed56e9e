// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes built by compositions registered with EngineHost.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Imitates Unity scene management with scenes built by compose callbacks registered by name. A
    /// scene's build index is its registration order, and its path is the fixed prefix plus the
    /// name and ".unity". Async loads and unloads wait in a queue that ProcessQueue drains in
    /// order; a load whose activation is not yet allowed stops the queue there at progress 0.9.
    /// LoadNow registers the new scene and runs its callback while the scene counts as loading, so
    /// Scene.IsValid holds during composition. It then marks the scene loaded, releases the objects
    /// that were created, and raises the active-scene and loaded events.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        public int handle;
        public string name, path;
        public int buildIndex = -1;
        public bool isLoaded;
        public bool isDontDestroyOnLoad;
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneRegistry.Get(m_Handle);

        public int handle => m_Handle;
        public string name => Data?.name;
        public bool isLoaded => Data?.isLoaded ?? false;
        public int rootCount => Data is { } d ? d.roots.Count(g => !g.m_Destroyed) : 0;
        public bool IsValid() => Data is { } d && (d.isLoaded || SceneRegistry.IsLoading(d));
        public GameObject[] GetRootGameObjects()
        {
            if (!IsValid()) throw new ArgumentException("The scene is invalid.");
            return Data.roots.Where(g => !g.m_Destroyed).ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    internal static class SceneRegistry
    {
        internal const string PathPrefix = "Assets/Design/Scenes/";
        internal static readonly List<(string name, Action<Scene> compose)> s_Registered = new();
        static readonly Dictionary<int, SceneData> s_ByHandle = new();
        internal static readonly List<SceneData> s_Loaded = new();
        internal static SceneData s_Active, s_DontDestroy, s_Loading;
        static int s_NextHandle;

        sealed class Pending { public int buildIndex; public LoadSceneMode mode; public AsyncOperation op; public SceneData unload; }
        static readonly List<Pending> s_Queue = new();

        internal static SceneData Get(int handle) => handle != 0 && s_ByHandle.TryGetValue(handle, out var d) ? d : null;
        internal static bool IsLoading(SceneData d) => ReferenceEquals(d, s_Loading);

        internal static void Register(string name, Action<Scene> compose)
        {
            int i = s_Registered.FindIndex(r => r.name == name);
            if (i >= 0) s_Registered[i] = (name, compose); else s_Registered.Add((name, compose));
        }

        internal static void Reset()
        {
            s_ByHandle.Clear(); s_Loaded.Clear(); s_Queue.Clear();
            s_Active = null; s_DontDestroy = null; s_Loading = null;
        }

        static SceneData NewScene(string name, string path, int buildIndex)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, path = path, buildIndex = buildIndex };
            s_ByHandle[d.handle] = d;
            return d;
        }

        internal static SceneData ActiveForNewObjects()
        {
            if (s_Active is not null) return s_Active;
            // Objects made before any scene exists go to an untitled scene, as in a new editor scene.
            var d = NewScene("", "", -1);
            d.isLoaded = true;
            s_Loaded.Add(d);
            s_Active = d;
            return d;
        }

        internal static SceneData DontDestroyScene()
        {
            if (s_DontDestroy is not null) return s_DontDestroy;
            s_DontDestroy = NewScene("DontDestroyOnLoad", "", -1);
            s_DontDestroy.isLoaded = true;
            s_DontDestroy.isDontDestroyOnLoad = true;
            return s_DontDestroy;
        }

        internal static int IndexOf(string sceneNameOrPath)
        {
            if (string.IsNullOrEmpty(sceneNameOrPath)) return -1;
            string n = sceneNameOrPath;
            if (n.EndsWith(".unity", StringComparison.Ordinal)) n = n[..^6];
            int slash = n.LastIndexOf('/');
            string shortName = slash >= 0 ? n[(slash + 1)..] : n;
            for (int i = 0; i < s_Registered.Count; i++)
            {
                var r = s_Registered[i];
                if (slash >= 0 ? PathOf(r.name) == sceneNameOrPath || (PathOf(r.name)[..^6]) == n : r.name == shortName) return i;
            }
            return -1;
        }

        internal static string PathOf(string name) => PathPrefix + name + ".unity";

        // ---- loading ----
        internal static AsyncOperation Enqueue(string sceneName, int buildIndex, LoadSceneMode mode)
        {
            if (buildIndex < 0 || buildIndex >= s_Registered.Count)
            {
                if (sceneName is not null)
                    Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                else
                    Debug.LogError($"Scene with build index: {buildIndex} couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation();
            s_Queue.Add(new Pending { buildIndex = buildIndex, mode = mode, op = op });
            return op;
        }

        internal static AsyncOperation EnqueueUnload(SceneData d)
        {
            if (d is null || !d.isLoaded || d.isDontDestroyOnLoad) { Debug.LogError("Scene to unload is invalid"); return null; }
            if (s_Loaded.Count(s => s.isLoaded && !s_Queue.Any(p => ReferenceEquals(p.unload, s))) <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + d.path + "(" + d.name + "), is not supported. Please use SceneManager.LoadScene()/EditorSceneManager.OpenScene() to switch to another scene.");
                return null;
            }
            var op = new AsyncOperation();
            s_Queue.Add(new Pending { unload = d, op = op, buildIndex = -1 });
            return op;
        }

        // Runs queued loads and unloads (once per frame, before the scripts' updates).
        internal static void ProcessQueue()
        {
            while (s_Queue.Count > 0)
            {
                var p = s_Queue[0];
                if (p.unload is null && !p.op.m_AllowSceneActivation) { p.op.m_Progress = 0.9f; return; }
                s_Queue.RemoveAt(0);
                if (p.unload is not null) { Unload(p.unload); p.op.Complete(); }
                else LoadNow(p.buildIndex, p.mode, p.op);
            }
        }

        internal static Scene LoadNow(int buildIndex, LoadSceneMode mode, AsyncOperation op = null, Action beforeCompose = null)
        {
            var (name, compose) = s_Registered[buildIndex];
            if (mode == LoadSceneMode.Single)
                foreach (var old in s_Loaded.ToArray()) Unload(old, false);
            var d = NewScene(name, PathOf(name), buildIndex);
            var scene = new Scene(d.handle);
            s_Loaded.Add(d);
            var previousActive = s_Active;
            if (mode == LoadSceneMode.Single || s_Active is null) s_Active = d;
            if (beforeCompose is not null) { d.isLoaded = true; beforeCompose(); }
            var ctx = new Engine.ComposeContext { Scene = d };
            var outer = s_Loading;
            s_Loading = d;
            Engine.PushContext(ctx);
            try { compose?.Invoke(scene); }
            catch (Exception e) { Debug.LogException(e); }
            finally { Engine.PopContext(); s_Loading = outer; }
            d.isLoaded = true;
            if (mode == LoadSceneMode.Single) Time.s_LevelLoadTime = Time.s_Time;
            Engine.ReleaseDeferred(ctx.Created);
            if (!ReferenceEquals(previousActive, s_Active))
                SceneManager.RaiseActiveSceneChanged(previousActive is null ? default : new Scene(previousActive.handle), scene);
            SceneManager.RaiseSceneLoaded(scene, mode);
            op?.Complete();
            return scene;
        }

        internal static void Unload(SceneData d, bool pickNewActive = true)
        {
            if (!d.isLoaded && !s_Loaded.Contains(d)) return;
            foreach (var go in d.roots.ToArray()) Engine.DestroyNow(go);
            d.roots.Clear();
            d.isLoaded = false;
            s_Loaded.Remove(d);
            if (ReferenceEquals(s_Active, d))
            {
                s_Active = null;
                if (pickNewActive && s_Loaded.Count > 0)
                {
                    s_Active = s_Loaded[0];
                    SceneManager.RaiseActiveSceneChanged(new Scene(d.handle), new Scene(s_Active.handle));
                }
            }
            SceneManager.RaiseSceneUnloaded(new Scene(d.handle));
        }

        internal static void UnloadAllForQuit()
        {
            foreach (var d in s_Loaded.ToArray())
                foreach (var go in d.roots.ToArray()) Engine.DestroyNow(go);
            if (s_DontDestroy is not null)
                foreach (var go in s_DontDestroy.roots.ToArray()) Engine.DestroyNow(go);
        }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => SceneRegistry.s_Loaded.Count;

        public static Scene GetActiveScene() => SceneRegistry.s_Active is { } a ? new Scene(a.handle) : default;
        public static bool SetActiveScene(Scene scene)
        {
            var d = scene.Data;
            if (d is null || !d.isLoaded || d.isDontDestroyOnLoad) { Debug.LogError("SceneManager.SetActiveScene failed; scene is not loaded and therefore cannot be set active"); return false; }
            var old = SceneRegistry.s_Active;
            if (ReferenceEquals(old, d)) return true;
            SceneRegistry.s_Active = d;
            RaiseActiveSceneChanged(old is null ? default : new Scene(old.handle), scene);
            return true;
        }
        public static Scene GetSceneAt(int index)
        {
            if ((uint)index >= (uint)SceneRegistry.s_Loaded.Count) throw new ArgumentException("Invalid scene index");
            return new Scene(SceneRegistry.s_Loaded[index].handle);
        }
        public static Scene GetSceneByName(string name)
        {
            foreach (var d in SceneRegistry.s_Loaded) if (d.name == name || d.path == name) return new Scene(d.handle);
            return default;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => SceneRegistry.Enqueue(sceneName, SceneRegistry.IndexOf(sceneName), mode);

        public static AsyncOperation UnloadSceneAsync(Scene scene) => SceneRegistry.EnqueueUnload(scene.Data);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => SceneRegistry.EnqueueUnload(GetSceneByName(sceneName).Data);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (!go) throw new ArgumentException("Gameobject is null");
            var d = scene.Data;
            if (d is null || !scene.IsValid()) throw new ArgumentException("Scene is invalid");
            Engine.MoveToScene(go, d);
        }

        // Each handler runs on its own: an exception is logged and the others still run.
        static void Raise(Delegate d, params object[] args)
        {
            if (d is null) return;
            foreach (var h in d.GetInvocationList())
                try { h.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal static void RaiseSceneLoaded(Scene s, LoadSceneMode m) => Raise(sceneLoaded, s, m);
        internal static void RaiseSceneUnloaded(Scene s) => Raise(sceneUnloaded, s);
        internal static void RaiseActiveSceneChanged(Scene a, Scene b) => Raise(activeSceneChanged, a, b);
        internal static void ResetEvents() { sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath) => SceneRegistry.IndexOf(scenePath);
    }
}
