// Stand-in for Unity's particle system (UnityEngine): module values held per system; particles emitted, aged and moved each frame, never drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10 }

    public class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal static readonly List<ParticleSystem> all = new List<ParticleSystem>();
        readonly List<Particle> particles = new List<Particle>();
        bool playing = true, emitting = true;
        float emitCarry, time;
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        public ParticleSystem() { all.Add(this); }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float rotation { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            /// <summary>
            /// Only a constant is kept; Unity's MinMaxCurve can also hold curves or a random range
            /// between two constants.
            /// </summary>
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        T V<T>(string key, T fallback) => values.TryGetValue(key, out var v) ? (T)v : fallback;
        void S(string key, object v) => values[key] = v;

        public struct MainModule
        {
            internal ParticleSystem s;
            public float duration { get => s.V("main.duration", 5f); set => s.S("main.duration", value); }
            public bool loop { get => s.V("main.loop", true); set => s.S("main.loop", value); }
            public MinMaxCurve startLifetime { get => s.V("main.startLifetime", new MinMaxCurve(5)); set => s.S("main.startLifetime", value); }
            public MinMaxCurve startSpeed { get => s.V("main.startSpeed", new MinMaxCurve(5)); set => s.S("main.startSpeed", value); }
            public MinMaxCurve startSize { get => s.V("main.startSize", new MinMaxCurve(1)); set => s.S("main.startSize", value); }
            public MinMaxGradient startColor { get => s.V("main.startColor", new MinMaxGradient(Color.white)); set => s.S("main.startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.V("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => s.S("main.simulationSpace", value); }
            public int maxParticles { get => s.V("main.maxParticles", 1000); set => s.S("main.maxParticles", value); }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("emission.enabled", true); set => s.S("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => s.V("emission.rateOverTime", new MinMaxCurve(10)); set => s.S("emission.rateOverTime", value); }
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public ParticleSystemShapeType shapeType { get => s.V("shape.shapeType", ParticleSystemShapeType.Cone); set => s.S("shape.shapeType", value); }
            public Vector3 scale { get => s.V("shape.scale", Vector3.one); set => s.S("shape.scale", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.V("vel.enabled", false); set => s.S("vel.enabled", value); }
            public MinMaxCurve x { get => s.V("vel.x", new MinMaxCurve(0)); set => s.S("vel.x", value); }
            public MinMaxCurve y { get => s.V("vel.y", new MinMaxCurve(0)); set => s.S("vel.y", value); }
            public MinMaxCurve z { get => s.V("vel.z", new MinMaxCurve(0)); set => s.S("vel.z", value); }
        }

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };

        public int particleCount => particles.Count;

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Tree(withChildren)) { p.playing = true; p.emitting = true; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Tree(withChildren)) { p.emitting = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.particles.Clear(); p.playing = false; p.time = 0; } }
        }
        public void Clear(bool withChildren = true) { foreach (var p in Tree(withChildren)) p.particles.Clear(); }
        /// <summary>
        /// The stub ignores the shape module: every particle starts at the origin, or at the
        /// transform's position in World space, and moves along the transform's forward axis, while
        /// Unity places and aims particles by the shape type and scale.
        /// </summary>
        public void Emit(int count)
        {
            var m = main; var v = velocityOverLifetime;
            // Velocity over lifetime is added once to each particle's start velocity here; Unity
            // applies it during simulation and keeps it apart from the particle's own velocity.
            var extra = v.enabled ? new Vector3(v.x.constant, v.y.constant, v.z.constant) : Vector3.zero;
            for (int i = 0; i < count && particles.Count < m.maxParticles; i++)
            {
                float life = m.startLifetime.constant;
                particles.Add(new Particle
                {
                    position = m.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = transform.rotation * Vector3.forward * m.startSpeed.constant + extra,
                    startSize = m.startSize.constant, startColor = m.startColor.color, startLifetime = life, remainingLifetime = life
                });
            }
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n); return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length && this.particles.Count < main.maxParticles; i++)
                if (particles[i].remainingLifetime > 0) this.particles.Add(particles[i]);
        }

        internal void Step(float dt)
        {
            if (!playing || dt <= 0) return;
            time += dt;
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i]; p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0) { particles.RemoveAt(i); continue; }
                p.position += p.velocity * dt; particles[i] = p;
            }
            var e = emission;
            if (emitting && e.enabled)
            {
                emitCarry += e.rateOverTime.constant * dt;
                int n = (int)emitCarry; emitCarry -= n; if (n > 0) Emit(n);
            }
            if (!main.loop && time >= main.duration) emitting = false;
            if (!emitting && particles.Count == 0) playing = false;
        }
        internal static void StepAll(float dt)
        {
            all.RemoveAll(p => p.destroyed);
            foreach (var p in all.ToArray()) if (p.go && p.go.InPlay && p.go.activeInHierarchy) p.Step(dt);
        }
    }
}
