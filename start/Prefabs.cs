// Compositions of the prefabs: the player object the spawners create, and the Resources prefabs code loads by name.
using Debugging;
using DwarfInn;
using Interaction;
using MetaVoiceChat;
using MetaVoiceChat.Input.Mic;
using Physical;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Voice;
using static Start.Compose;

namespace Start
{
    /// <summary>
    /// Builders for runtime prefabs and registered resources, each composed through
    /// EngineHost.ComposePrefab or RegisterResource.
    /// </summary>
    static class Prefabs
    {
        /// <summary>
        /// Cached player prefab. The Unity truth test in Player rebuilds it once the asset has been
        /// destroyed.
        /// </summary>
        static GameObject s_Player;

        // One player prefab per run (assets die with EngineHost.Shutdown); the spawners instantiate it per joined player.
        public static GameObject Player()
        {
            if (s_Player) return s_Player;
            return s_Player = EngineHost.ComposePrefab(() =>
            {
                // Root of the hierarchy: Player, then Camera Pivot 1.6 up, then Camera Motion,
                // then Player Camera, which holds the HUD canvas and the carry anchor.
                var go = Go("Player");
                // One input asset shared by the motor, the spectator and the HUD views.
                var actions = Actions();
                var character = go.Add<CharacterController>();
                go.Add<PurrNet.NetworkTransform>();
                var pivot = Go("Camera Pivot", go.transform).transform;
                pivot.localPosition = new Vector3(0, 1.6f, 0);
                var motion = Go("Camera Motion", pivot).transform;
                var camera = Go("Player Camera", motion).Add<Camera>();
                var hud = Canvas("Interaction HUD", 20);
                // Passing false keeps the canvas's local values instead of preserving its world
                // position, so it sits at the camera's origin.
                hud.transform.SetParent(camera.transform, false);
                var carry = Go("Carry Anchor", camera.transform).transform;
                // The carried object is held 0.3 below and 0.8 in front of the camera.
                carry.localPosition = new Vector3(0, -0.3f, 0.8f);

                // The motor turns the pivot, while the presentation moves both the motion node and
                // the pivot.
                var motor = go.Add<PlayerMotor>().Set("actions", actions).Set("cameraPivot", pivot);
                var presentation = go.Add<PlayerPresentation>().Set("cameraMotion", motion).Set("cameraPivot", pivot);
                // Aiming follows the camera transform, so interaction rays start where the player
                // looks.
                var interactions = go.Add<InteractionController>().Set("aim", camera.transform).Set("carryAnchor", carry);
                // The ragdoll: a pelvis and a chest body under a physics root that is active only while down.
                var physics = Go("Ragdoll", go.transform, false);
                // Each part is a kinematic body with a 0.4 × 0.4 × 0.3 box, placed at the given
                // height under the inactive physics root.
                Rigidbody Body(string name, float height)
                {
                    var part = Go(name, physics.transform);
                    part.transform.localPosition = new Vector3(0, height, 0);
                    var body = part.Add<Rigidbody>();
                    body.isKinematic = true;
                    part.Add<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.3f);
                    return body;
                }
                // The pelvis at 0.9 comes first and the chest at 1.3 second. The pelvis field
                // takes index 0, and the collider array follows the same order as the bodies.
                var bodies = new[] { Body("Pelvis", 0.9f), Body("Chest", 1.3f) };
                // autoRecoverSeconds is set to 2.
                var ragdoll = go.Add<NetworkRagdoll>().Set("physicsRoot", physics).Set("pelvis", bodies[0].transform).Set("autoRecoverSeconds", 2f)
                    .Set("bodies", bodies).Set("bodyColliders", new Collider[] { bodies[0].GetComponent<Collider>(), bodies[1].GetComponent<Collider>() });
                var dismemberment = go.Add<NetworkDismemberment>();
                var handle = go.Add<RagdollHandle>();
                var health = go.Add<NetworkHealth>();
                // The spectator is given the player's own camera and input asset.
                var spectator = go.Add<NetworkSpectator>().Set("viewCamera", camera).Set("actions", actions);
                // Voice: capture, the activity gate and the network relay, with the playback source beside them.
                var voice = Go("Voice", go.transform);
                // The MetaVc instance is stored because the activity filter below needs a
                // reference to it.
                var metaVc = voice.Add<MetaVc>();
                voice.Add<VcMicAudioInput>();
                // playOnAwake is off, so the source plays nothing when the prefab spawns.
                voice.Add<AudioSource>().playOnAwake = false;
                // The filter is created and wired to MetaVc inline, then handed to the voice
                // provider in the same expression.
                voice.Add<PurrNetVoiceProvider>().Set("activityFilter", voice.Add<VoiceActivityInputFilter>().Set("metaVc", metaVc));
                // Built only after the motor and the interaction controller exist, because the HUD
                // views hold references to both.
                Hud(hud.transform, actions, motor, interactions);
                // The nameplate floats 2.2 above the root on its own world-space canvas. The
                // backplate is created before the name text, so it sits earlier in sibling order.
                var nameplate = Ui("Nameplate", go.transform);
                nameplate.transform.localPosition = new Vector3(0, 2.2f, 0);
                nameplate.Add<Canvas>().renderMode = RenderMode.WorldSpace;
                Ui("Backplate", nameplate.transform).Add<Image>();
                Text(nameplate.transform, "Name");
                nameplate.Add<PlayerNameplateView>();
                // Added last, once every part it references has been created. It links the motor,
                // camera, HUD, ragdoll, health and the rest into one component.
                go.Add<NetworkPlayer>().Set("motor", motor).Set("playerCamera", camera).Set("interactionHud", hud)
                    .Set("presentation", presentation).Set("interactions", interactions).Set("spectator", spectator)
                    .Set("characterController", character).Set("ragdoll", ragdoll).Set("dismemberment", dismemberment)
                    .Set("ragdollHandle", handle).Set("health", health);
                return go;
            });
        }

