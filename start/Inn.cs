// Composition of the DwarfInn scene: the inn's day and lighting, its HUD, tutorial notes, guests, rooms and keys,
// money and cleaning, in their plainest working form. Each part is one method on the shared InnScene, so further
// parts compose onto the same scene.
using System.Collections.Generic;
using Actors;
using DwarfInn;
using Gameplay;
using Notes;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Start.Compose;

namespace Start
{
    // What the parts of the inn share while they are composed.
    sealed partial class InnScene
    {
        /// <summary>
        /// Set by Day: run goes to the guest director in Reception, cycle to the HUD views and the
        /// keeper's bed, and ledger to the purse packer.
        /// </summary>
        public RunController run;
        public InnDayCycle cycle;
        public DwarfInnDayPlan plan;
        public InnLedger ledger;
        /// <summary>
        /// The HUD canvas transform, set by Hud; Notes and Money parent their UI to it.
        /// </summary>
        public Transform hud;
        /// <summary>
        /// Created in Reception before the guest prefab is built, whose service state needs both.
        /// </summary>
        public PointOfInterestType receptionType, exitType;
        /// <summary>
        /// Every room built by Room, in build order.
        /// </summary>
        public readonly List<InnRoom> rooms = new();

        // The scene: spawner, bucket and event system come from Scenes.Gameplay; the inn's own players carry the note tutorial.
        public static void Compose(Scene scene)
        {
            // FindFirstObjectByType returns null when the scene has no PlayerSpawner, and this
            // line then throws. Otherwise the inn's player prefab replaces the spawner's.
            Object.FindFirstObjectByType<PlayerSpawner>().playerPrefab = InnPrefabs.Player();
            var inn = new InnScene();
            // Each part reads fields that earlier parts set, so this call order is required; e.g.
            // Money needs ledger from Day and hud from Hud.
            inn.Day();
            inn.Hud();
            inn.Notes();
            inn.Reception();
            inn.Rooms();
            inn.Money();
            inn.Cleaning();
            inn.Dark();
        }

        // The run with its day plan, clock and rent, the sun and the baked day and night probe data.
        void Day()
        {
            // The plan is kept in a field so the run definition and the day cycle are built from
            // the same instance.
            plan = InnData.DayPlan();
            var go = Go("Inn Run");
            ledger = go.Add<InnLedger>();
            run = go.Add<RunController>().Set("definition", InnData.Run(plan)).Set("startWhenPlayersReady", true);
            // Ledger, run controller and day cycle share the Inn Run object, and the cycle is
            // given the same run, plan and ledger references.
            cycle = go.Add<InnDayCycle>().Set("run", run).Set("plan", plan).Set("ledger", ledger);
            // The rent: the ledger's takings of the day against the quota, the money delivery's objective.
            var takings = go.Add<ObjectiveCounter>();
            // One counter serves both ends: the ledger gets it as quotaCounter, and the rent's
            // QuotaRequirement reads the same instance.
            ledger.Set("quotaCounter", takings);
            var rent = Go("Rent", go.transform);
            // The rent objective is in the ShopTrip.DeliveryPhaseId group and is the only
            // objective of the controller that the run is given.
            var objective = rent.Add<Objective>().Set("id", "rent").Set("displayName", "Rent")
                .Set("group", ShopTrip.DeliveryPhaseId).Set("requirement", rent.Add<QuotaRequirement>().Set("counter", takings));
            run.Set("objectives", go.Add<ObjectiveController>().Set("objectives", new List<Objective> { objective }));

            var sun = Go("Sun");
            sun.Add<Light>().type = LightType.Directional;
            // DayNightLight gets the Light added just above, fetched back with GetComponent
            // because the chain kept only the light's type.
            sun.Add<DayNightLight>().Set("cycle", cycle).Set("sun", sun.GetComponent<Light>());
            Go("Interior Fill").Add<InnAmbientReadability>();
            Go("Music").Add<InnMusicDirector>().Set("cycle", cycle).Set("schedule", InnData.Music());
            Go("Probe Volume Data").Add<ProbeVolumePerSceneData>().bakingSet = InnData.BakingSet("Day", "Night");
            var floor = Go("Floor").Add<BoxCollider>();
            // A 1 m thick slab centred half a metre down puts its top face at y = 0, where the
            // later items, stains and beds rest.
            floor.center = new Vector3(0, -0.5f, 0);
            floor.size = new Vector3(40, 1, 40);
        }

