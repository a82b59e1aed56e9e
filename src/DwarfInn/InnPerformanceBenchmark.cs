/*
 * Runs an automated, repeatable rendering and simulation benchmark of the inn scene when the game
 * is launched with -innBenchmark, then quits with an exit code. Bootstrap parses the command line
 * and starts Run, which tunes the render pipeline for the chosen variant, waits for the menu
 * session, starts a solo game and builds a fixed fixture of seven guests, the player and a
 * per-scenario setup. LateUpdate then drives the player, camera and combat strikes each frame
 * while Measure warms up, samples frame times, GPU times and profiler counters, and writes CSV,
 * JSON and PNG output named from the configuration. Fail writes a failed JSON and quits with code
 * 2, and OnApplicationQuit puts back the player preferences that Run overwrote.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Actors;
using Interaction;
using Physical;
using Player;
using Session;
using PurrNet;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DwarfInn
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after components with lower order, so the
    /// scripted player and camera pose it sets is the one left for the frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class InnPerformanceBenchmark : MonoBehaviour
    {
        [Serializable]
        public sealed class Configuration
        {
            public string scenario = "reception";
            public string lighting = "day";
            public string variant = "baseline";
            public string output = "";
            public int run;
            public int seed = 17001;
            public float duration = 30f;
            public float warmup = 10f;
            public bool trace;
            public bool review;

            /// <summary>
            /// Reads "-innX value" pairs, where each case consumes the following argument by
            /// pre-incrementing index. The loop stops one short of the end, so a value flag in the
            /// last position is ignored. A malformed number makes int.Parse or float.Parse throw,
            /// which Bootstrap turns into exit code 2.
            /// </summary>
            public static Configuration Parse(string[] args)
            {
                var configuration = new Configuration();
                for (var index = 0; index + 1 < args.Length; index++)
                    switch (args[index])
                    {
                        case "-innScenario": configuration.scenario = args[++index]; break;
                        case "-innLighting": configuration.lighting = args[++index]; break;
                        case "-innVariant": configuration.variant = args[++index]; break;
                        case "-innOutput": configuration.output = args[++index]; break;
                        case "-innRun": configuration.run = int.Parse(args[++index], Invariant); break;
                        case "-innSeconds": configuration.duration = float.Parse(args[++index], Invariant); break;
                        case "-innWarmup": configuration.warmup = float.Parse(args[++index], Invariant); break;
                    }

                // These two are presence flags with no value, so they are found anywhere in the
                // arguments rather than in the pair loop.
                configuration.trace = Array.IndexOf(args, "-innTrace") >= 0;
                configuration.review = Array.IndexOf(args, "-innReview") >= 0;
                // Scenario must be one of four names, lighting day or night, duration 1 to 120
                // seconds and warmup 1 to 60 seconds. The variant is not checked here;
                // ApplyVariant throws on an unknown one.
                if (Array.IndexOf(new[] { "reception", "corridor", "dragging", "combat" }, configuration.scenario) < 0 ||
                    Array.IndexOf(new[] { "day", "night" }, configuration.lighting) < 0 ||
                    configuration.duration is < 1f or > 120f || configuration.warmup is < 1f or > 60f)
                    throw new ArgumentException("Invalid inn benchmark configuration");
                return configuration;
            }
        }

        /// <summary>
        /// Serialized with JsonUtility into the .json output, for both complete and failed runs; on
        /// failure only the fields set by BaseResult plus status and error are filled.
        /// </summary>
        [Serializable]
        public sealed class Result
        {
            public Configuration configuration;
            public string status;
            public string error;
            public string unity;
            public string gpu;
            public string graphicsApi;
            public string cpu;
            public string operatingSystem;
            public bool development;
            public int width;
            public int height;
            public int frames;
            public int guests;
            public int strikes;
            public int contacts;
            public float medianMs;
            public float p95Ms;
            public float p99Ms;
            public float gpuMeanMs;
            public float uploadKBps;
            public float downloadKBps;
            public long allocatedBefore;
            public long allocatedAfter;
            public string[] counters;
            /// <summary>
            /// Parallel to counters: means[i] is the per-frame mean of the counter named
            /// counters[i], or -1 when that recorder was not valid.
            /// </summary>
            public double[] means;
            public string[] gpuPasses;
            /// <summary>
            /// Parallel to gpuPasses, in milliseconds, with -1 for a pass that produced no GPU
            /// samples.
            /// </summary>
            public double[] gpuPassMeansMs;
            public RenderingState rendering;
        }

        /// <summary>
        /// Snapshot of the live pipeline asset, camera and scene, taken by ReadRenderingState when
        /// the result is built, so the output records which settings were actually in effect.
        /// </summary>
        [Serializable]
        public sealed class RenderingState
        {
            public string pipeline;
            public string drawer;
            public bool occlusion;
            public string softShadows;
            public bool ssaoDownsample;
            public string cameraAntialiasing;
            public bool cameraAllowsMsaa;
            public int msaa;
            public int additionalShadowAtlas;
            public float renderScale;
            public float shadowDistance;
            public int shadowStreamMeshes;
            public int spatialChunkRenderers;
        }

        /// <summary>
        /// Upper bound on sampled frames; the measurement loop also stops here, so the frame and
        /// GPU buffers cannot overflow.
        /// </summary>
        private const int Capacity = 60000;
        /// <summary>
        /// Set to 17 or 22 hours expressed in minutes by PrepareFixture and cleared to null in
        /// OnDestroy.
        /// </summary>
        internal static float? FixedClockMinute;
        /// <summary>
        /// One-element buffer for FrameTimingManager.GetLatestTimings, which only the newest timing
        /// is read into.
        /// </summary>
        private readonly FrameTiming[] timings = new FrameTiming[1];
        private readonly WaitForEndOfFrame endFrame = new WaitForEndOfFrame();
        private readonly List<ProfilerRecorder> recorders = new List<ProfilerRecorder>();
        private readonly List<string> recorderNames = new List<string>();
        private readonly List<GuestActor> guests = new List<GuestActor>();
        /// <summary>
        /// Last stage of each spawned guest by roster index, reported in the error if the roster
        /// size changes mid-run.
        /// </summary>
        private readonly GuestStage[] lastGuestStages = new GuestStage[7];
        /// <summary>
        /// Preference values as they were before the benchmark changed them; null marks a key that
        /// did not exist and should be deleted on quit.
        /// </summary>
        private readonly Dictionary<string, string> savedPreferences = new Dictionary<string, string>();
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private Configuration config;
        private NetworkPlayer player;
        private InteractionController controller;
        private CharacterController capsule;
        private Camera view;
        private Vector3 origin;
        private Quaternion orientation;
        private float routeTime;
        private bool driving;
        private RagdollHandle drag;
        private Rigidbody grab;
        private MeleeInteraction axe;
        private GuestActor combatTarget;
        private Rigidbody combatBody;
        private PlayerMotor motor;
        private float nextStrike;
        private uint strikeId;
        private int strikeCount;
        private int contacts;
        private StatisticsManager statistics;
        private bool hadRolePreference;
        private int savedRolePreference;
        private bool preferencesCaptured;

        /// <summary>
        /// Reads settings straight from the current URP asset, using reflection for private fields
        /// such as soft shadow quality, and throws if URP is not the active pipeline.
        /// </summary>
        private RenderingState ReadRenderingState()
        {
            var pipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (!pipe) throw new InvalidOperationException("Missing live URP pipeline");
            var value = new RenderingState
            {
                pipeline = pipe.name,
                drawer = pipe.gpuResidentDrawerMode.ToString(),
                occlusion = pipe.gpuResidentDrawerEnableOcclusionCullingInCameras,
                softShadows = pipe.GetType()
                    .GetField("m_SoftShadowQuality", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(pipe)?.ToString(),
                msaa = pipe.msaaSampleCount,
                additionalShadowAtlas = pipe.additionalLightsShadowmapResolution,
                renderScale = pipe.renderScale,
                shadowDistance = pipe.shadowDistance,
                cameraAllowsMsaa = view && view.allowMSAA
            };
            // Antialiasing is a per-camera setting on the URP camera data component, so it is
            // reported as "Unavailable" when there is no camera or no such component.
            var cameraData = view
                ? view.GetComponent<UniversalAdditionalCameraData>()
                : null;
            value.cameraAntialiasing = cameraData ? cameraData.antialiasing.ToString() : "Unavailable";
            // Counts distinct shared meshes, not renderers, on enabled MeshRenderers whose mesh
            // has exactly two vertex buffers; a mesh used by ten objects counts once.
            var shadowMeshes = new HashSet<Mesh>();
            foreach (var filter in FindObjectsByType<MeshFilter>(FindObjectsInactive.Exclude))
                if (filter.sharedMesh && filter.GetComponent<MeshRenderer>() &&
                    filter.GetComponent<MeshRenderer>().enabled && filter.sharedMesh.vertexBufferCount == 2)
                    shadowMeshes.Add(filter.sharedMesh);
            value.shadowStreamMeshes = shadowMeshes.Count;
            // Only renderers that are direct children of an active Sections transform are counted,
            // so nested renderers below a section are left out.
            foreach (var chunkRoot in FindObjectsByType<InnPerformanceChunkRoot>(FindObjectsInactive.Exclude))
                if (chunkRoot.Sections && chunkRoot.Sections.gameObject.activeInHierarchy)
                    value.spatialChunkRenderers += chunkRoot.Sections.GetComponentsInChildren<MeshRenderer>()
                        .Count(r => r.transform.parent == chunkRoot.Sections);
            // Walks every renderer data's features to find SSAO and read its private Downsample
            // setting; if several SSAO features exist the last one read wins, and with none the
            // value stays false.
            if (pipe.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(pipe)
                is ScriptableRendererData[] rendererDataList)
                foreach (var data in rendererDataList)
                    foreach (var renderFeature in data.rendererFeatures)
                        if (renderFeature && renderFeature.GetType().Name == "ScreenSpaceAmbientOcclusion")
                        {
                            var settings = renderFeature.GetType()
                                .GetField("m_Settings", BindingFlags.Instance | BindingFlags.NonPublic)
                                ?.GetValue(renderFeature);
                            var downsample = settings?.GetType()
                                .GetField("Downsample", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (downsample == null)
                                throw new InvalidOperationException("Missing live SSAO Downsample");
                            value.ssaoDownsample = (bool)downsample.GetValue(settings);
                        }
            return value;
        }

        /// <summary>
        /// Runs once after the first scene loads on every launch, and does nothing unless
        /// -innBenchmark is present.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-innBenchmark") < 0)
                return;
            var bootstrap = new GameObject("Inn Performance Benchmark");
            // The benchmark object must survive the switch from the menu scene to the inn scene,
            // which happens inside Run.
            DontDestroyOnLoad(bootstrap);
            var benchmark = bootstrap.AddComponent<InnPerformanceBenchmark>();
            try
            {
                benchmark.config = Configuration.Parse(args);
                // Run is fire-and-forget; it catches its own exceptions and routes them to Fail,
                // so only parsing errors reach the catch below.
                benchmark.Run().Forget();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                Application.Quit(2);
            }
        }

        /// <summary>
        /// Main setup sequence; every step is awaited in order and any exception ends the run
        /// through Fail.
        /// </summary>
        private async UniTaskVoid Run()
        {
            try
            {
                Application.runInBackground = true;
                // With vsync off and no frame rate cap, frame times reflect the workload instead
                // of the display refresh interval.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                UnityEngine.Random.InitState(config.seed);
                // Every variant except "saved" starts from the GPU resident drawer and its
                // occlusion culling switched off, so the variant steps apply on top of a known
                // state; "saved" keeps the asset as stored.
                if (config.variant != "saved")
                {
                    var pipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
                    if (!pipe) throw new InvalidOperationException("Missing URP benchmark pipeline");
                    pipe.gpuResidentDrawerMode = GPUResidentDrawerMode.Disabled;
                    pipe.gpuResidentDrawerEnableOcclusionCullingInCameras = false;
                }
                // Applied once before the game starts so pipeline asset changes are in place from
                // the first frames of the inn scene.
                ApplyVariant(config.variant);
                var session = await AwaitSession();
                // Captured before the session setters below overwrite these keys;
                // preferencesCaptured guards OnApplicationQuit from restoring anything if setup
                // failed before this point.
                foreach (var key in new[] { "ProjectS.Username", "ProjectS.SelectedScene" })
                    savedPreferences.Add(key, PlayerPrefs.HasKey(key) ? PlayerPrefs.GetString(key) : null);
                hadRolePreference = PlayerPrefs.HasKey("ProjectS.JoinRole");
                // GetInt returns 0 when the key is missing, which is why the separate HasKey
                // result decides restore versus delete later.
                savedRolePreference = PlayerPrefs.GetInt("ProjectS.JoinRole");
                preferencesCaptured = true;
                session.SetUsername("Benchmark", out _);
                session.SetPreferredJoinRole(SessionRole.Player, out _);
                if (!session.SetSelectedScene("DwarfInn", out var selection))
                    throw new InvalidOperationException(selection);
                await session.PlaySoloAsync();
                await session.StartGameAsync();
                // The cancellation token gives up after 60 seconds; cancellation throws, which the
                // catch below turns into a failed run.
                await UniTask.WaitUntil(() => NetworkPlayer.Local && FindFirstObjectByType<GuestDirector>(),
                    cancellationToken: new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
                await UniTask.Delay(1000);
                PrepareFixture();
                // Two PostLateUpdate yields let two full frames run with the fixture in place
                // before the variant is applied again.
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
                await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
                // Second application after the inn scene and fixture exist, so the variant's steps
                // also act on the loaded inn scene.
                ApplyVariant(config.variant);
                Debug.developerConsoleVisible = false;
                StartCoroutine(Measure());
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Polls every 100 ms for up to 60 seconds until a GameSession exists, the active scene is
        /// Menu, the session is offline and its private initialized flag is true. If that field is
        /// absent, the reflection call throws and the run fails.
        /// </summary>
        private static async UniTask<GameSession> AwaitSession()
        {
            var deadline = Time.realtimeSinceStartup + 60f;
            while (Time.realtimeSinceStartup < deadline)
            {
                var session = FindFirstObjectByType<GameSession>();
                if (session && SceneManager.GetActiveScene().name == "Menu" &&
                    session.State == SessionState.Offline &&
                    (bool)typeof(GameSession).GetField("initialized", BindingFlags.Instance | BindingFlags.NonPublic)
                        .GetValue(session))
                    return session;
                await UniTask.Delay(100);
            }
            throw new InvalidOperationException("Menu session was not ready within 60 seconds");
        }

        /// <summary>
        /// Writes a private instance field by name on the object's runtime type; a missing field
        /// throws MissingFieldException instead of being skipped.
        /// </summary>
        private static void Field(object target, string name, object value)
        {
            var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(target.GetType().Name, name);
            field.SetValue(target, value);
        }

        /// <summary>
        /// A variant may combine parts with "+", for example "streams+msaa", which applies each
        /// part left to right, so a later part overrides any setting an earlier part also changed.
        /// </summary>
        private static void ApplyVariant(string variant)
        {
            if (variant.Contains("+"))
            {
                foreach (var part in variant.Split('+'))
                    ApplyVariant(part);
                return;
            }
            var pipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (!pipe) throw new InvalidOperationException("Missing URP asset");
            switch (variant)
            {
                // Resets every setting the other variants touch to a fixed set of values: resident
                // drawer and occlusion off, a 4096 additional-lights shadow atlas, 50 m shadow
                // distance, medium soft shadows, 4x MSAA and full-resolution SSAO.
                case "reference":
                    InnPerformanceChunkRoot.RestoreOriginalRendering();
                    InnPerformanceMeshLayout.ApplyToBenchmarkScene(false);
                    pipe.gpuResidentDrawerMode = GPUResidentDrawerMode.Disabled;
                    pipe.gpuResidentDrawerEnableOcclusionCullingInCameras = false;
                    Field(pipe, "m_AdditionalLightsShadowmapResolution", 4096);
                    pipe.shadowDistance = 50f;
                    Field(pipe, "m_SoftShadowQuality", SoftShadowQuality.Medium);
                    pipe.msaaSampleCount = 4;
                    SetSsaoDownsample(pipe, false);
                    break;
                case "baseline":
                    pipe.gpuResidentDrawerMode = GPUResidentDrawerMode.Disabled;
                    pipe.gpuResidentDrawerEnableOcclusionCullingInCameras = false;
                    break;
                case "streams":
                    InnPerformanceMeshLayout.ApplyToBenchmarkScene(true);
                    break;
                case "chunks":
                    InnPerformanceChunkBuilder.ApplyToBenchmarkScene();
                    break;
                case "drawer":
                    pipe.gpuResidentDrawerMode = GPUResidentDrawerMode.InstancedDrawing;
                    break;
                case "occlusion":
                    pipe.gpuResidentDrawerMode = GPUResidentDrawerMode.InstancedDrawing;
                    pipe.gpuResidentDrawerEnableOcclusionCullingInCameras = true;
                    break;
                case "atlas":
                    Field(pipe, "m_AdditionalLightsShadowmapResolution", 2048);
                    break;
                case "distance":
                    pipe.shadowDistance = 30f;
                    break;
                case "soft":
                    Field(pipe, "m_SoftShadowQuality", SoftShadowQuality.Low);
                    break;
                case "msaa":
                    pipe.msaaSampleCount = 2;
                    break;
                case "ssao":
                    SetSsaoDownsample(pipe, true);
                    break;
                case "saved":
                    break;
                default:
                    throw new ArgumentException("Unknown benchmark variant: " + variant);
            }
        }

        /// <summary>
        /// Sets Downsample on every SSAO feature in every renderer data of the asset, and throws if
        /// the renderer list, the settings, the field or any SSAO feature at all is missing.
        /// </summary>
        private static void SetSsaoDownsample(UniversalRenderPipelineAsset pipe, bool value)
        {
            if (pipe.GetType().GetField("m_RendererDataList", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(pipe)
                is not ScriptableRendererData[] list)
                throw new InvalidOperationException("Missing renderer data");
            var found = false;
            foreach (var data in list)
                foreach (var renderFeature in data.rendererFeatures)
                    if (renderFeature && renderFeature.GetType().Name == "ScreenSpaceAmbientOcclusion")
                    {
                        var settings = renderFeature.GetType()
                            .GetField("m_Settings", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(renderFeature);
                        if (settings == null)
                            throw new InvalidOperationException("Missing SSAO settings");
                        var field = settings.GetType().GetField("Downsample",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (field == null)
                            throw new MissingFieldException("SSAO Downsample");
                        field.SetValue(settings, value);
                        found = true;
                    }
            if (!found)
                throw new InvalidOperationException("Missing SSAO feature");
        }

        /// <summary>
        /// Builds the deterministic scene state for the chosen scenario; driving is set only at the
        /// end, so LateUpdate does nothing until the whole fixture succeeded.
        /// </summary>
        private void PrepareFixture()
        {
            // Reseeded here because spawning and the scene load ran between Run's first seeding
            // and now.
            UnityEngine.Random.InitState(config.seed);
            player = NetworkPlayer.Local;
            controller = player.GetComponent<InteractionController>();
            capsule = player.GetComponent<CharacterController>();
            view = NetworkPlayer.LocalViewCamera;
            statistics = FindFirstObjectByType<StatisticsManager>();
            var director = FindFirstObjectByType<GuestDirector>();
            var cycle = FindFirstObjectByType<InnDayCycle>();
            if (!controller || !capsule || !view || !director || !cycle || !cycle.Plan)
                throw new InvalidOperationException("Incomplete benchmark fixture");
            // Pins the clock at 17:00 for day or 22:00 for night, in minutes; e.g. with 60 minutes
            // per hour, day gives 1020.
            FixedClockMinute = config.lighting == "day" ? 17f * DwarfInnDayPlan.MinutesPerHour : 22f * DwarfInnDayPlan.MinutesPerHour;
            // Day cycle progression, the guest director and witness escapes are switched off so
            // the roster and lighting stay fixed for the whole run.
            if (cycle.Run) cycle.Run.enabled = false;
            director.enabled = false;
            var witness = FindFirstObjectByType<WitnessEscape>();
            if (witness) witness.enabled = false;
            // Replaces the director's private random source with one seeded from the
            // configuration, so the spawns below are repeatable.
            Field(director, "random", new System.Random(config.seed));
            foreach (var guest in GuestActor.Live)
                guests.Add(guest);
            // The roster must be exactly seven: more than seven aborts, fewer are topped up by
            // spawning. Only guests spawned here report their stage changes into lastGuestStages.
            if (guests.Count > 7)
                throw new InvalidOperationException("Unexpected initial guest count");
            while (guests.Count < 7)
            {
                var guest = director.ServerSpawnGuest();
                if (!guest) throw new InvalidOperationException("Guest spawn failed");
                guests.Add(guest);
                var index = guests.Count - 1;
                guest.StageChanged += () => lastGuestStages[index] = guest.Stage;
            }
            // Start positions per scenario; reception and combat share the default at (12, 0, 2).
            origin = config.scenario switch
            {
                "corridor" => new Vector3(12f, 0f, 11f),
                "dragging" => new Vector3(2.8f, 0f, 16f),
                _ => new Vector3(12f, 0f, 2f)
            };
            orientation = config.scenario == "dragging" ? Quaternion.Euler(20f, -145f, 0f) : Quaternion.identity;
            // The CharacterController is disabled around the teleport because an enabled
            // controller keeps its own position and would override the transform write.
            capsule.enabled = false;
            player.transform.SetPositionAndRotation(origin, orientation);
            capsule.enabled = true;
            motor = player.GetComponent<PlayerMotor>();
            // Turning the motor off stops player input from moving the character; LateUpdate moves
            // it instead.
            motor.enabled = false;
            for (var index = 0; index < 7; index++)
            {
                var guest = guests[index];
                var actor = guest.GetComponent<BasicActor>();
                // Guests are kept from despawning on leaving, because Measure fails the run as
                // soon as the live count differs from seven.
                Field(actor, "despawnOnLeave", false);
                var agent = guest.GetComponent<NavMeshAgent>();
                actor.ServerCancelTask();
                // Lays guests 0 to 5 on a three-wide grid: x = 11 + index % 3 and z = base + index
                // / 3. E.g. index 4 outside the corridor gives (12, 0, 5); the corridor scenario
                // uses base 13 instead of 4.
                var point = new Vector3(11f + index % 3, 0f, (config.scenario == "corridor" ? 13 : 4) + index / 3);
                // Guest 6 is the special one: the drag body in the dragging scenario, the combat
                // target in combat, and otherwise placed at (12, 0, 3.7).
                if (index == 6)
                    point = config.scenario == "dragging" ? new Vector3(1.3f, 0f, 15.5f) : new Vector3(12f, 0f, 3.7f);
                // Warp returns false when the point is not on the NavMesh, which aborts the
                // fixture.
                if (!agent || !agent.enabled || !agent.Warp(point)) throw new InvalidOperationException("Guest is not on NavMesh");
                guest.ServerSetStage(GuestStage.Waiting);
                guest.Offer.ServerOpen(guest.OpeningOfferPrice, 6000f);
                // In the corridor scenario every offer is accepted by the player's controller and
                // put into its waiting step, so guests are in a different stage there than in
                // reception.
                if (config.scenario == "corridor")
                {
                    guest.ServerAcceptOffer(controller);
                    guest.Offer.ServerBeginWait(6000f, true);
                }
            }
            if (config.scenario == "dragging")
            {
                // Guest 6 is killed with damage far above normal health so a ragdoll exists; its
                // first ragdoll body is the grip point that Measure grabs after warmup.
                var dragged = guests[6];
                dragged.GetComponent<NetworkHealth>().ServerApplyDamage(new DamageHit(10000f,
                    dragged.transform.position, Vector3.zero, DismembermentRegion.Torso));
                drag = dragged.GetComponent<RagdollHandle>();
                grab = dragged.GetComponent<NetworkRagdoll>().Bodies[0];
            }
            if (config.scenario == "combat")
            {
                // The combat target is bound in place and given very high health, so it survives
                // the whole run and keeps the roster at seven.
                combatTarget = guests[6];
                combatTarget.ServerSetStage(GuestStage.AwaitingPayment);
                combatTarget.Offer.ServerClose();
                var restraint = combatTarget.GetComponent<ActorRestraint>();
                if (!restraint || !restraint.ServerBindBoth(0f))
                    throw new InvalidOperationException("Combat target restraint unavailable");
                foreach (var hitbox in combatTarget.GetComponentsInChildren<ActorHitbox>())
                    if (hitbox.Region == DismembermentRegion.Torso)
                    {
                        combatBody = hitbox.GetComponent<Rigidbody>();
                        if (combatBody) break;
                    }
                if (!combatBody) throw new InvalidOperationException("Combat torso body missing");
                var health = combatTarget.GetComponent<NetworkHealth>();
                Field(health, "maximumHealth", 100000f);
                health.ServerResetHealth();
                // Takes the first melee item with no stab grip and a non-zero stab axis that the
                // player can actually pick up; items whose pickup fails are skipped.
                foreach (var item in FindObjectsByType<PhysicalItem>(FindObjectsSortMode.None))
                    if (item.GetComponent<MeleeInteraction>() && !item.HasStabGrip &&
                        item.StabStrikeAxis.sqrMagnitude > 0.001f && item.ServerPickup(controller))
                    {
                        axe = item.GetComponent<MeleeInteraction>();
                        break;
                    }
                if (!axe)
                    throw new InvalidOperationException("Could not pick up the maintenance axe");
                // Durability is raised and restored when the item has a condition component, so
                // the weapon cannot wear out during the run.
                var condition = axe.GetComponent<ItemCondition>();
                if (condition)
                {
                    Field(condition, "maximumDurability", 100000f);
                    condition.ServerRestore();
                }
                health.Damaged += OnCombatDamage;
            }
            driving = true;
        }

        /// <summary>
        /// Counts only hits that dealt positive damage, reported as contacts next to the strike
        /// count.
        /// </summary>
        private void OnCombatDamage(float amount, DamageHit hit)
        {
            if (amount > 0f) contacts++;
        }

        /// <summary>
        /// Moves the player along the scenario route and places the camera each frame; strikes are
        /// also issued here in combat.
        /// </summary>
        private void LateUpdate()
        {
            if (!driving || !player || !view) return;
            // A cosine ease over a 30-second cycle, 0 at t = 0 and the maximum at t = 15. E.g. the
            // corridor at t = 7.5 s gives 3 * (1 - cos(pi/2)) = 3 m, peaking at 6 m; dragging
            // peaks at 1.4 m. During warmup routeTime stays 0, so the player holds the origin.
            var distance = config.scenario switch
            {
                "corridor" => 3f * (1f - Mathf.Cos(routeTime * Mathf.PI / 15f)),
                "dragging" => 0.7f * (1f - Mathf.Cos(routeTime * Mathf.PI / 15f)),
                _ => 0f
            };
            var position = origin + (config.scenario == "dragging" ? Vector3.back : Vector3.forward) * distance;
            // Moves by the difference from the current position through the CharacterController,
            // so collisions can stop the player short of the route point.
            capsule.Move(position - player.transform.position);
            var eye = player.transform.position + Vector3.up * 1.6f;
            view.transform.SetPositionAndRotation(eye, orientation);
            // Only the combat scenario has both an axe and a target body; the player yaw and look
            // pitch are aimed at the target's centre of mass from the interaction origin.
            if (axe && combatBody)
            {
                var toward = (combatBody.worldCenterOfMass - controller.InteractionOrigin).normalized;
                player.transform.rotation = Quaternion.Euler(0f,
                    Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg, 0f);
                motor.SetLookPitch(-Mathf.Asin(toward.y) * Mathf.Rad2Deg);
                view.transform.rotation = player.EyeRotation;
                // Strike ids start at 1 because they are pre-incremented; the next strike waits
                // for the axe cooldown plus 0.1 s.
                if (Time.time >= nextStrike)
                {
                    axe.BeginLocalSwing(++strikeId);
                    axe.ServerPrepareAim(strikeId);
                    axe.ServerBegin(controller, combatBody.worldCenterOfMass, combatBody, out _);
                    strikeCount++;
                    nextStrike = Time.time + axe.Cooldown + 0.1f;
                }
            }
        }

        /// <summary>
        /// Capacity 1 with SumAllSamplesInFrame makes LastValue the total of all samples in the
        /// latest frame, which Measure adds up per frame.
        /// </summary>
        private void Counter(ProfilerCategory category, string name)
        {
            var recorder = ProfilerRecorder.StartNew(category, name, 1,
                ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
            recorders.Add(recorder);
            recorderNames.Add(name);
        }

        /// <summary>
        /// Warms up, then samples one entry per frame until the duration elapses or Capacity frames
        /// are taken, and finally computes averages and percentiles and writes the outputs.
        /// </summary>
        private IEnumerator Measure()
        {
            var frames = new float[Capacity];
            var gpu = new float[Capacity];
            Counter(ProfilerCategory.Internal, "Main Thread");
            Counter(ProfilerCategory.Render, "CPU Render Thread Frame Time");
            Counter(ProfilerCategory.Scripts, "BehaviourUpdate");
            Counter(ProfilerCategory.Physics, "Physics.Simulate");
            Counter(ProfilerCategory.Memory, "GC Allocated In Frame");
            Counter(ProfilerCategory.Render, "Standard Draw Calls Count");
            Counter(ProfilerCategory.Render, "SRP Batcher Draw Calls Count");
            Counter(ProfilerCategory.Render, "BRG Draw Calls Count");
            Counter(ProfilerCategory.Render, "BRG Indirect Draw Calls Count");
            Counter(ProfilerCategory.Render, "Instanced Batches Count");
            Counter(ProfilerCategory.Render, "Static Batches Count");
            Counter(ProfilerCategory.Render, "SetPass Calls Count");
            Counter(ProfilerCategory.Render, "Shadow Casters Count");
            Counter(ProfilerCategory.Render, "Triangles Count");
            Counter(ProfilerCategory.Render, "Vertices Count");
            Counter(ProfilerCategory.Scripts, "Draw Main Light Shadowmap");
            Counter(ProfilerCategory.Scripts, "Draw Additional Lights Shadowmap");
            Counter(ProfilerCategory.Scripts, "DrawOpaqueObjects");
            Counter(ProfilerCategory.Scripts, "DrawTransparentObjects");
            foreach (var name in new[] { "Inn.GuestDecision", "Inn.Navigation", "Inn.HitboxHistory",
                "Inn.RagdollPose", "Inn.Animation", "Inn.Hud", "Inn.LimbTint", "Inn.Interaction" })
                Counter(ProfilerCategory.Scripts, name);
            var sums = new double[recorders.Count];
            // Per-pass GPU timing recorders are only enabled in trace mode; otherwise these arrays
            // are empty and both GPU pass outputs stay empty.
            var gpuPassNames = config.trace
                ? new[] { "Draw Main Light Shadowmap", "Draw Additional Lights Shadowmap",
                    "DrawOpaqueObjects", "DrawTransparentObjects", "SSAO" }
                : Array.Empty<string>();
            var gpuPasses = new Recorder[gpuPassNames.Length];
            var gpuPassSums = new double[gpuPassNames.Length];
            var gpuPassCounts = new int[gpuPassNames.Length];
            for (var i = 0; i < gpuPasses.Length; i++)
            {
                gpuPasses[i] = Recorder.Get(gpuPassNames[i]);
                gpuPasses[i].enabled = true;
            }
            var start = Time.realtimeSinceStartup;
            // Holding routeTime at 0 keeps the player still at its origin for the whole warmup.
            while (Time.realtimeSinceStartup - start < config.warmup)
            {
                routeTime = 0f;
                yield return endFrame;
            }
            // The corpse is only grabbed after warmup, so dragging is part of the measured window;
            // grab failure ends the run.
            if (drag && grab && !drag.ServerBegin(controller, grab.worldCenterOfMass, grab, out _))
            {
                Fail(new InvalidOperationException("Corpse dragging fixture failed to acquire grip"));
                yield break;
            }
            if (config.trace)
            {
                Profiler.logFile = OutputPath(".data");
                Profiler.enableBinaryLog = true;
                Profiler.enabled = true;
                Profiler.SetAreaEnabled(ProfilerArea.Rendering, true);
            }
            // Total allocated memory is read before and after the loop so the result shows growth
            // across the measured window.
            var allocatedBefore = Profiler.GetTotalAllocatedMemoryLong();
            var count = 0;
            var gpuCount = 0;
            double upload = 0;
            double download = 0;
            // Strikes and contacts made during warmup are discarded.
            contacts = strikeCount = 0;
            start = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - start < config.duration && count < Capacity)
            {
                routeTime = Time.realtimeSinceStartup - start;
                // Requests frame timing capture before the yield; after the end of the frame the
                // newest GPU timing is read.
                FrameTimingManager.CaptureFrameTimings();
                yield return endFrame;
                // Any change in the live guest count makes the frames incomparable, so the run
                // fails with the last recorded stages.
                if (GuestActor.Live.Count != 7)
                {
                    Fail(new InvalidOperationException("Roster changed during benchmark; count=" + GuestActor.Live.Count +
                        "; last stages=" + string.Join(",", lastGuestStages)));
                    yield break;
                }
                // Unscaled delta time is used so the sample is the real frame interval in
                // milliseconds regardless of time scale.
                frames[count] = Time.unscaledDeltaTime * 1000f;
                if (statistics)
                {
                    upload += statistics.upload;
                    download += statistics.download;
                }
                for (var i = 0; i < recorders.Count; i++)
                {
                    var recorder = recorders[i];
                    if (recorder.Valid)
                        sums[i] += recorder.LastValue;
                }
                for (var i = 0; i < gpuPasses.Length; i++)
                    if (gpuPasses[i].gpuSampleBlockCount > 0)
                    {
                        gpuPassSums[i] += gpuPasses[i].gpuElapsedNanoseconds;
                        gpuPassCounts[i]++;
                    }
                // Frames with no GPU timing, or a zero GPU time, are left out of the GPU mean
                // rather than counted as zero.
                if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].gpuFrameTime > 0)
                    gpu[gpuCount++] = (float)timings[0].gpuFrameTime;
                count++;
            }
            var allocatedAfter = Profiler.GetTotalAllocatedMemoryLong();
            driving = false;
            if (drag) drag.ServerCancel(controller);
            if (config.trace)
            {
                Profiler.enabled = false;
                Profiler.enableBinaryLog = false;
            }
            var result = BaseResult();
            result.status = "complete";
            result.frames = count;
            result.guests = GuestActor.Live.Count;
            result.strikes = strikeCount;
            result.contacts = contacts;
            result.uploadKBps = statistics ? (float)(upload / count) : -1f;
            result.downloadKBps = statistics ? (float)(download / count) : -1f;
            result.allocatedBefore = allocatedBefore;
            result.allocatedAfter = allocatedAfter;
            result.counters = recorderNames.ToArray();
            // means and gpuPassMeansMs reference the same arrays as sums and gpuPassSums, so the
            // in-place averaging below fills the result.
            result.means = sums;
            result.gpuPasses = gpuPassNames;
            result.gpuPassMeansMs = gpuPassSums;
            for (var i = 0; i < gpuPasses.Length; i++)
            {
                // Divides by the number of frames that had samples and by 1e6 to turn nanoseconds
                // into milliseconds; e.g. 6e7 ns over 30 frames gives 2 ms.
                gpuPassSums[i] = gpuPassCounts[i] > 0 ? gpuPassSums[i] / gpuPassCounts[i] / 1e6 : -1;
                gpuPasses[i].enabled = false;
            }
            for (var i = 0; i < sums.Length; i++)
                sums[i] = recorders[i].Valid ? sums[i] / count : -1;
            double gpuSum = 0;
            for (var i = 0; i < gpuCount; i++) gpuSum += gpu[i];
            result.gpuMeanMs = gpuCount > 0 ? (float)(gpuSum / gpuCount) : -1f;
            // Total mean draw submissions per frame across standard, SRP Batcher and both BRG
            // counters, used to reject a capture where the scene did not render.
            var drawCount = sums[recorderNames.IndexOf("Standard Draw Calls Count")]
                          + sums[recorderNames.IndexOf("SRP Batcher Draw Calls Count")]
                          + sums[recorderNames.IndexOf("BRG Draw Calls Count")]
                          + sums[recorderNames.IndexOf("BRG Indirect Draw Calls Count")];
            if (!IsRenderedSceneValid(drawCount, result.gpuMeanMs))
            {
                Fail(new InvalidOperationException("Invalid rendering capture: scene draw submissions are missing"));
                yield break;
            }
            // The frame CSV is written before sorting so rows stay in chronological order; the
            // sort afterwards only feeds the percentiles.
            WriteFrames(frames, count);
            Array.Sort(frames, 0, count);
            result.medianMs = Percentile(frames, count, 0.50f);
            result.p95Ms = Percentile(frames, count, 0.95f);
            result.p99Ms = Percentile(frames, count, 0.99f);
            File.WriteAllText(OutputPath(".json"), JsonUtility.ToJson(result, true));
            ScreenCapture.CaptureScreenshot(OutputPath(".png"));
            Debug.Log("INN BENCHMARK COMPLETE " + OutputPath(".json"));
            foreach (var recorder in recorders)
                recorder.Dispose();
            // The review route runs after recorders are disposed and driving is false, so its
            // camera path is not overridden by LateUpdate.
            if (config.review)
                yield return CaptureReviewRoute();
            yield return new WaitForSecondsRealtime(1f);
            // Exit code 0 marks a complete run; every failure path quits with 2.
            Application.Quit(0);
        }

        /// <summary>
        /// Moves the camera through a fixed 96-step route with screenshots and a CSV of poses, then
        /// restores the camera. Steps 0 to 47 travel from z = 10 to z = 24 (dividing by 47 makes
        /// step 47 reach 24 exactly), 48 to 71 turn a full circle in place with a small pitch
        /// wobble, and 72 to 95 sweep yaw from -24 to +22 degrees around a fixed view.
        /// </summary>
        private IEnumerator CaptureReviewRoute()
        {
            var directory = OutputPath("-review");
            Directory.CreateDirectory(directory);
            var rows = new List<string> { "frame,nominal_seconds,x,y,z,yaw,pitch" };
            var savedPosition = view.transform.position;
            var savedRotation = view.transform.rotation;
            for (var frame = 0; frame < 96; frame++)
            {
                Vector3 position;
                Quaternion rotation;
                if (frame < 48)
                {
                    position = new Vector3(12f, 1.6f, Mathf.Lerp(10f, 24f, frame / 47f));
                    rotation = Quaternion.Euler(12f, 0f, 0f);
                }
                else if (frame < 72)
                {
                    position = new Vector3(12f, 1.6f, 16f);
                    rotation = Quaternion.Euler(10f * Mathf.Sin((frame - 48) * 0.3f), (frame - 48) * 360f / 23f, 0f);
                }
                else
                {
                    position = new Vector3(-18f, 1.6f, 4f);
                    rotation = Quaternion.LookRotation(new Vector3(-7f, 1.4f, 8f)) *
                        Quaternion.Euler(0f, (frame - 84) * 2f, 0f);
                }
                view.transform.SetPositionAndRotation(position, rotation);
                yield return endFrame;
                // The screenshot is requested after the end of the frame in which the new pose was
                // applied; files are named 000.png to 095.png.
                ScreenCapture.CaptureScreenshot(Path.Combine(directory, frame.ToString("D3", Invariant) + ".png"));
                // nominal_seconds is frame / 8, matching the 0.125 s real-time pause between
                // steps.
                rows.Add(frame + "," + (frame / 8f).ToString(Invariant) + "," +
                    view.transform.position.x.ToString(Invariant) + "," + view.transform.position.y.ToString(Invariant) + "," +
                    view.transform.position.z.ToString(Invariant) + "," + view.transform.eulerAngles.y.ToString(Invariant) + "," +
                    view.transform.eulerAngles.x.ToString(Invariant));
                yield return new WaitForSecondsRealtime(0.125f);
            }
            File.WriteAllLines(Path.Combine(directory, "route.csv"), rows);
            view.transform.SetPositionAndRotation(savedPosition, savedRotation);
        }

        /// <summary>
        /// Nearest-rank percentile on an ascending array: index ceil(count * p) - 1, clamped to the
        /// valid range. E.g. count 100 and p 0.95 gives index 94, the 95th smallest sample; count 1
        /// always gives index 0.
        /// </summary>
        public static float Percentile(float[] sorted, int count, float percentile)
        {
            if (count <= 0) throw new ArgumentException("No samples");
            return sorted[Mathf.Clamp(Mathf.CeilToInt(count * percentile) - 1, 0, count - 1)];
        }

        /// <summary>
        /// Requires a mean of at least 10 draw submissions per frame; a GPU mean of -1 (no GPU
        /// timing) is accepted, otherwise it must be at least 0.5 ms.
        /// </summary>
        public static bool IsRenderedSceneValid(double drawCount, double gpuMs)
        {
            return drawCount >= 10 && (gpuMs < 0 || gpuMs >= 0.5);
        }

        /// <summary>
        /// Fills the machine and rendering details shared by complete and failed results;
        /// ReadRenderingState throws if URP is not active.
        /// </summary>
        private Result BaseResult()
        {
            return new Result
            {
                configuration = config, unity = Application.unityVersion, gpu = SystemInfo.graphicsDeviceName,
                graphicsApi = SystemInfo.graphicsDeviceType.ToString(), cpu = SystemInfo.processorType,
                operatingSystem = SystemInfo.operatingSystem, development = Debug.isDebugBuild,
                width = Screen.width, height = Screen.height, rendering = ReadRenderingState()
            };
        }

        /// <summary>
        /// Output goes to -innOutput or to InnBenchmarks under the persistent data path, and is
        /// named from variant, lighting, scenario and run, e.g. "baseline-day-reception-0.json";
        /// the directory is created on each call.
        /// </summary>
        private string OutputPath(string extension)
        {
            var directory = string.IsNullOrEmpty(config.output)
                ? Path.Combine(Application.persistentDataPath, "InnBenchmarks")
                : config.output;
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, config.variant + "-" + config.lighting + "-" + config.scenario + "-" + config.run + extension);
        }

        private void WriteFrames(float[] samples, int count)
        {
            using var writer = new StreamWriter(OutputPath(".csv"));
            writer.WriteLine("frame,frame_ms");
            for (var index = 0; index < count; index++)
                writer.WriteLine(index.ToString(Invariant) + "," + samples[index].ToString("R", Invariant));
        }

        /// <summary>
        /// Stops driving, logs the error and tries to write a failed JSON; if building or writing
        /// that result also throws, it is only logged, and the process still quits with code 2.
        /// </summary>
        private void Fail(Exception error)
        {
            driving = false;
            Debug.LogException(error);
            try
            {
                var result = BaseResult();
                result.status = "failed";
                result.error = error.ToString();
                File.WriteAllText(OutputPath(".json"), JsonUtility.ToJson(result, true));
            }
            catch (Exception persistError)
            {
                Debug.LogException(persistError);
            }
            Application.Quit(2);
        }

        private void OnDestroy()
        {
            // Clearing the static clock stops it outliving this benchmark object.
            FixedClockMinute = null;
            if (combatTarget)
                combatTarget.GetComponent<NetworkHealth>().Damaged -= OnCombatDamage;
        }

        private void OnApplicationQuit()
        {
            // Nothing is restored if Run failed before the preferences were captured, which leaves
            // the existing values untouched.
            if (!preferencesCaptured) return;
            foreach (var pair in savedPreferences)
            {
                // A null saved value means the key did not exist before, so it is deleted rather
                // than written back as an empty string.
                if (pair.Value == null) PlayerPrefs.DeleteKey(pair.Key);
                else PlayerPrefs.SetString(pair.Key, pair.Value);
            }
            if (hadRolePreference) PlayerPrefs.SetInt("ProjectS.JoinRole", savedRolePreference);
            else PlayerPrefs.DeleteKey("ProjectS.JoinRole");
            PlayerPrefs.Save();
        }
    }
}
