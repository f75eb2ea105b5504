/*
 * Adds custom fish, creatures, bait and items to a Unity game by cloning native resource prefabs
 * into inactive templates. It then registers those templates in the game's private item, creature
 * and bait tables and in a FishNet prefab collection, and installs Harmony hooks that route native
 * fishing, bird, shark, naming and physics logic to this content. Start installs the hooks.
 * Registration is retried from Update and from the GameInfo.Awake postfix, and its network part
 * must finish before the NetworkManager starts a server or client. Once ready, Update runs a
 * server-side tick that turns picked-up bait tokens into bait charges, handles shark and shrimp
 * deaths and despawns, and schedules Razorgull arrivals. Static hooks reach the running module
 * through Instance. Any registration failure sets _failed and RemoveTemplates rolls the tables
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Core;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    /// <summary>
    /// The hooks are static and find this object through Instance, which Start sets and Dispose
    /// clears only if it still points here.
    /// </summary>
    internal sealed class FaunaPack : ICoreModule, IDisposable
    {
        public string Id { get { return "jaltanix.rustwater_fauna"; } }
        /// <summary>
        /// FishNet SinglePrefabObjects collection ID for the templates. TryRegister refuses to run
        /// if a collection with this ID already exists.
        /// </summary>
        private const ushort CollectionId = 61407;
        internal static FaunaPack Instance;
        private readonly ContentCatalog _catalog;
        /// <summary>
        /// Inactive template clones keyed by item ID. They are the Instantiate sources for Spawn
        /// and GiveChart, and the objects added to the prefab collection and the game's item
        /// tables.
        /// </summary>
        private readonly Dictionary<byte, Item> _templates = new Dictionary<byte, Item>();
        /// <summary>
        /// Fishable wrappers exist only for IDs below 228 and for 232 and 234, the only items a
        /// bait weight list can point at.
        /// </summary>
        private readonly Dictionary<byte, Fishable> _fishables = new Dictionary<byte, Fishable>();
        /// <summary>
        /// Order is significant: index 0, 1, 2 hold the baits for items 228, 229, 230 and index 3
        /// holds 235. SelectFish and the Update token code rely on this index mapping.
        /// </summary>
        private readonly List<BaitInfo> _baits = new List<BaitInfo>();
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Live tagged instances, kept by Track and Untrack. Update, HasActiveShark, TryStartShrimp
        /// and MusicEncounter scan this set instead of searching the scene.
        /// </summary>
        private readonly HashSet<JaltanixFaunaTag> _live = new HashSet<JaltanixFaunaTag>();
        /// <summary>
        /// Children of the island's FutureContentMarkers object, keyed by name and read by Marker.
        /// </summary>
        private readonly Dictionary<string, Transform> _markers = new Dictionary<string, Transform>();
        private GameObject _root; private Transform _island;
        private NetworkManager _manager; private PrefabObjects _prefabs;
        private AssetBundle _assets; private Material _material;
        private GameObject _sharkVisual; private AudioClip _sawSound;
        private CoreLog _log; private Harmony _harmony;
        /// <summary>
        /// _wasServer lets Update clear server-only state once when the server stops.
        /// _contentRegistered marks the end of the pre-connect phase of TryRegister.
        /// </summary>
        private bool _ready, _failed, _wasServer, _contentRegistered;
        /// <summary>
        /// _nextRegister uses real time, _nextScan unscaled time, and _nextTick and _birdAt game
        /// time. A _birdAt of 0 means no Razorgull arrival is scheduled.
        /// </summary>
        private float _nextRegister, _nextScan, _nextTick, _birdAt;
        private Creature _shark; private SharkSawMusic _music;
        private Creature _shrimp;
        private Bird _bird; private Fishable _fallback;
        /// <summary>
        /// Reverse map from the cloned BaitInfo to its item ID. The bait visual, predator, name and
        /// description hooks use it to recognise this pack's baits.
        /// </summary>
        private readonly Dictionary<BaitInfo, byte> _baitIds = new Dictionary<BaitInfo, byte>();
        internal FaunaPack(ContentCatalog catalog, ConfigFile config) { _catalog = catalog; }

        /// <summary>
        /// Reads a named instance field by the object's runtime type. There is no null check, so a
        /// missing field fails at GetValue.
        /// </summary>
        internal static T Read<T>(object obj, string name)
        {
            return (T)AccessTools.Field(obj.GetType(), name).GetValue(obj);
        }
        /// <summary>
        /// Throws MissingFieldException when a native field is not found, so a renamed field aborts
        /// registration through TryRegister's catch instead of being skipped.
        /// </summary>
        internal static void Write(object obj, string name, object value)
        {
            FieldInfo field = AccessTools.Field(obj.GetType(), name);
            if (field == null) throw new MissingFieldException(obj.GetType().Name, name);
            field.SetValue(obj, value);
        }
        /// <summary>
        /// Reads a private static dictionary of GameInfo by name. It is used here with "_allItems"
        /// and "_idToSpawnable".
        /// </summary>
        private static Dictionary<byte, Item> Items(string name)
        {
            return (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), name).GetValue(null);
        }
        private static Dictionary<string, Item> Names()
        {
            return (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
        }
        private static List<BaitInfo> Baits()
        {
            return (List<BaitInfo>)AccessTools.Field(typeof(GameInfo), "_allBaits").GetValue(null);
        }
        /// <summary>
        /// Hook names refer to static methods of FaunaPack. A missing target method throws before
        /// Harmony is called, so Start stops at the first unresolved target.
        /// </summary>
        private void Patch(Type t, string name, string pre = null, string post = null)
        {
            MethodInfo method = AccessTools.Method(t, name);
            if (method == null) throw new MissingMethodException(t.Name, name);
            _harmony.Patch(method,
                pre == null ? null : new HarmonyMethod(typeof(FaunaPack), pre),
                post == null ? null : new HarmonyMethod(typeof(FaunaPack), post));
        }
        /// <summary>
        /// Only installs hooks and starts helper systems. Content is registered later by
        /// TryRegister, once GameInfo and the NetworkManager exist.
        /// </summary>
        public void Start(CoreLog log)
        {
            Instance = this; _log = log;
            FaunaNames.Refresh();
            _harmony = new Harmony("jaltanix.tortenex.dlc.fauna");
            Progression.RustwaterProgression.Start();
            JaltanixFinalPolish.Install(_harmony);
            // Postfix only: the native rod change runs first, and ShrimpRodReleased then reacts to
            // a shrimp leaving a rod.
            Patch(typeof(Item), "OnAttachedRodChange", null, "ShrimpRodReleased");
            RustwaterBossEconomy.Install(_harmony);
            // The GameInfo.Awake postfix gives registration an early chance as soon as native
            // tables exist, in addition to the retries from Update.
            Patch(typeof(GameInfo), "Awake", null, "AfterGameInfo");
            Patch(typeof(Item), "GetName", "ItemName");
            Patch(typeof(BaitInfo), "get_NameLocalized", "BaitName");
            Patch(typeof(BaitInfo), "get_Description", "BaitDescription");
            Patch(typeof(Bait), "SetBaitInfo", null, "BaitVisual");
            // Patched on both Creature and AttackingFish so creatures of either class get drip
            // applied when the server starts them.
            Patch(typeof(Creature), "OnStartServer", "SuperCreatureSpawn");
            Patch(typeof(AttackingFish), "OnStartServer", "SuperCreatureSpawn");
            Patch(typeof(CreatureManager), "GetRandomItem", "SelectFish");
            Patch(typeof(CreatureManager), "FindFishForBait", "CheckPredator");
            Patch(typeof(BirdManager), "SimulateBird", "SimulateBird");
            Patch(typeof(AttackingFish), "AttackTarget", "AuthorizeSharkAttack");
            // The four movement hooks share one prefix that blocks native Fish and AttackingFish
            // movement for IDs 232 and 234.
            Patch(typeof(AttackingFish), "UpdateMovement", "SharkMovement");
            Patch(typeof(AttackingFish), "InitializeMovement", "SharkMovement");
            Patch(typeof(Fish), "UpdateMovement", "SharkMovement");
            Patch(typeof(Fish), "InitializeMovement", "SharkMovement");
            Patch(typeof(Creature), "get_MaxHp", "SharkMaxHp");
            Patch(typeof(RigidbodySync), "StartSimulateLocal", "SharkSimulation");
            Patch(typeof(AttackingFish), "DamageOnCollision", "SharkDamage");
            Patch(typeof(DazedUtils), "TryMoveItemFromUnderLevel", "NativeRescue");
            Patch(typeof(Item), "get_FloatInfos", "SharkFloat");
            SharkSawProjectiles.Install(_harmony);
            _log.Info("JALTANIX fauna waiting for catalog; fixed item IDs 220..236, FishNet collection 61407.");
        }
        /// <summary>
        /// Harmony postfix on GameInfo.Awake. It does nothing before Start has set Instance.
        /// </summary>
        private static void AfterGameInfo()
        {
            if (Instance != null) Instance.TryRegister();
        }
        /// <summary>
        /// Acts only on the server, for item 234, when the rod goes from a rod to none while the
        /// item is server-initialized. The brain receives the holder of the previous rod.
        /// </summary>
        private static void ShrimpRodReleased(Item __instance, FishingRod prev, FishingRod next,
            bool asServer)
        {
            if (!asServer || __instance.ID != 234 || next || !prev || !__instance.IsServerInitialized)
                return;
            ColossalShrimpBrain brain = __instance.GetComponent<ColossalShrimpBrain>();
            if (brain) brain.ReleasedFromRod(prev.Holder);
        }
        /// <summary>
        /// Works in two phases. The first phase runs once and registers network prefabs and items;
        /// it must happen before networking starts. The second phase waits for native baits and
        /// builds the four custom baits. A throttled caller returns early until both phases are
        /// done.
        /// </summary>
        internal void TryRegister()
        {
            // Runs at most once per real-time second. For example, calls at 10.2 s and 10.7 s run
            // only the first, and the next attempt runs at or after 11.2 s.
            if (_ready || _failed || Time.realtimeSinceStartup < _nextRegister) return;
            _nextRegister = Time.realtimeSinceStartup + 1f;
            try
            {
                // Waits until native spawnable 10 is loaded and exactly one NetworkManager exists.
                // Returning here does not count as a failure.
                if (!GameInfo.GetSpawnable(10)
                    || NetworkManager.Instances.Count != 1) return;
                _manager = NetworkManager.Instances[0];
                if (!_contentRegistered)
                {
                    // After a server or client has started this throws, and the catch disables the
                    // module for the rest of the session.
                    if (_manager.IsServerStarted || _manager.IsClientStarted)
                        throw new InvalidOperationException("Fauna network content missed the pre-connect registration window; restart game.");
                    // Passing false looks up the collection without creating it. A non-null result
                    // means the ID is already taken.
                    if (_manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, false) != null)
                        throw new InvalidOperationException("Fauna prefab collection collision");
                    // Every definition's ID and name is checked against all three native tables
                    // before anything is added, so no table is partly filled when a clash is
                    // found.
                    foreach (var d in FaunaDefinition.All)
                        if (Items("_allItems").ContainsKey(d.ItemId) || Items("_idToSpawnable").ContainsKey(d.ItemId)
                            || Names().ContainsKey(d.Id)) throw new InvalidOperationException("Item ID collision: " + d.Id);
                    // Bait indices are bytes. For example, with 251 native baits, 251 + 4 = 255 is
                    // rejected.
                    if (GameInfo.AllBaits.Count + 4 >= 255)
                        throw new InvalidOperationException("Bait index space exhausted");
                    // The asset bundle is loaded from the directory of the plugin assembly.
                    string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                    _assets = AssetBundle.LoadFromFile(System.IO.Path.Combine(dir,
                        "tortenex_dlc_jaltanix_fauna.bundle"));
                    if (!_assets) throw new InvalidOperationException("Missing fauna material bundle");
                    _material = _assets.LoadAsset<Material>("Assets/TORTENEX_DLC_JALTANIX/Fauna/JALTANIXFauna.mat");
                    if (!_material) throw new InvalidOperationException("Missing fauna material");
                    _sharkVisual = _assets.LoadAsset<GameObject>("Assets/TORTENEX_DLC_JALTANIX/Fauna/SharkSaw.prefab");
                    _sawSound = _assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Fauna/jaltanix_sharksaw_saw.wav");
                    if (!_sharkVisual || !_sawSound)
                        throw new InvalidOperationException("Missing SharkSaw model/audio");
                    // Templates are parented under an inactive root so the clones stay inactive.
                    // DontDestroyOnLoad keeps them alive across scene changes.
                    _root = new GameObject("JALTANIX fauna templates (inactive)");
                    _root.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                    // All templates are built before the prefab collection is created. A Build
                    // exception therefore leaves no collection behind, and the catch still removes
                    // any partial templates.
                    foreach (var d in FaunaDefinition.All) _templates.Add(d.ItemId, Build(d));
                    // Passing true creates the collection. Objects are added in
                    // FaunaDefinition.All order, which decides their slot in it.
                    _prefabs = _manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
                    foreach (var d in FaunaDefinition.All)
                    {
                        Item t = _templates[d.ItemId];
                        _prefabs.AddObject(t.GetComponent<NetworkObject>(), true, true);
                        Items("_allItems").Add(d.ItemId, t);
                        Items("_idToSpawnable").Add(d.ItemId, t);
                        Names().Add(d.Id, t);
                        _catalog.Register(d);
                        Creature creature = t.GetComponent<Creature>();
                        if (creature)
                        {
                            // Adds the creature only if no entry with the same ID exists. The
                            // journal list is rebuilt again below.
                            var all = (List<Creature>)AccessTools.Field(
                                typeof(GameInfo), "_allCreatures").GetValue(null);
                            if (!all.Any(c => c.ID == d.ItemId)) all.Add(creature);
                        }
                        if (d.SuperCreature) Debug.Log("[JALTANIX fish] super creature registered: id=" + d.ItemId + " name=" + d.English);
                        // These IDs get Fishable wrappers. The bait weight lists built in the
                        // second phase refer only to them.
                        if (d.ItemId < 228 || d.ItemId == 232 || d.ItemId == 234)
                        {
                            Fishable f = ScriptableObject.CreateInstance<Fishable>();
                            f.name = d.Id; Write(f, "_itemToSpawn", t);
                            _fishables.Add(d.ItemId, f);
                        }
                    }
                    var creatures = (List<Creature>)AccessTools.Field(
                        typeof(GameInfo), "_allCreatures").GetValue(null);
                    // Sorts non-boss creatures first, because false orders before true, then
                    // orders by DefaultWorth. Creatures with ExcludeFromJournal set are left out.
                    var jaltanixCreatures = _templates.Values.Select(t => t.GetComponent<Creature>())
                        .Where(c => c && !c.ExcludeFromJournal).OrderBy(c => c.BossType != BossType.None)
                        .ThenBy(c => c.DefaultWorth).ToArray();
                    // Re-running pre-connect registration after a Unity connection restart
                    // must replace the same catalogue entry rather than appending a duplicate.
                    creatures.RemoveAll(c => c && jaltanixCreatures.Any(f => f.ID == c.ID));
                    creatures.AddRange(jaltanixCreatures);
                    // Marks phase one done, so later calls skip straight to waiting for native
                    // baits.
                    _contentRegistered = true;
                    _log.Info("Stage04B network content registered before connect; waiting for initialized vanilla bait.");
                }
                // Phase two: the first non-null native BaitInfo is the clone source for all four
                // custom baits.
                if (GameInfo.AllBaits.Count < 1) return;
                BaitInfo native = GameInfo.AllBaits.FirstOrDefault(b => b);
                if (!native) return;
                // The fallback is the first native Fishable, in bait order, whose spawned item is
                // a non-boss creature. If none is found, item 220 is used.
                _fallback = null;
                foreach (BaitInfo b in GameInfo.AllBaits)
                    if (b != null && b.ItemWeights != null)
                    {
                        foreach (ItemInfoWeight w in b.ItemWeights)
                            if (w != null && w.Fishable && w.Fishable.ItemToSpawn
                                && w.Fishable.ItemToSpawn.Creature
                                && w.Fishable.ItemToSpawn.Creature.BossType == BossType.None)
                            { _fallback = w.Fishable; break; }
                        if (_fallback) break;
                    }
                if (!_fallback) _fallback = _fishables[220];
                // i = 0, 1, 2 give items 228, 229, 230, and i = 3 gives 235, matching the _baits
                // index order.
                for (int i = 0; i < 4; i++)
                {
                    byte itemId = i == 3 ? (byte)235 : (byte)(228 + i);
                    FaunaDefinition d = FaunaDefinition.All.First(x => x.ItemId == itemId);
                    // Each bait is a copy of the native ScriptableObject, so fields not written
                    // below keep the native bait's values.
                    BaitInfo b = UnityEngine.Object.Instantiate(native);
                    b.name = d.Id;
                    Write(b, "_name", d.English);
                    Write(b, "_description", "Rustwater Cove salvage bait");
                    Write(b, "_mesh", _templates[itemId].Mesh);
                    Write(b, "_meshForNpc", _templates[itemId].Mesh);
                    Write(b, "_cost", JaltanixBaitRules.RustPrice(itemId));
                    Write(b, "_lostOnBaitChance", JaltanixBaitRules.LostChance(itemId));
                    Write(b, "_requireReelingToCatch", false);
                    Write(b, "_catchTimeMinMax", JaltanixBaitRules.RustCatchTime(itemId));
                    var weights = new List<ItemInfoWeight>();
                    foreach (KeyValuePair<byte, Fishable> k in _fishables)
                    {
                        // Baits 0 and 1 catch every fish below 228. Bait 2 lists only 232 and bait
                        // 3 only 234. Each entry has weight 1, although SelectFish replaces the
                        // roll for these baits.
                        bool use = i < 2 ? k.Key < 228 : k.Key == (i == 2 ? (byte)232 : (byte)234);
                        if (!use) continue;
                        ItemInfoWeight w = new ItemInfoWeight();
                        Write(w, "fishable", k.Value); Write(w, "_weight", 1f); weights.Add(w);
                    }
                    Write(b, "_itemWeights", weights);
                    // The bait is added to the game's list, and its index there is what
                    // GetIndexOfBait reports and what inventories store.
                    _baits.Add(b); _baitIds.Add(b, itemId); Baits().Add(b);
                    _log.Info("Bait " + b.name + " physical ID=" + itemId
                        + " native bait index=" + GameInfo.GetIndexOfBait(b));
                }
                _music = SharkSawMusic.Create(_assets);
                ColossalShrimpPresentation.Register(_manager);
                // From here Update's server tick and every hook that checks _ready start acting on
                // this content.
                _ready = true;
                _log.Info("JALTANIX registered 11 catalogue creatures, 4 baits, saw-chain and navigation chart; 17 native network prefabs, collection 61407 slots 0..16.");
            }
            catch (Exception e)
            {
                _failed = true; _log.Error("Stage04B registration disabled", e);
                RemoveTemplates();
            }
        }
        /// <summary>
        /// Clones a native resource prefab under the inactive root and reshapes it through private
        /// fields by ID range. Fish are IDs below 228, tokens are 228 to 231, 235 and 236, the
        /// Razorgull is 233, the shark is 232 and the shrimp is 234. It then checks that the
        /// network component layout still matches the source.
        /// </summary>
        private Item Build(FaunaDefinition d)
        {
            GameObject source = Resources.Load<GameObject>(d.Resource);
            if (!source) throw new InvalidOperationException("Missing resource " + d.Resource);
            GameObject go = UnityEngine.Object.Instantiate(source, _root.transform, false);
            go.name = d.Id;
            Item item = go.GetComponent<Item>();
            if (!item) throw new InvalidOperationException("Not an Item: " + d.Resource);
            // The tag component is added before the clone is copied by Spawn, so every spawned
            // instance carries its item ID.
            item.SetID(d.ItemId);
            go.AddComponent<JaltanixFaunaTag>().Id = d.ItemId;
            go.transform.localScale *= d.Size;

            // Each definition gets its own tinted copy of the shared material. Copies are kept in
            // _materials so RemoveTemplates can destroy them.
            Material m = new Material(_material);
            m.name = d.Id; m.SetColor("_Tint", d.Tint); _materials.Add(m);
            // Every non-particle renderer gets all of its material slots set to the tinted copy,
            // keeping the slot count.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) r.sharedMaterials = Enumerable.Repeat(m, r.sharedMaterials.Length).ToArray();

            if (d.ItemId < 228)
                FaunaVisuals.Fish(item, d.ItemId, m,
                    _assets.LoadAsset<Mesh>("Assets/TORTENEX_DLC_JALTANIX/Fauna/Fish" + d.ItemId + ".asset"));
            if (d.ItemId == 233)
                FaunaVisuals.Fish(item, d.ItemId, m,
                    _assets.LoadAsset<Mesh>("Assets/TORTENEX_DLC_JALTANIX/Fauna/Razorgull.asset"));
            // Token items: the bait pickups plus 231 and 236. They carry no worth and are ignored
            // by money NPCs. Item 235 costs nothing, and the others take their price from the bait
            // rules.
            if (d.ItemId >= 228 && d.ItemId <= 231 || d.ItemId == 235 || d.ItemId == 236)
            {
                FaunaVisuals.Token(item, d.ItemId, m);
                Write(item, "_cost", d.ItemId == 235 ? 0 : JaltanixBaitRules.RustPrice(d.ItemId));
                Write(item, "_worth", 0);
                Write(item, "_ignoredByMoneyNPC", true);
                Write(item, "_weight", 0.3f);
            }
            Creature creature = go.GetComponent<Creature>();
            if (creature)
            {
                // Creature HP comes from the definition. Items 232 and 234 get their effective
                // maximum from the SharkMaxHp hook instead.
                Write(creature, "_maxHp", d.Hp);
                // Native sharks are AttackingFish; this flag prevents native
                // water-damage coroutines from choosing the shark before saw code runs.
                Write(creature, "_ignoreDeathByWater", true);
                Write(creature, "_excludeFromJournal", false);
                // Only super creatures get a drip mesh, which SuperCreatureSpawn then activates on
                // server start.
                if (d.SuperCreature) Write(creature, "_dripMesh", item.Mesh);
                // The shrimp is a heavy boss with a 20 minute limit. Its worth and cost are set to
                // 560000.
                if (d.ItemId == 234)
                {
                    Write(creature, "_bossType", BossType.Heavy);
                    Write(creature, "_bossHpMultiplier", 0f);
                    Write(creature, "_bossTimeInSeconds", 20f * 60f);
                    Write(item, "_worth", 560000);
                    Write(item, "_cost", 560000);
                    Write(item, "_ignoredByMoneyNPC", false);
                    ColossalShrimpBrain.Configure(item,
                        _assets.LoadAsset<GameObject>(
                        "Assets/TORTENEX_DLC_JALTANIX/Fauna/ColossalShrimp.prefab"));
                }
                // Fish: worth is read from BaseWorth at index ID − 220, and HP restored grows by 5
                // per ID. For example, 223 restores 20 + 3 × 5 = 35.
                if (d.ItemId < 228)
                {
                    Write(item, "_ignoredByMoneyNPC", false);
                    Write(item, "_worth", FaunaDefinition.BaseWorth[d.ItemId - 220]);
                    Write(creature, "_hpToRestore", 20 + (d.ItemId - 220) * 5);
                    Write(creature, "_bossType", BossType.None);
                    Fish fish = go.GetComponent<Fish>();
                    if (!fish) throw new InvalidOperationException("Expected native Fish " + d.Id);
                    // A grounded native Fish must turn strongly enough to follow
                    // a horizontal target instead of stopping at a bow. The
                    // Super Fish override alone was too weak above land.
                    Write(fish, "_rotForce", Mathf.Max(2500f, Read<float>(fish, "_rotForce")) * d.Fight);
                    // For example, a native rotForce of 1800 with Fight 1.5 gives max(2500, 1800)
                    // × 1.5 = 3750. A motorTime of 0.05 becomes 0.1 × 1.4 = 0.14.
                    Write(fish, "_motorTime", Mathf.Max(0.1f, Read<float>(fish, "_motorTime")) * 1.4f);
                    Write(fish, "_minTime", 0.22f);
                    Write(fish, "_maxTime", 0.38f);
                    // Weight has a floor of 4 before it is scaled by Fight. For example, native
                    // 2.5 with Fight 1.5 gives 6.
                    Write(item, "_weight", Mathf.Max(4f, Read<float>(item, "_weight")) * d.Fight);
                    AttackingFish attack = go.GetComponent<AttackingFish>();
                    if (attack)
                    {
                        Write(attack, "_onHitDamage", 18);
                        Write(attack, "_timeBetweenDamage", 1.5f);
                    }
                }
                if (d.ItemId == 233)
                {
                    Write(item, "_worth", 18000);
                    Write(item, "_ignoredByMoneyNPC", false);
                }
                // The shark is a normal boss with a 15 minute limit and worth 320000. The
                // AttackingFish tuning below applies only to this template.
                if (d.ItemId == 232)
                {
                    Write(item, "_worth", 320000);
                    Write(item, "_cost", 320000);
                    Write(item, "_ignoredByMoneyNPC", false);
                    Write(creature, "_bossType", BossType.Normal);
                    Write(creature, "_bossHpMultiplier", 0f);
                    Write(creature, "_bossTimeInSeconds", 15f * 60f);

                    AttackingFish shark = go.GetComponent<AttackingFish>();
                    if (!shark) throw new InvalidOperationException("Shark template must be AttackingFish");
                    Write(shark, "_minTime", 0.8f); Write(shark, "_maxTime", 1.35f);
                    Write(shark, "_jumpOnWater", false);
                    Write(shark, "_jumpForce", 0.7f);
                    Write(shark, "_towardsPlayerForce", 16f);
                    Write(shark, "_underwaterAttackForceMulti", 1.4f);
                    Write(shark, "_airTowardsPlayerForce", 3f); Write(shark, "_attackInAir", false);
                    Write(shark, "_keepOldVelOnAttackPercent", 0.2f);
                    Write(shark, "_setNewTargetDelay", 1f); Write(shark, "_onHitDamage", 32);
                    Write(shark, "_timeBetweenDamage", 1.2f);
                    // A SharkSaw setup failure is logged but does not abort registration. A
                    // SharkSawBrain is still ensured, because SharkDamage forwards hits to it.
                    try
                    {
                        SharkSawBrain.Configure(item, _sharkVisual, _sawSound);
                    }
                    catch (Exception e)
                    {
                        _log.Error("SharkSaw custom setup failed; continuing with native visual fallback", e);
                        if (!item.GetComponent<SharkSawBrain>())
                            item.gameObject.AddComponent<SharkSawBrain>();
                    }
                }
            }
            // Compares the sequence of NetworkBehaviour types between the source and the clone. If
            // an added component changed it, registration aborts.
            if (!source.GetComponentsInChildren<NetworkBehaviour>(true).Select(n => n.GetType())
                .SequenceEqual(go.GetComponentsInChildren<NetworkBehaviour>(true).Select(n => n.GetType())))
                throw new InvalidOperationException("Native network behaviour order changed: " + d.Id);
            _log.Info(d.Id + "=" + d.ItemId + " HP=" + d.Hp + " native network layout retained");
            return item;
        }

        /// <summary>
        /// Called from the tag component. Does nothing before Start or after Dispose, because
        /// Instance is null then.
        /// </summary>
        internal static void Track(JaltanixFaunaTag tag)
        {
            if (Instance != null) Instance._live.Add(tag);
        }
        /// <summary>
        /// Prefix with no return value, so the native OnStartServer always runs. SetDrip is applied
        /// only to tagged super creatures.
        /// </summary>
        private static void SuperCreatureSpawn(Creature __instance)
        {
            JaltanixFaunaTag tag = __instance.GetComponent<JaltanixFaunaTag>();
            if (tag && FaunaDefinition.All.Any(d => d.ItemId == tag.Id && d.SuperCreature))
                __instance.SetDrip();
        }
        /// <summary>
        /// Postfix on SetBaitInfo. For this pack's bait it shows the first template renderer's
        /// materials on the hook. For any other bait it restores a visual that was applied earlier,
        /// because the same Bait object can switch info.
        /// </summary>
        private static void BaitVisual(Bait __instance)
        {
            FaunaPack pack = Instance;
            JaltanixHookBaitVisual visual = __instance.GetComponent<JaltanixHookBaitVisual>();
            byte id;
            if (pack != null && pack._baitIds.TryGetValue(__instance.Info, out id))
            {
                if (!visual) visual = __instance.gameObject.AddComponent<JaltanixHookBaitVisual>();
                Renderer renderer = Read<List<Renderer>>(pack._templates[id], "_renderers")[0];
                visual.Apply(Read<MeshFilter>(__instance, "_meshFilter"), renderer.sharedMaterials);
            }
            else if (visual) visual.Restore();
        }
        internal static void Untrack(JaltanixFaunaTag tag)
        {
            if (Instance != null) Instance._live.Remove(tag);
        }
        /// <summary>
        /// The client-side parts come first: names, registration retries, progression, music and
        /// island binding. Everything after the server check runs only on the host.
        /// </summary>
        internal void Update()
        {
            FaunaNames.Tick(); TryRegister(); if (!_ready) return;
            Progression.RustwaterProgression.Tick();
            if (_music != null)
                _music.Encounter = MusicEncounter();
            // The island search and progression binding run once per second. A binding exception
            // is logged without stopping the tick.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f; FindIsland();
                try { Progression.RustwaterProgression.Bind(_island); }
                catch (Exception e) { _log.Error("Rustwater runtime binding failed", e); }
            }
            // On the first frame after the server stops, the shark, bird and arrival schedule are
            // cleared.
            if (!_manager || !_manager.IsServerStarted)
            {
                if (_wasServer) { _birdAt = 0f; _shark = null; _bird = null; } _wasServer = false; return;
            }
            _wasServer = true;
            // The rest of the tick runs at most ten times per second of game time.
            if (Time.time < _nextTick) return; _nextTick = Time.time + 0.1f;
            // Native bait pools exclude NPCs. Only JALTANIX bait uses non-native
            // server ownership; clamps still use vanilla PlayerInventory.
            foreach (JaltanixFaunaTag t in _live.ToArray())
            {
                if (!t) continue;
                Item salvage = t.GetComponent<Item>();
                if (!salvage || !salvage.IsServerInitialized || salvage.IsDestroying) continue;
                // Bait tokens held by a player become one owned bait charge. 228, 229, 230 map to
                // baits 0, 1, 2, and 235 maps to bait 3.
                if (t.Id >= 228 && t.Id <= 230 || t.Id == 235)
                {
                    if (!t.Claimed && salvage.SyncedHolder)
                    {
                        var inv = salvage.SyncedHolder.Inventory;
                        // The slot is the 1-based bait index. For example, slot 40 with 30 owned
                        // entries pads the list to 40 and increments entry 39.
                        byte slot = GameInfo.GetIndexOfBait(_baits[t.Id == 235 ? 3 : t.Id - 228]);
                        while (inv._ownedBaits.Count < slot) inv._ownedBaits.Add(0);
                        // Claimed is set before destruction, so a later tick during despawn cannot
                        // grant a second charge.
                        t.Claimed = true; inv._ownedBaits[slot - 1]++;
                        salvage.SetSyncedHolder(null, true); salvage.DestroyItem();
                    }
                }
                if (t.Id == 232)
                {
                    Creature shark = (Creature)salvage;
                    if (shark._hp.Value <= 0 && !t.DropDone)
                    {
                        // A dead shark drops one chain fragment (231), or two with 12% chance.
                        // They spawn at least 0.5 above the water, 0.4 apart along x, and are
                        // thrown upward. DropDone limits this to once.
                        t.DropDone = true; int n = UnityEngine.Random.value < 0.12f ? 2 : 1;
                        Vector3 p = shark.transform.position; p.y = Mathf.Max(p.y, WaterManager.WaterHeight + 0.5f);
                        for (int i = 0; i < n; i++) Spawn(231, p + Vector3.right * i * 0.4f).Rig.linearVelocity = Vector3.up * 2f;
                        _log.Info("SharkSaw killed: chain fragment x" + n);
                        Progression.RustwaterProgression.Killed(p);
                    }
                    else if (shark._hp.Value > 0)
                    {
                        // A living shark with no player within 180 for more than 45 s is removed.
                        // LastSeen is refreshed while any player is near.
                        Player p = Nearest(shark.transform.position, 180f); if (p) t.LastSeen = Time.time;
                        if (!p && Time.time - t.LastSeen > 45f) shark.DestroyItem();
                    }
                }
                if (t.Id == 234)
                {
                    Creature shrimp = (Creature)salvage;
                    if (shrimp._hp.Value <= 0 && !t.DropDone)
                    {
                        // The final-kill event fires once. A dead shrimp that has never been held
                        // is removed 28 s after death.
                        t.DropDone = true; t.LastSeen = Time.time;
                        Progression.RustwaterProgression.FinalKilled(shrimp.transform.position);
                        _log.Info("Colossal Shrimp death: final quest event committed once.");
                    }
                    else if (shrimp._hp.Value <= 0 && Time.time - t.LastSeen > 28f
                        && !shrimp.HasBeenHeld) shrimp.DestroyItem();
                }
            }
            // Razorgull arrivals need a living player within 240 of the island. Without one the
            // schedule is reset.
            if (!_island) return; Player pl = Nearest(_island.position, 240f);
            if (!pl) { _birdAt = 0f; return; }
            // While any live Razorgull exists, the next arrival is pushed 120 to 240 s ahead.
            if (_live.Count(t => t && t.Id == 233 && !t.GetComponent<Item>().IsDestroying && t.GetComponent<Creature>()._hp.Value > 0) > 0)
            { _birdAt = Time.time + UnityEngine.Random.Range(120f, 240f); return; }
            // The first arrival after a reset is 60 to 120 s away. Each later due time reschedules
            // 45 to 75 s ahead and spawns with 70% chance.
            if (_birdAt == 0f) _birdAt = Time.time + UnityEngine.Random.Range(60f, 120f);
            if (Time.time >= _birdAt)
            {
                _birdAt = Time.time + UnityEngine.Random.Range(45f, 75f);
                if (UnityEngine.Random.value < 0.7f)
                {
                    // The spawn point is 42 units from the player in a random direction, at least
                    // 22 above the player and 24 above the water. For example, player y 5 and
                    // water 0 give max(27, 24) = 27. If it overlaps level geometry it is raised by
                    // 8 up to four times, and the spawn is skipped if it is still blocked.
                    Vector3 p = pl.Transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f) * Vector3.forward * 42f;
                    p.y = Mathf.Max(pl.Transform.position.y + 22f, WaterManager.WaterHeight + 24f);
                    for (int i = 0; i < 4 && Physics.CheckSphere(p, 4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore); i++) p.y += 8f;
                    if (!Physics.CheckSphere(p, 4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                    { _bird = (Bird)Spawn(233, p); _bird.GetComponent<JaltanixFaunaTag>().Home = p;
                      _log.Info("Razorgull normal arrival spawn at " + p); }
                }
            }
        }
        /// <summary>
        /// Once an island is found this returns immediately. Otherwise it searches loaded scenes
        /// whose name contains the island key for a root with FutureContentMarkers. That root
        /// becomes _island, its marker children are indexed, and it gets a boss HUD.
        /// </summary>
        private void FindIsland()
        {
            if (_island) return; _markers.Clear();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i); if (!s.isLoaded || s.name.IndexOf("JALTANIX_Island_06", StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (GameObject root in s.GetRootGameObjects())
                {
                    Transform markers = root.transform.Find("FutureContentMarkers");
                    if (markers) { _island = root.transform; foreach (Transform t in markers) _markers[t.name] = t;
                        root.AddComponent<JaltanixBossHud>().Configure(JaltanixBossHudTheme.Rustwater);
                        _log.Info("Rustwater fauna bound to loaded Island 6 markers at "
                            + _island.position); return; }
                }
            }
        }
        /// <summary>
        /// Requires the local player to be within 205 of the island on both x and z. This is a
        /// square test, not a radius.
        /// </summary>
        internal bool CurrentScene
        {
            get { return _island
                && _island.gameObject.scene.isLoaded
                && _manager && _manager.IsClientStarted
                && !IslandManager.IsLoading && Player.LocalPlayer
                && Mathf.Abs(Player.LocalPlayer.Transform.position.x - _island.position.x) < 205f
                && Mathf.Abs(Player.LocalPlayer.Transform.position.z - _island.position.z) < 205f; }
        }
        /// <summary>
        /// Prefers a live marker transform and otherwise uses fixed offsets from the island root.
        /// It returns Vector3.zero when there is no island or the name is unknown, and SimulateBird
        /// treats a zero Home as unset.
        /// </summary>
        internal Vector3 Marker(string name)
        {
            Transform value; if (_markers.TryGetValue(name, out value) && value) return value.position;
            if (!_island) return Vector3.zero;
            if (name == "JALTANIX_BirdSpawnZone") return _island.position + new Vector3(-65f, 28f, -45f);
            if (name == "JALTANIX_ColossalShrimp_SummonPoint") return _island.position + new Vector3(-36f, 1.1f, 14f);
            if (name == "JALTANIX_ColossalShrimp_ArenaCenter") return _island.position + new Vector3(0f, -28f, 12f);
            return Vector3.zero;
        }
        static readonly string[] ZoneNames = { "JALTANIX_FishZone_Shallow", "JALTANIX_FishZone_Port", "JALTANIX_FishZone_Wreck", "JALTANIX_FishZone_Deep" };
        static readonly float[] ZoneRadii = { 42f, 42f, 45f, 54f };
        static readonly FloatInfo[] NoFloat = new FloatInfo[0];
        /// <summary>
        /// Returns the index of the nearest zone centre whose radius contains the point, or −1. For
        /// example, distances of 40 to Shallow (radius 42) and 30 to Port (radius 42) give 1.
        /// </summary>
        internal int Zone(Vector3 p)
        {
            if (!_island) return -1; int best = -1; float bestDistance = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                // Native bobbers follow water height, so zones are measured
                // horizontally rather than stacked by Y.
                float d = FlatDistance(p, Marker(ZoneNames[i]));
                if (d <= ZoneRadii[i] && d < bestDistance)
                { bestDistance = d;
                  best = i; }
            }
            return best;
        }
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }
        /// <summary>
        /// Only players with health above 0 count, and the distance must be strictly below the
        /// radius.
        /// </summary>
        internal static Player Nearest(Vector3 p, float radius) { Player best = null; float bestDistance = radius;
            foreach (Player pl in PlayerManager.AlivePlayers) if (pl && pl.Vitals.Health > 0) { float d = Vector3.Distance(p, pl.Transform.position); if (d < bestDistance) { best = pl; bestDistance = d; } }
            return best; }
        /// <summary>
        /// Server-only. The clone comes from the template and is destroyed if the FishNet spawn
        /// throws. The Razorgull (233) skips local rigidbody simulation.
        /// </summary>
        private Item Spawn(byte id, Vector3 pos)
        {
            if (!_manager.IsServerStarted) throw new InvalidOperationException("Server-only fauna spawn");
            Item item = UnityEngine.Object.Instantiate(_templates[id], pos, Quaternion.identity);
            try
            {
                _manager.ServerManager.Spawn(item.gameObject);
                if (id != 233) item.RigidbodySync.StartSimulateLocal(default(Vector3), default(Quaternion));
                return item;
            }
            catch { UnityEngine.Object.Destroy(item.gameObject); throw; }
        }
        /// <summary>
        /// Used from outside the tick. It throws instead of returning null when content or the
        /// server is not ready.
        /// </summary>
        internal Bird SpawnRazorgull(Vector3 position)
        {
            if (!_ready || _manager == null || !_manager.IsServerStarted)
                throw new InvalidOperationException("Razorgull server content not ready");
            Bird bird = (Bird)Spawn(233, position);
            bird.GetComponent<JaltanixFaunaTag>().Home = position;
            return bird;
        }
        /// <summary>
        /// First clears the player's hands: the held item is stored, or dropped if storing fails.
        /// Then it spawns the chart (236) above the player already assigned to them and makes it
        /// the held item.
        /// </summary>
        internal void GiveChart(Player player)
        {
            if (!_ready || !_manager.IsServerStarted || !player)
                throw new InvalidOperationException("Chart reward requires ready server content");
            Item held = player.Holding.HeldItem;
            if (held)
            {
                if (!player.Inventory.ServerTryStoreHeldItem(held))
                    held.SetSyncedHolder(null, false);
                player.Holding.SetHeldItem(null);
            }
            Item chart = UnityEngine.Object.Instantiate(_templates[236],
                player.Transform.position + Vector3.up, Quaternion.identity);
            try
            {
                chart.SetSyncedHolder(player, false);
                _manager.ServerManager.Spawn(chart.gameObject);
                player.Holding.SetHeldItem(chart);
            }
            catch { UnityEngine.Object.Destroy(chart.gameObject); throw; }
        }

        /// <summary>
        /// Prefix on the native fish roll. It finds this pack's bait by reference equality of the
        /// weight list, and returning true leaves native baits untouched. Bait 2 yields the shark
        /// only inside a zone, and bait 3 yields the shrimp only on Rustwater; otherwise they
        /// return null. Baits 0 and 1 use the fallback outside zones.
        /// </summary>
        private static bool SelectFish(Vector3 position, List<ItemInfoWeight> weights, ref Fishable __result)
        {
            FaunaPack pack = Instance;
            if (pack == null || !pack._ready) return true;
            int bait = pack._baits.FindIndex(b => b.ItemWeights == weights);
            int zone = pack.Zone(position);
            if (bait < 0) return true;
            if (bait >= 2) { __result = (bait == 3 ? pack.OnRustwater(position) : zone >= 0)
                    ? pack._fishables[bait == 2 ? (byte)232 : (byte)234] : null; return false; }
            if (zone < 0) { if (bait >= 0) { __result = pack._fallback; return false; } return true; }
            // Weighted roll over the eight fish for this zone and bait. For example, weights 1, 3,
            // 0, … give total 4. A roll of 2.5 falls to 1.5 and then −1.5, so index 1 (item 221)
            // is chosen. If float error leaves the roll positive, index 7 is used.
            float total = 0f; for (int i = 0; i < 8; i++) total += FaunaDefinition.Weight(zone, i, bait);
            float roll = UnityEngine.Random.value * total; int selected = 7;
            for (int i = 0; i < 8; i++) { roll -= FaunaDefinition.Weight(zone, i, bait);
                if (roll <= 0f) { selected = i; break; } }
            __result = pack._fishables[(byte)(220 + selected)]; return false;
        }
        /// <summary>
        /// Handles only baits 230 and 235; other baits run the native predator search, and
        /// returning false here blocks it. It requires a server, a held rod, and an equipped bait
        /// with at least one owned charge. The bait must be below the native minimum level, empty,
        /// and equipped for at least 0.25 s.
        /// </summary>
        private static bool CheckPredator(CreatureManager __instance, Bait bait)
        {
            FaunaPack pack = Instance;
            byte jaltanixId;
            if (pack == null || !pack._ready || !pack._baitIds.TryGetValue(bait.Info, out jaltanixId)
                || jaltanixId != 230 && jaltanixId != 235)
                return true;
            if (!pack._manager.IsServerStarted || !bait.FishingRod || !bait.FishingRod.Holder) return false;
            Player player = bait.FishingRod.Holder;
            byte baitIndex = GameInfo.GetIndexOfBait(bait.Info);
            if (baitIndex == 0 || baitIndex >= GameInfo.AllBaits.Count
                || player.Inventory.CurBait != baitIndex || player.Inventory._ownedBaits.Count < baitIndex
                || player.Inventory._ownedBaits[baitIndex - 1] < 1) return false;
            if (bait.ServerItemOnBait || bait.transform.position.y >= Read<float>(__instance, "_minBaitLevel")
                || Time.time - bait.FishingRod.TimeOfEquip < 0.25f) return false;

            #pragma warning disable 618
            // Shrimp bait: the attempt component on the bait records a successful spawn, so one
            // cast summons once. Feedback is sent only when the failure reason changes, not on
            // every call.
            if (jaltanixId == 235)
            {
                JaltanixBossBaitAttempt attempt = bait.GetComponent<JaltanixBossBaitAttempt>();
                if (!attempt) attempt = bait.gameObject.AddComponent<JaltanixBossBaitAttempt>();
                attempt.Surface = Read<float>(__instance, "_minBaitLevel");
                if (attempt.Spawned) return false;
                string reason;
                if (!pack.OnRustwater(player.Transform.position))
                    reason = "Приманка работает на Ржавой бухте. / This bait requires Rustwater Cove.";
                else if (pack.TryStartShrimp(player, out reason))
                {
                    // Predator charge is spent only after FishNet confirms creature server objects.
                    attempt.Spawned = true;
                    player.Inventory.ServerOnBaitUsed();
                    bait.ResetTimeUnderWater();
                    return false;
                }
                if (attempt.Reason != reason)
                {
                    attempt.Reason = reason;
                    Progression.RustwaterServices.Feedback(player, reason);
                }
                return false;
            }
            #pragma warning restore 618

            // Shark bait: needs a fish zone, the bait's catch time under water, no active shark or
            // other boss, and a valid spawn point. The charge is spent only after Spawn returns.
            if (pack.Zone(bait.transform.position) < 0) return false;
            if (bait.TimeUnderWater < bait.RandomizedCatchTime) return false;
            if (pack.HasActiveShark() || BossManager.Boss) return false;
            Vector3 spawn;
            if (!SharkSawBrain.TrySpawnPosition(player, bait.transform.position, out spawn)) return false;
            pack.SpawnShark(spawn);
            player.Inventory.ServerOnBaitUsed(); bait.ResetTimeUnderWater();
            pack._log.Info("SharkSaw summoned in open water; Predator Bait charge consumed after server spawn.");
            return false;
        }
        /// <summary>
        /// Works in the island's local space, so the 180 box follows the island's rotation and
        /// scale.
        /// </summary>
        private bool OnRustwater(Vector3 position)
        {
            if (!_island) return false;
            Vector3 p = _island.InverseTransformPoint(position);
            return Mathf.Abs(p.x) <= 180f && Mathf.Abs(p.z) <= 180f;
        }
        private bool HasActiveShark()
        {
            foreach (JaltanixFaunaTag t in _live) if (t && t.Id == 232 && t.Creature
                && !t.Creature.IsDestroying && t.Creature._hp.Value > 0) return true;
            return false;
        }
        private void SpawnShark(Vector3 pos)
        {
            _shark = (Creature)Spawn(232, pos); _shark.GetComponent<JaltanixFaunaTag>().LastSeen = Time.time;
        }
        /// <summary>
        /// Public entry point that also sends the failure reason to the player.
        /// </summary>
        internal bool StartShrimp(Player player, bool dev = false)
        {
            string reason;
            bool started = TryStartShrimp(player, out reason);
            if (!started && player)
                Progression.RustwaterServices.Feedback(player, reason);
            return started;
        }
        /// <summary>
        /// Checks readiness, a living shrimp and other bosses, then searches for ground. Ring 0 is
        /// the arena centre. Rings 1 to 5 sit 6 to 30 units out in 30° steps. A spot is accepted
        /// where a 8 × 2 × 10 box 1.5 above ground hits no level geometry. Every failure returns a
        /// reason and false, so callers keep the bait.
        /// </summary>
        private bool TryStartShrimp(Player player, out string reason)
        {
            reason = null;
            if (!_ready || !_manager.IsServerStarted || !_island || !player)
            { reason = "Сервер или остров ещё не готов. / Server or island is not ready."; return false; }
            bool alive = _shrimp && !_shrimp.IsDestroying && _shrimp._hp.Value > 0
                || _live.Any(t => t && t.Id == 234 && t.Creature && !t.Creature.IsDestroying
                    && t.Creature._hp.Value > 0);
            if (alive) { reason = "Колоссальная креветка уже жива. Приманка сохранена. / Colossal Shrimp is already alive. Bait preserved."; return false; }
            if (BossManager.Boss) { reason = "Другой босс уже активен. Приманка сохранена. / Another boss is active. Bait preserved."; return false; }
            Vector3 pos = Vector3.zero;
            Vector3 center = Marker("JALTANIX_ColossalShrimp_ArenaCenter");
            bool found = false;
            for (int ring = 0; ring <= 5 && !found; ring++)
            {
                for (int step = 0; step < 12 && !found; step++)
                {
                    Vector3 candidate = center + Quaternion.Euler(0f, step * 30f, 0f)
                        * Vector3.forward * (ring * 6f), ground;
                    if (ColossalShrimpBrain.Ground(candidate, out ground)
                        && !Physics.CheckBox(ground + Vector3.up * 1.5f, new Vector3(4f, 1f, 5f),
                            Quaternion.identity, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                    { pos = ground; found = true; break; }
                }
            }
            if (!found)
            { reason = "Нет свободного места для босса на арене. Приманка сохранена. / No clear boss spawn on the arena. Bait preserved."; return false; }
            try
            {
                _shrimp = (Creature)Spawn(234, pos);
                // Success requires FishNet to report the object as server-initialized. Otherwise
                // it throws and the catch reports the failure.
                if (!_shrimp.IsServerInitialized)
                    throw new InvalidOperationException("FishNet did not initialize Colossal Shrimp");
                _log.Info("Colossal Shrimp 234 server spawn confirmed at " + pos + "; HP=325000");
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Colossal Shrimp server spawn failed", e);
                reason = "Сервер не смог создать босса. Приманка сохранена; подробности в логе. / Server spawn failed. Bait preserved; see log.";
                return false;
            }
        }
        /// <summary>
        /// Overrides the MaxHp getter: 100000 for 232 and 325000 for 234. Other creatures use the
        /// native value.
        /// </summary>
        private static bool SharkMaxHp(Creature __instance, ref int __result)
        {
            if (__instance.ID != 232 && __instance.ID != 234) return true;
            __result = __instance.ID == 232 ? 100000 : 325000;
            return false;
        }
        /// <summary>
        /// Stops the native under-level rescue from moving the shark or shrimp creature, reporting
        /// that nothing was moved.
        /// </summary>
        private static bool NativeRescue(Item item, ref bool __result)
        {
            if (!item || (item.ID != 232 && item.ID != 234 || !item.Creature)) return true; __result = false; return false;
        }
        /// <summary>
        /// The shark and shrimp creatures report no float points, so native buoyancy has nothing to
        /// apply.
        /// </summary>
        private static bool SharkFloat(Item __instance, ref FloatInfo[] __result)
        {
            if ((__instance.ID != 232 && __instance.ID != 234) || !__instance.Creature) return true;
            __result = NoFloat;
            return false;
        }
        private static bool SharkMovement(Fish __instance) { return __instance.ID != 232 && __instance.ID != 234; }
        private static bool AuthorizeSharkAttack(AttackingFish __instance) { return __instance.ID != 232 && __instance.ID != 234; }
        /// <summary>
        /// Skips local simulation start only for a living 232 or 234 creature whose sync is not
        /// server-initialized. Server copies and dead bodies run the native path.
        /// </summary>
        private static bool SharkSimulation(RigidbodySync __instance)
        {
            Item item = __instance.GetComponent<Item>();
            return !item || item.ID != 232 && item.ID != 234 || !item.Creature || item.Creature._hp.Value <= 0
                || __instance.IsServerInitialized;
        }
        /// <summary>
        /// Shrimp contact damage is suppressed completely. Shark contact goes to the SharkSawBrain,
        /// and the native damage never runs for either.
        /// </summary>
        private static bool SharkDamage(AttackingFish __instance, Player player, Vector3 pos)
        {
            if (__instance.ID == 234) return false;
            if (__instance.ID != 232) return true;
            SharkSawBrain brain = __instance.GetComponent<SharkSawBrain>();
            if (brain) brain.TrySawHit(player, pos);
            return false;
        }
        /// <summary>
        /// Replaces native bird simulation for 233 on the server, and stealing takes precedence.
        /// Phase 0 circles home, 1 approaches the target for 1.2 s, and 2 hovers for 2.8 s. Phase 3
        /// strikes for up to 2.5 s, and phase 4 retreats before the next attack 7 to 11 s later.
        /// </summary>
        private static bool SimulateBird(Bird bird)
        {
            if (bird.ID != 233) return true; if (!bird.IsServerInitialized || bird._hp.Value <= 0) return false;
            JaltanixFaunaTag tag = bird.GetComponent<JaltanixFaunaTag>();
            if (!tag) return false;
            if (JaltanixBirdStealing.Tick(bird)) return false;
            if (tag.Home == Vector3.zero) tag.Home = Instance.Marker("JALTANIX_BirdSpawnZone");
            // The step is capped at 0.05 s, so a frame hitch cannot move the bird further than one
            // capped step.
            float time = Time.time; float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector3 pos = bird.transform.position;
            Player target = Nearest(tag.Home, 85f);
            if (tag.Phase == 0 && target && time >= tag.NextAttack)
            { tag.Target = target; tag.Phase = 1; tag.PhaseUntil = time + 1.2f; }
            if (tag.Phase == 1 && time > tag.PhaseUntil) { tag.Phase = 2; tag.PhaseUntil = time + 2.8f; }
            if (tag.Phase == 2 && time > tag.PhaseUntil)
            {
                if (tag.Target && tag.Target.Vitals.Health > 0)
                    { tag.StrikePoint = tag.Target.Transform.position + Vector3.up;
                      tag.Phase = 3; tag.PhaseUntil = time + 2.5f; }
                else { tag.Phase = 4; tag.PhaseUntil = time + 3f; }
            }
            if (tag.Phase == 4 && time > tag.PhaseUntil)
            { tag.Phase = 0; tag.NextAttack = time + UnityEngine.Random.Range(7, 12); }
            // The idle orbit has radius 24 around home with a ±3 vertical bob. At 0.40 rad/s a lap
            // takes about 15.7 s, and SpawnTime offsets the phase.
            float a = time * 0.40f + tag.SpawnTime;
            Vector3 home = tag.Home; home.y = Mathf.Max(home.y, WaterManager.WaterHeight + 14f);
            Vector3 goal = home + new Vector3(Mathf.Cos(a) * 24f, Mathf.Sin(a * 0.6f) * 3f, Mathf.Sin(a) * 24f);
            float speed = 12f;
            if ((tag.Phase == 1 || tag.Phase == 2) && tag.Target)
            { goal = tag.Target.Transform.position
                    + new Vector3(Mathf.Cos(a) * 12f, 14f, Mathf.Sin(a) * 12f);
                  speed = 14f; }
            if (tag.Phase == 3)
            {
                goal = tag.StrikePoint; speed = 25f;
                Vector3 movedTarget = Vector3.MoveTowards(pos, goal, speed * dt);
                // A hit needs the next step to come within 2.2 of the target's chest and a clear
                // line to the strike point. The hit always moves the bird into retreat.
                if (tag.Target && tag.Target.Vitals.Health > 0
                    && Vector3.Distance(movedTarget, tag.Target.Transform.position + Vector3.up) < 2.2f
                    && !Physics.Linecast(pos, goal, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                {
                    Server.Instance.HitPlayer(tag.Target, 18, (goal - pos).normalized * 9f + Vector3.up * 3f,
                        goal, 3, null);
                    tag.Phase = 4; tag.PhaseUntil = time + 3.5f;
                }
                else if (time > tag.PhaseUntil || Vector3.Distance(pos, goal) < 1f)
                { tag.Phase = 4; tag.PhaseUntil = time + 3.5f; }
            }
            if (tag.Phase == 4)
            { goal = pos + bird.transform.forward * 8f + Vector3.up * 15f; speed = 18f; }
            // The goal stays at least 8 above the water, or 1.5 above it while striking.
            goal.y = Mathf.Max(goal.y, WaterManager.WaterHeight + (tag.Phase == 3 ? 1.5f : 8f));
            Vector3 desired = (goal - pos).normalized;
            RaycastHit hit;
            // If geometry lies within 6 ahead, the bird tries 65° left, then right, then straight
            // up. It adds lift and forces a 2 s retreat.
            if (Physics.SphereCast(pos, 0.8f, desired, out hit, 6f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            {
                Vector3 left = Quaternion.Euler(0f, -65f, 0f) * desired;
                Vector3 right = Quaternion.Euler(0f, 65f, 0f) * desired;
                desired = !Physics.SphereCast(pos, 0.8f, left, out hit, 7f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) ? left
                    : !Physics.SphereCast(pos, 0.8f, right, out hit, 7f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) ? right
                    : Vector3.up;
                desired = (desired + Vector3.up * 0.7f).normalized;
                tag.Phase = 4; tag.PhaseUntil = time + 2f;
            }
            // Turns at most 3.5 radians per second, so the heading changes gradually.
            Vector3 forward = Vector3.RotateTowards(bird.transform.forward, desired, 3.5f * dt, 0f);
            Vector3 next = pos + forward * (speed * dt);
            // Reaching the 1.2 water floor also cancels the current phase into retreat.
            if (next.y < WaterManager.WaterHeight + 1.2f)
            { next.y = WaterManager.WaterHeight + 1.2f; tag.Phase = 4; tag.PhaseUntil = time + 3f; }
            // The position changes only if the step is free of level geometry. The rotation and
            // animation still update.
            if (!Physics.SphereCast(pos, 0.55f, forward, out hit, speed * dt, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                bird.transform.position = next;
            if (forward.sqrMagnitude > 0.01f) bird.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            bird.SetAnimState(tag.Phase == 3 ? (byte)2 : tag.Phase == 4 ? (byte)4 : (byte)1);
            bird.SetSpeed(speed);
            return false;
        }
        /// <summary>
        /// Only IDs 220 to 236 are overridden. Returning the negation of TryGetValue lets the
        /// native name run when no custom name exists.
        /// </summary>
        private static bool ItemName(Item __instance, ref string __result)
        {
            byte id = __instance.ID; if (id < 220 || id > 236) return true;
            return !FaunaNames.Names.TryGetValue(id, out __result);
        }

        private static bool BaitName(BaitInfo __instance, ref LocalizedString __result)
        {
            FaunaPack pack = Instance;
            byte id;
            if (pack == null || !pack._baitIds.TryGetValue(__instance, out id)) return true;
            FaunaDefinition d = FaunaDefinition.All.First(x => x.ItemId == id);
            __result = JaltanixLocalization.Name(d.Id, d.Russian, d.English);
            return false;
        }

        /// <summary>
        /// The description is read from FaunaNames.Descriptions by the bait's item ID.
        /// </summary>
        private static bool BaitDescription(BaitInfo __instance, ref string __result)
        {
            FaunaPack pack = Instance;
            byte id;
            if (pack == null || !pack._baitIds.TryGetValue(__instance, out id)) return true;
            __result = FaunaNames.Descriptions[id];
            return false;
        }
        /// <summary>
        /// Music plays only for a living, client-initialized shark within 170 of the local player.
        /// Once playing it continues up to 200, so it does not flicker at the edge. Any other
        /// active boss blocks it.
        /// </summary>
        private bool MusicEncounter()
        {
            Player local = Player.LocalPlayer;
            if (BossManager.Boss && BossManager.Boss.ID != 232) return false;
            if (!_manager || !_manager.IsClientStarted || !local || local.Vitals.Health <= 0) return false;
            foreach (JaltanixFaunaTag t in _live)
                if (t && t.Id == 232 && t.Creature && t.Creature.IsClientInitialized
                    && !t.Creature.IsDestroying && t.Creature._hp.Value > 0
                    && Vector3.Distance(local.Transform.position, t.transform.position)
                        < (_music && _music.Encounter ? 200 : 170))
                    return true;
            return false;
        }
        /// <summary>
        /// Removes table entries only where the stored value is still this pack's template, so
        /// other content under the same key stays. The name lookup indexes FaunaDefinition.All by
        /// ID − 220, which requires All to be ordered by ID from 220.
        /// </summary>
        private void RemoveTemplates()
        {
            ColossalShrimpPresentation.Shutdown(); var all = (List<Creature>)AccessTools.Field(typeof(GameInfo), "_allCreatures").GetValue(null);
            all.RemoveAll(c => c && _templates.Values.Any(t => t == c));
            foreach (KeyValuePair<byte, Item> template in _templates)
            {
                foreach (string name in new[] { "_allItems", "_idToSpawnable" })
                {
                    Item item; if (Items(name).TryGetValue(template.Key, out item) && item == template.Value) Items(name).Remove(template.Key);
                }
                Item value; if (Names().TryGetValue(FaunaDefinition.All[template.Key - 220].Id, out value) && value == template.Value)
                    Names().Remove(FaunaDefinition.All[template.Key - 220].Id);
            }
            if (_music) { _music.Shutdown(); UnityEngine.Object.Destroy(_music.gameObject); }
            _music = null;
            _baitIds.Clear();
            foreach (BaitInfo b in _baits) { Baits().Remove(b); UnityEngine.Object.Destroy(b); }
            _baits.Clear(); foreach (Fishable f in _fishables.Values) UnityEngine.Object.Destroy(f); _fishables.Clear();
            // Clearing the collection comes before destroying the template root that holds the
            // registered NetworkObjects.
            if (_prefabs != null) _prefabs.Clear(); _prefabs = null;
            if (_root) UnityEngine.Object.Destroy(_root);
            _templates.Clear();
            foreach (Material m in _materials) UnityEngine.Object.Destroy(m); _materials.Clear();
            // Unload(false) releases the bundle but keeps assets already loaded from it.
            if (_assets) _assets.Unload(false);
            // Resetting _contentRegistered means a later TryRegister would start from phase one
            // again.
            _assets = null; _contentRegistered = false;
        }
        /// <summary>
        /// Shuts down progression, removes every Harmony hook of this module, and rolls back the
        /// content and live set. Instance is cleared last.
        /// </summary>
        public void Dispose() { Progression.RustwaterProgression.Shutdown(); if (_harmony != null) _harmony.UnpatchSelf(); RemoveTemplates(); _live.Clear(); if (Instance == this) Instance = null; }
    }
}
