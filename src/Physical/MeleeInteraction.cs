using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;
using DwarfInn;
using Player;
using Actors;
using Interaction;

namespace Physical
{
    /// <summary>
    /// A held blunt or edged weapon: the whole loop for melee on an item. A swing raises the hands,
    /// the blade reaches the crosshair once the contact delay has passed, and whatever it reaches
    /// is damaged there and pushed back by the knock-back.
    ///
    /// The damage and the knock-back are two different numbers on purpose. The traced point is handed
    /// to the struck component, where the body part is resolved and then carried into dismemberment.
    /// </summary>
    [Preserve]
    [RequireComponent(typeof(PhysicalItem))]
    public sealed class MeleeInteraction : HeldItemInteraction
    {
        [SerializeField, Min(0.5f)] private float range = 2.5f;

        [Tooltip("The blade's width. The crosshair picks the part first; this only forgives aim near an edge.")]
        [SerializeField, Min(0f)] private float radius = 0.35f;

        [Tooltip("Sideways reach of a wide swing, either side of the crosshair. Zero for a thrust or a slash.")]
        [SerializeField, Min(0f)] private float lateralSweep = 0f;

        [SerializeField, Min(0f)] private float damage = 55f;

        [Tooltip("Knock-back impulse in newton-seconds. Divided by the target's mass, so a heavy corpse shrugs off what would send a light one flying.")]
        [SerializeField, Min(0f)] private float impactImpulse = 14f;

        [Tooltip("Ceiling on the speed one hit can impart, so a very light body is not launched.")]
        [SerializeField, Min(0f)] private float maximumKnockbackSpeed = 3.5f;

        [Tooltip("Seconds before the weapon can swing again.")]
        [SerializeField, Min(0.05f)] private float cooldown = 0.5f;

        [Tooltip("Seconds between the swing starting and the blade connecting. Without this the limb comes off before the blade has visibly arrived.")]
        [SerializeField, Min(0f)] private float contactDelay = 0.16f;

        [Tooltip("Camera shake when the swing connects. Small: a landed hit, not a catastrophe.")]
        [SerializeField, Range(0f, 1f)] private float connectShake = 0.28f;

        [Tooltip("Sound id prefix in Resources/Sounds for a blow that lands; a take number is appended.")]
        [SerializeField] private string hitSound = "Knife Stab/LightStab";
        [SerializeField, Min(1)] private int hitTakes = 4;

        [Tooltip("Prefix for the blow that kills. Empty means this weapon has no separate killing sound.")]
        [SerializeField] private string killSound = "";
        [SerializeField, Min(0)] private int killTakes;

        [SerializeField, Min(0f)] private float separationImpulse = 3.5f;

        [Tooltip("A thrown blade must still be moving meaningfully when its first collision lands.")]
        [SerializeField, Min(0f)] private float minimumThrownImpactSpeed = 1f;

        [SerializeField] private PlayerVisualAction visualAction = PlayerVisualAction.None;
        [SerializeField] private LayerMask hitMask = ~0;

        private InteractionController striker;
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private Vector3 strikeOrigin, strikeDirection;
        /// <summary>
        /// A value of -1 means no view tick was captured, so the strike is not rewound.
        /// </summary>
        private double strikeViewTick = -1;
        /// <summary>
        /// A negative value means no strike is waiting to land.
        /// </summary>
        private float strikeAt = -1f;
        private bool lastBlowKilled;
        private float readyAt;
        private float localReadyAt;
        private uint localStrikeId;
        private uint serverStrikeId;
        private float localContactEndsAt;
        private float nextAimSend;

        public float Damage => damage;

        /// <summary>What a swing deals once the blade's condition is paid: worn steel does a worn man's damage.</summary>
        public float EffectiveDamage => damage * ConditionEffectiveness;

        /// <summary>Whether the held weapon can currently strike from the saddle.</summary>
        public bool MountedStrikeAvailable => item && !item.IsUnpaidShopStock && ConditionAllowsUse(out _);

        /// <summary>Whether this server-validated player may land a blow from the saddle right now.</summary>
        public bool CanMountedStrike(InteractionController player)
        {
            // This is a server-only check; on a client it is always false.
            return isServer && player && item && item.IsHeldBy(player) && !item.IsUnpaidShopStock &&
                   ConditionAllowsUse(out _);
        }

