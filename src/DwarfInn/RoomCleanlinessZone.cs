/*
 * Measures the dirt inside a box tied to a room, scaled by the transform's world scale. IsCleanFor
 * walks the active Cleanable and DisposalItem lists and returns false on the first dirty item or
 * spill inside the box that CountsAgainstReview does not excuse. MessIn sums weighted mess over
 * the same two lists for any Bounds, and Cleanliness turns that sum into a score between 0 and 1.
 * TryFindSection returns the room's zone when the point lies in a room that has one; otherwise it
 * returns the smallest-volume InnArea that contains the point. The other static helpers are plain
 * rules for review outcomes and for spotting a finished clean-up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    public sealed class RoomCleanlinessZone : MonoBehaviour
    {
        [SerializeField] Vector3 size = new(6f, 4f, 6f);
        [SerializeField] Vector3 center;

        /// <summary>
        /// Passing null and false makes every dirty item inside the box count, because
        /// guestsOwnDirt is then false and CountsAgainstReview returns true.
        /// </summary>
        public bool IsClean => IsCleanFor(null, false);

        public bool IsCleanFor(GuestActor guest, bool cleanAtCheckIn)
        {
            Bounds bounds = WorldBounds;
            foreach (Cleanable cleanable in Cleanable.Active)
            {
                // Destroyed entries, clean items and items outside the box are skipped;
                // containment is tested only at the item's pivot position.
                if (!cleanable || !cleanable.IsDirty || !bounds.Contains(cleanable.transform.position)) continue;
                // With a null guest, `guest && ...` is false, so the source comparison matters
                // only when a guest is given.
                if (CountsAgainstReview(guest && cleanable.Source == guest, cleanAtCheckIn)) return false;
            }
            foreach (DisposalItem spill in DisposalItem.Active)
            {
                // Disposal items have no dirty flag, so any spill inside the box counts.
                if (!spill || !bounds.Contains(spill.transform.position)) continue;
                if (CountsAgainstReview(guest && spill.Source == guest, cleanAtCheckIn)) return false;
            }
            return true;
        }

        public float Mess => MessIn(WorldBounds);

        public static float MessIn(Bounds bounds)
        {
            float mess = 0f;
            foreach (Cleanable cleanable in Cleanable.Active)
            {
                // Uses the same containment test as IsCleanFor, but adds up weighted mess instead
                // of stopping at the first hit.
                if (cleanable && cleanable.IsDirty && bounds.Contains(cleanable.transform.position))
                    mess += MessOf(cleanable.Kind, cleanable.Dirt);
            }
            foreach (DisposalItem spill in DisposalItem.Active)
            {
                if (spill && bounds.Contains(spill.transform.position)) mess += MessOf(spill.Kind);
            }
            return mess;
        }

        /// <summary>
        /// Dirt is clamped to 0..1 and blood weighs 1.5 times as much; blood at dirt 0.8 gives 1.2,
        /// and any kind at dirt 2 gives 1.
        /// </summary>
        public static float MessOf(CleanableKind kind, float dirt) =>
            Mathf.Clamp01(dirt) * (kind == CleanableKind.Blood ? 1.5f : 1f);
        /// <summary>
        /// Heavy trash counts as 2 and every other disposal kind as 1.
        /// </summary>
        public static float MessOf(DisposalKind kind) => kind == DisposalKind.HeavyTrash ? 2f : 1f;
        /// <summary>
        /// Mess 0 gives 1, mess 2 gives 1/1.3 ≈ 0.77 and mess 10 gives 0.4; negative mess is
        /// treated as 0, so the result stays in (0, 1].
        /// </summary>
        public static float Cleanliness(float mess) =>
            1f / (1f + 0.15f * Mathf.Max(0f, mess));

        /// A room area, or the innermost thematic area around an outside point.
        public static bool TryFindSection(Vector3 position, out Bounds bounds)
        {
            InnRoom room = InnRoom.FindContaining(position);
            if (room && room.CleanlinessZone)
            {
                bounds = room.CleanlinessZone.WorldBounds;
                return true;
            }
            IReadOnlyList<InnArea> areas = InnArea.Active;
            bool found = false;
            float smallest = float.PositiveInfinity;
            bounds = default;
            for (int i = 0; i < areas.Count; i++)
            {
                InnArea area = areas[i];
                if (!area) continue;
                Bounds candidate = area.WorldBounds;
                if (!candidate.Contains(position)) continue;
                float volume = candidate.size.x * candidate.size.y * candidate.size.z;
                // Only a strictly smaller volume replaces the current pick, so when volumes are
                // equal the area listed first is kept.
                if (volume >= smallest) continue;
                smallest = volume;
                bounds = candidate;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// The 0.0001 threshold treats float leftovers as zero, and mess must have been present
        /// before, so a room that was already clean does not count as a perfect clean.
        /// </summary>
        public static bool ReachedPerfectClean(float messBefore, float messAfter) =>
            messBefore > 0.0001f && messAfter <= 0.0001f;

        /// <summary>
        /// Only dirt the guest left themselves, in a room that was clean at their check-in, is
        /// excused.
        /// </summary>
        public static bool CountsAgainstReview(bool guestsOwnDirt, bool cleanAtCheckIn) =>
            !(guestsOwnDirt && cleanAtCheckIn);

        public Bounds WorldBounds
        {
            get
            {
                // center is in local space. size is scaled by the absolute lossy scale, so a
                // mirrored transform cannot give negative extents. Bounds is axis-aligned, so the
                // object's rotation is ignored.
                return new Bounds(transform.TransformPoint(center),
                    Vector3.Scale(size, Abs(transform.lossyScale)));
            }
        }

        /// <summary>
        /// A traumatized guest gives a negative review even when the room is clean.
        /// </summary>
        public static bool ReviewIsPositive(bool roomClean, bool traumatized) =>
            roomClean && !traumatized;

        static Vector3 Abs(Vector3 value) => new(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
    }
}
