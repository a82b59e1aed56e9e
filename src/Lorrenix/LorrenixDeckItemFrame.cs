/*
 * Lets the server soft-parent a free item's network rigidbody to the ship deck it rests on. Held
 * items, pose-driven items and flying harpoon bolts get no parent.
 */
using Physical;
using PurrNet;
using UnityEngine;

namespace Lorrenix
{
    [RequireComponent(typeof(PhysicalItem), typeof(NetworkRigidbody))]
    public sealed class LorrenixDeckItemFrame : MonoBehaviour
    {
        PhysicalItem item; NetworkRigidbody networkBody; Rigidbody body;
        void Awake() { item = GetComponent<PhysicalItem>(); networkBody = GetComponent<NetworkRigidbody>(); body = GetComponent<Rigidbody>(); networkBody.useParentFramePositionError = true; }
        void FixedUpdate()
        {
            if (!networkBody || !networkBody.isSpawned || !networkBody.isServer || !item || !body) return;
            LorrenixShip ship = null;
            // The current ship is kept down to 0.35 local height, but a new ship needs 0.6. This
            // gap stops an item near the line from switching parent every step.
            if (item.State == PhysicalItemState.Free && !item.IsPoseDriven && GetComponent<LorrenixHarpoonBolt>()?.flying?.value != true)
                if (CanUseFrame(networkBody.softParent as LorrenixShip, body.position, true)) ship = networkBody.softParent as LorrenixShip;
                else foreach (LorrenixShip deck in LorrenixShip.Live) if (CanUseFrame(deck, body.position, false)) { ship = deck; break; }
            if (networkBody.softParent != ship) networkBody.SetSoftParent(ship);
        }
        public static bool CanUseFrame(LorrenixShip ship, Vector3 position, bool retaining)
        {
            // Fails for a missing ship or any non-finite coordinate.
            return ship && float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z)
                && ship.Contains(position) && ship.transform.InverseTransformPoint(position).y >= (retaining ? .35f : .6f);
        }
    }
}
