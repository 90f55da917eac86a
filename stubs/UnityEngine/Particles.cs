// Stand-in for Unity's ParticleSystem: the module properties are structs that read and write
// through to the system's own serialized settings, as in Unity. There is no simulation: Play and
// Stop keep the playing state, Emit and Clear the particle count.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }

            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>What Unity's *Multiplier properties read and write: the constant in the
            /// constant modes, the curve multiplier otherwise.</summary>
            internal float multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        constantMin = constantMax == 0f ? value : constantMin * value / constantMax;
                        constantMax = value;
                    }
                    else if (mode == ParticleSystemCurveMode.Constant) constantMin = constantMax = value;
                    else curveMultiplier = value;
                }
            }
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Particle
        {
            public Vector3 position;
        }

        /// <summary>The settings every module reads and writes.</summary>
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f, startSpeed = 5f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public Transform customSimulationSpace;
            public int maxParticles = 1000;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = new Gradient();
            public bool colorBySpeedEnabled;
            public MinMaxGradient colorBySpeed = new Gradient();
            public bool customDataEnabled;
            public ParticleSystemCustomDataMode[] customDataModes = new ParticleSystemCustomDataMode[2];
            public MinMaxGradient[] customDataColors = { Color.white, Color.white };
            public bool velocityEnabled;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX = 0f, velocityY = 0f, velocityZ = 0f;
        }

        internal Settings m_settings = new Settings();
        [NonSerialized] private bool m_playing;
        [NonSerialized] private readonly List<Particle> m_particles = new List<Particle>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => m_playing;
        public bool isEmitting => m_playing && m_settings.emissionEnabled;

        public void Play() => Play(true);

        /// <summary>
        /// Playing only sets a flag: no particle is spawned and no time passes, so isPlaying stays
        /// true until Stop, even for a non-looping system whose duration is over, unlike Unity.
        /// </summary>
        public void Play(bool withChildren) => ForEach(withChildren, ps => ps.m_playing = true);

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => ForEach(withChildren, ps =>
        {
            // Unity keeps isPlaying true after StopEmitting until the remaining particles have
            // died; here it turns false at once.
            ps.m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.m_particles.Clear();
        });

        public void Clear() => Clear(true);

        public void Clear(bool withChildren) => ForEach(withChildren, ps => ps.m_particles.Clear());

        /// <summary>
        /// No particle is ever added to the list in this stub, so this always returns 0 and leaves
        /// the array untouched, unlike Unity, which copies the particles now alive.
        /// </summary>
        public int GetParticles(Particle[] particles)
        {
            int count = Math.Min(particles.Length, m_particles.Count);
            m_particles.CopyTo(0, particles, 0, count);
            return count;
        }

        private void ForEach(bool withChildren, Action<ParticleSystem> action)
        {
            if (!withChildren)
            {
                action(this);
                return;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true)) action(ps);
        }

        public struct MainModule
        {
            private readonly Settings s;
            internal MainModule(ParticleSystem ps) { s = ps.m_settings; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public float startLifetimeMultiplier { get => s.startLifetime.multiplier; set => s.startLifetime.multiplier = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSize.multiplier; set => s.startSize.multiplier = value; }
            public MinMaxCurve startSizeX { get => s.startSizeX; set => s.startSizeX = value; }
            public MinMaxCurve startSizeY { get => s.startSizeY; set => s.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => s.startSizeZ; set => s.startSizeZ = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public Transform customSimulationSpace { get => s.customSimulationSpace; set => s.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly Settings s;
            internal EmissionModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.multiplier; set => s.rateOverTime.multiplier = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly Settings s;
            internal ShapeModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float angle { get => s.angle; set => s.angle = value; }
            public MeshRenderer meshRenderer { get => s.meshRenderer; set => s.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.skinnedMeshRenderer; set => s.skinnedMeshRenderer = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Settings s;
            internal ColorOverLifetimeModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.colorOverLifetimeEnabled; set => s.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly Settings s;
            internal ColorBySpeedModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.colorBySpeedEnabled; set => s.colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => s.colorBySpeed; set => s.colorBySpeed = value; }
        }

        public struct CustomDataModule
        {
            private readonly Settings s;
            internal CustomDataModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.customDataEnabled; set => s.customDataEnabled = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.customDataModes[(int)stream];
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.customDataColors[(int)stream];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => s.customDataColors[(int)stream] = gradient;
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Settings s;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { s = ps.m_settings; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velocityX; set => s.velocityX = value; }
            public MinMaxCurve y { get => s.velocityY; set => s.velocityY = value; }
            public MinMaxCurve z { get => s.velocityZ; set => s.velocityZ = value; }
        }
    }
}
