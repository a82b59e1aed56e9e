using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Actors
{
    /// <summary>
    /// Describes what <i>kind</i> of place a point of interest is (a bar counter, a table,
    /// a bedstead, a fire), without dictating how a consumer picks one.
    /// </summary>
    [CreateAssetMenu(menuName = "Project S/Actors/Point Of Interest Type")]
    public sealed class PointOfInterestType : ScriptableObject { }

    /// <summary>
    /// Server-authoritative reservation/occupancy bookkeeping for one placed point of interest.
    /// It owns capacity, a pose, and reservation/occupancy, and nothing about what an Inn is.
    /// Slot poses are ordinary transforms. Counts are replicated so client presentation can read
    /// them without touching server-only dictionaries; actor membership itself stays server-only.
    /// </summary>
    [Preserve]
    public sealed class PointOfInterest : NetworkBehaviour
    {
        [SerializeField] PointOfInterestType type;
        [SerializeField] PointOfInterestPose pose;
        [SerializeField] Transform[] slots;
        [SerializeField] SyncVar<int> reservationCount = new(0);
        [SerializeField] SyncVar<int> occupancyCount = new(0);

        // Every instance spawned on the server registers itself here, so runtime consumers
        // (Wanderer) can find what exists without scene-named lookups or hand-wired lists.
        static readonly List<PointOfInterest> all = new();

        readonly Dictionary<BasicActor, int> reservations = new();
        readonly HashSet<BasicActor> occupants = new();

        public PointOfInterestType Type => type;
        public PointOfInterestPose Pose => pose;
        /// <summary>
        /// With no slots the point itself is one slot. It uses the point's own transform, and slot
        /// index 0 is the only index handed out.
        /// </summary>
        public int Capacity => slots is { Length: > 0 } ? slots.Length : 1;
        public int ReservationCount => reservationCount.value;
        public int OccupancyCount => occupancyCount.value;
        /// <summary>
        /// Availability counts reservations, not occupancy, so a reserved but empty place is
        /// already taken.
        /// </summary>
        public bool IsAvailable => ReservationCount < Capacity;

        protected override void OnSpawned()
        {
            // Only server instances register, so lookups through the shared list find nothing on a
            // pure client.
            if (isServer && !all.Contains(this)) all.Add(this);
        }

        protected override void OnDespawned()
        {
            all.Remove(this);
            // Anyone still pointed at this place must not be left mid-walk towards a dead spawn.
            foreach (var actor in new List<BasicActor>(reservations.Keys)) actor?.ServerCancelTask();
            reservations.Clear();
            occupants.Clear();
            UpdateCounts();
        }

        public bool TryReserve(BasicActor actor, out int slot)
        {
            slot = -1;
            if (!isServer || !actor) return false;
            // Reserving again is idempotent and returns the slot the actor already holds.
            if (reservations.TryGetValue(actor, out slot)) return true;

            // Slots are rebuilt from current reservations. Example: capacity 3 with slots 0 and 2
            // taken gives slot 1.
            var used = new bool[Capacity];
            foreach (var existing in reservations.Values) if (existing >= 0 && existing < used.Length) used[existing] = true;
            slot = FirstAvailableSlot(used);
            if (slot < 0) return false;
            reservations.Add(actor, slot);
            UpdateCounts();
            return true;
        }

        public bool TryOccupy(BasicActor actor)
        {
            if (!isServer || !actor || !reservations.ContainsKey(actor)) return false;
            // Occupying requires a prior reservation. The set ignores duplicates.
            occupants.Add(actor);
            UpdateCounts();
            return true;
        }

        public bool TryGetPose(BasicActor actor, out Pose worldPose)
        {
            worldPose = default;
            if (!actor || !reservations.TryGetValue(actor, out var slot)) return false;
            // The reserved slot index is always below Capacity, so it indexes slots directly.
            var slotTransform = slots is { Length: > 0 } ? slots[slot] : transform;
            if (!slotTransform) return false;
            worldPose = new Pose(slotTransform.position, slotTransform.rotation);
            return true;
        }

        public void Release(BasicActor actor)
        {
            if (!isServer || !actor) return;
            reservations.Remove(actor);
            occupants.Remove(actor);
            UpdateCounts();
        }

        public static PointOfInterest FindNearestAvailable(PointOfInterestType wanted, Vector3 position)
        {
            // Destroyed instances are pruned first, because the list is static and can outlive
            // scene objects.
            all.RemoveAll(poi => !poi);
            PointOfInterest best = null;
            var bestSqrDist = float.PositiveInfinity;
            foreach (var poi in all)
            {
                if (!poi || poi.type != wanted || !poi.IsAvailable) continue;
                var sqrDist = (poi.transform.position - position).sqrMagnitude;
                // Comparing squared distances avoids a square root. On a tie, the earlier entry in
                // the list wins.
                if (sqrDist >= bestSqrDist) continue;
                best = poi;
                bestSqrDist = sqrDist;
            }
            return best;
        }

        public static void GetAvailable(PointOfInterestType[] accepted, List<PointOfInterest> results)
        {
            results.Clear();
            all.RemoveAll(poi => !poi);
            foreach (var poi in all)
            {
                if (!poi || !poi.IsAvailable) continue;
                // A null or empty accepted array matches nothing, so the results stay empty.
                for (int i = 0; accepted != null && i < accepted.Length; i++)
                {
                    if (poi.type == accepted[i])
                    {
                        results.Add(poi);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 for null input or when every slot is used.
        /// </summary>
        public static int FirstAvailableSlot(bool[] used)
        {
            if (used == null) return -1;
            for (int i = 0; i < used.Length; i++) if (!used[i]) return i;
            return -1;
        }

        void UpdateCounts()
        {
            // Only the server writes the replicated counts. Clients just read them.
            if (!isServer) return;
            reservationCount.value = reservations.Count;
            occupancyCount.value = occupants.Count;
        }
    }
}
