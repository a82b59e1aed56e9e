/*
 * A networked inn room whose occupancy state and assigned guest live in synced variables written
 * only on the server, plus static lookups over every spawned room. Each room adds itself to a
 * shared static list when spawned and removes itself when despawned. The static finders walk that
 * list in spawn order and return the first match. Assignment, release and moving keys between the
 * room's hook and a guest's carrier all return early off the server, so clients only read the
 * synced state. Cleanliness and bounds come from an optional cleanliness zone, with fallbacks when
 * none is set.
 */
using System.Collections.Generic;
using Actors;
using Gameplay;
using Physical;
using PurrNet;
using UnityEngine;

namespace DwarfInn
{
    [global::UnityEngine.Scripting.Preserve]
    public sealed class InnRoom : NetworkBehaviour
    {
        [SerializeField] private string roomId = "101";
        [SerializeField] private RoomType roomType;
        [Tooltip("The lock this room's keys open. Assignment never " +
                 "consults it — it is here so a key can be matched back to " +
                 "the room it belongs to.")]
        [SerializeField] private ItemTag keyTag;
        [SerializeField] private Door door;
        [Tooltip("Where a guest sleeps, and where the service state sends " +
                 "them.")]
        [SerializeField] private PointOfInterest bed;
        [Tooltip("Pose on top of the mattress. The guest returns to the bed " +
                 "point before walking away.")]
        [SerializeField] private Transform sleepAnchor;
        [SerializeField] private Transform sittingAnchor;
        [Tooltip("The nail inside the room where its guest leaves the " +
                 "issued key overnight.")]
        [SerializeField] private ItemSocket keyHook;
        [SerializeField] private RoomCleanlinessZone cleanliness;

        /// <summary>
        /// Held as a byte for syncing and cast back to RoomState by State; a new room starts
        /// Available.
        /// </summary>
        [SerializeField] private SyncVar<byte> state = new SyncVar<byte>((byte)RoomState.Available);
        [SerializeField] private SyncVar<NetworkIdentity> assignedGuest =
            new SyncVar<NetworkIdentity>(null);
        /// <summary>
        /// Set only by ServerTryAssign and handed to the cleanliness zone when a review is judged;
        /// it is not synced, so it reflects the assignment only where that ran.
        /// </summary>
        private bool cleanAtCheckIn;

        /// <summary>
        /// An empty or whitespace id falls back to the GameObject name, so DisplayName and Accent
        /// still get a key.
        /// </summary>
        public string RoomId => string.IsNullOrWhiteSpace(roomId) ? name : roomId;
        public string DisplayName => ColorName(RoomId);
        public Color Accent => RoomAccent(RoomId);

        /// <summary>
        /// The four numbered ids map to colour words, e.g. "102" gives "Red"; any other id, such as
        /// "201", is returned unchanged.
        /// </summary>
        public static string ColorName(string id)
        {
            return id switch
            {
                "101" => "Blue",
                "102" => "Red",
                "103" => "Yellow",
                "104" => "Green",
                _ => id
            };
        }

