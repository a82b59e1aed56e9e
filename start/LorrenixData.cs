// The ship game's data in its plainest working form: configuration, weather profiles, item and contract
// definitions, and the prefabs they name (shop goods, starter equipment, navigation tools, contract cargo).
using Lorrenix;
using Physical;
using PurrNet;
using UnityEngine;
using static Start.Compose;

namespace Start
{
    sealed partial class LorrenixData
    {
        /// <summary>
        /// Cached set that Get returns. Get reuses it only while its config asset still exists: a
        /// destroyed Unity object tests false, so after a shutdown the next Get builds a fresh set.
        /// </summary>
        static LorrenixData s_Data;

        /// <summary>
        /// Created first in the constructor, because every cargo prefab's LorrenixCargo is handed
        /// this same config instance.
        /// </summary>
        public LorrenixConfig config;
        /// <summary>
        /// One profile per LorrenixWeatherKind, in the order the constructor lists them.
        /// </summary>
        public LorrenixWeatherProfile[] weather;
        /// <summary>
        /// Item definitions. Each one carries its own composed prefab in its prefab field.
        /// </summary>
        public LorrenixItemDefinition sail, anchor, cannon, betterSail, harpoon, cargoExpansion, compass, map, spyglass;
        /// <summary>
        /// Each contract lists (prefab, count, value) loads that point at the cargo prefabs built
        /// in the constructor.
        /// </summary>
        public LorrenixContractDefinition[] contracts;
        /// <summary>
        /// The only cargo prefabs kept as fields. The other cargo prefabs live only inside the
        /// contract loads.
        /// </summary>
        public GameObject heavyWine, heavySugar;

        // One set per run: assets die with EngineHost.Shutdown, like the player prefab.
        public static LorrenixData Get() => s_Data != null && s_Data.config ? s_Data : s_Data = new LorrenixData();

        /// <summary>
        /// Private, so Get is the only way to build a set. Cargo reads the config field, which is
        /// why config is assigned before any Cargo call.
        /// </summary>
        LorrenixData()
        {
            // A default config asset whose name is the only value set here.
            config = ScriptableObject.CreateInstance<LorrenixConfig>();
            config.name = "Lorrenix Config";
            // Arguments run waves, wind, rain, visibility. Storm, for example, gives waves 1.8,
            // wind 4, rain 1 and visibility 0.5, and rain is either 0 or 1 in every profile.
            weather = new[]
            {
                Weather(LorrenixWeatherKind.Clear, 1f, 1f, 0f, 1f),
                Weather(LorrenixWeatherKind.Rain, 1.3f, 2f, 1f, .7f),
                Weather(LorrenixWeatherKind.Storm, 1.8f, 4f, 1f, .5f),
                Weather(LorrenixWeatherKind.Mist, .8f, .5f, 0f, .3f),
                Weather(LorrenixWeatherKind.Hurricane, 2.5f, 6f, 1f, .4f),
            };
            // Arguments run key, display name, kind, price, an optional extra part and tier. Sail,
            // anchor and the three navigation tools cost 0, and the fine sail is the only tier 2
            // item, at price 20.
            sail = Item("sail", "Canvas sail", LorrenixItemKind.Sail, 0);
            anchor = Item("anchor", "Anchor", LorrenixItemKind.Anchor, 0, go => go.Add<LorrenixAnchorLoad>());
            cannon = Item("cannon", "Cannon", LorrenixItemKind.Cannon, 12);
            betterSail = Item("sail2", "Fine sail", LorrenixItemKind.Sail, 20, tier: 2);
            harpoon = Item("harpoon", "Harpoon gun", LorrenixItemKind.Harpoon, 15);
            cargoExpansion = Item("cargo", "Cargo expansion", LorrenixItemKind.CargoExpansion, 8);
            compass = Item("compass", "Compass", LorrenixItemKind.Compass, 0, go => go.Add<LorrenixNavigationTool>());
            map = Item("map", "Route map", LorrenixItemKind.Map, 0, go => go.Add<LorrenixNavigationTool>());
            spyglass = Item("spyglass", "Spyglass", LorrenixItemKind.Spyglass, 0, go => go.Add<LorrenixNavigationTool>());
            // Locals used only by the contracts below; the lambdas add the extra behaviour for
            // ostrich and powder.
            var wine = Cargo("Wine", LorrenixCargoKind.Wine);
            var sugar = Cargo("Sugar", LorrenixCargoKind.Sugar);
            var ostrich = Cargo("Ostrich", LorrenixCargoKind.Ostrich, go => go.Add<LorrenixOstrich>());
            var powder = Cargo("Powder", LorrenixCargoKind.Gunpowder, go => go.Add<LorrenixExplosiveCargo>());
            heavyWine = Cargo("Heavy wine", LorrenixCargoKind.HeavyWine);
            heavySugar = Cargo("Heavy sugar", LorrenixCargoKind.HeavySugar);
            // The sugar contract, for example, asks for 2 sugar with value 10 and 1 powder with
            // value 15.
            contracts = new[]
            {
                Contract("wine", "Wine for Port Royal", Color.red, (wine, 3, 10)),
                Contract("sugar", "Sugar and powder", new Color(1, .9f, .2f), (sugar, 2, 10), (powder, 1, 15)),
                Contract("ostrich", "Ostrich to Tortuga", new Color(.3f, .9f, .3f), (ostrich, 1, 25), (sugar, 1, 10)),
            };
        }

