/*
 * Sends a stain's placement from the server to clients in one synced value. Initialize records the
 * decal depth and world pose from the raycast hit. When the collider belongs to a door, it also
 * records a pose relative to the hit transform. Apply sets the pose and every child
 * DecalProjector's depth on spawn and on each change, then resolves an anchor by name path under
 * the door. LateUpdate flushes the value once the object is fully spawned, and keeps door stains
 * attached every frame.
 */
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DwarfInn
{
    /// <summary>
    /// Fits a stain's decal depth to the surface it landed on, and keeps a stain that landed on a door
    /// attached to it as the door moves.
    /// </summary>
    [DefaultExecutionOrder(15000)]
    public sealed class BloodStainPlacement : NetworkBehaviour
    {
        /// <summary>
        /// Ready is false in the default value, so Apply ignores state that was never initialised.
        /// A null Receiver marks a stain that stays put.
        /// </summary>
        public struct Placement : IPurrEquatable<Placement>
        {
            public bool Ready;
            public float Depth;
            public Vector3 WorldPosition;
            public Quaternion WorldRotation;
            public NetworkIdentity Receiver;
            public string Path;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;

            public bool PurrEquals(Placement other)
                => other.Ready == Ready
                   && other.Depth == Depth
                   && other.WorldPosition == WorldPosition
                   && PurrEquality<Quaternion>.Equals(other.WorldRotation, WorldRotation)
                   && PurrEquality<NetworkIdentity>.Equals(other.Receiver, Receiver)
                   && other.Path == Path
                   && other.LocalPosition == LocalPosition
                   && PurrEquality<Quaternion>.Equals(other.LocalRotation, LocalRotation);
        }

        [SerializeField] SyncVar<Placement> placement = new();
        DecalProjector[] projectors;
        Transform anchor;
        bool sendPlacement;

        public void Initialize(RaycastHit hit)
        {
            var state = new Placement
            {
                Ready = true,
                Depth = StainSurface.ProjectionDepth(hit.collider, hit.normal),
                WorldPosition = transform.position,
                WorldRotation = transform.rotation
            };

            var door = hit.collider.GetComponentInParent<Gameplay.Door>();
            var saloon = hit.collider.GetComponentInParent<SaloonDoor>();
            // A Door takes precedence over a SaloonDoor when both are found.
            NetworkIdentity receiver = door ? (NetworkIdentity)door : saloon;
            if (receiver)
            {
                state.Receiver = receiver;
                // Path holds the names from the receiver down to the hit transform. It is empty
                // when the hit transform is the receiver itself.
                state.Path = RelativePath(hit.transform, receiver.transform);
                state.LocalPosition = hit.transform.InverseTransformPoint(transform.position);
                state.LocalRotation = Quaternion.Inverse(hit.transform.rotation) * transform.rotation;
            }

            placement.value = state;
            sendPlacement = true;
            Apply(state);
        }

        protected override void OnSpawned()
        {
            placement.onChanged += Apply;
            Apply(placement.value);
        }

        protected override void OnDespawned()
        {
            placement.onChanged -= Apply;
            base.OnDespawned();
        }

        void Apply(Placement state)
        {
            if (!state.Ready) return;

            transform.SetPositionAndRotation(state.WorldPosition, state.WorldRotation);
            projectors ??= GetComponentsInChildren<DecalProjector>(true);
            foreach (var projector in projectors)
            {
                var size = projector.size;
                size.z = state.Depth;
                projector.size = size;
                // A pivot z of zero centres the projection box on the stain, so it reaches Depth/2
                // to each side of the surface.
                projector.pivot = new(projector.pivot.x, projector.pivot.y, 0f);
            }

            anchor = state.Receiver
                ? string.IsNullOrEmpty(state.Path) ? state.Receiver.transform : state.Receiver.transform.Find(state.Path)
                : null;
        }

        void LateUpdate()
        {
            // The value set by Initialize is flushed in the first LateUpdate after the object is
            // fully spawned, and only once.
            if (isServer && isFullySpawned && sendPlacement)
            {
                placement.FlushImmediately();
                sendPlacement = false;
            }

            var state = placement.value;
            if (!state.Ready || !state.Receiver) return;
            // If the anchor was not found on an earlier Apply, resolution is retried every frame
            // until it succeeds.
            if (!anchor) Apply(state);
            if (anchor) transform.SetPositionAndRotation(anchor.TransformPoint(state.LocalPosition),
                anchor.rotation * state.LocalRotation);
        }

        /// <summary>
        /// Walks up from child, prepending each name. A hit on Hinge under Door/Panel/Hinge, with
        /// Door as root, gives Panel/Hinge. A child outside root yields its full path.
        /// </summary>
        static string RelativePath(Transform child, Transform root)
        {
            string path = "";
            for (; child && child != root; child = child.parent)
                path = string.IsNullOrEmpty(path) ? child.name : child.name + "/" + path;
            return path;
        }
    }
}
