// Composition of the shared prototype scenes (SharedPrototypeShowcase, and SharedPrototypeTest, which the code also
// names PrototypeScenes.LegacyGameplay): the run with its objectives and incident, the host stations, the boards,
// items with a socket, and a locked door with its key. Stations stand in a ring around the spawn point, 30 degrees
// apart at eye height, so turning (mouse 250 0 is 30 degrees) aims at the next one.
using System.Collections.Generic;
using System.Linq;
using Debugging;
using Gameplay;
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Start.Compose;

namespace Start
{
    /// <summary>
    /// Builds the prototype scenes on top of whatever the shared gameplay composition puts in them.
    /// </summary>
    static class Prototype
    {
        /// <summary>
        /// Both scenes receive exactly the same composition.
        /// </summary>
        public static readonly string[] Names = { Creator.PrototypeScenes.DefaultGameplay, Creator.PrototypeScenes.LegacyGameplay };

        /// <summary>
        /// Radius of the station ring around the origin. A station therefore stands 1.8 from the
        /// spawn point.
        /// </summary>
        const float Ring = 1.8f;

        // Each prototype scene holds what every gameplay scene holds, then this composition; pings load their resources.
        public static void Register(System.Action<Scene> gameplay)
        {
            // The shared gameplay composition runs first and the prototype additions after it, for
            // each scene name. The ping resources are registered once per call, not once per
            // scene.
            foreach (var name in Names) EngineHost.RegisterScene(name, scene => { gameplay(scene); Compose(scene); });
            Prefabs.RegisterPingResources();
        }

