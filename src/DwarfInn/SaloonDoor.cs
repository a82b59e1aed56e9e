/*
 * The server chooses a target angle for the panel every 0.05 seconds and syncs it; each instance
 * then eases its own angle toward that target with a damped spring. A live playable player whose
 * character-controller capsule touches the panel, or a living guest whose nav-agent capsule does,
 * opens it away from where they stand. Once the door is open, anyone inside the detection box
 * keeps it open. When nobody qualifies and the close delay has passed, the target returns to 0.
 * While the linked rotating wall turns, no one is checked, so the door closes.
 */
using PurrNet;
using Player;
using UnityEngine;

namespace DwarfInn
{
    /// A swinging saloon-style panel attached to a hinge. Players and guests touching the
    /// panel push it open; it springs shut once nobody is near it.
    [UnityEngine.Scripting.Preserve]
    public sealed class SaloonDoor : NetworkBehaviour
    {
        [SerializeField] Transform leaf;
        [SerializeField] RotatingShopWall rotatingWall;
        [SerializeField] Vector3 detectionSize = new(1.6f, 2.5f, 1.8f);
        [SerializeField] float swingSign = 1f;
        [SerializeField, Range(30f, 110f)] float openAngle = 85f;
        /// How long the panel waits after somebody lets go before it swings shut.
        [SerializeField, Min(0.05f)] float closeDelay = 0.35f;

        /// <summary>
        /// Synced target angle in degrees about the leaf's local Y: 0 is closed and ±openAngle ×
        /// swingSign is open.
        /// </summary>
        [SerializeField] SyncVar<float> target = new(0f);
        Quaternion closed;
        Collider panelCollider;
        Renderer panelRenderer;
        float angle;
        float velocity;
        float nextCheck;
        float occupiedUntil;

        protected override void OnSpawned()
        {
            if (leaf) closed = leaf.localRotation;
            // contact is tested against the panel's collider, or its renderer when it has none
            if (leaf)
            {
                panelCollider = leaf.GetComponentInChildren<Collider>(true);
                panelRenderer = leaf.GetComponentInChildren<Renderer>(true);
            }
            // Starting at the synced target with no speed means a door spawned while open does not
            // swing in from closed.
            angle = target.value;
            velocity = 0f;
        }

        void Update()
        {
            if (!isSpawned || !leaf) return;

            if (isServer && Time.time >= nextCheck)
            {
                // Limits the contact checks to about 20 per second.
                nextCheck = Time.time + 0.05f;
                bool occupied = false;
                if (!rotatingWall || !rotatingWall.IsMoving)
                {
                    foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                    {
                        if (!player || player.IsDead || !player.IsPlayableRole) continue;
                        CharacterController controller = player.GetComponent<CharacterController>();
                        if (!controller || !controller.enabled) continue;
                        // A point one unit above the feet, in the door's local space; its z sign
                        // tells which side of the door the person stands on.
                        Vector3 playerLocal = transform.InverseTransformPoint(
                            player.transform.position + Vector3.up);
                        bool touching = panelCollider
                            ? DoorContact.Touches(panelCollider, controller.transform.TransformPoint(controller.center), controller.radius, controller.height, controller.skinWidth)
                            : DoorContact.Touches(panelRenderer, controller.transform.TransformPoint(controller.center), controller.radius, controller.height, controller.skinWidth);
                        // && binds tighter than ||: a person qualifies by touching the panel, or
                        // by standing inside the detection box while the door is already open.
                        if (touching || Mathf.Abs(target.value) >= 1f &&
                            ShopDepartureArea.Contains(playerLocal, detectionSize))
                        {
                            // The angle is set only while the door is closed, so an open door is
                            // not flipped to the other side as people walk through. With z = 0.4,
                            // swingSign 1 and openAngle 85 the target is 85; with a negative z it
                            // is -85.
                            if (touching && Mathf.Abs(target.value) < 1f)
                                target.value = (playerLocal.z >= 0f ? 1f : -1f) * swingSign * openAngle;
                            occupiedUntil = Time.time + closeDelay;
                            occupied = true;
                            // The first qualifying player ends the search, and guests are then not
                            // checked.
                            break;
                        }
                    }

                    if (!occupied)
                    {
                        foreach (GuestActor guest in GuestActor.Live)
                        {
                            if (!guest || guest.IsDead) continue;
                            UnityEngine.AI.NavMeshAgent agent = guest.GetComponent<UnityEngine.AI.NavMeshAgent>();
                            if (!agent || !agent.enabled) continue;
                            Vector3 guestLocal = transform.InverseTransformPoint(
                                guest.transform.position + Vector3.up);
                            // The transform sits baseOffset above the agent's feet; the capsule centre is height / 2 above the feet.
                            Vector3 capsuleCenter = agent.transform.position +
                                Vector3.up * (agent.height * 0.5f - agent.baseOffset);
                            // Guests pass zero skin width, because a nav agent has none.
                            bool touching = panelCollider
                                ? DoorContact.Touches(panelCollider, capsuleCenter, agent.radius, agent.height, 0f)
                                : DoorContact.Touches(panelRenderer, capsuleCenter, agent.radius, agent.height, 0f);
                            if (touching || Mathf.Abs(target.value) >= 1f &&
                                ShopDepartureArea.Contains(guestLocal, detectionSize))
                            {
                                if (touching && Mathf.Abs(target.value) < 1f)
                                    target.value = (guestLocal.z >= 0f ? 1f : -1f) * swingSign * openAngle;
                                occupiedUntil = Time.time + closeDelay;
                                occupied = true;
                                break;
                            }
                        }
                    }
                }

                // occupiedUntil is renewed every time someone qualifies, so the door waits
                // closeDelay after the last contact before closing.
                if (!occupied && Time.time >= occupiedUntil) target.value = 0f;
            }

            // Runs on every instance each frame; only the target is networked.
            SpringStep(ref angle, ref velocity, target.value, Time.deltaTime);
            leaf.localRotation = closed * Quaternion.Euler(0f, angle, 0f);
        }

        /// The spring the presentation runs, one step across a frame's length.
        public static void SpringStep(ref float position, ref float speed, float goal, float seconds)
        {
            // A frame length of zero or less leaves both the position and the speed unchanged.
            if (seconds <= 0f) return;
            const float stiffness = 10f;
            float offset = position - goal;
            // Closed-form step of a damped oscillator that decays at rate 5 and oscillates at 10
            // radians per second; wind is the sine coefficient that matches the current speed at
            // the start of the step, so the result does not depend on how the frame is split.
            float wind = (speed + stiffness * 0.5f * offset) / stiffness;
            float cosine = Mathf.Cos(stiffness * seconds);
            float sine = Mathf.Sin(stiffness * seconds);
            float decay = Mathf.Exp(-stiffness * 0.5f * seconds);
            position = goal + decay * (offset * cosine + wind * sine);
            speed = decay * ((wind * stiffness - stiffness * 0.5f * offset) * cosine -
                (offset * stiffness + stiffness * 0.5f * wind) * sine);
            // Snaps to the goal once within 0.02 degrees and 0.02 degrees per second, which stops
            // endless tiny oscillation.
            if (Mathf.Abs(position - goal) < 0.02f && Mathf.Abs(speed) < 0.02f)
            {
                position = goal;
                speed = 0f;
            }
        }
    }
}
