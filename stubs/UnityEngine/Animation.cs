// Stand-in for Unity's animation (UnityEngine): curves evaluate for real; legacy Animation advances its states each frame and samples Transform curves; Animator holds parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend, Additive }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime, Fixed = 1 }
    public enum WeightedMode { None, In, Out, Both }

    public struct Keyframe
    {
        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
        public float inWeight { get; set; }
        public float outWeight { get; set; }
        public WeightedMode weightedMode { get; set; }
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; weightedMode = WeightedMode.None; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> k = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => k.ToArray(); set { k = (value ?? Array.Empty<Keyframe>()).OrderBy(x => x.time).ToList(); } }
        public int length => k.Count;
        public Keyframe this[int index] => k[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            if (k.Any(x => x.time == key.time)) return -1;
            int i = k.FindIndex(x => x.time > key.time); if (i < 0) i = k.Count; k.Insert(i, key); return i;
        }
        public int MoveKey(int index, Keyframe key) { k.RemoveAt(index); return AddKey(key); }
        public void RemoveKey(int index) => k.RemoveAt(index);
        public void ClearKeys() => k.Clear();
        public void CopyFrom(AnimationCurve other) { k = other.k.ToList(); preWrapMode = other.preWrapMode; postWrapMode = other.postWrapMode; }
        public float Evaluate(float time)
        {
            if (k.Count == 0) return 0;
            if (k.Count == 1) return k[0].value;
            float t0 = k[0].time, t1 = k[^1].time, span = t1 - t0;
            if (span > 0 && time > t1 && (postWrapMode == WrapMode.Loop || postWrapMode == WrapMode.PingPong)) time = postWrapMode == WrapMode.Loop ? t0 + Mathf.Repeat(time - t0, span) : t0 + Mathf.PingPong(time - t0, span);
            if (span > 0 && time < t0 && (preWrapMode == WrapMode.Loop || preWrapMode == WrapMode.PingPong)) time = preWrapMode == WrapMode.Loop ? t0 + Mathf.Repeat(time - t0, span) : t0 + Mathf.PingPong(time - t0, span);
            if (time <= t0) return k[0].value;
            if (time >= t1) return k[^1].value;
            int i = k.FindIndex(x => x.time >= time);
            var a = k[i - 1]; var b = k[i]; float dt = b.time - a.time;
            if (dt <= 0) return b.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tan = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, tan), new Keyframe(timeEnd, valueEnd, tan, 0));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd ? new AnimationCurve(new Keyframe(timeStart, valueStart)) : new AnimationCurve(new Keyframe(timeStart, valueStart, 0, 0), new Keyframe(timeEnd, valueEnd, 0, 0));
    }

    public class Motion : Object { public bool legacy { get; set; } public float averageDuration => 0; public bool isLooping => false; }

    public sealed class AnimationClip : Motion
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> curves = new List<(string, Type, string, AnimationCurve)>();
        float lengthOverride = -1;
        public float length => lengthOverride >= 0 ? lengthOverride : curves.Count == 0 ? 0 : curves.Max(c => c.curve.length == 0 ? 0 : c.curve[c.curve.length - 1].time);
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public Bounds localBounds { get; set; }
        public bool empty => curves.Count == 0;
        public bool humanMotion => false;
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, type, propertyName, curve));
        }
        public void ClearCurves() => curves.Clear();
        public void EnsureQuaternionContinuity() { }
        public void AddEvent(AnimationEvent evt) => events = events.Append(evt).ToArray();
        public void SampleAnimation(GameObject go, float time) => Sample(go.transform, time);
        internal void Sample(Transform root, float time)
        {
            foreach (var c in curves)
            {
                if (c.type != typeof(Transform)) continue;
                var t = string.IsNullOrEmpty(c.path) ? root : root.Find(c.path);
                if (!t) continue;
                float v = c.curve.Evaluate(time); var parts = c.property.Split('.');
                if (parts.Length != 2) continue;
                int axis = parts[1] switch { "x" => 0, "y" => 1, "z" => 2, _ => 3 };
                switch (parts[0])
                {
                    case "localPosition" or "m_LocalPosition" when axis < 3: { var p = t.localPosition; p[axis] = v; t.localPosition = p; break; }
                    case "localScale" or "m_LocalScale" when axis < 3: { var p = t.localScale; p[axis] = v; t.localScale = p; break; }
                    case "localEulerAngles" or "localEulerAnglesRaw" or "m_LocalEulerAngles" when axis < 3: { var p = t.localEulerAngles; p[axis] = v; t.localEulerAngles = p; break; }
                    case "localRotation" or "m_LocalRotation": { var q = t.localRotation; q[axis] = v; t.localRotation = q; break; }
                }
            }
        }
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public string stringParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    [Serializable]
    public sealed class AnimationState
    {
        internal Animation owner;
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationBlendMode blendMode { get; set; }
        public float length => clip ? clip.length : 0;
        public float normalizedTime { get => length > 0 ? time / length : 0; set => time = value * length; }
        public float normalizedSpeed { get => length > 0 ? speed / length : 0; set => speed = value * length; }
        public void AddMixingTransform(Transform mix, bool recursive = true) { }
        public void RemoveMixingTransform(Transform mix) { }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        internal static readonly List<Animation> all = new List<Animation>();
        List<AnimationState> states = new List<AnimationState>();
        public Animation() { all.Add(this); }
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool animatePhysics { get; set; }
        public AnimationCullingType cullingType { get; set; }
        public Bounds localBounds { get; set; }
        public bool isPlaying => states.Any(s => s.enabled);
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
        public int GetClipCount() => states.Count;
        public AnimationClip GetClip(string name) => this[name]?.clip;
        public void AddClip(AnimationClip clip, string newName) => AddClip(clip, newName, 0, int.MaxValue);
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame, bool addLoopFrame = false)
        {
            RemoveClip(newName);
            states.Add(new AnimationState { owner = this, name = newName, clip = clip, wrapMode = clip ? clip.wrapMode : WrapMode.Default, weight = 1 });
        }
        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);
        public void RemoveClip(AnimationClip clip) => states.RemoveAll(s => s.clip == clip);
        public bool IsPlaying(string name) => this[name]?.enabled ?? false;
        public bool Play() => clip ? Play(states.FirstOrDefault(s => s.clip == clip)?.name ?? clip.name) : false;
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);
        public bool Play(string animation, PlayMode mode)
        {
            var s = this[animation];
            if (s == null && clip && clip.name == animation) { AddClip(clip, animation); s = this[animation]; }
            if (s == null || !enabled || !gameObject.activeInHierarchy) return false;
            foreach (var o in states) if (o != s && (mode == PlayMode.StopAll || o.layer == s.layer)) { o.enabled = false; o.time = 0; }
            s.enabled = true; s.time = 0; s.weight = 1; return true;
        }
        public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer) => Play(animation, mode);
        public void Blend(string animation, float targetWeight = 1f, float fadeLength = 0.3f) { var s = this[animation]; if (s != null) { s.enabled = true; s.weight = targetWeight; } }
        public AnimationState PlayQueued(string animation, QueueMode queue = QueueMode.CompleteOthers, PlayMode mode = PlayMode.StopSameLayer) { Play(animation, mode); return this[animation]; }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        public void Rewind() { foreach (var s in states) s.time = 0; }
        public void Rewind(string name) { var s = this[name]; if (s != null) s.time = 0; }
        public void Sample() { foreach (var s in states.Where(s => s.enabled && s.clip)) s.clip.Sample(transform, s.time); }
        public IEnumerator GetEnumerator() => states.ToList().GetEnumerator();
        internal void Step(float dt)
        {
            foreach (var s in states.Where(s => s.enabled).ToList())
            {
                s.time += dt * s.speed;
                var mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                if (s.clip) s.clip.Sample(transform, mode == WrapMode.Loop ? Mathf.Repeat(s.time, Math.Max(1e-6f, s.length)) : mode == WrapMode.PingPong ? Mathf.PingPong(s.time, s.length) : Math.Min(s.time, s.length));
                if (s.time >= s.length && (mode == WrapMode.Once || mode == WrapMode.Default)) { s.enabled = false; s.time = 0; }
            }
        }
        internal static void StepAll(float dt)
        {
            all.RemoveAll(a => a.destroyed);
            foreach (var a in all.ToArray()) if (a.enabled && a.go && a.go.InPlay && a.go.activeInHierarchy) a.Step(dt);
        }
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>(); }
    public class AnimatorOverrideController : RuntimeAnimatorController { public RuntimeAnimatorController runtimeAnimatorController { get; set; } }
    public class Avatar : Object { public bool isValid => true; public bool isHuman => false; }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash;
        public bool IsTag(string tag) => false;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly HashSet<int> triggers = new HashSet<int>();
        int state; float stateTime;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => runtimeAnimatorController;
        public int layerCount => 1;
        public bool hasBoundPlayables => runtimeAnimatorController;
        public static int StringToHash(string name) { unchecked { int h = (int)2166136261; foreach (var ch in name ?? "") h = (h ^ ch) * 16777619; return h; } }
        T Get<T>(int id) => parameters.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => parameters[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetBool(string name, bool value) => parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => parameters[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetInteger(string name, int value) => parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => parameters[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { state = StringToHash(stateName); stateTime = normalizedTime; }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { state = stateNameHash; stateTime = normalizedTime; }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateName, layer, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer, 0);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = state, fullPathHash = state, normalizedTime = stateTime, speed = speed };
        public void Rebind() { parameters.Clear(); triggers.Clear(); state = 0; stateTime = 0; }
        public void Update(float deltaTime) => stateTime += deltaTime * speed;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
}
