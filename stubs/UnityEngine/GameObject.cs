// Stand-in for Unity's GameObject (UnityEngine): components, hierarchy activation, lookup and copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static bool buildingPrefab;
        internal Transform tr;
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeFlag = true;
        internal int sceneHandle;
        string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneHandle = buildingPrefab ? 0 : SceneManager.ActiveHandle;
            all.Add(this);
            tr = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
            tr.go = this; comps.Add(tr);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any non-empty string is accepted as a tag here, and null or empty falls back to
        /// "Untagged". Unity throws for a tag that is not defined in the tag manager.
        /// </summary>
        public string tag { get => _tag; set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public Scene scene => new Scene(sceneHandle);
        internal bool InPlay => sceneHandle != 0;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy => activeFlag && (tr._parent == null || tr._parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object ignores SetActive here and returns without change. Unity throws
            // MissingReferenceException for a call on a destroyed GameObject.
            if (activeFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeFlag = value;
            if (!InPlay || was == activeInHierarchy) return;
            if (value) Activate(); else Deactivate();
        }

        internal void Activate()
        {
            if (!activeFlag || destroyed) return;
            foreach (var c in comps.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.destroyed && activeInHierarchy) { mb.RunAwake(); if (mb.go == this && activeInHierarchy) mb.RunEnable(); }
                else if (c is AudioSource a && a.enabled && activeInHierarchy) a.Activated();
            }
            foreach (var child in tr.children.ToArray()) if (activeInHierarchy) child.go.Activate();
        }

        internal void Deactivate()
        {
            foreach (var child in tr.children.ToArray()) if (child.go.activeFlag) child.go.Deactivate();
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb) { mb.RunDisable(); HostLoop.StopAll(mb); } else if (c is AudioSource a) a.Deactivated();
        }

        internal void MoveToScene(int handle)
        {
            sceneHandle = handle;
            PropagateScene();
        }
        internal void PropagateScene() { foreach (var c in tr.children) { c.go.sceneHandle = sceneHandle; c.go.PropagateScene(); } }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // This stub throws InvalidOperationException for a destroyed object, while Unity
            // throws MissingReferenceException.
            if (destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed.");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(tr is RectTransform)) ReplaceTransform(new RectTransform());
                return componentType.IsInstanceOfType(tr) ? tr : null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && !t.IsAbstract && GetComponent(t) == null) AddComponent(t);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb && InPlay && activeInHierarchy) { mb.RunAwake(); if (mb.go == this && !mb.destroyed && activeInHierarchy) mb.RunEnable(); }
            else if (c is AudioSource a && InPlay && activeInHierarchy) a.Activated();
            return c;
        }

        void ReplaceTransform(Transform n)
        {
            var old = tr;
            n.go = this;
            n._parent = old._parent; n.children.AddRange(old.children);
            n.lp = old.lp; n.lr = old.lr; n.ls = old.ls;
            foreach (var ch in n.children) ch._parent = n;
            if (old._parent != null) old._parent.children[old._parent.children.IndexOf(old)] = n;
            comps[comps.IndexOf(old)] = n; tr = n;
            old.destroyed = true; live.Remove(old);
        }

        internal void RemoveComponent(Component c)
        {
            comps.Remove(c);
            c.destroyed = true; live.Remove(c);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (InPlay && activeInHierarchy) Deactivate();
            DestroyTree();
            tr._parent?.children.Remove(tr);
            tr._parent = null;
        }
        void DestroyTree()
        {
            destroyed = true;
            foreach (var c in comps.ToArray()) if (c is MonoBehaviour mb) mb.DestroyNow();
            foreach (var child in tr.children.ToArray()) child.go.DestroyTree();
            foreach (var c in comps) { c.destroyed = true; live.Remove(c); }
            live.Remove(this); all.Remove(this);
        }

        static bool Fits<T>(Component c) => c is T && !c.destroyed;
        public T GetComponent<T>() { foreach (var c in comps) if (Fits<T>(c)) return (T)(object)c; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => comps.Where(Fits<T>).Cast<T>().ToArray();

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in tr.children.ToArray()) foreach (var g in child.go.Tree(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Parents(bool includeInactive)
        {
            for (var t = tr; t != null; t = t._parent) if (includeInactive || t.go.activeFlag) yield return t.go;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var g in Tree(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (var g in Parents(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; } return default; }


        public static GameObject Find(string name)
        {
            bool path = name.Contains('/');
            foreach (var g in all.ToArray())
            {
                if (!g || !g.InPlay || !g.activeInHierarchy) continue;
                if (!path) { if (g.name == name) return g; continue; }
                var rel = name.TrimStart('/');
                if (name.StartsWith("/") && g.tr._parent != null) continue;
                var hit = g.tr._parent == null ? g.tr.Find(rel.Substring(rel.IndexOf('/') + 1)) : null;
                if (hit && rel.Substring(0, rel.IndexOf('/')) == g.name && hit.gameObject.activeInHierarchy) return hit.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = g.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return g;
        }

        internal static GameObject CopyHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            bool was = buildingPrefab; buildingPrefab = true;
            try
            {
                var g = new GameObject(src.name) { activeFlag = src.activeFlag, layer = src.layer, _tag = src._tag, isStatic = src.isStatic };
                if (src.tr is RectTransform && !(g.tr is RectTransform)) g.ReplaceTransform(new RectTransform());
                map[src] = g; map[src.tr] = g.tr;
                g.tr.lp = src.tr.lp; g.tr.lr = src.tr.lr; g.tr.ls = src.tr.ls;
                if (src.tr is RectTransform srt) CopyFields(srt, g.tr, map);
                foreach (var c in src.comps)
                {
                    if (c is Transform || c.destroyed) continue;
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.go = g; g.comps.Add(n); map[c] = n;
                    if (c is Behaviour b) ((Behaviour)n).enabledFlag = b.enabledFlag;
                }
                foreach (var child in src.tr.children)
                {
                    var cg = CopyHierarchy(child.go, map);
                    cg.tr._parent = g.tr; g.tr.children.Add(cg.tr);
                }
                return g;
            }
            finally { buildingPrefab = was; }
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(x => !x.IsInitOnly && !x.IsDefined(typeof(NonSerializedAttribute)) && (x.IsPublic || x.IsDefined(typeof(SerializeField)) || StandIn(t))));
            return fieldCache[type] = list.ToArray();
        }
        // Stand-in types hold only the engine's and the game's serialized state; other assemblies keep Unity's rule.
        static bool StandIn(Type t) => t.Assembly == typeof(Object).Assembly || t.Assembly.GetName().Name is "Assembly-CSharp" or "FishNet.Runtime";

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = f.GetValue(src);
                if (Copyable(f.FieldType, v, 0)) f.SetValue(dst, CopyValue(v, map, 0));
            }
        }

        static bool Copyable(Type type, object v, int depth) => v == null ? !typeof(Delegate).IsAssignableFrom(type) : depth < 8 && CopyableType(v.GetType());
        static bool CopyableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(object) || typeof(Object).IsAssignableFrom(t) || t.IsValueType) return true;
            if (t.IsArray) return CopyableType(t.GetElementType());
            // List, Dictionary and HashSet fields are copied here element by element, with each
            // element passed through CopyValue. Unity's serializer does not handle Dictionary or
            // HashSet, so Unity's Instantiate does not carry those fields over to the copy.
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>))) return t.GetGenericArguments().All(CopyableType);
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                    return na;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in l) nl.Add(CopyValue(x, map, depth + 1));
                    return nl;
                case IDictionary d:
                    var nd = (IDictionary)Activator.CreateInstance(v.GetType(), v.GetType().GetProperty("Comparer").GetValue(v));
                    foreach (DictionaryEntry x in d) nd[CopyValue(x.Key, map, depth + 1)] = CopyValue(x.Value, map, depth + 1);
                    return nd;
            }
            if (v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>))
            {
                var ns = Activator.CreateInstance(v.GetType(), v.GetType().GetProperty("Comparer").GetValue(v)); var add = v.GetType().GetMethod("Add");
                foreach (var x in (IEnumerable)v) add.Invoke(ns, new[] { CopyValue(x, map, depth + 1) });
                return ns;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || (t.IsValueType && t.Namespace == "UnityEngine")) return v;
            if (!Copyable(t, v, depth)) return null;
            var copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var fv = f.GetValue(v);
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && Copyable(f.FieldType, fv, depth + 1)) f.SetValue(copy, CopyValue(fv, map, depth + 1));
                }
            return copy;
        }
    }

}
