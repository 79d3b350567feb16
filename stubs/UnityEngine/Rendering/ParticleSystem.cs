// Stand-in for Unity's ParticleSystem, its modules and ParticleSystemRenderer: settings and emitted particles held, nothing simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemShapeMultiModeValue { Random, Loop, PingPong, BurstSpread }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            public bool playOnAwake = true;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public bool useUnscaledTime;
            public int maxParticles = 1000;
            public ParticleSystemStopAction stopAction = ParticleSystemStopAction.None;
        }

        [Serializable]
        internal sealed class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = Array.Empty<Burst>();
        }

        [Serializable]
        internal sealed class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f;
            public float radiusThickness = 1f;
            public float arc = 360f;
            public ParticleSystemShapeMultiModeValue arcMode = ParticleSystemShapeMultiModeValue.Random;
            public Vector3 position;
            public Vector3 rotation;
        }

        [Serializable]
        internal sealed class VelocityData
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
        }

        [Serializable]
        internal sealed class CurveData
        {
            public bool enabled;
            public MinMaxCurve curve = 1f;
        }

        [Serializable]
        internal sealed class GradientData
        {
            public bool enabled;
            public MinMaxGradient gradient = Color.white;
        }

        [Serializable]
        internal sealed class SubEmittersData
        {
            public bool enabled;
            public List<ParticleSystem> systems = new List<ParticleSystem>();
        }

        MainData mainData = new MainData();
        EmissionData emissionData = new EmissionData();
        ShapeData shapeData = new ShapeData();
        VelocityData velocityData = new VelocityData();
        CurveData sizeData = new CurveData();
        CurveData rotationData = new CurveData();
        CurveData forceData = new CurveData();
        CurveData noiseData = new CurveData();
        GradientData colorData = new GradientData();
        SubEmittersData subEmitterData = new SubEmittersData();

        /// <summary>
        /// These particles change only through Emit, SetParticles, Clear and Stop with clearing. No
        /// update ages or removes them, and Play emits nothing, unlike Unity, where a playing
        /// system emits over time and particles die when their lifetime runs out.
        /// </summary>
        [NonSerialized] readonly List<Particle> live = new List<Particle>();
        // Null until Play or Stop is called: before that the system plays on awake while its object is active.
        [NonSerialized] bool? playing;

        ParticleSystem() { }

        public MainModule main => new MainModule(mainData);
        public EmissionModule emission => new EmissionModule(emissionData);
        public ShapeModule shape => new ShapeModule(shapeData);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(velocityData);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(sizeData);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(rotationData);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(forceData);
        public NoiseModule noise => new NoiseModule(noiseData);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(colorData);
        public SubEmittersModule subEmitters => new SubEmittersModule(subEmitterData);

        public bool isPlaying => playing ?? (mainData.playOnAwake && gameObject.activeInHierarchy);
        public int particleCount => live.Count;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.playing = false;
                // With StopEmitting the particles stay in the list, since nothing here ages them.
                // In Unity they live out their lifetime, and particleCount then falls to zero.
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.live.Clear();
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            foreach (var ps in Systems(withChildren)) ps.live.Clear();
        }

        // Emitted particles start at the emitter with the main module's start values (the middle of a random range).
        public void Emit(int count)
        {
            // The velocity stays zero, and the shape module and startSpeed are ignored, whereas
            // Unity places each particle on the emitter shape and sends it out at startSpeed.
            // Every particle from one call is identical, where Unity draws random values within
            // each range.
            var origin = mainData.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
            for (int i = 0; i < count && live.Count < mainData.maxParticles; i++)
            {
                float lifetime = mainData.startLifetime.Middle;
                // A start color in Gradient mode comes out white here, because that constructor
                // leaves color white; Unity takes a color from the gradient instead.
                live.Add(new Particle
                {
                    position = origin,
                    startSize = mainData.startSize.Middle,
                    startColor = mainData.startColor.color,
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Mathf.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }

        // Particles given with no lifetime left are gone, as Unity drops them on its next update.
        public void SetParticles(Particle[] particles, int size)
        {
            live.Clear();
            for (int i = 0; i < size && i < particles.Length && live.Count < mainData.maxParticles; i++)
            {
                if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
            }
        }

        List<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) return new List<ParticleSystem> { this };
            return new List<ParticleSystem>(GetComponentsInChildren<ParticleSystem>(true));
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

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public float curveMultiplier;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
                curve = null;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 1f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = constantMax = 0f;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            internal float Middle => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => (constantMin + constantMax) * 0.5f,
                ParticleSystemCurveMode.Curve => curve != null ? curve.Evaluate(0f) * curveMultiplier : curveMultiplier,
                _ => constantMax,
            };

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;

            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
            }
        }

        // Modules are views onto the system's settings, as in Unity: a copy of a module changes the system.
        public struct MainModule
        {
            readonly MainData d;
            internal MainModule(MainData d) { this.d = d; }

            public float duration { get => d.duration; set => d.duration = value; }
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public float simulationSpeed { get => d.simulationSpeed; set => d.simulationSpeed = value; }
            public bool useUnscaledTime { get => d.useUnscaledTime; set => d.useUnscaledTime = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = Mathf.Max(0, value); }
            public ParticleSystemStopAction stopAction { get => d.stopAction; set => d.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionData d;
            internal EmissionModule(EmissionData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => d.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ShapeData d;
            internal ShapeModule(ShapeData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public float arc { get => d.arc; set => d.arc = value; }
            public ParticleSystemShapeMultiModeValue arcMode { get => d.arcMode; set => d.arcMode = value; }
            public Vector3 position { get => d.position; set => d.position = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly VelocityData d;
            internal VelocityOverLifetimeModule(VelocityData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly CurveData d;
            internal SizeOverLifetimeModule(CurveData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.curve; set => d.curve = value; }
        }

        /// <summary>
        /// This module and the next two keep only enabled, though each is backed by a CurveData
        /// whose curve nothing here reads or writes; Unity's modules of these kinds also expose
        /// their curves.
        /// </summary>
        public struct RotationOverLifetimeModule
        {
            readonly CurveData d;
            internal RotationOverLifetimeModule(CurveData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct ForceOverLifetimeModule
        {
            readonly CurveData d;
            internal ForceOverLifetimeModule(CurveData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct NoiseModule
        {
            readonly CurveData d;
            internal NoiseModule(CurveData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly GradientData d;
            internal ColorOverLifetimeModule(GradientData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.gradient; set => d.gradient = value; }
        }

        // Sub-emitters come from the authored asset; a system made at run time has none.
        public struct SubEmittersModule
        {
            readonly SubEmittersData d;
            internal SubEmittersModule(SubEmittersData d) { this.d = d; }

            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public int subEmittersCount => d.systems.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => d.systems[index];
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderer() { }

        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
    }
}