        /// <summary>
        /// Every profile gets the same sky colour; only the kind and the four numbers differ, and
        /// the asset takes the enum's name.
        /// </summary>
        static LorrenixWeatherProfile Weather(LorrenixWeatherKind kind, float waves, float wind, float rain, float visibility)
        {
            var profile = ScriptableObject.CreateInstance<LorrenixWeatherProfile>();
            profile.name = kind.ToString();
            profile.kind = kind;
            profile.state = new LorrenixWeatherState { waves = waves, wind = wind, rain = rain, visibility = visibility, sky = new Color(.5f, .6f, .7f) };
            return profile;
        }

        /// <summary>
        /// The key doubles as the asset name. Each tuple becomes one LorrenixContractLoad in the
        /// same order, and no loads gives an empty array.
        /// </summary>
        static LorrenixContractDefinition Contract(string key, string name, Color color, params (GameObject prefab, int count, int value)[] loads)
        {
            var contract = ScriptableObject.CreateInstance<LorrenixContractDefinition>();
            contract.name = contract.contractKey = key;
            contract.displayName = name;
            contract.color = color;
            contract.loads = System.Array.ConvertAll(loads, l => new LorrenixContractLoad { prefab = l.prefab, count = l.count, value = l.value });
            return contract;
        }

        // A carried physics item: body, network body, box collider and the physical item with its definition.
        static GameObject Physical(string name, Vector3 size)
        {
            // Body, network body and collider sit on one object so the PhysicalItem can be wired
            // to them below.
            var go = Go(name);
            var body = go.Add<Rigidbody>();
            var network = go.Add<NetworkRigidbody>();
            go.Add<BoxCollider>().size = size;
            // Each prefab gets its own definition, whose name and display name both match the
            // object name.
            var definition = ScriptableObject.CreateInstance<PhysicalItemDefinition>();
            definition.name = name;
            // Set assigns the named field and returns the same object, which lets the definition
            // and the two bodies be wired in one chain.
            go.Add<PhysicalItem>().Set("definition", definition.Set("displayName", name)).Set("body", body).Set("networkBody", network);
            go.Add<LorrenixDeckItemFrame>();
            return go;
        }

        /// <summary>
        /// Tier defaults to 1. The definition is filled before its prefab is composed, so the
        /// builder can point the prefab's LorrenixItem back at it.
        /// </summary>
        LorrenixItemDefinition Item(string key, string name, LorrenixItemKind kind, int price, System.Action<GameObject> part = null, int tier = 1)
        {
            var definition = ScriptableObject.CreateInstance<LorrenixItemDefinition>();
            definition.name = definition.itemKey = key;
            definition.displayName = name;
            definition.kind = kind;
            definition.price = price;
            definition.tier = tier;
            definition.prefab = EngineHost.ComposePrefab(() =>
            {
                // Items use a 0.6 × 0.5 × 0.6 box, smaller than the 0.8 cube used for cargo.
                var go = Physical(name, new Vector3(.6f, .5f, .6f));
                go.Add<LorrenixItem>().definition = definition;
                // Runs after LorrenixItem is attached, so the extra part (anchor load or
                // navigation tool) is added on top of a complete item.
                part?.Invoke(go);
                return go;
            });
            return definition;
        }

        /// <summary>
        /// An instance method because its builder reads the config field.
        /// </summary>
        GameObject Cargo(string name, LorrenixCargoKind kind, System.Action<GameObject> part = null)
        {
            return EngineHost.ComposePrefab(() =>
            {
                var go = Physical(name, new Vector3(.8f, .8f, .8f));
                // All cargo weighs 20 in mass, including the heavy variants.
                go.GetComponent<Rigidbody>().mass = 20;
                var cargo = go.Add<LorrenixCargo>();
                cargo.config = config;
                cargo.kind = kind;
                // True for both wine kinds and false for every other cargo kind.
                cargo.wine = kind is LorrenixCargoKind.Wine or LorrenixCargoKind.HeavyWine;
                go.Add<LorrenixMissionMarker>().offer = false;
                part?.Invoke(go);
                // Added after the optional part, so it is always the last component on the cargo.
                go.Add<LorrenixCargoFeedback>();
                return go;
            });
        }
    }
}
