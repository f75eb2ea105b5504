// Stand-in for the island loader, another BepInEx plug-in beside JALTANIX: it adds the JALTANIX island scenes to the
// game's islands after the game's own, and hooks the game's island spawn so that an added island is first asked
// about, then loaded additively, made solid, wired and its spawn points published. Written from the plug-in's callers;
// the island scenes are not rebuilt (a scene that nothing registers loads empty).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExtraIslands;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

[BepInPlugin(Guid, "Map Loader", "1.0.0")]
public class MapLoaderPlugin : BaseUnityPlugin
{
    public const string Guid = "maploader.extraislands";
    /// <summary>Name parts of renderers that get no collider: water and effects are seen, not stood on.</summary>
    public static string[] NoCollision = { "water", "fx" };
    private Harmony _harmony;

    private void Awake()
    {
        _harmony = new Harmony(Guid);
        _harmony.Patch(WatchWhoAsksForAnIsland.TargetMethod(), new HarmonyMethod(typeof(WatchWhoAsksForAnIsland), "Prefix"), new HarmonyMethod(typeof(WatchWhoAsksForAnIsland), "Postfix"));
        _harmony.Patch(AccessTools.Method(typeof(OnlineIslandManager), nameof(OnlineIslandManager.OnStartServer)), new HarmonyMethod(typeof(Warden), nameof(Warden.TakeThemBack)));
    }

    // The table is set up once the game's own islands are known.
    private void Update() { if (Hooks.VanillaCount == 0 && IslandManager.Instance) ExtraIslandsHost.Install(); }
    private void OnDestroy() => _harmony?.UnpatchSelf();

    /// <summary>Gives a collider to each rendered mesh of the scene that has none and whose name no exclusion names.</summary>
    public static void MakeSolid(Scene scene)
    {
        string[] exclusions = NoCollision;
        foreach (var root in scene.GetRootGameObjects())
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.GetComponent<Renderer>() || filter.GetComponent<Collider>()) continue;
                bool excluded = false;
                foreach (var part in exclusions) excluded |= filter.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!excluded) filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
            }
    }

    /// <summary>A scene made outside the game carries its spawn holder bare: it gets the game's own SpawnManager.</summary>
    public static void Wire(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "SpawnManager" && !t.GetComponent<SpawnManager>()) t.gameObject.AddComponent<SpawnManager>();
    }

    /// <summary>Hooks the game's island spawn: an added island is asked about before the game takes it, and loaded after.</summary>
    public static class WatchWhoAsksForAnIsland
    {
        /// <summary>The game's island spawn in its legacy one-argument form, which the preloader patcher restores.</summary>
        public static MethodBase TargetMethod() => AccessTools.Method(typeof(OnlineIslandManager), "SpawnIsland", new[] { typeof(byte) });

        private static bool Prefix(byte __0, out ExtraIslandsHost.Extra __state)
        {
            __state = ExtraIslandsHost.Find(__0);
            if (__state == null || Hooks.BeforeLoadIsland(__0)) return true;
            __state = null;
            return false;
        }

        private static void Postfix(OnlineIslandManager __instance, byte __0, ExtraIslandsHost.Extra __state)
        {
            if (__state != null && OnlineIslandManager.ActiveIsland == __0) __instance.StartCoroutine(Hooks.LoadExtra(__instance, __state));
        }
    }
}

namespace ExtraIslands
{
    public static class ExtraIslandsHost
    {
        public sealed class Extra
        {
            public byte Index;
            public string ScenePath;
            public string Name;
        }

        /// <summary>The added islands, indexed after the game's own; empty until those are known.</summary>
        public static List<Extra> Extras = new List<Extra>();

        // The installed island scenes and where each lies at sea.
        private static readonly (string Scene, Vector3 Position)[] Installed =
        {
            ("JALTANIX_Island_06", new Vector3(2200f, 0f, -1800f)), ("JALTANIX_Island_07", new Vector3(-2400f, 0f, 1900f)),
            ("JALTANIX_Island_08", new Vector3(2600f, 0f, 2400f)), ("JALTANIX_Island_09", new Vector3(-2800f, 0f, -2300f)),
        };
        private static readonly FieldInfo Dots = AccessTools.Field(typeof(RadarUI), "_islandDots");

