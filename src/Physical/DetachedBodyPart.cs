using System;
using System.Collections.Generic;
using Actors;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    /// <summary>
    /// A severed limb: its own network object, spawned by NetworkDismemberment from the part's
    /// prefab. It starts from the pose and motion of the bodies it was cut from, flies off with
    /// the separation impulse, wears the body's clothing colour, and remembers whether it came
    /// from a player and which restraint held the body. A RagdollHandle on the same object
    /// makes it draggable; a PhysicalItem may make it carriable.
    /// </summary>
    [Preserve]
    public sealed class DetachedBodyPart : NetworkBehaviour
    {
        /// <summary>Objects of this limb that show another region, such as a hand on an arm.</summary>
        [Serializable]
        public struct RegionPiece
        {
            public DismembermentRegion region;
            public GameObject[] objects;
        }

        [Tooltip("The limb's bodies, in the same order as the source part's bodies.")]
        [SerializeField] private Rigidbody[] bodies;
        [SerializeField] private Renderer[] clothingRenderers;
        [Tooltip("Pieces hidden when their region was already gone from the body before this cut.")]
        [SerializeField] private RegionPiece[] regionPieces;
        [SerializeField] private SyncVar<Color> clothing = new(Color.white);
        [SerializeField] private SyncVar<byte> missingRegions = new(0);
        [SerializeField] private SyncVar<bool> playerPart = new(false);
        [SerializeField] private SyncVar<ActorRestraint> restraintSource = new();

        private MaterialPropertyBlock clothingBlock;
        private bool ownerPredictingDrag;

        public Rigidbody[] Bodies => bodies;
        /// <summary>Grabbable: spawned, with its first body present and active.</summary>
        public bool IsAvailable => isSpawned && bodies is { Length: > 0 } && bodies[0] && bodies[0].gameObject.activeInHierarchy;
        public bool IsPlayerPart => playerPart.value;
        public ActorRestraint RestraintSource => restraintSource.value;

        // The Server* calls run on the fresh copy before it is spawned, when isServer is not yet
        // known; the network manager's role decides then.
        private bool ServerSide => isSpawned ? isServer : !networkManager || networkManager.isServer;

        private void Awake()
        {
            clothing.onChanged += OnClothingChanged;
            missingRegions.onChanged += OnMissingRegionsChanged;
        }

        protected override void OnDestroy()
        {
            clothing.onChanged -= OnClothingChanged;
            missingRegions.onChanged -= OnMissingRegionsChanged;
            base.OnDestroy();
        }

        protected override void OnSpawned()
        {
            ApplyClothing();
            ApplyMissingRegions();
            // The server simulates the limb; a client shows the replicated pose until it predicts a drag.
            if (!isServer) SetBodiesKinematic(true);
        }

        /// <summary>
        /// Copies the pose and velocities of the source bodies (matched by index) onto this limb,
        /// then gives the whole limb one shared velocity change from the separation impulse.
        /// <paramref name="remaining"/> is the body's severed mask before this cut.
        /// </summary>
        public void ServerInitialize(IReadOnlyList<Rigidbody> sourceBodies, Vector3 separationImpulse, Color clothing,
            DismembermentRegion remaining)
        {
            if (!ServerSide || bodies == null) return;
            // Parents first: moving a parent body moves its children with it.
            var order = new List<int>();
            for (int i = 0; i < bodies.Length; i++) if (bodies[i]) order.Add(i);
            order.Sort((a, b) => Depth(bodies[a].transform).CompareTo(Depth(bodies[b].transform)));
            float totalMass = 0f;
            foreach (int i in order)
            {
                Rigidbody body = bodies[i];
                Rigidbody source = sourceBodies != null && i < sourceBodies.Count ? sourceBodies[i] : null;
                if (source)
                {
                    body.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                    body.linearVelocity = source.linearVelocity;
                    body.angularVelocity = source.angularVelocity;
                }
                body.isKinematic = false;
                totalMass += body.mass;
            }
            // One velocity change for the whole limb, so light and heavy pieces leave together.
            if (totalMass > 0f && separationImpulse != Vector3.zero)
                foreach (int i in order) bodies[i].AddForce(separationImpulse / totalMass, ForceMode.VelocityChange);
            this.clothing.value = clothing;
            missingRegions.value = (byte)remaining;
            ApplyClothing();
            ApplyMissingRegions();
        }

        public void ServerSetRestraintSource(ActorRestraint restraint)
        {
            if (ServerSide) restraintSource.value = restraint;
        }

        public void ServerSetPlayerPart(bool value)
        {
            if (ServerSide) playerPart.value = value;
        }

        /// <summary>A dragging client simulates the limb itself until the server ends the drag.</summary>
        public void SetOwnerDragPrediction(bool value)
        {
            if (isServer || ownerPredictingDrag == value) return;
            ownerPredictingDrag = value;
            SetBodiesKinematic(!value);
            if (bodies == null) return;
            foreach (Rigidbody body in bodies)
            {
                if (!body) continue;
                body.interpolation = value ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
                if (value) body.WakeUp();
            }
        }

        private void SetBodiesKinematic(bool value)
        {
            if (bodies == null) return;
            foreach (Rigidbody body in bodies) if (body) body.isKinematic = value;
        }

        private void ApplyClothing()
        {
            if (clothingRenderers == null) return;
            clothingBlock ??= new MaterialPropertyBlock();
            foreach (Renderer renderer in clothingRenderers)
            {
                if (!renderer) continue;
                renderer.GetPropertyBlock(clothingBlock);
                // Both names, so the tint lands whichever one the shader uses.
                clothingBlock.SetColor("_BaseColor", clothing.value);
                clothingBlock.SetColor("_Color", clothing.value);
                renderer.SetPropertyBlock(clothingBlock);
            }
        }

        private void ApplyMissingRegions()
        {
            if (regionPieces == null) return;
            var missing = (DismembermentRegion)missingRegions.value;
            foreach (RegionPiece piece in regionPieces)
            {
                if (piece.objects == null) continue;
                bool show = piece.region == DismembermentRegion.None || (missing & piece.region) == 0;
                foreach (GameObject target in piece.objects) if (target) target.SetActive(show);
            }
        }

        private static int Depth(Transform transform)
        {
            int depth = 0;
            for (Transform t = transform.parent; t; t = t.parent) depth++;
            return depth;
        }

        private void OnClothingChanged(Color _) => ApplyClothing();
        private void OnMissingRegionsChanged(byte _) => ApplyMissingRegions();
    }
}
