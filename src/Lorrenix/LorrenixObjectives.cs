/*
 * Draws screen-space objective markers each frame from the local camera, and on the server drives
 * a deck animal cargo's agitation, rope wear and escape pushes. LorrenixObjectives brackets all
 * its placements between Begin and End on an ObjectiveMarkerPresenter, reading the current
 * LorrenixSessionState, mission markers, cached action objects and live players. LorrenixOstrich
 * raises agitation from sea amplitude and from FrightenNearby noise, wears its rope while cleated,
 * and shoves the loose animal sideways on a timer. Both use LorrenixWater.Seconds as the clock for
 * fuses and escape timing.
 */
using System;
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrenix
{
    /// <summary>In-world objective labels for cargo, contracts, departure, delivery, treasure and rescue.</summary>
    public sealed class LorrenixObjectives : MonoBehaviour
    {
        /// <summary>
        /// Fallback marker color, used when the session has no board and for generic objectives.
        /// </summary>
        public static readonly Color Blue = new Color(0.35f, 0.78f, 1f, 1f);
        public RectTransform markerPrototype;
        ObjectiveMarkerPresenter view;
        /// <summary>
        /// Action objects are cached and re-searched at most every half second rather than every
        /// frame.
        /// </summary>
        LorrenixAction[] actions = Array.Empty<LorrenixAction>();
        /// <summary>
        /// Unscaled time of the next action search; starting at zero makes the first LateUpdate
        /// fill the cache.
        /// </summary>
        float refresh;

        void Awake()
        {
            // The presenter is built from the prototype before it is hidden; a missing prototype
            // skips the hide.
            view = new ObjectiveMarkerPresenter(transform, markerPrototype);
            if (markerPrototype) markerPrototype.gameObject.SetActive(false);
        }

        /// <summary>
        /// Offers show only while loading on a run that has not failed, so Loading with failed true
        /// returns false.
        /// </summary>
        public static bool OfferVisible(LorrenixPhase phase, bool failed)
        {
            return phase == LorrenixPhase.Loading && !failed;
        }

        void LateUpdate()
        {
            LorrenixSessionState session = LorrenixSessionState.Current;
            Camera camera = NetworkPlayer.LocalViewCamera;
            view.Begin();
            // End is still called on this early exit, keeping Begin and End paired on every path.
            if (!session || !camera || session.IsTransitioning) { view.End(); return; }
            NetworkPlayer local = null;
            // The last owned live player wins; with none, held stays null and no cargo is hidden
            // as held.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player && player.isOwner) local = player;
            PhysicalItem held = local ? local.GetComponent<InteractionController>().HeldItem : null;
            foreach (LorrenixMissionMarker marker in LorrenixMissionMarker.Live)
            {
                if (!marker) continue;
                LorrenixCargo cargo = marker.GetComponent<LorrenixCargo>();
                if (cargo)
                {
                    // Skips cargo that is unaccepted, delivered, destroyed or in the local
                    // player's hands.
                    if (!cargo.accepted.value || cargo.Delivered || cargo.integrity.value <= 0f || held == cargo.GetComponent<PhysicalItem>()) continue;
                    // For example Wine at integrity 73.4 gives "Wine · 73%".
                    string label = cargo.kind.ToString() + " · " + cargo.integrity.value.ToString("0") + "%";
                    Color hue = session.Board ? session.Board.OfferColor(cargo.offerIndex.value) : Blue;
                    LorrenixExplosiveCargo volatileCargo = cargo.GetComponent<LorrenixExplosiveCargo>();
                    // Cargo with a lit fuse is skipped here and drawn in red by the later fuse
                    // pass; the icon is W for both wines, S for both sugars, O for ostrich, else
                    // P.
                    if (!volatileCargo || volatileCargo.fuseEnds.value <= 0d)
                        view.Place(camera, cargo.transform.position + Vector3.up * 0.8f, label, 0.06f, hue, volatileCargo && volatileCargo.fuseEnds.value > 0d ? "!" :
                            cargo.kind == LorrenixCargoKind.Wine || cargo.kind == LorrenixCargoKind.HeavyWine ? "W" :
                            cargo.kind == LorrenixCargoKind.Sugar || cargo.kind == LorrenixCargoKind.HeavySugar ? "S" :
                            cargo.kind == LorrenixCargoKind.Ostrich ? "O" : "P");
                    // Cargo markers stop here so they are never also treated as departure or offer
                    // markers.
                    continue;
                }
                if (marker.departure)
                {
                    if (session.phase.value != LorrenixPhase.Loading) continue;
                    // Departure checks pass false, while the return action below passes true.
                    bool ready = session.CanDepart(false, out string missingRequirement);
                    view.Place(camera, marker.transform.position + Vector3.up * 0.8f, ready ? "DEPART · HOLD" : DepartureLabel(missingRequirement), 0.06f, Blue, ready ? ">" : "!"); continue;
                }
                if (!marker.offer) continue;
                if (!OfferVisible(session.phase.value, session.Run && session.Run.failed.value)) continue;
                string quest = session.Board ? session.Board.Description(marker.offerIndex) : "CONTRACT";
                view.Place(camera, marker.transform.position + Vector3.up, quest, 0.06f,
                    session.Board ? session.Board.OfferColor(marker.offerIndex) : Blue, "!");
            }
            if (Time.unscaledTime >= refresh)
            {
                actions = FindObjectsByType<LorrenixAction>(FindObjectsSortMode.None);
                refresh = Time.unscaledTime + 0.5f;
            }
            foreach (LorrenixAction action in actions)
            {
                if (!action) continue;
                // The label depends on both action kind and phase, and null means no marker; for
                // example BuyRope shows only while loading with zero ropes.
                string label = action.action == LorrenixActionKind.Finish && session.phase.value == LorrenixPhase.Delivering ? "FINISH DELIVERY" :
                    action.action == LorrenixActionKind.Return && session.phase.value == LorrenixPhase.Settled ? session.CanDepart(true, out string missing) ? "RETURN · HOLD" : DepartureLabel(missing) :
                    action.action == LorrenixActionKind.BuyRope && session.phase.value == LorrenixPhase.Loading && session.ropes.value == 0 ? "RESUPPLY · ROPE" : null;
                if (label != null) view.Place(camera, action.transform.position + Vector3.up, label, 0.06f, Blue, "$");
            }
            // The delivery target is shown during both sailing and delivering, with different
            // text.
            if (session.phase.value == LorrenixPhase.Sailing || session.phase.value == LorrenixPhase.Delivering)
                view.Place(camera, LorrenixNavigationRules.DeliveryTarget(session.config.destinationDistance, false) + Vector3.up * 2f,
                    session.phase.value == LorrenixPhase.Delivering ? "UNLOAD CARGO" : "DELIVERY", 0.06f, Blue, ">");
            LorrenixTreasury treasury = session.GetComponent<LorrenixTreasury>();
            // Pending treasure is marked at a fixed world point, only during loading.
            if (session.phase.value == LorrenixPhase.Loading && treasury && treasury.pending.value)
                view.Place(camera, new Vector3(8f, 2f, 11f), "UNLOAD TREASURE / CASH OUT", 0.06f, Blue, "$");
            // Second pass for lit fuses: remaining time is fuseEnds minus the water clock, floored
            // at zero, so fuseEnds 105.3 at 100 shows "! FUSE 5.3".
            foreach (LorrenixMissionMarker marker in LorrenixMissionMarker.Live)
            {
                if (marker && marker.TryGetComponent(out LorrenixCargo cargo) && cargo.accepted.value && !cargo.Delivered && cargo.integrity.value > 0f &&
                    held != cargo.GetComponent<PhysicalItem>() && cargo.TryGetComponent(out LorrenixExplosiveCargo volatileCargo) && volatileCargo.fuseEnds.value > 0d)
                    view.Place(camera, cargo.transform.position + Vector3.up * 0.8f, "! FUSE " + Mathf.Max(0f, (float)(volatileCargo.fuseEnds.value - LorrenixWater.Seconds)).ToString("0.0"), 0.06f, Color.red, "!");
            }
            // Any live player who is not dead but incapacitated in the water gets a rescue timer
            // marker.
            foreach (NetworkPlayer player in NetworkPlayer.LivePlayers)
                if (player && !player.IsDead && player.TryGetComponent(out LorrenixSwimmer swimmer) && swimmer.Incapacitated)
                    view.Place(camera, player.transform.position + Vector3.up * 1.7f, "RESCUE · " + swimmer.rescue.value.ToString("0") + "s", 0.06f, new Color(1f, 0.4f, 0.3f), "!");
            view.End();
        }

        /// <summary>
        /// Substrings are tested in order and case-sensitively, so a reason mentioning both anchor
        /// and crew yields STOW ANCHOR.
        /// </summary>
        public static string DepartureLabel(string reason)
        {
            return reason.Contains("anchor") ? "STOW ANCHOR" : reason.Contains("harpoon") ? "RECOVER / RELEASE HARPOON" :
                reason.Contains("crew") ? "GATHER CREW" : reason.Contains("box") ? "LOAD CARGO" : "DEPART · CHECK REQUIREMENTS";
        }
    }

    /// <summary>Deck animal cargo: drag anchor, agitation from sea and noise, and escape attempts.</summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixOstrich : global::PurrNet.NetworkBehaviour, IPhysicalDragAnchorPolicy
    {
        LorrenixCargo cargo;
        PhysicalItem item;
        Rigidbody body;
        /// <summary>
        /// Server-only clock time of the next escape attempt.
        /// </summary>
        double nextEscape;
        /// <summary>
        /// Synced agitation in 0..1, starting at 0.2.
        /// </summary>
        public SyncVar<float> agitation = new SyncVar<float>(0.2f);
        public Vector3 DragAnchorLocal => new Vector3(0f, 0.7f, -1.25f);
        public bool IgnoreHandlerCollision => true;

        /// <summary>
        /// Falls off linearly to zero at the radius; distance 2, radius 8, strength 0.5 gives 0.5 ×
        /// 0.75 = 0.375, and non-finite or non-positive inputs give 0.
        /// </summary>
        public static float NoiseAgitation(float distance, float radius, float strength)
        {
            return float.IsFinite(distance) && float.IsFinite(radius) && float.IsFinite(strength) && radius > 0f && strength > 0f
                ? Mathf.Clamp01(strength) * Mathf.Clamp01(1f - Mathf.Max(0f, distance) / radius) : 0f;
        }

        public static void FrightenNearby(Vector3 point, float radius, float strength)
        {
            LorrenixSessionState session = LorrenixSessionState.Current;
            // Only the server applies fright, and not during transitions.
            if (!session || !session.isServer || session.IsTransitioning) return;
            foreach (LorrenixCargo cargo in session.Cargo)
            {
                if (!cargo || cargo.Delivered || !cargo.accepted.value || cargo.integrity.value <= 0f || !cargo.TryGetComponent(out LorrenixOstrich ostrich)) continue;
                ostrich.Frighten(NoiseAgitation(Vector3.Distance(point, cargo.transform.position), radius, strength));
            }
        }

        void Awake()
        {
            cargo = GetComponent<LorrenixCargo>();
            item = GetComponent<PhysicalItem>();
            body = GetComponent<Rigidbody>();
        }

        protected override void OnSpawned()
        {
            // The first escape attempt comes 15 seconds after spawning.
            if (isServer) nextEscape = LorrenixWater.Seconds + 15d;
        }

        void FixedUpdate()
        {
            LorrenixSessionState session = LorrenixSessionState.Current;
            if (!isServer || !isSpawned || !session || session.IsTransitioning || !cargo.accepted.value || cargo.Delivered) return;
            float seaAmplitude = LorrenixWater.Current ? LorrenixWater.Current.Amplitude(transform.position) : 0f;
            // Agitation drifts toward 0.15 plus sea amplitude at 0.04 per second, so a fright
            // spike from 1 to 0.15 on calm water fades in about 21 seconds.
            agitation.value = Mathf.MoveTowards(agitation.value, Mathf.Clamp01(0.15f + seaAmplitude), Time.fixedDeltaTime * 0.04f);
            // While cleated the rope wears by 0.004 + 0.012 × agitation per second, e.g. 0.016 at
            // full agitation, and no escape is tried.
            if (cargo.cleat.value >= 0)
            {
                cargo.ropeCondition.value = Mathf.Max(0f, cargo.ropeCondition.value - Time.fixedDeltaTime * (0.004f + agitation.value * 0.012f));
                return;
            }
            // No attempt while held, kinematic or before the timer is due.
            if (item.HolderCount > 0 || body.isKinematic || LorrenixWater.Seconds < nextEscape) return;
            // The timer resets even when the animal is off the ship and no push follows.
            nextEscape = LorrenixWater.Seconds + 15;
            if (!session.ship.Contains(transform.position)) return;
            Vector3 local = session.ship.transform.InverseTransformPoint(transform.position);
            // The push goes toward whichever side of the ship's local x axis the animal is already
            // on.
            Vector3 outward = session.ship.transform.right * (local.x >= 0 ? 1 : -1);
            // VelocityChange ignores mass; at agitation 0.5 this is 2.2 outward plus 2 upward.
            body.AddForce(outward * (1.2f + agitation.value * 2f) + Vector3.up * 2f, ForceMode.VelocityChange);
        }

        public void Frighten(float amount)
        {
            // Clients are ignored, and negative amounts count as zero.
            if (isServer) agitation.value = Mathf.Clamp01(agitation.value + Mathf.Max(0f, amount));
        }
    }
}
