using System.Collections.Generic;
using UnityEngine;

namespace DwarfInn
{
    /// <summary>
    ///     A box in the inn where unattended time turns into mess. Only guests count.
    /// </summary>
    public sealed class MessArea : MonoBehaviour
    {
        [SerializeField] private MessAreaKind kind = MessAreaKind.Lobby;

        [Tooltip("The room this area belongs to; only that room's guest dirties it. Leave empty for the lobby.")]
        [SerializeField] private InnRoom room;

        [SerializeField] private Vector3 size = new Vector3(6f, 3f, 6f);
        [SerializeField] private Vector3 center;

        [Tooltip("How fast time spent here turns into mess, relative to a guest's own room.")]
        [SerializeField, Range(0f, 1f)] private float rate = 1f;

        private static readonly List<MessArea> Live = new List<MessArea>();
        private readonly List<DirtSpawnPoint> spots = new List<DirtSpawnPoint>();

        public MessAreaKind Kind => kind;
        public InnRoom Room => room;
        public float Rate => rate;
        public static IReadOnlyList<MessArea> Active => Live;

        public Bounds WorldBounds
        {
            get
            {
                // Absolute scale keeps the box size positive under mirrored transforms. Rotation
                // is ignored: the bounds stay axis-aligned in world space.
                var scale = transform.lossyScale;

                return new Bounds(transform.TransformPoint(center),
                    Vector3.Scale(size, new Vector3(
                        Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
            }
        }

        /// <summary>
        ///     The dirt spawn points that belong to this area.
        /// </summary>
        public IReadOnlyList<DirtSpawnPoint> Spots
        {
            get
            {
                // Recollects when empty, in case Spots is read before OnEnable ran. An area with
                // no spots rescans on every read.
                if (spots.Count == 0)
                {
                    CollectSpots();
                }

                return spots;
            }
        }

        private void OnEnable()
        {
            if (!Live.Contains(this))
            {
                Live.Add(this);
            }

            CollectSpots();
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        private void CollectSpots()
        {
            spots.Clear();

            // Only those directly under this area, so one nested inside another is not claimed
            // by both and double-counted when the outer one is checked.

            foreach (var found in GetComponentsInChildren<DirtSpawnPoint>(true))
            {
                // The includeInactive search finds the nearest MessArea ancestor, even an inactive
                // one.
                if (found.GetComponentInParent<MessArea>(true) == this)
                {
                    spots.Add(found);
                }
            }
        }

        /// <summary>
        ///     The most specific counting area <paramref name="guest" /> is standing in, or null.
        /// </summary>
        public static MessArea Find(GuestActor guest)
        {
            if (!guest)
            {
                return null;
            }

            var position = guest.transform.position;
            MessArea best = null;

            for (var i = 0; i < Live.Count; i++)
            {
                var area = Live[i];

                if (!area || !area.WorldBounds.Contains(position))
                {
                    continue;
                }

                // A lobby area has no room, so it is never the guest's room.
                var isGuestsRoom = area.room && guest.Room == area.room;

                if (!Counts(area.kind, isGuestsRoom, guest.Stage))
                {
                    continue;
                }

                // The first match wins ties between areas of equal kind.
                if (!best || MoreSpecific(area.kind, best.kind))
                {
                    best = area;
                }
            }

            return best;
        }

        /// <summary>Whether unattended time in this area should count.</summary>
        public static bool Counts(MessAreaKind kind, bool isGuestsRoom, GuestStage stage)
        {
            if (stage == GuestStage.Gone)
            {
                return false;
            }

            // The lobby counts for any guest who is still present. A room counts only for its own
            // guest, and only while that guest is staying or sleeping.
            return kind == MessAreaKind.Lobby
                || (isGuestsRoom && stage is GuestStage.Staying or GuestStage.Sleeping);
        }

        /// <summary>
        ///     Whether <paramref name="candidate" /> is the more specific of two areas a guest is
        ///     standing in. The lobby contains every room, so where both overlap the specific one
        ///     wins; otherwise a guest in their room would count for the lobby as well.
        /// </summary>
        public static bool MoreSpecific(MessAreaKind candidate, MessAreaKind current)
        {
            // Relies on the declaration order of MessAreaKind; reordering it changes which area
            // wins.
            return candidate < current; // The enum runs from most specific to least.
        }

        // A spot that already holds something is skipped rather than stacked.

        public bool ServerTrySpawnDirt(Cleanable floorPrefab, Cleanable wallPrefab,
            GuestActor source)
        {
            // Without a network manager nothing can be spawned, so this returns false before
            // touching spots.
            if (!global::PurrNet.NetworkManager.main)
            {
                return false;
            }

            var points = Spots;
            if (points.Count == 0)
            {
                return false;
            }

            // A random start followed by a wrap-around walk tries each spot exactly once. For
            // example, with 4 spots and start 2 the order is 2, 3, 0, 1.
            var start = Random.Range(0, points.Count);

            for (var step = 0; step < points.Count; step++)
            {
                var point = points[(start + step) % points.Count];
                // A missing prefab for that surface type skips the spot instead of failing the
                // whole call.
                var prefab = point && point.Surface == CleanSurface.Wall ? wallPrefab : floorPrefab;

                if (!point || !prefab || IsOccupied(point.transform.position))
                {
                    continue;
                }

                var anchor = point.transform;
                var position = anchor.position;
                var rotation = anchor.rotation;

                // Project the marker onto the surface it faces and align the decal with that
                // surface's normal.

                if (StainSurface.TryFind(anchor.position - anchor.forward * 0.3f,
                        anchor.forward, 0.6f, null, out var surface))
                {
                    position = surface.point;
                    rotation = StainSurface.Rotation(surface.normal, anchor.eulerAngles.y);
                }

                // Occupancy is checked again because projecting onto the surface can move the
                // position onto an existing stain.
                if (IsOccupied(position))
                {
                    continue;
                }

                var dirt = global::PurrNet.UnityProxy.Instantiate(
                    prefab, position, rotation);
                dirt.ServerSetSource(source);
                global::PurrNet.NetworkManager.main.Spawn(dirt.gameObject);

                return true;
            }

            return false;
        }

        public bool ServerTrySpawnTrash(DisposalItem prefab, GuestActor source)
        {
            if (!prefab || !global::PurrNet.NetworkManager.main)
            {
                return false;
            }

            var points = Spots;
            if (points.Count == 0)
            {
                return false;
            }

            var start = Random.Range(0, points.Count);

            for (var step = 0; step < points.Count; step++)
            {
                var point = points[(start + step) % points.Count];

                // Trash only goes on floor spots; wall spots are always skipped.
                if (!point || point.Surface != CleanSurface.Floor
                    || IsOccupied(point.transform.position))
                {
                    continue;
                }

                // Raised 0.3 and given a random yaw, so the item drops onto the floor instead of
                // starting inside it.
                var trash = global::PurrNet.UnityProxy.Instantiate(prefab,
                    point.transform.position + Vector3.up * 0.3f,
                    Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                trash.ServerSetSource(source);
                global::PurrNet.NetworkManager.main.Spawn(trash.gameObject);

                return true;
            }

            return false;
        }

        private static bool IsOccupied(Vector3 position)
        {
            foreach (var cleanable in Cleanable.Active)
            {
                // Only dirty cleanables block a spot. A cleaned stain within 0.35 leaves the spot
                // free.
                if (cleanable && cleanable.IsDirty
                    && (cleanable.transform.position - position).sqrMagnitude < 0.35f * 0.35f)
                {
                    return true;
                }
            }

            foreach (var item in DisposalItem.Active)
            {
                if (!item)
                {
                    continue;
                }

                var delta = item.transform.position - position;

                // Trash blocks a vertical cylinder of radius 0.5 and half-height 1, so an item
                // stacked above or below a spot still counts.
                if (Mathf.Abs(delta.y) < 1f
                    && new Vector2(delta.x, delta.z).sqrMagnitude < 0.5f * 0.5f)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