        // The inn's HUD canvas: the day timeline with its needle, the message log and the objective markers.
        void Hud()
        {
            var canvas = Canvas("Inn HUD", 5);
            hud = canvas.transform;
            ((RectTransform)hud).sizeDelta = new Vector2(1920, 1080);
            canvas.Add<InnHudCards>();
            var panel = Ui("Timeline Panel", hud);
            var window = (RectTransform)Ui("Window", panel.transform).transform;
            window.sizeDelta = new Vector2(1000, 60);
            var strip = (RectTransform)Ui("Strip", window).transform;
            // The instant and ranged markers are prototypes under the strip, each with a Label
            // child, handed to the timeline view by reference.
            var instant = (RectTransform)Ui("Instant Marker", strip).transform;
            Text(instant, "Label");
            var ranged = (RectTransform)Ui("Ranged Marker", strip).transform;
            Text(ranged, "Label");
            var now = Ui("Now", panel.transform);
            panel.Add<DayTimelineView>().Set("cycle", cycle).Set("track", window).Set("strip", strip)
                .Set("clockLabel", Text(now.transform, "Clock")).Set("nowMarker", now.transform)
                .Set("instantMarkerPrototype", instant).Set("rangedMarkerPrototype", ranged);
            var log = Ui("Messages", hud);
            log.Add<HudMessageLog>().Set("label", Text(log.transform, "Messages"));
            var markers = Ui("Objective Markers", hud).transform;
            // Disc builds a marker prototype under the markers object: a backing Image and one
            // text per part name. A part named Mark starts as "!" and every other part empty.
            RectTransform Disc(string name, params string[] parts)
            {
                var disc = (RectTransform)Ui(name, markers).transform;
                Ui("Backing", disc).Add<Image>();
                foreach (var part in parts) Text(disc, part, part == "Mark" ? "!" : "");
                return disc;
            }
            // The plain marker carries Label and Distance, the tutorial marker only Label, and
            // alert and status a single Mark.
            markers.gameObject.Add<ObjectiveMarkersView>().Set("markerPrototype", Disc("Marker", "Label", "Distance"))
                .Set("tutorialPrototype", Disc("Tutorial Marker", "Label")).Set("alertPrototype", Disc("Alert", "Mark"))
                .Set("statusPrototype", Disc("Status", "Mark"));
            var sleep = Ui("Sleep", hud);
            Ui("Countdown", sleep.transform).Add<SleepCountdownRing>();
            // The sleep view gets a CanvasGroup on its own object as blackout, and the timeline
            // panel's transform.
            sleep.Add<SleepTransitionView>().Set("cycle", cycle).Set("blackout", sleep.Add<CanvasGroup>())
                .Set("timeline", panel.transform);
        }

        // The ten notes lie in the lobby behind the spawn point; a trigger can put one up for everybody.
        void Notes()
        {
            // notes[0] also becomes the welcome trigger's note, so the array needs at least one
            // entry.
            var notes = InnData.Notes();
            for (int i = 0; i < notes.Length; i++)
            {
                // Notes are spread evenly over a 140° arc from 110° to 250°, 1.5 m from the
                // origin. With ten notes the step is 140/9 ≈ 15.6°, the first note lies at x ≈
                // 1.41, z ≈ -0.51, and 180° would be z = -1.5, behind the origin. The step divides
                // by notes.Length - 1, so the spread assumes at least two notes.
                float angle = (110f + i * 140f / (notes.Length - 1)) * Mathf.Deg2Rad;
                var at = new Vector3(Mathf.Sin(angle) * 1.5f, 0.05f, Mathf.Cos(angle) * 1.5f);
                // Each note is a loose item 0.2 by 0.3 m at 0.05 m up, with its title and body
                // texts as children of the item.
                var item = Item(notes[i].name + " Note", at, InnData.Item("Note"), new Vector3(0.2f, 0.02f, 0.3f));
                item.gameObject.Add<ReadableNote>().Set("definition", notes[i])
                    .Set("titleLabel", Text(item.transform, "Title")).Set("bodyLabel", Text(item.transform, "Body"));
            }
            Go("Welcome Trigger").Add<TutorialNoteTrigger>().Set("note", notes[0]);
            var view = Ui("Tutorial Note", hud);
            // The card starts inactive; the view gets the card object as its panel, together with
            // the card's labels and its acknowledge button.
            var card = Ui("Card", view.transform, false);
            view.Add<TutorialNoteView>().Set("panel", card).Set("titleLabel", Text(card.transform, "Note Title"))
                .Set("bodyLabel", Text(card.transform, "Note Body")).Set("acknowledgeButton", Button(card.transform, "Got it"));
        }

