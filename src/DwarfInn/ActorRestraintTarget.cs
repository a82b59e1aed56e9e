/*
 * Makes an actor a focus-only interaction target. Restraint, health and guest components on the
 * same object fill any field left unassigned, and interaction is accepted only while a restraint
 * exists and the health is not dead.
 */
using Actors;
using Gameplay;
using Interaction;
using Physical;
using UnityEngine;

namespace DwarfInn
{
    [DisallowMultipleComponent]
    public sealed class ActorRestraintTarget : NetworkInteraction
    {
        [SerializeField] private ActorRestraint restraint;
        [SerializeField] private NetworkHealth health;
        [SerializeField] private GuestActor guest;

        public override bool FocusOnly => true;
        public ActorRestraint Restraint => restraint;
        public GuestActor Guest => guest;

        private void Awake()
        {
            if (!restraint) restraint = GetComponent<ActorRestraint>();
            if (!health) health = GetComponent<NetworkHealth>();
            if (!guest) guest = GetComponent<GuestActor>();
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            // A missing health component counts as alive, so only a missing restraint or a dead
            // health blocks interaction.
            if (restraint && (!health || !health.IsDead)) { reason = string.Empty; return true; }
            reason = "Victim is unavailable."; return false;
        }
    }
}
