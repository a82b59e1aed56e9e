// Stand-in for the Unity engine (ParticleSystem module): settings are kept; emitted particles fly straight and expire by time, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }

    /// <summary>
    /// Its bounds always collapse to a zero-size box at the transform's position, since it keeps
    /// the base renderer's empty local bounds, whereas Unity's particle renderer bounds enclose the
    /// live particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f;
        public float velocityScale;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // Settings, written through the module structs.
        float duration_ = 5f;
        bool loop_ = true;
        bool playOnAwake_ = true;
        MinMaxCurve startLifetime_ = 5f, startSize_ = 1f, startSpeed_ = 5f, gravityModifier_ = 0f;
        MinMaxGradient startColor_ = Color.white;
        ParticleSystemSimulationSpace simulationSpace_;
        int maxParticles_ = 1000;
        bool emissionEnabled = true;
        /// <summary>
        /// Rate over time and bursts are only stored: unlike Unity, playing never emits here, so
        /// particles appear only through Emit or SetParticles.
        /// </summary>
        MinMaxCurve rateOverTime_ = 10f;
        [SerializeField] Burst[] bursts = new Burst[0];
        ParticleSystemShapeType shapeType_ = ParticleSystemShapeType.Cone;
        Vector3 shapeScale = Vector3.one;
        float shapeRadius = 1f, shapeAngle = 25f;
        bool collisionEnabled;
        bool colorEnabled;
        MinMaxGradient colorOverLifetime_ = Color.white;
        bool sizeEnabled;
        MinMaxCurve sizeOverLifetime_ = 1f;
        bool velocityEnabled;
        ParticleSystemSimulationSpace velocitySpace;
        MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;

        // Play state and live particles (each with its birth time).
        bool playing;
        float playStart;
        readonly List<(Particle particle, float born)> live = new();
        static uint nextSeed = 1;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying
        {
            get
            {
                if (!playing) return false;
                if (loop_ || Time.time < playStart + duration_) return true;
                return particleCount > 0;
            }
        }

        public int particleCount
        {
            get { Expire(); return live.Count; }
        }

        // Like Unity, a system set to play on awake starts when it becomes enabled.
        void OnEnable() { if (playOnAwake_) Play(false); }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (!playing) playStart = Time.time;
            playing = true;
            if (withChildren) foreach (var child in Children()) child.Play(false);
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
            if (withChildren) foreach (var child in Children()) child.Stop(false, stopBehavior);
        }

        public bool IsAlive(bool withChildren = true)
        {
            if (isPlaying || particleCount > 0) return true;
            if (withChildren) foreach (var child in Children()) if (child.IsAlive(false)) return true;
            return false;
        }

        IEnumerable<ParticleSystem> Children()
        {
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                if (ps != this) yield return ps;
        }

        /// <summary>
        /// Unlike Unity, which places and aims emitted particles by the shape module, this stub
        /// starts every particle at the transform's position, moving along its forward axis at the
        /// mean start speed.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count; i++)
                Add(new EmitParams { position = transform.position, velocity = transform.forward * startSpeed_.Mean });
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) Add(emitParams);
        }

        void Add(EmitParams p)
        {
            Expire();
            if (live.Count >= maxParticles_) return;
            // Unset start values take the mean of the curve's two constants (lifetime 2 to 4 gives
            // 3), and a curve-mode value gives its multiplier. Unity instead samples each particle
            // within the range or evaluates the curve.
            float lifetime = p.startLifetimeSet ? p.startLifetime : startLifetime_.Mean;
            var particle = new Particle
            {
                position = p.positionSet ? p.position : transform.position,
                velocity = p.velocity,
                startLifetime = lifetime,
                remainingLifetime = lifetime,
                startSize = p.startSizeSet ? p.startSize : startSize_.Mean,
                startColor = p.startColorSet ? p.startColor : startColor_.color,
                randomSeed = nextSeed++,
            };
            live.Add((particle, Time.time));
        }

        void Expire() => live.RemoveAll(e => Time.time - e.born >= e.particle.startLifetime);

        // Particles move in straight lines from where they were emitted.
        public int GetParticles(Particle[] particles)
        {
            Expire();
            int n = Mathf.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++)
            {
                var (p, born) = live[i];
                float age = Time.time - born;
                p.position += p.velocity * age;
                p.remainingLifetime = p.startLifetime - age;
                particles[i] = p;
            }
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            var now = Time.time;
            live.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                var p = particles[i];
                if (p.remainingLifetime <= 0f) continue;
                float age = p.startLifetime - p.remainingLifetime;
                p.position -= p.velocity * age;
                live.Add((p, now - age));
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.duration_; set => s.duration_ = value; }
            public bool loop { get => s.loop_; set => s.loop_ = value; }
            public bool playOnAwake { get => s.playOnAwake_; set => s.playOnAwake_ = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime_; set => s.startLifetime_ = value; }
            public MinMaxCurve startSize { get => s.startSize_; set => s.startSize_ = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed_; set => s.startSpeed_ = value; }
            public MinMaxGradient startColor { get => s.startColor_; set => s.startColor_ = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier_; set => s.gravityModifier_ = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace_; set => s.simulationSpace_ = value; }
            public int maxParticles { get => s.maxParticles_; set => s.maxParticles_ = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime_; set => s.rateOverTime_ = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts == null ? new Burst[0] : (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType_; set => s.shapeType_ = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime_; set => s.colorOverLifetime_ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime_; set => s.sizeOverLifetime_ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; curveMultiplier = multiplier; this.curve = curve; }

            internal float Mean => (constantMin + constantMax) * 0.5f;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct EmitParams
        {
            Vector3 position_, velocity_;
            float startSize_, startLifetime_;
            Color startColor_;
            internal bool positionSet, startSizeSet, startLifetimeSet, startColorSet;

            public Vector3 position { get => position_; set { position_ = value; positionSet = true; } }
            /// <summary>
            /// Unlike the other setters, this sets no flag, so an unset velocity stays zero in the
            /// emitted particle, whereas Unity falls back to the system's start speed and shape.
            /// </summary>
            public Vector3 velocity { get => velocity_; set => velocity_ = value; }
            public float startSize { get => startSize_; set { startSize_ = value; startSizeSet = true; } }
            public float startLifetime { get => startLifetime_; set { startLifetime_ = value; startLifetimeSet = true; } }
            public Color startColor { get => startColor_; set { startColor_ = value; startColorSet = true; } }
            /// <summary>
            /// Stored only; nothing reads it here, while in Unity it offsets the given position by
            /// the shape module.
            /// </summary>
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float startLifetime;
            public float remainingLifetime;
            public float startSize;
            public Color startColor;
            public uint randomSeed;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys ?? new GradientColorKey[0];
            this.alphaKeys = alphaKeys ?? new GradientAlphaKey[0];
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
}