        // Reception: where guests come in and queue, the bell, the counter's boundary, the rate boards and the director.
        void Reception()
        {
            // Both types are created at runtime as plain instances and named. The points and the
            // guest's service state refer to them, so both must exist before GuestPrefab runs.
            receptionType = ScriptableObject.CreateInstance<PointOfInterestType>();
            receptionType.name = "Reception";
            exitType = ScriptableObject.CreateInstance<PointOfInterestType>();
            exitType.name = "Exit";
            // Reception gets three slots and the exit four, lined up along x around each point by
            // Point.
            Point("Reception Point", receptionType, new Vector3(0, 0, 2.2f), 3);
            Point("Exit Point", exitType, new Vector3(0, 0, 14), 4);
            // The lobby is the guests' side of the counter, from its boundary on: the keeper's side (z < 1) is none of it.
            var lobby = Go("Lobby");
            lobby.transform.position = new Vector3(0, 1.5f, 4.5f);
            lobby.Add<InnArea>().Set("size", new Vector3(8, 3, 7));

            var bell = Go("Reception Bell");
            // The bell sits at the counter, x 2 and z 1.5, with a 0.3 m cube collider for its
            // interaction.
            bell.transform.position = new Vector3(2f, 1f, 1.5f);
            bell.Add<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            bell.Add<ReceptionBell>().Set("plunger", Go("Plunger", bell.transform).transform);
            bell.Add<ReceptionBellInteraction>();
            var boundary = Go("Counter Boundary");
            boundary.transform.position = new Vector3(0, 1, 1.5f);
            boundary.Add<GuestFollowBoundary>().Set("size", new Vector3(6, 2, 1)).Set("waitingLocal", new Vector3(0, -1, 1));

            var entrance = Go("Guest Entrance");
            entrance.transform.position = new Vector3(0, 0, 12);
            // The schedule is built around the guest prefab, so GuestPrefab runs here, after
            // receptionType and exitType are set. Guests spawn at the entrance at z 12.
            Go("Guest Director").Add<GuestDirector>().Set("run", run).Set("schedule", InnData.Schedule(GuestPrefab()))
                .Set("spawnPoint", entrance.transform);
        }

        static PointOfInterest Point(string name, PointOfInterestType type, Vector3 at, int slots)
        {
            var go = Go(name);
            go.transform.position = at;
            // Slots are spread evenly around the point's centre, 1.2 m apart: x = (i - (slots - 1)
            // / 2) * 1.2. Three slots sit at -1.2, 0 and 1.2, four at -1.8, -0.6, 0.6 and 1.8, and
            // a single slot at 0.
            var spots = new Transform[slots];
            for (int i = 0; i < slots; i++)
            {
                spots[i] = Go("Slot " + i, go.transform).transform;
                spots[i].localPosition = new Vector3((i - (slots - 1) * 0.5f) * 1.2f, 0, 0);
            }
            return go.Add<PointOfInterest>().Set("type", type).Set("slots", spots);
        }

