// Stand-in for Unity's object model (UnityEngine): objects, components, game objects and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int v;
        internal EntityId(int v) { this.v = v; }
        public bool IsValid() => v != 0;
        public bool Equals(EntityId o) => v == o.v;
        public override bool Equals(object o) => o is EntityId e && e.v == v;
        public override int GetHashCode() => v;
        public static bool operator ==(EntityId a, EntityId b) => a.v == b.v;
        public static bool operator !=(EntityId a, EntityId b) => a.v != b.v;
        public static implicit operator int(EntityId e) => e.v;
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
        public HideFlags hideFlags { get; set; }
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
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadHandle);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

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
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Find(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Find(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Find(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Find(type, false).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => Find(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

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
        public bool CompareTag(string tag) => go.CompareTag(tag);
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => go.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => go.GetComponentsInChildren(false, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => go.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => go.SendMessage(methodName, null, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.BroadcastMessage(methodName, parameter, options);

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
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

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
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return null;
            var c = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value }) is IEnumerator e ? StartCoroutine(e) : null;
            if (c != null) c.method = methodName;
            return c;
        }
        public void StopCoroutine(Coroutine routine) => HostLoop.Stop(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => HostLoop.Stop(this, c => c.root == routine);
        public void StopCoroutine(string methodName) => HostLoop.Stop(this, c => c.method == methodName);
        public void StopAllCoroutines() => HostLoop.StopAll(this);
        public void Invoke(string methodName, float time) => HostLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => HostLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => HostLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => HostLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => HostLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => HostLoop.IsInvoking(this, methodName);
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
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            (MonoBehaviour.Message(type, "Awake"))?.Invoke(so, null);
            (MonoBehaviour.Message(type, "OnEnable"))?.Invoke(so, null);
            return so;
        }
    }
}
