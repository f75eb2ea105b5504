/*
 * Adds four extra boat engine tiers after the game's native motor list and sells them from
 * stations placed on custom islands 6 to 9. Install hooks Boat.Awake so each boat gets four cloned
 * motors appended after its native ones. It also hooks the server's engine purchase RPC so that
 * indices at or past the native count are checked and priced here. Scene load events and a
 * throttled Tick place one purchase station per island scene and record it in a shared dictionary
 * that Buy checks for proximity. JaltanixMarineMotor keeps each appended engine's model lined up,
 * JaltanixMarineBoatLimit raises the boat's top speed per tier, and a separate patch extends a
 * cheat menu's island unlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using TORTENEX.DLC.JALTANIX.Content.Weapons;

namespace TORTENEX.DLC.JALTANIX.Progression
{
    internal static class JaltanixBoatMotors
    {
        /// <summary>
        /// Parallel per-tier tables indexed 0 to 3: tier t is sold on island 6+t and installed at
        /// motor index nativeCount+t, e.g. tier 2 costs 11,000,000.
        /// </summary>
        internal static readonly string[] Names = { "Rustjaw V8", "Frostbite Turbo", "Leviathan Drive", "Tempest Heart" };
        internal static readonly int[] Prices = { 2100000, 5500000, 11000000, 22000000 };
        /// <summary>
        /// Multiplies the Force of the cloned last native motor; a base of 1000 gives 1220 for tier
        /// 0 and 2020 for tier 3.
        /// </summary>
        internal static readonly float[] ForceMultipliers = { 1.22f, 1.45f, 1.72f, 2.02f };
        private static readonly List<GameObject> templates = new List<GameObject>();
        private static GameObject templateRoot; private static HarmonyLib.Harmony patch;
        /// <summary>
        /// Native motor count taken from the first prepared boat and -1 before that; while it is
        /// negative, Buy passes every index to the game and PirateIndex falls back.
        /// </summary>
        private static int nativeCount = -1;
        /// <summary>
        /// Live stations mapped to the tier each sells; entries for destroyed stations are pruned
        /// when a scene unloads.
        /// </summary>
        private static readonly Dictionary<MotorPurchasable, int> purchases = new Dictionary<MotorPurchasable, int>();
        /// <summary>
        /// Names of scenes that already hold a station, so Loaded and Tick add at most one per
        /// scene.
        /// </summary>
        private static readonly HashSet<string> stationScenes = new HashSet<string>();
        /// <summary>
        /// caller is the connection of the purchase RPC being read, or null; nextStation is the
        /// unscaled time before which Tick does nothing.
        /// </summary>
        private static NetworkConnection caller; private static float nextStation;
        internal static void Install()
        {
            patch = new HarmonyLib.Harmony("jaltanix.marine.motors");
            patch.Patch(AccessTools.Method(typeof(Boat), "Awake"), prefix: new HarmonyMethod(typeof(JaltanixBoatMotors), "Prepare"));
            // The RPC methods carry generated suffixes, so they are matched by name prefix; Single
            // throws unless exactly one matches, which aborts Install after the Awake hook but
            // before the purchase hooks and scene events.
            var buy = typeof(Server).GetMethods(AccessTools.all)
                .Single(m => m.Name.StartsWith("RpcLogic___BuyBoatMotor___", StringComparison.Ordinal));
            var reader = typeof(Server).GetMethods(AccessTools.all)
                .Single(m => m.Name.StartsWith("RpcReader___BuyBoatMotor___", StringComparison.Ordinal));
            // End is a finalizer, so caller is cleared even when reading the request throws.
            patch.Patch(reader,
                prefix: new HarmonyMethod(typeof(JaltanixBoatMotors), "Begin"),
                finalizer: new HarmonyMethod(typeof(JaltanixBoatMotors), "End"));
            patch.Patch(buy, prefix: new HarmonyMethod(typeof(JaltanixBoatMotors), "Buy"));
            SceneManager.sceneLoaded += Loaded;
            SceneManager.sceneUnloaded += Unloaded;
        }
        // Each engine tier requires access to its island in the current world.
        private static bool Access(int tier)
        {
            var world = RustwaterProgression.CurrentWorld();
            if (world == null) return false;
            // Tiers 0 and 3 read the world's own flags; tiers 1 and 2 go through the access
            // helpers.
            if (tier == 0) return world.Island6Unlocked;
            if (tier == 1) return RustwaterProgression.HasIsland7Access();
            if (tier == 2) return RustwaterProgression.HasIsland8Access();
            return world.Island9Unlocked;
        }
        // Remembers the connection whose purchase request is being read.
        private static void Begin(NetworkConnection conn) { caller = conn; }
        private static void End() { caller = null; }

        /// <summary>
        /// Harmony prefix on the server's motor purchase, with the buyer, the requested motor index
        /// and the cost by reference; returning true lets the game's purchase run, false drops the
        /// request.
        /// </summary>
        private static bool Buy(Player __0, byte __1, ref int __2)
        {
            // Native indices, and any index before a boat has been prepared, are left to the game.
            if (nativeCount < 0 || __1 < nativeCount) return true;
            // With 5 native motors, index 7 gives tier 2.
            var tier = __1 - nativeCount;
            // Rejects dead or despawning buyers, requests from a connection other than the
            // player's own when one was recorded, and tiers whose island is not yet reached.
            if (tier < 0 || tier > 3 || __0 == null || !__0.IsServerInitialized ||
                __0.IsDeinitializing || __0.Vitals.Health <= 0 ||
                caller != null && caller != __0.Owner || !Access(tier))
                return false;
            // The buyer must stand within 6 units of an active station selling this exact tier,
            // and only upgrades pass: the boat's current motor index must be below the requested
            // one.
            if (!purchases.Any(p => p.Key && p.Key.isActiveAndEnabled && p.Value == tier &&
                Vector3.Distance(__0.Transform.position, p.Key.transform.position) < 6f) ||
                !BoatManager.Boat || BoatManager.Boat.MotorIndex >= __1) return false;
            // The game's purchase then charges this tier's price in place of its own cost.
            __2 = Prices[tier]; return true;
        }

        private static void EnsureTemplates()
        {
            if (templateRoot) return;
            // The parent is inactive and survives scene loads, so the templates stay hidden until
            // Shutdown.
            templateRoot = new GameObject("JALTANIX marine motor templates"); templateRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(templateRoot);
            RustwaterHubAssets.Load();
            // One template per tier; Loaded and Tick treat templates.Count == 4 as the sign that
            // stations can be built.
            for (var i = 0; i < 4; i++)
            {
                var t = JaltanixMarineMotorGeometry.Create(i, RustwaterHubAssets.Steel);
                t.transform.SetParent(templateRoot.transform, false); templates.Add(t);
            }
        }

        /// <summary>
        /// Harmony prefix on Boat.Awake that appends the four tiers to the boat's private motor
        /// list, so the game can select them by index like native motors.
        /// </summary>
        private static void Prepare(Boat __instance)
        {
            var motors = (List<BoatMotor>)AccessTools.Field(typeof(Boat), "_motors").GetValue(__instance);
            if (motors == null || motors.Count == 0) return;
            // A motor list that already holds appended motors only rebinds the speed limiter, so
            // the four tiers are never appended twice.
            if (motors.Any(m => m && m.GetComponent<JaltanixMarineMotor>()))
            {
                var limitInstalled = __instance.GetComponent<JaltanixMarineBoatLimit>();
                if (limitInstalled) limitInstalled.Capture(__instance);
                return;
            }
            // The first boat fixes the native count; a later boat with a different count throws,
            // because every appended index is computed as nativeCount + tier.
            if (nativeCount < 0) nativeCount = motors.Count;
            else if (nativeCount != motors.Count)
                throw new InvalidOperationException("Native motor catalog changed; JALTANIX motor indices would be unsafe");
            // Each tier is cloned from the last native motor, so it inherits that motor's parent,
            // mount and base Force.
            var template = motors[motors.Count - 1];
            EnsureTemplates();
            for (var tier = 0; tier < 4; tier++)
            {
                var copy = UnityEngine.Object.Instantiate(template, template.transform.parent, false);
                copy.name = "jaltanix.motor." + tier; copy.gameObject.SetActive(false);
                // The clone's own renderers are hidden and the tier model drawn in their place.
                foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                var model = UnityEngine.Object.Instantiate(templates[tier], copy.transform, false); model.name = Names[tier];
                // The new casing ignores collisions with every collider found on the boat, so it
                // cannot push against its own hull.
                var boatColliders = __instance.GetComponentsInChildren<Collider>(true);
                AddSolid(model, LayerMask.NameToLayer("BoatDynamic"));
                foreach (var solid in model.GetComponentsInChildren<Collider>(true))
                    foreach (var existing in boatColliders)
                        if (existing) Physics.IgnoreCollision(solid, existing, true);
                var spin = JaltanixMarineMotorMount.Prepare(model.transform);
                // Force and VisualPropellers are set by reflection: the tier's force is the
                // template's times its multiplier, and the model's spin transform becomes the
                // propeller that turns.
                AccessTools.Property(typeof(BoatMotor), "Force").SetValue(copy, template.Force * ForceMultipliers[tier], null);
                AccessTools.Property(typeof(BoatMotor), "VisualPropellers").SetValue(copy, new[] { spin }, null);
                var marker = copy.gameObject.AddComponent<JaltanixMarineMotor>();
                marker.Tier = tier; marker.Model = model.transform; marker.Spin = spin; marker.Thrust = copy.Propeller;
                marker.Frame = __instance.VisualBoat ? __instance.VisualBoat : __instance.transform;
                marker.Align();
                // Appended at positions nativeCount to nativeCount+3, the indices the stations
                // sell.
                motors.Add(copy);
            }
            var limit = __instance.gameObject.AddComponent<JaltanixMarineBoatLimit>();
            limit.Capture(__instance);
        }

        // Pirate boats use the appended engines once they exist; otherwise the
        // last native motor is chosen.
        internal static int PirateIndex(int count, int tier)
        {
            // Falls back to the last motor until a boat has been prepared, or when this list lacks
            // the four appended motors; a count of 0 gives 0.
            if (nativeCount < 0 || count < nativeCount + 4)
                return Math.Max(0, count - 1);
            var firstAppended = nativeCount;
            // Pirate tier 9 and above picks engine tier 2, tier 8 picks tier 1 and lower tiers
            // pick tier 0; with 5 native motors, pirate tier 8 returns 6.
            return firstAppended + (tier >= 9 ? 2 : tier >= 8 ? 1 : 0);
        }

        /// <summary>
        /// Marks the boat's limiter as pirate, which lowers its top speed by 10% and turns on the
        /// server-side horizontal cap; a boat without a limiter is unchanged.
        /// </summary>
        internal static void TunePirate(Boat boat, int tier)
        {
            var limit = boat.GetComponent<JaltanixMarineBoatLimit>();
            if (limit) limit.PirateTier = tier;
        }
        private static void Unloaded(Scene scene)
        {
            // Dropping the name lets a reloaded island get a fresh station; destroyed stations
            // compare as null in Unity and are removed from purchases.
            stationScenes.Remove(scene.name);
            foreach (var p in purchases.Keys.Where(p => !p).ToArray()) purchases.Remove(p);
        }
        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            // Only the scenes JALTANIX_Island_6 through JALTANIX_Island_9 get a station, and each gets one
            // at most once. Substring(16) skips the "JALTANIX_Island_" prefix.
            if (!scene.name.StartsWith("JALTANIX_Island_", StringComparison.Ordinal) ||
                !int.TryParse(scene.name.Substring(16), out var level) || level < 6 || level > 9 ||
                stationScenes.Contains(scene.name)) return;
            // The station is placed around the island's player spawn point; a scene without
            // IslandHolder or a spawn point gets none.
            var holder = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "IslandHolder"); if (!holder) return;
            var spawn = holder.transform.Find("SpawnManager/PlayerSpawnPoint"); if (!spawn) return;
            // Tick retries this scene once the templates exist.
            if (templates.Count != 4) { Debug.LogWarning("[JALTANIX motors] Boat catalog not ready; station deferred"); return; }
            // Syncs transforms so the collider raycasts below see positions changed this frame.
            Physics.SyncTransforms();
            RaycastHit support = default(RaycastHit);
            var placed = false; var point = Vector3.zero;
            // Tries 12 points 30° apart on rings of 5, 7 and 9 units around the spawn, starting 2
            // units up, and stops at the first fit; a=3 on the 7-unit ring starts at spawn + (0,
            // 2, 7).
            foreach (var radius in new[] { 5f, 7f, 9f })
                for (var a = 0; a < 12 && !placed; a++)
                {
                    var from = spawn.position + new Vector3(Mathf.Cos(a * Mathf.PI / 6f) * radius, 2f, Mathf.Sin(a * Mathf.PI / 6f) * radius);
                    // A spot needs an enabled, solid island collider within 5 units below, a
                    // nearly flat surface (normal.y at least 0.9), and no level geometry in the
                    // 1.8 × 1.8 × 1.4 box centred 1.1 units above the hit.
                    foreach (var c in holder.GetComponentsInChildren<Collider>(true))
                        if (c.enabled && !c.isTrigger && c.Raycast(new Ray(from, Vector3.down), out var h, 5f) &&
                            h.normal.y >= 0.9f &&
                            !Physics.CheckBox(h.point + Vector3.up * 1.1f, new Vector3(.9f, .9f, .7f), Quaternion.identity,
                                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                        { support = h; point = h.point; placed = true; break; }
                }
            if (!placed) { Debug.LogError("[JALTANIX motors] No supported dock station placement on " + scene.name); return; }
            // Island 6 sells tier 0 and island 9 tier 3; JALTANIX_Island_8 gets Leviathan Drive.
            var tier = level - 6;
            // The root stays inactive while the private fields are filled, so the purchase
            // component's Awake runs only when the root is activated at the end.
            var root = new GameObject("JALTANIX marine engine station"); root.SetActive(false);
            root.transform.SetParent(holder.transform, true); root.transform.position = point;
            var model = UnityEngine.Object.Instantiate(templates[tier], root.transform, false);
            model.transform.localPosition = new Vector3(0, 1.05f, 0);
            model.transform.localScale = Vector3.one * 0.8f;
            AddSolid(model, LayerMask.NameToLayer("Level"));
            var pedestal = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pedestal.name = "Engine service pedestal"; pedestal.layer = LayerMask.NameToLayer("Level");
            pedestal.transform.SetParent(root.transform, false);
            pedestal.transform.localPosition = new Vector3(0, 0.38f, 0);
            pedestal.transform.localScale = new Vector3(1.2f, 0.76f, 0.8f);
            pedestal.GetComponent<Renderer>().sharedMaterial = model.GetComponentInChildren<Renderer>(true).sharedMaterial;
            root.layer = LayerMask.NameToLayer("Interactable"); root.tag = "Interactable";
            // Trigger volume that is stored below as the interaction collider.
            var col = root.AddComponent<BoxCollider>(); col.isTrigger = true; col.center = Vector3.up; col.size = new Vector3(1.5f, 2f, 1.3f);
            var labelHost = new GameObject("Localized motor offer", typeof(RectTransform));
            labelHost.transform.SetParent(root.transform, false);
            labelHost.transform.localPosition = new Vector3(0, 1.95f, -0.2f);
            var label = labelHost.AddComponent<TextMeshPro>();
            label.font = TMP_Settings.defaultFontAsset; label.fontSize = 2.2f;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta = new Vector2(3.5f, 0.9f);
            label.raycastTarget = false;
            // The label shows the tier name, the price with thousands separators and the localized
            // installation caption.
            TORTENEX.DLC.JALTANIX.Core.JaltanixLocalizedLabel.Bind(label, () => Names[tier] + "\n$" + Prices[tier].ToString("N0") + "  •  " + TORTENEX.DLC.JALTANIX.Core.JaltanixLocalization.Resolve("motor.install", "Установка мотора", "Engine installation"));
            var purchase = root.AddComponent<MotorPurchasable>();
            // nativeCount + tier is the index Prepare appended, and Buy maps it back to this tier.
            AccessTools.Field(typeof(MotorPurchasable), "_motorIndex").SetValue(purchase, (byte)(nativeCount + tier));
            AccessTools.Field(typeof(MotorPurchasable), "_motorNameLocalized").SetValue(purchase, TORTENEX.DLC.JALTANIX.Core.JaltanixLocalization.Name("motor." + tier, Names[tier], Names[tier]));
            AccessTools.Field(typeof(Purchasable), "_customCost").SetValue(purchase, Prices[tier]);
            AccessTools.Field(typeof(Purchasable), "_isFree").SetValue(purchase, false);
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(purchase, col);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(purchase, labelHost.transform);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline")
                .SetValue(purchase, model.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).ToArray());
            // Registering before activation means Buy can find the station from its first active
            // frame.
            purchases[purchase] = tier; stationScenes.Add(scene.name); root.SetActive(true);
            Debug.Log("[JALTANIX motors] " + Names[tier] + " station on " + scene.name + " supported by " + support.collider.name);
        }

        internal static void Tick()
        {
            // Runs at most once per second on unscaled time, so pausing or time scaling does not
            // stop it.
            if (Time.unscaledTime < nextStation) return;
            nextStation = Time.unscaledTime + 1f;
            if (templates.Count != 4) return;
            // Islands loaded before the motor templates were ready get their station here.
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                // Any loaded island scene still without a station is retried, including those
                // whose placement failed; Loaded itself rejects numbers outside 6 to 9.
                if (s.isLoaded && !stationScenes.Contains(s.name) && s.name.StartsWith("JALTANIX_Island_", StringComparison.Ordinal))
                    Loaded(s, LoadSceneMode.Additive);
            }
        }

        /// <summary>
        /// Gives the model two box colliders on the given layer: a main body and a narrower shaft
        /// below it.
        /// </summary>
        private static void AddSolid(GameObject model, int layer)
        {
            var solids = new GameObject("Motor solid casing") { layer = layer };
            solids.transform.SetParent(model.transform, false);
            var main = solids.AddComponent<BoxCollider>();
            main.center = new Vector3(0, 0.3f, 0); main.size = new Vector3(.72f, .82f, .65f);
            var shaft = solids.AddComponent<BoxCollider>();
            shaft.center = new Vector3(0, -.52f, -.03f); shaft.size = new Vector3(.2f, .85f, .24f);
        }
        internal static void Shutdown()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneUnloaded -= Unloaded;
            // Removes only the patches made under this Harmony id.
            if (patch != null) patch.UnpatchSelf();
            foreach (var template in templates)
                if (template)
                {
                    // Each generated mesh and material is destroyed once, using Distinct, before
                    // the templates themselves go.
                    foreach (var mesh in template.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Distinct())
                    {
                        if (mesh) UnityEngine.Object.Destroy(mesh);
                    }
                    foreach (var material in template.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).Distinct())
                        if (material) UnityEngine.Object.Destroy(material);
                }
            templates.Clear();
            if (templateRoot) UnityEngine.Object.Destroy(templateRoot);
            templateRoot = null;
            purchases.Clear(); stationScenes.Clear();
        }
    }
    // Keeps an appended motor's model aligned with its propeller every frame.
    internal sealed class JaltanixMarineMotor : MonoBehaviour
    {
        /// <summary>
        /// Index into the limiter's speed table and the tier tables.
        /// </summary>
        [SerializeField] internal int Tier;
        internal Transform Model, Spin, Thrust, Frame;
        internal void Align() { JaltanixMarineMotorMount.Align(Model, Spin, Thrust, Frame); }
        /// <summary>
        /// Runs after the frame's movement, so the model follows the propeller where it ended up.
        /// </summary>
        private void LateUpdate() { Align(); }
    }

    /// <summary>
    /// Sets the boat's top speed on every physics step from the tier of the motor currently in use.
    /// </summary>
    internal sealed class JaltanixMarineBoatLimit : MonoBehaviour
    {
        [SerializeField] private Boat boat;
        /// <summary>
        /// The boat's original _maxVelocity, read only once; the check in Capture stops a later
        /// call from reading a value already raised.
        /// </summary>
        [SerializeField] private float native;
        internal int PirateTier;

        internal void Capture(Boat value)
        {
            boat = value;
            if (native <= 0f) native = (float)AccessTools.Field(typeof(Boat), "_maxVelocity").GetValue(boat);
        }

        private void FixedUpdate()
        {
            if (!boat) return;
            var current = AccessTools.Field(typeof(Boat), "_curMotor").GetValue(boat) as BoatMotor;
            var jaltanix = current ? current.GetComponent<JaltanixMarineMotor>() : null;
            // With a native top speed of 20, tier 2 gives 28.4, and a pirate boat on that tier
            // gets 25.56.
            var multiplier = jaltanix ? new[] { 1.10f, 1.25f, 1.42f, 1.60f }[jaltanix.Tier] : 1f;
            if (PirateTier > 0) multiplier *= .9f;
            // Written every step, so the value follows motor switches and returns to native on a
            // native motor.
            AccessTools.Field(typeof(Boat), "_maxVelocity").SetValue(boat, native * multiplier);
            if (boat.HiddenPhysicsRig) boat.HiddenPhysicsRig.maxLinearVelocity = native * multiplier;
            // On the server, a pirate boat's horizontal speed is capped directly.
            if (PirateTier > 0 && boat.IsServerInitialized && boat.HiddenPhysicsRig)
            {
                var velocity = boat.HiddenPhysicsRig.linearVelocity;
                var horizontal = new Vector3(velocity.x, 0f, velocity.z);
                var capped = native * multiplier;
                // Only the horizontal part is scaled down to the cap; vertical velocity is kept as
                // it was.
                if (horizontal.magnitude > capped)
                    boat.HiddenPhysicsRig.linearVelocity = horizontal.normalized * capped + Vector3.up * velocity.y;
            }
        }
    }
    // Extends a cheat menu's "unlock all islands" to the custom islands.
    internal static class JaltanixCheatIslandAccess
    {
        internal static void Install(HarmonyLib.Harmony patch)
        {
            // The cheat type is looked up by name, so nothing is patched when it is absent.
            var type = AccessTools.TypeByName("CompleteCheatMenu.Cheats.TeleportCheats");
            var method = type == null ? null : AccessTools.Method(type, "UnlockAllIslands", Type.EmptyTypes);
            if (method != null)
                patch.Patch(method, postfix: new HarmonyMethod(typeof(JaltanixCheatIslandAccess), "UnlockedAll"));
        }

        private static void UnlockedAll(ref bool __result)
        {
            // Acts only on the host, with cheats enabled.
            if (!ClientSettings.CheatsEnabled || !Server.Instance || !Server.Instance.IsServerInitialized ||
                !Player.LocalPlayer || !Player.LocalPlayer.Owner.IsLocalClient) return;
            RustwaterProgression.GetPersonal(Player.LocalPlayer);
            var world = RustwaterProgression.CurrentWorld();
            if (world == null || !OnlineIslandManager.Instance) return;
            // Grant access to every island and save it; quest progress is left untouched.
            world.ExplicitIslandAccess = true;
            world.Island6Unlocked = world.Island7Unlocked = world.Island8Unlocked = world.Island9Unlocked = true;
            // Native islands are unlocked up to TotalIslands, clamped to 255 to fit the byte
            // argument.
            OnlineIslandManager.Instance.UnlockIsland((byte)Math.Min(255, IslandManager.TotalIslands));
            RustwaterProgression.Commit();
            // Reports success to the cheat's caller.
            __result = true;
            UnityEngine.Debug.Log("[JALTANIX island access] Explicit host Unlock all: native map and custom island access saved; quest state retained.");
        }
    }
}