        static void Compose(Scene scene)
        {
            var floor = Go("Floor");
            // A 40 × 40 slab one unit thick, centred at y = -0.5, so its top surface is at y = 0.
            floor.transform.position = new Vector3(0, -0.5f, 0);
            floor.Add<BoxCollider>().size = new Vector3(40, 1, 40);

            // Counters and the objectives they feed.
            var systems = Go("Run").transform;
            // Bench and rent counters feed the counter and quota requirements; the safety state is
            // toggled by station 5.
            var bench = Go("Bench counter", systems).Add<ObjectiveCounter>();
            var rent = Go("Rent counter", systems).Add<ObjectiveCounter>();
            var safety = Go("Safety state", systems).Add<ObjectiveState>();

            // Target 1, so one finished bench job satisfies it.
            var benchDone = Requirement<CounterRequirement>(systems, "Bench done").Set("counter", bench).Set("target", 1f);
            var quota = Requirement<QuotaRequirement>(systems, "Rent quota").Set("counter", rent);
            // Met once at least 10 seconds have elapsed.
            var settled = Requirement<TimerRequirement>(systems, "Settled").Set("mode", TimerRequirementMode.ElapsedAtLeast).Set("seconds", 10f);
            var socketStand = Station(6, "Socket");   // behind the spawn point; the socket requirement reads it
            var socket = Main(socketStand.Add<ItemSocket>());
            var socketed = Requirement<SocketRequirement>(systems, "Socketed").Set("socket", socket);
            // Any mode, so socketing the crate or waiting 10 seconds completes the close-up
            // objective.
            var closing = Requirement<CompositeRequirement>(systems, "Close up").Set("mode", CompositeRequirementMode.Any)
                .Set("children", new List<ObjectiveRequirement> { socketed, settled });

            // Group strings match the phases' objectiveGroup values "work" and "close", which ties
            // each objective to its phase.
            var objectives = Go("Objectives", systems).Add<ObjectiveController>().Set("objectives", new List<Objective>
            {
                Objective(systems, "bench", "Work the bench", "work", benchDone),
                Objective(systems, "rent", "Make rent", "work", quota),
                Objective(systems, "close", "Socket an item or wait", "close", closing),
            });

            var incidentDefinition = ScriptableObject.CreateInstance<IncidentDefinition>();
            incidentDefinition.name = "Pulse";
            // The pulse is allowed only in the "work" phase. The close phase also sets
            // allowsIncidents to false.
            incidentDefinition.Set("id", "pulse").Set("prefab", PulseIncident()).Set("allowedPhaseIds", new List<string> { "work" });
            var incidents = Go("Incidents", systems).Add<IncidentDirector>()
                .Set("definitions", new List<IncidentDefinition> { incidentDefinition }).Set("objectives", objectives);

            var definition = ScriptableObject.CreateInstance<RunDefinition>();
            definition.name = "Prototype Run";
            // The work phase lasts 120 seconds and moves to phase index 1 (close) once its
            // objectives are met, or fails when the timer runs out. The close phase lasts 60
            // seconds and ends in success or failure the same way.
            definition.Set("phases", new List<RunPhaseDefinition>
            {
                new() { id = "work", displayName = "Work", duration = 120f, transitions = new()
                {
                    new() { trigger = RunTransitionTrigger.ObjectivesMet, targetPhase = 1 },
                    new() { trigger = RunTransitionTrigger.TimerExpired, outcome = RunTransitionOutcome.Failure },
                }, objectiveGroup = "work" },
                new() { id = "close", displayName = "Close up", duration = 60f, allowsIncidents = false, transitions = new()
                {
                    new() { trigger = RunTransitionTrigger.ObjectivesMet, outcome = RunTransitionOutcome.Success },
                    new() { trigger = RunTransitionTrigger.TimerExpired, outcome = RunTransitionOutcome.Failure },
                }, objectiveGroup = "close" },
            });
            // A default profile with no fields set here.
            var scaling = ScriptableObject.CreateInstance<PlayerCountScalingProfile>();
            var run = Go("Run Controller", systems).Add<RunController>().Set("definition", definition).Set("scaling", scaling)
                .Set("objectives", objectives).Set("incidents", incidents);

            // Host stations, clockwise from straight ahead of the spawn point.
            Main(Station(0, "Start run").Add<PrototypeRunControlInteraction>()).Set("action", PrototypeRunControlAction.Start).Set("run", run);
            Main(Station(1, "Reset run").Add<PrototypeRunControlInteraction>()).Set("action", PrototypeRunControlAction.Reset).Set("run", run);
            Main(Station(2, "Advance phase").Add<PrototypeRunControlInteraction>()).Set("action", PrototypeRunControlAction.AdvancePhase).Set("run", run);
            var workBench = Station(3, "Work bench");
            // The bench object itself is the visual the workable drives.
            var work = Main(workBench.Add<Workable>()).Set("run", run).Set("visual", workBench.transform);
            var workReset = workBench.Add<WorkableDemoReset>().Set("workable", work);
            var benchContribution = workBench.Add<ObjectiveCounterContribution>().Set("counter", bench).Set("amount", 1f);
            // Listeners run in the order added: the bench counter first gains 1, then the reset is
            // scheduled, so the bench can be worked again.
            var completed = new UnityEngine.Events.UnityEvent();
            completed.AddListener(benchContribution.Add);
            completed.AddListener(workReset.ScheduleReset);
            work.Set("completedOnServer", completed);
            // Slot 4, at 120 degrees.
            var station = Station(4, "Workstation");
            // Seated on the floor just before the desk, facing it; leaving puts you back in the middle of the ring.
            var seat = Go("Seat", station.transform).transform;
            // The -1.4 cancels the station's eye height and puts the seat on the floor at y = 0.
            // The 0.6 moves it toward the spawn point, and the half-turn faces it back at the
            // desk.
            seat.SetLocalPositionAndRotation(new Vector3(0, -1.4f, 0.6f), Quaternion.Euler(0, 180, 0));
            var exit = Go("Exit", station.transform).transform;
            // Local z equal to Ring is exactly the distance back to the origin, so the exit lands
            // on the spawn point.
            exit.SetLocalPositionAndRotation(new Vector3(0, -1.4f, Ring), Quaternion.Euler(0, 180, 0));
            Main(station.Add<Workstation>()).Set("seatAnchor", seat).Set("exitAnchor", exit);
            Main(Station(5, "Safety switch").Add<PrototypeStateToggleInteraction>()).Set("state", safety);
            // Slot 6 is the socket (above); the door and the items stand on the other side.
            Main(Station(7, "Ragdoll pad").Add<RagdollTrigger>());

            // Tag returns one shared asset per name, so the crate's "Fits socket" tag is the very
            // instance the socket accepts.
            socket.Set("snapPoint", Go("Snap", socketStand.transform).transform).Set("acceptedTags", new List<ItemTag> { Tag("Fits socket") });
            // The stand's own box is made a trigger.
            socketStand.GetComponent<BoxCollider>().isTrigger = true;

            // The same key tag instance goes on the Key item and on the door, which is what lets
            // the key open it.
            var key = Tag("Door key");
            // Negative slots run counter-clockwise: crate at -30 degrees, anvil at -60, key at
            // -90, door at -120.
            Item(-1, "Crate", CarryMode.Light, 2f, Tag("Fits socket"));
            Item(-2, "Anvil", CarryMode.Heavy, 40f);
            Item(-3, "Key", CarryMode.Light, 0.2f, key);
            Door(-4, key);

            var platform = Go("Moving Platform");
            // Off the ring, 6 units along x, with a kinematic body.
            platform.transform.position = new Vector3(6f, 0.1f, 0f);
            platform.Add<Rigidbody>().isKinematic = true;
            platform.Add<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
            platform.Add<MovingPlatform>();

            // Boards, readable on the console as world-space canvases.
            var board = Canvas("Requirement board");
            // Each board is switched to world space after Canvas creates it.
            board.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // One row per requirement, covering every requirement built above.
            board.Add<PrototypeRequirementBoard>().Set("run", run).Set("label", Text(board.transform, "Requirements")).Set("rows", new List<PrototypeRequirementRow>
            {
                new() { label = "Counter", requirement = benchDone },
                new() { label = "Quota", requirement = quota },
                new() { label = "Timer", requirement = settled },
                new() { label = "Socket", requirement = socketed },
                new() { label = "Composite", requirement = closing },
            });
            var status = Canvas("Run status board");
            status.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            status.Add<PrototypeRunStatusBoard>().Set("run", run).Set("objectives", objectives).Set("label", Text(status.transform, "Run status"));
            var diagnostics = Canvas("Diagnostics board");
            diagnostics.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // Clicking calls Add on a contribution aimed at the rent counter, which the rent quota
            // reads.
            var counterButton = Button(diagnostics.transform, "Rent button", "+25 rent");
            counterButton.onClick.AddListener(diagnostics.Add<ObjectiveCounterContribution>().Set("counter", rent).Add);
            diagnostics.Add<SessionDiagnostics>().Set("label", Text(diagnostics.transform, "Diagnostics"))
                .Set("returnButton", Button(diagnostics.transform, "Diagnostics return", "Return"));
        }