        // The guest: an actor on the (plain) nav mesh with its brain, offer, attention and the two counter interactions.
        GameObject GuestPrefab()
        {
            // EngineHost.ComposePrefab gets the whole build as a delegate. Unlike Purse, this
            // prefab is not cached, so each call composes a new one.
            return EngineHost.ComposePrefab(() =>
            {
                var go = Go("Guest");
                // The guest's own box is 0.6 m wide and spans its height from the feet up.
                Body(go, 0.6f);
                var agent = go.Add<NavMeshAgent>();
                var actor = go.Add<BasicActor>().Set("agent", agent);
                go.Add<ActorBlackboard>();
                var health = go.Add<NetworkHealth>();
                // The service state and the guest refer to each other, so the state is created
                // first and given its guest once GuestActor exists.
                var service = go.Add<GuestServiceState>().Set("receptionType", receptionType).Set("exitType", exitType);
                go.Add<ActorBrain>().Set("actor", actor).Set("health", health).Set("states", new ActorState[] { service });
                var offer = go.Add<GuestOffer>();
                var carry = Go("Key Carry", go.transform);
                carry.transform.localPosition = new Vector3(0.3f, 1f, 0);
                // The carry socket accepts items tagged RoomKey and snaps them to its own
                // transform, 1 m up and 0.3 m to the side.
                var pocket = carry.Add<ItemSocket>().Set("snapPoint", carry.transform).Set("acceptedTags", new List<ItemTag> { InnData.RoomKey });
                // Every guest gets the same purse prefab, cached by Purse.
                var guest = go.Add<GuestActor>().Set("actor", actor).Set("offer", offer).Set("keyCarrySocket", pocket)
                    .Set("paymentPursePrefab", Purse());
                go.Add<GuestAttention>();
                service.Set("guest", guest);
                // The two reaches enclose the body's limb hitboxes (the arms stand out to 0.45 m), so the ray meets them first.
                var key = Go("Key Handoff", go.transform);
                key.Add<GiveKeyInteraction>().Set("guest", guest).Set("reach", Body(key, 1f));
                var pay = Go("Payment", go.transform);
                pay.Add<GuestPaymentInteraction>().Set("guest", guest).Set("reach", Body(pay, 1f));

                // A world-space card 0.5 m wide (100 units at 0.005 m each), as the view places it over the guest's head.
                var sign = Canvas("Offer Sign");
                sign.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
                sign.transform.SetParent(go.transform, false);
                sign.transform.localScale = Vector3.one * 0.005f;
                var bubble = Ui("Bubble", sign.transform);
                sign.Add<GuestOfferView>().Set("offer", offer).Set("guest", guest).Set("root", bubble)
                    .Set("visibility", bubble.Add<CanvasGroup>()).Set("priceLabel", Text(bubble.transform, "Price"))
                    .Set("timeoutFill", Ui("Patience", bubble.transform).Add<Image>())
                    .Set("intentIcon", Ui("Intent", bubble.transform).Add<Image>())
                    .Set("acceptIcon", Ui("Accept", bubble.transform).Add<Image>())
                    .Set("refuseIcon", Ui("Refuse", bubble.transform).Add<Image>())
                    .Set("intentLabel", Text(bubble.transform, "Intent")).Set("responseLabel", Text(bubble.transform, "Response"));
                return go;
            });
        }

        // A guest-sized box standing on the object's feet.
        static BoxCollider Body(GameObject go, float width)
        {
            // Add reuses an existing BoxCollider, so Body on an object that already has one
            // resizes it instead of adding a second. Centre 0.9 and height 1.8 make the box span y
            // 0 to 1.8.
            var box = go.Add<BoxCollider>();
            box.center = new Vector3(0, 0.9f, 0);
            box.size = new Vector3(width, 1.8f, width);
            return box;
        }

        /// <summary>
        /// Cached purse prefab shared by the guests and the purse packer; Unity's bool test
        /// rebuilds it only when it is null or destroyed.
        /// </summary>
        static PhysicalItem s_Purse;

        // The coin purse a paying guest drops.
        static PhysicalItem Purse()
        {
            if (s_Purse) return s_Purse;
            return s_Purse = EngineHost.ComposePrefab(() =>
            {
                // The purse is a 0.2 m cube item with a CurrencyItem; ComposePrefab returns its
                // object, from which the PhysicalItem is fetched.
                var purse = Item("Coin Purse", Vector3.zero, InnData.Item("Coin Purse"), new Vector3(0.2f, 0.2f, 0.2f));
                purse.gameObject.Add<CurrencyItem>();
                return purse.gameObject;
            }).GetComponent<PhysicalItem>();
        }

