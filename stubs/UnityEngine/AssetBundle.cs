// Stand-in for Unity's asset bundles (UnityEngine): reads the placeholder text list beside the plug-in and builds blank assets from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        sealed class Entry { public string type, path; public readonly List<(string node, string[] comps)> nodes = new List<(string, string[])>(); public Object built; }
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly List<Entry> entries = new List<Entry>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var full = Path.GetFullPath(path);
            // Only a second load of the same full path is refused here; Unity refuses a bundle
            // whose contents are already loaded even when it comes from another path.
            if (loaded.Any(b => b && b.name == full)) { Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            return Parse(File.ReadAllLines(path), full);
        }

        /// <summary>
        /// Reads a text list instead of a bundle archive. A line "Type path" opens an entry. A line
        /// indented by two spaces adds a node path to the latest entry, with component names
        /// separated by spaces after " : ". Blank lines and lines starting with # are skipped, and
        /// indented lines before any entry are dropped.
        /// </summary>
        static AssetBundle Parse(IEnumerable<string> lines, string name)
        {
            var b = new AssetBundle { name = name };
            Entry cur = null;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r', ' ', '\t');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                if (line.StartsWith("  "))
                {
                    if (cur == null) continue;
                    var body = line.Trim(); int sep = body.IndexOf(" : ", StringComparison.Ordinal);
                    var node = sep < 0 ? body : body.Substring(0, sep).Trim();
                    var comps = sep < 0 ? Array.Empty<string>() : body.Substring(sep + 3).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    cur.nodes.Add((node, comps));
                    continue;
                }
                int sp = line.IndexOf(' ');
                if (sp <= 0) continue;
                cur = new Entry { type = line.Substring(0, sp), path = line.Substring(sp + 1).Trim() };
                b.entries.Add(cur);
            }
            loaded.Add(b);
            return b;
        }

        static Type Resolve(string simple)
        {
            var t = typeof(Object).Assembly.GetType("UnityEngine." + simple);
            if (t != null) return t;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types; try { types = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                t = types.FirstOrDefault(x => x.Name == simple && typeof(Object).IsAssignableFrom(x)) ?? types.FirstOrDefault(x => x.Name == simple);
                if (t != null) return t;
            }
            return null;
        }

        Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return entries.FirstOrDefault(e => string.Equals(e.path, name, StringComparison.OrdinalIgnoreCase))
                ?? entries.FirstOrDefault(e => string.Equals(Path.GetFileNameWithoutExtension(e.path), name, StringComparison.OrdinalIgnoreCase));
        }

        Object Build(Entry e)
        {
            if (e.built) return e.built;
            var leaf = Path.GetFileNameWithoutExtension(e.path);
            // Each asset is a placeholder with none of a bundle's stored data: textures are 4 by 4
            // blanks and meshes are boxes, where Unity gives the assets as they were built.
            Object o = e.type switch
            {
                "GameObject" => BuildPrefab(e, leaf),
                "Texture2D" => new Texture2D(4, 4) { name = leaf },
                "Texture" => new Texture2D(4, 4) { name = leaf },
                "Sprite" => Sprite.Create(new Texture2D(4, 4) { name = leaf }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f)),
                "Mesh" => Mesh.Box(leaf),
                "Material" => Blank(leaf),
                "Shader" => NewShader(e.path),
                "AudioClip" => AudioClip.Blank(leaf, 1f),
                "TextAsset" => new TextAsset("") { name = leaf },
                "AnimationClip" => new AnimationClip { name = leaf },
                _ => Create(e.type, leaf)
            };
            if (o is Sprite s) s.name = leaf;
            e.built = o;
            return o;
        }
        // A placeholder material carries the blank texture, as the code measures a material by its textures.
        static Material Blank(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, mainTexture = new Texture2D(4, 4) { name = name } };
        static Shader NewShader(string leaf) { var s = new Shader { name = leaf }; Shader.Register(s); return s; }
        static Object Create(string type, string leaf)
        {
            var t = Resolve(type);
            if (t == null || !typeof(Object).IsAssignableFrom(t) || typeof(Component).IsAssignableFrom(t) || t.IsAbstract) return null;
            var o = typeof(ScriptableObject).IsAssignableFrom(t) ? ScriptableObject.CreateInstance(t) : (Object)Activator.CreateInstance(t, true);
            o.name = leaf; return o;
        }

        GameObject BuildPrefab(Entry e, string leaf)
        {
            bool was = GameObject.buildingPrefab; GameObject.buildingPrefab = true;
            try
            {
                var root = new GameObject(leaf);
                foreach (var (node, comps) in e.nodes)
                {
                    var t = root.transform;
                    if (node != ".")
                    {
                        // Each line makes its own last node, so a repeated line lists same-named siblings.
                        var parts = node.Split('/', StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < parts.Length; i++)
                        {
                            var part = parts[i];
                            var next = i < parts.Length - 1 ? t.Find(part) : null;
                            if (!next) { next = new GameObject(part).transform; next.SetParentSilently(t, false); }
                            t = next;
                        }
                    }
                    foreach (var cn in comps)
                    {
                        var ct = Resolve(cn);
                        if (ct == null || !typeof(Component).IsAssignableFrom(ct)) { Debug.LogWarning("AssetBundle placeholder: unknown component '" + cn + "' on " + e.path + ":" + node); continue; }
                        var c = t.gameObject.GetComponent(ct) ?? t.gameObject.AddComponent(ct);
                        if (c is MeshFilter mf && !mf.sharedMesh) mf.sharedMesh = Mesh.Box(t.name);
                        if (c is SkinnedMeshRenderer smr && !smr.sharedMesh) smr.sharedMesh = Mesh.Box(t.name);
                        if (c is Renderer r && r.sharedMaterials.Length == 0) r.sharedMaterial = Blank(t.name);
                    }
                }
                return root;
            }
            finally { GameObject.buildingPrefab = was; }
        }

        static bool Fits(Object o, Type type) => o && (type.IsInstanceOfType(o) || (o is GameObject g && typeof(Component).IsAssignableFrom(type) && g.GetComponent(type) != null));
        static Object As(Object o, Type type) => type.IsInstanceOfType(o) ? o : ((GameObject)o).GetComponent(type);

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            if (destroyed) return null;
            var e = Find(name); if (e == null) return null;
            var o = Build(e);
            return Fits(o, type) ? As(o, type) : null;
        }
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets(Type type) => destroyed ? Array.Empty<Object>() : entries.Select(Build).Where(o => Fits(o, type)).Select(o => As(o, type)).ToArray();
        public bool Contains(string name) => !destroyed && Find(name) != null;
        public string[] GetAllAssetNames() => entries.Select(e => e.path.ToLowerInvariant()).ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var e in entries) if (e.built) DestroyImmediate(e.built);
            entries.Clear(); loaded.Remove(this); DestroyNow();
        }
    }

}