        // A box at eye height on the ring, facing the spawn point; negative slots go counter-clockwise.
        static GameObject Station(int slot, string name)
        {
            // A 0.5 × 1 × 0.3 box at the slot's place on the ring.
            var go = Place(slot, name);
            go.Add<BoxCollider>().size = new Vector3(0.5f, 1f, 0.3f);
            return go;
        }

        /// <summary>
        /// Example: slot -1 gives yaw -30, which places the object at (-0.9, 1.4, 1.56) with yaw
        /// 150, facing the origin. Every slot sits at radius Ring and height 1.4.
        /// </summary>
        static GameObject Place(int slot, string name)
        {
            var go = Go(name);
            float yaw = slot * 30f;
            go.transform.SetPositionAndRotation(Quaternion.Euler(0, yaw, 0) * new Vector3(0, 1.4f, Ring), Quaternion.Euler(0, yaw + 180f, 0));
            return go;
        }

        // Everything here is used with the main interact (left click), as the driver's "use Main" expects.
        static T Main<T>(T interaction) where T : Interaction.NetworkInteraction => interaction.Set("channel", InteractionChannel.Main);

        /// <summary>
        /// The requirement sits on a new child named after it under the given parent.
        /// </summary>
        static T Requirement<T>(Transform parent, string name) where T : ObjectiveRequirement => Go(name, parent).Add<T>();

