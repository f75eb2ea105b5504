/*
 * Restores the island a save was on when the server starts. `InstallLoader` must run first to
 * resolve the `ExtraIslands` fields; without them `Entries` is null and `Prepare` does nothing.
 * `Prepare`, a priority-800 prefix on `OnStartServer`, resolves the saved scene to an island index
 * and rewrites the save's spawn fields. It also records the manager in `prepared`, which makes
 * `LegacyReturn` skip the loader's own `TakeThemBack`. `Capture` writes the running island into a
 * record, and `Shutdown` clears the reflected state.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TORTENEX.DLC.JALTANIX.Progression;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

static class JaltanixSavedSpawn
{
    static FieldInfo? extras;
    static MethodInfo? legacyWhere;
    static OnlineIslandManager? prepared;
    internal static void Install(Harmony h) => h.Patch(AccessTools.Method(typeof(OnlineIslandManager), nameof(OnlineIslandManager.OnStartServer)), new HarmonyMethod(typeof(JaltanixSavedSpawn), nameof(Prepare)) { priority = 800 });
    internal static void InstallLoader(Harmony h, Type hooks)
    {
        extras = AccessTools.Field(hooks.Assembly.GetType("ExtraIslands.ExtraIslandsHost", true), "Extras");
        legacyWhere = AccessTools.Method(hooks, "WhereTheyWere");
        h.Patch(AccessTools.Method(hooks.Assembly.GetType("ExtraIslands.Warden", true), "TakeThemBack"), prefix: new HarmonyMethod(typeof(JaltanixSavedSpawn), nameof(LegacyReturn)));
    }
    /// <summary>
    /// Null when `InstallLoader` has not run or `Extras` is not enumerable.
    /// </summary>
    static global::System.Collections.IEnumerable? Entries => extras?.GetValue(null) as global::System.Collections.IEnumerable;
    /// <summary>
    /// Example: `"Scenes/Foo.unity"` gives `"Foo"`. A null or empty path gives null.
    /// </summary>
    static string? SceneOf(object entry) { var path = AccessTools.Field(entry.GetType(), "ScenePath").GetValue(entry) as string; return string.IsNullOrEmpty(path) ? null : Path.GetFileNameWithoutExtension(path); }
    internal static string? SceneForIndex(byte index) { var all = Entries; if (all != null) foreach (var entry in all) if (Convert.ToByte(AccessTools.Field(entry.GetType(), "Index").GetValue(entry)) == index) return SceneOf(entry); return null; }
    /// <summary>
    /// `byte.MaxValue` is the not-found sentinel, which `Prepare` treats as unavailable.
    /// </summary>
    static byte IndexForScene(string scene) { var all = Entries; if (all != null) foreach (var entry in all) if (SceneOf(entry) == scene) return Convert.ToByte(AccessTools.Field(entry.GetType(), "Index").GetValue(entry)); return byte.MaxValue; }
    static string? LegacyScene(string name, out bool foreign)
    {
        // The loader's `WhereTheyWere` returns an entry name. `foreign` reports whether that
        // entry's scene is outside the custom set.
        foreign = false; var key = legacyWhere?.Invoke(null, [name]) as string; if (string.IsNullOrEmpty(key)) return null;
        var all = Entries;
        if (all != null) foreach (var entry in all)
            if ((string?)AccessTools.Field(entry.GetType(), "Name").GetValue(entry) == key)
            { var scene = SceneOf(entry); foreign = !JaltanixSavedSpawnRecord.IsCustom(scene); return scene; }
        return null;
    }
    static void Prepare(OnlineIslandManager __instance)
    {
        // Cleared first so that an early return lets the loader's `TakeThemBack` run.
        prepared = null;
        var save = SaveManager.CurServerSave;
        if (save == null || string.IsNullOrEmpty(save.Name) || Entries == null) return;
        var record = RustwaterProgression.SavedSpawn(save.Name);
        bool foreignLegacy = false;
        string? scene = SceneForIndex(save.SpawnedIsland);
        // A version-0 record with a non-custom scene falls back to the loader's legacy lookup.
        if (record.Version == 0 && !JaltanixSavedSpawnRecord.IsCustom(scene)) scene = LegacyScene(save.Name, out foreignLegacy);
        // A legacy save that points at a foreign island leaves startup and the return to the
        // loader untouched.
        if (record.Version == 0 && foreignLegacy) return;
        string? resolved = record.Resolve(scene);
        // From here on the loader's return is suppressed, even when no destination resolves.
        prepared = __instance;
        if (resolved == null) return;
        byte index = IndexForScene(resolved);
        if (index == byte.MaxValue || !RustwaterProgression.CanLoadIsland(index))
        {
            Debug.LogWarning("[JALTANIX spawn] Saved destination unavailable; retaining native startup island.");
            return;
        }
        // Mini-island fields are reset so startup uses only the main island index.
        save.SpawnedIsland = index; save.HasMiniIsland = false; save.SpawnedMiniIsland = byte.MaxValue; save.MiniIslandPosition = Vector2.zero;
        Debug.Log("[JALTANIX spawn] Direct saved-island startup: " + resolved);
    }
    /// <summary>
    /// Skips the loader's `TakeThemBack` only for the manager `Prepare` handled.
    /// </summary>
    static bool LegacyReturn() => !prepared || OnlineIslandManager.Instance != prepared;
    internal static void Capture(string name, JaltanixSavedSpawnRecord record)
    {
        var manager = OnlineIslandManager.Instance; var save = SaveManager.CurServerSave;
        // Captures only on a running server for this exact save, with islands initialized and not
        // loading.
        if (!manager || !manager.IsServerInitialized || save == null || save.Name != name || IslandManager.IsLoading || !IslandManager.IsInitialized) return;
        string? scene = SceneForIndex(OnlineIslandManager.ActiveIsland);
        // For a custom scene the flag is true only if that scene is loaded and published. For
        // other scenes the build index must be `ActiveIsland + 1`; for example, island 3 expects
        // build index 4.
        if (JaltanixSavedSpawnRecord.IsCustom(scene)) { var loaded = SceneManager.GetSceneByName(scene!); record.Capture(scene!, loaded.IsValid() && loaded.isLoaded && JaltanixIslandCompatibility.PublishedScene == loaded); }
        else { var current = Island.CurIsland; if (!current) return; var loaded = current.gameObject.scene; record.Capture(loaded.name, loaded.isLoaded && loaded.buildIndex == OnlineIslandManager.ActiveIsland + 1); }
    }
    internal static void Shutdown() { extras = null; legacyWhere = null; prepared = null; }
}
