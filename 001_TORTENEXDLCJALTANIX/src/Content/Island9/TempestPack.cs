/*
 * Adds a new island's items, creatures and baits to the game's static tables at startup, then runs
 * fishing, saving and combat there through Harmony patches. Start installs the patches; the
 * GameInfo.Awake postfix and Tick both call TryRegister, which waits for LuminousPack and must
 * finish before networking starts. It builds hidden template items from native donor prefabs plus
 * asset bundle visuals. Tick then finds the island scene, indexes its markers and attaches world
 * components. The static patch methods reach shared state through Instance, and the fishing
 * prefixes pick catches by bait list identity and island position.
 */
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using TORTENEX.DLC.JALTANIX.Content.Island8;

namespace TORTENEX.DLC.JALTANIX.Content.Island9 {
    /// <summary>
    /// Lifecycle is Start, then TryRegister (retried until Ready or failed), then Tick each frame,
    /// then Dispose. Registration runs once per process because Ready and failed are never reset.
    /// </summary>
    internal sealed class TempestPack : ICoreModule, IDisposable {
        /// <summary>
        /// Set in Start and cleared in Dispose; the static Harmony patch methods read all module
        /// state through it and fall through to native code while it is null.
        /// </summary>
        internal static TempestPack Instance;
        internal NetworkManager Net;
        internal Transform Island;
        internal bool Ready;
        /// <summary>
        /// Assigned only inside TryRegister; until then all four are null, and so are the entries
        /// of Baits.
        /// </summary>
        internal BaitInfo Bait, CommonBait, RareBait, MagnetBait;
        internal string Folder;
        private ContentCatalog catalog;
        private CoreLog log;
        private Harmony patch;
        private AssetBundle assets;
        private AssetBundle dragonAssets;
        private GameObject root;
        /// <summary>
        /// Once set by a registration exception, TryRegister returns at once and never tries again.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Real-time threshold that limits registration attempts to one per second.
        /// </summary>
        private float retry;
        /// <summary>
        /// Unscaled-time threshold that limits Tick's work to one pass every half second.
        /// </summary>
        private float scan;
        /// <summary>
        /// Builds a new array on each read, always in the order summoning, common, rare, magnet.
        /// </summary>
        internal BaitInfo[] Baits { get { return new[] { Bait, CommonBait, RareBait, MagnetBait }; } }
        internal readonly Dictionary<byte, Item> Templates = new Dictionary<byte, Item>();
        /// <summary>
        /// Keyed by the scene object name with its "F9_" prefix removed, for example "F9_Dock"
        /// becomes "Dock".
        /// </summary>
        internal readonly Dictionary<string, Transform> Markers = new Dictionary<string, Transform>();
        /// <summary>
        /// Keyed by the caught item ID, including the native IDs 132 to 139, so catch selection can
        /// turn a rolled ID straight into a Fishable.
        /// </summary>
        private readonly Dictionary<byte, Fishable> fishables = new Dictionary<byte, Fishable>();
        internal TempestPack(ContentCatalog content) { catalog = content; }
        public string Id { get { return "jaltanix.tempest_citadel"; } }
        /// <summary>
        /// True only when the island root exists, a current island is set, no island load is
        /// running, and both belong to the same Unity scene.
        /// </summary>
        internal bool CurrentScene { get { return Island && global::Island.CurIsland && !IslandManager.IsLoading && global::Island.CurIsland.gameObject.scene == Island.gameObject.scene; } }
        /// <summary>
        /// Square test in world X and Z around the island root, ignoring height and rotation: with
        /// the root at x=1000, x=1439 is inside and x=1440 is outside.
        /// </summary>
        internal bool OnIsland(Vector3 at) { return CurrentScene && Mathf.Abs(at.x - Island.position.x) < 440f && Mathf.Abs(at.z - Island.position.z) < 440f; }
        /// <summary>
        /// Strict distance test, 5.5 units by default; it is false when the player is invalid or
        /// the marker is missing or destroyed.
        /// </summary>
        internal bool Near(Player player, string key, float distance = 5.5f) { Transform p; return TempestServices.Valid(player) && Markers.TryGetValue(key, out p) && p && Vector3.Distance(player.Transform.position, p.position) < distance; }
        /// <summary>
        /// Throws instead of returning a default, so a missing scene marker shows up at the caller
        /// rather than placing something at the origin.
        /// </summary>
        internal Vector3 Position(string name) {
            Transform m;
            if (!Markers.TryGetValue(name, out m) || !m) throw new InvalidOperationException("Island9 marker missing: " + name);
            return m.position;
        }
        /// <summary>
        /// Loads from the island bundle opened by TryRegister, so it is only usable after
        /// registration.
        /// </summary>
        internal AudioClip Audio(string name) { return assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Island9/Audio/" + name + ".ogg"); }
        internal GameObject Visual(string name) { return assets.LoadAsset<GameObject>("Assets/TORTENEX_DLC_JALTANIX/Island9/" + name + ".prefab"); }
        /// <summary>
        /// Each Patch call throws if its target method is not found, which stops Start at that
        /// point and leaves later patches and helper installs undone.
        /// </summary>
        public void Start(CoreLog value) {
            Instance = this; log = value;
            Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            patch = new Harmony("jaltanix.tortenex.dlc.island9");
            // Postfix on GameInfo.Awake: this is the earliest point at which registration is
            // attempted.
            Patch(typeof(GameInfo), "Awake", null, "Register");
            Patch(typeof(Item), "GetName", "Name");
            Patch(typeof(Creature), "get_MaxHp", "Hp");
            Patch(typeof(Creature), "OnHealthChange", null, "Health");
            Patch(typeof(Creature), "LoadFromSave", "LoadCorpse");
            // Four prefixes, one per pair of fish type and movement method, that skip native
            // movement while TempestActor reports the fish as free.
            foreach (var t in new[]{typeof(Fish), typeof(AttackingFish)}) foreach (var n in new[]{"UpdateMovement","InitializeMovement"}) Patch(t,n,"NativeMove");
            Patch(typeof(AttackingFish), "AttackTarget", "NativeMove");
            Patch(typeof(AttackingFish), "DamageOnCollision", "NativeMove");
            Patch(typeof(Item), "SetDamp", "NativeDamp");
            Patch(typeof(Item), "get_FloatInfos", "NativeFloat");
            Patch(typeof(DazedUtils), "TryMoveItemFromUnderLevel", "NativeRescue");
            Patch(typeof(CreatureManager), "GetRandomItem", "Choose");
            Patch(typeof(CreatureManager), "FindFishForBait", "Fishing");
            Patch(typeof(SaveManager), "CanSaveWorldItem", "SaveWorld");
            // Prefix on the server hit handler so Hit can rewrite the damage argument before the
            // native code applies it.
            Patch(typeof(Server), "RpcLogic___HitCreature___215526726", "Hit");
            Patch(typeof(BaitInfo), "get_NameLocalized", "BaitName");
            Patch(typeof(BaitInfo), "get_Description", "BaitDescription");
            TempestLoot.Install(patch); TempestServices.Install(patch); TempestJournal.Install(patch); TempestRecipes.Register();
            TempestMap.Install(patch); TempestBaitVisuals.Install(patch);
        }
        /// <summary>
        /// Patch method names are looked up on TempestPack. Harmony runs higher priorities first,
        /// so 800 puts Fishing and Choose ahead of prefixes left at the normal priority.
        /// </summary>
        private void Patch(Type type, string name, string pre = null, string post = null) {
            var original = AccessTools.Method(type, name);
            if (original == null) throw new MissingMethodException(type.Name, name);
            var prefix = pre == null ? null : new HarmonyMethod(typeof(TempestPack), pre);
            if (prefix != null && (pre == "Fishing" || pre == "Choose")) prefix.priority = 800;
            patch.Patch(original, prefix, post == null ? null : new HarmonyMethod(typeof(TempestPack), post));
        }
        /// <summary>
        /// Static postfix target; it does nothing before Start or after Dispose.
        /// </summary>
        private static void Register() { if (Instance != null) Instance.TryRegister(); }
        /// <summary>
        /// Reads a private static dictionary of GameInfo by field name; the result is the live
        /// table, so Add calls change the game's own lookup.
        /// </summary>
        private static Dictionary<byte, Item> Table(string name) { return (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), name).GetValue(null); }
        private void TryRegister() {
            // Stops here once Ready or failed, or while the one-second throttle is still running.
            if (Ready || failed || Time.realtimeSinceStartup < retry) return;
            // The throttle is set before the dependency check, so waiting on LuminousPack also
            // polls only once per second.
            retry = Time.realtimeSinceStartup + 1f;
            // Waits, without failing, until Island8's pack is registered and exactly one
            // NetworkManager exists.
            if (LuminousPack.Instance == null || !LuminousPack.Instance.Ready || NetworkManager.Instances.Count != 1) return;
            try {
                Net = NetworkManager.Instances[0];
                // The prefab collection and item tables have to be filled before a server or
                // client starts, so a late attempt fails for good.
                if (Net.IsServerStarted || Net.IsClientStarted) throw new InvalidOperationException("Island9 pre-connect registration missed");
                assets = AssetBundle.LoadFromFile(Path.Combine(Folder, "tortenex_dlc_jaltanix_island9.bundle"));
                if (!assets) throw new InvalidOperationException("Tempest visual bundle missing");
                dragonAssets = AssetBundle.LoadFromFile(Path.Combine(Folder, "tortenex_dlc_jaltanix_dragon_rework.bundle"));
                if (!dragonAssets) throw new InvalidOperationException("Storm Dragon rework bundle missing");
                var all = Table("_allItems"); var spawn = Table("_idToSpawnable");
                var byName = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
                // Every definition is checked against all three tables before anything is added,
                // so an ID or name clash fails with the tables still untouched.
                foreach (var d in TempestDefinitions.All) if (all.ContainsKey(d.ItemId) || spawn.ContainsKey(d.ItemId) || byName.ContainsKey(d.Id)) throw new InvalidOperationException("Island9 ID collision: " + d.ItemId);
                // The first call passes false so it only checks whether collection 61411 exists;
                // the later call with true creates it.
                if (Net.GetPrefabObjects<SinglePrefabObjects>(61411, false) != null) throw new InvalidOperationException("Island9 collection collision");
                // The holder is inactive and survives scene loads, so templates parented to it
                // never become active in the hierarchy and stay available for spawning.
                root = new GameObject("Tempest templates"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root);
                // All templates are built before any table changes, so a missing donor or model
                // aborts registration before the shared tables are edited.
                foreach (var d in TempestDefinitions.All) Templates.Add(d.ItemId, Build(d));
                var prefabs = Net.GetPrefabObjects<SinglePrefabObjects>(61411, true);
                var creatures = (List<Creature>)AccessTools.Field(typeof(GameInfo), "_allCreatures").GetValue(null);
                foreach (var d in TempestDefinitions.All) {
                    var item = Templates[d.ItemId];
                    // Each template goes into the network prefab collection and the ID, spawnable
                    // and name tables, in that order.
                    prefabs.AddObject(item.GetComponent<NetworkObject>(), true); all.Add(d.ItemId, item); spawn.Add(d.ItemId, item); byName.Add(d.Id, item);
                    catalog.Register(d);
                    if (item.Creature) creatures.Add(item.Creature);
                    // Ordinary species, salvage items and IDs from Ray through Crownmaw get catch
                    // entries; other definitions are never offered by a bait.
                    if (TempestDefinitions.Ordinary(d.ItemId) || TempestDefinitions.Salvage(d.ItemId) || d.ItemId >= TempestDefinitions.Ray && d.ItemId <= TempestDefinitions.Crownmaw) AddFishable(d.ItemId, item);
                }
                // Range(132, 8) yields IDs 132 to 139, native spawnables added so island baits can
                // also return the shared salvage.
                foreach (var vanilla in Enumerable.Range(132, 8).Select(i => (byte)i)) AddFishable(vanilla, GameInfo.GetSpawnable(vanilla));
                var baits = (List<BaitInfo>)AccessTools.Field(typeof(GameInfo), "_allBaits").GetValue(null);
                // With at most 251 existing baits, the four added below keep the list at 255
                // entries or fewer.
                if (baits.Count > 251) throw new InvalidOperationException("Bait ID space exhausted");
                // Runs after every AddFishable call, because RegisterBait reads fishables to build
                // each weight list, and the call order sets each bait's position in the list.
                Bait = RegisterBait(baits, TempestDefinitions.Bait); CommonBait = RegisterBait(baits, TempestDefinitions.CommonBait); RareBait = RegisterBait(baits, TempestDefinitions.RareBait); MagnetBait = RegisterBait(baits, TempestDefinitions.MagnetBait);
                // Creatures from Ray through Crownmaw take the summoning bait, the Dragon takes
                // none, other IDs of 155 or more take the rare bait, and the rest take the common
                // bait.
                foreach (var d in TempestDefinitions.All.Where(d => d.Hp > 0))
                    AccessTools.Property(typeof(Creature), "BaitForCreature").SetValue((Creature)(object)Templates[d.ItemId], d.ItemId >= TempestDefinitions.Ray && d.ItemId <= TempestDefinitions.Crownmaw ? Bait : d.ItemId == TempestDefinitions.Dragon ? null : d.ItemId >= 155 ? RareBait : CommonBait, null);
                // Ready is set only after both network registrations succeed, so Tick and the
                // patches stay inactive if either throws.
                TempestActor.Register(Net); TempestServices.Register(Net);
                Ready = true;
                log.Info("Tempest Citadel registered: IDs150-176, ten normal species, four minibosses, Storm Dragon; collection61411; shared salvage132-139; stationary fishing and salvage magnet");
            }
            catch (Exception ex) { failed = true; log.Error("Island9 registration failed", ex); }
        }
        /// <summary>
        /// Creates a runtime Fishable pointing at the item; a repeated ID throws in Dictionary.Add,
        /// which inside TryRegister marks registration as failed.
        /// </summary>
        private void AddFishable(byte id, Item item) {
            var fishable = ScriptableObject.CreateInstance<Fishable> ();
            fishable.name = "jaltanix.tempest.catch." + id; FaunaPack.Write(fishable, "_itemToSpawn", item);
            fishables.Add(id, fishable);
        }
        /// <summary>
        /// Clones the first non-null native bait so that unset fields keep working native values,
        /// then overwrites name, text, meshes, cost, loss chance, reeling rule and catch timing.
        /// </summary>
        private BaitInfo RegisterBait(List<BaitInfo> baits, byte id) {
            var d = TempestDefinitions.Get(id); var bait = UnityEngine.Object.Instantiate(baits.First(b => b));
            // The object name is set to the definition Id, which BaitDefinition later uses to map
            // a bait back to its definition.
            bait.name = d.Id; FaunaPack.Write(bait, "_name", d.English); FaunaPack.Write(bait, "_description", d.HintEn); FaunaPack.Write(bait, "_mesh", Templates[id].Mesh); FaunaPack.Write(bait, "_meshForNpc", Templates[id].Mesh);
            // Catch time is 5 to 9 seconds and the hook point sits at the bait origin for every
            // island bait.
            FaunaPack.Write(bait, "_cost", TempestFishingRules.BaitCost(id)); FaunaPack.Write(bait, "_lostOnBaitChance", JaltanixBaitRules.LostChance(id)); FaunaPack.Write(bait, "_requireReelingToCatch", TempestFishingRules.RequiresReeling(id)); FaunaPack.Write(bait, "_catchTimeMinMax", new Vector2(5, 9)); FaunaPack.Write(bait, "_hookPoint", Vector3.zero);
            var weights = new List<ItemInfoWeight>();
            // Every allowed catch weighs 1, except that the rare bait weighs IDs 155 to 159 at 3:
            // with one such ID and one other allowed, the odds are 3 to 1.
            foreach (var f in fishables.Where(f => TempestFishingRules.CatchAllowed(id, f.Key))) { var w = new ItemInfoWeight(); FaunaPack.Write(w, "fishable", f.Value); FaunaPack.Write(w, "_weight", id == TempestDefinitions.RareBait && f.Key >= 155 && f.Key <= 159 ? 3f : 1f); weights.Add(w); }
            FaunaPack.Write(bait, "_itemWeights", weights); baits.Add(bait); return bait;
        }
        /// <summary>
        /// Copies a native donor so its native components are kept, hides the donor's own
        /// renderers, animators and colliders, and adds the authored model with new colliders.
        /// </summary>
        private Item Build(TempestDefinition d) {
            // Donor choice, first match wins: zero-Hp items use a trophy, encounters use Goblin
            // Shark, ID 153 uses Eel, hostile IDs use Gar, everything else uses Mackerel.
            var donorPath = d.Hp == 0 ? "Items/Trophies/Pufferfish Fin" : TempestDefinitions.Encounter(d.ItemId) ? "Items/Creatures/Bosses/Goblin Shark" : d.ItemId == 153 ? "Items/Creatures/Eel" : TempestDefinitions.Hostile(d.ItemId) ? "Items/Creatures/Gar" : "Items/Creatures/Mackerel";
            var donor = Resources.Load<GameObject>(donorPath);
            if (!donor) throw new InvalidOperationException("Missing donor " + donorPath);
            // This local root is the item object; this.root is the hidden holder it is parented
            // under.
            var root = UnityEngine.Object.Instantiate(donor, this.root.transform, false); root.name = d.Id; root.transform.localScale = Vector3.one;
            var item = root.GetComponent<Item>(); item.SetID(d.ItemId);
            foreach (var r in root.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var a in root.GetComponentsInChildren<Animator>(true)) a.enabled = false;
            foreach (var c in root.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            // Model source, first match wins: magnet bait, Dragon rework bundle, summoning
            // visuals, salvage visuals, then "Creature" plus the ID from the island bundle.
            var source = d.ItemId == TempestDefinitions.MagnetBait ? JaltanixMagnetVisuals.Prefab() : d.ItemId == TempestDefinitions.Dragon ? dragonAssets.LoadAsset<GameObject>("Assets/TORTENEX_DLC_JALTANIX/StormDragonRework/Creature164.prefab") : JaltanixSummoningVisuals.Contains(d.ItemId) ? JaltanixSummoningVisuals.Prefab(d.ItemId) : JaltanixSalvageVisuals.Contains(d.ItemId) ? JaltanixSalvageVisuals.Prefab(d.ItemId) : Visual("Creature" + d.ItemId);
            var mesh = d.ItemId == TempestDefinitions.MagnetBait ? JaltanixMagnetVisuals.Icon() : d.ItemId == TempestDefinitions.Dragon ? dragonAssets.LoadAsset<Mesh>("Assets/TORTENEX_DLC_JALTANIX/StormDragonRework/Icon164.asset") : JaltanixSummoningVisuals.Contains(d.ItemId) ? JaltanixSummoningVisuals.Icon(d.ItemId) : JaltanixSalvageVisuals.Contains(d.ItemId) ? JaltanixSalvageVisuals.Icon(d.ItemId) : assets.LoadAsset<Mesh>("Assets/TORTENEX_DLC_JALTANIX/Island9/Icon" + d.ItemId + ".asset");
            // A missing model or icon stops the whole registration instead of leaving an invisible
            // item.
            if (!source || !mesh) throw new InvalidOperationException("Missing authored model " + d.ItemId);
            var visual = UnityEngine.Object.Instantiate(source, root.transform, false); visual.name = "TempestVisual";
            // Points the item's renderer list at the authored model only and empties the skin
            // list, so native tinting never touches the hidden donor meshes.
            FaunaPack.Write(item, "_renderers", new List<Renderer>(visual.GetComponentsInChildren<Renderer>(true))); FaunaPack.Write(item, "_skinRenderers", new List<Renderer>());
            // Zero worth also hides the item from the money NPC; creatures weigh 1 and other items
            // 0.5.
            FaunaPack.Write(item, "_mesh", mesh); FaunaPack.Write(item, "_worth", d.Worth); FaunaPack.Write(item, "_cost", 0); FaunaPack.Write(item, "_ignoredByMoneyNPC", d.Worth == 0); FaunaPack.Write(item, "_weight", d.Hp > 0 ? 1f : 0.5f); FaunaPack.Write(item, "<IsQuestItem>k__BackingField", false);
            FaunaPack.Write(item, "_ignoredBySeagulls", true); FaunaPack.Write(item, "_sinks", false); FaunaPack.Write(item, "_canPickUp", true); FaunaPack.Write(item, "_heldPos", new Vector3(.2f,-.3f,-1.6f)); FaunaPack.Write(item, "_inventoryMeshScale", .25f);
            var hits = new List<Collider>();
            // The solid part is the first mesh named CoreHull or Hull_Chest, otherwise the first
            // mesh found anywhere in the model.
            var core = visual.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "CoreHull" || f.name == "Hull_Chest") ?? visual.GetComponentInChildren<MeshFilter>(true);
            // Creatures get convex mesh colliders on named body parts, where only the core is
            // solid and the rest are triggers; non-creatures get one box sized from the icon mesh
            // bounds instead.
            if (d.Hp > 0) foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true).Where(f => f == core || f.name.StartsWith("Hull_", StringComparison.Ordinal) || f.name == "Broad swept ray wing" || f.name == "Storm wing membrane" || f.name == "Serrated rostrum" || f.name == "Body segment" || f.name == "Eel jaw" || f.name == "Open lower jaw")) {
                var hit = new GameObject("Tempest hit"); hit.transform.SetParent(filter.transform, false); hit.layer = LayerMask.NameToLayer("ItemPart"); hit.tag = "Item";
                var hitCollider = hit.AddComponent<MeshCollider>(); hitCollider.sharedMesh = filter.sharedMesh; hitCollider.convex = true; hitCollider.isTrigger = filter != core; hits.Add(hitCollider);
            }
            else { var solid = new GameObject("Tempest solid"); solid.transform.SetParent(root.transform, false); solid.layer = LayerMask.NameToLayer("ItemPart"); solid.tag = "Item"; var box = solid.AddComponent<BoxCollider>(); box.center = mesh.bounds.center; box.size = mesh.bounds.size; hits.Add(box); }
            var pickup = new GameObject("Tempest pickup"); pickup.layer = root.layer; pickup.tag = "Item";
            Collider pickCollider;
            if (d.Hp > 0) {
                pickup.transform.SetParent(core.transform, false);
                var pickMesh = pickup.AddComponent<MeshCollider>(); pickMesh.sharedMesh = core.sharedMesh; pickMesh.convex = true; pickCollider = pickMesh;
            }
            else {
                pickup.transform.SetParent(root.transform, false);
                // Adds 0.15 to each axis: icon bounds of (1, 0.4, 0.2) give a pickup box of (1.15,
                // 0.55, 0.35), slightly larger than the solid box.
                var pickBox = pickup.AddComponent<BoxCollider>(); pickBox.center = mesh.bounds.center; pickBox.size = mesh.bounds.size + Vector3.one * 0.15f; pickCollider = pickBox;
            }
            // The pickup volume is always a trigger, so it is used for interaction and never
            // blocks physics.
            pickCollider.isTrigger = true;
            FaunaPack.Write(item, "_worldColliders", hits.ToArray()); FaunaPack.Write(item, "_pickUpCollider", pickCollider);
            var creature = item as Creature;
            if (creature) {
                // HP comes straight from the definition with no boss multiplier, and the boss
                // timer is 1800 seconds.
                FaunaPack.Write(creature, "_maxHp", d.Hp); FaunaPack.Write(creature, "_skipRandomizedWeight", true); FaunaPack.Write(creature, "_bossHpMultiplier", 0f); FaunaPack.Write(creature, "_bossTimeInSeconds", 1800f);
                // Only the Dragon counts as the fishing quest boss; encounter IDs are encounter
                // bosses and all others are not bosses.
                FaunaPack.Write(creature, "_bossType", d.ItemId == TempestDefinitions.Dragon ? BossType.FishingQuest : TempestDefinitions.Encounter(d.ItemId) ? BossType.Encounter : BossType.None); FaunaPack.Write(creature, "_excludeFromJournal", false); FaunaPack.Write(creature, "_ignoreDeathByWater", true);
                FaunaPack.Write(creature, "_dripMesh", mesh);
                // Empty child objects fill both shiny fields, so native shiny toggling has objects
                // to switch.
                foreach (var field in new[] { "_enableOnShiny", "_disableOnShiny" }) { var shiny = new GameObject("Native shiny state"); shiny.transform.SetParent(root.transform, false); FaunaPack.Write(creature, field, shiny); }
                FaunaBossPhysics.Configure(item);
                // Contact damage is written only for donors that are AttackingFish, meaning the
                // Eel, Gar and Goblin Shark copies.
                if (creature is AttackingFish) FaunaPack.Write(creature, "_onHitDamage", d.Damage);
                // Every creature gets the actor and corpse behaviours; loot and the brain types
                // below are added per ID.
                root.AddComponent<TempestActor>(); root.AddComponent<TempestCorpse>();
                if (d.ItemId == TempestDefinitions.Dragon) root.AddComponent<TempestLoot>();
                if (d.ItemId == TempestDefinitions.Ray) root.AddComponent<TempestRayBrain>();
                else if (d.ItemId == TempestDefinitions.Saw) root.AddComponent<TempestSawBrain>();
                else if (d.ItemId == TempestDefinitions.Eel) root.AddComponent<TempestEelBrain>();
                else if (d.ItemId == TempestDefinitions.Crownmaw) root.AddComponent<TempestCrownBrain>();
                // Scales the donor's jump force by Reel: a donor value of 10 with Reel 1.5 becomes
                // 15.
                if (TempestDefinitions.Ordinary(d.ItemId)) FaunaPack.Write(creature, "_jumpForce", FaunaPack.Read<float>(creature, "_jumpForce") * d.Reel);
            }
            else if (TempestDefinitions.Fragment(d.ItemId)) root.AddComponent<TempestFragment>();
            // Throws if the template's NetworkBehaviour types differ in type or order from the
            // donor's, so any added component that is a NetworkBehaviour stops registration.
            if (!donor.GetComponentsInChildren<NetworkBehaviour>(true).Select(b=>b.GetType()).SequenceEqual(root.GetComponentsInChildren<NetworkBehaviour>(true).Select(b=>b.GetType())))
                throw new InvalidOperationException("Native network layout changed " + d.Id);
            return item;
        }
        /// <summary>
        /// Keeps retrying registration, then works only while networking runs, at most every half
        /// second.
        /// </summary>
        internal void Tick() {
            TryRegister(); if (!Ready || !Net || (!Net.IsClientStarted && !Net.IsServerStarted) || Time.unscaledTime < scan) return; scan = Time.unscaledTime + .5f;
            TempestMap.RefreshAccess();
            // The root is found again after a scene unload destroys it, and the markers and island
            // components are rebuilt on the new root.
            if (!Island) {
                var scene = SceneManager.GetSceneByName(TempestDefinitions.Scene);
                if (!scene.IsValid() || !scene.isLoaded) return;
                Island = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "IslandHolder")?.transform;
                if (!Island) return;
                Markers.Clear();
                // A repeated marker name after the prefix is removed throws in Dictionary.Add.
                foreach (var marker in Island.GetComponentsInChildren<Transform>(true)) if (marker.name.StartsWith("F9_", StringComparison.Ordinal)) Markers.Add(marker.name.Substring(3), marker);
                TempestServices.Bind();
                Island.gameObject.AddComponent<TempestWorld>(); Island.gameObject.AddComponent<TempestMusic>(); Island.gameObject.AddComponent<TempestFacilities>();
                Island.gameObject.AddComponent<JaltanixBossHud>().Configure(JaltanixBossHudTheme.Tempest);
            }
            // Shop binding is repeated on every pass while the island is the current scene.
            if (CurrentScene) LuminousShops.BindTempestMarket();
            // Server only: a successful claim for a valid player commits progression and sends
            // that player a workbench update.
            if (CurrentScene && Net.IsServerStarted) foreach (var p in PlayerManager.Players.Where(p => TempestServices.Valid(p))) if (TempestState.Claim(p)) { RustwaterProgression.Commit(); LuminousWorkbench.Send(p, ""); }
        }
        internal Item Spawn(byte id, Vector3 at) { return LuminousPack.Instance.Spawn(id, at); }
        internal Item Grant(Player p, byte id) { return LuminousPack.Instance.Grant(p, id); }
        /// <summary>
        /// Prefix: replaces the name only for IDs that have a definition; native items keep their
        /// own name.
        /// </summary>
        private static bool Name(Item __instance, ref string __result) { var d = TempestDefinitions.Get(__instance.ID); if (d == null) return true; __result = d.Name; return false; }
        /// <summary>
        /// Definitions with zero HP fall through to the native maximum.
        /// </summary>
        private static bool Hp(Creature __instance, ref int __result) { var d = TempestDefinitions.Get(__instance.ID); if (d == null || d.Hp == 0) return true; __result = d.Hp; return false; }
        /// <summary>
        /// Skips native movement whenever the actor is free.
        /// </summary>
        private static bool NativeMove(Fish __instance) { return !TempestActor.Free(__instance); }
        private static bool NativeDamp(Item __instance) { return !TempestActor.Free(__instance as Creature); }
        /// <summary>
        /// A free creature reports no float points, so native buoyancy does not act on it.
        /// </summary>
        private static bool NativeFloat(Item __instance, ref FloatInfo[] __result) { if (!TempestActor.Free(__instance as Creature)) return true; __result = new FloatInfo[0]; return false; }
        /// <summary>
        /// Reports that no rescue happened and skips native rescue for free creatures.
        /// </summary>
        private static bool NativeRescue(Item item, ref bool __result) { if (!item || !TempestActor.Free(item as Creature)) return true; __result = false; return false; }
        /// <summary>
        /// Postfix that fires only on the server when HP crosses from positive to zero or below: 5
        /// to 0 triggers it, 0 to -3 does not.
        /// </summary>
        private static void Health(Creature __instance, int prev, int next, bool asServer) { if (asServer && prev > 0 && next <= 0 && TempestDefinitions.Creature(__instance.ID)) __instance.GetComponent<TempestActor>()?.Death(); }
        /// <summary>
        /// Prefix, so Restored runs before the native save load for island creatures.
        /// </summary>
        private static void LoadCorpse(Creature __instance) { if (TempestDefinitions.Creature(__instance.ID)) __instance.GetComponent<TempestActor>()?.Restored(); }
        /// <summary>
        /// Positional arguments: __0 is the creature, __2 the damage passed by reference, and __3
        /// the hit point. Positive damage to an island creature is replaced by its actor's result.
        /// </summary>
        private static void Hit(Creature __0, ref int __2, Vector3 __3) { if (__0 && __2 > 0 && TempestDefinitions.Creature(__0.ID)) { var actor = __0.GetComponent<TempestActor>(); if (actor) __2 = actor.Incoming(__2, __3); } }
        /// <summary>
        /// Refuses to save items that TempestLoot rejects and island creatures that are still
        /// alive; otherwise the native rule decides.
        /// </summary>
        private static bool SaveWorld(Item item, ref bool __result) { if (!item) return true; if (!TempestLoot.CanSave(item) || (TempestDefinitions.Creature(item.ID) && item.Creature && item.Creature._hp.Value > 0)) { __result = false; return false; } return true; }
        /// <summary>
        /// Matches by reference against the four registered baits, then by the object name
        /// RegisterBait set to the definition Id.
        /// </summary>
        private static TempestDefinition BaitDefinition(BaitInfo bait) {
            if (Instance == null || !Instance.Baits.Contains(bait)) return null;
            return TempestDefinitions.All.FirstOrDefault(d => d.Id == bait.name);
        }
        private static bool BaitName(BaitInfo __instance, ref UnityEngine.Localization.LocalizedString __result) {
            var d=BaitDefinition(__instance); if(d==null) return true; __result=JaltanixLocalization.Name(d.Id,d.Russian,d.English); return false;
        }
        private static bool BaitDescription(BaitInfo __instance, ref string __result) {
            var d=BaitDefinition(__instance); if(d==null) return true; __result=d.Hint; return false;
        }
        /// <summary>
        /// Sorts the bait's weight list by reference identity: the magnet catches anywhere, the
        /// summoning bait never yields a fish, common and rare baits catch only on the island, and
        /// other baits switch to island rules only there.
        /// </summary>
        private static bool Choose(Vector3 position, List<ItemInfoWeight> weights, ref Fishable __result) {
            var pack = Instance;
            if (pack == null || !pack.Ready) return true;
            if (weights == pack.MagnetBait.ItemWeights) {
                __result = null;
                // Clients get no catch from the magnet; only the server rolls.
                if (!pack.Net.IsServerStarted) return false;
                bool tempest = pack.OnIsland(position); LuminousFishingZone luminousZone = LuminousFishingZone.Coast;
                // Island9 zones are mapped onto Island8 zone names: Deep becomes Abyss, Keep
                // becomes Research, and every other zone becomes Coast.
                if (tempest) { var magnetPoint = pack.Island.InverseTransformPoint(position); var magnetZone = TempestFishingRules.Zone(magnetPoint.x, magnetPoint.z); luminousZone = magnetZone == TempestZone.Deep ? LuminousFishingZone.Abyss : magnetZone == TempestZone.Keep ? LuminousFishingZone.Research : LuminousFishingZone.Coast; }
                else if (LuminousPack.Instance.OnIsland(position)) { var luminousLocal=LuminousPack.Instance.Island.InverseTransformPoint(position); luminousZone=LuminousSalvageRules.Zone(luminousLocal.x,luminousLocal.z); }
                // Rolls 0 to 99; Random.Range with int bounds excludes the upper value.
                __result = pack.fishables[TempestFishingRules.MagnetCatch(tempest, luminousZone, UnityEngine.Random.Range(0, 100))];
                return false;
            }
            // The summoning bait never yields a regular catch; its guardians are spawned in
            // Fishing.
            if (weights == pack.Bait.ItemWeights) { __result = null; return false; }
            if (!pack.OnIsland(position)) {
                if (weights == pack.CommonBait.ItemWeights || weights == pack.RareBait.ItemWeights) { __result = null; return false; }
                return true;
            }
            // On the island, clients defer to native code; only the server rolls island catches.
            if (!pack.Net.IsServerStarted) return true;
            // Zone comes from island-local X and Z, and the three rolls cover 0 to 9999, 0 to 99
            // and 0 to 999999.
            var local = pack.Island.InverseTransformPoint(position); byte id = TempestFishingRules.Select(TempestFishingRules.Zone(local.x, local.z), weights == pack.RareBait.ItemWeights, UnityEngine.Random.Range(0, 10000), UnityEngine.Random.Range(0, 100), UnityEngine.Random.Range(0, 1000000)); __result = pack.fishables[id]; return false;
        }
        /// <summary>
        /// Takes over hook checks for the four island baits anywhere and for any bait inside the
        /// island square; other cases run natively, and clients always skip native logic here.
        /// </summary>
        private static bool Fishing(CreatureManager __instance, Bait bait) {
            var pack = Instance; if (pack == null || !pack.Ready || !bait) return true;
            bool summoning = bait.Info == pack.Bait, magnet=bait.Info==pack.MagnetBait;
            // The special baits are summoning, common and rare; the magnet is left out so it still
            // works off the island.
            bool special = !magnet && pack.Baits.Contains(bait.Info);
            if (!special && !magnet && !pack.OnIsland(bait.transform.position)) return true;
            if (!pack.Net.IsServerStarted || !bait.Info || !bait.FishingRod || !bait.FishingRod.Holder) return false;
            var p = bait.FishingRod.Holder; int idx = GameInfo.GetIndexOfBait(bait.Info);
            // Skips unless the bait is selected and owned, has nothing hooked, sits at least 0.4
            // below the surface, has been under water for its catch time, and the rod was equipped
            // 0.25 seconds ago.
            if (idx < 1 || idx >= GameInfo.AllBaits.Count || p.Inventory.CurBait != idx || p.Inventory._ownedBaits.Count < idx || p.Inventory._ownedBaits[idx - 1] < 1 || bait.ServerItemOnBait ||
                bait.transform.position.y >= WaterManager.WaterHeight - 0.4f || bait.TimeUnderWater < bait.RandomizedCatchTime ||
                Time.time - bait.FishingRod.TimeOfEquip < 0.25f) return false;
            if (special && !pack.OnIsland(bait.transform.position)) {
                // Stores the surface height on a marker component and reports a message only when
                // it changes, so a bait left in the water does not repeat the warning every frame;
                // the bait is not used up.
                var mark = bait.GetComponent<JaltanixBossBaitAttempt>(); if (!mark) mark = bait.gameObject.AddComponent<JaltanixBossBaitAttempt>(); mark.Surface = WaterManager.WaterHeight - .4f;
                string message = TempestServices.T("Штормовые наживки работают в водах острова 9. Наживка сохранена.", "Storm baits require Island9 waters. Bait preserved.");
                if (mark.Reason != message) { mark.Reason = message; RustwaterServices.Feedback(p, message); }
                return false;
            }
            if (summoning) {
                // Spawned is set once per bait object, so a bait that is still in the water cannot
                // summon a second guardian.
                var mark = bait.GetComponent<JaltanixBossBaitAttempt>(); if (!mark) mark = bait.gameObject.AddComponent<JaltanixBossBaitAttempt>(); mark.Surface = WaterManager.WaterHeight - .4f; if (mark.Spawned) return false;
                // The guardian is picked from the zone of the bait's island-local position, with
                // the origin used when no island root is present.
                string reason; var world = pack.Island ? pack.Island.GetComponent<TempestWorld>() : null; Vector3 local = pack.Island ? pack.Island.InverseTransformPoint(bait.transform.position) : Vector3.zero; byte guardian = TempestFishingRules.Guardian(TempestFishingRules.Zone(local.x, local.z));
                if (!pack.OnIsland(bait.transform.position) || !world) reason = TempestServices.T("Эта наживка работает только на острове 9.", "This bait requires Island9.");
                else if (world.TryBaitGuardian(p, guardian, bait.transform.position, out reason)) { mark.Spawned = true; p.Inventory.ServerOnBaitUsed(); bait.ResetTimeUnderWater(); return false; }
                if (mark.Reason != reason) { mark.Reason = reason; RustwaterServices.Feedback(p, reason); }
                return false;
            }
            // Restarts the timer, then calls Choose directly with this bait's list and hooks the
            // result through the private HookItem method only when a spawnable item comes back.
            bait.ResetTimeUnderWater(); Fishable item = null; Choose(bait.transform.position, bait.Info.ItemWeights, ref item); if (item && item.ItemToSpawn) AccessTools.Method(typeof(CreatureManager), "HookItem").Invoke(__instance, new object[] { item.ItemToSpawn, bait });
            return false;
        }
        /// <summary>
        /// Shuts down helpers first, removes every patch under this Harmony ID, destroys the
        /// templates, unloads bundles without unloading assets already in use, then clears
        /// Instance.
        /// </summary>
        public void Dispose() {
            TempestMusic.Shutdown(); TempestServices.Shutdown(); TempestActor.Shutdown(); if (patch != null) patch.UnpatchSelf();
            if (root) UnityEngine.Object.Destroy(root); if (assets) assets.Unload(false); if (dragonAssets) dragonAssets.Unload(false); Instance = null;
        }
    }
}
