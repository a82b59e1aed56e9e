// Compositions of the ship game's scenes: Lorrenix (and LorrenixPhysicsTest, the same with physicsTest set) holds
// the session, the ship, the sea and the HUD; LorrenixNassau and LorrenixVoyage are the environments that
// LorrenixSessionState loads additively through the network scene module.
using Creator;
using Interaction;
using Lorrenix;
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Start.Compose;

namespace Start
{
    static partial class LorrenixScenes
    {
        /// <summary>
        /// Registers four scene builders with the engine host and composes them. The main builder
        /// makes the ship first, since the session state holds it, then adds the session's
        /// progress, missions, shop and presentation, the sea and weather, objectives, the player
        /// spawner and the fights. The port and open-sea builders add only land, signs and their
        /// own interactables. The player and HUD prefabs are composed once and kept in these static
        /// fields, so later compositions reuse the first ones, along with the data seen on that
        /// first call.
        /// </summary>
        static GameObject s_Player, s_Hud;

        public static void Register()
        {
            // Lorrenix and LorrenixPhysicsTest share one builder and differ only in the flag given
            // to the session state and the water.
            EngineHost.RegisterScene("Lorrenix", _ => Main(false));
            EngineHost.RegisterScene("LorrenixPhysicsTest", _ => Main(true));
            EngineHost.RegisterScene("LorrenixNassau", _ => Nassau());
            EngineHost.RegisterScene("LorrenixVoyage", _ => Voyage());
        }

        static void Main(bool physicsTest)
        {
            var data = LorrenixData.Get();
            Go("Scene Bucket").Add<SceneBucketLifetime>();
            Go("Lorrenix UI").Add<LorrenixUiBootstrap>();

            // Built before the session because the session state is given the ship.
            var ship = Ship(data);
            var session = Go("Lorrenix Session");
            var state = session.Add<LorrenixSessionState>();
            state.config = data.config;
            state.ship = ship;
            state.physicsTest = physicsTest;
            session.Add<LorrenixRunProgress>();
            var board = session.Add<LorrenixMissionBoard>();
            board.definitions = data.contracts;
            board.heavyWine = data.heavyWine;
            board.heavySugar = data.heavySugar;
            session.Add<LorrenixShop>().stock = new[] { data.cannon, data.betterSail, data.harpoon, data.cargoExpansion };
            // Hud returns the cached prefab, so every composition shares one HUD prefab.
            session.Add<LorrenixPresentation>().hudPrefab = Hud();

            // The sea and the voyage's world follow the ship through both environments.
            var sea = Go("Sea");
            sea.Add<MeshFilter>();
            sea.Add<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Lorrenix/Sea")) { name = "Sea" };
            var water = sea.Add<LorrenixWater>();
            water.config = data.config;
            water.physicsTest = physicsTest;
            sea.Add<LorrenixSeaEffects>();
            // The weather and its presentation sit on the session, where the driver and the presentation look them up.
            var weather = session.Add<LorrenixWeather>();
            weather.profiles = data.weather;
            session.Add<LorrenixWeatherPresentation>();
            // The voyage world gets the compass, map and spyglass prefabs, in that order.
            Go("Voyage World").Add<LorrenixVoyageWorld>().navigationPrefabs =
                new[] { data.compass.prefab, data.map.prefab, data.spyglass.prefab };

            Objectives();
            var spawner = Go("Player Spawner").Add<PlayerSpawner>();
            spawner.playerPrefab = Player(data);
            var point = Go("Spawn Point", spawner.transform);
            // A height of 1.1 puts the spawn just above the deck top at 0.88 (deck center 0.44
            // plus half its 0.88 height), with the ship at the origin.
            point.transform.position = new Vector3(0, 1.1f, 0);
            spawner.spawnPoints = new System.Collections.Generic.List<Transform> { point.transform };
            Fights(data, state);
        }