        // Two rooms of different types, each with its door (locked by its key), bed point, key hook and cleanliness zone.
        void Rooms()
        {
            // Room 101 is on side -1 at x = -8 and room 102 on side 1 at x = 8, both at z = 3.
            // Inside Room the side value also mirrors the door, bed and hook.
            Room("101", InnData.Rooms[0], -1);
            Room("102", InnData.Rooms[1], 1);
            for (int i = 0; i < 2; i++)
            {
                var board = Go("Rate Board " + InnData.Rooms[i].DisplayName);
                // The first room type's board stands at x -2 and the second's at x 2, both 2 m up
                // at z 4.5.
                board.transform.position = new Vector3(i == 0 ? -2 : 2, 2, 4.5f);
                board.Add<RoomRateBoard>().Set("roomType", InnData.Rooms[i]).Set("label", Text(board.transform, "Rate"));
            }
            var sleeper = Go("Keeper's Bed");
            // The keeper's bed is a 0.5 m tall box centred 0.25 m up, so it rests on the floor.
            // Its sleep anchor is 0.35 m above that centre, 0.6 m from the floor.
            sleeper.transform.position = new Vector3(2.2f, 0.25f, -1.2f);
            sleeper.Add<BoxCollider>().size = new Vector3(1, 0.5f, 2);
            var anchor = Go("Sleep Anchor", sleeper.transform).transform;
            anchor.localPosition = new Vector3(0, 0.35f, 0);
            sleeper.Add<PlayerBedInteraction>().Set("cycle", cycle).Set("sleepAnchor", anchor);
        }

        void Room(string id, RoomType type, int side)
        {
            var go = Go("Room " + id);
            go.transform.position = new Vector3(side * 8, 0, 3);
            // Each room gets its own key tag. The door's key list and the hook's accepted tags
            // both hold only this tag, and the room's key item carries it along with RoomKey.
            var tag = InnData.Tag("Key " + id);
            var zone = go.Add<RoomCleanlinessZone>().Set("center", new Vector3(0, 2, 0));
            var door = Go("Door " + id, go.transform);
            // The door is offset toward the centre: local x = -side * 3, which puts room 101's
            // door at world x -5 and room 102's at 5.
            door.transform.localPosition = new Vector3(-side * 3, 0, 0);
            var leaf = Go("Leaf", door.transform);
            leaf.Add<BoxCollider>().size = new Vector3(0.1f, 2, 1);
            var doorway = door.Add<Door>().Set("leaf", leaf.transform).Set("keyTags", new List<ItemTag> { tag })
                .Set("channel", Interaction.InteractionChannel.Main);
            // Each bed point gets its own new PointOfInterestType, so no two beds share a type. It
            // has one slot and lies one metre outward from the room's centre, e.g. at (-9, 0, 3)
            // for room 101.
            var bed = Point("Bed " + id, ScriptableObject.CreateInstance<PointOfInterestType>(), go.transform.position + new Vector3(side, 0, 0), 1);
            var hook = Go("Key Hook " + id, go.transform);
            hook.transform.localPosition = new Vector3(-side * 2.5f, 1.5f, 1);
            var socket = hook.Add<ItemSocket>().Set("acceptedTags", new List<ItemTag> { tag }).Set("snapPoint", hook.transform);
            var sleepAnchor = Go("Sleep Anchor", bed.transform).transform;
            sleepAnchor.localPosition = new Vector3(0, 0.6f, 0);
            var room = go.Add<InnRoom>().Set("roomId", id).Set("roomType", type).Set("keyTag", tag).Set("door", doorway)
                .Set("bed", bed).Set("sleepAnchor", sleepAnchor).Set("keyHook", socket).Set("cleanliness", zone);
            rooms.Add(room);
            // The room's key lies at x -1, z 0.4 for 101 and 0.9 for 102, on the keeper's side of
            // the counter. It carries RoomKey as well, so a guest's carry socket takes it.
            Item("Key " + id, new Vector3(-1f, 0.05f, side < 0 ? 0.4f : 0.9f), InnData.Item("Key " + id, tag, InnData.RoomKey), new Vector3(0.1f, 0.05f, 0.2f));
            var mess = Go("Mess " + id, go.transform);
            // Room mess is MessAreaKind.Room and is linked to its InnRoom; the lobby mess in
            // Cleaning sets neither.
            mess.Add<MessArea>().Set("kind", MessAreaKind.Room).Set("room", room);
            var dirt = Go("Dirt Spot " + id, go.transform);
            dirt.transform.localPosition = new Vector3(0, 0.01f, -1.5f);
            dirt.Add<DirtSpawnPoint>();
        }