        public static Extra Find(byte index) => Extras.FirstOrDefault(e => e.Index == index);

        /// <summary>Appends each island to the game's island list and raises its count and the radar's dots to match.</summary>
        internal static void Install()
        {
            Hooks.VanillaCount = IslandManager.TotalIslands;
            for (int i = 0; i < Installed.Length; i++)
            {
                var info = ScriptableObject.CreateInstance<IslandInfo>();
                info.name = info.SceneName = Installed[i].Scene;
                info.IslandPosition = Installed[i].Position;
                IslandManager.AddIsland(info);
                Extras.Add(new Extra { Index = (byte)(Hooks.VanillaCount + i), ScenePath = "Assets/Islands/" + Installed[i].Scene + ".unity", Name = Installed[i].Scene });
            }
            IslandManager.TotalIslands = Hooks.VanillaCount + Installed.Length;
            foreach (var radar in UnityEngine.Object.FindObjectsOfType<RadarUI>(true))
            {
                var dots = ((MapDot[])Dots.GetValue(radar)).ToList();
                while (dots.Count > 0 && dots.Count < IslandManager.TotalIslands)
                {
                    var copy = UnityEngine.Object.Instantiate(dots[dots.Count - 1], dots[dots.Count - 1].transform.parent);
                    copy.gameObject.name = "IslandDot" + (dots.Count + 1);
                    dots.Add(copy);
                }
                Dots.SetValue(radar, dots.ToArray());
            }
        }
    }

    public static class Hooks
    {
        /// <summary>How many islands the game has of its own; 0 until they are known.</summary>
        public static int VanillaCount;

        /// <summary>Asked before an added island loads: only an island of the loader's table is loaded.</summary>
        public static bool BeforeLoadIsland(byte index) => ExtraIslandsHost.Find(index) != null;

        /// <summary>Once the game has let go of the island it leaves, loads the added island's scene beside the game's and readies it.</summary>
        public static IEnumerator LoadExtra(OnlineIslandManager spawner, ExtraIslandsHost.Extra extra)
        {
            while (IslandManager.IsLoading) yield return null;
            if (!spawner || OnlineIslandManager.ActiveIsland != extra.Index) yield break;
            string name = Path.GetFileNameWithoutExtension(extra.ScenePath);
            yield return SceneManager.LoadSceneAsync(name, LoadSceneMode.Additive);
            var scene = SceneManager.GetSceneByName(name);
            MapLoaderPlugin.MakeSolid(scene);
            MapLoaderPlugin.Wire(scene);
            RepublishSpawnPoints(scene);
        }

        /// <summary>Publishes the scene's player and boat spawn points into the SpawnManager's legacy fields.</summary>
        public static void RepublishSpawnPoints(Scene scene)
        {
            var all = scene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Transform>(true)).ToArray();
            var player = all.FirstOrDefault(t => t.name == "PlayerSpawnPoint");
            var boat = all.FirstOrDefault(t => t.name == "BoatSpawnPoint");
            if (player) { Legacy("PlayerSpawnPos", player.position); Legacy("PlayerSpawnRot", player.eulerAngles.y); }
            if (boat) { Legacy("BoatSpawnPos", boat.position); Legacy("BoatSpawnRot", boat.rotation); }
        }

        // The legacy fields are the ones the preloader patcher restores in the game's assembly.
        private static void Legacy(string field, object value) => typeof(SpawnManager).GetField(field)?.SetValue(null, value);
    }

    public static class Warden
    {
        /// <summary>At server start, a world saved on an added island starts again on the main island.</summary>
        public static void TakeThemBack()
        {
            var save = SaveManager.CurServerSave;
            if (save == null || ExtraIslandsHost.Find(save.SpawnedIsland) == null) return;
            save.SpawnedIsland = 0;
            save.HasMiniIsland = false;
        }
    }
}
