using System.Collections.Generic;
using PurrNet;
using Perception;
using Physical;
using Interaction;
using Player;
using UnityEngine;

namespace Gameplay
{
    /// <summary>A rotating door that can be opened by a player or a bot.
    ///
    /// Deliberately the simple kind of door: it pivots about a vertical axis,
    /// one leaf, no animation controller, because a swinging door is the whole
    /// interaction and decorating it would only hide the replication contract.
    ///
    /// State is a synced bool, so late joiners and corrections arrive through the
    /// same property that local play animates — avoiding the usual trap where the
    /// server and the late joiner disagree about whether the door is open.
    ///
    /// A locked door refuses <see cref="ServerSetOpen"/>.</summary>
    public sealed class Door : NetworkInteraction
    {
        /// <summary>The moving part. Rotated about its own pivot; leave empty for a door
        /// that only toggles state.</summary>
        [Tooltip("The moving part. Rotated about its own pivot; leave empty for a door that only toggles state.")]
        [SerializeField] private Transform leaf;

        /// <summary>Ignore the requester's side and always use the authored direction. Useful for
        /// cabinet leaves that must only ever swing out of their enclosure.</summary>
        [Tooltip("Ignore the requester's side and always use the authored direction. Useful for cabinet leaves that must only ever swing out of their enclosure.")]
        [SerializeField] private bool useFixedOpenDirection;
        /// <summary>
        /// Signed degrees at full swing; the sign of openDirection picks which side, so a negative
        /// value here mirrors both directions.
        /// </summary>
        [SerializeField] private float openAngle = 95f;
        /// <summary>
        /// Seconds for a full 0-to-1 swing; the step per tick is deltaTime over this, so 0.45 at a
        /// 0.02 fixed step moves about 0.044 progress per tick.
        /// </summary>
        [Min(0.05f)] [SerializeField] private float swingSeconds = 0.45f;
        [SerializeField] private sbyte fixedOpenDirection = 1;
        [SerializeField] private AcousticOccluder occluder;
        [SerializeField] private bool initiallyLocked;
        [Tooltip("An item bearing ANY of these opens the lock. Empty on a locked door means no key exists — which is a legitimate thing to author, not a mistake.")]
        [SerializeField] private List<ItemTag> keyTags = new List<ItemTag>();

        [SerializeField] private SyncVar<bool> open = new(false);
        [SerializeField] private SyncVar<bool> locked = new(false);

        /// <summary>Replicated because every peer animates the leaf locally. +1 and -1 are
        /// the two sides.</summary>
        [Tooltip("Replicated because every peer animates the leaf locally. +1 and -1 are the two sides.")]
        [SerializeField] private SyncVar<sbyte> openDirection = new(1);

        /// <summary>Replicated so every peer can tell a deliberate open from one walked
        /// into: they sound different.</summary>
        [Tooltip("Replicated so every peer can tell a deliberate open from one walked into: they sound different.")]
        [SerializeField] private SyncVar<bool> openedByHand = new(false);
        /// <summary>
        /// Stores ClosedSide of the opener (+1 authored side, -1 across), or 0 when nothing set it
        /// yet; ServerSetOpen fills it from the leaf geometry only when it is still 0.
        /// </summary>
        [SerializeField] private SyncVar<sbyte> openingSide = new(0);
        /// <summary>
        /// Server-written swing progress in 0..1 that clients chase in Update; it is the animation
        /// target for peers, not the open state.
        /// </summary>
        [SerializeField] private SyncVar<float> motion = new(0f);

        /// <summary>
        /// Local eased-free progress in 0..1; it only advances through poses that passed the
        /// player-overlap check, so it can lag its target.
        /// </summary>
        private float swingProgress;
        /// <summary>
        /// Captured once at spawn from the authored pose; every swing pose and the closed-side
        /// normal are built from it.
        /// </summary>
        private Quaternion closedRotation;

        public bool IsOpen => open.value;
        public bool IsLocked => locked.value;