        // The ledger's coins: loose coins, the purse packer, and the cleanliness card on the HUD.
        void Money()
        {
            // Three loose coins 0.3 m apart, at x -2, -1.7 and -1.4, each made a currency item.
            for (int i = 0; i < 3; i++)
                Item("Coin", new Vector3(-2f + i * 0.3f, 1f, 1.2f), InnData.Item("Coin"), new Vector3(0.05f, 0.02f, 0.05f))
                    .gameObject.Add<CurrencyItem>();
            var packer = Go("Purse Packer");
            packer.transform.position = new Vector3(-2.5f, 1f, 1.8f);
            packer.Add<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            var output = Go("Output", packer.transform).transform;
            output.localPosition = new Vector3(0, 0.3f, 0);
            // The packer is given the ledger, the shared purse prefab and an output point 0.3 m
            // above it.
            packer.Add<CoinPurseConverter>().Set("ledger", ledger).Set("pursePrefab", Purse()).Set("output", output);
            var card = (RectTransform)Ui("Room Card", hud).transform;
            // card.parent is the HUD canvas, so the cleanliness view is on the canvas object and
            // is given the card as its panel.
            card.parent.gameObject.Add<RoomCleanlinessView>().Set("panel", card).Set("roomLabel", Text(card, "Room"))
                .Set("percentLabel", Text(card, "Cleanliness")).Set("fill", Ui("Fill", card).Add<Image>())
                .Set("roomAccent", Ui("Accent", card).Add<Image>());
        }

        // A mop for floors, a towel for walls, two stains in the lobby and the lobby's own mess.
        void Cleaning()
        {
            // One cleaning config serves both tools.
            var config = InnData.Cleaning();
            Item("Mop", new Vector3(1.5f, 0.5f, 0), InnData.Item("Mop"), new Vector3(0.1f, 1.2f, 0.1f))
                .gameObject.Add<CleaningToolInteraction>().Set("config", config);
            // The towel is limited to CleanSurface.Wall; the mop keeps the default surfaces.
            Item("Towel", new Vector3(2.2f, 0.5f, 0), InnData.Item("Towel"), new Vector3(0.3f, 0.05f, 0.3f))
                .gameObject.Add<CleaningToolInteraction>().Set("config", config).Set("surfaces", CleanSurface.Wall);
            foreach (var at in new[] { new Vector3(2f, 0.01f, 1.2f), new Vector3(-2f, 0.01f, -1f) })
            {
                var stain = Go("Stain");
                stain.transform.position = at;
                // Each stain is a flat 0.8 m square collider 1 cm above the floor, a Cleanable of
                // kind Dirt.
                stain.Add<BoxCollider>().size = new Vector3(0.8f, 0.02f, 0.8f);
                stain.Add<Cleanable>().Set("kind", CleanableKind.Dirt);
            }
            var mess = Go("Lobby Mess");
            mess.transform.position = new Vector3(0, 1.5f, 4);
            mess.Add<MessArea>();
            var dirt = Go("Lobby Dirt Spot");
            dirt.transform.position = new Vector3(-1, 0.01f, 5);
            dirt.Add<DirtSpawnPoint>();
        }

        // A loose physical item lying where the player can reach it.
        static PhysicalItem Item(string name, Vector3 at, PhysicalItemDefinition definition, Vector3 size)
        {
            var go = Go(name);
            go.transform.position = at;
            // Each item gets one BoxCollider of the given size and a Rigidbody handed to
            // PhysicalItem as its body. It has no parent, so at is a world position.
            go.Add<BoxCollider>().size = size;
            return go.Add<PhysicalItem>().Set("definition", definition).Set("body", go.Add<Rigidbody>());
        }
    }
}

namespace Start
{
    // The inn's prefabs: its player (the shared player with the note tutorial) and what it spawns.
    static class InnPrefabs
    {
        /// <summary>
        /// Cached like the purse: rebuilt only when it is null or destroyed.
        /// </summary>
        static GameObject s_Player;

        public static GameObject Player()
        {
            if (s_Player) return s_Player;
            return s_Player = EngineHost.ComposePrefab(() =>
            {
                // The shared player prefab is instantiated, and only the copy gets the note
                // tutorial, so the prefab that Prefabs.Player returns is left without it.
                var go = Object.Instantiate(Prefabs.Player());
                go.name = "Player";
                go.Add<InnNoteTutorial>().Set("notes", InnData.Notes());
                return go;
            });
        }
    }
}
