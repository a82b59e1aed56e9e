// Part 2 of the ship game's compositions: what fights, survival at sea and settlement run through. The session
// gains its treasury, fire, hazards and failure overlay; the ship its hull with hull work, broadside cannon ports,
// the boarding ladder and "Return to Nassau"; the crew rescue and safety; the shop supplies and weapons; the voyage
// world its enemy ships, crews, shore guards and treasure; Nassau the treasury clerk; the receiving dock its
// dockmaster ("Finish delivery"), and the detours their islands.
using System.Linq;
using Lorrenix;
using Physical;
using PurrNet;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using static Start.Compose;

namespace Start
{
    static partial class LorrenixScenes
    {
        // Called from Main once the session, ship, voyage world and player prefab stand.
        static void Fights(LorrenixData data, LorrenixSessionState state)
        {
            data.ComposeFights();
            var session = state.gameObject;
            session.Add<LorrenixTreasury>();
            session.Add<LorrenixFire>();
            session.Add<LorrenixHazards>();
            session.Add<LorrenixFailureView>();
            state.Shop.stock = state.Shop.stock.Concat(data.supplies).ToArray();

            var ship = state.ship.gameObject;
            Hull(ship);
            Broadside(ship.GetComponent<LorrenixEquipmentRig>());
            Deck<LorrenixAction>("Return", ship, new Vector3(-.8f, 1.4f, -4.4f)).action = LorrenixActionKind.Return;
            // Swimmers climb aboard at the open stern (LorrenixSwimmer.BoardingCandidate: behind the stern, near the centreline).
            state.ship.boardingPoint.localPosition = new Vector3(0, .9f, -4.85f);
            Deck<LorrenixAction>("Stern Ladder", ship, new Vector3(0, .9f, -5.2f)).action = LorrenixActionKind.Board;

            var world = Object.FindObjectsByType<LorrenixVoyageWorld>(FindObjectsInactive.Include).First(w => w.gameObject.scene == session.scene);
            world.treasurePrefab = data.treasure.prefab;
            world.enemyShipPrefab = EnemyShip(data);
            world.enemyActorPrefab = data.enemyActor;
            world.powderSupply = data.powder;
            world.ballSupply = data.ball;

            var player = Player(data);
            EngineHost.ComposePrefab(() =>
            {
                player.Add<LorrenixRescue>();
                player.Add<LorrenixCrewSafety>();
                player.Add<LorrenixSwimPresentation>();
                return player;
            });
        }

        // Four hull sections to repair (section = (x > 0 ? 1 : 0) + (z > 0 ? 2 : 0)) and the bilge to bail.
        static LorrenixHull Hull(GameObject ship)
        {
            var hull = ship.Add<LorrenixHull>();
            for (int i = 0; i < 4; i++)
            {
                var work = Deck<LorrenixHullWork>("Hull " + (i + 1), ship, new Vector3(i % 2 == 0 ? -1.6f : 1.6f, 1.1f, i < 2 ? -2f : 2f));
                work.hull = hull;
                work.section = i;
            }
            var bilge = Deck<LorrenixHullWork>("Bilge", ship, new Vector3(0, 1.1f, -2.6f));
            bilge.hull = hull;
            bilge.bailing = true;
            return hull;
        }

        // Cannon ports face out over their side, so a gun fires broadside (port guns to -x, starboard to +x).
        static void Broadside(LorrenixEquipmentRig rig)
        {
            foreach (var mount in rig.sockets.Where(s => s.kind == LorrenixItemKind.Cannon))
                mount.socket.transform.localRotation = Quaternion.Euler(0, mount.socket.transform.localPosition.x < 0 ? -90 : 90, 0);
        }