        // The ship at the origin, bow north: deck, helm, sail, anchor, lookout, equipment rig, cleats and the depart action.
        static LorrenixShip Ship(LorrenixData data)
        {
            var go = Go("Ship");
            go.Add<Rigidbody>();
            var ship = go.Add<LorrenixShip>();
            ship.config = data.config;
            var deck = Go("Deck", go.transform);
            deck.transform.localPosition = new Vector3(0, .44f, 0);
            deck.Add<BoxCollider>().size = new Vector3(5, .88f, 10);
            ship.cleats = new Transform[5];
            for (int i = 0; i < ship.cleats.Length; i++)
            {
                var cleat = Go("Cleat " + i, go.transform).transform;
                // Cleats 0 to 3 alternate port (x -2.1, even i) and starboard (x 2.1, odd i); the
                // first two sit at z -2.5 and the next two at 1.5. Cleat 4 is on the centerline at
                // z -4.2.
                cleat.localPosition = i < 4 ? new Vector3(i % 2 == 0 ? -2.1f : 2.1f, 1.2f, i < 2 ? -2.5f : 1.5f) : new Vector3(0, 1.2f, -4.2f);
                ship.cleats[i] = cleat;
            }
            ship.boardingPoint = Place(Go("Boarding Point", go.transform), new Vector3(-2.6f, .9f, -1)).transform;

            // The wheel turns its own transform. The rudder is a separate child of the ship.
            var wheel = Station<LorrenixWheel>("Wheel", go, ship, new Vector3(0, 1.9f, -4));
            wheel.wheel = wheel.transform;
            wheel.rudder = Go("Rudder", go.transform).transform;
            var sail = Station<LorrenixSailRope>("Sail Rope", go, ship, new Vector3(1.8f, 1.9f, 0));
            sail.canvas = Go("Canvas", go.transform).transform;
            sail.gathered = Go("Gathered Canvas", go.transform).transform;
            sail.runningRope = sail.gameObject.Add<LineRenderer>();
            var rope = Station<LorrenixAnchorRope>("Anchor Winch", go, ship, new Vector3(-1.8f, 1.9f, 3.5f));
            rope.port = Place(Go("Port Fairlead", go.transform), new Vector3(-2.5f, 1.2f, 4)).transform;
            rope.starboard = Place(Go("Starboard Fairlead", go.transform), new Vector3(2.5f, 1.2f, 4)).transform;
            rope.drum = Go("Drum", rope.transform).transform;
            rope.berth = Place(Go("Anchor Berth", go.transform), new Vector3(-1, 1.2f, 4.2f)).transform;
            rope.line = rope.gameObject.Add<LineRenderer>();
            // Anchor removal sits 0.4 ahead of the anchor berth, both at x -1.
            Deck<LorrenixAnchorRemoval>("Anchor Removal", go, new Vector3(-1, 1.2f, 4.6f)).rope = rope;
            var port = Deck<LorrenixAnchorDrop>("Port Anchor Drop", go, new Vector3(-2.4f, 1.2f, 3.2f));
            port.rope = rope;
            // side is -1 for the port drop and 1 for the starboard drop.
            port.side = -1;
            var starboard = Deck<LorrenixAnchorDrop>("Starboard Anchor Drop", go, new Vector3(2.4f, 1.2f, 3.2f));
            starboard.rope = rope;
            starboard.side = 1;
            Station<LorrenixLookoutLadder>("Mast Ladder", go, ship, new Vector3(0, 1.8f, 1.5f));
            // Three generic stations in a line at x -0.8, each bound to one ship control, beside
            // the dedicated controls.
            foreach (var (name, control, z) in new[] { ("Helm", ShipControl.Helm, -4.6f), ("Sail Station", ShipControl.Sail, -.6f), ("Anchor Station", ShipControl.Anchor, 3f) })
            {
                var station = Station<LorrenixStation>(name, go, ship, new Vector3(-.8f, 1.9f, z));
                station.control = control;
            }
            var depart = Deck<LorrenixAction>("Depart", go, new Vector3(.8f, 1.9f, -4.4f));
            depart.action = LorrenixActionKind.Depart;
            depart.gameObject.Add<LorrenixMissionMarker>().departure = true;

            // Sockets: sail and anchor carry the starter equipment; two cannon ports, a harpoon mount and a cargo mount.
            var rig = go.Add<LorrenixEquipmentRig>();
            (LorrenixItemKind kind, Vector3 at, int mount)[] sockets =
            {
                (LorrenixItemKind.Sail, new Vector3(0, 1.2f, .8f), -1), (LorrenixItemKind.Anchor, new Vector3(-1, 1.2f, 4.2f), -1),
                (LorrenixItemKind.Cannon, new Vector3(-2, 1.2f, 0), -1), (LorrenixItemKind.Cannon, new Vector3(2, 1.2f, 0), -1),
                (LorrenixItemKind.Harpoon, new Vector3(0, 1.2f, 4.6f), -1), (LorrenixItemKind.CargoExpansion, new Vector3(0, 1.2f, -3.4f), 4),
            };
            // ConvertAll turns each tuple into a socket entry with its own ItemSocket child.
            // cargoMount is -1 for every socket except the cargo expansion, which carries 4. The
            // anchor socket shares the anchor berth's position.
            rig.sockets = System.Array.ConvertAll(sockets, s => new LorrenixEquipmentSocket
            {
                socket = Place(Go(s.kind + " Socket", go.transform), s.at).Add<ItemSocket>(), kind = s.kind, cargoMount = s.mount,
            });
            // The sail and the anchor are the starter items, matching the first two sockets'
            // kinds.
            rig.starterItems = new[] { data.sail.prefab, data.anchor.prefab };
            return ship;
        }

