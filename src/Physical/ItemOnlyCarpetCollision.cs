using System.Collections.Generic;
using Player;
using UnityEngine;

namespace Physical
{
    [RequireComponent(typeof(BoxCollider))]
    public sealed class ItemOnlyCarpetCollision : MonoBehaviour
    {
        // Pair modification is read on the physics worker thread for continuous collisions,
        // so the decision must never follow the live registry. Mutations rebuild this
        // immutable snapshot once on the main thread, and contact events take one reference.

        private readonly List<Collider> playerShapes = new();
        private static readonly HashSet<EntityId> carpets = new();
        private static readonly Dictionary<PhysicalItem, EntityId[]> items = new();
        /// <summary>
        /// The field is volatile, so the physics thread reading it always sees a fully built
        /// snapshot. Each Publish replaces the whole object rather than changing sets inside it.
        /// </summary>
        private static volatile Snapshot snapshot = new(new HashSet<EntityId>(), new HashSet<EntityId>());
        private BoxCollider surface;

        private sealed class Snapshot
        {
            public readonly HashSet<EntityId> Carpets;
            public readonly HashSet<EntityId> Items;

            public Snapshot(HashSet<EntityId> carpetIds, HashSet<EntityId> itemIds)
            {
                Carpets = carpetIds;
                Items = itemIds;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            // Unsubscribing first keeps domain reloads from stacking duplicate handlers on the
            // static events.
            Physics.ContactModifyEvent -= ModifyContacts;
            Physics.ContactModifyEventCCD -= ModifyContacts;
            carpets.Clear();
            items.Clear();
            Publish();
            Physics.ContactModifyEvent += ModifyContacts;
            Physics.ContactModifyEventCCD += ModifyContacts;
        }

        // Registration is the seam for item interaction against a rug. Character
        // colliders are excluded unconditionally, so a player never trips on one.
        public static void RegisterItem(PhysicalItem item)
        {
            // Anything under a player is never registered, so the player's colliders cannot become part of the allow-list.
            if (!item || item.GetComponentInParent<NetworkPlayer>(true))
            {
                return;
            }

            // Only colliders whose nearest item is this one are registered, so a nested item keeps its own entry.
            Collider[] colliders = item.GetComponentsInChildren<Collider>(true);
            var owned = new List<EntityId>(colliders.Length);
            foreach (Collider shape in colliders)
            {
                // The nearest PhysicalItem above the collider must be this item. This excludes
                // colliders that belong to an item nested inside it.
                if (shape && shape.GetComponentInParent<PhysicalItem>(true) == item)
                {
                    owned.Add(shape.GetEntityId());
                }
            }
            // Registering the same item again replaces its earlier collider list instead of adding
            // to it.
            items[item] = owned.ToArray();
            Publish();
        }

        public static void UnregisterItem(PhysicalItem item)
        {
            items.Remove(item);
            Publish();
        }

        private static void Publish()
        {
            var ids = new HashSet<EntityId>();
            foreach (EntityId[] shapes in items.Values)
            {
                foreach (EntityId id in shapes)
                {
                    ids.Add(id);
                }
            }
            // The carpet set is copied, because the live set keeps changing on the main thread
            // while the old snapshot may still be read.
            snapshot = new Snapshot(new HashSet<EntityId>(carpets), ids);
        }

        // Only item colliders may touch the rug; a rug contact with anything else is ignored.
        // Pairs without a rug keep their default outcome.
        public static bool AllowsContact(EntityId a, EntityId b)
        {
            Snapshot current = snapshot;
            // A pair is refused only when one side is a rug and the other is not a registered item
            // collider. Two rugs touching are also refused.
            return (!current.Carpets.Contains(a) || current.Items.Contains(b)) && (!current.Carpets.Contains(b) || current.Items.Contains(a));
        }

        private static void ModifyContacts(PhysicsScene scene, Unity.Collections.NativeArray<ModifiableContactPair> pairs)
        {
            foreach (ModifiableContactPair pair in pairs)
            {
                if (!AllowsContact(pair.colliderEntityId, pair.otherColliderEntityId))
                {
                    for (int contact = 0; contact < pair.contactCount; contact++)
                    {
                        pair.IgnoreContact(contact);
                    }
                }
            }
        }

        private void OnEnable()
        {
            surface = GetComponent<BoxCollider>();
            // Contact modification runs only for colliders marked as modifiable, so without this
            // flag ModifyContacts never sees rug pairs.
            surface.hasModifiableContacts = true;
            carpets.Add(surface.GetEntityId());
            Publish();
            NetworkPlayer.LivePlayersChanged += RefreshPlayers;
            RefreshPlayers();
        }

        private void OnDisable()
        {
            NetworkPlayer.LivePlayersChanged -= RefreshPlayers;
            if (surface)
            {
                carpets.Remove(surface.GetEntityId());
            }
            Publish();
        }

        // Rug sleeping and item sleeping do not own this pairwise state, so the relation is reasserted for every fixed update rather than only at transitions.
        private void FixedUpdate() => IgnorePlayers();

        // Player colliders are runtime objects, so discovery is refreshed by transition and maintenance rather than by a frame scan.
        private void RefreshPlayers()
        {
            playerShapes.Clear();
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
            {
                if (player)
                {
                    // The true argument includes inactive colliders, so shapes that are enabled
                    // later are already on the list.
                    playerShapes.AddRange(player.GetComponentsInChildren<Collider>(true));
                }
            }
            IgnorePlayers();
        }

        private void IgnorePlayers()
        {
            if (!surface)
            {
                return;
            }
            foreach (Collider playerShape in playerShapes)
            {
                // Disabled player shapes are skipped here and picked up on a later fixed update
                // once they are enabled.
                if (playerShape && playerShape.enabled && !Physics.GetIgnoreCollision(surface, playerShape))
                {
                    Physics.IgnoreCollision(surface, playerShape, true);
                }
            }
        }
    }
}
