using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Physical
{
    [RequireComponent(typeof(PhysicalItem))]
    [Preserve]
    public sealed class FirearmInteraction : Interaction.HeldItemInteraction
    {
        [SerializeField, Min(1)] private float range = 60f;
        [SerializeField, Min(0)] private float damage = 34f;
        [Tooltip("Impact impulse in newton-seconds, divided by the target's mass.")]
        [SerializeField, Min(0)] private float impactImpulse = 9f;
        [Tooltip("Ceiling on the speed one round can impart, so a light body is not launched.")]
        [SerializeField, Min(0)] private float maximumKnockbackSpeed = 2.4f;
        [Tooltip("Seconds between shots.")]
        [SerializeField, Min(0.05f)] private float cooldown = 0.35f;
        [SerializeField, Min(1)] private int magazineSize = 12;
        [Tooltip("Spare rounds carried with the weapon. Reloading draws from these, so ammunition is finite.")]
        [SerializeField, Min(0)] private int reserveAmmunition = 36;
        [Tooltip("Seconds the weapon is out of action while reloading.")]
        [SerializeField, Min(0.1f)] private float reloadSeconds = 1.4f;
        [Tooltip("Durability a reload gives back, so working the action clears a jam. Zero makes a jammed weapon permanently dead, which a game may want and this prototype does not.")]
        [SerializeField, Min(0)] private float jamClearRestores = 18f;
        // The same bar the health component sets for a swing, because a round severs a limb by the same mechanism and the two can only agree if they read the same number.
        [Tooltip("Damage a round must carry to take a limb off. Mirrors the health component's bar, so a shot does the same thing to a corpse as it would have done to the living body.")]
        [SerializeField, Min(0)] private float limbSeverDamage = 32f;
        [SerializeField, Min(0)] private float severImpulse = 2.5f;
        [SerializeField] private LayerMask hitMask = ~0;

        /// <summary>
        /// The value -1 means "not yet resolved". Rounds and Reserve read it as the configured
        /// magazine and reserve, so a client shows sensible numbers before the server has written
        /// anything.
        /// </summary>
        [SerializeField] private SyncVar<int> rounds = new(-1);
        [SerializeField] private SyncVar<int> reserve = new(-1);
        // The interval a reload occupies, in network ticks rather than seconds, so a client can turn the two it already holds into a fraction without any further message.
        [SerializeField] private SyncVar<uint> reloadStartTick = new(0u);
        [SerializeField] private SyncVar<uint> reloadEndTick = new(0u);

        private readonly RaycastHit[] hits = new RaycastHit[16];
        private float readyAt;

        /// <summary>True while a reload is underway, on every machine.</summary>
        public bool IsReloading => reloadEndTick.value != 0;

        /// <summary>How far through the reload the weapon is, in 0 .. 1.</summary>
        public float ReloadProgress => ReloadFraction(reloadStartTick.value, reloadEndTick.value, PreciseTick);

        public override string Prompt
        {
            get
            {
                if (IsReloading)
                {
                    return $"Reloading {Mathf.RoundToInt(ReloadProgress * 100f)}%";
                }

                if (!ConditionAllowsUse(out string condition))
                {
                    // With no spare rounds the reload hint is dropped, even though a reload can
                    // still clear a jam when jamClearRestores is above zero.
                    return Reserve <= 0 ? condition : condition + " Reload to clear";
                }

                if (Rounds > 0)
                {
                    return $"Fire  {Rounds}/{Reserve}";
                }

                return Reserve <= 0 ? "Out of ammunition" : $"Reload  0/{Reserve}";
            }
        }

        public override Interaction.InteractionChannel Channel => Interaction.InteractionChannel.Main;
        public override Interaction.InteractionMode Mode => Interaction.InteractionMode.Instant;
        public override int RequiredHands => 1;
        /// <summary>
        /// This tests the raw value against zero, so the unresolved -1 still counts as loaded.
        /// </summary>
        public override bool IsActionable => rounds.value != 0 && !IsReloading && ConditionAllowsUse(out _);
        public int Rounds => rounds.value >= 0 ? rounds.value : magazineSize;
        public int Reserve => reserve.value >= 0 ? reserve.value : reserveAmmunition;
        public int MagazineSize => magazineSize;
        public float ReloadSeconds => reloadSeconds;

        // Zero on a machine where the network manager or its tick module is absent.
        private double PreciseTick => networkManager && networkManager.tickModule != null ? networkManager.tickModule.syncedPreciseTick : 0;

        /// <summary>How far the given tick lies through the interval from start to end, in 0 .. 1; 1 when no interval is set.</summary>
        public static float ReloadFraction(uint startTick, uint endTick, double nowTick)
        {
            // Zero end marks "no reload", so an unset interval reads as complete. An end at or
            // before the start is also treated as complete, which keeps the subtraction below from
            // wrapping round the unsigned range.
            if (endTick == 0 || endTick <= startTick)
            {
                return 1f;
            }

            uint duration = endTick - startTick;
            // Example: start 100, end 128, now 114 gives 14 / 28 = 0.5. A client tick that is
            // still behind the start clamps to 0, and one past the end clamps to 1.
            return Mathf.Clamp01((float)((nowTick - startTick) / duration));
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            if (!isServer)
            {
                return;
            }

            // This only fills values still at -1, so ammunition the object already carries is not
            // overwritten on spawn.
            if (rounds.value < 0)
            {
                rounds.value = magazineSize;
            }

            if (reserve.value < 0)
            {
                reserve.value = reserveAmmunition;
            }
        }

        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason))
            {
                return false;
            }

            if (!ConditionAllowsUse(out reason))
            {
                return false;
            }

            if (IsReloading)
            {
                reason = $"Reloading {Mathf.RoundToInt(ReloadProgress * 100f)}%";
                return false;
            }

            if (Rounds <= 0)
            {
                reason = Reserve > 0 ? "Empty — reload." : "Out of ammunition.";
                return false;
            }

            // readyAt is only ever written on the server, so on a client this check compares
            // against zero.
            if (Time.time < readyAt)
            {
                reason = "Cycling.";
                return false;
            }

            return true;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            if (!isServer || !player || !item)
            {
                return;
            }

            // The server repeats the ammunition and cadence checks and does not rely on the
            // client's CanInteractWith having passed.
            if (rounds.value <= 0 || Time.time < readyAt)
            {
                return;
            }

            // The round is spent and the cooldown starts before the raycast, so a miss still costs
            // ammunition and durability.
            rounds.value--;
            readyAt = Time.time + cooldown;
            EmitActionNoise();
            Fire(player);
            ConsumeCondition(player);
        }

        private void Fire(Interaction.InteractionController player)
        {
            Vector3 origin = player.ActionOrigin;
            Vector3 direction = player.ActionDirection.normalized;
            if (!TryAimHit(player, origin, direction, out RaycastHit hit))
            {
                return;
            }

            ApplyShot(hit, direction);
        }

        public override bool TryGetAimBody(Interaction.InteractionController player, out Rigidbody body)
        {
            body = null;
            if (!player)
            {
                return false;
            }
            Ray aim = player.AimRay;

            // Player targets are never reported as an aim body, which matches ApplyShot ignoring
            // them entirely.
            if (!TryAimHit(player, aim.origin, aim.direction, out RaycastHit hit) || NetworkHealth.IsPlayerTarget(hit.transform))
            {
                return false;
            }

            body = hit.rigidbody;
            return body;
        }

        private bool TryAimHit(Interaction.InteractionController player, Vector3 origin, Vector3 direction, out RaycastHit hit)
        {
            hit = default;
            // Only 16 hits are kept. If a ray crosses more surfaces than that, the nearest may
            // fall outside the buffer.
            int count = Physics.RaycastNonAlloc(origin, direction, hits, range, DwarfInn.StainSurface.WithoutStains(hitMask), QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc is in no particular order, so the nearest surface is chosen by measuring rather than by trusting array position.
            float nearest = float.PositiveInfinity;
            int chosen = -1;
            for (int index = 0; index < count; index++)
            {
                RaycastHit candidate = hits[index];
                // This skips the shooter, anything parented under the shooter, and the weapon
                // itself, so a gun never hits its own holder.
                if (!candidate.transform || candidate.transform == player.transform || candidate.transform.IsChildOf(player.transform) || candidate.transform.IsChildOf(transform) || candidate.distance >= nearest)
                {
                    continue;
                }
                nearest = candidate.distance;
                chosen = index;
            }
            if (chosen < 0)
            {
                return false;
            }

            hit = hits[chosen];
            return true;
        }

        private void ApplyShot(RaycastHit hit, Vector3 direction)
        {
            // A shot does nothing to a player target: no damage, no severing and no knockback.
            if (NetworkHealth.IsPlayerTarget(hit.transform))
            {
                return;
            }
            NetworkHealth health = hit.transform.GetComponentInParent<NetworkHealth>();
            if (health)
            {
                // Damage is scaled by condition, so a worn gun hits for less. The sever test below
                // uses the unscaled damage.
                health.ServerApplyDamage(new DamageHit(damage * ConditionEffectiveness, hit.point, direction, NetworkHealth.ResolveRegion(hit, health)));
            }

            // A round can sever a limb as a swing does: same bar, checked the same way.
            RagdollHandle handle = hit.transform.GetComponentInParent<RagdollHandle>();
            if (handle && hit.rigidbody && damage >= limbSeverDamage && handle.CanSeverFromImpact(hit.rigidbody))
            {
                handle.ServerSeverFromImpact(hit.rigidbody, NetworkHealth.CombatKnockback(direction * severImpulse));
            }

            if (hit.rigidbody && !hit.rigidbody.isKinematic)
            {
                // The impulse goes through KnockbackSpeed with the body's mass and the speed cap,
                // then is applied as a velocity change. That keeps the cap in units of speed.
                hit.rigidbody.AddForceAtPosition(direction * NetworkHealth.KnockbackSpeed(impactImpulse, hit.rigidbody.mass, maximumKnockbackSpeed), hit.point, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        ///     How many rounds a reload moves into the magazine: as many as the gun is short of, limited by
        ///     what the owner has spare.
        /// </summary>
        public static int ResolveReloadAmount(int loaded, int magazine, int spare) =>
            Mathf.Max(0, Mathf.Min(Mathf.Max(0, magazine - loaded), Mathf.Max(0, spare)));

        /// <summary>
        ///     Starts a reload. It completes immediately when the server has no tick to count.
        /// </summary>
        public bool ServerReload()
        {
            if (!isServer || IsReloading)
            {
                return false;
            }

            // Resolve the ammunition the weapon enters the game with, rather than requiring that something
            // else spawned it through the initialiser first: that was how a weapon spawned bare failed to
            // reload, because the moves below guard on a value that had never been written.
            if (rounds.value < 0)
            {
                rounds.value = magazineSize;
            }
            if (reserve.value < 0)
            {
                reserve.value = reserveAmmunition;
            }

            // A jammed weapon reloads to clear the jam whether or not anything was spare, because working
            // the action is how the equipment restores itself and must not need ammunition.
            bool clearing = jamClearRestores > 0f && !ConditionAllowsUse(out _);
            // With no jam to clear, a reload that would move no rounds is refused, so the weapon
            // is not locked up for nothing.
            if (!clearing && ResolveReloadAmount(rounds.value, magazineSize, reserve.value) <= 0)
            {
                return false;
            }

            if (!networkManager || networkManager.tickModule == null)
            {
                ServerFinishReload();
                return true;
            }

            // The duration is rounded to whole ticks with a minimum of one. Example: 1.4 s at a
            // 0.02 s tick gives 70 ticks.
            int durationTicks = Mathf.Max(1, Mathf.RoundToInt(reloadSeconds / networkManager.tickModule.tickDelta));
            reloadStartTick.value = networkManager.tickModule.localTick;
            // The end is set after the start, so IsReloading turns true only once both values are
            // written.
            reloadEndTick.value = reloadStartTick.value + (uint)durationTicks;
            // The firing cadence waits out the reload.
            readyAt = Time.time + reloadSeconds;
            return true;
        }

        // Finishes a reload once its tick passes, server side only.
        private void Update()
        {
            if (!isServer || !IsReloading)
            {
                return;
            }

            // Without a tick module this finishes on the next frame. It is a fallback for an
            // interval that was started while ticks existed.
            if (networkManager && networkManager.tickModule != null && networkManager.tickModule.localTick < reloadEndTick.value)
            {
                return;
            }

            ServerFinishReload();
        }

        private void ServerFinishReload()
        {
            if (!isServer)
            {
                return;
            }

            int amount = ResolveReloadAmount(rounds.value, magazineSize, reserve.value);
            rounds.value += amount;
            // The amount is recomputed at completion rather than stored when the reload started,
            // so rounds fired or added in between are taken into account.
            reserve.value -= amount;
            // Working the action is the player-side repair, so the weapon restores a usable amount rather than filling.
            RestoreConditionOnReload(jamClearRestores);
            // Both ticks are cleared, and the zero end is what ends IsReloading on every machine.
            reloadStartTick.value = 0;
            reloadEndTick.value = 0;
            EmitActionNoise(0.35f);
        }
    }
}
