// Stand-in for Unity's player loop (UnityEngine): frames, Time, coroutines and deferred Destroy, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class HostLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> destroys = new List<(Object, float)>();
        static readonly List<Action> pending = new List<Action>();
        static float fixedAccumulator;
        internal static bool Quitting;

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void Next(Action work) => pending.Add(work);
        internal static void ScheduleDestroy(Object o, float t) => destroys.Add((o, Time.time + Math.Max(0f, t)));

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            var work = pending.ToArray(); pending.Clear();
            foreach (var w in work) { try { w(); } catch (Exception e) { Debug.LogException(e); } }
            var list = Live();
            foreach (var b in list) if (b.awoken && !b.started && Runs(b)) b.RunStart();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    foreach (var b in list) if (b.started && Runs(b)) b.Call("FixedUpdate");
                    Physics.Simulate();
                    Physics.StepTriggers();
                    Resume(Coroutine.Wait.Fixed);
                }
                finally { Time.inFixed = false; }
            }
            foreach (var b in list) if (b.started && Runs(b)) b.Call("Update");
            Resume(Coroutine.Wait.Frame);
            Animation.StepAll(Time.deltaTime); ParticleSystem.StepAll(Time.deltaTime); AudioSource.StepAll(Time.deltaTime);
            foreach (var b in list) if (b.started && Runs(b)) b.Call("LateUpdate");
            Resume(Coroutine.Wait.EndOfFrame);
            foreach (var d in destroys.Where(d => d.at <= Time.time).ToList()) { destroys.Remove(d); Object.DestroyImmediate(d.obj); }
            behaviours.RemoveAll(b => b.destroyed);
        }

        public static void Quit()
        {
            if (Quitting) return;
            Quitting = true;
            foreach (var b in Live()) if (b.go && b.go.InPlay) b.Call("OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (var g in GameObject.all.Where(g => g.InPlay && g.tr._parent == null).ToList()) Object.DestroyImmediate(g);
            coroutines.Clear(); destroys.Clear();
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => !b.destroyed && b.go && b.go.InPlay).OrderBy(b => b.order).ToList();
        static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabledFlag && b.go && b.go.InPlay && b.go.activeInHierarchy && b.onEnableCalled;

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, root = routine };
            c.stack.Push(routine);
            coroutines.Add(c);
            c.Step();
            if (c.done) coroutines.Remove(c);
            return c;
        }

        static void Resume(Coroutine.Wait kind)
        {
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.go || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                if (c.Ready(kind)) c.Step();
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner && match(c)).ToList()) { c.done = true; coroutines.Remove(c); }
        }
        internal static void StopAll(MonoBehaviour owner) => Stop(owner, _ => true);
    }

    public static class Time
    {
        static float t, dt;
        internal static bool inFixed;
        public static float time { get => inFixed ? fixedTime : t; internal set => t = value; }
        public static float deltaTime { get => inFixed ? fixedDeltaTime : dt; private set => dt = value; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static float fixedTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        internal static void Advance(float step)
        {
            frameCount++;
            // realtimeSinceStartup advances only by the step the host passes to Frame, not by
            // wall-clock time as in Unity. So WaitForSecondsRealtime here counts host steps, and
            // it ignores timeScale.
            unscaledDeltaTime = step; unscaledTime += step; realtimeSinceStartup += step;
            deltaTime = Math.Min(step, 1f / 3f) * timeScale; time = t + deltaTime;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1; return false;
            }
        }
        public override void Reset() => until = -1;
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Fixed, EndOfFrame }
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Wait kind; int frame; float until = float.NegativeInfinity; Func<bool> until2;

        internal bool Ready(Wait k)
        {
            if (until2 != null && !until2()) return false;
            if (Time.time < until) return false;
            return k == kind && (k == Wait.EndOfFrame ? Time.frameCount >= frame : k == Wait.Frame ? Time.frameCount > frame : true);
        }

        internal void Step()
        {
            until = float.NegativeInfinity; until2 = null;
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, owner); done = true; return; }
                if (!moved) { stack.Pop(); continue; }
                frame = Time.frameCount; kind = Wait.Frame;
                switch (top.Current)
                {
                    case null: return;
                    case WaitForSeconds w: until = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: kind = Wait.EndOfFrame; return;
                    case WaitForFixedUpdate _: kind = Wait.Fixed; return;
                    case Coroutine c: if (c.done) continue; until2 = () => c.done; return;
                    case AsyncOperation op: if (op.isDone) continue; until2 = () => op.isDone; return;
                    case IEnumerator e: stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }
}
