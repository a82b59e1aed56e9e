/*
 * Keeps a synced bitmask of which body regions have been cut off and turns it into what the body
 * can still do: hands, legs, movement speed, sprinting, jumping and getting up. The server entry
 * points for drag strain, impact, tool and named region each run their own checks and then hand
 * off to ServerSever. ServerSever sets the mask bit, spawns the loose limb, moves embedded weapons
 * and any drag hold onto it, marks a fatal loss and raises events. Every peer reacts through the
 * SyncVar change handlers subscribed in OnSpawned, and the server also kills the body when the
 * fatal flag turns true.
 */
using PurrNet;
using UnityEngine;

namespace Physical
{
    public sealed class NetworkDismemberment : NetworkBehaviour
    {
        /// <summary>
        /// Raised only from ServerSever, whose callers each return NotAuthoritative off the server,
        /// so it fires on the server after the limb is spawned and before hands are re-checked.
        /// </summary>
        public event System.Action<DismembermentRegion, DismembermentCause> PartSevered;
        public event System.Action<DismembermentRegion> FatalPartSevered;
        /// <summary>
        /// If left empty, Awake fills this from the DismembermentPart components on the same
        /// object; lookups scan it in order, and the first match wins.
        /// </summary>
        [SerializeField] private DismembermentPart[] parts;
        [SerializeField] private Renderer[] intactPresentationRenderers;
        [SerializeField] private Interaction.InteractionController interactions;
        [SerializeField] private Player.PlayerPresentation presentation;
        [SerializeField] private global::PurrNet.SyncVar<bool> dismembermentEnabled = new(true);
        [SerializeField] private bool enabledByDefault = true;
        /// <summary>
        /// One bit per region, read through a byte so only the low eight bits count; this class
        /// only ever ORs bits in and never clears them.
        /// </summary>
        [SerializeField] private global::PurrNet.SyncVar<int> severedMask = new();
        /// <summary>
        /// Set true only by ServerSever when a fatal part comes off; on the server the change runs
        /// OnFatalChanged, which kills the body.
        /// </summary>
        [SerializeField] private global::PurrNet.SyncVar<bool> fatal = new();
        [SerializeField] private Player.NetworkPlayer networkPlayer;
        [SerializeField] private RagdollHandle dragHandle;
        [SerializeField] private NetworkHealth health;

        public bool DismembermentEnabled => dismembermentEnabled.value;
        public DismembermentRegion SeveredRegions => (DismembermentRegion)(byte)severedMask.value;
        public bool HasFatalDismemberment => fatal.value;

        // What this body can still do. `SeveredRegions` is the record of what happened; these are the
        // consequences of it.
        public int AvailableHands => ResolveAvailableHands(SeveredRegions);
        public int AvailableLegs => ResolveAvailableLegs(SeveredRegions);

        // How much missing legs slow the body down.
        [SerializeField, Range(0.1f, 1f)] private float oneLegMovementMultiplier = 0.45f;
        [Tooltip("Speed with no legs left at all. Not zero: something that cannot move at all reads as frozen rather than crippled, and a body dragging itself is the more useful behaviour.")]
        [SerializeField, Range(0.02f, 1f)] private float noLegMovementMultiplier = 0.16f;

        /// <summary>
        /// With the defaults, one leg gives 0.45 and no legs gives 0.16; two legs always gives 1.
        /// </summary>
        public float MovementMultiplier => ResolveMovementMultiplier(AvailableLegs, oneLegMovementMultiplier, noLegMovementMultiplier);

        /// <summary>
        /// Sprinting needs both legs.
        /// </summary>
        public bool CanSprint => AvailableLegs == 2;
        /// <summary>
        /// A jump needs both legs pushing.
        /// </summary>
        public bool CanJump => AvailableLegs == 2;
        /// <summary>
        /// Getting back up. A legless body, or one that lost a fatal part, stays down.
        /// </summary>
        public bool CanRecover => ResolveCanRecover(SeveredRegions, fatal.value);

