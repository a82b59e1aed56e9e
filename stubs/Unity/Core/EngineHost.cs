// Stand-in for the Unity engine: the host API that plays the Unity player's part (not Unity API; used by start/ and tests).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        static bool s_Booted;
        static int s_LoopThread = -1;

        public static string[] CommandLine { get; private set; } = Array.Empty<string>();
        public static bool QuitRequested => Application.s_QuitRequested || Application.s_QuitDone;
        public static int ExitCode => Application.s_ExitCode;

        public static event Action FrameStarted;
        public static event Action FrameEnded;
        // For stand-in modules of this assembly (physics) that step with the fixed update.
        internal static event Action PhysicsStep;

        internal static void RaiseFrameStarted() => FrameStarted?.Invoke();
        internal static void RaisePhysicsStep() => PhysicsStep?.Invoke();

        public static void RegisterScene(string name, Action<Scene> compose) => SceneRegistry.Register(name, compose);

        public static void RegisterResource(string path, Func<Object> create)
        {
            Resources.s_Factories[path.Replace('\\', '/').Trim('/')] = create;
        }

        // Builds a prefab asset: no messages run and the objects belong to no scene.
        // Every composed prefab, kept across boots (the start caches them), for a network spawn to find by its shape.
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();

        public static GameObject ComposePrefab(Func<GameObject> build)
        {
            Engine.PushContext(new Engine.ComposeContext { Prefab = true });
            try
            {
                var prefab = build();
                lock (Prefabs) Prefabs.Add(prefab);
                return prefab;
            }
            finally { Engine.PopContext(); }
        }

        public static void Boot(string[] args, string firstScene)
        {
            if (s_Booted) Shutdown();
            ResetStatics();
            CommandLine = args ?? Array.Empty<string>();
            s_LoopThread = Thread.CurrentThread.ManagedThreadId;
            UnitySynchronizationContext.Instance.m_ThreadId = s_LoopThread;
            SynchronizationContext.SetSynchronizationContext(UnitySynchronizationContext.Instance);
            Application.s_IsPlaying = true;
            s_Booted = true;

            var hooks = FindInitializeHooks();
            RunHooks(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(hooks, RuntimeInitializeLoadType.BeforeSplashScreen);
            int index = SceneRegistry.IndexOf(firstScene);
            if (index < 0)
            {
                RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
                Debug.LogError($"Scene '{firstScene}' couldn't be loaded because it has not been added to the build settings.");
            }
            else SceneRegistry.LoadNow(index, LoadSceneMode.Single, null, () => RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad));
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
            Time.s_LastFrameReal = Time.realtimeSinceStartupAsDouble; // the first frame measures from here
        }

        public static void Frame()
        {
            if (!s_Booted) throw new InvalidOperationException("EngineHost.Frame before EngineHost.Boot");
            if (Application.s_QuitDone) return;
            if (SynchronizationContext.Current != UnitySynchronizationContext.Instance)
                SynchronizationContext.SetSynchronizationContext(UnitySynchronizationContext.Instance);
            s_LoopThread = Thread.CurrentThread.ManagedThreadId;
            UnitySynchronizationContext.Instance.m_ThreadId = s_LoopThread;
            Time.BeginFrame();
            PlayerLoopDefaults.RunFrame(LowLevel.PlayerLoop.Current);
            try { FrameEnded?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            if (Application.s_QuitRequested && !Application.s_QuitDone) Application.RunQuitSequence();
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                if (condition()) return true;
                if (Application.s_QuitDone || sw.Elapsed.TotalSeconds >= timeoutSeconds) return condition();
                Frame();
                Thread.Sleep(1);
            }
        }

        public static int Run(string[] args, string firstScene)
        {
            Boot(args, firstScene);
            // ConsoleScreen (stubs/Unity/UI) is the console's screen and input devices.
            ConsoleScreen.Attach(Console.In, Console.Out);
            var sw = Stopwatch.StartNew();
            double next = 0;
            while (!Application.s_QuitDone)
            {
                Frame();
                // When targetFrameRate is zero or below, this loop paces itself to 60 frames a
                // second, where Unity's standalone player then renders as fast as it can.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                next += 1.0 / fps;
                double wait = next - sw.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -0.25) next = sw.Elapsed.TotalSeconds;
            }
            return Application.s_ExitCode;
        }

        public static void Shutdown()
        {
            if (s_Booted && !Application.s_QuitDone)
            {
                try { SceneRegistry.UnloadAllForQuit(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            s_Booted = false;
            if (SynchronizationContext.Current == UnitySynchronizationContext.Instance) SynchronizationContext.SetSynchronizationContext(null);
            ResetStatics();
            FrameStarted = null;
            FrameEnded = null;
            PhysicsStep = null;
        }

        static void ResetStatics()
        {
            Engine.Reset();
            Coroutines.Reset();
            SceneRegistry.Reset();
            SceneManager.ResetEvents();
            Time.Reset();
            Application.Reset();
            PlayerPrefs.Reset();
            Resources.ResetCache();
            // What a new player process starts without: input devices and held keys, collision settings, contacts,
            // render listeners and global shader values, the UI registries (every object died with the run).
            InputSystem.InputSystem.Reset();
            ConsoleScreen.Reset();
            Physics.Reset();
            Simulation.Reset();
            Rendering.RenderPipelineManager.Reset();
            FrameStats.Reset();
            Shader.globals.Clear();
            QualitySettings.Reset();
            Screen.Reset();
            Cursor.Reset();
            AudioListener.volume = 1f;
            UI.Selectable.Reset();
            TMPro.TMP_Text.Reset();
            UnitySynchronizationContext.Renew();
            CommandLine = Array.Empty<string>();
        }

        // ---- [RuntimeInitializeOnLoadMethod] ----
        static List<(RuntimeInitializeLoadType type, MethodInfo method)> FindInitializeHooks()
        {
            var baseDir = AppContext.BaseDirectory;
            var game = Path.Combine(baseDir, "ProjectS.dll");
            if (File.Exists(game)) { try { Assembly.Load(new AssemblyName("ProjectS")); } catch (Exception) { } }
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            var candidates = new List<Assembly>();
            while (queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (!seen.Add(asm.FullName) || asm.IsDynamic) continue;
                var name = asm.GetName().Name;
                if (name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal) || name == "netstandard" || name == "mscorlib") continue;
                candidates.Add(asm);
                foreach (var r in asm.GetReferencedAssemblies())
                {
                    if (seen.Contains(r.FullName) || r.Name.StartsWith("System", StringComparison.Ordinal) || r.Name.StartsWith("Microsoft", StringComparison.Ordinal)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
            }
            var engineName = typeof(Object).Assembly.GetName().Name;
            var list = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            // Hooks of one load type always run in a fixed order here, by assembly name and then
            // full type name, both ordinal, while Unity guarantees no order among them.
            foreach (var asm in candidates.OrderBy(a => a.GetName().Name, StringComparer.Ordinal))
            {
                if (asm != typeof(Object).Assembly && !asm.GetReferencedAssemblies().Any(r => r.Name == engineName)) continue;
                foreach (var t in Engine.SafeTypes(asm).OrderBy(t => t.FullName, StringComparer.Ordinal))
                {
                    MethodInfo[] methods;
                    try { methods = t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                    catch (Exception) { continue; }
                    foreach (var m in methods)
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (a is null || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        list.Add((a.loadType, m));
                    }
                }
            }
            return list;
        }

        static void RunHooks(List<(RuntimeInitializeLoadType type, MethodInfo method)> hooks, RuntimeInitializeLoadType type)
        {
            foreach (var (t, m) in hooks)
            {
                if (t != type) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
