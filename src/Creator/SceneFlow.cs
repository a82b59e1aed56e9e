/*
 * Runs every scene change through one persistent component: each request becomes an ordered list
 * of processables that a shared processor runs while the loading screen shows progress. The list
 * holds validation, the configured startup or transition processes, an optional scene load,
 * readiness waits and step labels. Requests are serialized by a one-slot semaphore and a version
 * counter, so a newer request cancels the running one and an older request still waiting gives up.
 * A static flag, raised when a transition starts and lowered after it succeeds, tells input code
 * whether gameplay input should be blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using DotNetPackageContainer;
using DwarfInn;

using Mosaic.Feather.Runtime;
using Mosaic.Feather.Runtime.Abstractions.Dependency;
using Mosaic.Feather.Runtime.DependencyInjection.Abstractions.Attributes;
using Mosaic.Feather.Runtime.DependencyInjection.Attributes.Provision;
using Mosaic.Feather.Runtime.DependencyLocation;
using Mosaic.Feather.Runtime.Settings;
using Mosaic.Processing.Runtime;
using Mosaic.Processing.Runtime.Abstractions;
using Mosaic.Processor.Runtime;
using Player;
using PurrNet;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Creator
{
    public sealed class SceneFlow : MonoBehaviour, IDependency
    {
        private const int PrototypeFrameRate = 120;

        [SerializeField] string menuScene = "Menu";
        [SerializeField] LoadingScreen loadingScreen;
        /// <summary>
        /// Runs only until the first transition finishes successfully; every later transition runs
        /// transitionProcesses instead.
        /// </summary>
        [SerializeField] ProcessProviderGroup startupProcesses = new();
        [SerializeField] ProcessProviderGroup transitionProcesses = new();

        /// <summary>
        /// Shared by all transitions; Awake forwards its Progress changes to the loading screen.
        /// </summary>
        readonly DefaultProcessor processor = new();
        /// <summary>
        /// Token source of the transition now running; IsLoading reads it, and a finishing
        /// transition clears it only if it still holds that transition's own source.
        /// </summary>
        CancellationTokenSource transition;
        readonly SemaphoreSlim transitionGate = new(1, 1);
        /// <summary>
        /// Each request increments this before waiting on the gate, so a request that wakes holding
        /// an older number knows it has been superseded.
        /// </summary>
        int transitionVersion;
        /// <summary>
        /// primary is set only after Awake passes the duplicate check, so a rejected duplicate
        /// skips the teardown in OnDestroy.
        /// </summary>
        bool startupComplete, primary;
        public bool IsLoading => transition != null;

        public static bool BlocksGameplayInput { get; private set; }
        public static event Action GameplayInputChanged;

        /// <summary>
        /// Static state is cleared at subsystem registration so the flag and subscribers do not
        /// carry over between play sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetInputGate() { BlocksGameplayInput = false; GameplayInputChanged = null; }
        static void SetInputBlocked(bool value)
        {
            // The event fires only on an actual change, so repeated blocks or unblocks notify
            // nobody.
            if (BlocksGameplayInput == value) return;
            BlocksGameplayInput = value;
            GameplayInputChanged?.Invoke();
        }

        public event Action<string> TransitionFailed;

        /// <summary>
        /// Blocks input and shows the loading screen without starting a transition, so transition
        /// stays null and IsLoading stays false.
        /// </summary>
        public void BeginNetworkLoad(string sceneName)
        {
            StartupTiming.CancelPendingReveal();
            SetInputBlocked(true);
            loadingScreen.Show("Loading…"); loadingScreen.SetStep("Synchronizing");
        }
        public void CompleteNetworkLoad()
        {
            // While a local transition runs, the screen and the input flag are left to it.
            if (transition != null) return;
            // Input is unblocked here only when the menu is active; in other scenes it stays
            // blocked.
            if (SceneManager.GetActiveScene().name == menuScene) SetInputBlocked(false);
            if (loadingScreen) loadingScreen.Hide();
        }

        /// <summary>
        /// Registers this instance in the default dependency bucket so FeatherDL.Resolve can find
        /// it; OnDestroy removes it.
        /// </summary>
        [Provide(BucketMode.Default)] SceneFlow Provide() => this;

        void Awake()
        {
            using StartupTiming.Scope timing = StartupTiming.Measure("scene-flow-awake");
            try
            {
                // If another SceneFlow is already resolvable, the throw lands in the catch, which
                // destroys this GameObject; any other failure in this block does the same.
                SceneFlow existing = FeatherDL.Resolve<SceneFlow>().AnySafe();
                if (existing && existing != this) throw new InvalidOperationException();
                primary = true;
                // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is
                // above zero.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = PrototypeFrameRate;
                UnityProxy.DontDestroyOnLoad(gameObject);
                CursorController.Initialize(gameObject);
                processor.Progress.OnValueChanged += loadingScreen.SetProgress;
            }
            catch { DestroyImmediate(gameObject); }
        }
        /// <summary>
        /// A cancellation means a newer request replaced the menu load and is ignored; other
        /// exceptions are not caught here.
        /// </summary>
        async void Start()
        {
            StartupTiming.Milestone("runtime-hook-to-scene-flow-start");
            try { await LoadMenuAsync(); }
            catch (OperationCanceledException) { }
        }
        void OnDestroy()
        {
            if (!primary) return;
            SetInputBlocked(false);
            // Cancelling the running transition makes its processor call throw, and its finally
            // then releases the gate.
            transition?.Cancel(); transition?.Dispose(); processor.Progress.OnValueChanged -= loadingScreen.SetProgress;
            transitionGate.Dispose();
            FeatherDL.Unbind<SceneFlow>().FromBucket(FeatherSettings.DefaultBucketIdentifier).Unbind();
        }

        public UniTask LoadMenuAsync() => LoadAsync(menuScene, false);
        /// <summary>
        /// Gameplay loads are synchronized; a blank name falls back to the default shared scene.
        /// </summary>
        public UniTask LoadGameplayAsync(string sceneName) => LoadAsync(Resolve(sceneName), true);
        /// <summary>
        /// reloadActiveScene forces a load even when the target is already active.
        /// </summary>
        public UniTask ReloadGameplayAsync(string sceneName) => LoadAsync(Resolve(sceneName), true, true, true);
        /// <summary>
        /// initiateLoad is false, so no load step is added; the transition only waits until the
        /// network has made the scene active and the local player is ready.
        /// </summary>
        public UniTask FollowNetworkGameplayAsync(string sceneName) => LoadAsync(Resolve(sceneName), true, false);
        static string Resolve(string sceneName) =>
            string.IsNullOrWhiteSpace(sceneName) ? "SharedPrototypeShowcase" : sceneName;

        public UniTask ReturnToMenuAsync()
        {
            // A menu that is already clean is kept as is, with no transition started.
            if (HasOneCleanMenu()) { SetInputBlocked(false); loadingScreen.Hide(); return UniTask.CompletedTask; }
            return LoadAsync(menuScene, false, true, true);
        }

        UniTask LoadAsync(string sceneName, bool synchronized) => LoadAsync(sceneName, synchronized, true, false);
        UniTask LoadAsync(string sceneName, bool synchronized, bool initiateLoad) =>
            LoadAsync(sceneName, synchronized, initiateLoad, false);
        /// <summary>
        /// Parameters: synchronized requires the local network player to be ready, initiateLoad
        /// adds the load step, and reloadActiveScene forces it.
        /// </summary>
        async UniTask LoadAsync(string sceneName, bool synchronized, bool initiateLoad, bool reloadActiveScene)
        {
            StartupTiming.CancelPendingReveal();
            // The increment comes before the cancel and the wait, so a request already queued on
            // the gate sees a mismatch once it gets in.
            int version = Interlocked.Increment(ref transitionVersion);
            transition?.Cancel();
            await transitionGate.WaitAsync(destroyCancellationToken);
            if (version != Volatile.Read(ref transitionVersion))
            {
                transitionGate.Release();
                throw new OperationCanceledException("A newer scene transition replaced this request.");
            }
            // Linking to destroyCancellationToken cancels the transition if this component is
            // destroyed.
            transition?.Dispose(); CancellationTokenSource source = transition = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            CancellationToken token = source.Token;
            SetInputBlocked(true); loadingScreen.Show("Loading…");
            List<IProcessable> processables = new() { new ActionProcessable(() => ValidateConfiguration(sceneName)) };
            // startupComplete picks which configured group runs, so the first successful
            // transition uses the startup group.
            ProcessProviderGroup launched = startupComplete ? transitionProcesses : startupProcesses;
            processables.AddRange(launched.GetProcess().GetProcessables());
            if (!startupComplete)
                processables.Add(new ActionProcessable(InnEffects.PreparePotions));
            processables.AddRange(new[] { Step("Preparing") });
            // Without initiateLoad the list still waits for readiness, which then depends on
            // something else loading the scene.
            if (initiateLoad) processables.Add(new AsyncActionProcessable(ct => MeasuredLoadSceneAsync(sceneName, synchronized, reloadActiveScene, ct)));
            processables.AddRange(new IProcessable[]
            {
                new AsyncActionProcessable(async ct => { using StartupTiming.Scope timing = StartupTiming.Measure("camera-readiness/" + sceneName); await WaitForReadinessAsync(sceneName, synchronized, ct); }),
                new AsyncActionProcessable(async ct => { if (sceneName == "DwarfInn") { loadingScreen.SetStep("Preparing lighting"); Camera view=NetworkSpectator.Local?NetworkSpectator.Local.ViewCamera:NetworkPlayer.LocalViewCamera; if(!view)throw new InvalidOperationException("Local gameplay view is missing for lighting warm-up."); using StartupTiming.Scope timing=StartupTiming.Measure("probe-readiness/"+sceneName);await InnLightingReadiness.WaitUntilReadyAsync(view,ct);}}),
                Step("Finalizing")
            });
            try
            {
                using StartupTiming.Scope transitionTiming = StartupTiming.Measure("transition/" + sceneName);
                // Processables run in list order: validate, configured processes, labels, load,
                // camera readiness, lighting for DwarfInn, finalize.
                await processor.ProcessAsync(processables, token);
                // startupComplete is set only after success, so a failed first transition reruns
                // the startup processes and potion preparation.
                startupComplete = true; loadingScreen.Hide();
                if (sceneName == "DwarfInn" && NetworkPlayer.Local) NetworkPlayer.Local.ReportInnArrivalReady();
                SetInputBlocked(false);
                StartupTiming.Revealed(sceneName);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) { loadingScreen.SetError(exception.Message); TransitionFailed?.Invoke(exception.Message); throw; }
            finally { source.Dispose(); if (transition == source) transition = null; transitionGate.Release(); }
        }

        ActionProcessable Step(string label) => new(() => loadingScreen.SetStep(label));

        /// <summary>
        /// Scenes are looked up at Assets/Design/Scenes/&lt;name&gt;.unity; a build index below
        /// zero means the scene is not in Build Settings.
        /// </summary>
        void ValidateConfiguration(string sceneName)
        {
            loadingScreen.SetStep("Validating configuration");
            if (!loadingScreen) throw new InvalidOperationException("Loading screen is not configured.");
            if (SceneUtility.GetBuildIndexByScenePath("Assets/Design/Scenes/" + sceneName + ".unity") < 0)
                throw new InvalidOperationException("Scene '" + sceneName + "' is not enabled in Build Settings.");
        }

        static async UniTask MeasuredLoadSceneAsync(
            string sceneName, bool synchronized, bool reloadActiveScene, CancellationToken token)
        {
            using StartupTiming.Scope timing =
                StartupTiming.Measure("scene-load-and-activation/" + sceneName);
            await LoadSceneAsync(sceneName, synchronized, reloadActiveScene, token);
        }

        static async UniTask LoadSceneAsync(
            string sceneName, bool synchronized, bool reloadActiveScene, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // An unsynchronized, non-reload request for the active scene does nothing; for example
            // LoadMenuAsync while Menu is active returns at once.
            if (!synchronized && !reloadActiveScene && SceneManager.GetActiveScene().name == sceneName) return;
            Scene bootstrap = SceneManager.GetActiveScene();
            // Offline with only SplashScreen loaded, Menu goes through the additive swap instead
            // of a single-mode load.
            if (CanReplaceBootstrapWithoutCollection(
                    sceneName, synchronized, reloadActiveScene, bootstrap.name,
                    SceneManager.sceneCount,
                    !NetworkManager.main || NetworkManager.main.isOffline))
            {
                await ReplaceBootstrapAsync(bootstrap, sceneName, token);
                return;
            }
            NetworkManager manager = NetworkManager.main;
            AsyncOperation operation;
            // A synchronized load on the server goes through the network scene module in single
            // mode; clients and offline play use a plain SceneManager load.
            if (synchronized && manager && manager.isServer)
            {
                if (reloadActiveScene)
                {
                    Scene active = SceneManager.GetActiveScene();
                    // Before reloading, every spawned network identity in the active scene,
                    // inactive children included, is despawned, then one frame passes before the
                    // load.
                    foreach (GameObject root in active.GetRootGameObjects())
                        foreach (NetworkIdentity identity in root.GetComponentsInChildren<NetworkIdentity>(true))
                            if (identity && identity.isSpawned) identity.Despawn();
                    await UniTask.Yield();
                }
                operation = manager.sceneModule.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            }
            else operation = SceneManager.LoadSceneAsync(sceneName);
            // A null operation outside play mode is ignored; in play mode it is an error.
            if (operation == null && !Application.isPlaying) return;
            if (operation == null) throw new InvalidOperationException("Unable to load scene '" + sceneName + "'.");
            await operation.ToUniTask(cancellationToken: token);
        }

        /// <summary>
        /// Offline, with only SplashScreen loaded, Menu is loaded additively,
        /// activated, and then SplashScreen is unloaded.
        /// </summary>
        static bool CanReplaceBootstrapWithoutCollection(
            string target, bool synchronized, bool reload, string current,
            int sceneCount, bool offline) =>
            target == "Menu" && current == "SplashScreen"
            && !synchronized && !reload && sceneCount == 1 && offline;

        static async UniTask ReplaceBootstrapAsync(
            Scene bootstrap, string sceneName, CancellationToken token)
        {
            // The additive load is awaited without the token, so cancellation is only checked once
            // Menu has finished loading.
            AsyncOperation load = SceneManager.LoadSceneAsync(
                sceneName, LoadSceneMode.Additive)
                ?? throw new InvalidOperationException(
                    "Unable to load scene '" + sceneName + "'.");
            await load.ToUniTask();
            Scene menu = SceneManager.GetSceneByName(sceneName);
            if (!menu.IsValid() || !menu.isLoaded)
                throw new InvalidOperationException(
                    "Scene '" + sceneName + "' did not load.");
            if (token.IsCancellationRequested)
            {
                // When cancelled, the freshly loaded Menu is unloaded only if SplashScreen is
                // still loaded, so the unloading never leaves zero scenes.
                if (bootstrap.IsValid() && bootstrap.isLoaded)
                {
                    AsyncOperation discard = SceneManager.UnloadSceneAsync(menu);
                    if (discard != null) await discard.ToUniTask();
                }
                token.ThrowIfCancellationRequested();
            }
            // Menu becomes active before SplashScreen is unloaded, so an active scene exists at
            // every step.
            if (!SceneManager.SetActiveScene(menu))
                throw new InvalidOperationException(
                    "Unable to activate scene '" + sceneName + "'.");
            AsyncOperation unload = SceneManager.UnloadSceneAsync(bootstrap);
            if (unload == null)
                throw new InvalidOperationException(
                    "Unable to unload the completed bootstrap scene.");
            await unload.ToUniTask();
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Counts loaded scenes named like the menu, notes whether any has root objects, and flags
        /// a loaded SplashScreen or gameplay scene.
        /// </summary>
        bool HasOneCleanMenu()
        {
            int count = 0; bool populated = false, other = false;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;
                if (scene.name == menuScene) { count++; populated |= scene.rootCount > 0; }
                else if (scene.name == "SplashScreen" || PrototypeScenes.IsGameplay(scene.name))
                    other = true;
            }
            // Example: one active menu with roots and nothing else gives (1, true, true, false),
            // so ShouldReloadMenu is false and the menu is kept; two menus give a count of 2 and
            // force a reload.
            return !ShouldReloadMenu(
                count, SceneManager.GetActiveScene().name == menuScene, populated, other);
        }

        // A single active, populated menu with no splash or gameplay scene beside it is kept;
        // anything else takes the reload path.
        static bool ShouldReloadMenu(int menuCount, bool menuActive, bool menuPopulated, bool hasOtherFirstPartyScene)
        {
            return (menuCount != 1 || !menuActive || !menuPopulated) || hasOtherFirstPartyScene;
        }

        /// <summary>
        /// Polls once per Update frame against a ten-second real-time deadline and throws
        /// TimeoutException when it passes.
        /// </summary>
        static async UniTask WaitForReadinessAsync(string sceneName, bool synchronized, CancellationToken token)
        {
            float deadline = Time.realtimeSinceStartup + 10f;
            // Ready means the target scene is active and, for synchronized loads, a live local
            // player exists that is presentation-ready, a check skipped for Menu.
            while (SceneManager.GetActiveScene().name != sceneName ||
                   (synchronized &&
                    !NetworkPlayer.LivePlayers.Any(x => x.SessionPlayer.IsLocal &&
                        (sceneName == "Menu" || x.IsPresentationReady))))
            {
                token.ThrowIfCancellationRequested();
                if (Time.realtimeSinceStartup >= deadline) throw new TimeoutException("Scene '" + sceneName + "' did not become ready.");
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }
        }
    }
}
