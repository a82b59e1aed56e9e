using System.Collections.Generic;
using Actors;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;


namespace DwarfInn
{
    /// <summary>
    /// A place where the inn's mess goes once someone decides it has been dealt with.
    /// A trigger: trash, dead bodies and body parts it accepts are despawned by the
    /// server as they enter.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    [Preserve]
    public sealed class DisposalZone : NetworkBehaviour
    {
        [SerializeField] bool acceptsBodies;
        [SerializeField] bool acceptsBodyParts;
        [Tooltip("Played on every peer as something goes in. Leave empty for a silent zone.")]
        [SerializeField] string disposalSound;
        [SerializeField] bool acceptsLightTrash = true;
        [SerializeField] bool acceptsHeavyTrash = true;

        // Items that entered and did not despawn are ignored rather than handled
        // again every frame afterwards.
        readonly HashSet<NetworkIdentity> disposing = new();

        // Separate from disposing, which exists so a frame of triggers does not
        // dispose of one thing twice. This one makes each thing sound only once,
        // even while it stays inside the zone.
        readonly HashSet<NetworkIdentity> heard = new();

        void OnTriggerStay(Collider other)
        {
            // Something already inside when it became acceptable is handled as if it
            // had just entered.
            OnTriggerEnter(other);
        }

        void OnTriggerEnter(Collider other)
        {
            // Checked on every peer, since the sound must play locally even where the peer does
            // not own the object.
            if (!other || !TryResolve(other, out NetworkIdentity identity, out var item))
            {
                return;
            }

            // Heard on every peer, whether or not this peer is the one that removes it.
            if (heard.Add(identity))
            {
                InnSounds.PlayAt(disposalSound, transform.position, 0.8f, 0.06f, 1f);
            }

            // Only the server may remove networked objects. Holders are told before
            // the despawn so nothing keeps a reference to an object that no longer exists.
            if (!isServer || !disposing.Add(identity))
            {
                return;
            }

            // Runs before the despawn, so embedded weapons are moved to the return point instead
            // of despawning with their holder.
            Physical.EmbeddedWeapon.ServerRescueFromDisposal(identity, ReturnPoint());

            if (item)
            {
                item.ServerPrepareForDespawn();
            }

            if (identity.isSpawned)
            {
                identity.Despawn();
            }
        }

        bool TryResolve(Collider other, out NetworkIdentity identity, out PhysicalItem item)
        {
            identity = null;
            item = other.GetComponentInParent<PhysicalItem>();

            // Body parts are checked first, so a part never falls through to the health or trash
            // rules.
            var part = other.GetComponentInParent<DetachedBodyPart>();
            if (part)
            {
                if (!acceptsBodyParts)
                {
                    return false;
                }
                identity = part.GetComponent<NetworkIdentity>();
                return identity;
            }

            var health = other.GetComponentInParent<NetworkHealth>();
            if (health)
            {
                // Living actors and player targets are never accepted, even dead ones, so only
                // non-player corpses go.
                if (!acceptsBodies || !health.IsDead || NetworkHealth.IsPlayerTarget(health.transform))
                {
                    return false;
                }
                identity = health.GetComponent<NetworkIdentity>();
                return identity;
            }

            var disposalItem = other.GetComponentInParent<DisposalItem>();
            if (!disposalItem || !AcceptsTrash(disposalItem.Kind, acceptsLightTrash, acceptsHeavyTrash))
            {
                return false;
            }

            identity = disposalItem.GetComponent<NetworkIdentity>();
            // PhysicalItem may also own the identity on some disposal prefabs.
            if (!identity && item)
            {
                identity = item.GetComponent<NetworkIdentity>();
            }

            return identity;
        }

        /// <summary>
        /// Whether a zone with these switches takes something of this kind. Static, so it
        /// can be tested without a live overlap.
        /// </summary>
        public static bool AcceptsTrash(DisposalKind kind, bool light, bool heavy)
        {
            // Any kind other than LightTrash counts as heavy.
            return kind == DisposalKind.LightTrash ? light : heavy;
        }

        /// <summary>
        /// Just past the zone's +x side, on the ground, for anything that has to be put
        /// back rather than despawned.
        /// </summary>
        Vector3 ReturnPoint()
        {
            Collider region = GetComponent<Collider>();
            Bounds bounds = region ? region.bounds : new Bounds(transform.position, Vector3.one);

            // An enabled barrier overlapping the zone counts as part of it, so the
            // return point lands clear of the barrier too.
            foreach (PlayerOnlyBarrier barrier in FindObjectsByType<PlayerOnlyBarrier>(FindObjectsSortMode.None))
            {
                Collider c = barrier.GetComponent<Collider>();
                if (c && c.enabled && c.bounds.Intersects(bounds))
                {
                    bounds.Encapsulate(c.bounds);
                }
            }

            // Cast from 7 units above the zone to find ground within 30 units; the point is lifted
            // 1.25 units clear of it. With no ground, it uses the zone's own height.
            Vector3 point = new Vector3(bounds.max.x + 1f, transform.position.y + 7f, bounds.center.z);
            if (Physics.Raycast(point, Vector3.down, out RaycastHit ground, 30f, ~0, QueryTriggerInteraction.Ignore))
            {
                point.y = ground.point.y + 1.25f;
            }
            else
            {
                point.y = transform.position.y + 1.25f;
            }
            return point;
        }

        /// <summary>
        /// Whether the target may go into the ditch: a detached body part or a piece of
        /// trash, never a player and never an actor.
        /// </summary>
        public static bool CanEnterDitch(Transform target)
        {
            if (!target || NetworkHealth.IsPlayerTarget(target))
            {
                return false;
            }

            var item = target.GetComponentInParent<PhysicalItem>();
            // A physical item is allowed only if it is trash or a body part; other carried items
            // are refused.
            if (item && !item.GetComponent<DisposalItem>() && !item.GetComponent<DetachedBodyPart>())
            {
                return false;
            }

            if (target.GetComponentInParent<DetachedBodyPart>())
            {
                return true;
            }

            // Anything with a BasicActor is refused even if it also carries a DisposalItem.
            return !target.GetComponentInParent<BasicActor>() && target.GetComponentInParent<DisposalItem>();
        }
    }
}
