/*
 * Adapts the game's island and spawn systems to JALTANIX scenes that an external extra-islands
 * loader brings in, using Harmony patches and reflection on private members. Install checks the
 * game's APIs first. Tick then applies the SpawnManager and IslandManager patches once, and
 * applies the loader patches once the loader's ExtraIslands.Hooks type is present. Scene loads and
 * republished spawn points go through Bind, which points the game's current island and main spawn
 * fields at the JALTANIX scene. Initial, the respawn patches and the radar recolouring read that
 * shared static state, and Shutdown clears it so Install can run again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using System.Runtime.CompilerServices;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    /// <summary>
    /// All state is static, so there is one copy for the whole process, shared by every patched
    /// game object.
    /// </summary>
    internal static class JaltanixIslandCompatibility
    {
        /// <summary>
        /// Reflected private members of the radar: the MapDot array indexed by island, and the
        /// Image inside each dot.
        /// </summary>
        private static readonly FieldInfo DotsField = AccessTools.Field(typeof(RadarUI), "_islandDots");
        private static readonly FieldInfo DotImageField = AccessTools.Field(typeof(MapDot), "_dot");
        /// <summary>
        /// Bound delegate to the non-public setter of IslandManager.IsInitialized.
        /// Delegate.CreateDelegate without a target needs a static setter, so a change to that
        /// property's shape fails here, when the class is first touched.
        /// </summary>
        private static readonly Action<bool> SetInitialized = (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), AccessTools.PropertySetter(typeof(IslandManager), "IsInitialized"));
        /// <summary>
        /// Set to typeof(SpawnManager) on first install. While it is null, Spawns and the spawn
        /// half of Bind do nothing.
        /// </summary>
        private static Type bridge;
        /// <summary>
        /// The Harmony instance passed to Install. Tick does nothing until it is set.
        /// </summary>
        private static Harmony patch;
        /// <summary>
        /// installed guards the game-side patches, hooksInstalled guards the loader-side patches,
        /// and colorsLogged limits the radar colour log to one line.
        /// </summary>
        private static bool installed, hooksInstalled, colorsLogged;
        private static Type loaderHooks;
        /// <summary>
        /// Static field on the hooks type, the host's list of extra islands, and the Index field of
        /// one extra record, all read by reflection.
        /// </summary>
        private static FieldInfo vanillaCountField, extrasField, extraIndexField;
        /// <summary>
        /// island6, island7 and island8 hold the radar or island index of each JALTANIX extra, or
        /// -1 while unresolved. markerRevision rises on every successful RefreshMarkers so radar
        /// caches can tell that the indices changed.
        /// </summary>
        private static int vanillaCount, island6 = -1, island7 = -1, island8 = -1, markerRevision;
        /// <summary>
        /// Unscaled time before which Tick does not retry reading the loader's counts.
        /// </summary>
        private static float lookupAt;
        /// <summary>
        /// Last JALTANIX scene whose spawn points the loader republished. Initial and
        /// SafeRustwaterPosition require the loaded scene to equal it before they trust its spawn
        /// point.
        /// </summary>
        internal static Scene PublishedScene;

        /// <summary>
        /// Throws before any patch is applied when the installed game lacks the members this class
        /// depends on. This way an incompatible build fails with a message instead of half-patched
        /// behaviour.
        /// </summary>
        internal static void Validate()
        {
            var baitName = AccessTools.PropertyGetter(typeof(BaitInfo), "NameLocalized");
            var baitDescription = AccessTools.PropertyGetter(typeof(BaitInfo), "Description");
            if (baitName == null || baitDescription == null ||
                baitName.ReturnType != typeof(UnityEngine.Localization.LocalizedString) ||
                baitDescription.ReturnType != typeof(string))
                throw new InvalidOperationException(
                    "JALTANIX targets How to Fish 1.1.3. Installed game " + Application.version + " has incompatible BaitInfo localization APIs; custom islands were disabled before initialization.");
            // The runtime type is looked for inside the game's own assembly, so the compatibility
            // component must already have been injected there.
            if (typeof(IslandManager).Assembly.GetType("JaltanixCompatibility.Runtime", false) == null)
                throw new InvalidOperationException(
                    "JALTANIX requires the How to Fish 1.1.3 compatibility component in BepInEx/patchers/JALTANIX.Compatibility.dll. The original TORTENEXMapLoader must remain unchanged. Check the preloader log for unsupported game APIs.");
            // Each of these SpawnManager fields is later read or written by name through Bind,
            // Spawns and Initial.
            foreach (var required in new[] { "PlayerSpawnPos", "PlayerSpawnRot", "BoatSpawnPos", "BoatSpawnRot", "_mainPlayerSpawnPoint", "_mainBoatSpawnPoint" })
                if (AccessTools.Field(typeof(SpawnManager), required) == null)
                    throw new InvalidOperationException("Unsupported How to Fish API: SpawnManager." + required + ". JALTANIX targets 1.1.3.");
        }

        /// <summary>
        /// Neutralises the loader plugin: it covers assemblies already loaded now and any assembly
        /// loaded later through the AssemblyLoad event.
        /// </summary>
        internal static void DisableUnsupportedLoader()
        {
            AppDomain.CurrentDomain.AssemblyLoad += UnsupportedAssemblyLoaded;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                BlockUnsupportedAssembly(assembly);
        }

        static void UnsupportedAssemblyLoaded(object sender, AssemblyLoadEventArgs e)
        {
            BlockUnsupportedAssembly(e.LoadedAssembly);
        }

        static void BlockUnsupportedAssembly(Assembly assembly)
        {
            // Assemblies without the loader type are ignored, so the handler stays subscribed
            // until the right one appears.
            var loader = assembly.GetType("MapLoaderPlugin", false);
            if (loader == null)
            {
                return;
            }

            var awake = AccessTools.Method(loader, "Awake");
            if (awake != null)
            {
                // The prefix returns false, so Harmony skips the loader's Awake entirely and it
                // never initialises.
                new Harmony("jaltanix.compatibility.failfast").Patch(awake,
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(BlockLoader)));
            }

            // Once a loader has been blocked, later assembly loads no longer need checking.
            AppDomain.CurrentDomain.AssemblyLoad -= UnsupportedAssemblyLoaded;
        }

        static bool BlockLoader()
        {
            UnityEngine.Debug.LogError("[JALTANIX compatibility] Custom island loader disabled: install the supported How to Fish 1.1.3 build and JALTANIX compatibility component, or update JALTANIX. See the earlier API error.");
            return false;
        }

        /// <summary>
        /// Validate throws on an unsupported game, so nothing below runs and patch stays null. Tick
        /// then returns at once.
        /// </summary>
        internal static void Install(Harmony h)
        {
            Validate();
            patch = h;
            JaltanixSavedSpawn.Install(h);
            AppDomain.CurrentDomain.AssemblyLoad += SupportedAssemblyLoaded;
            SceneManager.sceneLoaded += Loaded;
                var dots = AccessTools.Method(typeof(RadarUI), "UpdateIslandDots");
                // Runs last among postfixes so the recolouring wins over any other mod's changes
                // to the same dots.
                if (dots != null) h.Patch(dots, postfix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(RecolorDots)) { priority = Priority.Last });
            // Applies the game-side patches immediately and picks up the loader hooks if the
            // loader assembly is already loaded.
            Tick();
        }

        /// <summary>
        /// Re-runs Tick when the loader assembly arrives after Install, so its hooks get patched
        /// without waiting for another caller.
        /// </summary>
        static void SupportedAssemblyLoaded(object sender, AssemblyLoadEventArgs e)
        {
            if (e.LoadedAssembly.GetType("ExtraIslands.Hooks", false) != null)
                Tick();
        }

        /// <summary>
        /// Safe to call repeatedly: each install block is guarded by its flag, and the count
        /// refresh throttles itself.
        /// </summary>
        internal static void Tick()
        {
            if (patch == null) return;
            // Rereads the loader's count and marker indices at most once per second, and only
            // while any of them is still unresolved. For example, island8 still at -1 triggers a
            // retry every second until it resolves.
            if (loaderHooks != null && Time.unscaledTime >= lookupAt && (vanillaCount == 0 || island6 < 0 || island7 < 0 || island8 < 0))
            {
                lookupAt = Time.unscaledTime + 1f;
                vanillaCount = (int)vanillaCountField.GetValue(null);
                RefreshMarkers();
            }
            if (!installed)
            {
                bridge = typeof(SpawnManager);
                installed = true;
                patch.Patch(AccessTools.Method(typeof(SpawnManager), "SetSpawnPoints"),
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(AcceptSpawnManager)),
                    postfix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(Spawns)));
                var initial = AccessTools.Method(typeof(SpawnManager), "TryGetInitialPlayerSpawn");
                if (initial != null) patch.Patch(initial,
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(Initial)));
                patch.Patch(AccessTools.Method(typeof(SpawnManager), "GetPlayerSpawnPos"),
                    postfix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(RespawnPosition)));
                patch.Patch(AccessTools.Method(typeof(PlayerDying), "ResurrectEffect"),
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(ReadyToRespawn)));
                patch.Patch(AccessTools.Method(typeof(IslandManager), "IsMainIsland"),
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(MainIsland)));
                patch.Patch(AccessTools.Method(typeof(IslandManager), "IsMiniIsland"),
                    prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(MiniIsland)));
            }
            if (!hooksInstalled)
            {
                // Takes the first loaded assembly that defines the hooks type.
                loaderHooks = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ExtraIslands.Hooks", false)).FirstOrDefault(t => t != null);
                if (loaderHooks != null)
                {
                    vanillaCountField = AccessTools.Field(loaderHooks, "VanillaCount");
                    vanillaCount = (int)vanillaCountField.GetValue(null);
                    var host = loaderHooks.Assembly.GetType("ExtraIslands.ExtraIslandsHost", false);
                    extrasField = host == null ? null : AccessTools.Field(host, "Extras");
                    RefreshMarkers();
                    patch.Patch(AccessTools.Method(loaderHooks, "BeforeLoadIsland"),
                        prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(LoaderGate)));
                    // Passing true makes a missing record type throw instead of leaving
                    // extraIndexField null for LoaderExtraGate.
                    var extraRecord = loaderHooks.Assembly.GetType("ExtraIslands.ExtraIslandsHost+Extra", true);
                    extraIndexField = AccessTools.Field(extraRecord, "Index");
                    patch.Patch(AccessTools.Method(loaderHooks, "LoadExtra"),
                        prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(LoaderExtraGate)));
                    // RepublishSpawnPoints gets a prefix and a postfix: the prefix refuses spawn
                    // points from a scene other than the expected JALTANIX island, and the postfix
                    // binds and records the scene that was published.
                    patch.Patch(AccessTools.Method(loaderHooks, "RepublishSpawnPoints"), postfix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(Published)));
                    patch.Patch(AccessTools.Method(loaderHooks, "RepublishSpawnPoints"),
                        prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(AcceptSceneSpawns)));
                    // Applies the same scene check to the loader's Wire step, so a scene other
                    // than the expected JALTANIX one cannot wire its spawn points either.
                    patch.Patch(AccessTools.Method(loaderHooks.Assembly.GetType("MapLoaderPlugin", true), "Wire"),
                        prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(AcceptSceneSpawns)));
                    Content.Island8.LuminousWaterCollision.Install(patch, loaderHooks.Assembly);
                    EnvironmentArtCompatibility.Install(patch, loaderHooks.Assembly);
                    JaltanixSavedSpawn.InstallLoader(patch, loaderHooks);
                    // Only present in some loader builds. When present, its Harmony TargetMethod
                    // is forced to the four-argument SpawnIsland overload by LoaderTarget.
                    var candidate = loaderHooks.Assembly.GetType("MapLoaderPlugin+WatchWhoAsksForAnIsland", false);
                    if (candidate != null) patch.Patch(AccessTools.Method(candidate, "TargetMethod"),
                        prefix: new HarmonyMethod(typeof(JaltanixIslandCompatibility), nameof(LoaderTarget)));
                    hooksInstalled = true;
                }
            }
        }

        /// <summary>
        /// Harmony prefix on a TargetMethod: it sets the returned method itself and skips the
        /// original lookup.
        /// </summary>
        static bool LoaderTarget(ref MethodBase __result)
        {
            __result = AccessTools.Method(typeof(OnlineIslandManager), "SpawnIsland", new Type[] { typeof(byte), typeof(bool), typeof(Player), typeof(Vector2?) });
            return false;
        }

        /// <summary>
        /// Prefix on BeforeLoadIsland, where __0 is the island index. A load that progression
        /// refuses returns false without running the original.
        /// </summary>
        static bool LoaderGate(byte __0, ref bool __result)
        {
            if (RustwaterProgression.CanLoadIsland(__0)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// __1 is the extra record, whose Index decides the gate. A denied load returns an empty
        /// enumerator rather than null, so a caller that iterates or yields it simply finishes.
        /// </summary>
        static bool LoaderExtraGate(object __1, ref IEnumerator __result)
        {
            if (__1 == null || RustwaterProgression.CanLoadIsland(Convert.ToByte(extraIndexField.GetValue(__1)))) return true;
            __result = DeniedLoad();
            return false;
        }

        static IEnumerator DeniedLoad() { yield break; }

        /// <summary>
        /// Reports every loader-added index as a main island. With vanillaCount 6 and TotalIslands
        /// 9, indices 6 to 8 return true. Index 3, or any index while vanillaCount is still 0,
        /// falls through to the game's own check.
        /// </summary>
        static bool MainIsland(byte __0, ref bool __result)
        {
            if (loaderHooks == null) return true;
            int total = IslandManager.TotalIslands;
            if (vanillaCount > 0 && __0 >= vanillaCount && __0 < total)
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reuses MainIsland's decision. When MainIsland claims the index, mini is false; otherwise
        /// the game's original IsMiniIsland runs.
        /// </summary>
        static bool MiniIsland(byte __0, ref bool __result)
        {
            bool main = false;
            if (MainIsland(__0, ref main)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Postfix of SetSpawnPoints, also called from Bind. It copies the current main spawn
        /// transforms into the static fields the game reads. The player gets only its yaw, while
        /// the boat keeps its full rotation.
        /// </summary>
        static void Spawns()
        {
            if (bridge == null) return;
            // Unity's implicit bool check below also treats destroyed transforms as missing, so a
            // stale reference from an unloaded scene is skipped.
            var p = AccessTools.Field(typeof(SpawnManager), "_mainPlayerSpawnPoint").GetValue(null) as Transform;
            var b = AccessTools.Field(typeof(SpawnManager), "_mainBoatSpawnPoint").GetValue(null) as Transform;
            if (p) { Set("PlayerSpawnPos", p.position); Set("PlayerSpawnRot", p.eulerAngles.y); }
            if (b) { Set("BoatSpawnPos", b.position); Set("BoatSpawnRot", b.rotation); }
        }

        static void Set(string name, object value)
        {
            AccessTools.Field(bridge, name).SetValue(null, value);
        }

        /// <summary>
        /// Applies the scene check of AcceptSceneSpawns to the scene that owns the SpawnManager
        /// calling SetSpawnPoints.
        /// </summary>
        static bool AcceptSpawnManager(SpawnManager __instance) { return AcceptSceneSpawns(__instance.gameObject.scene); }

        /// <summary>
        /// Returns true to let the patched method run. Only when the active island maps to a
        /// JALTANIX scene must the incoming scene match it, so a scene that loads later cannot
        /// overwrite its spawn points.
        /// </summary>
        static bool AcceptSceneSpawns(Scene __0)
        {
            // With no island manager yet, there is no active island to compare against, so
            // everything is accepted.
            if (!OnlineIslandManager.Instance) return true;
            string expected = JaltanixSavedSpawn.SceneForIndex(OnlineIslandManager.ActiveIsland);
            return !JaltanixScene(expected) || __0.name == expected;
        }

        /// <summary>
        /// Exact, case-sensitive names. RefreshMarkers instead matches path suffixes
        /// case-insensitively, and it does not look for Island_09.
        /// </summary>
        static bool JaltanixScene(string name)
        {
            return name == "JALTANIX_Island_06" || name == "JALTANIX_Island_07" || name == "JALTANIX_Island_08" || name == "JALTANIX_Island_09";
        }

        /// <summary>
        /// Every scene load refreshes marker indices, but only JALTANIX scenes are bound.
        /// </summary>
        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            RefreshMarkers();
            if (JaltanixScene(scene.name)) Bind(scene);
        }

        static void Published(Scene __0)
        {
            RefreshMarkers();
            // SyncTransforms pushes the bound transforms to physics before any later raycast or
            // overlap test reads them. Recording PublishedScene here is what lets Initial proceed.
            if (JaltanixScene(__0.name)) { Bind(__0); Physics.SyncTransforms(); PublishedScene = __0; }
        }

        /// <summary>
        /// Rebinds the scene of a transform that was used temporarily, restoring the island and
        /// spawn fields to that scene. It is ignored when the scene is not loaded.
        /// </summary>
        internal static void RestoreAfterBorrow(Transform destination)
        {
            if (!destination || !destination.gameObject.scene.isLoaded) return;
            Bind(destination.gameObject.scene);
        }

        /// <summary>
        /// Postfix of RadarUI.UpdateIslandDots, run after every radar update. It needs at least
        /// seven dots and resolved indices for islands 6 and 7, and otherwise leaves the radar
        /// untouched.
        /// </summary>
        static void RecolorDots(RadarUI __instance)
        {
            var dots = DotsField.GetValue(__instance) as MapDot[];
            if (dots == null || dots.Length < 7 || island6 < 0 || island7 < 0) return;
            var extras = extrasField?.GetValue(null) as System.Collections.IEnumerable;
            if (OnlineIslandManager.Instance && extras != null)
            {
                foreach (var extra in extras)
                {
                    // ScenePath and Index are read per record by name, so records of any type that
                    // carry these fields work here.
                    string path = AccessTools.Field(extra.GetType(), "ScenePath")?.GetValue(extra) as string;
                    if (path == null || !JaltanixScene(Path.GetFileNameWithoutExtension(path))) continue;
                    int index = Convert.ToInt32(AccessTools.Field(extra.GetType(), "Index").GetValue(extra));
                    if (index < 0 || index >= dots.Length || (object)dots[index] == null) continue;
                    // A JALTANIX extra marker shows while its index is below MaxIslandUnlocked.
                    // Island 6 always shows, and it is positioned by hand when it is past the
                    // unlock limit.
                    bool visible = index == island6 || index < OnlineIslandManager.MaxIslandUnlocked;
                    // An extra whose dot has no Image still gets its position update below.
                    Image visibleDot = Marker(dots, index);
                    if (visibleDot) visibleDot.gameObject.SetActive(visible);
                    if (index == island6 && index >= OnlineIslandManager.MaxIslandUnlocked)
                    {
                        IslandInfo info = IslandManager.GetIslandInfo(index);
                        // UpdateDot is called by reflection with the island's world position,
                        // because the game's own update skips dots beyond the unlock limit.
                        if ((object)info != null) AccessTools.Method(typeof(RadarUI), "UpdateDot").Invoke(__instance, new object[] { dots[index], info.IslandPosition });
                    }
                }
            }
            // Per-radar cache. ConditionalWeakTable does not keep the RadarUI alive, so entries
            // vanish with destroyed radars.
            var cached = radarColors.GetOrCreateValue(__instance);
            // Rebuilds when the dot array was replaced, when RefreshMarkers ran since the last
            // build, or when a marker image is still missing.
            if (cached.Dots != dots || cached.Revision != markerRevision || cached.Six == null || cached.Seven == null || (island8 >= 0 && cached.Eight == null))
            {
                cached.Dots = dots;
                cached.Revision = markerRevision;
                cached.Six = Marker(dots, island6);
                cached.Seven = Marker(dots, island7);
                cached.Eight = Marker(dots, island8);
                cached.Violet = new Color(0.54f, 0.16f, 0.78f); cached.Teal = new Color(0.04f, 0.43f, 0.47f);
                // If any of the first five dots looks like the default violet or teal, an
                // alternative shade is used so the JALTANIX markers stay distinguishable. For
                // example, a dot colour of (0.6,0.2,0.7) differs from violet by
                // 0.06+0.04+0.08=0.18 < 0.3 and swaps violet.
                for (int i = 0; i < Math.Min(5, dots.Length); i++)
                {
                    Image existing = Marker(dots, i);
                    if (existing)
                    {
                        if (Similar(existing.color, cached.Violet)) cached.Violet = new Color(0.72f, 0.11f, 0.54f);
                        if (Similar(existing.color, cached.Teal)) cached.Teal = new Color(0.05f, 0.34f, 0.43f);
                    }
                }
                // Picks the candidate whose smallest squared distance to violet, teal and every
                // other dot is largest. White versus violet scores 0.46²+0.84²+0.22² ≈ 0.97, for
                // instance. Ties keep the earlier candidate.
                float bestDistance = -1;
                foreach (var candidate in new[] { new Color(0.65f, 1f, 0.05f), new Color(1f, 0.72f, 0.02f), new Color(0.12f, 0.45f, 1f), Color.white })
                {
                    float score = Math.Min(ColorDistance(candidate, cached.Violet), ColorDistance(candidate, cached.Teal));
                    for (int i = 0; i < dots.Length; i++) if (i != island6 && i != island7 && i != island8)
                    {
                        Image existing = Marker(dots, i);
                        if (existing) score = Math.Min(score, ColorDistance(candidate, existing.color));
                    }
                    if (score > bestDistance) { bestDistance = score; cached.Lime = candidate; }
                }
            }
            // Applied on every call because the game's own update may reset the dot colours.
            Tint(cached.Six, cached.Violet); Tint(cached.Seven, cached.Teal); Tint(cached.Eight, cached.Lime);
            if (cached.Eight)
            {
                var outline = cached.Eight.GetComponent<Outline>();
                if (!outline) { outline = cached.Eight.gameObject.AddComponent<Outline>(); outline.effectDistance = new Vector2(1.5f, -1.5f); }
                // The outline alpha follows the marker's alpha, so a faded dot does not leave a
                // solid outline.
                outline.effectColor = new Color(0.025f, 0.035f, 0.055f, cached.Eight.color.a);
            }
            if (!colorsLogged && cached.Six && cached.Seven && cached.Eight)
            {
                colorsLogged = true;
                Debug.Log("[JALTANIX radar] cached markers: Island6=" + ColorUtility.ToHtmlStringRGB(cached.Violet) + "; Island7=" + ColorUtility.ToHtmlStringRGB(cached.Teal) + "; Island8=" + ColorUtility.ToHtmlStringRGB(cached.Lime));
            }
        }

        sealed class RadarColors
        {
            internal MapDot[] Dots;
            internal Image Six, Seven, Eight;
            internal Color Violet, Teal, Lime;
            internal int Revision = -1;
        }
        /// <summary>
        /// Shutdown replaces the table outright to discard every cache.
        /// </summary>
        static ConditionalWeakTable<RadarUI, RadarColors> radarColors = new ConditionalWeakTable<RadarUI, RadarColors>();

        /// <summary>
        /// Squared RGB distance without the square root. Alpha is ignored, and only the ordering
        /// matters for the comparisons.
        /// </summary>
        static float ColorDistance(Color value, Color reference)
        {
            float r = value.r - reference.r, g = value.g - reference.g, b = value.b - reference.b;
            return r * r + g * g + b * b;
        }

        /// <summary>
        /// Returns null for an index of -1, an out-of-range index or an empty slot, so an
        /// unresolved island yields no image and Tint skips it.
        /// </summary>
        static Image Marker(MapDot[] dots, int index)
        {
            if (index < 0 || index >= dots.Length || (object)dots[index] == null) return null;
            return DotImageField.GetValue(dots[index]) as Image;
        }
        /// <summary>
        /// Keeps the image's current alpha and assigns only on a real change, which avoids dirtying
        /// the graphic every frame.
        /// </summary>
        static void Tint(Image image, Color color)
        {
            if (!image) return;
            color.a = image.color.a;
            if (image.color != color) image.color = color;
        }

        /// <summary>
        /// Leaves the previous indices in place while the host's list is unavailable. Otherwise it
        /// resets them, so an island missing from the list goes back to -1.
        /// </summary>
        static void RefreshMarkers()
        {
            var extras = extrasField?.GetValue(null) as System.Collections.IEnumerable;
            if (extras == null) return;
            island6 = island7 = island8 = -1;
            foreach (var extra in extras)
            {
                Type type = extra.GetType();
                string path = AccessTools.Field(type, "ScenePath")?.GetValue(extra) as string;
                // Convert.ToInt32 of a null value yields 0, so a record without an Index field
                // maps to index 0.
                int index = Convert.ToInt32(AccessTools.Field(type, "Index")?.GetValue(extra));
                if (path != null && path.EndsWith("JALTANIX_Island_06.unity", StringComparison.OrdinalIgnoreCase)) island6 = index;
                if (path != null && path.EndsWith("JALTANIX_Island_07.unity", StringComparison.OrdinalIgnoreCase)) island7 = index;
                if (path != null && path.EndsWith("JALTANIX_Island_08.unity", StringComparison.OrdinalIgnoreCase)) island8 = index;
            }
            markerRevision++;
        }

        static bool Similar(Color a, Color b) { return Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < .3f; }

        /// <summary>
        /// Requires a root object named IslandHolder, and a scene without one is left unbound. The
        /// island component is reused if present, including inactive children, or added to the
        /// root.
        /// </summary>
        static void Bind(Scene scene)
        {
            GameObject root = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "IslandHolder");
            if (!root) return;
            Island controller = root.GetComponentInChildren<Island>(true);
            if (!controller) controller = root.AddComponent<Island>();
            // Size is chosen by scene name: Island_09 gets 430, Island_08 300, Island_07 200, and
            // every other scene, including Island_06, 180.
            float size = scene.name == "JALTANIX_Island_09" ? 430f : scene.name == "JALTANIX_Island_08" ? 300f : scene.name == "JALTANIX_Island_07" ? 200f : 180f;
            AccessTools.Field(typeof(Island), "_islandSize").SetValue(controller, size);
            // The static island fields are set even before install, since bridge is checked only
            // for the spawn half.
            Island.CurIsland = controller;
            Island.IslandPos = root.transform.position;
            Island.IslandSize = size;
            if (bridge == null) return;
            var transforms = root.GetComponentsInChildren<Transform>(true);
            Transform p = transforms.FirstOrDefault(t => t.name == "PlayerSpawnPoint");
            Transform b = transforms.FirstOrDefault(t => t.name == "BoatSpawnPoint");
            // Only spawn points found in this scene replace the main ones. Spawns then republishes
            // them into the fields the game reads.
            if (p) AccessTools.Field(typeof(SpawnManager), "_mainPlayerSpawnPoint").SetValue(null, p);
            if (b) AccessTools.Field(typeof(SpawnManager), "_mainBoatSpawnPoint").SetValue(null, b);
            Spawns();
        }

        /// <summary>
        /// For a JALTANIX active island this always skips the original and returns false until the
        /// saved scene is loaded, published and initialised, and the spawn point belongs to that
        /// scene.
        /// </summary>
        static bool Initial(ref Vector3 __0, ref float __1, ref bool __result)
        {
            if (!OnlineIslandManager.Instance) return true;
            string scene = JaltanixSavedSpawn.SceneForIndex(OnlineIslandManager.ActiveIsland);
            if (!JaltanixScene(scene)) return true;
            // Clears the outputs first, so every early false below hands back zeros.
            __0 = Vector3.zero; __1 = 0; __result = false;
            var loaded = SceneManager.GetSceneByName(scene);
            // Waits for loading to end, the client to initialise, and the saved scene to be loaded
            // and to be the one last published by the loader.
            if (IslandManager.IsLoading || !OnlineIslandManager.Instance.IsClientInitialized || !loaded.IsValid() || !loaded.isLoaded || PublishedScene != loaded) return false;
            Bind(loaded);
            Physics.SyncTransforms();
            Transform spawn = AccessTools.Field(typeof(SpawnManager), "_mainPlayerSpawnPoint").GetValue(null) as Transform;
            // A spawn point still owned by another scene means Bind did not find this scene's own
            // point, so the spawn is refused.
            bool native = spawn && spawn.gameObject.scene == loaded;
            if (native && !IslandManager.IsInitialized) { SetInitialized(true); Debug.Log("[JALTANIX compatibility] Native island initialization completed for saved bundle island " + loaded.name); }
            __result = native && IslandManager.IsInitialized;
            if (__result)
            {
                __0 = spawn.position; __1 = spawn.eulerAngles.y;
                // Rusty Bay replaces the authored position with a checked clear one. Failing that,
                // the result turns false while keeping the yaw already written.
                if (scene == "JALTANIX_Island_06") __result = SafeRustwaterPosition(Player.LocalPlayer, out __0);
            }
            return false;
        }

        /// <summary>
        /// Finds a spawn position where the local player's capsule fits. It returns false with a
        /// zero position whenever the scene, spawn point, player or its colliders are not ready.
        /// </summary>
        static bool SafeRustwaterPosition(Player player, out Vector3 position)
        {
            position = Vector3.zero;
            var loaded = SceneManager.GetSceneByName("JALTANIX_Island_06");
            if (IslandManager.IsLoading || !loaded.IsValid() || !loaded.isLoaded || PublishedScene != loaded) return false;
            Transform point = AccessTools.Field(typeof(SpawnManager), "_mainPlayerSpawnPoint").GetValue(null) as Transform;
            if (!point || point.gameObject.scene != loaded) return false;
            // Falls back to the player prefab so the capsule size is still known before a local
            // player exists.
            if (!player) player = GameInfo.PlayerPrefab;
            if (!player || !player.Movement) return false;
            CapsuleCollider col = FaunaPack.Read<CapsuleCollider>(player.Movement, "_col");
            // Direction 1 is Unity's Y-axis capsule. Other orientations are refused because height
            // is taken along Y.
            if (!col || col.direction != 1) return false;
            Vector3 s = col.transform.lossyScale;
            // The radius scales by the larger horizontal scale. A radius of 0.5 with lossy scale
            // (2,1,3) gives 1.5.
            float radius = col.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            float height = col.height * Mathf.Abs(s.y);
            Rigidbody body = FaunaPack.Read<Rigidbody>(player.Movement, "_rig");
            if (!body) return false;
            // The collider centre in the rigidbody's local space, scaled and then turned by the
            // spawn point's yaw, gives the offset of the capsule from the body origin at that
            // spawn.
            Vector3 local = body.transform.InverseTransformPoint(col.transform.TransformPoint(col.center));
            Vector3 center = Quaternion.Euler(0, point.eulerAngles.y, 0) * Vector3.Scale(local, body.transform.lossyScale);
            Physics.SyncTransforms();
            if (RustwaterSpawnGeometry.TryPosition(point, center, height, radius, WaterManager.WaterHeight, (int)GameInfo.LevelLayer, out position)) return true;
            // Falls back to markers named JALTANIX_SafeSpawn_, nearest to the main spawn first, and
            // takes the first that passes.
            foreach (var candidate in loaded.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<Transform>()).Where(t => t.name.StartsWith("JALTANIX_SafeSpawn_", StringComparison.Ordinal)).OrderBy(t => (t.position - point.position).sqrMagnitude))
                if (RustwaterSpawnGeometry.TryPosition(candidate, center, height, radius, WaterManager.WaterHeight, (int)GameInfo.LevelLayer, out position)) return true;
            return false;
        }

        /// <summary>
        /// True only while the active island maps to the Island_06 scene.
        /// </summary>
        static bool OnRustwater() { return OnlineIslandManager.Instance && JaltanixSavedSpawn.SceneForIndex(OnlineIslandManager.ActiveIsland) == "JALTANIX_Island_06"; }
        /// <summary>
        /// Postfix on GetPlayerSpawnPos that swaps in a clear Rusty Bay position. When none is
        /// found, the game's result stays.
        /// </summary>
        static void RespawnPosition(ref Vector3 __result) { Vector3 safe; if (OnRustwater() && SafeRustwaterPosition(Player.LocalPlayer, out safe)) __result = safe; }
        /// <summary>
        /// Prefix on ResurrectEffect. __0 true is the resurrection that should place the player. On
        /// Rusty Bay it only proceeds once a clear position exists; otherwise the resurrection is
        /// held and retried.
        /// </summary>
        static bool ReadyToRespawn(PlayerDying __instance, bool __0)
        {
            if (!__0 || !OnRustwater()) return true;
            Player player = FaunaPack.Read<Player>(__instance, "_player");
            Vector3 safe;
            if (SafeRustwaterPosition(player, out safe)) return true;
            // HashSet.Add returns false for a PlayerDying already waiting, so repeated calls start
            // only one coroutine per instance.
            if (waitingRespawns.Add(__instance)) OnlineIslandManager.Instance.StartCoroutine(WaitForRespawn(__instance, player));
            return false;
        }

        /// <summary>
        /// Polls every 0.1 s of real time for up to 15 s. Realtime waits keep working while the
        /// game's time scale is paused.
        /// </summary>
        static IEnumerator WaitForRespawn(PlayerDying dying, Player player)
        {
            float until = Time.realtimeSinceStartup + 15;
            while (dying && player && OnRustwater() && Time.realtimeSinceStartup < until)
            {
                Vector3 safe;
                // Invoking ResurrectEffect with true passes through the prefix again, which now
                // finds a safe position and lets the original run.
                if (SafeRustwaterPosition(player, out safe)) { waitingRespawns.Remove(dying); AccessTools.Method(typeof(PlayerDying), "ResurrectEffect").Invoke(dying, new object[] { true }); yield break; }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            waitingRespawns.Remove(dying);
            // Once the player has left Rusty Bay, the check no longer applies, so the resurrection
            // is released.
            if (dying && player && !OnRustwater()) { AccessTools.Method(typeof(PlayerDying), "ResurrectEffect").Invoke(dying, new object[] { true }); yield break; }
            if (dying) Debug.LogError("[JALTANIX spawn] Respawn held: no loaded, supported and clear Rusty Bay spawn within 15 seconds.");
        }

        static readonly HashSet<PlayerDying> waitingRespawns = new HashSet<PlayerDying>();
        /// <summary>
        /// Unsubscribes the events and resets every static field to its initial value, so a later
        /// Install starts from scratch. With loaderHooks and bridge cleared, MainIsland and Spawns
        /// fall back to the game's behaviour.
        /// </summary>
        internal static void Shutdown()
        {
            SceneManager.sceneLoaded -= Loaded; AppDomain.CurrentDomain.AssemblyLoad -= SupportedAssemblyLoaded;
            JaltanixSavedSpawn.Shutdown();
            PublishedScene = default;
            bridge = null; patch = null; loaderHooks = null; extraIndexField = null; extrasField = null; vanillaCountField = null; vanillaCount = 0; island8 = island7 = island6 = -1; markerRevision = 0; lookupAt = 0; radarColors = new ConditionalWeakTable<RadarUI, RadarColors>(); colorsLogged = hooksInstalled = installed = false;
        }
    }
}
