/*
 * Makes a weapon item stick into wood or into a character and follow whatever it is stuck in. The
 * server decides when a hit embeds: `ServerEmbedWood` handles embedding surfaces and `ServerEmbed`
 * handles actors and detached body parts. Either path writes a synced `AttachmentState` that names
 * an anchor and the item's pose relative to it. On every peer, `Follow` runs each fixed step, each
 * late update and after the latest update. It resolves that anchor, switches off network motion
 * syncing, holds the rigidbody kinematic, ignores collisions with the target and the players, and
 * snaps the item to the stored pose. A static set of live instances lets the server rescue weapons
 * from a disposed target and carry them across a dismemberment, which needs a capture call before
 * the split and a rebind call after it.
 */
using System;
using System.Collections.Generic;
using Actors;
using DwarfInn;
using Player;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    [RequireComponent(typeof(PhysicalItem))]
    [Preserve]
    public sealed class EmbeddedWeapon : NetworkBehaviour
    {
        /// <summary>
        /// Synced attachment record. Only server-side methods write it, and a default value means
        /// detached.
        /// </summary>
        [SerializeField] private SyncVar<AttachmentState> attachment = new(new AttachmentState());
        /// <summary>
        /// Extra distance pushed past the contact point along the inward direction, so the item
        /// sits inside the surface rather than on it.
        /// </summary>
        [SerializeField, Min(0f)] private float penetrationDepth = 0.010f;
        [SerializeField] private string woodImpactSound = "Weapons/WoodEmbed";
        /// <summary>
        /// Center and size of the blade box in the item's unscaled local space; any size component
        /// of zero or less turns off embedding entirely.
        /// </summary>
        [SerializeField] private Vector3 bladeRegionCenter;
        [SerializeField] private Vector3 bladeRegionSize;
        /// <summary>
        /// Local direction the cutting edge faces; a near-zero vector also turns off embedding.
        /// </summary>
        [SerializeField] private Vector3 bladeInwardAxis;
        [Tooltip("Optional authored starting attachment. Released permanently on the first pickup.")]
        [SerializeField] private Transform initialAnchor;
        /// <summary>
        /// Pose offsets relative to `initialAnchor`, applied once when the anchor's network
        /// identity has spawned.
        /// </summary>
        [SerializeField] private Vector3 initialLocalPosition;
        [SerializeField] private Quaternion initialLocalRotation = Quaternion.identity;
        /// <summary>
        /// Set in `OnSpawned` on the server only, and cleared once the initial bind happens, when
        /// no anchor is set, or on detach.
        /// </summary>
        private bool initialAttachmentPending;

        public bool IsAttached => attachment.value.Attached;
        public Vector3 BladeInwardAxis => bladeInwardAxis;
        public Vector3 BladeRegionCenter => bladeRegionCenter;
        public NetworkIdentity Target => attachment.value.Target;

        public Transform Anchor
        {
            // Resolves the anchor from the synced state. A target with an empty `BodyPath` yields
            // the target root, otherwise `Transform.Find` on that path; without a target the scene
            // anchor id is looked up, and null is returned when neither resolves.
            get
            {
                AttachmentState value = attachment.value;
                if (value.Target)
                    return string.IsNullOrEmpty(value.BodyPath)
                        ? value.Target.transform
                        : value.Target.transform.Find(value.BodyPath);

                WeaponEmbeddingSurface surface =
                    WeaponEmbeddingSurface.Resolve(value.SceneAnchorId);
                return surface ? surface.transform : null;
            }
        }

        /// <summary>
        /// The physics components cached in `Awake`; each may be missing and is null-checked
        /// wherever it is used.
        /// </summary>
        private Rigidbody body;
        private NetworkRigidbody networkBody;
        private NetworkTransform networkTransform;
        /// <summary>
        /// True while `Follow` has taken over physics; `RestorePhysics` uses it to undo the
        /// takeover exactly once.
        /// </summary>
        private bool applied;
        /// <summary>
        /// The enabled states seen at takeover, written back on release so a component that was
        /// already off stays off.
        /// </summary>
        private bool restoreNetworkBody;
        private bool restoreNetworkTransform;
        /// <summary>
        /// Colliders currently excluded from colliding with this item, kept so the exclusion can be
        /// reversed later.
        /// </summary>
        private readonly List<Collider> ignored = new();
        /// <summary>
        /// The target the `ignored` list was built for; when the target changes, the old exclusions
        /// are undone first.
        /// </summary>
        private NetworkIdentity collisionTarget;
        /// <summary>
        /// Every enabled or spawned instance, used by the static rescue and dismemberment helpers
        /// to find attached weapons.
        /// </summary>
        private static readonly HashSet<EmbeddedWeapon> live = new();

        internal bool BladeFirst(Vector3 point, Vector3 inward, Vector3 relativeVelocity)
        {
            // Converts the world contact into item-local space and the blade axis into world
            // space. The minimum speed comes from `MeleeInteraction` when present, otherwise 1.
            return IsBladeFirst(transform.InverseTransformPoint(point), bladeRegionCenter,
                bladeRegionSize, transform.TransformDirection(bladeInwardAxis), inward,
                relativeVelocity, GetComponent<MeleeInteraction>()
                    ? GetComponent<MeleeInteraction>().MinimumThrownImpactSpeed : 1f);
        }

        internal static bool IsBladeFirst(Vector3 point, Vector3 center, Vector3 size,
            Vector3 axis, Vector3 inward, Vector3 velocity, float minimumSpeed)
        {
            // Rejects degenerate regions, axes and directions, and any speed below the minimum;
            // the speed check compares squared values. For example, a minimum of 1 rejects a speed
            // of 0.9, since 0.81 < 1.
            if (size.x <= 0f || size.y <= 0f || size.z <= 0f || axis.sqrMagnitude < 1e-6f
                || inward.sqrMagnitude < 1e-6f || velocity.sqrMagnitude <
                minimumSpeed * minimumSpeed || velocity.sqrMagnitude < 1e-6f)
                return false;
            Vector3 delta = point - center;
            // Checks the local point against the blade box with a 0.02 margin on x, y and the +z
            // end but none on the -z end. Example: a size of (0.1, 0.02, 0.3) at the origin
            // accepts (0.05, 0, 0.1), because 0.05 ≤ 0.07 and 0.1 lies in [-0.15, 0.17].
            return Mathf.Abs(delta.x) <= size.x * 0.5f + 0.02f
                && Mathf.Abs(delta.y) <= size.y * 0.5f + 0.02f
                && delta.z >= -size.z * 0.5f && delta.z <= size.z * 0.5f + 0.02f
                // Scenery and blade markers both define +Z as the cutting edge.
                && Vector3.Dot(axis.normalized, inward.normalized) >= 0.4999999f
                // A soft spit may have a modest complementary velocity, but no grazing arc.
                && Vector3.Dot(velocity.normalized, inward.normalized) >= 0.2588189f;
        }

        internal bool ServerEmbedWood(Collider hit, Vector3 point, Vector3 inward,
            Vector3 velocity)
        {
            // Uses the item's current pose as the impact pose.
            return ServerEmbedWood(hit, point, inward, velocity, transform.position,
                transform.rotation);
        }

        internal bool ServerEmbedWood(Collider hit, Vector3 point, Vector3 inward,
            Vector3 velocity, Vector3 impactPosition, Quaternion impactRotation)
        {
            // Puts the world hit point into the impact pose's unscaled local frame: inverse
            // rotation first, then division by the lossy scale. For example, a 0.4 offset at a
            // scale of 2 becomes 0.2.
            Vector3 localPoint = Quaternion.Inverse(impactRotation) * (point - impactPosition);
            Vector3 scale = transform.lossyScale;
            localPoint = new Vector3(localPoint.x / scale.x, localPoint.y / scale.y,
                localPoint.z / scale.z);
            var melee = GetComponent<MeleeInteraction>();
            // Only the server embeds, only into an unattached item, and only on a blade-first hit
            // measured against the impact pose rather than the current one.
            if (!isServer || IsAttached || !IsBladeFirst(localPoint, bladeRegionCenter,
                bladeRegionSize, impactRotation * bladeInwardAxis, inward, velocity,
                melee ? melee.MinimumThrownImpactSpeed : 1f)) return false;
            WeaponEmbeddingSurface surface = WeaponEmbeddingSurface.For(hit);
            // `TryContact` supplies the surface contact point used as `target`; without a surface
            // or a contact, nothing happens.
            if (!surface || !surface.TryContact(point, inward, out Vector3 target)) return false;
            NetworkIdentity prop = surface.GetComponentInParent<NetworkIdentity>();
            // The attachment must be resolvable on every peer, either through a networked prop or
            // through a scene anchor id.
            if (!prop && string.IsNullOrEmpty(surface.SceneAnchorId)) return false;
            // The element's receiver is its body in the prop's own space; apply the
            // impact body's authored transform as well. The penetration is found from
            // the received swept impact, not from its (possibly longer) collider.
            Vector3 bladeCenterLocal = new Bounds(bladeRegionCenter, bladeRegionSize).ClosestPoint(localPoint);
            Vector3 bladeCenterWorld = impactPosition +
                impactRotation * Vector3.Scale(bladeCenterLocal, scale);
            PhysicalItem practiceItem = GetComponent<PhysicalItem>();
            // A practice projectile enters at the raw hit point instead of the surface contact
            // point.
            Vector3 entry = practiceItem && practiceItem.IsPracticeProjectile ? point : target;
            // World position that puts the blade point at entry plus depth. Example: impact at the
            // origin, blade point (0,0,0.2), entry (1,0,0), inward +x and depth 0.01 give
            // (1.01,0,-0.2), which places the blade point at (1.01,0,0).
            Vector3 solved = impactPosition + entry + inward.normalized * penetrationDepth
                - bladeCenterWorld;
            // A networked prop is referenced by identity plus a path to the surface; otherwise
            // only the scene anchor id is stored. The pose is kept relative to the surface
            // transform, which is the one `Anchor` resolves back to.
            attachment.value = new AttachmentState
            {
                Target = prop,
                BodyPath = prop ? RelativePath(prop.transform, surface.transform) : "",
                SceneAnchorId = prop ? "" : surface.SceneAnchorId,
                LocalPosition = surface.transform
                    .InverseTransformPoint(solved),
                LocalRotation = Quaternion.Inverse(surface.transform.rotation)
                    * impactRotation,
                Attached = true
            };
            // Takes over physics and snaps the item immediately instead of waiting for the next
            // update.
            Follow();
            // Plays the sound at the surface contact point on observers; `runLocally` plays it on
            // the server as well.
            WoodImpactObserversRpc(target);
            return true;
        }

        [ObserversRpc(runLocally: true)]
        private void WoodImpactObserversRpc(Vector3 point)
        {
            InnSounds.PlayAt(woodImpactSound, point, 1f, 0.025f, 1f);
        }

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            networkBody = GetComponent<NetworkRigidbody>();
            networkTransform = GetComponent<NetworkTransform>();
        }

        private void OnEnable()
        {
            // `OnSpawned` also adds the instance, but the set makes a second add harmless.
            live.Add(this);
            // A dead/respawned target changes its transform immediately after
            // physics settle. Correct the prop within the same frame.
            UnityLatestUpdate.onPostLatestUpdate += Follow;
        }

        private void OnDisable()
        {
            live.Remove(this);
            UnityLatestUpdate.onPostLatestUpdate -= Follow;
            // Any disable, including a despawn, gives physics back.
            RestorePhysics();
        }

        /// <summary>
        /// Running at three points in the frame keeps the item on its anchor for both the physics
        /// step and rendering.
        /// </summary>
        private void FixedUpdate() { Follow(); }
        private void LateUpdate() { Follow(); }

        private void Follow()
        {
            // Server-only initial binding. The item stays kinematic and `Follow` returns early on
            // each call until the anchor's network identity has spawned.
            if (initialAttachmentPending && isServer)
            {
                if (!initialAnchor)
                {
                    // A weapon without an enclosing weapon case must not spawn kinematic.
                    initialAttachmentPending = false;
                    if (body) body.isKinematic = false;
                }
                else
                {
                    NetworkIdentity initialTarget =
                        initialAnchor.GetComponentInParent<NetworkIdentity>();
                    if (body) body.isKinematic = true;
                    if (!initialTarget || !initialTarget.isSpawned) return;
                    initialAttachmentPending = false;
                    Bind(initialTarget, initialAnchor,
                        initialAnchor.TransformPoint(initialLocalPosition),
                        initialAnchor.rotation * initialLocalRotation);
                }
            }
            // Cheap every frame, since `RestorePhysics` returns at once unless a takeover is
            // active.
            if (!attachment.value.Attached) { RestorePhysics(); return; }
            Transform anchor = Anchor;
            // A missing or inactive anchor ends the attachment on the server; clients keep waiting
            // for the synced detach.
            if (!anchor || !anchor.gameObject.activeInHierarchy)
            {
                if (isServer) ServerDetach();
                return;
            }
            // Recorded once per takeover, so later frames never overwrite the saved enabled states
            // with the disabled ones.
            if (!applied)
            {
                applied = true;
                restoreNetworkBody = networkBody && networkBody.enabled;
                restoreNetworkTransform = networkTransform && networkTransform.enabled;
                if (networkBody) networkBody.enabled = false;
                if (networkTransform) networkTransform.enabled = false;
            }
            // Keep the separate PhysicalItem body kinematic too. A session discovered
            // mid-animation must not revive a captive spit as a live rigid body.
            if (body)
            {
                // Velocities are cleared only while the body is still dynamic, before it is
                // switched to kinematic.
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.isKinematic = true;
            }
            RefreshIgnoredCollisions();
            Vector3 position = anchor.TransformPoint(attachment.value.LocalPosition);
            Quaternion rotation = anchor.rotation * attachment.value.LocalRotation;
            transform.SetPositionAndRotation(position, rotation);
            // Writes the pose to the rigidbody too, so the physics step sees the same placement as
            // the transform.
            if (body) { body.position = position; body.rotation = rotation; }
        }

        /// <summary>
        /// Server-only wound receiver entry point. Accepts only a contact on an
        /// actor or a detached body part that carries a network identity.
        /// </summary>
        internal bool ServerEmbed(Rigidbody hitBody, Transform hitTransform,
            Vector3 point, Vector3 direction)
        {
            // Players are never embedded into, and neither is any hit with no transform.
            if (!isServer || !hitTransform || NetworkHealth.IsPlayerTarget(hitTransform))
                return false;

            BasicActor actor = hitTransform.GetComponentInParent<BasicActor>();
            DetachedBodyPart detached =
                hitTransform.GetComponentInParent<DetachedBodyPart>();
            if (!actor && !detached) return false;
            // The root identity comes from the actor, or from the detached part when there is no
            // actor.
            NetworkIdentity root = actor
                ? actor.GetComponent<NetworkIdentity>()
                : detached.GetComponent<NetworkIdentity>();
            // Defaults to the hit rigidbody's transform and the raw contact point.
            Transform target = hitBody ? hitBody.transform : hitTransform;
            Vector3 surface = point;
            // The err against wedging part-spanning blades is selecting a wounded
            // body part even when a neighboring kinematic part is nearer the
            // generic point. Only the part engaged by this point's own surface
            // qualifies; never choose a spatially closest but unattached part.
            NetworkRagdoll ragdoll = actor
                ? actor.GetComponent<NetworkRagdoll>() : null;
            bool searchedRagdoll = false;
            if (ragdoll && ragdoll.Bodies != null)
            {
                // The ragdoll search runs only when the hit body is not one of the ragdoll's own
                // bodies. In that case it picks the active body whose collider, its own or else
                // the first one in its children, has the surface point nearest the contact.
                bool engagedKnownBody = hitBody
                    && System.Array.IndexOf(ragdoll.Bodies, hitBody) >= 0;
                if (!engagedKnownBody)
                {
                    float best = float.PositiveInfinity;
                    foreach (Rigidbody candidate in ragdoll.Bodies)
                    {
                        if (!candidate || !candidate.gameObject.activeInHierarchy) continue;
                        Collider authoredCollider = candidate.GetComponent<Collider>();
                        if (!authoredCollider)
                            authoredCollider = candidate
                                .GetComponentInChildren<Collider>();
                        if (!authoredCollider) continue;
                        Vector3 candidateSurface = SurfacePoint(authoredCollider, point, direction);
                        float distance = (candidateSurface - point).sqrMagnitude;
                        // Only a strictly smaller distance replaces the current best, so the
                        // earlier body wins a tie.
                        if (distance >= best) continue;
                        // Keep the child transform inside the same ragdoll
                        // generation that queried the surface.
                        best = distance;
                        target = candidate.transform;
                        surface = candidateSurface;
                    }
                    searchedRagdoll = true;
                }
            }
            // Without a ragdoll search, the contact is refined only when the hit transform's own
            // collider belongs to the hit body.
            if (!searchedRagdoll && hitBody)
            {
                // Only an attached candidate's own surface vertex can authorize
                // an arbitrary body even when the character has no ragdoll.
                Collider exact = hitTransform.GetComponent<Collider>();
                if (exact && exact.attachedRigidbody == hitBody)
                    surface = SurfacePoint(exact, point, direction);
            }
            // The chosen anchor must be the root or one of its descendants; this also rejects a
            // root with no network identity.
            if (!root || (!target.IsChildOf(root.transform)
                && target != root.transform)) return false;

            var item = GetComponent<PhysicalItem>();
            Transform bladeTip = item && item.Visual
                ? item.Visual.Find("Blade Tip") : null;
            // Embedding needs a visual child named "Blade Tip"; without one the hit is rejected.
            if (!bladeTip) return false;

            // Impact validation used real collider geometry; for a blade-first
            // hit apply a deterministic depth beyond that target surface. The
            // body, collider, and this element's authored visual offset are all
            // replica state. Only the solved shared impact point is serialized.
            Vector3 solved = surface + direction.normalized * penetrationDepth;
            // Moves the item so its blade tip lands on the solved point while keeping its
            // rotation. Example: item at (0,1,0), tip at (0,1,0.3) and solved (0,1,0.5) give the
            // position (0,1,0.2).
            Vector3 position = transform.position + solved - bladeTip.position;
            transform.position = position;
            Bind(root, target, position, transform.rotation);
            return true;
        }

        private static Vector3 SurfacePoint(Collider collider, Vector3 point, Vector3 direction)
        {
            // Generic raycasts can miss a contact point exactly on a body's convex
            // surface. Project that inside first, then find the first geometry of
            // that collider along the same directed path.
            Vector3 projected = collider.ClosestPoint(point);
            // `ClosestPoint` returns the point itself when it is on or inside the collider. A
            // projection that moved more than 0.001 is used as is, as it also is when there is no
            // direction.
            if ((projected - point).sqrMagnitude > 1e-6f || direction.sqrMagnitude < 1e-6f)
                return projected;
            // Starts the ray one distance behind the point and casts over twice that distance.
            // With extents of magnitude 0.5 the distance is 1.1, so the ray covers 1.1 on either
            // side of the point.
            float distance = collider.bounds.extents.magnitude * 2f + 0.1f;
            Vector3 axis = direction.normalized;
            return collider.Raycast(new Ray(point - axis * distance, axis), out RaycastHit hit,
                distance * 2f) ? hit.point : projected;
        }

        private void Bind(NetworkIdentity root, Transform anchor,
            Vector3 position, Quaternion rotation)
        {
            // Preserve the dismemberment boundary as a neutral capture record. A
            // leave can resolve it by body or part-id; arbitrary ragdoll children
            // remain queryable while preserving their live position and rotation.
            DismembermentPart attachedPart = null;
            // The anchor may have no rigidbody. The first dismemberment part, inactive ones
            // included, that contains this rigidbody supplies the part id, and 0 is used when none
            // does.
            Rigidbody anchorBody = anchor.GetComponent<Rigidbody>();
            foreach (DismembermentPart candidate
                in root.GetComponentsInChildren<DismembermentPart>(true))
            {
                if (!candidate.Contains(anchorBody)) continue;
                attachedPart = candidate;
                break;
            }
            attachment.value = new AttachmentState
            {
                Target = root,
                BodyPath = RelativePath(root.transform, anchor),
                PartId = attachedPart ? attachedPart.PartId : (ushort)0,
                LocalPosition = anchor.InverseTransformPoint(position),
                LocalRotation = Quaternion.Inverse(anchor.rotation) * rotation,
                Attached = true
            };
            // Applies the new attachment at once on the server; other peers apply it when the
            // synced value arrives.
            Follow();
        }

        public void ServerDetach()
        {
            if (!isServer) return;
            initialAttachmentPending = false;
            // A default state reads as detached, so each client's next `Follow` releases its own
            // physics.
            attachment.value = default;
            RestorePhysics();
        }

        /// <summary>
        /// Returns every weapon attached to the discarded root or one of its
        /// children to the given position.
        /// </summary>
        internal static void ServerRescueFromDisposal(NetworkIdentity discarded,
            Vector3 position)
        {
            // Moves every server-side weapon whose target is the discarded root or lies under it
            // to the given position through its item.
            if (!discarded) return;
            // Iterates over a copy so the live set can change while items are being returned.
            foreach (EmbeddedWeapon weapon in new List<EmbeddedWeapon>(live))
            {
                if (!weapon || !weapon.isServer || !weapon.IsAttached || !weapon.Target)
                    continue;
                Transform target = weapon.Target.transform;
                if (target != discarded.transform
                    && !target.IsChildOf(discarded.transform)) continue;
                PhysicalItem item = weapon.GetComponent<PhysicalItem>();
                if (item) item.ServerReturnFromDisposal(position);
            }
        }

        private void RefreshIgnoredCollisions()
        {
            // A changed target first undoes every exclusion made for the previous target.
            if (collisionTarget != attachment.value.Target)
            {
                RestoreIgnoredCollisions();
                collisionTarget = attachment.value.Target;
            }
            // The list only grows while the target stays the same: target colliders, inactive ones
            // included, then the scene surface's receivers, with duplicates skipped.
            if (attachment.value.Target)
                foreach (Collider collider
                    in attachment.value.Target.GetComponentsInChildren<Collider>(true))
                    if (collider && !ignored.Contains(collider)) ignored.Add(collider);
            WeaponEmbeddingSurface surface = WeaponEmbeddingSurface.Resolve(
                attachment.value.SceneAnchorId);
            if (surface)
                foreach (Collider collider in surface.Receivers)
                    if (collider && !ignored.Contains(collider)) ignored.Add(collider);
            // Players are spawned in the central scene, so a same-scene lookup
            // cannot reach them. Ignore every live player's colliders as well.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player)
                    foreach (Collider collider
                        in player.GetComponentsInChildren<Collider>(true))
                        if (collider && !ignored.Contains(collider)) ignored.Add(collider);
            // Reapplied on every call, so colliders that have been enabled since the last call are
            // excluded too.
            SetIgnored(true);
        }

        private void SetIgnored(bool value)
        {
            // Pairs every enabled collider of this item with every enabled collider in the list,
            // except itself; disabled colliders are skipped in both loops.
            foreach (Collider own in GetComponentsInChildren<Collider>(true))
            {
                if (!own || !own.enabled) continue;
                foreach (Collider target in ignored)
                {
                    if (!target || !target.enabled || target == own) continue;
                    Physics.IgnoreCollision(own, target, value);
                }
            }
        }

        private void RestoreIgnoredCollisions()
        {
            SetIgnored(false); ignored.Clear(); collisionTarget = null;
        }

        private void RestorePhysics()
        {
            // Runs only once per takeover.
            if (!applied) return;
            applied = false;
            RestoreIgnoredCollisions();
            if (networkBody) networkBody.enabled = restoreNetworkBody;
            if (networkTransform) networkTransform.enabled = restoreNetworkTransform;
            // Only the server makes the body dynamic again; clients leave it as it is.
            if (body && isServer) body.isKinematic = false;
        }

        protected override void OnSpawned()
        {
            live.Add(this);
            base.OnSpawned();
            // LoadItemsServer spawns the item before assigning initial parent/offset;
            // wait until its authored composition has actually arrived.
            initialAttachmentPending = isServer && initialAnchor;
        }

        protected override void OnDespawned()
        {
            // Clears the pending bind so a despawned item never binds later.
            initialAttachmentPending = false;
            live.Remove(this);
            RestorePhysics();
            base.OnDespawned();
        }

        /// <summary>
        /// One weapon carried across a dismemberment: the index of its body within the severed part
        /// and its world pose at capture time.
        /// </summary>
        internal struct PendingTransfer
        {
            internal EmbeddedWeapon Weapon;
            internal int BodyIndex;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        // Capture during broken-root separation, before dragging-item reset clears
        // parents. The new part identity exists only after post-spawn fixups.
        internal static List<PendingTransfer> CaptureSeveredAttachments(
            NetworkDismemberment source, DismembermentPart part)
        {
            // Must run before the split, while the weapon's target is still the source root. It
            // selects server weapons whose anchor rigidbody belongs to the part and returns an
            // empty list for missing input.
            var transfers = new List<PendingTransfer>();
            if (!source || !part) return transfers;
            foreach (EmbeddedWeapon weapon in live)
            {
                PhysicalItem item = weapon ? weapon.GetComponent<PhysicalItem>() : null;
                if (!weapon || !weapon.isServer || !weapon.IsAttached
                    || !weapon.Target || weapon.Target.gameObject != source.gameObject)
                    continue;
                Transform anchor = weapon.Anchor;
                // An anchor without a rigidbody, or with one outside the part, gets -1 and is
                // skipped.
                int index = anchor
                    ? part.IndexOf(anchor.GetComponent<Rigidbody>()) : -1;
                if (index < 0) continue;
                transfers.Add(new PendingTransfer
                {
                    Weapon = weapon,
                    BodyIndex = index,
                    Position = item.transform.position,
                    Rotation = item.transform.rotation
                });
            }
            return transfers;
        }

        internal static void RebindSeveredPart(List<PendingTransfer> transfers,
            DetachedBodyPart detached)
        {
            // Must run after the detached part exists; the body index maps the capture onto the
            // new part's bodies.
            foreach (PendingTransfer transfer in transfers)
            {
                if (!transfer.Weapon || !transfer.Weapon.isServer) continue;
                // A negative-free index that is out of range or points to a missing body detaches
                // the weapon instead.
                if (!detached || detached.Bodies == null
                    || transfer.BodyIndex >= detached.Bodies.Length
                    || !detached.Bodies[transfer.BodyIndex])
                {
                    transfer.Weapon.ServerDetach();
                    continue;
                }
                // Rebinds at the captured world pose, so the weapon stays exactly where it was
                // before the split.
                transfer.Weapon.Bind(detached, detached.Bodies[transfer.BodyIndex].transform,
                    transfer.Position, transfer.Rotation);
            }
        }

        internal static string RelativePath(Transform root, Transform child)
        {
            // Example: for root R and child R/Hips/Spine the result is "Hips/Spine". The root
            // itself gives "", which `Anchor` maps back to the root.
            if (root == child) return "";
            string result = child.name;
            for (Transform parent = child.parent; parent && parent != root;
                parent = parent.parent) result = parent.name + "/" + result;
            return result;
        }

        /// <summary>
        /// Everything peers need to rebuild the attachment. Either `Target` with `BodyPath`, or
        /// `SceneAnchorId`, names the anchor.
        /// </summary>
        [Serializable]
        public struct AttachmentState : IPurrEquatable<AttachmentState>
        {
            public NetworkIdentity Target;
            public string BodyPath;
            // Stable authored SceneObject only: never a hierarchy path or GUID.
            public string SceneAnchorId;
            public ushort PartId;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public bool Attached;

            public bool PurrEquals(AttachmentState other)
            {
                // Compares every field, with identity and rotation going through `PurrEquality`.
                return PurrEquality<NetworkIdentity>.Equals(other.Target, Target)
                    && other.BodyPath == BodyPath
                    && other.SceneAnchorId == SceneAnchorId && other.PartId == PartId
                    && other.LocalPosition == LocalPosition
                    && PurrEquality<Quaternion>.Equals(other.LocalRotation, LocalRotation)
                    && other.Attached == Attached;
            }
        }
    }
}