        // An enemy hull: deck, helm, hull, a sail and two starter cannons (port socket 0, starboard socket 1).
        static GameObject EnemyShip(LorrenixData data)
        {
            if (data.enemyShip) return data.enemyShip;
            return data.enemyShip = EngineHost.ComposePrefab(() =>
            {
                var go = Go("Enemy Ship");
                go.Add<Rigidbody>();
                var ship = go.Add<LorrenixShip>();
                ship.config = data.config;
                ship.cleats = new Transform[0];
                Place(Go("Deck", go.transform), new Vector3(0, .44f, 0)).Add<BoxCollider>().size = new Vector3(5, .88f, 10);
                foreach (var x in new[] { -2.4f, 2.4f })
                    Place(Go("Bulwark", go.transform), new Vector3(x, 1.3f, 0)).Add<BoxCollider>().size = new Vector3(.2f, .9f, 10);
                ship.boardingPoint = Place(Go("Boarding Point", go.transform), new Vector3(0, .9f, -4.85f)).transform;
                Deck<LorrenixAction>("Stern Ladder", go, new Vector3(0, .9f, -5.2f)).action = LorrenixActionKind.Board;
                Station<LorrenixStation>("Helm", go, ship, new Vector3(0, 1.4f, -4.4f)).control = ShipControl.Helm;
                Hull(go);
                var enemy = go.Add<LorrenixEnemyShip>();
                enemy.cannonballPrefab = data.cannonball;
                enemy.profiles = data.encounters;
                var rig = go.Add<LorrenixEquipmentRig>();
                (LorrenixItemKind kind, Vector3 at)[] sockets =
                    { (LorrenixItemKind.Cannon, new Vector3(-2, 1.2f, 2.5f)), (LorrenixItemKind.Cannon, new Vector3(2, 1.2f, 2.5f)), (LorrenixItemKind.Sail, new Vector3(0, 1.2f, .8f)) };
                rig.sockets = System.Array.ConvertAll(sockets, s => new LorrenixEquipmentSocket
                {
                    socket = Place(Go(s.kind + " Socket", go.transform), s.at).Add<ItemSocket>(), kind = s.kind,
                });
                Broadside(rig);
                rig.starterItems = new[] { data.cannon.prefab, data.cannon.prefab, data.sail.prefab };
                return go;
            });
        }

        // Nassau's treasury: the receiving area on the dock (LorrenixTreasury.InReceivingArea) and its clerk.
        static void Treasury()
        {
            var area = Place(Go("Treasury Receiving Area"), new Vector3(8, 1.5f, 11));
            Sign(area.transform, "Treasury · unload recovered treasure");
            var clerk = Place(Go("Treasury Clerk"), new Vector3(8, 1.2f, 14.6f));
            clerk.Add<BoxCollider>().size = new Vector3(.6f, .6f, .6f);
            clerk.Add<LorrenixTreasuryInteraction>();
        }

        // The receiving dock's dockmaster, and an island at each detour for its treasure and shore guards.
        static void Delivery(Transform dock)
        {
            var dockmaster = Place(Go("Dockmaster", dock), new Vector3(0, 1.1f, 4));
            dockmaster.Add<BoxCollider>().size = new Vector3(.6f, .6f, .6f);
            dockmaster.Add<LorrenixAction>().action = LorrenixActionKind.Finish;
            for (int i = 0; i < LorrenixNavigationRules.Detours.Length; i++)
            {
                var p = LorrenixNavigationRules.Detours[i];
                var island = Place(Go("Detour " + i), new Vector3(p.x, .5f, p.y));
                island.Add<BoxCollider>().size = new Vector3(16, 1, 16);
                island.Add<LorrenixLand>();
            }
        }
    }

    partial class LorrenixData
    {
        public LorrenixItemDefinition powder, ball, cartridge, pistol, cutlass, rum, wood, hammer, rope, bolt, treasure;
        public LorrenixItemDefinition[] supplies;
        public LorrenixEncounterProfile[] encounters;
        public GameObject cannonball, bullet, enemyActor, enemyShip;

