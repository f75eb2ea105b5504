// Stand-in for Unity's animation (UnityEngine): curves evaluate for real; legacy Animation advances its states each frame and samples Transform curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => k.ToArray(); set { k = (value ?? Array.Empty<Keyframe>()).OrderBy(x => x.time).ToList(); } }
        public int length => k.Count;
        public Keyframe this[int index] => k[index];
        /// <summary>
        /// Keys added here get zero in and out tangents, while Unity computes smooth tangents for a
        /// key added this way, so values between keys can differ from Unity's.
        /// </summary>
        public int AddKey(float time, float value)
        {
            if (k.Any(x => x.time == time)) return -1;
            int i = k.FindIndex(x => x.time > time); if (i < 0) i = k.Count; k.Insert(i, new Keyframe(time, value)); return i;
        }
        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[^1].time) return k[^1].value;
            int i = k.FindIndex(x => x.time >= time);
            var a = k[i - 1]; var b = k[i]; float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tan = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, tan), new Keyframe(timeEnd, valueEnd, tan, 0));
        }
    }

    public class Motion : Object { public bool legacy { get; set; } }
    public class RuntimeAnimatorController : Object { }
    public class Animator : Behaviour { }

    public sealed class AnimationClip : Motion
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();
        public float length => curves.Count == 0 ? 0 : curves.Max(c => c.curve.length == 0 ? 0 : c.curve[c.curve.length - 1].time);
        public WrapMode wrapMode { get; set; }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, type, propertyName, curve));
        }
        /// <summary>
        /// Only Transform curves for local position, scale, Euler angles and rotation are applied;
        /// curves on other component types or other properties are skipped, where Unity's legacy
        /// Animation animates them.
        /// </summary>
        internal void Sample(Transform root, float time)
        {
            foreach (var c in curves)
            {
                var parts = c.property.Split('.');
                var t = string.IsNullOrEmpty(c.path) ? root : root.Find(c.path);
                if (c.type != typeof(Transform) || !t || parts.Length != 2) continue;
                float v = c.curve.Evaluate(time); int axis = parts[1] switch { "x" => 0, "y" => 1, "z" => 2, _ => 3 };
                switch (parts[0])
                {
                    case "localPosition" or "m_LocalPosition" when axis < 3: { var p = t.localPosition; p[axis] = v; t.localPosition = p; break; }
                    case "localScale" or "m_LocalScale" when axis < 3: { var p = t.localScale; p[axis] = v; t.localScale = p; break; }
                    case "localEulerAngles" or "localEulerAnglesRaw" when axis < 3: { var p = t.localRotation.eulerAngles; p[axis] = v; t.localRotation = Quaternion.Euler(p); break; }
                    case "localRotation" or "m_LocalRotation": { var q = t.localRotation; q[axis] = v; t.localRotation = q; break; }
                }
            }
        }
    }

    [Serializable]
    public sealed class AnimationState
    {
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float length => clip ? clip.length : 0;
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
    }

    public sealed class Animation : Behaviour
    {
        internal static readonly List<Animation> all = new List<Animation>();
        List<AnimationState> states = new List<AnimationState>();
        public Animation() { all.Add(this); }
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool isPlaying => states.Any(s => s.enabled);
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            states.Add(new AnimationState { name = newName, clip = clip, wrapMode = clip ? clip.wrapMode : WrapMode.Default });
        }
        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);
        public bool IsPlaying(string name) => this[name]?.enabled ?? false;
        public bool Play() => clip && Play(states.FirstOrDefault(s => s.clip == clip)?.name ?? clip.name);
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null && clip && clip.name == animation) { AddClip(clip, animation); s = this[animation]; }
            if (s == null || !enabled || !gameObject.activeInHierarchy) return false;
            foreach (var o in states) if (o != s) { o.enabled = false; o.time = 0; }
            // The state is rewound to zero even when it is already playing, whereas Unity stops
            // the others but leaves an already playing animation at its current time.
            s.enabled = true; s.time = 0; return true;
        }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        internal void Step(float dt)
        {
            foreach (var s in states.Where(s => s.enabled).ToList())
            {
                s.time += dt * s.speed;
                var mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                bool repeat = mode == WrapMode.Loop || mode == WrapMode.PingPong;
                // PingPong is sampled like Loop here, restarting from zero each period, where
                // Unity plays the clip forward and then backward.
                if (s.clip) s.clip.Sample(transform, repeat && s.length > 0 ? Mathf.Repeat(s.time, s.length) : Math.Min(s.time, s.length));
                if (!repeat && mode != WrapMode.ClampForever && s.time >= s.length) { s.enabled = false; s.time = 0; }
            }
        }
        internal static void StepAll(float dt)
        {
            all.RemoveAll(a => a.destroyed);
            foreach (var a in all.ToArray()) if (a.enabled && a.go && a.go.InPlay && a.go.activeInHierarchy) a.Step(dt);
        }
    }
}
