using PurrNet;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// Base for stations a player boards. Occupancy is a SyncVar, so every client agrees
    /// on who holds the controls; exactly one player occupies at a time.
    /// </summary>
    public abstract class OccupiedStation : NetworkInteraction
    {
        /// <summary>
        /// Null when nobody occupies the station.
        /// </summary>
        public PlayerID? Occupant => occupant.value;
        public bool IsOccupied => occupant.value.HasValue;

        /// <summary>True when the given player is the current occupant.</summary>
        public bool IsInputAuthorized(PlayerID player)
        {
            // An empty station matches no player, since a null occupant never equals a PlayerID.
            return occupant.value == player;
        }

        /// <summary>Where the seat rides; the station's own transform when unset.</summary>
        public virtual Transform SeatAnchor => seatAnchor ? seatAnchor : transform;

        /// <summary>Noun used by the exit prompt, overridden by subclasses.</summary>
        public virtual string LeaveNoun => "station";

        /// <summary>Where the player is placed when leaving. Keep it clear of the
        /// station collider or the raycast will immediately target the station again.</summary>
        public Transform ExitAnchor => exitAnchor ? exitAnchor : transform;

        /// <summary>Camera pivot while seated. Falls back to the seat.</summary>
        public virtual Transform CameraAnchor => cameraAnchor ? cameraAnchor : SeatAnchor;

        /// <summary>True for a hiding place rather than a seat: the occupant's body is hidden
        /// while inside.</summary>
        public bool ConcealsOccupant => concealsOccupant;

        [SerializeField]
        protected Transform seatAnchor;
        [SerializeField]
        protected Transform cameraAnchor;
        [Tooltip("Where the player is placed when leaving. Keep it clear of the station collider.")]
        [SerializeField]
        protected Transform exitAnchor;
        [Tooltip("Hide the occupant's body while inside, as in a wardrobe or a barrel.")]
        [SerializeField]
        protected bool concealsOccupant;

        /// <summary>
        /// Clients only read this; changes come from the station's server logic.
        /// </summary>
        [SerializeField]
        protected SyncVar<PlayerID?> occupant = new();

        /// <summary>
        /// Runs on the server to release the given player from the station.
        /// </summary>
        internal abstract void ServerExit(InteractionController player);
    }
}