        /// <summary>Pay the worn-blade condition cost of one blow the caller already validated.</summary>
        public void ServerConsumeMountedHit(InteractionController player)
        {
            if (CanMountedStrike(player)) ConsumeCondition(player, 1f);
        }

        /// <summary>
        /// Only a weapon with a stab axis and no stab grip steers its aim while the swing is under way.
        /// </summary>
        private bool SteersAim => item && item.StabStrikeAxis.sqrMagnitude > 0.0001f && !item.HasStabGrip;
        /// <summary>
        /// -2 is a marker for not yet looked up; NameToLayer returns -1 when the layer does not
        /// exist, and that result is cached too.
        /// </summary>
        private static int carriedLayer = -2;

        public override string Prompt => "Swing";
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;
        public override bool RequiresFocusedTarget => false;
        public float MinimumThrownImpactSpeed => minimumThrownImpactSpeed;

        /// <summary>Seconds between the swing starting and the blade connecting.</summary>
        public float ContactDelay => contactDelay;

        /// <summary>How long the weapon is unavailable after a swing.</summary>
        public float Cooldown => cooldown;

        public float Range => range;
        public float Radius => radius;
        public float LateralSweep => lateralSweep;

        /// <summary>Whether THIS peer is still recovering from its own last swing. A fresh swing restarts it.</summary>
        public bool IsLocallyRecovering => Time.time < localReadyAt;

        public void BeginLocalSwing(uint actionId = 0)
        {
            // This is local prediction only; the server holds its own readyAt.
            localReadyAt = Time.time + cooldown;
            localStrikeId = actionId;
            // Aim is streamed from now until the blade connects.
            localContactEndsAt = Time.time + contactDelay;
            // The first aim update is sent on the very next Update.
            nextAimSend = Time.time;
            if (item) item.PlaySwingLocally();
        }

        internal void ServerPrepareAim(uint actionId)
        {
            // The server records which action is pending, so steering from an older swing is
            // dropped.
            serverStrikeId = actionId;
        }

        internal void ServerSteerAim(InteractionController player, uint actionId, Vector3 origin,
                                     Vector3 direction, double viewTick)
        {
            // Steering is only accepted before contact, from the same striker and action, while
            // the item is still held, and with a view tick that is not older than the last one; an
            // older tick would roll the aim back.
            if (!isServer || !SteersAim || strikeAt < 0f || Time.time > strikeAt || striker != player ||
                !MatchesStrike(actionId, serverStrikeId, strikeAt >= 0f) || !item.IsHeldBy(player) ||
                viewTick < strikeViewTick) return;
            strikeOrigin = origin;
            strikeDirection = direction;
            strikeViewTick = viewTick;
        }

        /// <summary>Seen remote and locally; does not predict damage.</summary>
        public Vector3 VisibleContactPoint(InteractionController player)
        {
            Ray aim = player.AimRay;
            return TryFindTarget(player, aim.origin, aim.direction, out RaycastHit hit)
                ? hit.point
                : aim.origin + aim.direction * range;
        }

        /// <summary>
        /// An id matches only while a strike is pending; once it lands, late aim packets with the
        /// same id fail.
        /// </summary>
        public static bool MatchesStrike(uint requested, uint active, bool pending) =>
            pending && requested == active;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // A blade that has gone soft will not cut, at any cooldown.
            if (!ConditionAllowsUse(out reason)) return false;
            // A second swing cannot start inside the first one's cooldown.
            if (Time.time < readyAt)
            {
                reason = "Recovering.";
                return false;
            }

            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            if (!isServer || !player || !item) return;
            // This repeats the cooldown check on the server, because the client's CanInteractWith
            // ran on its own clock.
            if (Time.time < readyAt) return;

            readyAt = Time.time + cooldown;

            // Raise the hands now so the wind-up is visible, but only land the hit once the swing
            // has reached the point of the blade — damage before that reads as the strike passing
            // through whatever it hit.
            if (visualAction != PlayerVisualAction.None)
                player.GetComponent<NetworkPlayer>()?.ServerPlayVisualAction(visualAction, default(Vector3));

            EmitActionNoise(1f);