        // Once per run: the supplies and weapons (sold at the shop), the treasure, the projectiles, the cannon and
        // harpoon parts of their equipment, the encounter profiles and the enemy crew.
        public void ComposeFights()
        {
            if (supplies != null) return;
            cannonball = Projectile("Cannonball", .12f, go => go.Add<LorrenixCannonball>());
            bullet = Projectile("Pistol ball", .03f, go => go.Add<LorrenixPistolBullet>());
            powder = Item("powder", "Powder charge", LorrenixItemKind.PowderCharge, 2);
            ball = Item("ball", "Cannonball", LorrenixItemKind.Cannonball, 2);
            cartridge = Item("cartridge", "Cartridges", LorrenixItemKind.Cartridge, 2);
            cartridge.units = 6;
            pistol = Item("pistol", "Pistol", LorrenixItemKind.Pistol, 10, go =>
            {
                var gun = go.Add<LorrenixPistol>();
                gun.projectilePrefab = bullet;
                gun.muzzle = Place(Go("Muzzle", go.transform), new Vector3(0, .05f, .4f)).transform;
            });
            cutlass = Item("cutlass", "Cutlass", LorrenixItemKind.Cutlass, 8, go =>
            {
                go.Add<MeleeInteraction>();
                go.Add<LorrenixCrewMeleePolicy>();
            });
            rum = Item("rum", "Rum", LorrenixItemKind.Rum, 3, go =>
            {
                go.Add<LorrenixSupplyUse>();
                go.Add<LorrenixRum>();
            });
            rum.units = 2;
            wood = Item("wood", "Wood bundle", LorrenixItemKind.Wood, 3);
            wood.units = 3;
            hammer = Item("hammer", "Hammer", LorrenixItemKind.Hammer, 4);
            rope = Item("rope", "Rope coil", LorrenixItemKind.Rope, 2, go => go.Add<LorrenixSupplyUse>());
            bolt = Item("bolt", "Harpoon bolt", LorrenixItemKind.HarpoonBolt, 3, go => go.Add<LorrenixHarpoonBolt>());
            treasure = Item("treasure", "Treasure chest", LorrenixItemKind.Treasure, 0, go => go.Add<LorrenixLoot>());
            supplies = new[] { powder, ball, cartridge, pistol, cutlass, rum, wood, hammer, rope, bolt };
            encounters = System.Array.ConvertAll((LorrenixEnemyFaction[])System.Enum.GetValues(typeof(LorrenixEnemyFaction)), faction =>
            {
                var profile = ScriptableObject.CreateInstance<LorrenixEncounterProfile>();
                profile.name = profile.displayName = faction.ToString();
                profile.faction = faction;
                return profile;
            });

            EngineHost.ComposePrefab(() =>
            {
                var go = cannon.prefab;
                var barrel = Go("Barrel", go.transform).transform;
                var gun = go.Add<LorrenixCannon>();
                gun.projectilePrefab = cannonball;
                gun.muzzle = Place(Go("Muzzle", barrel), new Vector3(0, .3f, .9f)).transform;
                gun.ramrod = Go("Ramrod", go.transform).transform;
                gun.cord = Go("Firing Cord", go.transform).transform;
                Seat(gun);
                var feedback = go.Add<LorrenixCannonFeedback>();
                feedback.barrel = barrel;
                feedback.smokeMaterial = new Material(Shader.Find("Particles/Smoke")) { name = "Cannon smoke" };
                return go;
            });
            EngineHost.ComposePrefab(() =>
            {
                var go = harpoon.prefab;
                var gun = go.Add<LorrenixHarpoon>();
                gun.cradle = Go("Cradle", go.transform).transform;
                gun.muzzle = Place(Go("Muzzle", gun.cradle), new Vector3(0, .3f, .9f)).transform;
                gun.boltSocket = Place(Go("Bolt Socket", gun.cradle), new Vector3(0, .3f, .6f)).Add<ItemSocket>();
                gun.boltPrefab = bolt.prefab;
                Seat(gun);
                var reel = Place(Go("Reel", go.transform), new Vector3(.5f, .2f, -.3f));
                reel.Add<BoxCollider>().size = new Vector3(.3f, .3f, .3f);
                var crank = reel.Add<LorrenixHarpoonReel>();
                crank.gun = gun;
                crank.crank = Go("Crank", reel.transform).transform;
                Seat(crank);
                foreach (var (kind, x) in new[] { (LorrenixHarpoonLineActionKind.Tie, -.5f), (LorrenixHarpoonLineActionKind.Release, -.8f) })
                {
                    var line = Place(Go(kind + " Line", go.transform), new Vector3(x, .2f, -.3f));
                    line.Add<BoxCollider>().size = new Vector3(.25f, .25f, .25f);
                    // The line boxes lie under the gun, whose grip a hit on them also offers: aimed at, the line goes first.
                    var action = line.Add<LorrenixHarpoonLineAction>().Set("priority", 1);
                    action.gun = gun;
                    action.action = kind;
                }
                return go;
            });
            enemyActor = EngineHost.ComposePrefab(() =>
            {
                var go = Go("Enemy Pirate");
                var body = go.Add<BoxCollider>();
                body.center = new Vector3(0, .9f, 0);
                body.size = new Vector3(.6f, 1.8f, .6f);
                // A kinematic body of its own, so a blow that meets the pirate's collider names the pirate, not its ship.
                go.Add<Rigidbody>().isKinematic = true;
                go.Add<NavMeshAgent>();
                go.Add<NetworkHealth>();
                go.Add<LorrenixEnemyActor>();
                var presentation = go.Add<LorrenixEnemyPresentation>();
                presentation.pistol = Go("Pistol", go.transform);
                presentation.cutlass = Go("Cutlass", go.transform);
                presentation.warning = Place(Go("Warning", go.transform), new Vector3(0, 2.2f, 0)).Add<TextMeshPro>();
                presentation.warning.text = "!";
                return go;
            });
        }

        static void Seat(LorrenixMountedStation station)
        {
            station.Set("seatAnchor", Go("Seat", station.transform).transform);
            station.Set("exitAnchor", Place(Go("Exit", station.transform), new Vector3(0, 0, -.9f)).transform);
        }

        static GameObject Place(GameObject go, Vector3 at)
        {
            go.transform.localPosition = at;
            return go;
        }

        // A cannonball or pistol ball: a body with a sphere collider and its projectile component.
        static GameObject Projectile(string name, float radius, System.Action<GameObject> part)
        {
            return EngineHost.ComposePrefab(() =>
            {
                var go = Go(name);
                go.Add<Rigidbody>();
                go.Add<SphereCollider>().radius = radius;
                part(go);
                return go;
            });
        }
    }
}
