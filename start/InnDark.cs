// Composition of the DwarfInn scene, part 2: the dark toolset on the tool table and on the guests, the witnesses'
// perception and the way out of the inn, body disposal, the shop behind the wall with the rent, and the game-over
// screen. Added onto the InnScene that Inn.cs composes.
using System.Collections.Generic;
using System.Reflection;
using Actors;
using DwarfInn;
using Gameplay;
using Perception;
using Physical;
using UnityEngine;
using UnityEngine.UI;
using static Start.Compose;

namespace Start
{
    sealed partial class InnScene
    {
        /// <summary>
        /// Builds the inn's dark half onto the scene. Dark first resolves the blade tag and the
        /// severed-limb and bone prefabs into these fields, because the guest body, the tool table
        /// and the cauldron all read them. It then wires the rest in order: the guest prefab taken
        /// from the director's schedule, the player prefab, the tools and HUD readouts, the door
        /// and guard siege, disposal, the shop and the game-over view. Several components point at
        /// each other, so one is created first and its back-reference is set once the other exists.
        /// Shared values such as run, ledger, cycle, hud and exitType come from the scene's other
        /// part.
        /// </summary>
        ItemTag blade;
        PhysicalItem limb, bone;

        // The parts of part 2, after the day, the guests and the rooms.
        void Dark()
        {
            // Resolved before anything else because every dismemberment part accepts only tools
            // carrying this tag, and Tools gives it to the axe and the knife, so both sides must
            // see the same tag.
            blade = InnData.Tag("Blade");
            limb = Limb();
            bone = BonePrefab();
            // Only the first schedule entry's prefab gets the body, senses and extra states.
            // Guests from any other pool entry are left as they were.
            DarkGuest(GuestOf(Object.FindFirstObjectByType<GuestDirector>()));
            DarkPlayer(InnPrefabs.Player());
            Tools();
            Witnesses();
            Disposal();
            Shop();
            GameOver();
        }