            striker = player;
            // The aim is captured when the swing is confirmed; only a steering weapon may update
            // it before contact.
            strikeOrigin = player.ActionOrigin;
            strikeDirection = player.ActionDirection;
            strikeViewTick = player.ServerActionViewTick;
            strikeAt = Time.time + contactDelay;
        }

        private void Update()
        {
            InteractionController holder = item ? item.PrimaryHolder : null;
            if (SteersAim && holder && holder.IsLocallyControlled && Time.time <= localContactEndsAt && Time.time >= nextAimSend)
            {
                // Aim is sent at most every 0.05 s, about 20 per second, until contact.
                nextAimSend = Time.time + .05f;
                holder.StreamMeleeAim(this, localStrikeId);
            }

            if (!isServer) return;

            if (strikeAt < 0f || Time.time < strikeAt) return;

            // The pending strike is cleared before it resolves, so each swing lands no more than
            // once.
            strikeAt = -1f;

            InteractionController player = striker;
            striker = null;

            // A swing is dropped if the item changed hands or the player lost the ability to act
            // during the contact delay.
            bool struckSomething = player && item && item.IsHeldBy(player) && player.CanStartInteraction &&
                                   Strike(player, strikeOrigin, strikeDirection, strikeViewTick);

            // A blow that lands wears the blade.
            if (struckSomething) ConsumeCondition(player, 1f);

            // Report the blow to the striker so their crosshair can mark it — a second message, not a
            // change to the first: the struck player is told nothing they could not already see.
            if (!struckSomething) return;
            NetworkPlayer attacker = player.GetComponent<NetworkPlayer>();
            attacker?.ServerShake(connectShake);
            attacker?.ServerHitConfirm();
        }

        /// <summary>Trace the swing as the striker saw it and land it on the nearest target.</summary>
        private bool Strike(InteractionController player, Vector3 origin, Vector3 direction, double viewTick)
        {
            // Casting needs a unit direction, and the knock-back is scaled by it.
            direction.Normalize();

            // Hitboxes are rewound to the striker's view while the target is found.
            bool rewound = viewTick >= 0d && ActorHitbox.RewindTo(viewTick);
            bool found;
            RaycastHit hit;
            try
            {
                found = TryFindTarget(player, origin, direction, out hit);
            }
            finally
            {
                if (rewound) ActorHitbox.RestoreRewind();
            }

            if (!found) return false;

            // Kinematic bodies ignore forces; VelocityChange applies the mass-scaled speed
            // directly.
            if (hit.rigidbody && !hit.rigidbody.isKinematic)
                hit.rigidbody.AddForceAtPosition(direction * NetworkHealth.KnockbackSpeed(impactImpulse, hit.rigidbody.mass, maximumKnockbackSpeed),
                                                 hit.point, ForceMode.VelocityChange);

            bool landed = Wound(hit.transform, hit.rigidbody, hit.point, direction);
            // Effects are played only when the wound counts; a push alone shows nothing.
            if (landed) BlowLandedObserversRpc(hit.point, lastBlowKilled, true);
            return landed;
        }

        /// <summary>Find what the blade reaches along the aim: a thin ray first, then the blade's width,
        /// then the sideways sweep.</summary>
        private bool TryFindTarget(InteractionController player, Vector3 origin, Vector3 direction,
                                   out RaycastHit hit)
        {
            // The exact crosshair ray wins first, so the chosen part matches what the player aimed
            // at.
            if (Nearest(player, origin, direction, 0f, out hit)) return true;

            // Otherwise let the blade's width forgive a near miss.
            if (radius > 0f && Nearest(player, origin, direction, radius, out hit))
            {
                // A steered weapon only takes a widened hit that nothing stands in front of.
                if (!SteersAim || ClearContact(player, origin, hit)) return true;
            }

            if (lateralSweep <= 0f) return false;

            // The flank is horizontal; aiming straight up or down gives a zero cross product, so
            // both sweeps start at the origin.
            Vector3 flank = Vector3.Cross(Vector3.up, direction).normalized;
            // The sweep uses a radius of at least 0.05 even when the blade width is zero.
            return (Nearest(player, origin + flank * lateralSweep, direction, Mathf.Max(radius, .05f), out hit)
                    && (!SteersAim || ClearContact(player, origin, hit)))
                || (Nearest(player, origin - flank * lateralSweep, direction, Mathf.Max(radius, .05f), out hit)
                    && (!SteersAim || ClearContact(player, origin, hit)));
        }

