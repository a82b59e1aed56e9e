using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace DwarfInn
{
    /// <summary>
    /// Arms an <see cref="Evidence"/> offence while a player is in a guest-provisioned room, and disarms
    /// it the moment they leave. One place that decides what counts as trespassing, rather than each
    /// guest keeping its own unreliable account of who is where.
    /// </summary>
    [RequireComponent(typeof(Evidence))]
    [PreserveAttribute]
    public sealed class PlayerTrespass : NetworkBehaviour
    {
        private const float CheckInterval = 0.25f;

        [SerializeField] private Evidence evidence;
        private NetworkPlayer player;

        private float nextCheckAt;

        void Awake()
        {
            if (!evidence) evidence = GetComponent<Evidence>();
            player = GetComponent<NetworkPlayer>();
        }

        void Update()
        {
            if (!isServer || !evidence || Time.time < nextCheckAt) return;
            // Checked four times a second rather than every frame.
            nextCheckAt = Time.time + CheckInterval;

            bool trespassing = player && !player.IsDead
                                      && InnRoom.FindContaining(transform.position);
            // Written only on change, so the evidence is not re-set every check.
            if (evidence.IsActive != trespassing) evidence.ServerSetActive(trespassing);
        }
    }
}