        /// <summary>
        /// The seat is a child of the station, but the exit is parented to the ship, 0.3 lower and
        /// 0.8 along -z. For the wheel at (0, 1.9, -4) the exit lands at (0, 1.6, -4.8).
        /// </summary>
        static T Station<T>(string name, GameObject ship, LorrenixShip vessel, Vector3 at) where T : LorrenixMountedStation
        {
            var go = Place(Go(name, ship.transform), at);
            go.Add<BoxCollider>().size = new Vector3(.6f, .6f, .6f);
            var station = go.Add<T>();
            station.Set("seatAnchor", Go("Seat", go.transform).transform);
            station.Set("exitAnchor", Place(Go("Exit", ship.transform), at + new Vector3(0, -.3f, -.8f)).transform);
            // The two type checks are independent, so a station that matches both receives the
            // ship twice.
            if (station is LorrenixHandControl hand) hand.ship = vessel;
            if (station is LorrenixStation control) control.ship = vessel;
            return station;
        }

        static T Deck<T>(string name, GameObject ship, Vector3 at) where T : NetworkInteraction
        {
            var go = Place(Go(name, ship.transform), at);
            go.Add<BoxCollider>().size = new Vector3(.5f, .5f, .5f);
            // A deck interactable with a 0.5 box, parented to the ship so it rides along.
            return go.Add<T>();
        }

        static GameObject Place(GameObject go, Vector3 at)
        {
            // Sets the local position. For an object with no parent this is also its world
            // position.
            go.transform.localPosition = at;
            return go;
        }

        // The port: dock, mission board with its three offers, rope for sale and the shop's staging zone.
        static void Nassau()
        {
            var dock = Place(Go("Nassau Dock"), new Vector3(15, .25f, 3));
            dock.Add<BoxCollider>().size = new Vector3(24, .5f, 24);
            dock.Add<LorrenixLand>();
            var board = Place(Go("Mission Board"), new Vector3(3.3f, 2.2f, -2.2f));
            Sign(board.transform, "Contracts");
            for (int i = 0; i < 3; i++)
            {
                // The three offers are stacked 1.2 apart along z under the board, at 0, 1.2 and
                // 2.4.
                var offer = Place(Go("Offer " + i, board.transform), new Vector3(0, 0, i * 1.2f));
                offer.Add<BoxCollider>().size = new Vector3(.3f, .6f, 1);
                var accept = offer.Add<LorrenixAction>();
                accept.action = LorrenixActionKind.Accept;
                accept.offerIndex = i;
                var marker = offer.Add<LorrenixMissionMarker>();
                // The action and the marker share the same index from 0 to 2, tying each in-world
                // offer to one board entry.
                marker.offerIndex = i;
            }
            var rope = Place(Go("Rope Seller"), new Vector3(3.3f, 2.2f, 1.6f));
            rope.Add<BoxCollider>().size = new Vector3(.6f, .6f, .6f);
            rope.Add<LorrenixAction>().action = LorrenixActionKind.BuyRope;
            Sign(rope.transform, "Rope · 2 coins");
            Sign(Place(Go("Staging Zone"), new Vector3(6, 2.5f, 5)).transform, "Dock buy zone · paid at departure");
            Sign(Place(Go("Shop"), new Vector3(14, 2.5f, 7)).transform, "Chandler");
            Treasury();
        }

