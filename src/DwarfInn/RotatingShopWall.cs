/*
 * Turns a pivot by half turns, networked through a synced count of completed half turns. The
 * server increments the count, and each client then animates its displayed angle toward count ×
 * 180 at the rate HalfTurnSeconds sets. ServerCarry first clears each rider's dragged item and
 * station, then an observers RPC tells clients which players are riding. A client whose local
 * player is among them rotates that player about the pivot by exactly the angle the wall has
 * advanced each frame. The rails are active while the wall turns or a carry runs, and a give-up
 * time ends a carry that never reaches its target.
 */
using System.Collections.Generic;
using Interaction;
using PurrNet;
using Player;
using UnityEngine;

namespace DwarfInn
{
    /// The shop entrance: a wall with two compartments that turns by half turns.
    [UnityEngine.Scripting.Preserve]
    public sealed class RotatingShopWall : NetworkBehaviour
    {
        [Tooltip("What turns: an unscaled pivot holding the panel and the rails, so the rails are not stretched by the panel's scale. Empty turns this object.")]
        [SerializeField] Transform panel;
        [Tooltip("Invisible colliders round both compartments. Active only while the wall turns.")]
        [SerializeField] GameObject rails;
        [SerializeField, Min(0.25f)] float halfTurnSeconds = 2.5f;

        /// Half turns completed; an odd count means the wall is flipped.
        [SerializeField] SyncVar<int> completedHalfTurns = new(0);

        /// <summary>
        /// The pivot's local rotation captured in Awake; every displayed angle is applied on top of
        /// it about local Y.
        /// </summary>
        Quaternion closedRotation;
        /// <summary>
        /// Client-side angle in degrees, never wrapped; it grows by 180 with each half turn, so it
        /// can be compared directly with TargetAngle.
        /// </summary>
        float displayedAngle;
        NetworkPlayer carried;
        bool wasTurning;
        /// <summary>
        /// The wall angle the rider has already been rotated to; each frame only the difference
        /// from it is applied, so the rider is never turned twice for the same degrees.
        /// </summary>
        float carryAppliedAngle;
        float carryTargetAngle;
        float carryGiveUpAt;

        public bool IsMoving => IsTurning;
        public float HalfTurnSeconds => Mathf.Max(0.25f, halfTurnSeconds);
        public bool IsFlipped => (completedHalfTurns.value & 1) != 0;

        /// <summary>
        /// The wall counts as turning while the displayed angle is more than 0.1 degrees from the
        /// target for the synced count.
        /// </summary>
        bool IsTurning => Mathf.Abs(Mathf.DeltaAngle(displayedAngle, TargetAngle(completedHalfTurns.value))) > 0.1f;
        Transform Pivot => panel ? panel : transform;

        void Awake() => closedRotation = Pivot.localRotation;

        protected override void OnSpawned()
        {
            // On spawn the wall jumps straight to the synced angle, so a late joiner sees it at
            // rest instead of replaying every earlier turn.
            displayedAngle = TargetAngle(completedHalfTurns.value);
            ApplyRotation();
            SetRails(false);
        }

        protected override void OnDespawned()
        {
            carried = null;
            base.OnDespawned();
        }

        void Update()
        {
            bool turning = IsTurning;
            if (turning)
            {
                // The step is 180 × deltaTime / seconds; with 2.5 seconds per half turn that is 72
                // degrees per second, and MoveTowards never overshoots the target.
                displayedAngle = Mathf.MoveTowards(displayedAngle, TargetAngle(completedHalfTurns.value),
                    180f * Time.deltaTime / HalfTurnSeconds);
                ApplyRotation();
            }
            // wasTurning makes the sound play only on the first frame of a turn.
            if (turning && !wasTurning)
                InnSounds.PlayAt("Door/HeavyDoor", Pivot.position, 0.9f, 0.03f);
            wasTurning = turning;
            // The rails stay on while a local carry is still running, even after the wall itself
            // has stopped.
            SetRails(turning || carried);

            if (carried) CarryLocalPlayer();
        }

