// Stand-in for UnityEngine.ParticleSystem: modules are views that write through to their system, and
// particles are kept as emitted, each living for its lifetime; nothing moves or is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemVertexStream { Position, Normal, Tangent, Color, UV }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; constant = max; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = Color.white; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
        }
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        // Module state; each module struct reads and writes these through its system.
        internal bool playOnAwake = true, looping = true, emissionOn = true, shapeOn = true, collisionOn, colorOn, sizeOn, velocityOn, forceOn, externalOn, noiseOn, limitOn, inheritOn;
        internal float durationValue = 5f, simulationSpeedValue = 1f, collisionLifetimeLoss, collisionForce, collisionRadiusScale = 1f;
        internal int maxParticlesValue = 1000;
        internal MinMaxCurve startSpeedValue = 5f, startLifetimeValue = 5f, startSizeValue = 1f, gravityValue = 0f, rateValue = 10f;
        internal MinMaxGradient startColorValue = Color.white, lifetimeColorValue = Color.white;
        internal ParticleSystemCullingMode culling;
        internal ParticleSystemSimulationSpace space;
        internal ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        internal ParticleSystemStopAction stop;
        internal ParticleSystemCollisionType collisionType;
        internal ParticleSystemCollisionMode collisionMode;
        internal ParticleSystemCollisionQuality collisionQuality;
        internal LayerMask collisionMask = -1;
        internal bool dynamicColliders = true, collisionMessages;

        readonly List<(Particle particle, float born)> particles = new List<(Particle, float)>();
        bool playing;

        internal override void Added()
        {
            if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            playing = playOnAwake;
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);

        public bool isPlaying => playing;
        public bool isEmitting => playing && emissionOn;
        public int particleCount { get { Expire(); return particles.Count; } }
        public void Play() => playing = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particles.Clear();
        }
        public void Clear() => particles.Clear();
        public void Emit(int count) { for (int i = 0; i < count; i++) Add(new Particle { position = transform.position, startSize = startSizeValue.constant, startLifetime = startLifetimeValue.constant, remainingLifetime = startLifetimeValue.constant, startColor = startColorValue.color }); }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                Add(new Particle { position = emitParams.position, velocity = emitParams.velocity, startSize = emitParams.startSize, startLifetime = emitParams.startLifetime, remainingLifetime = emitParams.startLifetime, startColor = emitParams.startColor });
        }
        void Add(Particle p) { Expire(); if (particles.Count < maxParticlesValue) particles.Add((p, Time.time)); }
        public void SetParticles(Particle[] values, int size)
        {
            particles.Clear();
            foreach (Particle p in values.Take(size).Take(maxParticlesValue)) particles.Add((p, Time.time - (p.startLifetime - p.remainingLifetime)));
        }
        public int GetParticles(Particle[] values)
        {
            Expire();
            int n = System.Math.Min(values.Length, particles.Count);
            for (int i = 0; i < n; i++) { Particle p = particles[i].particle; p.remainingLifetime = p.startLifetime - (Time.time - particles[i].born); values[i] = p; }
            return n;
        }
        void Expire() => particles.RemoveAll(p => Time.time - p.born >= p.particle.startLifetime);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool loop { get => s.looping; set => s.looping = value; }
            public float duration { get => s.durationValue; set => s.durationValue = value; }
            public MinMaxCurve startSpeed { get => s.startSpeedValue; set => s.startSpeedValue = value; }
            public MinMaxCurve startLifetime { get => s.startLifetimeValue; set => s.startLifetimeValue = value; }
            public MinMaxCurve startSize { get => s.startSizeValue; set => s.startSizeValue = value; }
            public MinMaxGradient startColor { get => s.startColorValue; set => s.startColorValue = value; }
            public MinMaxCurve gravityModifier { get => s.gravityValue; set => s.gravityValue = value; }
            public float simulationSpeed { get => s.simulationSpeedValue; set => s.simulationSpeedValue = value; }
            public int maxParticles { get => s.maxParticlesValue; set => s.maxParticlesValue = value; }
            public ParticleSystemCullingMode cullingMode { get => s.culling; set => s.culling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public ParticleSystemStopAction stopAction { get => s.stop; set => s.stop = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.emissionOn; set => s.emissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.rateValue; set => s.rateValue = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.shapeOn; set => s.shapeOn = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.collisionOn; set => s.collisionOn = value; }
            public ParticleSystemCollisionType type { get => s.collisionType; set => s.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.collisionMode; set => s.collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.collisionQuality; set => s.collisionQuality = value; }
            public LayerMask collidesWith { get => s.collisionMask; set => s.collisionMask = value; }
            public bool enableDynamicColliders { get => s.dynamicColliders; set => s.dynamicColliders = value; }
            public MinMaxCurve lifetimeLoss { get => s.collisionLifetimeLoss; set => s.collisionLifetimeLoss = value.constant; }
            public bool sendCollisionMessages { get => s.collisionMessages; set => s.collisionMessages = value; }
            public float colliderForce { get => s.collisionForce; set => s.collisionForce = value; }
            public float radiusScale { get => s.collisionRadiusScale; set => s.collisionRadiusScale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.lifetimeColorValue; set => s.lifetimeColorValue = value; }
        }
        public struct SizeOverLifetimeModule { readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem system) { s = system; } public bool enabled { get => s.sizeOn; set => s.sizeOn = value; } }
        public struct VelocityOverLifetimeModule { readonly ParticleSystem s; internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; } public bool enabled { get => s.velocityOn; set => s.velocityOn = value; } }
        public struct ForceOverLifetimeModule { readonly ParticleSystem s; internal ForceOverLifetimeModule(ParticleSystem system) { s = system; } public bool enabled { get => s.forceOn; set => s.forceOn = value; } }
        public struct ExternalForcesModule { readonly ParticleSystem s; internal ExternalForcesModule(ParticleSystem system) { s = system; } public bool enabled { get => s.externalOn; set => s.externalOn = value; } }
        public struct NoiseModule { readonly ParticleSystem s; internal NoiseModule(ParticleSystem system) { s = system; } public bool enabled { get => s.noiseOn; set => s.noiseOn = value; } }
        public struct LimitVelocityOverLifetimeModule { readonly ParticleSystem s; internal LimitVelocityOverLifetimeModule(ParticleSystem system) { s = system; } public bool enabled { get => s.limitOn; set => s.limitOn = value; } }
        public struct InheritVelocityModule { readonly ParticleSystem s; internal InheritVelocityModule(ParticleSystem system) { s = system; } public bool enabled { get => s.inheritOn; set => s.inheritOn = value; } }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        readonly List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> values) { streams.Clear(); streams.AddRange(values); }
        internal override Vector3[] LocalPoints()
        {
            ParticleSystem system = GetComponent<ParticleSystem>();
            ParticleSystem.Particle[] values = new ParticleSystem.Particle[system ? system.particleCount : 0];
            if (system) system.GetParticles(values);
            return values.Select(p => system.main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.InverseTransformPoint(p.position) : p.position).ToArray();
        }
    }
}