        /// <summary>Collider that receives impact and haptic feedback for this openable part.</summary>
        public Collider ContactCollider => leaf ? leaf.GetComponentInChildren<Collider>(true) : null;

        /// <summary>True when the current leaf motion was created by a hand interaction.</summary>
        public bool OpenedByHand => openedByHand.value;

        /// <summary>Signed interaction actor side used to select the opening rotation; -1
        /// means the authored opposite side, 0 means no side was stored.</summary>
        public int OpenedFromSide => openingSide.value;

        /// <summary>The leaf has nearly finished its opening swing.</summary>
        public bool ContactMotionSettled => swingProgress >= 0.98f;
        /// <summary>
        /// Side of the current, possibly rotated, leaf plane; unlike ClosedSide this follows the
        /// leaf as it swings.
        /// </summary>
        public int OpenPanelSide(Vector3 position)
        {
            Vector3 normal = leaf ? leaf.forward : transform.forward;
            Vector3 center = ContactCollider ? ContactCollider.bounds.center : leaf ? leaf.position : transform.position;
            return PanelSide(position, center, normal);
        }

        /// <summary>Classifies on a reflected panel's own plane. Zero is ordinary entry
        /// through the authored opening; a non-zero side must swing away from the actor.</summary>
        public static int PanelSide(Vector3 position, Vector3 center, Vector3 normal) { const float thickness = .08f; float side = Vector3.Dot(position - center, normal.normalized); return Mathf.Abs(side) < thickness ? 0 : side > 0f ? 1 : -1; }

        /// <summary>For a closed door: +1 on the authored open side, -1 across it.</summary>
        public int ClosedSide(Vector3 position)
        {
            // Uses the closed pose rather than the live leaf rotation, so the answer does not flip
            // while the door is swinging.
            Vector3 normal = leaf
                ? (leaf.parent ? leaf.parent.rotation : Quaternion.identity) * closedRotation *
                  Vector3.forward
                : transform.forward;
            Vector3 origin = leaf ? leaf.position : transform.position;
            // Exactly on the plane counts as the authored side.
            return Vector3.Dot(position - origin, normal) >= 0f ? 1 : -1;
        }

        public IReadOnlyList<ItemTag> KeyTags => keyTags;

        public override InteractionMode Mode => InteractionMode.Hold;

        public override string Prompt => locked.value
            ? keyTags.Count > 0 ? "Unlock" : "Locked"
            : open.value ? "Close" : "Open";

        /// <summary>Does <paramref name="held"/> open a lock carrying this key set? Pure so
        /// the rule can be reached from EditMode tests.</summary>
        public static bool KeyOpens(IReadOnlyList<ItemTag> lockTags, PhysicalItemDefinition held)
        {
            // An empty key list means no key opens the lock, matching the tooltip's keyless locked
            // door.
            if (lockTags == null || lockTags.Count == 0 || !held) return false;
            for (int i = 0; i < lockTags.Count; i++) if (held.HasTag(lockTags[i])) return true;
            return false;
        }

        public bool HasMatchingKey(InteractionController player)
            => KeyOpens(keyTags, player && player.HeldItem ? player.HeldItem.Definition : null);

        /// <summary>A sustained press with a matching key is the key gesture, so only a
        /// release before the hold duration opens or closes. A locked door never opens on
        /// release. Pure for the same reason as the key rule.</summary>
        public static bool ReleaseOpensOrCloses(bool isLocked, bool matchingKey, float elapsed,
            float duration)
            => !isLocked && (!matchingKey || elapsed < Mathf.Max(.01f, duration));

        protected override void OnSpawned()
        {
            // Only the server writes the synced lock; clients receive it through replication.
            if (isServer && initiallyLocked)
            {
                locked.value = true;
            }

            if (leaf)
            {
                // Must run before ApplyLeaf and before any swing, since RotationAt composes on
                // this value.
                closedRotation = leaf.localRotation;
            }

            open.onChanged += OnOpenChanged;
            // A late joiner adopts the door state immediately, so no client sees a pop.
            swingProgress = open.value ? 1f : 0f;
            if (isServer)
            {
                motion.value = swingProgress;
            }

            ApplyLeaf();
            ApplyOcclusion();
        }