        /// Server only. Flips the wall and lifts whoever stands on it.
        public bool ServerCarry(IReadOnlyList<InteractionController> riders)
        {
            // Refused while a turn is still animating in the server's own view, so half turns
            // cannot stack.
            if (!isServer || IsMoving) return false;
            List<PlayerID> ids = new(riders != null ? riders.Count : 0);
            if (riders != null)
                for (int i = 0; i < riders.Count; i++)
                {
                    InteractionController rider = riders[i];
                    // A rider with no owner cannot be matched to a client, so it is skipped and
                    // nothing is dropped for it.
                    if (!rider || !rider.OwnerId.HasValue) continue;
                    // Drop whatever the rider drags and leave any station before the turn.
                    if (rider.DraggedItem) rider.DraggedItem.ServerDrop(rider);
                    if (rider.CurrentStation) rider.CurrentStation.ServerExit(rider);
                    ids.Add(rider.OwnerId.Value);
                }

            // The count from before the turn is sent, so each client works out the carry's start
            // and end angles without depending on when the synced value arrives.
            int from = completedHalfTurns.value;
            completedHalfTurns.value = from + 1;
            BeginCarryObserversRpc(ids.ToArray(), from);
            return true;
        }

        /// <summary>
        /// runLocally makes the calling side run the RPC too, so a host's own player is carried as
        /// well.
        /// </summary>
        [ObserversRpc(bufferLast: false, runLocally: true)]
        void BeginCarryObserversRpc(PlayerID[] riders, int fromHalfTurns)
        {
            // Each client moves only its own local player; a client with no local rider does
            // nothing.
            NetworkPlayer local = FindLocalRider(riders);
            if (!local) return;
            carried = local;
            carryAppliedAngle = TargetAngle(fromHalfTurns);
            carryTargetAngle = TargetAngle(fromHalfTurns + 1);
            // stop carrying if the turn has not finished by then
            carryGiveUpAt = Time.unscaledTime + HalfTurnSeconds * 2f + 1f;
        }

        void CarryLocalPlayer()
        {
            // Capping at the carry target means a later turn cannot move the rider further; the
            // step is the number of degrees the wall has turned since the last applied frame.
            float now = Mathf.Min(displayedAngle, carryTargetAngle);
            float step = now - carryAppliedAngle;
            if (step > 0f)
            {
                Transform body = carried.transform;
                CarryPose(Pivot.position, body.position, body.rotation, step,
                    out Vector3 position, out Quaternion rotation);
                body.SetPositionAndRotation(position, rotation);
                // Let physics see the moved rider at once.
                Physics.SyncTransforms();
                carryAppliedAngle = now;
            }
            // The 0.01-degree tolerance absorbs float error. The give-up time set in the RPC frees
            // the rider if the wall never gets there.
            if (carryAppliedAngle >= carryTargetAngle - 0.01f || Time.unscaledTime >= carryGiveUpAt)
                carried = null;
        }

        static NetworkPlayer FindLocalRider(PlayerID[] riders)
        {
            if (riders == null) return null;
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player && player.IsLocalPlayer && player.owner.HasValue)
                    for (int i = 0; i < riders.Length; i++)
                        if (riders[i] == player.owner.Value) return player;
            return null;
        }

        void SetRails(bool value)
        {
            if (rails && rails.activeSelf != value) rails.SetActive(value);
        }

        void ApplyRotation()
        {
            Pivot.localRotation = closedRotation * Quaternion.Euler(0f, displayedAngle, 0f);
        }

        /// <summary>
        /// Negative counts are treated as 0; three half turns give 540 degrees.
        /// </summary>
        public static float TargetAngle(int halfTurns) => Mathf.Max(0, halfTurns) * 180f;

        /// The position of a pivot's passenger after the pivot swings by `degrees` about Y.
        public static void CarryPose(Vector3 pivot, Vector3 start, Quaternion startRotation, float degrees,
            out Vector3 position, out Quaternion rotation)
        {
            // The offset from the pivot is rotated; with the pivot at the origin, a start of
            // (1,0,0) turned 180 degrees ends at (-1,0,0), and the facing turns by 180 degrees as
            // well.
            Quaternion turn = Quaternion.Euler(0f, degrees, 0f);
            position = pivot + turn * (start - pivot);
            rotation = turn * startRotation;
        }
    }
}