        public static float ResolveMovementMultiplier(int availableLegs, float oneLeg, float noLegs)
        {
            // Both multipliers are clamped to at least 0.02 again here, so a serialized value
            // outside the Range attribute still cannot stop the body outright.
            return availableLegs >= 2
                ? 1f
                : availableLegs == 1
                    ? Mathf.Clamp(oneLeg, 0.02f, 1f)
                    : Mathf.Clamp(noLegs, 0.02f, 1f);
        }

        // A severed arm takes its hand with it; losing both is losing every hand.
        public static int ResolveAvailableHands(DismembermentRegion regions)
        {
            // Each severed arm bit takes one away, so the result is 0, 1 or 2; any other bits in
            // the mask are ignored.
            return 2 - ((regions & DismembermentRegion.LeftArm) != 0 ? 1 : 0)
                     - ((regions & DismembermentRegion.RightArm) != 0 ? 1 : 0);
        }

        public static int ResolveAvailableLegs(DismembermentRegion regions)
        {
            return 2 - ((regions & DismembermentRegion.LeftLeg) != 0 ? 1 : 0)
                     - ((regions & DismembermentRegion.RightLeg) != 0 ? 1 : 0);
        }

        public static bool ResolveCanRecover(DismembermentRegion regions, bool isFatal)
        {
            // A body that has lost both legs but no fatal part still gets false.
            return !isFatal && ResolveAvailableLegs(regions) > 0;
        }

        private void Awake()
        {
            // These fallbacks run in Awake, so the references are in place before OnSpawned calls
            // ApplyState.
            if (parts == null || parts.Length == 0)
                parts = GetComponents<DismembermentPart>();
            if (!interactions)
                interactions = GetComponent<Interaction.InteractionController>();
            if (!presentation)
                presentation = GetComponent<Player.PlayerPresentation>();
            if (!networkPlayer)
                networkPlayer = GetComponent<Player.NetworkPlayer>();
            if (!dragHandle)
                dragHandle = GetComponent<RagdollHandle>();
            if (!health)
                health = GetComponent<NetworkHealth>();
        }
        protected override void OnSpawned()
        {
            // ApplyState is also called directly with the current mask below, so the presentation
            // matches parts already severed at spawn without waiting for a change.
            severedMask.onChanged += ApplyState;
            fatal.onChanged += OnFatalChanged;
            // On each spawn the server overwrites the synced flag with enabledByDefault, whatever
            // value it carried before.
            if (isServer)
                dismembermentEnabled.value = enabledByDefault;
            ApplyState(severedMask.value);
        }
        protected override void OnDespawned()
        {
            severedMask.onChanged -= ApplyState;
            fatal.onChanged -= OnFatalChanged;
        }

        /// <summary>
        /// A region with several bits counts as severed if any one of them is set.
        /// </summary>
        public bool IsSevered(DismembermentRegion region) => ((byte)severedMask.value & (byte)region) != 0;

        public void ServerSetDismembermentEnabled(bool value)
        {
            if (!isServer) return;
            dismembermentEnabled.value = value;
        }

        /// <summary>
        /// Tearing by dragging needs every one of these: a GuestActor component, a health component
        /// that reports dead, a body that is not a player's, and dismemberment enabled.
        /// </summary>
        public bool CanTearByDragging => GetComponent<DwarfInn.GuestActor>() && health && health.IsDead
                                         && !NetworkHealth.IsPlayerTarget(transform)
                                         && dismembermentEnabled.value;

        public DismembermentResult ServerApplyDragStrain(Rigidbody body, float force, float deltaTime, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            DismembermentPart part = FindPart(body);
            if (!part) return DismembermentResult.InvalidPart;
            if (!CanTearByDragging)
            {
                // The part's drag strain is cleared whenever tearing is not allowed, so strain
                // built up earlier does not carry over.
                part.ResetDragStrain();
                return DismembermentResult.Disabled;
            }
            if (!part.DragSeamAvailable)
            {
                part.ResetStrain();
                return DismembermentResult.InvalidPart;
            }
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            // AccumulateDragForce runs on every call that gets this far, and the tear goes ahead
            // only when it returns true.
            if (!part.AccumulateDragForce(force, deltaTime)) return DismembermentResult.InsufficientForce;
            return ServerSever(part, DismembermentCause.Force, separationImpulse);
        }