        protected override void OnDespawned()
        {
            open.onChanged -= OnOpenChanged;
            base.OnDespawned();
            // Drops press-time captures so no stale controller references outlive the object.
            pending.Clear();
        }

        private void OnOpenChanged(bool value) => ApplyOcclusion();

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
            {
                return false;
            }

            // A locked door is legible, not a silent no-op: the refusal names what is
            // actually needed. A door with no key anywhere says so rather than pretending
            // to be fixable.
            if (!locked.value) return true;
            if (KeyOpens(keyTags, player && player.HeldItem ? player.HeldItem.Definition : null)) return true;
            reason = keyTags.Count > 0 ? "Locked — you need the key." : "Locked.";
            return false;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Lock and unlock are decided on the server from the state captured at press
            // time. A mismatch withdraws by not acting.
            if (!isServer) return;
            if (!pending.TryGetValue(player, out var attempt)) return;
            pending.Remove(player);
            // Any change since the press, in lock state or held item, voids the toggle; the key is
            // re-checked against the tool held at press time.
            if (attempt.locked != locked.value || attempt.tool != player.HeldItem ||
                !KeyOpens(keyTags, attempt.tool ? attempt.tool.Definition : null))
            {
                return;
            }
            // Flips relative to the captured state, not the live one, so a duplicate completion
            // cannot undo itself; it is already rejected above by the mismatch check.
            ServerSetLocked(!attempt.locked);
        }