        /// <summary>
        /// Uses the same id table as ColorName; unknown ids get white.
        /// </summary>
        public static Color RoomAccent(string id)
        {
            return id switch
            {
                "101" => new Color(0.16f, 0.48f, 0.9f),
                "102" => new Color(0.85f, 0.19f, 0.16f),
                "103" => new Color(0.95f, 0.72f, 0.13f),
                "104" => new Color(0.2f, 0.65f, 0.32f),
                _ => Color.white
            };
        }
        public RoomType Type => roomType;
        public ItemTag KeyTag => keyTag;
        public Door Door => door;
        public PointOfInterest Bed => bed;
        /// <summary>
        /// Without a cleanliness zone this is a zero-size box at the room's position, which
        /// contains only that point.
        /// </summary>
        public Bounds RoomBounds => cleanliness ? cleanliness.WorldBounds : new Bounds(transform.position, Vector3.zero);
        public Transform SleepAnchor => sleepAnchor;
        /// <summary>
        /// Falls back from the sitting anchor to the bed's transform, then to null when neither is
        /// set.
        /// </summary>
        public Transform SittingAnchor => sittingAnchor ? sittingAnchor : bed ? bed.transform : null;
        public ItemSocket KeyHook => keyHook;
        public RoomCleanlinessZone CleanlinessZone => cleanliness;
        public RoomState State => (RoomState)state.value;
        public GuestActor AssignedGuest
        {
            get
            {
                // Looks up the GuestActor on the synced identity at every read, and gives null
                // while no guest is assigned.
                return assignedGuest.value ? assignedGuest.value.GetComponent<GuestActor>() : null;
            }
        }
        public bool IsAvailable => State == RoomState.Available;
        public bool IsCleanForReviewBy(GuestActor guest)
        {
            // A room with no cleanliness zone passes every review.
            return cleanliness == null || cleanliness.IsCleanFor(guest, cleanAtCheckIn);
        }
        /// <summary>
        /// With no zone the room counts as fully clean, 1.
        /// </summary>
        public float Cleanliness => cleanliness ? RoomCleanlinessZone.Cleanliness(cleanliness.Mess) : 1f;

        /// <summary>
        /// This list is shared by every room, and spawn order decides which room the finders return
        /// first.
        /// </summary>
        private static readonly List<InnRoom> All = new List<InnRoom>();
        public static IReadOnlyList<InnRoom> Rooms => All;

        protected override void OnSpawned()
        {
            // The Contains check keeps a room from being listed twice.
            if (!All.Contains(this)) All.Add(this);
        }

        protected override void OnDespawned()
        {
            All.Remove(this);
            base.OnDespawned();
        }

        public bool ServerTryAssign(GuestActor guest)
        {
            // Refuses on clients, for a null guest, or when the room is not Available.
            if (!isServer || guest == null || !IsAvailable) return false;
            // A guest whose definition names a wanted room type only gets rooms of that type; no
            // definition or no wanted type accepts any room.
            if (guest.Definition != null && guest.Definition.WantedRoom
                && guest.Definition.WantedRoom != roomType)
            {
                return false;
            }
            assignedGuest.value = guest.GetComponent<NetworkIdentity>();
            state.value = (byte)RoomState.Occupied;
            // Snapshots cleanliness at check-in; a room with no zone counts as clean.
            cleanAtCheckIn = cleanliness == null || cleanliness.IsClean;
            return true;
        }

        /// <summary>
        /// cleanAtCheckIn is left as it is until the next assignment overwrites it.
        /// </summary>
        public void ServerRelease()
        {
            if (!isServer) return;
            assignedGuest.value = null;
            state.value = (byte)RoomState.Available;
        }

        /// <summary>
        /// Compares against each room's single keyTag by equality and returns the first hit.
        /// </summary>
        public static InnRoom FindByKey(ItemTag tag)
        {
            if (tag == null) return null;
            for (int i = 0; i < All.Count; i++)
                if (All[i] && All[i].keyTag == tag) return All[i];
            return null;
        }

        /// <summary>
        /// The room whose lock an issued item opens. Matched on the item's
        /// tags, so copies of a key all resolve.
        /// </summary>
        public static InnRoom FindByKeyItem(PhysicalItem item)
        {
            if (!item || !item.Definition) return null;
            for (int i = 0; i < All.Count; i++)
            {
                InnRoom room = All[i];
                // Rooms without a key tag are skipped rather than matched.
                if (room && room.keyTag && item.Definition.HasTag(room.keyTag)) return room;
            }
            return null;
        }

        /// <summary>
        /// Only rooms with a cleanliness zone can contain a point; where zones overlap, the earlier
        /// spawned room wins.
        /// </summary>
        public static InnRoom FindContaining(Vector3 position)
        {
            for (int i = 0; i < All.Count; i++)
            {
                InnRoom room = All[i];
                if (room && room.cleanliness != null
                    && room.cleanliness.WorldBounds.Contains(position))
                {
                    return room;
                }
            }
            return null;
        }

