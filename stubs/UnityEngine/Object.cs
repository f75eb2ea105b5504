// Stand-in for Unity's object model (UnityEngine): objects, components, game objects and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public readonly struct EntityId
    {
        readonly int v;
        internal EntityId(int v) { this.v = v; }
        public override string ToString() => v.ToString();
    }

    public class Object
    {
        static int nextId;
        internal static readonly HashSet<Object> live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        readonly int id;
        internal bool destroyed;
        string _name;
        public Object() { id = ++nextId; live.Add(this); }
        public string name
        {
            get => this is Component c && c.go is not null ? c.go.name : _name ?? "";
            set { if (this is Component c && c.go is not null) c.go.name = value; else _name = value; }
        }
        public int GetInstanceID() => id;
        public EntityId GetEntityId() => new EntityId(id);
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); return la && lb ? ReferenceEquals(a, b) : la == lb; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) HostLoop.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub. Unity refuses to destroy an asset unless
        /// it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadHandle);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo is null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = GameObject.CopyHierarchy(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            if (!parent || worldStays) { t.lp = srcGo.transform.position; t.lr = srcGo.transform.rotation; t.ls = srcGo.transform.lossyScale; }
            if (pos.HasValue) t.ls = srcGo.transform.localScale;
            if (parent) t.SetParentSilently(parent, worldStays && !pos.HasValue);
            if (pos.HasValue) { t.position = pos.Value; t.rotation = rot.Value; }
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) GameObject.CopyFields(pair.Key, c, map);
            root.sceneHandle = parent ? parent.gameObject.sceneHandle : SceneManager.ActiveHandle;
            root.PropagateScene();
            if (root.activeInHierarchy && root.sceneHandle != 0) root.Activate();
            return original is GameObject ? root : map[original];
        }

        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++nextId);
            live.Add(copy);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored in this stub. In Unity, InstanceID sorts the result by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject) || type.IsInterface)
            {
                foreach (var go in GameObject.all.ToArray())
                {
                    if (!go || go.sceneHandle == 0 || (!includeInactive && !go.activeInHierarchy)) continue;
                    if (type.IsInstanceOfType(go)) yield return go;
                    foreach (var c in go.comps.ToArray()) if (c && type.IsInstanceOfType(c)) yield return c;
                }
            }
            if (type.IsInterface || !(typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)))
                foreach (var o in live.ToArray()) if (Alive(o) && !(o is Component) && !(o is GameObject) && type.IsInstanceOfType(o)) yield return o;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (this is Transform) { if (go) go.DestroyNow(); return; }
            go?.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb && go && go.InPlay && go.activeInHierarchy && mb.awoken) { if (value) mb.RunEnable(); else mb.RunDisable(); }
            }
        }
        public bool isActiveAndEnabled => enabledFlag && go && go.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.onEnableCalled);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;
        internal readonly int order;
        public MonoBehaviour() { order = GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; HostLoop.Register(this); }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethod);
            return methods[(type, name)] = m;
        }
        internal object Call(string name)
        {
            var m = Message(GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); }
            return null;
        }
        internal bool Has(string name) => Message(GetType(), name) != null;
        internal static void Message1(Collider target, string name, Collider arg)
        {
            var gos = new List<GameObject> { target.gameObject };
            var rb = target.attachedRigidbody; if (rb && rb.gameObject != target.gameObject) gos.Add(rb.gameObject);
            foreach (var g in gos)
                foreach (var mb in g.GetComponents<MonoBehaviour>())
                {
                    if (!mb || !g.activeInHierarchy) continue;
                    MethodInfo m = null;
                    for (var t = mb.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(Collider)));
                    if (m == null) continue;
                    try { m.Invoke(mb, new object[] { arg }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
                }
        }
        internal void RunAwake() { if (awoken) return; awoken = true; Call("Awake"); }
        internal void RunEnable() { if (onEnableCalled || !enabledFlag) return; onEnableCalled = true; Call("OnEnable"); }
        internal void RunDisable() { if (!onEnableCalled) return; onEnableCalled = false; Call("OnDisable"); }
        internal void RunStart()
        {
            started = true;
            if (Call("Start") is IEnumerator e) StartCoroutine(e);
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (go && go.InPlay && go.activeInHierarchy) RunDisable();
            HostLoop.StopAll(this);
            if (awoken) Call("OnDestroy");
            base.DestroyNow();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!go || !go.InPlay || !go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + (go ? go.name : "") + "' is inactive!"); return null; }
            return HostLoop.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => HostLoop.Stop(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => HostLoop.Stop(this, c => c.root == routine);
        public void StopAllCoroutines() => HostLoop.StopAll(this);
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        internal override Object CloneAsset()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            GameObject.CopyFields(this, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [this] = copy });
            return copy;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // In this stub, an exception thrown by Awake or OnEnable escapes CreateInstance
            // wrapped in TargetInvocationException. Unity logs such exceptions and still returns
            // the instance.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            (MonoBehaviour.Message(type, "Awake"))?.Invoke(so, null);
            (MonoBehaviour.Message(type, "OnEnable"))?.Invoke(so, null);
            return so;
        }
    }
}