        private bool ClearContact(InteractionController player, Vector3 origin, RaycastHit candidate)
        {
            Vector3 delta = candidate.point - origin;
            // A contact at the origin itself has nothing between, so it is accepted.
            if (delta.sqrMagnitude < .0001f) return true;

            int layerMask = DwarfInn.StainSurface.WithoutStains(hitMask);
            int count = Physics.RaycastNonAlloc(origin, delta.normalized, hits, delta.magnitude, layerMask,
                                                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; index++)
            {
                RaycastHit obstruction = hits[index];
                if (!Counts(player, obstruction) || obstruction.collider == candidate.collider) continue;
                // A 1 cm tolerance keeps another collider at the contact surface from counting as
                // a blocker.
                if (obstruction.distance < delta.magnitude - .01f) return false;
            }

            return true;
        }

        /// <summary>The body a swing at the crosshair would reach, if any.</summary>
        public override bool TryGetAimBody(InteractionController player, out Rigidbody body)
        {
            body = null;
            if (!player) return false;
            Ray aim = player.AimRay;
            if (!TryFindTarget(player, aim.origin, aim.direction, out RaycastHit hit)) return false;
            body = hit.rigidbody;
            return body;
        }

        private bool Nearest(InteractionController player, Vector3 origin, Vector3 direction, float width,
                             out RaycastHit hit)
        {
            hit = default;
            int layerMask = DwarfInn.StainSurface.WithoutStains(hitMask);
            bool found = false;

            // A width of zero uses a plain ray; anything larger uses a sphere of that radius.
            int count = width > 0f
                ? Physics.SphereCastNonAlloc(origin, width, direction, hits, range, layerMask,
                                             QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, direction, hits, range, layerMask, QueryTriggerInteraction.Ignore);
            if (carriedLayer == -2) carriedLayer = LayerMask.NameToLayer("Carried");
            float nearest = float.PositiveInfinity;

            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = hits[i];

                if (!Counts(player, candidate)) continue;

                NetworkHealth candidateHealth = candidate.transform.GetComponentInParent<NetworkHealth>();
                // A cast that starts inside a collider reports no point; only a living target is taken, at its closest point.
                if (candidate.distance <= 0f)
                {
                    if (!candidateHealth) continue;
                    candidate.point = candidate.collider.ClosestPoint(origin);
                }

                // A candidate that started inside a collider has distance 0, so it beats anything
                // farther along.
                if (candidate.distance >= nearest) continue;
                nearest = candidate.distance;
                hit = candidate;
                found = true;
            }

