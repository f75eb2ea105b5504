// Stand-in for Unity's particle system (UnityEngine): module values held per system; particles emitted, aged and moved each frame, never drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        readonly List<Particle> particles = new List<Particle>();
        bool playing = true, paused, emitting = true;
        float emitCarry;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public ParticleSystem() { all.Add(this); }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 angularVelocity3D { get; set; }
            public float angularVelocity { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
            public Vector3 axisOfRotation { get; set; }
            public float GetCurrentSize(ParticleSystem system) => startSize;
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
        }

        public struct EmitParams
        {
            internal Vector3? pos, vel; internal float? size, life; internal Color32? color;
            public Vector3 position { get => pos ?? default; set => pos = value; }
            public Vector3 velocity { get => vel ?? default; set => vel = value; }
            public float startSize { get => size ?? 0; set => size = value; }
            public float startLifetime { get => life ?? 0; set => life = value; }
            public Color32 startColor { get => color ?? default; set => color = value; }
            public bool applyShapeToPosition { get; set; }
            public void ResetPosition() => pos = null;
            public void ResetVelocity() => vel = null;
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get => curve; set => curve = value; }
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = 0; constantMax = constant; curveMultiplier = 1; curve = null; curveMin = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; curveMin = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = 0; constantMax = 0; curveMultiplier = multiplier; this.curve = curve; curveMin = null; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; constantMin = 0; constantMax = 0; curveMultiplier = multiplier; curve = max; curveMin = min; }
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curve?.Evaluate(time) ?? 0) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0, curve?.Evaluate(time) ?? 0, lerpFactor) * curveMultiplier
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = color; colorMax = color; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = default; colorMax = default; gradientMin = null; gradientMax = gradient; }
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient ? gradientMax?.Evaluate(time) ?? Color.white : colorMax;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public Burst(float time, short count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
        }

        T V<T>(string key, T fallback) => values.TryGetValue(key, out var v) ? (T)v : fallback;
        void S(string key, object v) => values[key] = v;

        public struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.V("main.duration", 5f); set => s.S("main.duration", value); }
            public bool loop { get => s.V("main.loop", true); set => s.S("main.loop", value); }
            public bool playOnAwake { get => s.V("main.playOnAwake", true); set => s.S("main.playOnAwake", value); }
            public bool prewarm { get => s.V("main.prewarm", false); set => s.S("main.prewarm", value); }
            public MinMaxCurve startDelay { get => s.V("main.startDelay", new MinMaxCurve(0)); set => s.S("main.startDelay", value); }
            public MinMaxCurve startLifetime { get => s.V("main.startLifetime", new MinMaxCurve(5)); set => s.S("main.startLifetime", value); }
            public float startLifetimeMultiplier { get => startLifetime.constant; set { var c = startLifetime; c.constant = value; startLifetime = c; } }
            public MinMaxCurve startSpeed { get => s.V("main.startSpeed", new MinMaxCurve(5)); set => s.S("main.startSpeed", value); }
            public float startSpeedMultiplier { get => startSpeed.constant; set { var c = startSpeed; c.constant = value; startSpeed = c; } }
            public MinMaxCurve startSize { get => s.V("main.startSize", new MinMaxCurve(1)); set => s.S("main.startSize", value); }
            public float startSizeMultiplier { get => startSize.constant; set { var c = startSize; c.constant = value; startSize = c; } }
            public bool startSize3D { get => s.V("main.startSize3D", false); set => s.S("main.startSize3D", value); }
            public MinMaxCurve startRotation { get => s.V("main.startRotation", new MinMaxCurve(0)); set => s.S("main.startRotation", value); }
            public MinMaxGradient startColor { get => s.V("main.startColor", new MinMaxGradient(Color.white)); set => s.S("main.startColor", value); }
            public MinMaxCurve gravityModifier { get => s.V("main.gravityModifier", new MinMaxCurve(0)); set => s.S("main.gravityModifier", value); }
            public float gravityModifierMultiplier { get => gravityModifier.constant; set { var c = gravityModifier; c.constant = value; gravityModifier = c; } }
            public ParticleSystemSimulationSpace simulationSpace { get => s.V("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => s.S("main.simulationSpace", value); }
            public float simulationSpeed { get => s.V("main.simulationSpeed", 1f); set => s.S("main.simulationSpeed", value); }
            public ParticleSystemScalingMode scalingMode { get => s.V("main.scalingMode", ParticleSystemScalingMode.Local); set => s.S("main.scalingMode", value); }
            public int maxParticles { get => s.V("main.maxParticles", 1000); set => s.S("main.maxParticles", value); }
            public ParticleSystemStopAction stopAction { get => s.V("main.stopAction", ParticleSystemStopAction.None); set => s.S("main.stopAction", value); }
            public ParticleSystemCullingMode cullingMode { get => s.V("main.cullingMode", ParticleSystemCullingMode.Automatic); set => s.S("main.cullingMode", value); }
            public bool useUnscaledTime { get => s.V("main.useUnscaledTime", false); set => s.S("main.useUnscaledTime", value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("emission.enabled", true); set => s.S("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.V("emission.rateOverTime", new MinMaxCurve(10)); set => s.S("emission.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set { var c = rateOverTime; c.constant = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => s.V("emission.rateOverDistance", new MinMaxCurve(0)); set => s.S("emission.rateOverDistance", value); }
            Burst[] B { get => s.V("emission.bursts", Array.Empty<Burst>()); set => s.S("emission.bursts", value); }
            public int burstCount { get => B.Length; set { var b = B; Array.Resize(ref b, value); B = b; } }
            public void SetBursts(Burst[] bursts) => B = bursts.ToArray();
            public void SetBursts(Burst[] bursts, int size) => B = bursts.Take(size).ToArray();
            public int GetBursts(Burst[] bursts) { var b = B; Array.Copy(b, bursts, Math.Min(b.Length, bursts.Length)); return b.Length; }
            public void SetBurst(int index, Burst burst) { var b = B; b[index] = burst; }
            public Burst GetBurst(int index) => B[index];
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("shape.enabled", true); set => s.S("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => s.V("shape.shapeType", ParticleSystemShapeType.Cone); set => s.S("shape.shapeType", value); }
            public float radius { get => s.V("shape.radius", 1f); set => s.S("shape.radius", value); }
            public float radiusThickness { get => s.V("shape.radiusThickness", 1f); set => s.S("shape.radiusThickness", value); }
            public float angle { get => s.V("shape.angle", 25f); set => s.S("shape.angle", value); }
            public float arc { get => s.V("shape.arc", 360f); set => s.S("shape.arc", value); }
            public float length { get => s.V("shape.length", 5f); set => s.S("shape.length", value); }
            public Vector3 position { get => s.V("shape.position", Vector3.zero); set => s.S("shape.position", value); }
            public Vector3 rotation { get => s.V("shape.rotation", Vector3.zero); set => s.S("shape.rotation", value); }
            public Vector3 scale { get => s.V("shape.scale", Vector3.one); set => s.S("shape.scale", value); }
            public Mesh mesh { get => s.V<Mesh>("shape.mesh", null); set => s.S("shape.mesh", value); }
            public MeshRenderer meshRenderer { get => s.V<MeshRenderer>("shape.meshRenderer", null); set => s.S("shape.meshRenderer", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.V<SkinnedMeshRenderer>("shape.skinnedMeshRenderer", null); set => s.S("shape.skinnedMeshRenderer", value); }
            public float randomDirectionAmount { get => s.V("shape.randomDirectionAmount", 0f); set => s.S("shape.randomDirectionAmount", value); }
            public bool alignToDirection { get => s.V("shape.alignToDirection", false); set => s.S("shape.alignToDirection", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("vel.enabled", false); set => s.S("vel.enabled", value); }
            public MinMaxCurve x { get => s.V("vel.x", new MinMaxCurve(0)); set => s.S("vel.x", value); }
            public MinMaxCurve y { get => s.V("vel.y", new MinMaxCurve(0)); set => s.S("vel.y", value); }
            public MinMaxCurve z { get => s.V("vel.z", new MinMaxCurve(0)); set => s.S("vel.z", value); }
            public ParticleSystemSimulationSpace space { get => s.V("vel.space", ParticleSystemSimulationSpace.Local); set => s.S("vel.space", value); }
            public MinMaxCurve speedModifier { get => s.V("vel.speedModifier", new MinMaxCurve(1)); set => s.S("vel.speedModifier", value); }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("col.enabled", false); set => s.S("col.enabled", value); }
            public MinMaxGradient color { get => s.V("col.color", new MinMaxGradient(Color.white)); set => s.S("col.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("size.enabled", false); set => s.S("size.enabled", value); }
            public MinMaxCurve size { get => s.V("size.size", new MinMaxCurve(1)); set => s.S("size.size", value); }
            public float sizeMultiplier { get => size.curveMultiplier; set { var c = size; c.curveMultiplier = value; size = c; } }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("noise.enabled", false); set => s.S("noise.enabled", value); }
            public MinMaxCurve strength { get => s.V("noise.strength", new MinMaxCurve(1)); set => s.S("noise.strength", value); }
            public float frequency { get => s.V("noise.frequency", 0.5f); set => s.S("noise.frequency", value); }
            public MinMaxCurve scrollSpeed { get => s.V("noise.scrollSpeed", new MinMaxCurve(0)); set => s.S("noise.scrollSpeed", value); }
        }

        public struct TrailModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("trails.enabled", false); set => s.S("trails.enabled", value); }
            public float ratio { get => s.V("trails.ratio", 1f); set => s.S("trails.ratio", value); }
            public MinMaxCurve lifetime { get => s.V("trails.lifetime", new MinMaxCurve(1)); set => s.S("trails.lifetime", value); }
            public MinMaxCurve widthOverTrail { get => s.V("trails.widthOverTrail", new MinMaxCurve(1)); set => s.S("trails.widthOverTrail", value); }
        }

        public struct CollisionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("collision.enabled", false); set => s.S("collision.enabled", value); }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public TrailModule trails => new TrailModule { s = this };
        public CollisionModule collision => new CollisionModule { s = this };

        public bool isPlaying => playing && !paused;
        public bool isEmitting => playing && emitting && !paused;
        public bool isStopped => !playing;
        public bool isPaused => paused;
        public int particleCount => particles.Count;
        public float time { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Tree(withChildren)) { p.playing = true; p.paused = false; p.emitting = true; } }
        public void Pause(bool withChildren = true) { foreach (var p in Tree(withChildren)) p.paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Tree(withChildren)) { p.emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.particles.Clear(); p.playing = false; p.time = 0; } }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Tree(withChildren)) p.particles.Clear(); }
        public bool IsAlive(bool withChildren = true) => Tree(withChildren).Any(p => p.particles.Count > 0 || p.isEmitting);
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { foreach (var p in Tree(withChildren)) p.Step(t); }
        public void Emit(int count)
        {
            var m = main;
            for (int i = 0; i < count && particles.Count < m.maxParticles; i++)
            {
                float life = m.startLifetime.Evaluate(0, Random.value);
                var dir = transform.rotation * Vector3.forward;
                particles.Add(new Particle
                {
                    position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = dir * m.startSpeed.Evaluate(0, Random.value), startSize = m.startSize.Evaluate(0, Random.value),
                    startColor = m.startColor.Evaluate(Random.value), startLifetime = life, remainingLifetime = life, randomSeed = (uint)Random.Range(0, int.MaxValue)
                });
            }
        }
        public void Emit(EmitParams emitParams, int count)
        {
            int start = particles.Count; Emit(count);
            for (int i = start; i < particles.Count; i++)
            {
                var p = particles[i];
                if (emitParams.pos.HasValue) p.position = emitParams.pos.Value;
                if (emitParams.vel.HasValue) p.velocity = emitParams.vel.Value;
                if (emitParams.size.HasValue) p.startSize = emitParams.size.Value;
                if (emitParams.life.HasValue) p.startLifetime = p.remainingLifetime = emitParams.life.Value;
                if (emitParams.color.HasValue) p.startColor = emitParams.color.Value;
                particles[i] = p;
            }
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), this.particles.Count - offset));
            this.particles.CopyTo(offset, particles, 0, n); return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size) => SetParticles(particles, size, 0);
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            if (offset == 0) this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++)
            {
                if (particles[i].remainingLifetime <= 0) continue;
                if (offset + i < this.particles.Count) this.particles[offset + i] = particles[i]; else if (this.particles.Count < main.maxParticles) this.particles.Add(particles[i]);
            }
        }

        internal void Step(float dt)
        {
            if (!playing || paused || dt <= 0) return;
            time += dt;
            var m = main; var g = Physics.gravity * m.gravityModifier.constant;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0) { particles.RemoveAt(i); continue; }
                p.velocity += g * dt; p.position += p.velocity * dt; particles[i] = p;
            }
            var e = emission;
            if (emitting && e.enabled)
            {
                emitCarry += e.rateOverTime.Evaluate(time) * dt;
                int n = (int)emitCarry; emitCarry -= n; if (n > 0) Emit(n);
            }
            if (!m.loop && time >= m.duration) emitting = false;
            if (!emitting && particles.Count == 0)
            {
                playing = false;
                if (m.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
                else if (m.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            }
        }
        internal static void StepAll(float dt)
        {
            all.RemoveAll(p => p.destroyed);
            foreach (var p in all.ToArray()) if (p.go && p.go.InPlay && p.go.activeInHierarchy) p.Step(dt);
        }
    }
}
