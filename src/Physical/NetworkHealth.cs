using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// One body made of parts — one head, one torso, two arms, two legs — each with its own hit points.
    /// </summary>
    /// <remarks>
    /// Each limb and the head has <see cref="limbHealth"/> of its own, and a hit aimed at it drains that.
    /// Reaching zero is the same event as chopping the part off: the loss goes through
    /// `NetworkDismemberment.ServerSeverRegion`.
    ///
    /// The torso is the core. Head and torso hits spend it in full; a limb hit spends only its share of it.
    /// Every missing limb bleeds the core over time.
    /// </remarks>
    public sealed class NetworkHealth : NetworkBehaviour
    {
        /// <summary>
        /// The core, which is the torso. Empty, and they are dead.
        /// </summary>
        [Tooltip("The core, which is the torso. Empty, and they are dead.")]
        [SerializeField, Min(1f)] private float maximumHealth = 100f;

        /// <summary>
        /// Hit points of each head, arm and leg. A part that reaches zero comes off.
        /// </summary>
        [Tooltip("Hit points of each head, arm and leg. A part that reaches zero comes off.")]
        [SerializeField, Range(1f, 255f)] private float limbHealth = 70f;

        /// <summary>
        /// Share of a limb hit that also comes off the core.
        /// </summary>
        [Tooltip("Share of a limb hit that also comes off the core.")]
        [SerializeField, Range(0f, 1f)] private float limbCoreShare = 0.25f;

        /// <summary>
        /// Core lost each second for every limb that is missing.
        /// </summary>
        [Tooltip("Core lost each second for every limb that is missing.")]
        [SerializeField, Min(0f)] private float bleedPerMissingLimb = 3f;

        /// <summary>
        /// Multiplier applied to damage that lands on a fatal seam (head or torso).
        /// </summary>
        [Tooltip("Multiplier applied to damage that lands on a fatal seam (head or torso).")]
        [SerializeField, Min(1f)] private float fatalRegionMultiplier = 2.5f;

        [SerializeField, Min(0f)] private float severImpulse = 2.5f;
        [SerializeField] private global::PurrNet.SyncVar<bool> dead = new();
        [SerializeField] private NetworkRagdoll ragdoll;
        [SerializeField] private NetworkDismemberment dismemberment;
        [SerializeField] private global::PurrNet.SyncVar<float> health = new(100f);

        /// <summary>
        /// Head, torso, left arm, right arm, left leg, right leg — one slot per region bit.
        /// </summary>
        public const int RegionCount = 6;
        /// <summary>
        /// One byte per region holds the damage taken, not the health left, so 255 is the largest
        /// limb maximum that fits. That is why limbHealth is capped at 255.
        /// </summary>
        [SerializeField] private global::PurrNet.SyncArray<byte> parts = new(RegionCount);

        /// <summary>
        /// Bleed builds up fractionally between frames and is only spent in whole points.
        /// </summary>
        private float bleedOwed;
        /// <summary>
        /// -1 until spawn, so the first health sync after spawn is not read as a drop from an
        /// unknown value.
        /// </summary>
        private float lastHealth = -1f;

        public event System.Action<float, DamageHit> Damaged;
        public event System.Action Died;
        public event System.Action Revived;
        public float Health => health.value;
        public float MaximumHealth => Mathf.Max(1f, maximumHealth);
        public float Fraction => Mathf.Clamp01(health.value / MaximumHealth);
        public bool IsDead => dead.value;
        public float MaximumLimbHealth => Mathf.Clamp(limbHealth, 1f, 255f);

        /// <summary>How much of a part is left. The torso answers with the core.</summary>
        public float PartHealth(DismembermentRegion region)
        {
            if (region == DismembermentRegion.Torso)
            {
                return health.value;
            }

            int index = RegionIndex(region);
            if (index < 0)
            {
                return 0f;
            }
            // A slot past the synced array length reads as untouched, not as gone.
            byte taken = index < parts.Length ? parts[index] : (byte)0;
            return PartLeft(MaximumLimbHealth, taken);
        }

        /// <summary>Where that part started: the core for the torso, the limb maximum for the rest.</summary>
        public float PartMaximum(DismembermentRegion region) => region == DismembermentRegion.Torso
            ? MaximumHealth
            : MaximumLimbHealth;

        /// <summary>
        /// How full one part of this body is, as a fraction.
        /// </summary>
        public float PartFraction(DismembermentRegion region)
        {
            return Mathf.Clamp01(PartHealth(region) / Mathf.Max(1f, PartMaximum(region)));
        }

        private void Awake()
        {
            if (!ragdoll) ragdoll = GetComponent<NetworkRagdoll>();
            if (!dismemberment) dismemberment = GetComponent<NetworkDismemberment>();
        }

        protected override void OnSpawned()
        {
            dead.onChanged += OnDeadChanged;
            health.onChanged += OnHealthChanged;
            lastHealth = health.value;
            if (!isServer) return;
            // Zero or negative synced health at spawn is refilled, so a body never spawns already
            // empty.
            if (health.value <= 0f) health.value = MaximumHealth;
            // Resized before the reset, so the slot count always matches the region bit layout.
            if (parts.Length != RegionCount) parts.Length = RegionCount;
            ServerRestoreParts();
        }

        private void ServerRestoreParts()
        {
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != 0) parts[i] = 0;
            }
        }

        /// <summary>What is left of a part, given how much it has taken.</summary>
        public static float PartLeft(float maximum, byte taken) => Mathf.Max(0f, maximum - taken);

        // What a part has taken, computed from what it has left rather than stored.
        public static byte TakenFor(float maximum, float left) =>
            (byte)Mathf.Clamp(Mathf.RoundToInt(maximum - Mathf.Ceil(Mathf.Max(0f, left))), 0, 255);

        private void Update()
        {
            // Players, dead bodies and bodies without a dismemberment component do not bleed.
            if (!isServer || IsPlayerTarget(transform) || dead.value || !dismemberment || bleedPerMissingLimb <= 0f)
            {
                return;
            }

            int missing = MissingLimbs(dismemberment.SeveredRegions);
            if (missing == 0)
            {
                bleedOwed = 0f;
                return;
            }

            // With two limbs missing at 3 per second, that is 6 per second. In one 0.016 s frame
            // it adds 0.096, so roughly every eleventh frame a whole point comes off.
            bleedOwed += missing * bleedPerMissingLimb * Time.deltaTime;
            if (bleedOwed < 1f)
            {
                return;
            }

            float whole = Mathf.Floor(bleedOwed);
            bleedOwed -= whole;
            float left = Mathf.Max(0f, health.value - whole);
            // Bleeding out goes through ServerKill, so dead and the ragdoll are set together, not
            // just zero health.
            if (left <= 0f)
            {
                ServerKill();
                return;
            }
            health.value = left;
        }

        protected override void OnDespawned()
        {
            dead.onChanged -= OnDeadChanged;
            health.onChanged -= OnHealthChanged;
        }

        public event System.Action<float, bool> HealthDropped;

        private void OnHealthChanged(float value)
        {
            float previous = lastHealth;
            lastHealth = value;
            // Drops of 0.01 or less, and any rise, raise no event. Heals are silent.
            if (previous - value <= 0.01f)
            {
                return;
            }
            // The second argument is true when this drop was the one that killed the body.
            HealthDropped?.Invoke(previous - value, dead.value || value <= 0f);
        }

        /// <summary>
        /// How much of a hit lands on this body, for whichever region it landed on.
        /// </summary>
        /// <remarks>
        /// Head and torso hits are multiplied; every other region takes the hit as it is.
        /// </remarks>
        public static float ResolveDamage(float amount, DismembermentRegion region, float fatalMultiplier)
        {
            return Mathf.Max(0f, amount)
                * (IsFatalRegion(region) ? Mathf.Max(1f, fatalMultiplier) : 1f);
        }

        /// <summary>
        /// Whether a region is the head or the torso.
        /// </summary>
        public static bool IsFatalRegion(DismembermentRegion region)
        {
            // A combined mask counts as fatal if it holds either the head or the torso bit.
            return (region & (DismembermentRegion.Head | DismembermentRegion.Torso)) != 0;
        }

        /// <summary>
        /// Whether a region is a part with its own health, rather than one sharing the core.
        /// </summary>
        public static bool HasOwnHealth(DismembermentRegion region)
        {
            return RegionIndex(region) >= 0 && region != DismembermentRegion.Torso;
        }

        /// <summary>Which slot a region lives in, or -1 for no single region.</summary>
        public static int RegionIndex(DismembermentRegion region)
        {
            // Indexes by the single bit of the region.
            int bits = (byte)region;
            // Only values with exactly one bit set map to a slot. 0 and combined masks give -1.
            if (bits == 0 || (bits & (bits - 1)) != 0)
            {
                return -1;
            }

            int index = 0;
            // Counts shifts down to the bit. For example, bit value 8 becomes index 3.
            while ((bits >>= 1) != 0)
            {
                index++;
            }

            // A bit past the sixth slot is rejected, so a result is always a valid index into
            // parts.
            return index < RegionCount ? index : -1;
        }

        /// <summary>What a hit removes from the core: the limb share for an arm or leg, all of it otherwise.</summary>
        public static float CoreLoss(float applied, DismembermentRegion region, float limbShare)
        {
            applied = Mathf.Max(0f, applied);
            // The head has its own health but still spends the core in full. Only arms and legs
            // pass on a share. With the default share, a 40 point arm hit takes 10 off the core.
            return HasOwnHealth(region) && region != DismembermentRegion.Head
                ? applied * Mathf.Clamp01(limbShare)
                : applied;
        }

        /// <summary>
        /// What is left of a part after a hit.
        /// </summary>
        public static float PartAfter(float current, float applied)
        {
            return Mathf.Max(0f, current - Mathf.Max(0f, applied));
        }

        /// <summary>How many of the four limbs are gone, for the bleed over time.</summary>
        public static int MissingLimbs(DismembermentRegion severed)
        {
            int count = 0;
            DismembermentRegion[] limbs = { DismembermentRegion.LeftArm, DismembermentRegion.RightArm, DismembermentRegion.LeftLeg, DismembermentRegion.RightLeg };
            foreach (DismembermentRegion limb in limbs)
            {
                if ((severed & limb) != 0) count++;
            }
            return count;
        }

        /// <summary>
        /// Whether a target belongs to a player: a player's character, or a part severed from one.
        /// </summary>
        public static bool IsPlayerTarget(Transform target)
        {
            return target
                   && (target.GetComponentInParent<Player.NetworkPlayer>()
                       || target.GetComponentInParent<DetachedBodyPart>() is { IsPlayerPart: true });
        }

        /// <summary>
        /// Which part of a body a hit landed on.
        /// </summary>
        public static DismembermentRegion ResolveRegion(RaycastHit hit, NetworkHealth health)
        {
            return ResolveRegion(hit.transform, hit.rigidbody, health);
        }

        public static DismembermentRegion ResolveRegion(Transform hitTransform, Rigidbody hitBody, NetworkHealth health)
        {
            if (!health) return DismembermentRegion.None;
            var dismemberment = health.GetComponent<NetworkDismemberment>();
            if (dismemberment && hitBody)
            {
                DismembermentPart part = dismemberment.GetPartForRegion(hitBody);
                if (part) return part.Region;
            }

            if (!hitTransform) return DismembermentRegion.None;
            var hitbox = hitTransform.GetComponentInParent<Actors.ActorHitbox>();
            return hitbox ? hitbox.Region : DismembermentRegion.None;
        }


        /// <summary>
        /// How fast a hit can make something fly, from its momentum, capped and scaled for combat.
        /// </summary>
        public static float KnockbackSpeed(float impulse, float mass, float maximumSpeed)
        {
            // Mass is floored at 0.1 to avoid dividing by zero. For example, an impulse of 10 on
            // mass 2 gives 5, capped to maximumSpeed, then halved by CombatKnockback.
            float speed = Mathf.Min(Mathf.Max(0f, impulse) / Mathf.Max(0.1f, mass), Mathf.Max(0f, maximumSpeed));
            return CombatKnockback(speed);
        }

        /// <summary>
        /// What a capped knockback carries into a combat hit: half of it.
        /// </summary>
        public static float CombatKnockback(float cappedSpeed)
        {
            return Mathf.Max(0f, cappedSpeed) * 0.5f;
        }

        public static Vector3 CombatKnockback(Vector3 cappedVelocity)
        {
            return cappedVelocity * 0.5f;
        }

        /// <summary>
        /// Restores hit points on the server.
        /// </summary>
        public void ServerResetHealth()
        {
            if (!isServer)
            {
                return;
            }
            health.value = MaximumHealth;
            dead.value = false;
            bleedOwed = 0f;
            ServerRestoreParts();
        }

        /// <summary>Adds to the core without exceeding maximum. Dead bodies cannot be healed.
        /// </summary>
        public bool ServerHeal(float amount)
        {
            // NaN, infinite and non-positive amounts are refused, so a bad value cannot push
            // health off the scale.
            if (!isServer || dead.value || !float.IsFinite(amount) || amount <= 0f) return false;
            health.value = Mathf.Min(MaximumHealth, health.value + amount);
            return true;
        }

        public float ServerApplyDamage(DamageHit hit)
        {
            if (!isServer)
            {
                return 0f;
            }
            if (IsPlayerTarget(transform) && !(GetComponent<Player.IPlayerHealthPolicy>()?.AllowsPlayerDamage ?? false))
            {
                return 0f;
            }

            // Fatal regions are multiplied before both the core and the part take the hit. A 20
            // point head hit at 2.5 removes 50 from each.
            float applied = ResolveDamage(hit.Amount, hit.Region, fatalRegionMultiplier);
            if (applied <= 0f)
            {
                return 0f;
            }

            // A hit on a body that is already dead still reaches its parts.
            bool alreadyDead = dead.value;
            if (!alreadyDead)
            {
                // The core takes the whole of a head or torso hit and a limb hit's share.
                float core = Mathf.Max(0f, health.value - CoreLoss(applied, hit.Region, limbCoreShare));
                // A rescue policy can stop a lethal hit. The body is left at 1, its parts are not
                // damaged, and it does not die.
                if (core <= 0f
                    && (GetComponent<Player.IPlayerLethalDamagePolicy>()?.TryBeginRescue(hit) ?? false))
                {
                    health.value = 1f;
                    Damaged?.Invoke(applied, hit);
                    return applied;
                }

                if (core <= 0f)
                {
                    ServerKill();
                }
                else
                {
                    health.value = core;
                }
                Damaged?.Invoke(applied, hit);
            }

            // Only the head and limbs have a health of their own; the torso is the core.
            int regionIndex = HasOwnHealth(hit.Region) ? RegionIndex(hit.Region) : -1;
            if (dismemberment && regionIndex >= 0 && regionIndex < parts.Length && !dismemberment.IsSevered(hit.Region))
            {
                // The full multiplied hit lands on the part, not just the core share.
                float left = PartAfter(PartHealth(hit.Region), applied);
                parts[regionIndex] = TakenFor(MaximumLimbHealth, left);
                if (left <= 0f)
                {
                    // The part comes off in the same moment, along the line it was hit from.
                    Vector3 dir = hit.Direction.sqrMagnitude > 0.0001f ? hit.Direction.normalized : Vector3.up;
                    // Severing can kill by way of a fatal part, which is why the core is checked
                    // again below.
                    dismemberment.ServerSeverRegion(hit.Region, dir * severImpulse);
                }
            }

            // Severing a part can end up killing the body in the same hit.
            if (!alreadyDead && health.value <= 0f)
            {
                ServerKill();
                return applied;
            }
            return applied;
        }

        public void ServerKill()
        {
            // Player characters only die when their policy allows player damage. Otherwise this
            // does nothing.
            if (!isServer || IsPlayerTarget(transform) && !(GetComponent<Player.IPlayerHealthPolicy>()?.AllowsPlayerDamage ?? false))
            {
                return;
            }
            if (dead.value)
            {
                return;
            }
            // The final death hook runs before dead is set, while the body still reads as alive.
            GetComponent<Player.IPlayerFinalDeathPolicy>()?.BeforeFinalDeath();
            dead.value = true;
            health.value = 0f;
            if (ragdoll)
            {
                ragdoll.SetRagdolled(true);
            }
        }

        private void OnDeadChanged(bool value)
        {
            if (value)
            {
                Died?.Invoke();
                return;
            }
            Revived?.Invoke();
        }
    }

    /// <summary>
    /// What a hit lands on, and which part of that body it landed on — which is what decides what it takes.
    /// </summary>
    public readonly struct DamageHit : global::PurrNet.Packing.IPurrEquatable<DamageHit>
    {
        public float Amount { get; }
        public Vector3 Point { get; }
        public Vector3 Direction { get; }
        /// <summary>Which region of the body the hit landed on, which decides what it takes off.</summary>
        public DismembermentRegion Region { get; }

        public DamageHit(float amount, Vector3 point, Vector3 direction, DismembermentRegion region)
        {
            Amount = amount;
            Point = point;
            Direction = direction;
            Region = region;
        }
        public bool PurrEquals(DamageHit other)
        {
            // Compared exactly, with no tolerance: two hits differing by a rounding error count as
            // different.
            return other.Amount == Amount
                   && other.Point == Point
                   && other.Direction == Direction
                   && global::PurrNet.Packing.PurrEquality<DismembermentRegion>.Equals(other.Region, Region);
        }
    }
}