            return found;
        }

        private bool Counts(InteractionController player, RaycastHit candidate)
        {
            Transform hitTransform = candidate.transform;
            if (!hitTransform) return false;

            // Never the wielder, or anything the wielder is carrying.
            if (hitTransform == player.transform || hitTransform.IsChildOf(player.transform) || hitTransform.IsChildOf(transform)) return false;
            // Player targets are skipped entirely, so melee never hits players.
            if (NetworkHealth.IsPlayerTarget(hitTransform)) return false;

            // Colliders on the Carried layer never count; if that layer does not exist, this
            // filter does nothing.
            return carriedLayer < 0 || candidate.collider.gameObject.layer != carriedLayer;
        }

        [ObserversRpc(runLocally: true)]
        private void BlowLandedObserversRpc(Vector3 point, bool killed, bool mist)
        {
            if (mist) InnEffects.Play("BloodMist", point);
            // The kill sound plays only when it is set and has takes; otherwise the hit sound
            // plays, or none if that is empty.
            InnSounds.PlayAt(killed && killTakes > 0 && !string.IsNullOrEmpty(killSound)
                ? InnSounds.Variant(killSound, killTakes)
                : string.IsNullOrEmpty(hitSound) ? null : InnSounds.Variant(hitSound, hitTakes),
                point, .85f, .06f, 1f);
        }

        internal void ServerThrownImpact(Collision collision)
        {
            if (collision is null || collision.contactCount == 0) return;
            ContactPoint contact = collision.GetContact(0);
            // The first contact stands for the whole collision; the push goes into the surface,
            // against its normal.
            ServerThrownImpact(collision.collider ? collision.collider.transform : null, collision.rigidbody,
                               contact.point, collision.relativeVelocity, -contact.normal);
        }

        internal void ServerThrownImpact(Transform target, Rigidbody targetBody, Vector3 point, Vector3 velocity, Vector3 direction)
        {
            if (!isServer || !item || !target || NetworkHealth.IsPlayerTarget(target) ||
                velocity.sqrMagnitude < minimumThrownImpactSpeed * minimumThrownImpactSpeed) return;
            if (targetBody && !targetBody.isKinematic)
                targetBody.AddForceAtPosition(direction * NetworkHealth.KnockbackSpeed(impactImpulse, targetBody.mass, maximumKnockbackSpeed),
                                              point, ForceMode.VelocityChange);
            if (Wound(target, targetBody, point, direction, true)) BlowLandedObserversRpc(point, lastBlowKilled, false);

            // Wear is applied whether or not the wound landed.
            ServerThrownVictimWear(target, velocity.magnitude);
        }

        /// <summary>
        /// Damage to the actor hit by a thrown blade always wears that blade once, whether the point lands in living flesh
        /// or a corpse or detached limb.
        /// </summary>
        internal void ServerThrownVictimWear(Transform target, float impactSpeed)
        {
            if (!isServer || !target || NetworkHealth.IsPlayerTarget(target) || impactSpeed < minimumThrownImpactSpeed)
                return;

            bool actor = target.GetComponentInParent<NetworkHealth>() ||
                         target.GetComponentInParent<Actors.BasicActor>() ||
                         target.GetComponentInParent<DetachedBodyPart>();
            if (actor) ConsumeCondition(null, 1f);
        }

        private bool Wound(Transform target, Rigidbody targetBody, Vector3 point, Vector3 direction,
                           bool thrownAssault = false)
        {
            // Only an explicit refusal blocks damage; with no policy the blow goes ahead.
            if (GetComponent<IMeleeDamagePolicy>()?.AllowsDamage(target) == false) return false;

            NetworkDismemberment dismemberment = target.GetComponentInParent<NetworkDismemberment>();
            // The severed regions are recorded first, so a limb lost to this damage still counts
            // as a landed blow.
            DismembermentRegion severedBefore = dismemberment ? dismemberment.SeveredRegions : DismembermentRegion.None;

            bool hurtLiving = false;
            NetworkHealth health = target.GetComponentInParent<NetworkHealth>();
            if (health)
            {
                bool alive = !health.IsDead;
                float applied = health.ServerApplyDamage(new DamageHit(damage * ConditionEffectiveness, point, direction,
                    NetworkHealth.ResolveRegion(target, targetBody, health)));
                // Damage to a body that is already dead wounds no one living; lastBlowKilled is
                // true only on the transition to dead.
                hurtLiving = alive && applied > 0f;
                lastBlowKilled = alive && health.IsDead;
                // A thrown blade that hurts a living guest counts as assault.
                if (thrownAssault && hurtLiving && !health.IsDead)
                    health.GetComponent<DwarfInn.GuestKnowledge>()?.ServerThrownAssault(item.ThrowSuspect);
            }
            else lastBlowKilled = false;

            bool cut = false;
            // Tool severing is only tried on bodies with no health component, such as corpses.
            RagdollHandle ragdoll = health ? null : target.GetComponentInParent<RagdollHandle>();
            if (ragdoll && targetBody && ragdoll.CanSeverWithTool(targetBody, item))
            {
                DismembermentResult severResult = ragdoll.ServerTrySeverWithTool(targetBody, item,
                    NetworkHealth.CombatKnockback(direction * separationImpulse));
                // A limb that was already cut still counts, so a repeat blow there lands.
                cut = severResult == DismembermentResult.Severed ||
                      severResult == DismembermentResult.AlreadySevered;
            }

            return BlowLanded(hurtLiving, severedBefore,
                               dismemberment ? dismemberment.SeveredRegions : severedBefore, cut);
        }

        public static bool BlowLanded(bool hurtLiving, DismembermentRegion severedBefore,
                                      DismembermentRegion severedAfter, bool cut) =>
            hurtLiving || cut || severedBefore != severedAfter;
    }
}
