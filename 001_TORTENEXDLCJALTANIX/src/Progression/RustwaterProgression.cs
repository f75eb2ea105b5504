/*
 * Adds a DLC questline and island gating to the host game through Harmony patches that Start
 * installs and Shutdown removes. Per-save World records live in Saves. The Load postfix fills them
 * from each native save JSON, and the Save prefix writes them back as an extra JaltanixRustwater
 * field. Bind spawns custom NPCs 200-202 and BindUnlockNpc spawns guide 206; interacting with any
 * of them becomes a TakeItemFromNpc server call, whose patched logic TurnIn advances the shared
 * quest Progress, pays rewards, commits and makes the NPC speak. Island prefixes refuse islands
 * the current World has not opened, and Tick, called from outside, spawns the guide, reapplies
 * limits, redeems pending charts and flushes dirty counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Core;
using Newtonsoft.Json;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Progression
{
    internal static class RustwaterProgression
    {
        /// <summary>
        /// Keyed by the native save Name. Several lookups here create entries lazily, so a World
        /// can exist for a save that was never read from JSON.
        /// </summary>
        private static readonly Dictionary<string, World> Saves = new Dictionary<string, World>();
        /// <summary>
        /// Maps IDs 200, 201, 202 and 206 to spawned NPCs; TurnIn refuses any ID missing here,
        /// since it needs the instance for its distance check.
        /// </summary>
        private static readonly Dictionary<byte, NPC> Npcs = new Dictionary<byte, NPC>();
        /// <summary>
        /// Connection of the RPC being read, set by BeginRequest and cleared by EndRequest around
        /// the native reader. Null means the call did not come through a reader, and then TurnIn
        /// and ValidatePurchase accept only the local player.
        /// </summary>
        private static NetworkConnection _caller;
        /// <summary>
        /// Host object created by Bind; while set, Bind does nothing and ValidatePurchase can find
        /// the counter purchasables.
        /// </summary>
        private static GameObject _bound;
        /// <summary>
        /// Resolved once when the class initialises and invoked by TurnIn to make a custom NPC
        /// speak to observers.
        /// </summary>
        private static readonly MethodInfo Speak = AccessTools.Method(typeof(NPCManager), "ObserverSpeak");
        private static Harmony _patch;
        /// <summary>
        /// Earliest unscaled time Bind may try again. It is set before the attempt, so a failed
        /// binding also waits 5 seconds.
        /// </summary>
        private static float _retryAt;
        /// <summary>
        /// Per-SteamID time of the last accepted TurnIn, used for the 0.65 second cooldown.
        /// </summary>
        private static readonly Dictionary<ulong, float> LastTalk = new Dictionary<ulong, float>();
        /// <summary>
        /// Set by Collected and BaitUsed so counters are saved in bulk by Tick rather than on every
        /// catch or bait use.
        /// </summary>
        private static bool _dirty;
        private static float _nextChartCheck;
        internal static bool GuideShouldAppear()
        {
            // True only with a loaded server save whose main game is finished; BindUnlockNpc uses
            // it when the guide has not been forced visible.
            return SaveManager.CurServerSave != null && SaveManager.CurServerSave.HasFinishedGame;
        }
        private static float _nextUnlockNpcCheck;
        /// <summary>
        /// Root of the spawned guide; while set, BindUnlockNpc spawns no second guide.
        /// </summary>
        private static GameObject _unlockNpcRoot;
        /// <summary>
        /// Inputs last applied by InitialIslandLimit; RefreshNavigationCatalog reapplies the limit
        /// when any of them changes. 255 means unresolved, the same value IslandIndex returns for a
        /// missing scene.
        /// </summary>
        private static OnlineIslandManager _limitedManager;
        private static World _limitedWorld;
        private static byte _limitedSix = 255;
        private static byte _limitedSeven = 255;
        private static byte _limitedEight = 255;
        private static byte _limitedNine = 255;
        /// <summary>
        /// Forces the guide to appear even when GuideShouldAppear is false.
        /// </summary>
        private static bool _guideVisible;
        /// <summary>
        /// Showing only sets the flag, and the guide appears on a later Tick through BindUnlockNpc.
        /// Hiding destroys it at once and drops ID 206, so TurnIn then refuses that ID.
        /// </summary>
        internal static void SetGuideVisible(bool visible)
        {
            _guideVisible = visible;
            if (!visible && _unlockNpcRoot)
            {
                UnityEngine.Object.Destroy(_unlockNpcRoot);
                _unlockNpcRoot = null;
                Npcs.Remove(206);
            }
        }
        /// <summary>
        /// Both checks are throttled to once every 2 seconds of unscaled time. Dirty counters are
        /// committed only on an initialized server, so otherwise they stay pending.
        /// </summary>
        internal static void Tick()
        {
            RustwaterServices.Tick();
            if (UnityEngine.Time.unscaledTime >= _nextUnlockNpcCheck)
            {
                _nextUnlockNpcCheck = UnityEngine.Time.unscaledTime + 2f;
                BindUnlockNpc();
                RefreshNavigationCatalog();
            }
            if (Server.Instance && Server.Instance.IsServerInitialized && UnityEngine.Time.unscaledTime >= _nextChartCheck)
            {
                _nextChartCheck = UnityEngine.Time.unscaledTime + 2f;
                foreach (Player player in PlayerManager.AlivePlayers)
                {
                    // Get returns the world-wide shared Progress, so every player yields the same
                    // record. A chart that could not be redeemed earlier is retried here until
                    // FrostboundQuests allows navigation.
                    Progress progress = Get(player);
                    if (progress != null && progress.FinalBossTurnedIn && progress.NextIslandChart && !progress.NextIslandChartRedeemed && RedeemChart(progress)) _dirty = true;
                }
            }
            if (_dirty && Server.Instance && Server.Instance.IsServerInitialized) { _dirty = false; Commit(); }
        }
        /// <summary>
        /// Installs every patch on one Harmony instance so Shutdown can remove them together. The
        /// string-based Patch calls throw when a target is not found, which stops the rest of
        /// Start.
        /// </summary>
        internal static void Start()
        {
            _patch = new Harmony("jaltanix.rustwater.progression");
            JaltanixItemRegistryRepair.Install(_patch);
            JaltanixCheatIslandAccess.Install(_patch);
            JaltanixCookingStation.Install(_patch);
            RustwaterServices.Start();
            Patch(typeof(NPC), "OnInteract", nameof(Talk), null);
            Patch(typeof(NPC), "OnTriggerStay", nameof(NativeTrigger), null);
            Patch(typeof(NPC), "SetNpcText", nameof(Dialogue), null);
            Patch(typeof(NPCInteractable), "Hover", null, nameof(NellHover));
            // BeginRequest and EndRequest bracket the native RPC reader, so TurnIn, which runs
            // inside the patched logic method, can see which connection sent the request.
            Patch(typeof(Server), "RpcReader___TakeItemFromNpc___1382779195", nameof(BeginRequest), nameof(EndRequest));
            Patch(typeof(Server), "RpcLogic___TakeItemFromNpc___1382779195", nameof(TurnIn), null);
            Patch(typeof(SaveSystem), "LoadAllServers", null, nameof(Load));
            Patch(typeof(SaveSystem), "SaveServer", nameof(Save), null);
            Patch(typeof(Bait), "AddItemOnBait", null, nameof(Hooked));
            Patch(typeof(Item), "SetSyncedHolder", null, nameof(Collected));
            Patch(typeof(PlayerInventory), "ServerOnBaitUsed", nameof(BaitUsed), null);
            // Purchases get the same bracketing, so ValidatePurchase can compare the buyer with
            // the sending connection.
            Patch(typeof(Server), "RpcLogic___BuyItem___4197152275", nameof(ValidatePurchase), null);
            Patch(typeof(Server), "RpcReader___BuyItem___4197152275", nameof(BeginRequest), nameof(EndRequest));
            // SpawnIsland is resolved by its exact parameter list, picking the overload taking a
            // byte, a bool, a Player and a nullable Vector2.
            _patch.Patch(AccessTools.Method(typeof(OnlineIslandManager), "SpawnIsland", new[] { typeof(byte), typeof(bool), typeof(Player), typeof(Vector2?) }), new HarmonyMethod(typeof(RustwaterProgression), nameof(GuardIsland)));

            _patch.Patch(AccessTools.Method(typeof(OnlineIslandManager), "UnlockIsland", new[] { typeof(byte) }), new HarmonyMethod(typeof(RustwaterProgression), nameof(GuardUnlock)));
            // Priority 0 makes this postfix run after higher-priority postfixes on OnStartServer,
            // so its island maximum is applied last.
            _patch.Patch(AccessTools.Method(typeof(OnlineIslandManager), "OnStartServer"), null, new HarmonyMethod(typeof(RustwaterProgression), nameof(InitialIslandLimit)){ priority = 0 });
            // Priority 800 places GuardLoad ahead of lower-priority prefixes on LoadIsland.
            _patch.Patch(AccessTools.Method(typeof(IslandManager), "LoadIsland", new[] { typeof(byte) }), new HarmonyMethod(typeof(RustwaterProgression), nameof(GuardLoad)){ priority = 800 });
        }
        /// <summary>
        /// Resolves the target by name only and binds the named static methods of this class as
        /// prefix and postfix; either may be null.
        /// </summary>
        private static void Patch(Type type, string method, string pre = null, string post = null)
        {
            var original = AccessTools.Method(type, method);
            if (original == null) throw new MissingMethodException(type.Name, method);
            _patch.Patch(original, pre == null ? null : new HarmonyMethod(typeof(RustwaterProgression), pre), post == null ? null : new HarmonyMethod(typeof(RustwaterProgression), post));
        }
        /// <summary>
        /// IDs handled here instead of by native NPC logic: the three Rustwater NPCs and the
        /// Island1 guide.
        /// </summary>
        private static bool Custom(byte id) { return (id >= 200 && id <= 202) || id == 206; }

        /// <summary>
        /// Returns the player's personal entry in the current World, creating World and entry on
        /// first use; returns null off-server or without a save.
        /// </summary>
        internal static Progress GetPersonal(Player player)
        {
            if (player == null || !Server.Instance || !Server.Instance.IsServerInitialized || SaveManager.CurServerSave == null) return null;
            var name = SaveManager.CurServerSave.Name;
            World world;
            if (!Saves.TryGetValue(name, out world)) { world = new World(); Saves.Add(name, world); }
            var progress = world.Players.FirstOrDefault(x => x.Player == player.SteamID);
            if (progress == null) { progress = new Progress { Player = player.SteamID }; world.Players.Add(progress); }
            return progress;
        }
        /// <summary>
        /// Calls GetPersonal for its checks and for the side effect of creating the player's entry.
        /// It then returns the World's SharedQuests, so quest counters and flags are common to all
        /// players of a save.
        /// </summary>
        internal static Progress Get(Player player)
        {
            var own = GetPersonal(player);
            if (own == null) return null;
            // Not null here, because GetPersonal has just made sure the World exists.
            var shared = CurrentWorld();
            JaltanixSharedQuests.Migrate(shared);
            return shared.SharedQuests;
        }

        internal static World CurrentWorld()
        {
            var save = SaveManager.CurServerSave;
            World world;
            return save != null && Saves.TryGetValue(save.Name, out world) ? world : null;
        }

        /// <summary>
        /// Island 7 opens through the stored flag, or when the shared quest has both the final
        /// turn-in and the chart.
        /// </summary>
        internal static bool HasIsland7Access()
        {
            var save = SaveManager.CurServerSave;
            World world;
            return save != null && Saves.TryGetValue(save.Name, out world) && (world.Island7Unlocked || FinalTurnedIn(world));
        }

        internal static bool HasIsland8Access()
        {
            var world = CurrentWorld();
            return world != null && (world.Island8Unlocked || world.SharedQuests?.Frostbound?.HeartTurnedIn == true);
        }
        /// <summary>
        /// Acts only once the Frostbound heart has been turned in. It sets Island8Unlocked and,
        /// when the island is in the catalog, raises the native maximum to its index plus one; an
        /// index of 7 raises a maximum below 8 to 8. It saves only when something changed.
        /// </summary>
        internal static void RefreshIsland8Access()
        {
            var world = CurrentWorld();
            if (world == null || !(world.SharedQuests?.Frostbound?.HeartTurnedIn == true)) return;
            var changed = !world.Island8Unlocked;
            world.Island8Unlocked = true;
            var scene = IslandIndex("JALTANIX_Island_08");
            if (scene != 255 && OnlineIslandManager.Instance && OnlineIslandManager.Instance.IsServerInitialized)
            {
                var maximum = AccessTools.Field(typeof(OnlineIslandManager), "_maxIslandUnlocked").GetValue(OnlineIslandManager.Instance) as SyncVar<byte>;
                if (maximum != null && maximum.Value < scene + 1) { maximum.Value = (byte)(scene + 1); changed = true; }
            }
            if (changed) Commit();
        }
        /// <summary>
        /// Postfix on the native loader: each entry of the loader's result list is a full save
        /// JSON, and the Rustwater block is read from its JaltanixRustwater field. Saves without that
        /// field get a fresh World, whose Island6Unlocked defaults to true.
        /// </summary>
        private static void Load(List<string> __result)
        {
            // Cooldowns are cleared too, since they belong to the previous set of saves.
            Saves.Clear(); LastTalk.Clear();
            foreach (var json in __result)
            {
                var envelope = JsonConvert.DeserializeObject<Envelope>(json);
                // An envelope without a Name keeps the default empty string and is skipped. A
                // later entry with the same Name replaces an earlier one.
                if (envelope != null && !string.IsNullOrEmpty(envelope.Name)) { var world = envelope.JaltanixRustwater ?? new World(); JaltanixSharedQuests.Migrate(world); JaltanixIslandAccess.Restore(world); Saves[envelope.Name] = world; }
            }
        }
        /// <summary>
        /// Prefix that splices the World into the native JSON as one more top-level field, placed
        /// before the last closing brace. For example, {"Name":"a"} becomes
        /// {"Name":"a","JaltanixRustwater":{...}}.
        /// </summary>
        private static void Save(string name, ref string saveString)
        {
            World world;
            if (!Saves.TryGetValue(name, out world)) return;
            // Spawn and foregrip state are captured from the live session before serialising, so
            // the written block is current.
            if (world.Spawn == null) world.Spawn = new JaltanixSavedSpawnRecord();
            TORTENEX.DLC.JALTANIX.Content.Island7.JaltanixSavedSpawn.Capture(name, world.Spawn);
            JaltanixSharedQuests.Migrate(world);
            TORTENEX.DLC.JALTANIX.Content.Weapons.JaltanixVerticalForegrip.CaptureSave(world);
            // The last closing brace ends the native top-level object; a string with no brace
            // aborts the save with an exception.
            var index = saveString.LastIndexOf('}');
            if (index < 0) throw new InvalidOperationException("Invalid native save JSON");
            saveString = saveString.Substring(0, index) + ",\"JaltanixRustwater\":" + JsonConvert.SerializeObject(world) + "}";
        }
        /// <summary>
        /// Reapplies the island limit, notifies shared-quest listeners and then saves the server;
        /// most quest changes in this class end here.
        /// </summary>
        internal static void Commit()
        {
            if (OnlineIslandManager.Instance && OnlineIslandManager.Instance.IsServerInitialized) InitialIslandLimit(OnlineIslandManager.Instance);
            JaltanixSharedQuests.Changed();
            SaveManager.SaveServer(true);
        }
        /// <summary>
        /// Creates the World and its spawn record on demand, so the returned record is never null
        /// and can be written before any save exists.
        /// </summary>
        internal static JaltanixSavedSpawnRecord SavedSpawn(string name)
        {
            World world;
            if (!Saves.TryGetValue(name, out world)) { world = new World(); Saves.Add(name, world); }
            return world.Spawn ?? (world.Spawn = new JaltanixSavedSpawnRecord());
        }

        /// <summary>
        /// Spawns the three Rustwater NPCs on the given island. It needs three named marker
        /// transforms and free IDs 200-202 in NPCManager's private map, and throws otherwise. Each
        /// attempt that passes the early checks blocks further attempts for 5 seconds, including
        /// one that throws.
        /// </summary>
        internal static void Bind(Transform island)
        {
            if (!island || _bound || UnityEngine.Time.unscaledTime < _retryAt || !NPCManager.Instance) return;
            _retryAt = UnityEngine.Time.unscaledTime + 5f;
            var transforms = island.GetComponentsInChildren<Transform>(true);
            var marlow = transforms.FirstOrDefault(t => t.name == "JALTANIX_NPC_Marlowe_Spawn");
            var nell = transforms.FirstOrDefault(t => t.name == "JALTANIX_Shop_Spawn");
            var gull = transforms.FirstOrDefault(t => t.name == "ServicePlaza_KeepClear");
            if (!marlow || !nell || !gull) throw new InvalidOperationException("Rustwater native binding markers missing");
            var byId = (Dictionary<byte, NPC>)AccessTools.Field(typeof(NPCManager), "_idToNpc").GetValue(null);
            for (byte id = 200; id <= 202; id++) if (byId.ContainsKey(id)) throw new InvalidOperationException("Rustwater NPC ID collision: " + id);
            var host = new GameObject("JALTANIX Rustwater runtime services");
            // The host stays inactive while NPCs are created, so their components only wake after
            // IDs and quest lists have been written.
            host.SetActive(false);
            host.transform.SetParent(island, false);
            try
            {
                AddNpc(host.transform, marlow, 200, "Marlowe", "npcs/island4/WeaponSeller NPC");
                AddNpc(host.transform, nell, 201, "Nell", "npcs/island4/StoreClerc NPC");
                AddNpc(host.transform, gull, 202, "Bram", "npcs/island4/Seagull NPC");
                RustwaterServices.Bind(host.transform, island, nell, marlow);
                host.SetActive(true);
                _bound = host;
                UnityEngine.Debug.Log("[TORTENEX DLC JALTANIX] Rustwater runtime binding complete: NPC count=3; vanilla shop/facilities bind queued; quest definitions=3; per-player saved progression.");
            }
            catch { UnityEngine.Object.Destroy(host); Npcs.Clear(); throw; }
        }
        /// <summary>
        /// Instantiates a native NPC prefab at a marker and writes the custom ID into its private
        /// field. Every NPC but Nell gets an empty quest list; Nell keeps her prefab quests and
        /// must have a Money quest.
        /// </summary>
        private static void AddNpc(Transform root, Transform marker, byte id, string name, string resource)
        {
            var prefab = Resources.Load<GameObject>(resource);
            if (!prefab) throw new InvalidOperationException("Missing native NPC prefab " + resource);
            var go = UnityEngine.Object.Instantiate(prefab, root, false);
            go.name = "JALTANIX " + name;
            go.transform.SetPositionAndRotation(marker.position, marker.rotation);
            var npc = go.GetComponent<NPC>();
            if (!npc) throw new InvalidOperationException("Native NPC component missing " + resource);
            FaunaPack.Write(npc, "_id", id);
            if (id != 201) FaunaPack.Write(npc, "_quests", new List<NPCQuest>());
            else if (!npc.Quests.Any(q => q && q.Type == QuestType.Money)) throw new InvalidOperationException("Nell native Money quest missing");
            // The native quest interactable is hidden for each custom NPC.
            var quest = FaunaPack.Read<QuestInteractable>(npc, "questInteractable");
            if (quest) quest.gameObject.SetActive(false);
            if (id == 201)
            {
                // Nell's trigger capsules are enlarged and moved 1.8 units forward along the local
                // z axis.
                foreach (var collider in npc.GetComponents<CapsuleCollider>()) if (collider.isTrigger) { collider.center = new Vector3(0f, 1.2f, 1.8f); collider.radius = 1.1f; collider.height = 2.4f; }
            }
            JaltanixNpcSpeech.Bind(npc);
            Npcs[id] = npc;
        }
        /// <summary>
        /// Prefix on the purchase logic: __0 is the item ID, __1 the buyer, __3 the counter
        /// position, and __5 refuses the sale when true. IDs 235 and 236 are never sold, IDs
        /// outside 228-231 go to native logic, and 231 is refused as well, so only 228, 229 and 230
        /// can be bought here.
        /// </summary>
        private static bool ValidatePurchase(byte __0, Player __1, Vector3 __3, bool __5)
        {
            if (__0 == 235 || __0 == 236) return false;
            if (__0 < 228 || __0 > 231) return true;
            // The NPCs must be bound and the buyer must be within 5 units of the stated position.
            if (__0 == 231 || __5 || !__1 || !_bound || Vector3.Distance(__1.Transform.position, __3) > 5f) return false;
            // A request read from the network must come from the buyer's own connection; without
            // one, only the local player may buy.
            if (!__1.IsServerInitialized || __1.Vitals.Health <= 0 || (_caller != null ? __1.Owner != _caller : __1 != Player.LocalPlayer)) return false;
            // The stated position must match, within 1 unit, a purchasable under the bound host
            // that sells this exact item.
            var p = _bound.GetComponentsInChildren<ItemPurchasable>().FirstOrDefault(x => FaunaPack.Read<Item>(x, "_itemToPurchase").ID == __0);
            return p && Vector3.Distance(p.transform.position, __3) < 1f;
        }
        /// <summary>
        /// Prefix on OnTriggerStay: native trigger handling runs for Nell and every non-custom NPC,
        /// and is skipped for IDs 200, 202 and 206.
        /// </summary>
        private static bool NativeTrigger(NPC __instance) { return __instance.ID == 201 || !Custom(__instance.ID); }
        /// <summary>
        /// Postfix that replaces Nell's hover text with a localized hint plus the pick-up input,
        /// and pushes it to the UI at once.
        /// </summary>
        private static void NellHover(NPCInteractable __instance)
        {
            var npc = __instance.GetComponentInParent<NPC>();
            if (!npc || npc.ID != 201) return;
            var text = RustwaterServices.Text("Нелл — наживка на прилавке\nПродажа улова: отпусти добычу перед Нелл (как у обычного торговца)", "Nell — buy bait at the counter\nSell catch: release it in front of Nell (native merchant)") + "\n" + SpriteManager.GetPickUpInput();
            FaunaPack.Write(__instance, "_hoverText", text);
            PlayerUI.UpdateLookAtText(text);
        }
        /// <summary>
        /// Prefix on OnInteract: for custom IDs the native interaction is skipped and the request
        /// goes out as TakeItemFromNpc with the NPC's ID.
        /// </summary>
        private static bool Talk(NPC __instance, Player player)
        {
            if (!Custom(__instance.ID)) return true;
            if (Server.Instance && player) Server.Instance.TakeItemFromNpc(player, __instance.ID);
            return false;
        }

        /// <summary>
        /// Prefix on SpawnIsland that returns false to cancel a spawn of a locked island, also
        /// switching player teleporting off. Island 6 needs its flag, island 7 its flag or the
        /// final turn-in, island 8 HasIsland8Access and island 9 its flag. Off-server or without a
        /// save, every spawn is allowed.
        /// </summary>
        private static bool GuardIsland(OnlineIslandManager __instance, byte islandIndex)
        {
            if (!__instance.IsServerInitialized) return true;
            var six = IslandIndex("JALTANIX_Island_06");
            var seven = IslandIndex("JALTANIX_Island_07");
            var save = SaveManager.CurServerSave;
            if (save == null) return true;
            World world;
            // A missing World is created with defaults, which leave island 6 open and the others
            // closed.
            if (!Saves.TryGetValue(save.Name, out world)) { world = new World(); Saves.Add(save.Name, world); }
            if (islandIndex == six && !world.Island6Unlocked)
            {
                UnityEngine.Debug.LogWarning("[JALTANIX island gate] Island6 denied for world " + save.Name);
                OnlineIslandManager.ToggleTeleportPlayers(false, false);
                return false;
            }
            if (islandIndex == seven && !world.Island7Unlocked && !FinalTurnedIn(world))
            {
                UnityEngine.Debug.LogWarning("[JALTANIX island gate] Island7 denied for world " + save.Name);
                OnlineIslandManager.ToggleTeleportPlayers(false, false);
                return false;
            }
            if (islandIndex == IslandIndex("JALTANIX_Island_08") && !HasIsland8Access()) { UnityEngine.Debug.LogWarning("[JALTANIX island gate] Island8 requires Island7 final turn-in"); OnlineIslandManager.ToggleTeleportPlayers(false, false); return false; }
            if (islandIndex == IslandIndex("JALTANIX_Island_09") && !world.Island9Unlocked) { OnlineIslandManager.ToggleTeleportPlayers(false, false); return false; }
            return true;
        }
        /// <summary>
        /// Prefix on IslandManager.LoadIsland; without an initialized manager it never blocks.
        /// </summary>
        private static bool GuardLoad(byte __0)
        {
            var manager = OnlineIslandManager.Instance;
            return manager == null || !manager.IsServerInitialized || GuardIsland(manager, __0);
        }
        internal static bool CanLoadIsland(byte index) { return GuardLoad(index); }
        /// <summary>
        /// Called every 2 seconds from Tick. It reapplies the limit only when the manager, the
        /// World instance or a resolved island index differs from what InitialIslandLimit cached.
        /// </summary>
        private static void RefreshNavigationCatalog()
        {
            var manager = OnlineIslandManager.Instance;
            if (manager == null || !manager.IsServerInitialized || SaveManager.CurServerSave == null) return;
            if (_limitedManager != manager || !ReferenceEquals(_limitedWorld, CurrentWorld()) || _limitedSix != IslandIndex("JALTANIX_Island_06") || _limitedSeven != IslandIndex("JALTANIX_Island_07") || _limitedEight != IslandIndex("JALTANIX_Island_08") || _limitedNine != IslandIndex("JALTANIX_Island_09")) InitialIslandLimit(manager);
        }
        /// <summary>
        /// Writes the native _maxIslandUnlocked from the World's access state through
        /// JaltanixIslandAccess.Maximum. The cache is filled only once islands 6 and 7 resolve, so
        /// until then the cached manager stays unset and RefreshNavigationCatalog reapplies the
        /// limit on each check.
        /// </summary>
        private static void InitialIslandLimit(OnlineIslandManager __instance)
        {
            var save = SaveManager.CurServerSave;
            if (save == null) return;
            World world;
            if (!Saves.TryGetValue(save.Name, out world)) { world = new World(); Saves.Add(save.Name, world); }
            var six = IslandIndex("JALTANIX_Island_06");
            var seven = IslandIndex("JALTANIX_Island_07");
            // Read by reflection; a field of another type yields null and leaves the limit
            // untouched.
            var maximum = AccessTools.Field(typeof(OnlineIslandManager), "_maxIslandUnlocked").GetValue(__instance) as SyncVar<byte>;
            if (maximum == null) return;
            JaltanixIslandAccess.Restore(world);
            var eight = IslandIndex("JALTANIX_Island_08");
            var nine = IslandIndex("JALTANIX_Island_09");
            maximum.Value = JaltanixIslandAccess.Maximum(world, save.MaxIsland, maximum.Value, save.HasFinishedGame, six, seven, eight, nine);
            if (six == 255 || seven == 255) return;
            _limitedManager = __instance;
            _limitedWorld = world;
            _limitedSix = six;
            _limitedSeven = seven;
            _limitedEight = eight;
            _limitedNine = nine;
        }
        /// <summary>
        /// Prefix on UnlockIsland, whose argument is an island index plus one. With six at 5 and
        /// seven at 6, unlocking 7 or more needs island 7 access and unlocking 6 or more needs
        /// island 6 open. Without a World, nothing above six plus one passes; if either index is
        /// unresolved, every unlock passes.
        /// </summary>
        private static bool GuardUnlock(byte __0)
        {
            if (!Server.Instance || !Server.Instance.IsServerInitialized) return true;
            var six = IslandIndex("JALTANIX_Island_06");
            var seven = IslandIndex("JALTANIX_Island_07");
            if (six == 255 || seven == 255) return true;
            var save = SaveManager.CurServerSave;
            World world;
            if (save == null || !Saves.TryGetValue(save.Name, out world)) return __0 <= six + 1;
            if (__0 >= seven + 1 && !world.Island7Unlocked && !FinalTurnedIn(world)) return false;
            if (__0 >= six + 1 && !world.Island6Unlocked) return false;
            var eight = IslandIndex("JALTANIX_Island_08");
            var nine = IslandIndex("JALTANIX_Island_09");
            if (eight != 255 && __0 >= eight + 1 && !HasIsland8Access()) return false;
            if (nine != 255 && __0 >= nine + 1 && !world.Island9Unlocked) return false;
            return true;
        }
        private static FieldInfo extraIslandsField;

        /// <summary>
        /// Finds the scene by file name, ignoring case, in the static Extras list of the
        /// ExtraIslands host reached through reflection, and returns that entry's Index. 255 means
        /// not found, also when the host type is absent. The field is cached only once found.
        /// </summary>
        private static byte IslandIndex(string scene)
        {
            if (extraIslandsField == null)
            {
                var host = AccessTools.TypeByName("ExtraIslands.ExtraIslandsHost");
                if (host != null) extraIslandsField = AccessTools.Field(host, "Extras");
            }
            var catalog = extraIslandsField == null ? null : extraIslandsField.GetValue(null) as System.Collections.IEnumerable;
            if (catalog == null) return 255;
            foreach (var extra in catalog)
            {
                var path = AccessTools.Field(extra.GetType(), "ScenePath")?.GetValue(extra) as string;
                if (path != null && string.Equals(Path.GetFileNameWithoutExtension(path), scene, StringComparison.OrdinalIgnoreCase)) return (byte)AccessTools.Field(extra.GetType(), "Index").GetValue(extra);
            }
            return 255;
        }
        /// <summary>
        /// Spawns the Island1 guide from the seagull prefab, 3 units to the right of the active NPC
        /// nearest the main spawn point. It waits while the current island is not Island1, while
        /// that scene has no active NPC, or while the guide is neither forced visible nor earned by
        /// finishing the game.
        /// </summary>
        private static void BindUnlockNpc()
        {
            if (_unlockNpcRoot || !NPCManager.Instance || !_guideVisible && !GuideShouldAppear()) return;
            if (!Island.CurIsland || Island.CurIsland.gameObject.scene.name != "Island1") return;
            var campfire = UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsInactive.Exclude)
                .Where(n => n && n.gameObject.scene == Island.CurIsland.gameObject.scene).ToArray();
            if (campfire.Length == 0) return;
            var source = Resources.Load<GameObject>("npcs/island4/Seagull NPC");
            if (!source) return;
            var root = new GameObject("JALTANIX Island6 unlock guide");
            root.SetActive(false);
            root.transform.SetParent(Island.CurIsland.transform, false);
            var npcObject = UnityEngine.Object.Instantiate(source, root.transform, false);
            npcObject.name = "JALTANIX Island6 navigator";
            var anchor = campfire.OrderBy(n => Vector3.Distance(n.transform.position, SpawnManager.MainSpawnPos)).First();
            npcObject.transform.SetPositionAndRotation(anchor.transform.position + anchor.transform.right * 3f, anchor.transform.rotation);
            var npc = npcObject.GetComponent<NPC>();
            // ID 206 makes Custom true for this NPC, so its talks go through TurnIn and Dialogue
            // instead of native quests.
            FaunaPack.Write(npc, "_id", (byte)206);
            FaunaPack.Write(npc, "_quests", new List<NPCQuest>());
            var quest = FaunaPack.Read<QuestInteractable>(npc, "questInteractable");
            if (quest) quest.gameObject.SetActive(false);
            JaltanixNpcSpeech.Bind(npc);
            Npcs[206] = npc;
            root.SetActive(true);
            _unlockNpcRoot = root;
        }

        /// <summary>
        /// Harmony binds conn to the reader's parameter of the same name.
        /// </summary>
        private static void BeginRequest(NetworkConnection conn) { _caller = conn; }
        private static void EndRequest() { _caller = null; }

        /// <summary>
        /// Prefix on the TakeItemFromNpc logic, __0 the player and __1 the NPC ID; it returns false
        /// to skip native logic for custom IDs. A request is ignored unless the player is alive, on
        /// the server, within 5 units of a registered NPC, matches the sending connection and
        /// waited 0.65 seconds since the last accepted request. completedLine selects the dialogue
        /// line and visual a progress count.
        /// </summary>
        private static bool TurnIn(Player __0, byte __1)
        {
            if (!Custom(__1)) return true;
            var player = __0;
            NPC npc;
            if (!player || !player.IsServerInitialized || player.Vitals.Health <= 0 || !Npcs.TryGetValue(__1, out npc) || !npc || Vector3.Distance(player.Transform.position, npc.transform.position) > 5f) return false;
            if (_caller != null ? player.Owner != _caller : player != Player.LocalPlayer) return false;
            float last; if (LastTalk.TryGetValue(player.SteamID, out last) && UnityEngine.Time.unscaledTime - last < .65f) return false;
            LastTalk[player.SteamID] = UnityEngine.Time.unscaledTime;
            var p = Get(player);
            if (p == null) return false;
            byte completedLine = 0, visual = 0;
            if (__1 == 202)
            {
                if (p.Arrival == 0) { p.Arrival = 1; completedLine = 1; }
                else if (p.Arrival == 1 && p.Caught >= 3) { p.Arrival = 2; GiveBait(player, 228, 5); completedLine = 3; }
                else completedLine = (byte)(p.Arrival == 2 ? 4 : 2);
                visual = (byte)Math.Min(3, p.Caught);
                if (p.Arrival == 2 && !p.BramRewardPaid) { MoneyManager.AddMoney(200000, player); p.BramRewardPaid = true; completedLine = 3; }
            }
            else if (__1 == 206)
            {
                var save = SaveManager.CurServerSave; var w = Saves[save.Name];
                if (!save.HasFinishedGame) completedLine = 0;
                else if (w.Island6Unlocked) completedLine = 4;
                else { w.Island6Unlocked = true; var scene = IslandIndex("JALTANIX_Island_06"); if (scene == 255) { w.Island6Unlocked = false; completedLine = 0; } else { OnlineIslandManager.Instance.UnlockIsland((byte)(scene + 1)); completedLine = 1; } }
            }
            else if (__1 == 201)
            {
                // Nell's task begins only after Bram's is finished. The first talk starts it, 3
                // uses of Jaltanix bait complete it, and the completing talk pays 3 of bait 229
                // and 1 of bait 230 once.
                if (p.Arrival < 2) completedLine = 0;
                else if (p.Bait == 0) { p.Bait = 1; completedLine = 1; }
                else if (p.Bait == 1 && p.Used >= 3) { p.Bait = 2; completedLine = 3; }
                else completedLine = (byte)(p.Bait == 2 ? 4 : 2);
                visual = (byte)Math.Min(3, p.Used);
                if (p.Bait == 2 && !p.NellRewardPaid) { GiveBait(player, 229, 3); GiveBait(player, 230, 1); p.NellRewardPaid = true; completedLine = 3; }
            }
            else
            {
                // Marlowe: the hunt opens only after Nell's task. During Hunt 1, each talk while
                // holding item 231 consumes it and adds a fragment. The sixth fragment moves to
                // Hunt 2, accepts the final boss, and pays 180000 and 3 of bait 230.
                if (p.Hunt == 0 && p.Bait < 2) completedLine = 0;
                else if (p.Hunt == 0) { p.Hunt = 1; completedLine = 1; }
                else if (p.Hunt == 2)
                {
                    // In Hunt 2 the lines are 5 on accepting, 6 while waiting, 10 after the kill
                    // without the head, 8 on turning in item 234 and 9 afterwards. The turn-in
                    // pays 450000 and grants the chart.
                    p.FinalBossUnlocked = true;
                    if (p.FinalBossTurnedIn) { GrantChart(player, p); completedLine = 9; }
                    else if (p.FinalBossKilled)
                    {
                        var head = player.Holding.HeldItem;
                        // The held item must be ID 234, held by this player, not being destroyed,
                        // and attached to a creature whose health has reached zero.
                        if (head && head.ID == 234 && head.SyncedHolder == player && !head.IsDestroying && head.Creature && head.Creature._hp.Value <= 0)
                        {
                            head.SetSyncedHolder(null);
                            player.Holding.SetHeldItem(null);
                            head.DestroyItem(0);
                            p.FinalBossTurnedIn = true; p.Island6Complete = true;
                            MoneyManager.AddMoney(450000, player);
                            GrantChart(player, p); completedLine = 8;
                        }
                        else completedLine = 10;
                    }
                    else if (!p.FinalBossAccepted) { p.FinalBossAccepted = true; completedLine = 5; }
                    else completedLine = 6;
                }
                else
                {
                    var held = player.Holding.HeldItem;
                    if (held && held.ID == 231 && held.SyncedHolder == player && !held.IsDestroying)
                    {
                        held.SetSyncedHolder(null);
                        player.Holding.SetHeldItem(null);
                        held.DestroyItem(0);
                        p.Fragments++;
                        if (p.Fragments == 6) { p.Hunt = 2; p.FinalBossUnlocked = true; p.FinalBossAccepted = true; MoneyManager.AddMoney(180000, player); GiveBait(player, 230, 3); completedLine = 3; }
                        else completedLine = 2;
                    }
                    else completedLine = 2;
                }
                visual = (byte)Math.Min(6, p.Fragments);
                // This also runs on the talk that delivers the sixth fragment, so that talk also
                // grants 3 of bait 235, once per Progress.
                if (p.Hunt == 2 && !p.FinalBossTurnedIn && !p.ShrimpBaitGranted) { GiveBait(player, 235, 3); p.ShrimpBaitGranted = true; p.FinalBossAccepted = true; completedLine = 3; }
            }
            // Every accepted request saves, even when nothing changed, before ObserverSpeak is
            // invoked with the NPC ID, line and visual count.
            Commit();
            Speak.Invoke(NPCManager.Instance, new object[] { __1, completedLine, (byte)0, visual, (byte)0 });
            return false;
        }

        /// <summary>
        /// Bait item IDs start at 220: id minus 220 selects the fauna definition whose Id names the
        /// bait asset. Owned counts sit at bait index minus one, so the list is padded with zeros
        /// first; index 5 with 3 entries adds two zeros and then raises entry 4. First throws if no
        /// bait asset has that name.
        /// </summary>
        private static void GiveBait(Player player, byte id, int count)
        {
            var index = GameInfo.GetIndexOfBait(GameInfo.AllBaits.First(b => b && b.name == FaunaDefinition.All[id - 220].Id)); while (player.Inventory._ownedBaits.Count < index) player.Inventory._ownedBaits.Add(0);
            player.Inventory._ownedBaits[index - 1] += count;
        }
        /// <summary>
        /// Grants the chart only once per Progress, tries to redeem it at once, and tells the
        /// player whether the route opened.
        /// </summary>
        private static void GrantChart(Player player, Progress p)
        {
            if (p.NextIslandChart) return;
            FaunaPack.Instance.GiveChart(player); p.NextIslandChart = true;
            var unlocked = RedeemChart(p);
            RustwaterServices.Feedback(player, unlocked ? RustwaterServices.Text("Получена навигационная карта следующего острова. Маршрут открыт на радаре.", "Received the next island navigation chart. Radar route unlocked.") : RustwaterServices.Text("Навигационная карта следующего острова сохранена. Следующее направление пока недоступно.", "Next island navigation chart saved. The next destination is not available yet."));
        }

        /// <summary>
        /// Succeeds only when FrostboundQuests.UnlockNavigation returns true; then island 7 is
        /// marked open and the chart redeemed. On false, Tick retries every 2 seconds.
        /// </summary>
        private static bool RedeemChart(Progress p)
        {
            if (!FrostboundQuests.UnlockNavigation()) return false;
            var world = CurrentWorld();
            if (world != null) world.Island7Unlocked = true;
            p.NextIslandChartRedeemed = true;
            return true;
        }
        private static bool FinalTurnedIn(World world)
        {
            var p = world.SharedQuests;
            return p != null && p.FinalBossTurnedIn && p.NextIslandChart;
        }

        /// <summary>
        /// Prefix on SetNpcText that replaces text for custom NPCs, except Nell's trade lines,
        /// which stay native. Text is shown only when the local player is within 8 units. For 206,
        /// questIndex 4 and 1 give the already-open and just-opened lines and anything else the
        /// finish-first line; TurnIn chooses 0, 1 or 4 for the guide.
        /// </summary>
        private static bool Dialogue(NPC __instance, byte questIndex, byte progression, QuestLineType lineType)
        {
            if (!Custom(__instance.ID)) return true;
            if (__instance.ID == 201 && lineType == QuestLineType.Trade) return true;
            if (!Player.LocalPlayer || Vector3.Distance(Player.LocalPlayer.Transform.position, __instance.transform.position) > 8f) return false;
            var target = FaunaPack.Read<Interactable>(__instance, "_characterInteractable");
            var text = __instance.ID == 206 ? (questIndex == 4 ? RustwaterServices.Text("Штурман: Путь к Ржавой бухте уже открыт.", "Navigator: The route to Rustwater Cove is already open.") : (questIndex == 1 ? RustwaterServices.Text("Штурман: Основное путешествие завершено. Я открыл путь к Ржавой бухте на радаре.", "Navigator: Your original voyage is complete. I've marked Rustwater Cove on the radar.") : RustwaterServices.Text("Штурман: Сначала заверши основное путешествие.", "Navigator: Finish the original voyage first."))) : RustwaterText.Dialogue(__instance.ID, questIndex, progression);
            PlayerUI.SetNpcText(text, target.TextTarget); JaltanixNpcSpeech.Say(__instance, text);
            return false;
        }
        /// <summary>
        /// Postfix on AddItemOnBait: on the server, fauna items 220-227 hooked by a rod with a
        /// holder record that holder as their catcher.
        /// </summary>
        private static void Hooked(Bait __instance, Item item, bool asServer)
        {
            if (!asServer || !item || item.ID < 220 || item.ID > 227 || !__instance.FishingRod || !__instance.FishingRod.Holder) return;
            var tag = item.GetComponent<TORTENEX.DLC.JALTANIX.Content.Fauna.JaltanixFaunaTag>();
            if (tag) tag.CaughtBy = __instance.FishingRod.Holder;
        }
        /// <summary>
        /// Postfix on SetSyncedHolder: a catch counts only when picked up by the player who hooked
        /// it. The tag is cleared first so it counts once, and only while Bram's task runs (Arrival
        /// 1). Fish is indexed by ID minus 220, so ID 223 raises Fish[3].
        /// </summary>
        private static void Collected(Item __instance, Player newHolder)
        {
            if (!newHolder || !__instance.IsServerInitialized || __instance.SyncedHolder != newHolder) return;
            var tag = __instance.GetComponent<TORTENEX.DLC.JALTANIX.Content.Fauna.JaltanixFaunaTag>();
            if (!tag || tag.Id < 220 || tag.Id > 227 || tag.CaughtBy != newHolder) return;
            tag.CaughtBy = null;
            var p = Get(newHolder); if (p == null || p.Arrival != 1) return;
            p.Caught++; p.Fish[tag.Id - 220]++; _dirty = true;
        }
        /// <summary>
        /// Prefix on ServerOnBaitUsed that counts uses of Jaltanix bait while Nell's task runs
        /// (Bait 1).
        /// </summary>
        private static void BaitUsed(PlayerInventory __instance)
        {
            var player = FaunaPack.Read<Player>(__instance, "_player");
            if (!player || !player.IsServerInitialized) return;
            var bait = __instance.CurBait;
            // Counts only bait whose asset name starts with "jaltanix.". Index 0 and out-of-range
            // values are ignored.
            if (bait < 1 || bait >= GameInfo.AllBaits.Count || !GameInfo.AllBaits[bait].name.StartsWith("jaltanix.")) return;
            var p = Get(player); if (p != null && p.Bait == 1) { p.Used++; _dirty = true; }
        }
        /// <summary>
        /// Credits a kill to the first alive player found within 180 units, only during Hunt 1; the
        /// loop stops at that player either way. The save is committed even when no one is in
        /// range.
        /// </summary>
        internal static void Killed(Vector3 position)
        {
            foreach (var player in PlayerManager.AlivePlayers)
                if (player && Vector3.Distance(player.Transform.position, position) < 180f)
                {
                    var p = Get(player); if (p == null || p.Hunt != 1) break; p.Kills++;
                    break;
                }
            Commit();
        }

        /// <summary>
        /// True only in Hunt 2 with six fragments, the boss accepted and not yet turned in.
        /// </summary>
        internal static bool CanStartFinal(Player player) { var p = Get(player); return p != null && p.Hunt == 2 && p.Fragments >= 6 && p.FinalBossAccepted && !p.FinalBossTurnedIn; }
        /// <summary>
        /// Marks the boss killed for players within 180 units, boundary included, whose quest
        /// awaits the kill. Since Get returns the shared Progress, one such player sets it for all.
        /// </summary>
        internal static void FinalKilled(Vector3 position)
        {
            foreach (var player in PlayerManager.AlivePlayers) if (player && Vector3.Distance(player.Transform.position, position) <= 180f) { var p = Get(player); if (p != null && p.Hunt == 2 && p.FinalBossAccepted && !p.FinalBossTurnedIn) p.FinalBossKilled = true; }
            Commit();
        }

        /// <summary>
        /// Removes all patches and destroys spawned objects, then resets guide, NPC and cooldown
        /// state.
        /// </summary>
        internal static void Shutdown()
        {
            JaltanixSharedQuests.Shutdown();
            RustwaterServices.Shutdown();
            if (_patch != null) _patch.UnpatchSelf();
            if (_bound) UnityEngine.Object.Destroy(_bound);
            if (_unlockNpcRoot) UnityEngine.Object.Destroy(_unlockNpcRoot);
            _bound = null; _unlockNpcRoot = null; _guideVisible = false; Npcs.Clear(); LastTalk.Clear();
        }
        /// <summary>
        /// Name defaults to empty, which Load treats as unusable.
        /// </summary>
        [Serializable] private sealed class Envelope { public string Name = ""; public World JaltanixRustwater = new World(); }
        /// <summary>
        /// Serialized per save inside the native JSON. Island 6 is open by default; SharedQuests
        /// holds quest progress common to the save, and Players holds per-SteamID records.
        /// </summary>
        [Serializable] public sealed class World
        {
            public int Version = 3;
            public bool Island6Unlocked = true;
            public bool Island7Unlocked; public bool Island8Unlocked; public bool Island9Unlocked; public bool ExplicitIslandAccess; public long IceCoreReadyUtcTicks;
            public JaltanixSavedSpawnRecord Spawn = new JaltanixSavedSpawnRecord();
            public Progress SharedQuests;
            public List<Progress> Players = new List<Progress>();
            public List<JaltanixGripSave> Foregrips = new List<JaltanixGripSave>();
        }
        /// <summary>
        /// Arrival, Bait and Hunt are the stages of Bram's, Nell's and Marlowe's tasks (0 not
        /// started, 1 running, 2 done); Caught, Used and Fragments are their counters.
        /// </summary>
        [Serializable] public sealed class Progress
        {
            public ulong Player;
            public JaltanixEquipmentState Equipment;
            public FrostboundRitualInventory RitualInventory;
            public JaltanixAttachmentOwnership ReusableAttachments;
            public int Arrival, Bait, Hunt, Caught, Used, Kills, Fragments;
            public bool FinalBossUnlocked, FinalBossAccepted, FinalBossKilled, FinalBossTurnedIn, Island6Complete, Slot8Unlocked, Slot9Unlocked, AmmoHudUnlocked, BramRewardPaid, NellRewardPaid, ShrimpBaitGranted, NextIslandChart, NextIslandChartRedeemed;
            public FrostboundProgress Frostbound;
            public TORTENEX.DLC.JALTANIX.Content.Island8.LuminousProgress Luminous;
            public TORTENEX.DLC.JALTANIX.Content.Island8.LuminousInventory Workbench;
            public TORTENEX.DLC.JALTANIX.Content.Island9.TempestProgress Tempest;
            public TORTENEX.DLC.JALTANIX.Content.Island9.TempestPersonal TempestPersonal;
            /// <summary>
            /// One slot per fauna ID 220 to 227.
            /// </summary>
            public int[] Fish = new int[8];
        }
    }
}