        /// <summary>
        /// The id is also used in the object name, as "Objective " followed by the id.
        /// </summary>
        static Objective Objective(Transform parent, string id, string title, string group, ObjectiveRequirement requirement) =>
            Go("Objective " + id, parent).Add<Objective>().Set("id", id).Set("displayName", title).Set("group", group).Set("requirement", requirement);

        /// <summary>
        /// One ItemTag per name, shared across every call to Tag.
        /// </summary>
        static readonly Dictionary<string, ItemTag> s_Tags = new();

        static ItemTag Tag(string name)
        {
            // A cached tag that has been destroyed tests false, so a new one replaces it under the
            // same name.
            if (s_Tags.TryGetValue(name, out var tag) && tag) return tag;
            tag = ScriptableObject.CreateInstance<ItemTag>();
            tag.name = name;
            return s_Tags[name] = tag;
        }

        // An item resting on a pedestal on the ring, at the height the aim passes.
        static PhysicalItem Item(int slot, string name, CarryMode carry, float mass, params ItemTag[] tags)
        {
            var pedestal = Station(slot, name + " pedestal");
            // The pedestal is lowered 0.4 to a centre of 1.0; its 0.9-high box then tops out at
            // 1.45.
            pedestal.transform.position -= new Vector3(0, 0.4f, 0);
            pedestal.GetComponent<BoxCollider>().size = new Vector3(0.5f, 0.9f, 0.5f);
            var definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            definition.name = name;
            definition.Set("displayName", name).Set("carryMode", carry).Set("pickupChannel", InteractionChannel.Main).Set("tags", tags.ToList());
            var go = Go(name);
            // The item's centre is 0.6 above the pedestal centre, at 1.6. With its 0.3 box, the
            // item's bottom is at 1.45, so it rests exactly on the pedestal top.
            go.transform.position = pedestal.transform.position + new Vector3(0, 0.6f, 0);
            go.Add<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            var body = go.Add<Rigidbody>();
            // Masses range from 0.2 for the key to 40 for the anvil, and carry mode is set
            // separately in the definition.
            body.mass = mass;
            // An empty child handed to PhysicalItem as its visual.
            var visual = Go("Visual", go.transform).transform;
            return go.Add<PhysicalItem>().Set("definition", definition).Set("body", body)
                .Set("networkBody", go.Add<NetworkRigidbody>()).Set("visual", visual);
        }

        static void Door(int slot, ItemTag key)
        {
            // Uses Place instead of Station, so the frame has no collider; only the 0.9 × 2 × 0.08
            // leaf does.
            var frame = Place(slot, "Door");
            var leaf = Go("Leaf", frame.transform);
            leaf.Add<BoxCollider>().size = new Vector3(0.9f, 2f, 0.08f);
            // The door starts locked and lists the single key tag it accepts.
            var door = Main(frame.Add<Door>()).Set("leaf", leaf.transform).Set("initiallyLocked", true).Set("keyTags", new List<ItemTag> { key });
            // A key in hand starts a door only when a room claims its tag (InteractionController.HandlePrimary).
            frame.Add<DwarfInn.InnRoom>().Set("keyTag", key).Set("door", door);
        }

        /// <summary>
        /// The pulse incident prefab is composed once and reused.
        /// </summary>
        static GameObject s_Pulse;

        // The incident the director spawns: a warning light that pulses while it lasts.
        static PrototypePulseIncident PulseIncident()
        {
            // Unity's truth test also rebuilds the prefab after it has been destroyed.
            if (!s_Pulse)
                s_Pulse = EngineHost.ComposePrefab(() =>
                {
                    var go = Go("Pulse Incident");
                    var light = Go("Warning light", go.transform);
                    light.Add<MeshFilter>();
                    // The incident's target is the light's renderer; the root object is returned
                    // as the prefab.
                    return go.Add<PrototypePulseIncident>().Set("target", light.Add<MeshRenderer>()).gameObject;
                });
            // The director's definition stores the component, not the object.
            return s_Pulse.GetComponent<PrototypePulseIncident>();
        }
    }
}