        // The open sea: the receiving dock at the destination and the weather's presentation.
        static void Voyage()
        {
            var data = LorrenixData.Get();
            // The receiving dock goes where the navigation rules put the delivery for the
            // configured destination distance.
            var target = LorrenixNavigationRules.DeliveryTarget(data.config.destinationDistance, false);
            var dock = Place(Go("Receiving Dock"), target);
            dock.Add<BoxCollider>().size = new Vector3(12, 1, 12);
            dock.Add<LorrenixLand>();
            Sign(dock.transform, "Receiving area");
            Delivery(dock.transform);
        }

        static void Sign(Transform parent, string text)
        {
            // Each sign is a TextMeshPro child named Sign, placed at its parent's origin.
            var label = Go("Sign", parent).Add<TextMeshPro>();
            label.text = text;
            label.gameObject.Add<LorrenixWorldSign>();
        }

        // In-world objective markers over a screen canvas: a prototype with its label and symbol.
        static void Objectives()
        {
            var canvas = Canvas("Lorrenix Objectives", 5);
            var prototype = Ui("Marker", canvas.transform).GetComponent<RectTransform>();
            Text(prototype, "Label");
            Text(prototype, "Symbol");
            Ui("Icon", prototype).Add<Image>();
            // The marker prototype holds a label, a symbol and an icon under the objectives
            // canvas.
            canvas.Add<LorrenixObjectives>().markerPrototype = prototype;
        }

        static LorrenixHud Hud()
        {
            // Unity's bool test on the cached object: once it has been destroyed the check fails
            // and the HUD prefab is composed again.
            if (s_Hud) return s_Hud.GetComponent<LorrenixHud>();
            s_Hud = EngineHost.ComposePrefab(() =>
            {
                var go = Canvas("Lorrenix HUD", 20);
                var root = go.transform;
                var hud = go.Add<LorrenixHud>();
                // Panels are created with the false flag, while guidance and the fills are not.
                GameObject Panel(string name) => Ui(name, root, false);
                hud.objectivePanel = Panel("Objective");
                hud.vitalsPanel = Panel("Vitals");
                hud.cargoPanel = Panel("Cargo");
                hud.shipPanel = Panel("Ship panel");
                hud.status = Text(root, "Status");
                hud.objective = Text(hud.objectivePanel.transform, "Objective");
                var guidance = Ui("Guidance", root).transform;
                hud.guidance = Text(guidance, "Guidance");
                hud.vitals = Text(hud.vitalsPanel.transform, "Vitals");
                hud.cargoStatus = Text(hud.cargoPanel.transform, "Cargo");
                hud.shipStatus = Text(hud.shipPanel.transform, "Ship");
                Image Fill(string name, Transform parent) => Ui(name, parent).Add<Image>();
                hud.underwater = Fill("Underwater", root);
                hud.travelFade = Fill("Travel fade", root);
                hud.tributeFill = Fill("Tribute", root);
                hud.staminaFill = Fill("Stamina", hud.vitalsPanel.transform);
                hud.breathFill = Fill("Breath", hud.vitalsPanel.transform);
                hud.floodFill = Fill("Flooding", hud.shipPanel.transform);
                return go;
            });
            return s_Hud.GetComponent<LorrenixHud>();
        }

        // The game's player with what the ship game adds to it: swimming, the hands' keys (X / B lets go, F / Y ties),
        // rescue and the crew's policies.
        static GameObject Player(LorrenixData data)
        {
            // After the first call the cached prefab is returned whatever data is passed, so the
            // swimmer keeps the first call's config.
            if (s_Player) return s_Player;
            return s_Player = EngineHost.ComposePrefab(() =>
            {
                // Starts from a copy of the shared player prefab, so the added components change
                // the copy and leave the original untouched.
                var go = Object.Instantiate(Prefabs.Player());
                go.name = "Lorrenix Player";
                go.Add<LorrenixSwimmer>().config = data.config;
                go.Add<LorrenixHandInput>();
                return go;
            });
        }
    }
}
