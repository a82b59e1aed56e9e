/*
 * Runs a mounted harpoon gun that a player first loads with a held bolt, then grips to aim and
 * fire, optionally trailing a recovery line. Aim input is gathered locally in Operate, sent in
 * throttled batches to InputServerRpc, and applied on the server to the synced yaw and pitch,
 * while Update smooths the visible cradle toward those values. A tethered shot keeps the bolt in
 * activeBolt; BoltContact attaches it to a swimmer or ship, and FixedUpdate enforces the rope
 * limits, tows or boards the target, and calls Recover or Release. All gun state changes happen on
 * the server, and the SyncVars carry them to every client.
 */
using System.Collections.Generic;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Scripting;

namespace Lorrenix
{
    [PreserveAttribute]
    public sealed class LorrenixHarpoon : LorrenixHandControl
    {
        /// <summary>
        /// Bolt sitting in boltSocket, ready to fire; Load sets it and Fire or BoltLost clear it.
        /// </summary>
        public SyncVar<LorrenixHarpoonBolt> loaded = new SyncVar<LorrenixHarpoonBolt>();
        /// <summary>
        /// Fired bolt still tied to this gun by the recovery line; only set when lineFitted was
        /// true at firing.
        /// </summary>
        public SyncVar<LorrenixHarpoonBolt> activeBolt = new SyncVar<LorrenixHarpoonBolt>();
        public SyncVar<NetworkIdentity> target = new SyncVar<NetworkIdentity>();
        public SyncVar<bool> reeling = new SyncVar<bool>();
        public SyncVar<bool> lineFitted = new SyncVar<bool>();
        public SyncVar<bool> provided = new SyncVar<bool>();
        /// <summary>
        /// Set each physics tick when a sweep finds something between the target and the gun; while
        /// true, Reeling reads false, so the rope stops shortening.
        /// </summary>
        public SyncVar<bool> blocked = new SyncVar<bool>();
        public SyncVar<float> yaw = new SyncVar<float>(0f), pitch = new SyncVar<float>(0f), ropeLength = new SyncVar<float>();
        public float maximumLength = 60f, reelSpeed = 3f, breakStretch = 12f;
        /// <summary>
        /// Starts well in the past so the first aim message passes the 0.045 s throttle in
        /// InputServerRpc.
        /// </summary>
        private double lastAim = -10;
        /// <summary>
        /// Reused hit buffer for every obstruction sweep in FixedUpdate.
        /// </summary>
        private readonly RaycastHit[] obstructionHits = new RaycastHit[48];
        /// <summary>
        /// Registry of spawned guns, filled in OnSpawned and emptied in OnDespawned; BoltContact
        /// scans it to count how many other guns already hold a target.
        /// </summary>
        public static readonly HashSet<LorrenixHarpoon> Live = new HashSet<LorrenixHarpoon>();

        public Transform muzzle, cradle, leftHand, rightHand;
        public Physical.ItemSocket boltSocket; public GameObject boltPrefab;
        private LorrenixItem equipment;

        /// <summary>
        /// Reeling has no effect while the line is obstructed.
        /// </summary>
        public bool Reeling { get { return reeling.value && !blocked.value; } }
        public float Tension
        {
            get
            {
                if (!activeBolt.value || !muzzle) return 0f;
                // Fraction of the allowed stretch in use. With ropeLength 20, breakStretch 12 and
                // the bolt 26 m away, tension is (26-20)/12 = 0.5. At 32 m it reaches 1, the same
                // distance at which FixedUpdate snaps the line.
                return Mathf.Clamp01((Vector3.Distance(muzzle.position, activeBolt.value.transform.position) - ropeLength.value) / breakStretch);
            }
        }