        // The views under the player's camera: the prompt at the crosshair, the inventory bar, the throw charge,
        // the emote wheel and the F3 metrics overlay.
        static void Hud(Transform hud, UnityEngine.InputSystem.InputActionAsset actions, PlayerMotor motor, InteractionController interactions)
        {
            // The prompt holds a container with the two labels and a progress bar with a fill
            // image; the reticle sits directly under the HUD, not inside the prompt.
            var prompt = Ui("Prompt", hud);
            var container = Ui("Prompt container", prompt.transform);
            var fill = Ui("Fill", Ui("Progress bar", prompt.transform).transform).Add<Image>();
            prompt.Add<InteractionPromptView>().Set("controller", interactions).Set("actions", actions)
                .Set("promptGroup", prompt.Add<CanvasGroup>()).Set("promptContainer", container.GetComponent<RectTransform>())
                .Set("promptLabel", Text(container.transform, "Prompt")).Set("contextLabel", Text(container.transform, "Context"))
                .Set("progressFill", fill).Set("reticle", Ui("Reticle", hud).Add<Image>());

            // The view gets the bar's RectTransform and a CanvasGroup on the inventory root.
            var inventory = Ui("Inventory", hud);
            inventory.Add<InventoryHudView>().Set("controller", interactions)
                .Set("bar", Ui("Bar", inventory.transform).GetComponent<RectTransform>()).Set("barGroup", inventory.Add<CanvasGroup>());

            // The CanvasGroup and the hint text are created before ThrowChargeArc, which is then
            // given the interaction controller.
            var arc = Ui("Throw charge", hud);
            arc.Add<CanvasGroup>();
            Text(arc.transform, "Throw hint");
            arc.Add<ThrowChargeArc>().controller = interactions;

            var wheel = Ui("Emote wheel", hud);
            // Three parallel arrays: index i holds the image, label and icon of sector i + 1.
            var sectors = new Image[6];
            var labels = new TMPro.TMP_Text[6];
            var icons = new Image[6];
            for (int i = 0; i < 6; i++)
            {
                var sector = Ui("Sector " + (i + 1), wheel.transform);
                sectors[i] = sector.Add<Image>();
                labels[i] = Text(sector.transform, "Emote");
                icons[i] = Ui("Icon", sector.transform).Add<Image>();
            }
            // The selector is created after the six sectors, so it is the last child and draws
            // above them.
            wheel.Add<EmoteWheelView>().Set("motor", motor).Set("group", wheel.Add<CanvasGroup>())
                .Set("selector", Ui("Selector", wheel.transform).GetComponent<RectTransform>())
                .Set("sectors", sectors).Set("labels", labels).Set("icons", icons);

            var metrics = Ui("Network metrics", hud);
            // The metrics text is a child of its own object, and the view is given that label.
            metrics.Add<NetworkMetricsView>().Set("label", Text(metrics.transform, "Metrics"));
        }