        /// <summary>
        /// Unlike the server paths, this does not check authority or whether the body is a
        /// player's, so true here can still end in Disabled from ServerSever.
        /// </summary>
        public bool CanSeverFromImpact(Rigidbody body)
        {
            DismembermentPart part = FindPart(body);
            return part && dismembermentEnabled.value && !IsSevered(part.Region);
        }

        public DismembermentResult ServerSeverFromImpact(Rigidbody body, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            DismembermentPart part = FindPart(body);
            if (!part) return DismembermentResult.InvalidPart;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            return ServerSever(part, DismembermentCause.Force, separationImpulse);
        }

        /// <summary>
        /// The part is found by its id rather than by a rigidbody, and the tool must be one the
        /// part accepts.
        /// </summary>
        public DismembermentResult ServerTrySeverWithTool(ushort partId, PhysicalItem tool, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            DismembermentPart part = FindPart(partId);
            if (!part) return DismembermentResult.InvalidPart;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            if (IsSevered(part.Region)) return DismembermentResult.AlreadySevered;
            if (!part.AcceptsTool(tool)) return DismembermentResult.InvalidTool;
            return ServerSever(part, DismembermentCause.Tool, separationImpulse);
        }

        /// <summary>
        /// Does not check isServer or the enabled flag itself; each public caller does that before
        /// calling in.
        /// </summary>
        private DismembermentResult ServerSever(DismembermentPart part, DismembermentCause cause,
            Vector3 separationImpulse)
        {
            // A player's character stays whole so they can still play.
            if (NetworkHealth.IsPlayerTarget(transform)) return DismembermentResult.Disabled;
            // All of these are checked before the mask is touched, so an InvalidPart result leaves
            // the body unchanged.
            if (!part.DetachedPrefab || part.SourceBodies == null || part.SourceBodies.Count == 0
                || !part.SourceBodies[0] || !NetworkManager.main)
                return DismembermentResult.InvalidPart;
            // The first source body supplies the position and rotation where the loose limb is
            // spawned.
            Rigidbody source = part.SourceBodies[0];

            // A tool stuck into this part has to follow it off onto the loose limb. Captured before the parts are
            // detached, while they still describe where each one came from.
            System.Collections.Generic.List<EmbeddedWeapon.PendingTransfer> carried =
                EmbeddedWeapon.CaptureSeveredAttachments(this, part);

            // Sample the remaining body before detaching, so the loose limb knows which limbs were
            // already gone.
            DismembermentRegion remaining = SeveredRegions;
            // The mask bit is set before the limb exists; the loose limb was given the earlier
            // mask through `remaining`.
            severedMask.value = severedMask.value | (byte)part.Region;
            var detached = Instantiate(part.DetachedPrefab, source.transform.position, source.transform.rotation);
            var goblinVisual = GetComponent<DwarfInn.GoblinBodyVisual>();
            // Clothing colour comes from the goblin visual if there is one, otherwise from the
            // player's colour, and otherwise the teal palette entry.
            Color clothing = goblinVisual ? goblinVisual.ClothingColor
                : networkPlayer ? networkPlayer.PlayerColor : Player.PlayerColorPalette.GetColor(Session.PlayerColorId.Teal);
            detached.ServerInitialize(part.SourceBodies, separationImpulse, clothing, remaining);
            detached.ServerSetRestraintSource(GetComponent<Actors.ActorRestraint>());
            // Marking the limb as a player's part lets NetworkHealth.IsPlayerTarget treat the
            // loose limb like the player's body.
            detached.ServerSetPlayerPart(networkPlayer != null);
            NetworkManager.main.Spawn(detached.gameObject);
            // If this body was being dragged through the part being taken off, the hold has to
            // follow onto the loose limb.
            dragHandle?.ServerRebindSeveredPart(part, detached);

            // Whatever was stuck into this part comes off with it.
            EmbeddedWeapon.RebindSeveredPart(carried, detached);
            // The severed part's strain is cleared, since it no longer takes force on this body.
            part.ResetStrain();
            if (part.IsFatal)
            {
                // Setting this on the server runs OnFatalChanged, which calls
                // NetworkHealth.ServerKill.
                fatal.value = true;
            }
            if (networkPlayer) networkPlayer.ServerShake(0.55f);
            // PartSevered is raised before FatalPartSevered for the same cut.
            PartSevered?.Invoke(part.Region, cause);
            if (part.IsFatal) FatalPartSevered?.Invoke(part.Region);
            interactions?.ServerRefreshConstraints();
            // Runs after the hand count has dropped, so items that need the lost hand are let go.
            interactions?.ServerDropItemsNeedingLostHands();
            return DismembermentResult.Severed;
        }

