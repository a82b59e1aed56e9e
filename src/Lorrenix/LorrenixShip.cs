/*
 * Moves a kinematic ship hull across the water. On the server, each fixed step integrates speed
 * and yaw from sail, anchor, rope, tow, current and wind, stops the hull when a box cast hits land
 * or another ship, sets it on the wave surface and publishes the pose in a synced snapshot.
 * Clients ease their body toward that snapshot, extrapolating along its heading for up to 0.1 s.
 * Teleports go through Place, which raises a placement sequence so that older snapshots are
 * ignored. Apply derives linear and angular velocity from the previous pose so that players
 * standing on deck can ride the surface.
 */
using System.Collections.Generic;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;

namespace Lorrenix;

/// <summary>
/// One published ship pose; PurrEquals compares every field, and the rotation goes through
/// PurrEquality.
/// </summary>
public struct ShipSnapshot : IPurrEquatable<ShipSnapshot>
{
    public Vector3 position;
    public Quaternion rotation;
    public float speed;
    /// <summary>
    /// Water-clock time when the pose was taken; clients treat zero or less as no snapshot yet.
    /// </summary>
    public double seconds;
    public uint placementSequence;
    public bool PurrEquals(ShipSnapshot other) => other is { position: var p, rotation: var r, speed: var s, seconds: var t, placementSequence: var n } && p == position && PurrEquality<Quaternion>.Equals(r, rotation) && s == speed && t == seconds && n == placementSequence;
}

[RequireComponent(typeof(Rigidbody))]
public sealed class LorrenixShip : NetworkBehaviour, Player.IMovingSurface, Player.IMovingSurfaceSupport, Player.IMovingSurfaceVelocity, Player.IMovingSurfaceGrounding
{
    /// <summary>
    /// BoxCastNonAlloc fills at most these 20 slots and drops any further hits.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[20];
    private bool initialized;
    public string LastMotionBlocker { get; private set; } = "";
    /// <summary>
    /// Spawned ships, which SurfaceAt scans; entries are removed on despawn and on destroy.
    /// </summary>
    public static readonly HashSet<LorrenixShip> Live = new();
    public LorrenixConfig config;
    public Transform[] cleats;
    public Transform boardingPoint;
    /// <summary>
    /// Local-space box spanning x ±2.5, y -0.6 to 3.4 and z ±5.
    /// </summary>
    public Bounds loadingBounds = new(new Vector3(0f, 1.4f, 0f), new Vector3(5f, 4f, 10f));
    public SyncVar<float> sail = new(0f);
    public SyncVar<bool> anchor = new(true);
    public SyncVar<ShipSnapshot> snapshot = new();
    /// <summary>
    /// Server-only push summed from AddTow calls and cleared after each physics step.
    /// </summary>
    private Vector3 tow;
    private float speed;
    private float yaw;
    private Vector3 position;
    private Vector3 previousPosition;
    private Quaternion previousRotation;
    private Vector3 pointVelocity;
    private Vector3 angularVelocity;
    private uint placementSequence;
    /// <summary>
    /// Only the server places the ship at spawn, which seeds the snapshot. Initialized is set last
    /// so FixedUpdate stays idle until then.
    /// </summary>
    protected override void OnSpawned()
    {
        Live.Add(this);
        base.OnSpawned();
        if (isServer) Place(transform.position, transform.rotation);
        initialized = true;
    }
    protected override void OnDespawned()
    {
        Live.Remove(this);
        base.OnDespawned();
    }
    protected override void OnDestroy()
    {
        Live.Remove(this);
        base.OnDestroy();
    }
    /// <summary>
    /// Of the ships whose bounds contain the point, picks the one where the point sits closest to
    /// local height 1. A point at local y 1.3 scores 0.3 and beats one at y 0.5, which scores 0.5.
    /// </summary>
    public static LorrenixShip SurfaceAt(Vector3 point)
    {
        LorrenixShip best = null;
        float score = float.PositiveInfinity;
        foreach (var ship in Live)
            if (ship && ship.Contains(point))
            {
                float vertical = Mathf.Abs(ship.transform.InverseTransformPoint(point).y - 1f);
                if (vertical < score) { best = ship; score = vertical; }
            }
        return best;
    }

    public Transform SurfaceTransform => transform;
    public float MaximumGroundGap => 0.25f;
    public Vector3 GroundNormal => transform.up;

