/*
 * Runs a door's automatic behaviour on contact. On every peer it enables NavMeshObstacle carving
 * only while the door is locked. On the server, about every 0.05 s, it tests each live player and
 * guest body against the door's contact collider. Players can open the door by touch, or close it
 * from the side opposite the one it was opened from. Guests can only open it, and a locked door
 * only if it belongs to their assigned room. The contactBlocked latch stops one continuous touch
 * from opening and closing the door repeatedly; it clears only on a check where no body is
 * touching.
 */
using PurrNet;
using Gameplay;
using Player;
using UnityEngine;
using UnityEngine.AI;

namespace DwarfInn
{
    [RequireComponent(typeof(Door))]
    public sealed class PublicEntrance : MonoBehaviour
    {
        [SerializeField] private bool openOnPlayerBodyContact = true;
        private Door door;
        private NavMeshObstacle[] obstacles;
        private float nextCheck;
        private bool wasOpen;
        private bool contactBlocked;

        void Awake()
        {
            door = GetComponent<Door>();
            // Obstacles under inactive children are included as well, so they follow the lock
            // state once activated.
            obstacles = GetComponentsInChildren<NavMeshObstacle>(true);
            SetCarving(false);
        }

        void SetCarving(bool carve)
        {
            foreach (var obstacle in obstacles)
                if (obstacle && obstacle.enabled != carve) obstacle.enabled = carve;
        }

        /// <summary>
        /// The latch holds only while someone is touching. It stays set if it was already set, or
        /// if the door closed during this check. Example: wasOpen true, open false, touching true
        /// gives blocked. With touching false, the result is false whatever the other inputs.
        /// </summary>
        public static bool ContactOpeningBlocked(bool wasOpen,
            bool open, bool blocked, bool touching) =>
            touching && (blocked || (wasOpen && !open));

        void Update()
        {
            if (!door || Time.time < nextCheck) return;
            // Checks run at most 20 times per second. The carving update below also runs on
            // non-server peers.
            nextCheck = Time.time + .05f;
            // Carving is on only while the door is locked, so open or unlocked doors do not cut
            // holes in the navmesh.
            SetCarving(door.IsLocked);
            if (!door.isServer) return;
            // A close caused elsewhere since the last check also sets the latch, so a body already
            // pressed against the door does not reopen it.
            if (wasOpen && !door.IsOpen) contactBlocked = true;
            // This records the state before this check's own changes. ContactOpeningBlocked uses
            // it to catch a close made further down.
            wasOpen = door.IsOpen;
            var contact = door.ContactCollider;
            var touching = false;
            foreach (var player in NetworkPlayer.LivePlayers)
            {
                if (!player || player.IsDead || !player.IsPlayableRole) continue;
                var body = player.GetComponent<CharacterController>();
                if (!body || !body.enabled) continue;
                // The capsule is tested at the controller's world centre, with its radius, height
                // and skin width.
                var touch = DoorContact.Touches(contact,
                    body.transform.TransformPoint(body.center), body.radius, body.height,
                    body.skinWidth);
                touching |= touch;
                var crouching = player.VisualCrouching;
                // A contact-driven open or close happens only when the option is on, the latch is
                // clear and the door is unlocked.
                if (openOnPlayerBodyContact && !contactBlocked && !door.IsLocked && touch)
                {
                    // Closing requires the door's contact motion to have settled, and the player
                    // to be on the side opposite the one the door was opened from.
                    if (door.IsOpen && door.ContactMotionSettled &&
                        door.OpenPanelSide(player.transform.position) == -door.OpenedFromSide)
                    {
                        // Closing is a discrete safety event, not residual locomotion.
                        door.ServerSetOpen(false);
                        contactBlocked = true;
                    }
                    else if (!door.IsOpen && !crouching)
                        Open(player.transform.position);
                }
            }
            foreach (var guest in GuestActor.Live)
            {
                if (!guest || guest.IsDead) continue;
                var agent = guest.GetComponent<NavMeshAgent>();
                if (!agent || !agent.enabled) continue;
                var touch = DoorContact.Touches(contact,
                    agent.transform.position + Vector3.up * (agent.height * .5f - agent.baseOffset),
                    agent.radius, agent.height, 0f);
                touching |= touch;
                // Guests are not gated by openOnPlayerBodyContact and never close the door.
                if (!contactBlocked && !door.IsOpen && touch)
                {
                    // A guest automatically opens only their own assigned locked room.
                    if (!door.IsLocked || (guest.Room && guest.Room.Door == door)) Open(guest.transform.position);
                }
            }
            contactBlocked = ContactOpeningBlocked(wasOpen, door.IsOpen,
                contactBlocked, touching);
        }

        void Open(Vector3 position)
        {
            // Opening an already open door does nothing, so the latch is set only when this call
            // opens it.
            if (door.IsOpen) return;
            door.ServerUnlockAndOpen(position);
            contactBlocked = true;
        }
    }
}