        /// <summary>
        /// This is the path NetworkHealth takes when a head or limb runs out of hit points; the
        /// region must equal a part's Region exactly.
        /// </summary>
        public DismembermentResult ServerSeverRegion(DismembermentRegion region, Vector3 separationImpulse)
        {
            if (!isServer) return DismembermentResult.NotAuthoritative;
            if (!dismembermentEnabled.value) return DismembermentResult.Disabled;
            // A region with several bits returns AlreadySevered if any of them is set; otherwise
            // it matches no part and ends in InvalidPart.
            if (IsSevered(region)) return DismembermentResult.AlreadySevered;
            if (parts == null) return DismembermentResult.InvalidPart;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!parts[i] || parts[i].Region != region) continue;
                return ServerSever(parts[i], DismembermentCause.Force, separationImpulse);
            }
            return DismembermentResult.InvalidPart;
        }

        public bool CanSeverWithTool(Rigidbody body, PhysicalItem tool)
        {
            DismembermentPart part = FindPart(body);
            return part && dismembermentEnabled.value && !IsSevered(part.Region) && part.AcceptsTool(tool);
        }

        internal DismembermentPart GetPart(Rigidbody body) => FindPart(body);

        // Public, read-only lookup of the part a body belongs to.
        public DismembermentPart GetPartForRegion(Rigidbody body) => FindPart(body);

        private DismembermentPart FindPart(Rigidbody body)
        {
            if (parts == null) return null;
            for (int i = 0; i < parts.Length; i++)
            {
                DismembermentPart part = parts[i];
                if (part && part.Contains(body)) return part;
            }
            return null;
        }

        private DismembermentPart FindPart(ushort partId)
        {
            if (parts == null) return null;
            for (int i = 0; i < parts.Length; i++)
            {
                DismembermentPart part = parts[i];
                if (part && part.PartId == partId) return part;
            }
            return null;
        }

        private void ApplyState(int value)
        {
            // Any nonzero mask counts as dismembered. The intact renderers are hidden, and every
            // part switches to its dismembered state while being told whether its own bit is set.
            bool dismembered = value != 0;
            if (intactPresentationRenderers != null)
                for (int i = 0; i < intactPresentationRenderers.Length; i++)
                    if (intactPresentationRenderers[i]) intactPresentationRenderers[i].enabled = !dismembered;
            if (parts != null)
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i]) parts[i].ApplyState(dismembered, (value & (byte)parts[i].Region) != 0);
            presentation?.SetDismembermentState((DismembermentRegion)(byte)value);
            // Only the server re-checks interaction constraints here; clients just update what is
            // shown.
            if (isServer) interactions?.ServerRefreshConstraints();
        }

        private void OnFatalChanged(bool value)
        {
            // Runs only on the server and only when the flag turns true; the health reference is
            // looked up again if Awake did not find one.
            if (!value || !isServer) return;
            // Losing a fatal part kills the body.
            if (!health) health = GetComponent<NetworkHealth>();
            if (health) health.ServerKill();
        }
    }
}
