// Compositions of what the game's scenes and prefabs would hold, in their plainest working form.
using System.Collections.Generic;
using Creator;
using Mosaic.Processing.Runtime;
using PurrNet;
using PurrNet.Transports;
using Session;
using Settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Voice;
using static Start.Compose;

namespace Start
{
    /// <summary>
    /// Each composer starts from an empty scene, adds a Scene Bucket and builds the rest with the
    /// Compose helpers. Register hooks the composers and prefab factories to scene and resource
    /// names on EngineHost.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// The splash scene is registered with the SplashScreen composer, which builds the services
        /// meant to outlive it.
        /// </summary>
        public const string First = "SplashScreen";

        // The gameplay scenes of Creator/PrototypeScenes, with the names the menu shows for them.
        internal static readonly (string scene, string title)[] Games =
        {
            ("SharedPrototypeShowcase", "Shared Prototype"),
            ("SharedPrototypeTest", "Prototype Test"),
            ("DwarfInn", "Dwarf Inn"),
            ("Lorrenix", "Lorrenix"),
            ("LorrenixPhysicsTest", "Lorrenix Physics Test"),
        };

        public static void Register()
        {
            EngineHost.RegisterScene(First, SplashScreen);
            EngineHost.RegisterScene("Menu", Menu);
            // DwarfInn is in Games, so this loop registers it with plain Gameplay. The DwarfInn
            // call below registers the same name again, with a composer that also runs
            // InnScene.Compose.
            foreach (var (scene, _) in Games) EngineHost.RegisterScene(scene, Gameplay);
            Prototype.Register(Gameplay);
            LorrenixScenes.Register();
            EngineHost.RegisterScene("DwarfInn", scene => { Gameplay(scene); InnScene.Compose(scene); });
            EngineHost.RegisterResource("PauseMenu", () => Prefabs.PauseMenu());
            EngineHost.RegisterResource("RunHud", () => Prefabs.RunHud());
            // Each foreach iteration has its own effect variable, so every lambda builds the
            // effect it was registered under: "Effects/" + effect maps to Prefabs.Effect(effect).
            foreach (var effect in Prefabs.PotionEffects)
                EngineHost.RegisterResource("Effects/" + effect, () => Prefabs.Effect(effect));
        }

        // The persistent services; each moves itself to DontDestroyOnLoad.
        static void SplashScreen(Scene scene)
        {
            Go("Scene Bucket").Add<SceneBucketLifetime>();

            var network = Go("Game Session");
            var manager = network.Add<NetworkManager>();
            var local = network.Add<LocalTransport>();
            var udp = network.Add<UDPTransport>();
            var authenticator = network.Add<SessionAuthenticator>();
            // The network manager starts on the local transport. The session is handed both
            // transports along with the manager.
            manager.Set("_transport", local).Set("_authenticator", authenticator);
            var session = network.Add<GameSession>()
                .Set("networkManager", manager).Set("localTransport", local).Set("udpTransport", udp);
            network.Add<StatisticsManager>();

            // voice is kept because the same component is later listed as a process provider for
            // the scene flow.
            var voice = Go("Voice Service").Add<VoiceService>().Set("actions", Actions());
            // Set here, ahead of the Player Settings object, as the asset that
            // PlayerSettingsService clones.
            GraphicsSettings.defaultRenderPipeline = Pipeline();
            Go("Player Settings").Add<PlayerSettingsService>();

            var flow = Go("Scene Flow");
            var canvas = Canvas("Loading Screen", 1000);
            // SetParent with false keeps the canvas's own local layout instead of preserving its
            // world position.
            canvas.transform.SetParent(flow.transform, false);
            var loading = canvas.Add<LoadingScreen>()
                .Set("canvasGroup", canvas.Add<CanvasGroup>())
                .Set("progress", Slider(canvas.transform, "Progress"))
                .Set("stepLabel", Text(canvas.transform, "Loading"))
                .Set("errorLabel", Text(canvas.transform, "Error"));
            // Providers is called twice, so startup and transition get separate groups holding the
            // same session and voice components. In each group, session is added before voice.
            flow.Add<SceneFlow>().Set("loadingScreen", loading)
                .Set("startupProcesses", Providers(session, voice))
                .Set("transitionProcesses", Providers(session, voice));
        }

        // The project's URP asset, as PlayerSettingsService clones it: one renderer with screen-space ambient occlusion.
        static UniversalRenderPipelineAsset Pipeline()
        {
            var renderer = ScriptableObject.CreateInstance<UniversalRendererData>();
            renderer.name = "PC Renderer";
            renderer.rendererFeatures.Add(ScriptableObject.CreateInstance<ScreenSpaceAmbientOcclusion>());
            var pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            pipeline.name = "PC Pipeline";
            pipeline.msaaSampleCount = 4;
            // The renderer list is written by its serialized field name, because the asset gives
            // no public setter for it. It has one entry: the PC Renderer carrying the SSAO
            // feature.
            return pipeline.Set("m_RendererDataList", new ScriptableRendererData[] { renderer });
        }

        static ProcessProviderGroup Providers(params MonoBehaviour[] providers)
        {
            var group = new ProcessProviderGroup();
            group.Providers.AddRange(providers);
            return group;
        }

        /// <summary>
        /// Same bucket, event system and spawner as Gameplay, with the menu view built between
        /// them.
        /// </summary>
        static void Menu(Scene scene)
        {
            Go("Scene Bucket").Add<SceneBucketLifetime>();
            EventSystem();
            Views.Menu();
            Spawner();
        }

        // Content of the gameplay scenes comes with their own issues; each spawns the players.
        static void Gameplay(Scene scene)
        {
            Go("Scene Bucket").Add<SceneBucketLifetime>();
            EventSystem();
            Spawner();
        }

        static void EventSystem()
        {
            var go = Go("EventSystem");
            go.Add<EventSystem>();
            // UI navigation reads the asset that Actions returns, just as the voice service is
            // given Actions().
            go.Add<InputSystemUIInputModule>().actionsAsset = Actions();
        }

        static void Spawner()
        {
            var go = Go("Player Spawner");
            var spawner = go.Add<PlayerSpawner>();
            // The player prefab is assigned before any spawn points are added.
            spawner.playerPrefab = Prefabs.Player();
            // One point a player, side by side: 0, 1.2 m right, 1.2 m left, 2.4 m right.
            for (int i = 0; i < 4; i++)
            {
                var point = Go("Spawn Point " + i, go.transform);
                // (i + 1) / 2 is integer division, giving 0, 1, 1, 2 steps of 1.2 m, and even i
                // take the negative sign. So i = 2 gives -1.2 * 1 = -1.2 and i = 0 gives -1.2 * 0
                // = 0. Every point sits 1 m up, at z 0.
                point.transform.position = new Vector3((i % 2 == 0 ? -1.2f : 1.2f) * ((i + 1) / 2), 1, 0);
                // Points are appended in index order, so spawnPoints[i] is Spawn Point i.
                spawner.spawnPoints.Add(point.transform);
            }
        }
    }
}
