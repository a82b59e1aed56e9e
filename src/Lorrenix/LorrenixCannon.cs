/*
 * Runs a networked cannon through a load cycle of powder, ball, ramming and firing, with the stage
 * held in a synced integer so every peer shows the same prompt, interaction mode and hand count.
 * Crew interactions finish in OnInteractionCompleted on the server, which consumes held supplies
 * for the first two stages, hands the ramrod over to the base hand-control at the ramming stage,
 * and fires at the last stage. While ramming, Operate gathers vertical look input on the
 * controlling client and sends it in batches to the server, which advances depth through
 * LorrenixBallistics.Ram until it reports the ball seated. Firing spawns the projectile on the
 * server, resets the synced state and broadcasts a shot RPC. The feedback component on the same
 * object turns that RPC into smoke, recoil and sound on every peer.
 */
using Interaction;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Lorrenix
{
    /// <summary>Four-stage bow loader bound to a physical socket. Crew interactions
    /// validate supply and ram movement; the authoritative ball fires only at the final stage.</summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class LorrenixCannon : LorrenixHandControl
    {
        public GameObject projectilePrefab;
        public Transform muzzle;
        /// <summary>
        /// Update slides the ramrod along local z from ramDepth, and it slides the cord from
        /// cordPull.
        /// </summary>
        public Transform ramrod;
        public Transform leftHand, rightHand, cord;

        /// <summary>
        /// Taken from the same GameObject, and Available depends on it being installed.
        /// </summary>
        LorrenixItem equipment;
        /// <summary>
        /// nextSend limits ram RPCs to one per 0.05 s, pending sums look input between sends, and
        /// cordPull decays from 1 to 0 after a shot.
        /// </summary>
        float nextSend;
        float pending;
        float cordPull;
        /// <summary>
        /// 0 means empty, 1 means powder in, 2 means ball in and awaiting the ram, and 3 means
        /// seated and ready to fire. Fire sets it back to 0.
        /// </summary>
        public SyncVar<int> loadStage = new(0);
        public SyncVar<float> ramDepth = new(0f);
        public SyncVar<bool> retracting = new(false);
        /// <summary>
        /// Starts at -10 so the first ram RPC always clears the 0.045 s spacing check.
        /// </summary>
        double lastInput = -10;

        public Quaternion AimRotation => muzzle ? muzzle.rotation : transform.rotation;
        public Vector3 MuzzlePosition => muzzle ? muzzle.position : transform.position;

        void Awake()
        {
            equipment = GetComponent<LorrenixItem>();
            var feedback = GetComponent<LorrenixCannonFeedback>();
            // The smoke material goes into a static slot, so the last cannon to wake sets it for
            // every projectile effect.
            if (feedback && feedback.smokeMaterial)
                LorrenixProjectileEffects.SmokeMaterial = feedback.smokeMaterial;
        }
        public override string LeaveNoun => "ramrod";
        public override string ControlHint =>
            "Hold Main · push then retract with mouse / right stick · X / B leaves";
        /// <summary>
        /// Zeroes the horizontal look component, so only vertical motion passes through.
        /// </summary>
        public override Vector2 FilterLook(Vector2 input) => new(input.x, 0);
        protected override bool Available => equipment && equipment.IsInstalled;
        protected override bool ClaimsVesselControl => false;
        public override bool IsActionable => Available && !IsOccupied;
        /// <summary>
        /// Stage 2 is instant, so it goes straight into ram control. The other stages are held for
        /// Duration: 0.25 s for the cord and 1.5 s for loading.
        /// </summary>
        public override Interaction.InteractionMode Mode
            => loadStage.value == 2 ? Interaction.InteractionMode.Instant : Interaction.InteractionMode.Hold;
        public override float Duration => loadStage.value == 3 ? 0.25f : 1.5f;
        public override int RequiredHands => loadStage.value == 2 ? 2 : 1;
        public override string Prompt => loadStage.value switch
        {
            0 => "Insert powder charge", 1 => "Insert cannonball",
            2 => retracting.value ? "Grip ramrod · retract" : "Grip ramrod · push then retract",
            _ => "Pull firing cord · fixed barrel"
        };

        /// <summary>
        /// The failure reason reuses Prompt. For example, at stage 1 holding powder, the check
        /// fails with "Insert cannonball".
        /// </summary>
        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = "";
            var session = LorrenixSessionState.Current;
            if (!Available) { reason = "Install a paid cannon first."; return false; }
            // When the cannon is occupied, that reason wins over the travelling message.
            if (!session || session.IsTransitioning || IsOccupied)
            { reason = IsOccupied ? "Ramrod in use." : "Travelling."; return false; }
            if (loadStage.value < 2)
            {
                var held = player.HeldItem ? player.HeldItem.GetComponent<LorrenixItem>() : null;
                if (!LorrenixSupplies.Valid(held,
                    loadStage.value == 0 ? LorrenixItemKind.PowderCharge : LorrenixItemKind.Cannonball))
                { reason = Prompt; return false; }
            }
            else if (!player.HandsFree) { reason = "Put away the held item."; return false; }
            return true;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // The check runs again on the server because the stage, the occupant or the held item
            // may have changed since the client started.
            if (!isServer || !CanInteractWith(player, out _)) return;
            if (loadStage.value < 2)
            {
                if (!LorrenixSupplies.Consume(player,
                    loadStage.value == 0 ? LorrenixItemKind.PowderCharge : LorrenixItemKind.Cannonball)) return;
                // The stage advances only when the supply was actually consumed.
                loadStage.value++;
                return;
            }
            if (loadStage.value == 2)
            {
                // Resolves the vessel the socket sits on, or null when the cannon is unsocketed,
                // before handing over to the base completion.
                ship = equipment.Physical.Socket
                    ? equipment.Physical.Socket.GetComponentInParent<LorrenixShip>() : null;
                base.OnInteractionCompleted(player);
                return;
            }
            // The result of Fire is ignored, so a refused shot leaves stage 3 in place for another
            // try.
            Fire();
        }

        protected override void Operate(Player.PlayerMotor motor)
        {
            // Letting go of Main asks the server to end control.
            if (!motor.GetAction("MainInteract").IsPressed()) { ReleaseRamServerRpc(); return; }
            var look = motor.GetAction("Look");
            var value = look.ReadValue<Vector2>();
            // Mouse deltas are already per frame and are scaled by 0.008, so 50 units up adds 0.4.
            // Stick input is scaled by time, so holding fully up for 1 s adds 1.5.
            pending += look.activeControl?.device is Pointer
                ? value.y * .008f : value.y * Time.deltaTime * 1.5f;
            // Unscaled time keeps the send rate steady under time scaling. Input from frames that
            // skip a send stays in pending.
            if (Time.unscaledTime < nextSend) return;
            nextSend = Time.unscaledTime + .05f;
            RamServerRpc(pending);
            pending = 0;
        }

        [ServerRpc(requireOwnership: false)]
        void RamServerRpc(float delta, RPCInfo info = default)
        {
            // The call is rejected for an unauthorized sender, a stage other than 2, or a gap
            // under 0.045 s on the water clock. A rejected delta is not resent.
            if (!Authorized(info) || loadStage.value != 2 ||
                LorrenixWater.Seconds - lastInput < .045) return;
            lastInput = LorrenixWater.Seconds;
            var depth = ramDepth.value;
            var retract = retracting.value;
            // Ram updates the retract flag and depth through ref and returns true once the ball is
            // seated.
            var seated = LorrenixBallistics.Ram(ref retract, ref depth, delta);
            ramDepth.value = depth;
            retracting.value = retract;
            // The rope sound plays only for movement above 0.01.
            if (Mathf.Abs(delta) > .01f) WorkObserversRpc();
            if (seated)
            {
                loadStage.value = 3;
                // Seating advances to the firing stage and ends the current controller's session.
                ServerExit(Controller);
            }
        }

        [ServerRpc(requireOwnership: false)]
        void ReleaseRamServerRpc(RPCInfo info = default)
        { if (Authorized(info)) ServerExit(Controller); }

        [ObserversRpc(runLocally: true)]
        void WorkObserversRpc() => LorrenixMechanismAudio.Emit(transform.position, "Rope");

        protected override void Released() => pending = 0;

        protected override void Update()
        {
            base.Update();
            // A depth of 0 puts the ramrod at z 1.65, and each unit moves it 0.6 inward, so 0.5
            // gives 1.35.
            if (ramrod) ramrod.localPosition = new Vector3(0, 0, 1.65f - ramDepth.value * .6f);
            // cordPull decays by 4 per second, so a full pull returns in 0.25 s and lowers the
            // cord by up to 0.12.
            cordPull = Mathf.MoveTowards(cordPull, 0f, Time.deltaTime * 4);
            if (cord) cord.localPosition = new Vector3(.25f, .1f - .12f * cordPull, -.25f);
        }

        /// <summary>Server-only authoritative shot; the visible seated ball is removed when fire occurs.</summary>
        public bool Fire(bool crewFired = true)
        {
            // Beyond the state checks, the shot is refused while 24 or more cannonballs exist in
            // the loaded scenes.
            if (!isServer || loadStage.value != 3 || !Available || !projectilePrefab || !muzzle ||
                !LorrenixSessionState.Current || LorrenixSessionState.Current.IsTransitioning ||
                FindObjectsByType<LorrenixCannonball>(FindObjectsSortMode.None).Length >= 24) return false;
            var position = MuzzlePosition;
            var direction = AimRotation * Vector3.forward;
            var vessel = equipment.Physical.Socket
                ? equipment.Physical.Socket.GetComponentInParent<LorrenixShip>() : null;
            // Spawns 0.15 ahead of the muzzle along the aim, facing the aim.
            var ball = Object.Instantiate(projectilePrefab, position + direction * .15f,
                Quaternion.LookRotation(direction));
            // Puts the ball in the cannon's scene rather than whatever scene is active.
            SceneManager.MoveGameObjectToScene(ball, gameObject.scene);
            var projectile = ball.GetComponent<LorrenixCannonball>();
            projectile.crewFired = crewFired;
            projectile.sourceVessel = vessel;
            // The ball leaves at 38 along the aim plus the vessel's velocity at the muzzle. A ship
            // moving 5 forward with a forward aim gives 43.
            projectile.launchVelocity = direction * 38 + (vessel ? vessel.PointVelocity(position) : Vector3.zero);
            networkManager.Spawn(ball);
            // The state resets only after a successful spawn, so the next load starts from empty.
            loadStage.value = 0; ramDepth.value = 0; retracting.value = false;
            ServerReportShot(position, direction);
            LorrenixOstrich.FrightenNearby(position, 60, .5f);
            return true;
        }

        /// <summary>Authoritative record that the mounted piece completed a shot; observers show feedback.</summary>
        public void ServerReportShot(Vector3 origin, Vector3 direction)
        { if (isServer) ShotObserversRpc(origin, direction); }

        [ObserversRpc(runLocally: true)]
        void ShotObserversRpc(Vector3 origin, Vector3 direction)
        {
            // Because of runLocally, the server also kicks its own cord.
            cordPull = 1;
            var feedback = GetComponent<LorrenixCannonFeedback>();
            if (feedback) feedback.Shot(origin, direction);
        }
    }

    /// <summary>Local muzzle smoke, barrel recoil and shared Lorrenix audio for cannon actions.</summary>
    public sealed class LorrenixCannonFeedback : MonoBehaviour
    {
        public Transform barrel;
        public Material smokeMaterial;
        public AudioClip shotClip, loadClip;
        /// <summary>
        /// Counts the Shot calls seen on this peer.
        /// </summary>
        public int ShotCount { get; private set; }

        LorrenixCannon cannon;
        Quaternion restRotation;
        Vector3 restPosition;
        ParticleSystem smoke;
        float recoil;
        /// <summary>
        /// A value of -1 means no stage has been seen yet, so the first observed stage records
        /// silently.
        /// </summary>
        int stage = -1;

        void Awake()
        {
            cannon = GetComponent<LorrenixCannon>();
            if (barrel) { restRotation = barrel.localRotation; restPosition = barrel.localPosition; }
        }

        void LateUpdate()
        {
            if (!cannon || !cannon.isSpawned) return;
            if (stage != cannon.loadStage.value)
            {
                // The load sound plays only when the stage rises, not on the reset to 0 after
                // firing.
                if (stage >= 0 && cannon.loadStage.value > stage)
                    Play(loadClip, "CannonLoad", -22, 20, transform.position);
                stage = cannon.loadStage.value;
            }
            // Recoil decays by 0.65 per second, so the 0.12 kick returns in about 0.18 s.
            recoil = Mathf.MoveTowards(recoil, 0f, Time.deltaTime * .65f);
            if (barrel)
            {
                barrel.localRotation = restRotation;
                barrel.localPosition = restPosition - Vector3.forward * recoil;
            }
        }

        /// <summary>Local muzzle smoke for every participant after the authoritative shot RPC.</summary>
        public void Shot(Vector3 origin, Vector3 direction)
        {
            ShotCount++;
            recoil = .12f;
            Play(shotClip, "CannonShot", -12, 140, origin);
            // The particle system is built on the first shot and reused afterwards.
            if (!smoke)
            {
                var smokeObject = new GameObject("Cannon muzzle smoke");
                smokeObject.transform.SetParent(transform, false);
                smoke = smokeObject.AddComponent<ParticleSystem>();
                smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = smoke.main;
                // It has no continuous emission. Each shot is a burst of 18 from Emit, and world
                // simulation keeps released smoke from following the cannon.
                main.playOnAwake = false; main.loop = false; main.duration = .3f;
                main.maxParticles = 48; main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .65f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3); main.startSize = new ParticleSystem.MinMaxCurve(.12f, .3f);
                var emission = smoke.emission; emission.rateOverTime = 0;
                var shape = smoke.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 18; shape.radius = .08f;
                var color = smoke.colorOverLifetime; color.enabled = true;
                var gradient = new Gradient();
                // The colour shifts from orange to grey within the first fifth of each particle's
                // life, while alpha fades from 0.65 to 0.
                gradient.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, .76f, .37f), 0f), new GradientColorKey(new Color(.64f, .67f, .68f), .2f) },
                    new[] { new GradientAlphaKey(.65f, 0f), new GradientAlphaKey(0f, 1f) });
                color.color = gradient;
                var size = smoke.sizeOverLifetime; size.enabled = true;
                // Each particle grows from 0.4 to 2 times its start size over its life.
                size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .4f, 1, 2));
                var renderer = smokeObject.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = smokeMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            smoke.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            if (!smoke.isPlaying) smoke.Play();
            smoke.Emit(18);
        }

        /// <summary>
        /// Converts decibels to linear volume, so -12 dB gives about 0.25 and -22 dB about 0.079.
        /// Pitch varies by up to 4%, and the sound is skipped when there is no clip or no audio
        /// service.
        /// </summary>
        static void Play(AudioClip clip, string key, float db, float distance, Vector3 position)
        {
            if (!clip || Mosaic.Audios.Runtime.AudioSystem.Service == null) return;
            Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest {
                Key = "Lorrenix/" + key, ChannelKey = "SFX", Clip = clip,
                SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData {
                    Position = position, SpatialBlend = 1, MinDistance = 3, MaxDistance = distance,
                    DopplerLevel = 0, Pitch = Random.Range(.96f, 1.04f), BaseVolume = Mathf.Pow(10, db / 20)
                }
            });
        }

        /// <summary>
        /// Resetting stage to -1 means re-enabling resyncs without a stray load sound. The barrel
        /// returns to rest and any smoke is cleared.
        /// </summary>
        void OnDisable()
        {
            recoil = 0f;
            stage = -1;
            if (smoke) smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (barrel)
            {
                barrel.localPosition = restPosition;
                barrel.localRotation = restRotation;
            }
        }
    }
}