        private readonly Dictionary<InteractionController,
            (PhysicalItem tool, bool locked, Transform contact, Vector3 localPoint)> pending
            = new Dictionary<InteractionController,(PhysicalItem tool,bool locked,Transform contact,Vector3 localPoint)>();
        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            Transform contact = ContactCollider ? ContactCollider.transform : transform;
            // The hit point is stored local to the contact transform so it follows the leaf as it
            // moves during the hold.
            pending[player] = (player.HeldItem, locked.value, contact, contact.InverseTransformPoint(hitPoint));
        }

        public override bool CanContinueInteraction(InteractionController player, out string reason)
        {
            // A confirmation never recombines the actor's current aim with state captured at
            // press time. It must still reach the contact it started on.
            if (!player || !pending.TryGetValue(player, out var attempt) || !attempt.contact ||
                attempt.tool != player.HeldItem || attempt.locked != locked.value)
            {
                reason = "Door or held key changed.";
                return false;
            }
            // Range is re-checked against the original contact point, not the actor's current aim.
            return CanInteractAt(player, attempt.contact.TransformPoint(attempt.localPoint), out reason);
        }

        protected override bool AdvanceInteraction(InteractionController player, float deltaTime, ref float progress)
        {
            // Holding the wrong item is a neutral idle, not a confirmation.
            if (!KeyOpens(keyTags, player.HeldItem ? player.HeldItem.Definition : null))
            {
                // Resetting progress means releasing and regripping with the right key starts the
                // hold over.
                progress = 0f;
                return false;
            }
            return base.AdvanceInteraction(player, deltaTime, ref progress);
        }

        protected override void OnInteractionCancelled(InteractionController player)
        {
            pending.Remove(player);
        }

        /// <summary>Release decision for the server: a release that is not a completed key
        /// hold toggles the door.</summary>
        internal void ServerReleaseTap(InteractionController player)
        {
            // CanContinueInteraction must pass first so a release after the tool or lock changed
            // does nothing.
            if (!isServer || locked.value || !CanContinueInteraction(player, out _) ||
                !pending.TryGetValue(player, out var attempt)) return;
            if (!ReleaseOpensOrCloses(locked.value,
                    KeyOpens(keyTags, attempt.tool ? attempt.tool.Definition : null),
                    ElapsedFor(player), EffectiveDuration)) return;
            ToggleOpen(player);
        }
        private void ToggleOpen(InteractionController player)
        {
            if (!isServer || locked.value) return;
            // Closing keeps the last direction and side so the leaf swings back along the same
            // arc.
            if (open.value) open.value = false;
            else
            {
                // Direction is chosen on the server before open flips, so peers never animate with
                // a stale direction.
                openDirection.value = SelectedOpeningDirection(player ? player.transform.position : transform.position);
                openingSide.value = (sbyte)ClosedSide(player ? player.transform.position : transform.position);
                openedByHand.value = true;
                open.value = true;
            }
        }

        /// <summary>Server-authoritative lock control. Locking an open door also closes it.</summary>
        public void ServerSetLocked(bool value)
        {
            if (!isServer)
            {
                return;
            }

            locked.value = value;
            // Locking forces the door shut so a locked door is never left open.
            if (value && open.value)
            {
                open.value = false;
            }
        }

        /// <summary>Server-authoritative set. Ignored while locked: a door that obeys
        /// every caller unconditionally is how a patrol bot walks a locked door open one
        /// second after its key fails.</summary>
        public void ServerSetOpen(bool value)
        {
            if (!isServer || locked.value)
            {
                return;
            }

            // A scripted open with no recorded side derives one from the direction, mirrored for a
            // left-extending leaf, so sound code still gets a non-zero side.
            if (value && openingSide.value == 0)
                openingSide.value = (sbyte)(ExtendsLeft(leaf) ? -DirectionSign(openDirection.value) : DirectionSign(openDirection.value));
            openedByHand.value = false;

            open.value = value;
        }

        /// <summary>Server-only unified unlock and reveal. The opening direction is selected
        /// here, before the unlock replicates, so every peer receives one coherent state.</summary>
        public void ServerUnlockAndOpen(Vector3 requesterPosition)
        {
            if (!isServer) return;
            // All fields are written in one server frame so peers see one coherent state.
            locked.value = false;
            openDirection.value = SelectedOpeningDirection(requesterPosition);
            openingSide.value = (sbyte)ClosedSide(requesterPosition);
            openedByHand.value = false;
            open.value = true;
        }

        private void ApplyOcclusion()
        {
            // The physical leaf animates locally. The acoustic surface follows the
            // replicated state immediately, because making every listener wait for one
            // swing animation to finish would distort what the player hears.
            if (occluder)
            {
                occluder.SetOpen(open.value);
            }
        }

        private void FixedUpdate()
        {
            if (!leaf || !isServer)
            {
                return;
            }

            // The server is the motion authority. +1 rotates toward +openAngle, -1 toward
            // -openAngle. Replicated progress lets late joiners and peers see the same
            // moving door.
            var target = open.value ? 1f : 0f;
            // Physics-tick stepping keeps the overlap checks in step with the physics scene the
            // players move in.
            AdvanceSafely(target, Time.fixedDeltaTime);
            motion.value = swingProgress;
        }

        private void Update()
        {
            if (!leaf || isServer)
            {
                return;
            }

            // Clients run the same overlap-limited stepping toward the server's progress, so a
            // local player can still block the local leaf.
            AdvanceSafely(motion.value, Time.deltaTime);
        }

        private void AdvanceSafely(float target, float deltaTime)
        {
            float desired = Mathf.MoveTowards(swingProgress, target, deltaTime / Mathf.Max(0.05f, swingSeconds));
            // Nothing left to move, so the collision sampling is skipped.
            if (Mathf.Approximately(desired, swingProgress)) return;

            // About 1.5 samples per degree covered; a 0.044 step at 95 degrees gives 7 samples.
            int steps = Mathf.Max(1,
                Mathf.CeilToInt(Mathf.Abs(desired - swingProgress) * Mathf.Abs(openAngle) * 1.5f));
            float accepted = swingProgress;
            for (int i = 1; i <= steps; i++)
            {
                float candidate = Mathf.Lerp(accepted, desired, (float)i / steps);
                // Stops at the last pose that did not push further into a player, leaving progress
                // short of the target.
                if (!CanSwingTo(candidate)) break;
                swingProgress = candidate;
                ApplyLeaf();
            }
        }

        private bool CanSwingTo(float progress)
        {
            // World-space rotation taking the leaf's current pose to the candidate pose; each
            // collider is rotated about the leaf pivot by it.
            var delta = (leaf.parent ? leaf.parent.rotation : Quaternion.identity) * RotationAt(progress) * Quaternion.Inverse(leaf.rotation);
            foreach (Collider collider in leaf.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                Vector3 nextCenter = leaf.position + delta * (collider.transform.position - leaf.position);
                Quaternion nextRotation = delta * collider.transform.rotation;
                // The 0.15 margin catches players the swing would reach but that do not overlap
                // the current bounds.
                float reach = collider.bounds.extents.magnitude + 0.15f;
                foreach (Collider other in Physics.OverlapSphere(collider.bounds.center, reach, ~0, QueryTriggerInteraction.Ignore))
                {
                    // Only networked players block the swing; walls, props and the leaf's own
                    // parts are ignored.
                    if (!other || other.transform.IsChildOf(leaf) || !other.GetComponentInParent<NetworkPlayer>()) continue;
                    Physics.ComputePenetration(collider, collider.transform.position, collider.transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out Vector3 _, out float current);
                    Physics.ComputePenetration(collider, nextCenter, nextRotation, other,
                        other.transform.position, other.transform.rotation, out _, out float next);
                    if (!SwingContactSafe(current, next)) return false;
                }
            }
            return true;
        }

        /// <summary>A closing leaf may resolve a body it already struck; rotation stops only
        /// when the sampled pose would penetrate more than its previous accepted sample.</summary>
        public static bool SwingContactSafe(float currentDepth, float nextDepth)
            => nextDepth <= 0.002f || (currentDepth > 0f && nextDepth <= currentDepth + 0.0001f);

        private Quaternion RotationAt(float progress)
            => closedRotation * Quaternion.Euler(0f, openAngle * DirectionSign(openDirection.value) * Mathf.SmoothStep(0f, 1f, progress), 0f);

        private void ApplyLeaf()
        {
            if (!leaf) return;
            leaf.localRotation = RotationAt(swingProgress);
        }

        /// <summary>Which way the leaf swings, decided by the side the requester stands on,
        /// mirrored for a leaf that extends to the left of its pivot.</summary>
        public static int OpeningDirection(Vector3 requesterPosition, Transform leaf, Quaternion closedRotation)
        {
            if (!leaf) return 1;
            Transform parent = leaf.parent;
            Vector3 requesterLocal = parent ? parent.InverseTransformPoint(requesterPosition) : requesterPosition;
            Vector3 normal = closedRotation * Vector3.forward;
            // Standing exactly on the plane counts as the positive side.
            int sign = Vector3.Dot(requesterLocal - leaf.localPosition, normal) >= 0f ? 1 : -1;
            return ExtendsLeft(leaf) ? -sign : sign;
        }
        private sbyte SelectedOpeningDirection(Vector3 requesterPosition)
            => useFixedOpenDirection ? (sbyte)(fixedOpenDirection < 0 ? -1 : 1) : (sbyte)OpeningDirection(requesterPosition, leaf, closedRotation);

        /// <summary>
        /// Decides handedness only from the first child's local x; a leaf without children counts
        /// as right-extending.
        /// </summary>
        public static bool ExtendsLeft(Transform leaf) => leaf && leaf.childCount > 0 && leaf.GetChild(0).localPosition.x < 0f;
        /// <summary>
        /// Zero counts as positive, so an unset direction opens toward +openAngle.
        /// </summary>
        private static int DirectionSign(sbyte value) => value >= 0 ? 1 : -1;
    }
}
