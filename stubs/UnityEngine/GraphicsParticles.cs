// Stand-in for the game engine's particle system (not the real engine): the system and its modules
// store their settings and give them back; Play and Stop set whether it is playing. No particles
// are simulated or drawn.
using System;

namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
        [Serializable] internal class MainData
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }
        [Serializable] internal class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = new Burst[0];
        }
        [Serializable] internal class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, radiusThickness = 1f;
            public Vector3 rotation, scale = Vector3.one;
        }
        [Serializable] internal class VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x, y, z, radial, orbitalX, orbitalY, orbitalZ;
        }
        [Serializable] internal class LimitData
        {
            public bool enabled;
            public float dampen;
            public MinMaxCurve limit = 1f;
        }
        [Serializable] internal class ToggleCurveData
        {
            public bool enabled;
            public MinMaxCurve curve = 1f, z;
        }
        [Serializable] internal class ColorData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        internal MainData mainData = new MainData();
        internal EmissionData emissionData = new EmissionData();
        internal ShapeData shapeData = new ShapeData();
        internal VelocityData velocityData = new VelocityData();
        internal LimitData limitData = new LimitData();
        internal ToggleCurveData sizeData = new ToggleCurveData(), rotationData = new ToggleCurveData { curve = 0f, z = Mathf.PI / 4f };
        internal ColorData colorData = new ColorData();
        [NonSerialized] private bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.playing = true;
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // The stopBehavior argument is ignored here, since only the playing flag is cleared;
            // in Unity, StopEmittingAndClear also removes the particles that are alive, while
            // StopEmitting lets them live out their lifetime.
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) ps.playing = false;
        }

        // A particle system is drawn by a particle system renderer, added with it.
        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Renderer.AddCompanion<ParticleSystemRenderer>(go);
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public Color color => colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            private MainData d => ps.mainData;
            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => d.scalingMode; set => d.scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionData.enabled; set => ps.emissionData.enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.emissionData.rateOverTime; set => ps.emissionData.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => ps.emissionData.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            private ShapeData d => ps.shapeData;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float angle { get => d.angle; set => d.angle = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
            public Vector3 scale { get => d.scale; set => d.scale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            private VelocityData d => ps.velocityData;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
            public MinMaxCurve radial { get => d.radial; set => d.radial = value; }
            public MinMaxCurve orbitalX { get => d.orbitalX; set => d.orbitalX = value; }
            public MinMaxCurve orbitalY { get => d.orbitalY; set => d.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => d.orbitalZ; set => d.orbitalZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.limitData.enabled; set => ps.limitData.enabled = value; }
            public float dampen { get => ps.limitData.dampen; set => ps.limitData.dampen = value; }
            public MinMaxCurve limit { get => ps.limitData.limit; set => ps.limitData.limit = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeData.enabled; set => ps.sizeData.enabled = value; }
            public MinMaxCurve size { get => ps.sizeData.curve; set => ps.sizeData.curve = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.rotationData.enabled; set => ps.rotationData.enabled = value; }
            public MinMaxCurve z { get => ps.rotationData.z; set => ps.rotationData.z = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorData.enabled; set => ps.colorData.enabled = value; }
            public MinMaxGradient color { get => ps.colorData.color; set => ps.colorData.color = value; }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemSortMode sortMode = ParticleSystemSortMode.None;
        public float lengthScale = 2f, velocityScale, maxParticleSize = 0.5f;
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
}
