using System;
using System.Collections.Generic;
using PurrNet;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Pool;

namespace DwarfInn
{
    /// <summary>Marks a collider as one a stain can sit on, even when it is a
    /// trigger or sits on a moving body.</summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class StainReceiver : MonoBehaviour { }

    public static class StainSurface
    {
        public const string LayerName = "Stain";

        private static RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// -2 means the layer has not been looked up yet; -1 is the result when the layer does not
        /// exist.
        /// </summary>
        private static int stainLayer = -2;
        private static readonly Dictionary<Collider, Classification> classifications = new Dictionary<Collider, Classification>();

        private struct Classification
        {
            public Transform Parent;
            public Transform Owner;
            public bool Barrier;
        }

        /// <summary>
        /// Clears the cached classifications and the layer lookup on startup.
        /// The classifications are also cleared whenever a scene unloads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            classifications.Clear();
            stainLayer = -2;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= ClearScene;
            // Removing before adding keeps exactly one handler when this runs more than once, as
            // with domain reload turned off.
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += ClearScene;
        }

        private static void ClearScene(UnityEngine.SceneManagement.Scene scene)
        {
            classifications.Clear();
        }

        /// <summary>The Stain layer, or -1 if the project does not have one.</summary>
        public static int Layer
        {
            get
            {
                if (stainLayer == -2)
                {
                    stainLayer = LayerMask.NameToLayer(LayerName);
                }
                return stainLayer;
            }
        }

        /// <summary>Removes the stain layer from a mask when there is one to remove.</summary>
        public static int WithoutStains(int mask)
        {
            // For layer 9 this clears bit 512 from the mask.
            return Layer < 0 ? mask : mask & ~(1 << Layer);
        }

        /// <summary>Where a decal belongs: the surface it would land on, whose
        /// colliders have to be able to carry paint.</summary>
        public static bool TryFind(
            Vector3 origin,
            Vector3 direction,
            float distance,
            Transform ignore,
            out RaycastHit surface)
        {
            if (!TryBarrier(origin, direction, distance, ignore, true, out surface))
            {
                return false;
            }
            // The ray may stop on a barrier that cannot carry paint, and then nothing is placed
            // rather than looking further along.
            return CanReceive(surface.collider);
        }

        /// <summary>
        /// Whether a collider blocks a stain's line. Solid scenery and props
        /// block it. Bodies, players, cleanables, items, character controllers
        /// and the stain layer do not, and items that belong to a door do.
        /// Triggers only count as stain receivers, and only when asked.
        /// </summary>
        public static bool IsBarrier(Collider collider, Transform ignore = null, bool receivers = false)
        {
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
            {
                return false;
            }
            var part = collider.transform;
            if (ignore && (part == ignore || part.IsChildOf(ignore)))
            {
                return false;
            }

            if (collider.isTrigger)
            {
                // A trigger blocks only when it carries a StainReceiver and receivers were asked
                // for.
                return receivers && collider.GetComponent<StainReceiver>();
            }

            if (collider is CharacterController || collider.gameObject.layer == Layer)
            {
                return false;
            }

            // A cached result is trusted only while the collider keeps the same parent and is
            // still under the owner it was classified with, so a reparented collider is classified
            // again.
            if (Application.isPlaying
                && classifications.TryGetValue(collider, out var cached)
                && cached.Parent == part.parent
                && (!cached.Owner || part.IsChildOf(cached.Owner)))
            {
                return cached.Barrier;
            }

            // Bodies, players and cleanables never block.
            Component owner = collider.GetComponentInParent<Physical.NetworkHealth>();
            if (!owner) owner = collider.GetComponentInParent<Physical.DetachedBodyPart>();
            if (!owner) owner = collider.GetComponentInParent<Player.NetworkPlayer>();
            if (!owner) owner = collider.GetComponentInParent<Cleanable>();

            // Items do not block either, unless they are part of a door;
            // everything else does.
            bool barrier = !owner;
            if (!owner)
            {
                owner = collider.GetComponentInParent<Physical.PhysicalItem>();
                // An item that sits under a Door still blocks.
                barrier = !owner
                    || collider.GetComponentInParent<Gameplay.Door>();
            }

            // Outside play mode results are never cached, since the cache is only cleared by
            // play-mode events.
            if (Application.isPlaying)
            {
                classifications[collider] = new Classification
                {
                    Parent = part.parent,
                    Owner = owner ? owner.transform : null,
                    Barrier = barrier
                };
            }
            return barrier;
        }

        /// <summary>Whether a stain can sit on this collider at all: static or
        /// kinematic bodies, doors, and anything explicitly opted in.</summary>
        public static bool CanReceive(Collider collider)
        {
            return collider
                && (collider.GetComponent<StainReceiver>()
                    // Static or kinematic
                    || !collider.attachedRigidbody
                    || collider.attachedRigidbody.isKinematic
                    // Doors
                    || collider.GetComponentInParent<Gameplay.Door>()
                    || collider.GetComponentInParent<SaloonDoor>());
        }