        public static InnRoom FindFirstAvailable(RoomType wanted)
        {
            for (int i = 0; i < All.Count; i++)
            {
                InnRoom room = All[i];
                // An unset wanted type matches any available room.
                if (room && room.IsAvailable && (!wanted || room.roomType == wanted)) return room;
            }
            return null;
        }

        /// <summary>
        /// Hangs a key on this room's hook.
        /// </summary>
        public bool ServerHangGuestKey(PhysicalItem key)
        {
            // A key already on the hook reports success without being moved.
            if (!isServer || key == null || keyHook == null || !keyHook.Accepts(key)) return false;
            if (key.Socket == keyHook) return true;
            return ServerMoveKey(key, keyHook, false);
        }

        /// <summary>
        /// Hands a key to a guest's carrier. A key that is not on the hook
        /// must lie in the world within reach and in clear sight.
        /// </summary>
        public bool ServerGiveKeyToGuest(PhysicalItem key, ItemSocket guestCarrier)
        {
            if (!isServer || key == null || guestCarrier == null || !guestCarrier.Accepts(key))
            {
                return false;
            }
            if (key.Socket == guestCarrier) return true;
            // Keys taken from the hook are handed over with no further check; any other key must
            // be Free, within 2.5 units of the carrier, and in clear sight.
            if (key.Socket != keyHook)
            {
                if (key.State != PhysicalItemState.Free
                    || Vector3.Distance(key.transform.position, guestCarrier.transform.position)
                       > 2.5f)
                {
                    return false;
                }

                Vector3 from = guestCarrier.transform.position;
                Vector3 to = key.transform.position - from;
                GuestActor holder = guestCarrier.GetComponentInParent<GuestActor>();
                Transform holderRoot = holder ? holder.transform : guestCarrier.transform;
                // Casts from the carrier to the key on all layers, ignoring triggers. Hits on the
                // guest's own hierarchy, or on the carrier when it has no GuestActor parent, are
                // skipped, as are hits on the key. Any other hit blocks the handoff.
                RaycastHit[] hits = Physics.RaycastAll(
                    from, to.normalized, to.magnitude, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i].transform.IsChildOf(holderRoot)
                        || hits[i].transform.GetComponentInParent<PhysicalItem>() == key)
                    {
                        continue;
                    }
                    return false;
                }
            }
            return ServerMoveKey(key, guestCarrier, false);
        }

        /// <summary>
        /// Frees the key from its current socket, places it in the target, then sets the target's
        /// lock to lockTarget; both callers here pass false.
        /// </summary>
        private static bool ServerMoveKey(PhysicalItem key, ItemSocket target,
                                          bool lockTarget)
        {
            // A key that is held or dragged cannot be moved, and an occupied target is
            // refused.
            if (key == null || target == null || target.Occupant
                || !target.Accepts(key)
                || key.State is PhysicalItemState.Carried
                    or PhysicalItemState.CoCarried or PhysicalItemState.Dragged)
            {
                return false;
            }
            ItemSocket source = key.Socket;
            if (source)
            {
                source.SetLocked(false);
                source.ServerRelease(key);
                key.ServerUnsocket();
            }
            // The target is unlocked before placing. If the place fails, the target stays unlocked
            // and the key has already left its source.
            target.SetLocked(false);
            if (!target.ServerPlace(key)) return false;
            target.SetLocked(lockTarget);
            return true;
        }

        /// <summary>
        /// A room can be assigned only while it is available and the guest
        /// has no room yet.
        /// </summary>
        public static bool CanAssign(RoomState state, bool hasGuestAlready)
        {
            // Example: Available with no guest gives true; Occupied gives false whatever the flag
            // says.
            return state == RoomState.Available && !hasGuestAlready;
        }
    }
}