        /// <summary>
        /// Reads the director's non-public schedule field by reflection and takes the first pool
        /// entry's prefab. If the field name no longer matches, GetField returns null and the chain
        /// throws. A null director makes GetValue throw, and an empty pool throws on the index.
        /// </summary>
        static GameObject GuestOf(GuestDirector director) =>
            ((GuestScheduleDefinition)typeof(GuestDirector).GetField("schedule", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(director)).Pool[0].ActorPrefab;

        // The guest's body: a hitbox per limb (blank placeholder art) that a blade takes off, pain, blood, senses, knowledge, bonds and the sleeper's stab.
        void DarkGuest(GameObject go)
        {
            var health = go.GetComponent<NetworkHealth>();
            var guest = go.GetComponent<GuestActor>();
            var brain = go.GetComponent<ActorBrain>();
            var regions = new[]
            {
                (DismembermentRegion.Torso, new Vector3(0, 1.1f, 0)), (DismembermentRegion.Head, new Vector3(0, 1.7f, 0)), (DismembermentRegion.LeftArm, new Vector3(-0.35f, 1.2f, 0)),
                (DismembermentRegion.RightArm, new Vector3(0.35f, 1.2f, 0)), (DismembermentRegion.LeftLeg, new Vector3(-0.15f, 0.45f, 0)),
                (DismembermentRegion.RightLeg, new Vector3(0.15f, 0.45f, 0)),
            };
            // There is one part fewer than there are regions. The torso at index 0 gets a hitbox
            // and a body but can never be severed, so region i fills parts[i - 1].
            var parts = new DismembermentPart[regions.Length - 1];
            var bodies = new Rigidbody[regions.Length];
            for (int i = 0; i < regions.Length; i++)
            {
                var bodyPart = Go(regions[i].Item1.ToString(), go.transform);
                bodyPart.transform.localPosition = regions[i].Item2;
                var box = bodyPart.Add<BoxCollider>();
                // The torso box is 0.4 by 0.6; the head and each limb are 0.2 by 0.3. All boxes
                // are 0.7 deep.
                box.size = new Vector3(i == 0 ? 0.4f : 0.2f, i == 0 ? 0.6f : 0.3f, 0.7f);
                bodyPart.Add<MeshRenderer>();
                var body = bodyPart.Add<Rigidbody>();
                // Each part starts kinematic, so gravity and collisions do not move it on its own.
                body.isKinematic = true;
                bodyPart.Add<ActorHitbox>().Set("region", regions[i].Item1).Set("health", health);
                bodies[i] = body;
                if (i == 0) continue;
                // partId runs from 1 for the head to 5 for the right leg, and only the head (i ==
                // 1) is fatal. Each part yields only to a blade-tagged tool and drops the
                // severed-limb prefab.
                parts[i - 1] = bodyPart.Add<DismembermentPart>().Set("partId", (ushort)i).Set("region", regions[i].Item1)
                    .Set("fatal", i == 1).Set("sourceBodies", new[] { body }).Set("sourceColliders", new Collider[] { box })
                    .Set("acceptedToolTags", new List<ItemTag> { blade }).Set("detachedPrefab", limb.GetComponent<DetachedBodyPart>());
            }
            // The torso body serves both as the ragdoll's pelvis and as the drag handle's body.
            var ragdoll = go.Add<NetworkRagdoll>().Set("pelvis", bodies[0].transform).Set("bodies", bodies);
            var handle = go.Add<RagdollHandle>().Set("ragdoll", ragdoll).Set("body", bodies[0]);
            var dismemberment = go.Add<NetworkDismemberment>().Set("parts", parts).Set("health", health).Set("dragHandle", handle);
            // This is set only now because the dismemberment needed the handle before it could be
            // created.
            handle.Set("dismemberment", dismemberment);
            health.Set("ragdoll", ragdoll).Set("dismemberment", dismemberment);
            // Eye and ear share one transform at 1.7, the head hitbox's height. The scream is
            // emitted from the same point.
            var eye = Go("Eye", go.transform).transform;
            eye.localPosition = new Vector3(0, 1.7f, 0);
            var sensor = go.Add<PerceptionSensor>().Set("eye", eye).Set("ear", eye);
            var knowledge = go.Add<GuestKnowledge>().Set("catalog", InnDarkData.Catalog()).Set("sensor", sensor).Set("brain", brain);
            var scream = go.Add<PerceptionStimulus>().Set("type", InnDarkData.Scream).Set("origin", eye);
            go.Add<PainStimulusEmitter>().Set("stimulus", scream).Set("health", health).Set("dismemberment", dismemberment)
                .Set("restraint", go.Add<ActorRestraint>());
            go.Add<ActorRestraintTarget>();
            // The bonds as they show: a rope at the left wrist and the left ankle, the plunger in the mouth.
            RestraintPresentation.Anchor Bond(RestraintFlags flag, int region) => new RestraintPresentation.Anchor
                { region = regions[region].Item1, flag = flag, animated = bodies[region].transform, physical = bodies[region].transform };
            // The indices pick from regions: 2 is LeftArm, 4 is LeftLeg and 1 is Head. Each anchor
            // uses that part's body for both its animated and its physical transform.
            go.Add<RestraintPresentation>().Set("anchors", new[] { Bond(RestraintFlags.Hands, 2), Bond(RestraintFlags.Feet, 4), Bond(RestraintFlags.Silenced, 1) })
                .Set("plungerVisual", EngineHost.ComposePrefab(() => Go("Plunger Visual")));
            go.Add<GuestVocalAudio>();
            var waking = go.Add<GuestWaking>().Set("guest", guest).Set("knowledge", knowledge).Set("sensor", sensor)
                .Set("health", health).Set("scream", scream);
            go.Add<GuestPainVoice>().Set("dismemberment", dismemberment).Set("health", health).Set("waking", waking);
            go.Add<BloodSource>().Set("config", InnData.Cleaning()).Set("health", health).Set("dismemberment", dismemberment)
                .Set("ragdoll", ragdoll).Set("dragHandle", handle).Set("lightStainPrefab", Stain());
            // The stab uses the scream stimulus as its noise, so a stab is heard like a pained
            // cry.
            go.Add<SleeperStabInteraction>().Set("guest", guest).Set("health", health).Set("waking", waking).Set("noise", scream);
            // Above the service floor: investigating, then fleeing, then a sleeping draught's drowsiness, then a body that is down.
            var investigate = go.Add<GuestInvestigateState>().Set("knowledge", knowledge).Set("guest", guest).Set("priority", 1);
            var flee = go.Add<GuestFleeState>().Set("knowledge", knowledge).Set("guest", guest).Set("exitType", exitType).Set("priority", 2);
            // Copies the brain's non-public states array by reflection and appends the four new
            // states, with priorities 1 to 4, after the existing ones. The combined array is then
            // written back along with the sensor. The field name must match ActorBrain's, or
            // GetField returns null.
            var states = new List<ActorState>((ActorState[])typeof(ActorBrain).GetField("states", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(brain));
            states.Add(investigate);
            states.Add(flee);
            states.Add(go.Add<GuestDrowsyState>().Set("priority", 3));
            states.Add(go.Add<UnableState>().Set("priority", 4));
            brain.Set("sensor", sensor).Set("states", states.ToArray());
        }

        // A severed limb: a loose body part to carry, dispose of, or boil; seen lying about, it is evidence.
        PhysicalItem Limb() => EngineHost.ComposePrefab(() =>
        {
            var part = Item("Severed Limb", Vector3.zero, InnData.Item("Severed Limb"), new Vector3(0.15f, 0.5f, 0.15f));
            // The detached part's only body is the item's own Rigidbody.
            part.gameObject.Add<DetachedBodyPart>().Set("bodies", new[] { part.GetComponent<Rigidbody>() });
            // A limb off a bound body keeps its rope.
            part.gameObject.Add<RestraintPresentation>().Set("anchors", new[] { new RestraintPresentation.Anchor
                { flag = RestraintFlags.Hands | RestraintFlags.Feet, animated = part.transform, physical = part.transform } });
            part.gameObject.Add<Evidence>().Set("definition", InnDarkData.Body());
            return part.gameObject;
        }).GetComponent<PhysicalItem>();

        /// <summary>
        /// A blood stain prefab, 0.6 by 0.6 and 0.02 thick. It is cleanable as blood and carries
        /// blood evidence, and BloodSource uses it as its light stain.
        /// </summary>
        static GameObject Stain() => EngineHost.ComposePrefab(() =>
        {
            var go = Go("Blood Stain");
            go.Add<BoxCollider>().size = new Vector3(0.6f, 0.02f, 0.6f);
            go.Add<Cleanable>().Set("kind", CleanableKind.Blood);
            go.Add<Evidence>().Set("definition", InnDarkData.Blood());
            return go;
        });

        /// <summary>
        /// Bone prefab that the cauldron spawns at its spout.
        /// </summary>
        PhysicalItem BonePrefab() => EngineHost.ComposePrefab(() =>
        {
            var item = Item("Bone", Vector3.zero, InnData.Item("Bone"), new Vector3(0.05f, 0.3f, 0.05f));
            item.gameObject.Add<Bone>();
            return item.gameObject;
        }).GetComponent<PhysicalItem>();

        // The keeper's bare hands, the limb readout and the stab overlay, the footsteps the shoes quiet and the trespass.
        void DarkPlayer(GameObject go)
        {
            go.Add<InnUnarmedCombat>();
            // Footsteps use the footstep stimulus, which the movement emitter raises. Jumps and
            // emotes both use the generic noise type.
            var footsteps = go.Add<PerceptionStimulus>().Set("type", InnDarkData.Footstep);
            go.Add<MovementStimulusEmitter>().Set("stimulus", footsteps);
            go.Add<SilentShoesState>();
            var attention = go.Add<PlayerAttentionSource>().Set("motor", go.GetComponent<Player.PlayerMotor>())
                .Set("jumpType", InnDarkData.Noise).Set("emoteType", InnDarkData.Noise);
            // The network player is pointed at the attention source on the same object.
            go.GetComponent<Player.NetworkPlayer>().Set("attention", attention);
            // The trespass evidence starts with its synced active flag set to false.
            go.Add<Evidence>().Set("definition", InnDarkData.Trespass()).Set("active", new global::PurrNet.SyncVar<bool>(false));
            go.Add<PlayerTrespass>();
        }

        // The tool table by the notes: blades, a pistol, the victim tools, a potion of each kind, the glove and the shoes.
        void Tools()
        {
            int slot = 0;
            // Each call takes the next slot, 0.9 further along x from -4.5: axe -4.5, knife -3.6,
            // pistol -2.7, gag -1.8, sleep potion -0.9, then the potions in enum order, then the
            // glove and the shoes. The rope is placed by hand and never calls At, so it takes no
            // slot. Adding or reordering a call shifts every later item.
            Vector3 At() => new Vector3(-4.5f + slot++ * 0.9f, 0.45f, -6f);
            // The axe's edge goes in along its forward and lies along its handle; the knife is a point (both zero).
            var axe = Item("Axe", At(), InnData.Item("Axe", blade), new Vector3(0.1f, 0.8f, 0.1f))
                .Set("stabStrikeAxis", Vector3.forward).Set("stabAlongAxis", Vector3.up).gameObject;
            // The axe hits for 40 and can also sever limbs. The knife only hits, for 25.
            axe.Add<MeleeInteraction>().Set("damage", 40f);
            axe.Add<SeveringToolInteraction>();
            axe.Add<EmbeddedWeapon>();
            var knife = Item("Knife", At(), InnData.Item("Knife", blade), new Vector3(0.05f, 0.3f, 0.05f)).gameObject;
            knife.Add<MeleeInteraction>().Set("damage", 25f);
            knife.Add<EmbeddedWeapon>();
            Item("Pistol", At(), InnData.Item("Pistol"), new Vector3(0.05f, 0.15f, 0.25f)).gameObject.Add<FirearmInteraction>();
            // The rope lies by the counter, within reach of where the second keeper comes in.
            foreach (var (name, effect) in new[] { ("Rope", VictimToolEffect.Bind), ("Gag", VictimToolEffect.Silence), ("Sleep Potion", VictimToolEffect.DeepSleep) })
                Item(name, name == "Rope" ? new Vector3(1.2f, 0.1f, 1.25f) : At(), InnData.Item(name), new Vector3(0.2f, 0.1f, 0.2f)).gameObject
                    .Add<VictimToolInteraction>().Set("effect", effect);
            // One potion for each PotionEffect value, named after the value plus " Potion". Adding
            // an enum value adds a potion and uses up one more slot.
            foreach (PotionEffect effect in System.Enum.GetValues(typeof(PotionEffect)))
            {
                var potion = Item(effect + " Potion", At(), InnData.Item(effect + " Potion"), new Vector3(0.1f, 0.2f, 0.1f));
                potion.gameObject.Add<ThrownPotion>().Set("item", potion).Set("effect", effect);
            }
            Item("Boxing Glove", At(), InnData.Item("Boxing Glove"), new Vector3(0.15f, 0.15f, 0.2f)).gameObject.Add<BoxingGloveInteraction>();
            Item("Silent Shoes", At(), InnData.Item("Silent Shoes"), new Vector3(0.2f, 0.1f, 0.3f)).gameObject.Add<SilentShoesInteraction>();
            // A wall at x -6, past the table's first slot on the same z, whose own collider
            // receives embedded weapons.
            var wall = Go("Tool Wall");
            wall.transform.position = new Vector3(-6, 1.5f, -6);
            wall.Add<BoxCollider>().size = new Vector3(0.2f, 3, 3);
            wall.Add<WeaponEmbeddingSurface>().Set("receivers", new Collider[] { wall.GetComponent<BoxCollider>() });

            // The limb health readout on the HUD, a bar with its fill.
            var limbs = Ui("Limb Health", hud);
            limbs.Add<LimbHealthView>().Set("bar", (RectTransform)Ui("Bar", limbs.transform).transform)
                .Set("fill", Ui("Fill", limbs.transform).Add<Image>());
            var stab = Ui("Stab Overlay", hud);
            var root = Ui("Root", stab.transform, false);
            // Every stab widget hangs under root, so the view can show or hide them as one.
            stab.Add<StabOverlayView>().Set("root", root).Set("timeFill", Ui("Time", root.transform).Add<Image>())
                .Set("lifeBar", (RectTransform)Ui("Life", root.transform).transform).Set("lifeFill", Ui("Life Fill", root.transform).Add<Image>())
                .Set("lifeTrail", Ui("Life Trail", root.transform).Add<Image>()).Set("hint", Ui("Hint", root.transform).Add<CanvasGroup>())
                .Set("titleLabel", Text(root.transform, "Stab Title")).Set("timeLabel", Text(root.transform, "Stab Time"));
        }

        // The front door guests flee through, where the royal guards gather if one gets away.
        void Witnesses()
        {
            // The boundary volume at the front door, z 13, is 4 wide, 3 high and 2 deep.
            var door = Go("Inn Boundary");
            door.transform.position = new Vector3(0, 1.5f, 13);
            var boundary = door.Add<InnBoundary>().Set("size", new Vector3(4, 3, 2));
            var points = new Transform[3];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = Go("Guard Point " + i).transform;
                // Three guard points at x -2, 0 and 2, set 3 units inside the door at z 10.
                points[i].position = new Vector3(-2 + i * 2, 0, 10);
            }
            // The siege is built before the escape because the escape is handed it.
            var siege = Go("Royal Guard Siege").Add<RoyalGuardSiege>().Set("run", run).Set("guardPrefab", Guard()).Set("guardPoints", points);
            var escape = Go("Escape Zone").transform;
            // The escape zone is one unit beyond the door's center.
            escape.position = new Vector3(0, 0, 14);
            // Finds the same GuestDirector that the guest prefab was read from.
            Go("Witness Escape").Add<WitnessEscape>().Set("run", run).Set("boundary", boundary).Set("escapeZone", escape)
                .Set("director", Object.FindFirstObjectByType<GuestDirector>()).Set("siege", siege);
        }

        static GameObject Guard() => EngineHost.ComposePrefab(() =>
        {
            var go = Go("Royal Guard");
            go.Add<BoxCollider>().size = new Vector3(0.6f, 1.9f, 0.6f);
            // The PurrNet NetworkIdentity makes each guard a networked object.
            go.Add<global::PurrNet.NetworkIdentity>();
            return go;
        });

        // The ditch for bodies and trash, the cauldron that boils parts into bones, and the portal that pays for bones.
        void Disposal()
        {
            var ditch = Go("Disposal Zone");
            ditch.transform.position = new Vector3(6, 0.5f, -8);
            // The collider is a trigger, so bodies and trash pass into it instead of resting on
            // it. Its size is set through a second lookup of the same collider.
            ditch.Add<BoxCollider>().isTrigger = true;
            ditch.GetComponent<BoxCollider>().size = new Vector3(2, 1, 2);
            ditch.Add<DisposalZone>().Set("acceptsBodies", true).Set("acceptsBodyParts", true);
            // Plain trash keeps the default disposal kind. The crate is marked as heavy trash.
            Item("Trash", new Vector3(5, 0.1f, -6), InnData.Item("Trash"), new Vector3(0.3f, 0.3f, 0.3f)).gameObject.Add<DisposalItem>();
            Item("Broken Crate", new Vector3(5.5f, 0.2f, -6), InnData.Item("Broken Crate"), new Vector3(0.5f, 0.5f, 0.5f)).gameObject
                .Add<DisposalItem>().Set("kind", DisposalKind.HeavyTrash);

            var pot = Go("Cauldron");
            pot.transform.position = new Vector3(3, 0.5f, -8);
            pot.Add<BoxCollider>().size = new Vector3(1, 1, 1);
            var spout = Go("Bone Spout", pot.transform).transform;
            // The spout sits at the cauldron's top front, where the bone prefab built earlier
            // appears.
            spout.localPosition = new Vector3(0, 1, 0.8f);
            pot.Add<Cauldron>().Set("bonePrefab", bone).Set("spawnPoint", spout).Set("label", Text(pot.transform, "Cauldron"));
            pot.Add<CauldronAddInteraction>();

            var portal = Go("Bone Portal");
            portal.transform.position = new Vector3(8, 1, -6);
            var output = Go("Purse Output", portal.transform).transform;
            output.localPosition = new Vector3(0, 0, 1);
            // Purses come out one unit in front of the portal. The portal's own transform serves
            // as its opening.
            portal.Add<BoneExchangePortal>().Set("pursePrefab", Purse()).Set("purseOutput", output).Set("run", run)
                .Set("opening", portal.transform).Set("offerLabel", Text(portal.transform, "Portal Offer"))
                .Set("progressLabel", Text(portal.transform, "Portal Progress"));
        }

        // Grandma's shop behind the turning wall: the rent, the deposit corner, the button on each side, the stock and the counter.
        void Shop()
        {
            var counter = Go("Rent");
            // The rent is a quota backed by an objective counter on the same object.
            var quota = counter.Add<QuotaRequirement>().Set("counter", counter.Add<ObjectiveCounter>());
            var shop = Go("Shop Trip");
            var trip = shop.Add<ShopTrip>().Set("run", run).Set("ledger", ledger).Set("quota", quota).Set("cycle", cycle);
            var pivot = Go("Shop Wall");
            pivot.transform.position = new Vector3(0, 0, -12);
            var panel = Go("Panel", pivot.transform);
            var face = panel.Add<BoxCollider>();
            face.center = new Vector3(0, 1.5f, 0);
            face.size = new Vector3(4, 3, 0.2f);
            // The panel is a child of the pivot, so turning the pivot carries the panel and both
            // buttons with it.
            var wall = pivot.Add<RotatingShopWall>().Set("panel", panel.transform).Set("rails", Go("Rails", pivot.transform));
            // Area decides from the name which trip field it fills, so these two names must stay
            // as written.
            Area("Deposit Area", new Vector3(0, 1.5f, -10), trip);
            var back = Area("Shop Area", new Vector3(0, 1.5f, -14), trip);
            // Only the shop-side area banks what is dropped into it.
            back.Set("bankOnDrop", true);
            // The bottle buttons ride the wall: the one facing the inn enters, and after the turn it faces the shop.
            ShopButton("Deposit Button", panel.transform, new Vector3(1.5f, 1.2f, 0.25f), trip, false, wall);
            // The buttons sit 0.25 to either side of the 0.2-thick panel, so each stands just
            // clear of one face.
            ShopButton("Return Button", panel.transform, new Vector3(1.5f, 1.2f, -0.25f), trip, true, wall);

            var box = Go("Selection Box");
            box.transform.position = new Vector3(-2, 1, -15);
            var drop = Go("Purchase Drop", box.transform).transform;
            var stock = new ShopMerchandise[2];
            for (int i = 0; i < stock.Length; i++)
            {
                var shelf = Go("Shelf " + i);
                shelf.transform.position = new Vector3(-3 + i * 2, 1, -17);
                // Shelf 0 holds the lantern for 20 coins and shelf 1 the cleaver for 30, from 20 +
                // i * 10.
                stock[i] = shelf.Add<ShopMerchandise>().Set("stockPrefab", i == 0 ? Product("Lantern") : Product("Cleaver"))
                    .Set("displayPoint", shelf.transform).Set("coinCost", 20 + i * 10);
            }
            // The selection box orders from the shop-side area and drops purchases at its own
            // child point.
            box.Add<ShopSelectionBox>().Set("area", back).Set("ledger", ledger).Set("trip", trip).Set("merchandise", stock)
                .Set("purchaseDropPoint", drop).Set("costLabel", Text(box.transform, "Order Cost"));
            var till = Go("Till");
            till.transform.position = new Vector3(1.5f, 1, -15.5f);
            till.Add<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            // The till sells a mop head for a flat 10 coins.
            till.Add<ShopPurchaseInteraction>().Set("ledger", ledger).Set("trip", trip).Set("product", Product("Mop Head")).Set("coinCost", 10);
            var section = Go("Delivery Section");
            section.transform.position = new Vector3(0, 1, -16);
            section.Add<BoxCollider>().size = new Vector3(1, 1, 1);
            section.Add<ShopDeliverySection>().Set("ledger", ledger);
            Go("Shop Arrival").Add<ShopArrival>().transform.position = new Vector3(0, 0, -14);

            var card = (RectTransform)Ui("Shop Counter", hud).transform;
            card.gameObject.Add<ShopCounterView>().Set("panel", card).Set("captionLabel", Text(card, "Counter Caption"))
                .Set("firstName", Text(card, "First Name")).Set("firstValue", Text(card, "First Value"))
                .Set("secondName", Text(card, "Second Name")).Set("secondValue", Text(card, "Second Value"))
                .Set("noteLabel", Text(card, "Counter Note")).Set("barBack", (RectTransform)Ui("Bar", card).transform)
                .Set("barFill", Ui("Bar Fill", card).Add<Image>());
        }

        ShopDepartureArea Area(string name, Vector3 at, ShopTrip trip)
        {
            var go = Go(name);
            go.transform.position = at;
            var area = go.Add<ShopDepartureArea>().Set("size", new Vector3(4, 4, 3)).Set("ledger", ledger)
                .Set("totalLabel", Text(go.transform, name + " Total"));
            // Any name other than "Deposit Area" is stored as the trip's shopArea.
            trip.Set(name == "Deposit Area" ? "area" : "shopArea", area);
            return area;
        }

        static void ShopButton(string name, Transform panel, Vector3 at, ShopTrip trip, bool shopSide, RotatingShopWall wall)
        {
            var go = Go(name, panel);
            go.transform.localPosition = at;
            go.Add<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            // shopSide says which face of the turning wall the button serves.
            go.Add<ShopDoorButton>().Set("trip", trip).Set("shopSide", shopSide).Set("mountedWall", wall);
        }

        /// <summary>
        /// A plain item prefab, 0.2 by 0.3 by 0.2, named after the stock it stands for.
        /// </summary>
        static PhysicalItem Product(string name) => EngineHost.ComposePrefab(() =>
            Item(name, Vector3.zero, InnData.Item(name), new Vector3(0.2f, 0.3f, 0.2f)).gameObject).GetComponent<PhysicalItem>();

        // The run-end screen: the failure's authored title and body.
        void GameOver()
        {
            var screen = Ui("Game Over", hud);
            var panel = Ui("Panel", screen.transform, false);
            // The panel is created with the false flag under the screen, and the view gets the run
            // to read the failure from.
            screen.Add<DwarfInnGameOverView>().Set("run", run).Set("panel", panel)
                .Set("titleLabel", Text(panel.transform, "Game Over Title")).Set("bodyLabel", Text(panel.transform, "Game Over Body"));
        }
    }
}