        /// <summary>Whether there is a clear line between these two points.
        /// The line stops just short of the target, so the surface the target
        /// sits on does not block it.</summary>
        public static bool HasCoverage(Vector3 origin, Vector3 target, Transform ignore = null)
        {
            var delta = target - origin;
            // Points closer than a millimetre count as covered; the 0.008 margin keeps the
            // target's own surface from blocking.
            return delta.sqrMagnitude < 1e-6f
                || !TryBarrier(origin, delta, Mathf.Max(0f, delta.magnitude - 0.008f), ignore, false, out _);
        }

        /// <summary>The nearest barrier along a segment. The segment is cast
        /// from both ends, so colliders that the ray starts inside still count.
        /// The hit normal always faces back against the direction.</summary>
        public static bool TryBarrier(
            Vector3 origin,
            Vector3 direction,
            float distance,
            Transform ignore,
            bool receivers,
            out RaycastHit surface)
        {
            surface = default;
            // A zero direction or non-positive distance finds nothing rather than normalising a
            // zero vector.
            if (direction.sqrMagnitude < 1e-6f || distance <= 0f)
            {
                return false;
            }
            direction.Normalize();
            float best = float.PositiveInfinity;
            bool found = false;
            // The second pass casts back from the far end, catching colliders that the first ray
            // starts inside and so does not report.
            for (int pass = 0; pass < 2; pass++)
            {
                int count = Physics.RaycastNonAlloc(
                    pass == 0 ? origin : origin + direction * distance,
                    pass == 0 ? direction : -direction,
                    Hits,
                    distance,
                    WithoutStains(Physics.AllLayers),
                    QueryTriggerInteraction.Collide);
                // A full buffer may have dropped hits, so it doubles and casts again until the
                // results fit; the larger buffer is kept for later calls.
                while (count == Hits.Length)
                {
                    System.Array.Resize(ref Hits, Hits.Length * 2);
                    count = Physics.RaycastNonAlloc(
                        pass == 0 ? origin : origin + direction * distance,
                        pass == 0 ? direction : -direction,
                        Hits,
                        distance,
                        WithoutStains(Physics.AllLayers),
                        QueryTriggerInteraction.Collide);
                }
                for (int i = 0; i < count; i++)
                {
                    var hit = Hits[i];
                    // Second-pass distances are measured from the far end, so they are turned back
                    // into distances from the origin before comparing.
                    float mapped = pass == 0 ? hit.distance : distance - hit.distance;
                    if (mapped >= best || !IsBarrier(hit.collider, ignore, receivers))
                    {
                        continue;
                    }
                    hit.distance = mapped;
                    if (Vector3.Dot(hit.normal, direction) > 0f)
                    {
                        hit.normal = -hit.normal;
                    }
                    best = mapped;
                    surface = hit;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>How deep a decal projects into a collider along a normal:
        /// the collider's thickness along it, scaled and clamped.</summary>
        public static float ProjectionDepth(Collider collider, Vector3 normal)
        {
            if (!collider)
            {
                return 0.08f;
            }

            // Exact for boxes; other colliders use their bounds.
            var bounds = collider.bounds;
            // For bounds 2×1×3 and normal (0,1,0) this gives 1, the height.
            float fallback = Vector3.Dot(bounds.size, new Vector3(
                Mathf.Abs(normal.x),
                Mathf.Abs(normal.y),
                Mathf.Abs(normal.z)));
            if (collider is BoxCollider box)
            {
                var localNormal = box.transform.InverseTransformVector(normal.normalized);
                fallback = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    // Near-zero local axes are skipped to avoid dividing by zero; the smallest
                    // size over component is the distance through the box.
                    if (Mathf.Abs(localNormal[axis]) > 0.0001f)
                    {
                        fallback = Mathf.Min(
                            fallback,
                            box.size[axis] / Mathf.Abs(localNormal[axis]));
                    }
                }
            }
            // With a 1-unit box face-on, 1 × 0.8 clamps to 0.12; a 2 mm sheet gives 0.0016, raised
            // to 0.004.
            return Mathf.Clamp(fallback * 0.8f, 0.004f, 0.12f);
        }

        /// <summary>Whether a projected drop may decorate what it hit. It may
        /// not land on its own source, a body, a player, or something that is
        /// moving.</summary>
        public static bool IsSurface(bool ownSource, bool body, bool player, bool moving)
        {
            return !ownSource && !body && !player && !moving;
        }

        /// <summary>Orientation for a decal on a surface: facing into it along
        /// the normal, rolled about that axis.</summary>
        public static Quaternion Rotation(Vector3 normal, float rollDegrees)
        {
            if (normal.sqrMagnitude < 1e-6f)
            {
                normal = Vector3.up;
            }
            normal.Normalize();
            // Near-vertical normals use forward as up, because LookRotation is undefined when the
            // view direction is parallel to up.
            var up = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) > 0.98f
                ? Vector3.forward
                : Vector3.up;
            return Quaternion.LookRotation(-normal, up) * Quaternion.Euler(0f, 0f, rollDegrees);
        }
    }
}