        // What WorldMarkerView loads for a ping: the chalk and glow materials and the pointing hand (blank placeholders).
        public static void RegisterPingResources()
        {
            // Each resource is registered as a factory under a Resources-style path; the
            // material's shader is looked up by name with Shader.Find.
            EngineHost.RegisterResource("DwarfInn/PingChalk", () => new Material(Shader.Find("Ping Chalk")) { name = "PingChalk" });
            EngineHost.RegisterResource("DwarfInn/PingHandGlow", () => new Material(Shader.Find("Ping Hand Glow")) { name = "PingHandGlow" });
            // The hand prefab is a root with a two-level bone chain, the inner bone 0.05 forward,
            // and a skinned renderer holding an empty mesh.
            EngineHost.RegisterResource("DwarfInn/PingVisual", () => EngineHost.ComposePrefab(() =>
            {
                var hand = Go("PingVisual");
                var knuckle = Go("Bone.010", hand.transform);
                Go("Bone.011", knuckle.transform).transform.localPosition = new Vector3(0, 0, 0.05f);
                hand.Add<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "Ping hand" };
                return hand;
            }));
        }

        /// <summary>
        /// A canvas with argument 100 holding one popup with a title, session text and five
        /// buttons.
        /// </summary>
        public static GameObject PauseMenu()
        {
            return EngineHost.ComposePrefab(() =>
            {
                var go = Canvas("PauseMenu", 100);
                var popup = Ui("Pause", go.transform).transform;
                Text(popup, "Title", "Paused");
                var details = Text(popup, "Session");
                var resume = Button(popup, "Resume");
                var options = Button(popup, "Options");
                var restart = Button(popup, "Restart");
                // The button's object is named Return and its label reads "Return to main menu".
                var back = Button(popup, "Return", "Return to main menu");
                var quit = Button(popup, "Quit");
                // Built before the options view because Views.Options takes the confirmation.
                var confirmation = Views.Confirmation(go.transform);
                go.Add<PauseMenuView>().Set("popupRoot", popup.gameObject).Set("resumeButton", resume)
                    .Set("optionsButton", options).Set("returnButton", back).Set("quitButton", quit)
                    .Set("restartButton", restart).Set("sessionDetails", details)
                    .Set("options", Views.Options(go.transform, confirmation)).Set("confirmation", confirmation);
                return go;
            });
        }

        public static GameObject RunHud()
        {
            // Phase and timer labels sit directly on the canvas; each other label lives inside its
            // own panel, which the view also receives so it can handle it separately.
            return EngineHost.ComposePrefab(() =>
            {
                var go = Canvas("RunHud", 10);
                var root = go.transform;
                // Every panel is a direct child of the canvas root.
                GameObject Panel(string name) => Ui(name, root, false);
                var objectives = Panel("Objectives");
                var quota = Panel("Quota");
                var warning = Panel("Warning");
                var roster = Panel("Roster");
                var spectator = Panel("Spectator");
                go.Add<RunHudView>().Set("phaseLabel", Text(root, "Phase")).Set("timerLabel", Text(root, "Timer"))
                    .Set("objectivesLabel", Text(objectives.transform, "Objectives"))
                    .Set("quotaLabel", Text(quota.transform, "Quota"))
                    .Set("warningLabel", Text(warning.transform, "Warning"))
                    .Set("rosterLabel", Text(roster.transform, "Roster"))
                    .Set("spectatorLabel", Text(spectator.transform, "Spectator"))
                    .Set("spectatorVoiceButton", Button(spectator.transform, "Spectator voice", "Voice mode"))
                    .Set("objectivesPanel", objectives).Set("quotaPanel", quota).Set("warningPanel", warning)
                    .Set("rosterPanel", roster).Set("spectatorPanel", spectator);
                return go;
            });
        }

        // The potion effects InnEffects.PreparePotions readies at start-up: a particle system with its impact area.
        public static readonly string[] PotionEffects = { "SleepPotionSplash", "GenerousPotionSplash", "ExplosivePotionSplash", "CleanBurst" };

        /// <summary>
        /// Every name gives the same composition, a particle system and a PotionImpactArea; only
        /// the object's name changes.
        /// </summary>
        public static GameObject Effect(string name)
        {
            return EngineHost.ComposePrefab(() =>
            {
                var go = Go(name);
                go.Add<ParticleSystem>();
                go.Add<PotionImpactArea>();
                return go;
            });
        }
    }
}