        public override string LeaveNoun { get { return "harpoon gun"; } }
        public override string ControlHint { get { return "Mouse / right stick aims · Main fires · X / B leaves"; } }
        /// <summary>
        /// Look input reaching this filter is zeroed, so the mouse or stick moves only the gun,
        /// through Operate.
        /// </summary>
        public override Vector2 FilterLook(Vector2 input) { return Vector2.zero; }
            /// <summary>
            /// nextSend throttles aim messages; armed stays false until the fire button has been
            /// seen released, so a press held over from gripping cannot fire.
            /// </summary>
            private float nextSend; private bool armed;
            /// <summary>
            /// Aim delta accumulated between sends; it is cleared after each InputServerRpc call.
            /// </summary>
            private Vector2 pendingAim;
            /// <summary>
            /// Locally displayed aim that the cradle is drawn with. showingGrip marks that it was
            /// seeded from the server values for the current grip.
            /// </summary>
            private float shownYaw, shownPitch; private bool showingGrip;
            private LineRenderer line;
            private void Awake() { equipment = GetComponent<LorrenixItem>(); }

        protected override bool Available { get { return equipment && equipment.IsInstalled; } }
        protected override bool ClaimsVesselControl { get { return false; } }
        public override bool IsActionable { get { return Available && !IsOccupied && !activeBolt.value; } }
        /// <summary>
        /// Gripping a loaded gun takes both hands. Loading takes only the hand holding the bolt.
        /// </summary>
        public override int RequiredHands { get { return loaded.value ? 2 : 1; } }
        public override string Prompt
        {
            get
            {
                if (!loaded.value) return "Load a physical harpoon bolt";
                return lineFitted.value ? "Grip harpoon · recovery line tied" : "Grip harpoon · UNTETHERED shot";
            }
        }
        public override Interaction.InteractionMode Mode
        {
            // Loading is a hold of Duration seconds, while gripping a loaded gun is instant.
            get { return loaded.value ? Interaction.InteractionMode.Instant : Interaction.InteractionMode.Hold; }
        }
        public override float Duration { get { return 0.75f; } }
        protected override bool IgnoreInteractionOccluder(Transform hit)
        {
            // Keeps the loaded bolt, or any of its children, from blocking the interaction ray
            // aimed at the gun.
            return base.IgnoreInteractionOccluder(hit) || (loaded.value && (hit == loaded.value.transform || hit.IsChildOf(loaded.value.transform)));
        }
        protected override void OnSpawned() { Live.Add(this); base.OnSpawned(); }
        public LorrenixShip Vessel
        {
            get
            {
                // The ship is found by walking up from the socket the gun item is installed in; it
                // is null when the item is not socketed.
                return !equipment || !equipment.Physical.Socket
                    ? null
                    : equipment.Physical.Socket.GetComponentInParent<LorrenixShip>();
            }
        }
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            reason = "";
            // No interaction is possible while a tethered bolt is out, the gun is taken, or the
            // session is missing or changing state.
            if (!Available || IsOccupied || activeBolt.value || LorrenixSessionState.Current == null ||
                LorrenixSessionState.Current.IsTransitioning)
                { reason = "Install a paid, idle harpoon gun."; return false; }
            if (!loaded.value)
            {
                // An unloaded gun only accepts a paid item of kind HarpoonBolt held in the
                // player's hand.
                var bolt = player.HeldItem ? player.HeldItem.GetComponent<LorrenixItem>() : null;
                if (!bolt || bolt.Unpaid || bolt.definition.kind != LorrenixItemKind.HarpoonBolt)
                {
                    reason = "Hold a paid harpoon bolt.";
                    return false;
                }
            }
            else if (!player.HandsFree) { reason = "Free both hands."; return false; }
            return true;
        }
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            string reason;
            // The checks are repeated on the server, because the held item or the gun state may
            // have changed since the client started the interaction.
            if (!isServer || !CanInteractWith(player, out reason)) return;
            if (!loaded.value)
            {
                Load(player.HeldItem.GetComponent<LorrenixHarpoonBolt>());
                return;
            }
            ship = Vessel;
            base.OnInteractionCompleted(player);
            // Cleared after entering control, so the fire button must be released once before a
            // shot can register.
            armed = false;
        }
        public bool Load(LorrenixHarpoonBolt bolt)
        {
            // Refuses when a bolt is already loaded or out on the line. Loaded and gun links are
            // only set after the socket accepts the physical item.
            if (!isServer || loaded.value || activeBolt.value || !bolt || !boltSocket) return false;
            if (!boltSocket.ServerPlace(bolt.GetComponent<Physical.PhysicalItem>())) return false;
            loaded.value = bolt; bolt.gun.value = this; return true;
        }
        protected override void Operate(Player.PlayerMotor motor)
        {
            var control = motor.GetAction("MainInteract");
            // Arms once the button is seen up; fire then needs a fresh press on a later frame.
            if (!control.IsPressed()) armed = true;
            bool fire = armed && control.WasPressedThisFrame();
            var look = motor.GetAction("Look");
            var delta = look.ReadValue<Vector2>();
            if (!showingGrip) { showingGrip = true; shownYaw = yaw.value; shownPitch = pitch.value; }
            // Pointer deltas are already per frame and are scaled to degrees. Stick values are
            // rates: a full deflection gives 90 degrees per second.
            Vector2 speed = look.activeControl?.device is Pointer ? delta * 0.12f : delta * 90 * Time.deltaTime;
            pendingAim += speed;
            // Local prediction uses the same limits as the server: yaw ±80, pitch -25 to 35.
            shownYaw = Mathf.Clamp(shownYaw + speed.x, -80, 80);
            shownPitch = Mathf.Clamp(shownPitch + speed.y, -25, 35);
            // Aim is sent at most every 0.05 s of unscaled time, but a fire press is sent at once.
            if (!fire && Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + 0.05f;
            InputServerRpc(pendingAim, fire); pendingAim = Vector2.zero;
        }
        [ServerRpc(requireOwnership: false)] public void InputServerRpc(Vector2 delta, bool fire, RPCInfo info = default)
        {
            // Any caller may send input, so Authorized gates it, and non-finite deltas are dropped
            // before they can reach the SyncVars.
            if (!Authorized(info) || !float.IsFinite(delta.x) || !float.IsFinite(delta.y)) return;
            // Aim messages arriving less than 0.045 s after the last applied one are dropped, not
            // added. Each applied message moves the aim by at most 9 degrees per axis.
            if (LorrenixWater.Seconds - lastAim >= 0.045)
            {
                lastAim = LorrenixWater.Seconds;
                yaw.value = Mathf.Clamp(yaw.value + Mathf.Clamp(delta.x, -9, 9), -80, 80);
                pitch.value = Mathf.Clamp(pitch.value + Mathf.Clamp(delta.y, -9, 9), -25, 35);
            }
            // A successful shot ends the operator's control of the gun.
            if (fire && Fire()) ServerExit(Controller);
        }
        public bool Fire()
        {
            if (!isServer || !Available || !loaded.value || activeBolt.value || LorrenixSessionState.Current == null ||
                LorrenixSessionState.Current.IsTransitioning) return false;
            // Shots are refused while 16 or more bolts are flying, counted over every bolt in the
            // loaded scenes.
            int inFlight = 0;
            foreach (var candidate in FindObjectsByType<LorrenixHarpoonBolt>(FindObjectsSortMode.None))
                if (candidate.flying.value) inFlight++;
            if (inFlight >= 16) return false;
            // Snaps the visual cradle to the authoritative aim so the shot leaves along the drawn
            // barrel.
            if (cradle) cradle.localRotation = Quaternion.Euler(-pitch.value, yaw.value, 0);
            var bolt = loaded.value;
            loaded.value = null;
            // Pitch is negated because a positive X rotation in Unity tilts forward downward.
            var direction = transform.rotation * Quaternion.Euler(-pitch.value, yaw.value, 0) * Vector3.forward;
            var vessel = Vessel;
            // Launch speed is 45 m/s plus the ship's velocity at the muzzle, so shots from a
            // moving hull keep its motion.
            bolt.Launch(this, muzzle.position, direction * 45f + (vessel ? vessel.PointVelocity(muzzle.position) : Vector3.zero), vessel);
            // Untethered shots drop the gun link, so later contact or loss reports from that bolt
            // are ignored.
            if (lineFitted.value) { activeBolt.value = bolt; ropeLength.value = maximumLength; }
            else bolt.gun.value = null;
            ShotObserversRpc(muzzle.position, direction);
            return true;
        }
        [ObserversRpc(runLocally: true)] public void ShotObserversRpc(Vector3 point, Vector3 direction)
        {
            LorrenixProjectileEffects.Burst(point, direction, .6f, new Color(.8f, .75f, .65f, .5f));
            LorrenixMechanismAudio.Emit(point, "Anchor");
        }
        public bool TieLine()
        {
            var state = LorrenixSessionState.Current;
            if (!isServer || !loaded.value || lineFitted.value || !Available || state == null || state.IsTransitioning ||
                state.ropes.value <= 0)
                return false;
            int lines = state.ropes.value;
            // FitLine decides whether a line can be tied and updates the rope count through lines.
            // The stock is only written back when it succeeds.
            if (!LorrenixBallistics.FitLine(loaded.value, lineFitted.value, ref lines))
                return false;
            state.ropes.value = lines;
            lineFitted.value = true;
            KnotObserversRpc();
            return true;
        }
        [ObserversRpc(runLocally: true)] public void KnotObserversRpc()
        {
            LorrenixMechanismAudio.Emit(transform.position, "Knot");
        }
        public void BoltContact(LorrenixHarpoonBolt bolt, NetworkIdentity selected)
        {
            // Only the current tethered bolt can attach a target.
            if (!isServer || activeBolt.value != bolt || !lineFitted.value || !selected) return;
            int claims = 0;
            foreach (var gun in Live) if (gun && gun != this && gun.target.value == selected) claims++;
            // A target already held by two other guns, or a swimmer already carrying a harpoon,
            // makes the line let go instead of attaching.
            if (claims >= 2 || selected is LorrenixSwimmer && ((LorrenixSwimmer)selected).harpoon.value)
                { Release(); return; }
            target.value = selected;
            // The rope starts at the current span, capped at maximumLength, so tension begins near
            // zero.
            ropeLength.value = Mathf.Min(maximumLength, Vector3.Distance(muzzle.position, bolt.transform.position));
            var swimmer = selected as LorrenixSwimmer;
            // Taking over a swimmer clears any rescuer and points the swimmer back at this gun.
            if (swimmer) { swimmer.rescuer.value = null; swimmer.harpoon.value = this; }
        }
        public void BoltLost(LorrenixHarpoonBolt bolt)
        {
            if (!isServer) return;
            // Release is called before loaded is cleared; it resets only the tether state, so
            // loaded must be cleared separately.
            if (activeBolt.value == bolt || loaded.value == bolt) { Release(); if (loaded.value == bolt) loaded.value = null; }
        }
        protected override void Update()
        {
            base.Update();
            if (Controller && Controller.IsLocallyControlled)
            {
                // While this client operates the gun, its predicted aim creeps toward the server
                // value at 20 degrees per second.
                shownYaw = Mathf.MoveTowards(shownYaw, yaw.value, Time.deltaTime * 20);
                shownPitch = Mathf.MoveTowards(shownPitch, pitch.value, Time.deltaTime * 20);
            }
            else
            {
                // Clearing showingGrip here makes the next Operate reseed the displayed aim from
                // the server values.
                showingGrip = false;
                // Other viewers follow the synced aim exponentially, closing about 1 - e^-18·dt of
                // the gap each frame.
                shownYaw = Mathf.Lerp(shownYaw, yaw.value, 1 - Mathf.Exp(-18 * Time.deltaTime));
                shownPitch = Mathf.Lerp(shownPitch, pitch.value, 1 - Mathf.Exp(-18 * Time.deltaTime));
            }
            if (cradle) cradle.localRotation = Quaternion.Euler(-shownPitch, shownYaw, 0);

            if (isServer && equipment && equipment.purchased.value && !provided.value)
            {
                // Marked before the configuration check, so a missing prefab or socket logs once
                // instead of every frame.
                provided.value = true;
                if (!boltPrefab || !boltSocket) { Debug.LogError("Missing harpoon bolt/socket configuration", this); return; }
                // The starter bolt is created at the socket, marked as purchased, spawned on the
                // network and then loaded.
                var instance = UnityProxy.Instantiate(boltPrefab, boltSocket.SnapPoint.position, boltSocket.SnapPoint.rotation);
                SceneManager.MoveGameObjectToScene(instance, gameObject.scene);
                instance.GetComponent<LorrenixItem>().purchased.value = true;
                networkManager.Spawn(instance);
                Load(instance.GetComponent<LorrenixHarpoonBolt>());
            }

            // The line is drawn only while a tethered bolt is out.
            if (!activeBolt.value || !lineFitted.value) { if (line) line.enabled = false; return; }
            if (!line)
            {
                var lineObject = new GameObject("Harpoon recovery line");
                lineObject.transform.SetParent(transform, false);
                line = lineObject.AddComponent<LineRenderer>();
                line.sharedMaterial = LorrenixPresentation.RopeMaterial;
                line.positionCount = 3;
                line.widthMultiplier = 0.035f;
            }
            var a = muzzle.position;
            var b = activeBolt.value.transform.position;
            line.enabled = true;
            line.SetPosition(0, a);
            // The midpoint sags by 0.2 × the slack, with the slack capped at 3 m. With rope 20 and
            // a span of 18, it drops 0.4 m; a taut or overstretched line stays straight.
            line.SetPosition(1, (a + b) * 0.5f + Vector3.down * Mathf.Clamp(ropeLength.value - Vector3.Distance(a, b), 0, 3) * 0.2f);
            line.SetPosition(2, b);
        }
        private void FixedUpdate()
        {
            if (!isServer || !isSpawned || !activeBolt.value || !lineFitted.value) return;
            var state = LorrenixSessionState.Current;
            if (!state || state.IsTransitioning) return;
            var bolt = activeBolt.value;
            float actual = Vector3.Distance(muzzle.position, bolt.transform.position);
            // The line snaps past maximumLength or past the rope length plus breakStretch.
            if (actual > maximumLength || actual > ropeLength.value + breakStretch) { Release(); return; }
            var vessel = Vessel;
            var vesselPoint = vessel && vessel.boardingPoint ? vessel.boardingPoint.position : muzzle.position;
            // Reset each tick and set again only when this tick's sweep finds an obstruction.
            blocked.value = false;
            if (target.value is LorrenixSwimmer swimmer)
            {
                // A dead swimmer, or one no longer swimming, ends the tow and returns the line.
                if (swimmer.GetComponent<Player.NetworkPlayer>().IsDead || !swimmer.swimming.value) { Recover(); return; }
                RaycastHit obstruction;
                // The path is swept from just above the swimmer to the boarding point, ignoring
                // the swimmer and the gun's own ship.
                if (LorrenixBallistics.Sweep(swimmer.transform.position + Vector3.up * 0.5f, vesselPoint, 0.2f,
                    obstructionHits, swimmer.transform, vessel ? vessel.transform : null, out obstruction)) blocked.value = true;
                else if (Reeling && swimmer.CanBoard(null)) { swimmer.ServerBoard(null); if (swimmer.boardStarted.value > 0) Recover(); }
            }
            else if (target.value is LorrenixShip contact)
            {
                RaycastHit obstruction;
                if (LorrenixBallistics.Sweep(bolt.transform.position, muzzle.position, 0.15f, obstructionHits,
                    contact.transform, vessel ? vessel.transform : null, out obstruction)) blocked.value = true;
                else if (Reeling)
                {
                    var direction = vessel ? vessel.transform.position - contact.transform.position : Vector3.zero;
                    direction.y = 0;
                    // Towing is horizontal and proportional to the gap, capped at reelSpeed. At 30
                    // m it is 2.4; at 50 m it is 4, clamped to 3 by default.
                    contact.AddTow(Vector3.ClampMagnitude(direction * 0.08f, reelSpeed));
                }
            }
            else if (Reeling && !bolt.flying.value)
            {
                RaycastHit obstruction;
                if (LorrenixBallistics.Sweep(bolt.transform.position, muzzle.position, 0.05f, obstructionHits,
                    bolt.transform, vessel ? vessel.transform : null, out obstruction)) blocked.value = true;
                else
                {
                    // A loose bolt that has landed is freed and pulled toward the muzzle at up to
                    // reelSpeed.
                    bolt.ServerDetach();
                    var body = bolt.GetComponent<Rigidbody>();
                    body.linearVelocity = Vector3.ClampMagnitude((muzzle.position - body.position) * 4f, reelSpeed);
                }
                // Within 0.7 m of the muzzle the bolt is treated as retrieved, even if the sweep
                // was blocked.
                if (actual < 0.7f) Recover();
            }
            // The rope shortens by reelSpeed per second while reeling, never below 0.5 m.
            if (Reeling) ropeLength.value = Mathf.Max(0.5f, ropeLength.value - reelSpeed * Time.fixedDeltaTime);
        }
        public Vector3 CrewPull(Vector3 position)
        {
            var vessel = Vessel;
            if (!Reeling || !vessel) return Vector3.zero;
            // Points from the given position toward a fixed spot in the ship's local space, with
            // length at most reelSpeed. It is zero when not reeling or not on a ship.
            return Vector3.ClampMagnitude(vessel.transform.TransformPoint(new Vector3(0, -0.8f, -5.8f))
                - position, reelSpeed);
        }
        private void Recover()
        {
            if (!isServer || !activeBolt.value || !lineFitted.value) return;
            var bolt = activeBolt.value; var state = LorrenixSessionState.Current;
            if (state)
            {
                bool fitted = lineFitted.value; int lines = state.ropes.value;
                // RecoverLine returns the line to the session stock. Both values are written back
                // only when it succeeds.
                if (LorrenixBallistics.RecoverLine(ref fitted, ref lines))
                {
                    state.ropes.value = lines;
                    lineFitted.value = fitted;
                }
            }
            // Release runs after the line is returned; the bolt is then detached and left at rest
            // where it is.
            Release();
            bolt.ServerDetach();
            bolt.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        }
        public void Release()
        {
            if (!isServer) return;
            // The swimmer's harpoon link is cleared only if it still points at this gun, so
            // another gun's claim is left alone.
            if (target.value is LorrenixSwimmer swimmer && swimmer.harpoon.value == this) swimmer.harpoon.value = null;
            if (activeBolt.value) activeBolt.value.gun.value = null;
            activeBolt.value = null; target.value = null; lineFitted.value = false; reeling.value = false; blocked.value = false; ropeLength.value = 0;
        }
        /// <summary>
        /// On despawn, the server clears the tether and destroys any bolt still loaded; every peer
        /// drops the gun from Live.
        /// </summary>
        protected override void OnDespawned() { if (isServer) { Release(); if (loaded.value) loaded.value.GetComponent<LorrenixItem>().DestroyItem(); } Live.Remove(this); base.OnDespawned(); }
    }
}