    public float Steering { get; set; }
    public bool Frozen { get; set; }
    public float SinkDepth { get; set; }
    public void AddTow(Vector3 velocity)
    {
        // The clamp caps the accumulated push at 4 m/s. Pushes of 3 and 3 along one axis leave 4.
        if (isServer) tow = Vector3.ClampMagnitude(tow + velocity, 4f);
    }
    public Rigidbody Body { get; private set; }
    private void Awake()
    {
        Body = GetComponent<Rigidbody>();
        // The hull is moved only through MovePosition and MoveRotation, never by forces or
        // gravity.
        Body.isKinematic = true;
        Body.useGravity = false;
        Body.interpolation = RigidbodyInterpolation.None;
        position = transform.position;
        yaw = transform.eulerAngles.y;
        previousPosition = position;
        previousRotation = transform.rotation;
    }
    public bool Contains(Vector3 world)
    {
        return loadingBounds.Contains(transform.InverseTransformPoint(world));
    }
    public bool OnLookout(Vector3 world)
    {
        Vector3 l = transform.InverseTransformPoint(world);
        // Lookout box: |x| under 1.8, z between -0.3 and 3.3, y between 7.8 and 10.5.
        return Mathf.Abs(l.x) < 1.8f && Mathf.Abs(l.z - 1.5f) < 1.8f && l.y > 7.8f && l.y < 10.5f;
    }
    /// <summary>
    /// Rigid-body velocity at a point: linear velocity plus angular velocity crossed with the
    /// offset from the hull origin.
    /// </summary>
    public Vector3 PointVelocity(Vector3 world) => pointVelocity + Vector3.Cross(angularVelocity, world - transform.position);
    public void Place(Vector3 p, Quaternion r)
    {
        if (!isServer) return;
        yaw = r.eulerAngles.y;
        // Yaw is taken from the requested rotation. Pitch and roll come from the water, and p.y is
        // replaced with the wave height.
        r = WaterPose(ref p);
        placementSequence++;
        snapshot.value = new ShipSnapshot { position = p, rotation = r, seconds = LorrenixWater.Seconds, placementSequence = placementSequence };
        PlaceObserversRpc(p, r, placementSequence);
    }
    [ObserversRpc(Channel.ReliableOrdered, runLocally: true)]
    private void PlaceObserversRpc(Vector3 p, Quaternion r, uint sequence)
    {
        if (sequence < placementSequence) return;
        placementSequence = sequence;
        position = p;
        yaw = r.eulerAngles.y;
        speed = 0f;
        pointVelocity = angularVelocity = Vector3.zero;
        previousPosition = p;
        previousRotation = r;
        Body.position = p;
        Body.rotation = r;
        transform.SetPositionAndRotation(p, r);
        // Owned swimmer players drop their surface tracking so that the jump is not read as deck
        // motion.
        foreach (var player in Player.NetworkPlayer.LivePlayers)
            if (player && player.isOwner && player.GetComponent<LorrenixSwimmer>())
                player.GetComponent<Player.PlayerMotor>().ResetMovingSurfaceTracking();
    }
    private Quaternion WaterPose(ref Vector3 p)
    {
        Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
        if (!LorrenixWater.Current) return heading;
        // SinkDepth lowers the hull by 0 to 20 m below the sampled water height.
        p.y = LorrenixWater.Current.Height(p) - Mathf.Clamp(SinkDepth, 0f, 20f);
        Vector3 bow = heading * Vector3.forward * 4f;
        Vector3 side = heading * Vector3.right * 2f;
        // Heights sampled 4 m fore and aft give the slope over 8 m. If the bow water is 0.4
        // higher, pitch is about -2.9°, so the bow rises.
        float pitch = -Mathf.Atan2(LorrenixWater.Current.Height(p + bow) - LorrenixWater.Current.Height(p - bow), 8f) * Mathf.Rad2Deg;
        float roll = Mathf.Atan2(LorrenixWater.Current.Height(p + side) - LorrenixWater.Current.Height(p - side), 4f) * Mathf.Rad2Deg;
        return Quaternion.Euler(pitch, yaw, roll);
    }
    private void FixedUpdate()
    {
        if (!isSpawned || !initialized || !config || Frozen) return;
        if (isServer)
        {
            var session = LorrenixSessionState.Current;
            // Outside a test run or the Sailing and Delivering phases, the ship only brakes toward
            // zero and ignores current, wind and rope steering.
            bool seaplay = session && (session.physicsTest || session.phase.value is LorrenixPhase.Sailing or LorrenixPhase.Delivering);
            var equipment = GetComponent<LorrenixEquipmentRig>();
            // An equipment rig, when present, overrides the config sail figures and the default
            // anchor deceleration of 4.
            float sailSpeed = equipment ? equipment.SailSpeed : config.shipSpeed;
            float sailAcceleration = equipment ? equipment.SailAcceleration : config.acceleration;
            float anchorDeceleration = equipment ? equipment.AnchorDeceleration : 4f;
            bool cast = anchor.value && (!equipment || equipment.HasAnchor);
            var rope = GetComponentInChildren<LorrenixAnchorRope>();
            float resistance = 0f, steering = 0f;
            Vector3 currentPush = Vector3.zero;
            if (rope)
            {
                // A rope replaces the anchor. It supplies drag, steering and a current push
                // instead of the anchor's braking.
                cast = false;
                rope.Resistance(speed, out resistance, out steering, out currentPush);
            }
            speed = Mathf.MoveTowards(speed, cast || !seaplay ? 0f : sailSpeed * sail.value,
                Time.fixedDeltaTime * (cast || !seaplay ? anchorDeceleration : sailAcceleration));
            if (seaplay && resistance > 0f) speed = Mathf.MoveTowards(speed, 0f, resistance * Time.fixedDeltaTime);
            // Turning scales with the speed fraction. At half of sail speed the turn rate is
            // halved. An unanchored ship at rest with a full sail still turns at 0.15.
            float turn = Mathf.Clamp01(speed / Mathf.Max(0.1f, sailSpeed));
            if (seaplay && !cast) turn = Mathf.Max(turn, 0.15f * sail.value);
            yaw += Steering * config.turnSpeed * turn * Time.fixedDeltaTime;
            if (seaplay) yaw += steering * Time.fixedDeltaTime;
            Vector3 f = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float step = speed * Time.fixedDeltaTime;
            // Sweeps a slab above the hull origin along the heading for this step's travel plus
            // 0.1 m.
            int n = Physics.BoxCastNonAlloc(transform.position + Vector3.up * 0.5f,
                new Vector3(2.1f, 0.35f, 4.7f), f, hits, Quaternion.Euler(0, yaw, 0), step + .1f, ~0, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            LastMotionBlocker = "";
            for (int i = 0; i < n; i++)
            {
                // The ship's own colliders are skipped, and only land or other ships count as
                // blockers.
                if (hits[i].collider && !hits[i].collider.transform.IsChildOf(transform) &&
                    (hits[i].collider.GetComponentInParent<LorrenixLand>() || hits[i].collider.GetComponentInParent<LorrenixShip>()))
                {
                    blocked = true; LastMotionBlocker = hits[i].collider.name + "@" + hits[i].collider.gameObject.scene.name;
                }
            }
            if (!blocked)
            {
                var weather = LorrenixWeather.Current;
                // Tow, current and a damped wind are added per second, on top of forward travel.
                position += f * step + (tow + (seaplay ? currentPush : Vector3.zero) +
                    (weather && !cast && seaplay ? weather.WindAt(position) * .035f : Vector3.zero)) * Time.fixedDeltaTime;
            }
            else speed = 0f;
            tow = Vector3.zero;
            Quaternion r = WaterPose(ref position);
            snapshot.value = new ShipSnapshot { position = position, rotation = r, speed = speed,
                seconds = LorrenixWater.Seconds, placementSequence = placementSequence };
            Apply(position, r);
            return;
        }
        var s = snapshot.value;
        // A snapshot from before the latest placement is stale, so the client waits for a fresh
        // one.
        if (s.seconds <= 0.0 || s.placementSequence < placementSequence) return;
        // The snapshot's age is clamped to 0–0.1 s, so a late or out-of-sync clock adds at most
        // 0.1 s of forward travel.
        float latency = Mathf.Clamp((float)(LorrenixWater.Seconds - s.seconds), 0f, .1f);
        Vector3 target = s.position + s.rotation * Vector3.forward * (s.speed * latency);
        // Exponential easing: at a 0.02 s step each frame closes about 30% of the gap.
        Apply(Vector3.Lerp(Body.position, target, 1f - Mathf.Exp(-18f * Time.fixedDeltaTime)),
            Quaternion.Slerp(Body.rotation, s.rotation, 1f - Mathf.Exp(-18f * Time.fixedDeltaTime)));
    }
    private void Apply(Vector3 p, Quaternion r)
    {
        // Velocities use the pose from the previous Apply or placement, so this must run once per
        // fixed step.
        pointVelocity = (p - previousPosition) / Time.fixedDeltaTime;
        Quaternion rotationChange = r * Quaternion.Inverse(previousRotation);
        rotationChange.ToAngleAxis(out float degrees, out Vector3 axis);
        // ToAngleAxis returns 0–360°; wrapping yields the short rotation, so 350° becomes -10°.
        if (degrees > 180f) degrees -= 360f;
        angularVelocity = degrees == 0f ? Vector3.zero : axis * (degrees * Mathf.Deg2Rad / Time.fixedDeltaTime);
        previousPosition = p;
        previousRotation = r;
        Body.MovePosition(p);
        Body.MoveRotation(r);
    }
    private void OnCollisionStay(Collision collision)
    {
        // The server wakes touching dynamic bodies so they keep reacting while the hull moves
        // kinematically beneath them.
        if (isServer && collision.rigidbody && !collision.rigidbody.isKinematic) collision.rigidbody.WakeUp();
    }
}
