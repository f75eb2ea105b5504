/*
 * Adds a set of custom items, creatures and baits to the game's static lookup tables and hooks
 * native game methods with Harmony so those entries behave as their definitions say. Start
 * installs every patch. The GameInfo.Awake postfix and Tick both call TryRegister, which waits
 * until its prerequisites exist and then, once, clones native donor prefabs into hidden templates,
 * adds them to a new prefab collection and the game tables, and builds three baits. Tick later
 * finds the island scene, gathers its "F8_" markers and attaches world components. The static
 * patch methods read the shared Instance and its Templates, Baits and fishables. Dispose shuts
 * helpers down, unpatches, and destroys or unloads what registration created.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island8;

using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

internal sealed class LuminousPack : ICoreModule, IDisposable {
    /// <summary>
    /// Id of the prefab collection the templates are added to; registration stops with an error if
    /// a collection with this id already exists.
    /// </summary>
    private const ushort PrefabCollection = 61409;
    /// <summary>
    /// Set in Start and cleared in Dispose. Harmony patch methods are static, so Register, Choose
    /// and Fishing reach the pack through this field and fall back to native behaviour while it is
    /// null or not Ready.
    /// </summary>
    internal static LuminousPack Instance;
    private readonly ContentCatalog catalog;
    private CoreLog log;
    private Harmony patch;
    private AssetBundle assets;
    private GameObject root;
    internal NetworkManager Net;
    internal Transform Island;
    internal bool Ready;
    /// <summary>
    /// Guards the one-time table insertion inside TryRegister, separately from Ready.
    /// </summary>
    private bool registered;
    /// <summary>
    /// Once set by any registration exception, TryRegister returns immediately for the rest of the
    /// session.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Realtime before which TryRegister returns early, so registration is attempted at most about
    /// once per second.
    /// </summary>
    private float retry;
    /// <summary>
    /// Unscaled time of the next once-per-second scan in Tick.
    /// </summary>
    private float scan;
    public string Id => "jaltanix.luminous_abyss";
    /// <summary>
    /// Hidden template Item per definition ItemId, filled by Build; Spawn clones from these.
    /// </summary>
    internal readonly Dictionary<byte, Item> Templates = new Dictionary<byte, Item>();
    /// <summary>
    /// The three custom baits keyed by their definition ItemId; Choose and Fishing look up the bait
    /// id from these entries.
    /// </summary>
    internal readonly Dictionary<byte, BaitInfo> Baits = new Dictionary<byte, BaitInfo>();
    /// <summary>
    /// Island transforms keyed by child name with the "F8_" prefix removed, rebuilt whenever Tick
    /// has to find the island again.
    /// </summary>
    internal readonly Dictionary<string, Transform> Markers = new Dictionary<string, Transform>();
    /// <summary>
    /// Catchable entries only for definitions with Hp above zero or salvage items; Choose returns
    /// values from here.
    /// </summary>
    private readonly Dictionary<byte, Fishable> fishables = new Dictionary<byte, Fishable>();
    /// <summary>
    /// Cache of clips by name, including names whose lookup returned null.
    /// </summary>
    private readonly Dictionary<string, AudioClip> audio = new Dictionary<string, AudioClip>();

    internal LuminousPack(ContentCatalog content) { catalog = content; }

    /// <summary>
    /// True only when the island root is set, the game's current island exists, no island is
    /// loading, and both objects belong to the same scene.
    /// </summary>
    internal bool CurrentScene => Island && global::Island.CurIsland && !IslandManager.IsLoading && global::Island.CurIsland.gameObject.scene == Island.gameObject.scene;

    /// <summary>
    /// Tests a square of half-width 310 around the island root on x and z, ignoring height. With
    /// the root at (1000,0,0), a point at (1200,-50,300) is inside; one at z = 320 is not.
    /// </summary>
    internal bool OnIsland(Vector3 p) => CurrentScene && Mathf.Abs(p.x - Island.position.x) < 310f && Mathf.Abs(p.z - Island.position.z) < 310f;

    /// <summary>
    /// Throws rather than returning a default when the marker is unknown or its transform has been
    /// destroyed, so callers never place things at the origin by accident.
    /// </summary>
    internal Vector3 Position(string name) {
        if (!Markers.TryGetValue(name, out Transform marker) || !marker) throw new InvalidOperationException("Island8 missing marker " + name);
        return marker.position;
    }

    /// <summary>
    /// Returns null until the bundle is loaded; the name is joined into a fixed folder path with a
    /// ".prefab" extension.
    /// </summary>
    internal GameObject Visual(string name) {
        if (!assets) return null;
        return assets.LoadAsset<GameObject>("Assets/TORTENEX_DLC_JALTANIX/Island8/" + name + ".prefab");
    }

    /// <summary>
    /// Looks for an .ogg asset first and then a .wav asset with the same name. The result is stored
    /// even when null, so a later call for that name does not try to load again.
    /// </summary>
    internal AudioClip Audio(string name) {
        if (!audio.TryGetValue(name, out AudioClip clip)) {
            clip = assets ? assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Island8/Audio/" + name + ".ogg") : null;
            if (!clip && assets) clip = assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Island8/Audio/" + name + ".wav");
            audio[name] = clip;
        }
        return clip;
    }

    /// <summary>
    /// Instance is assigned before any patch is applied, because the Register postfix reads it. If
    /// a target method cannot be found, Patch throws out of Start, and patches already applied stay
    /// in place until Dispose calls UnpatchSelf.
    /// </summary>
    public void Start(CoreLog value) {
        log = value;
        Instance = this;
        patch = new Harmony("jaltanix.tortenex.dlc.island8");
        // Postfix on GameInfo.Awake gives registration an early chance as soon as the game's
        // tables exist, before Tick first runs.
        Patch(typeof(GameInfo), "Awake", null, "Register");
        Patch(typeof(Item), "GetName", "Name");
        Patch(typeof(BaitInfo), "get_NameLocalized", "BaitName");
        Patch(typeof(BaitInfo), "get_Description", "BaitDescription");
        Patch(typeof(Creature), "get_MaxHp", "Hp");
        Patch(typeof(Creature), "OnStartServer", "InitializeCreature");
        Patch(typeof(AttackingFish), "OnStartServer", "InitializeCreature");
        // Applies the same NativeMovement prefix to both movement methods of Fish and
        // AttackingFish, skipping native movement for the IDs that prefix excludes.
        foreach (Type type in new[] { typeof(Fish), typeof(AttackingFish) })
            foreach (string method in new[] { "UpdateMovement", "InitializeMovement" })
                Patch(type, method, "NativeMovement");
        Patch(typeof(AttackingFish), "AttackTarget", "NativeMovement");
        Patch(typeof(AttackingFish), "DamageOnCollision", "NativeMovement");
        Patch(typeof(Item), "get_FloatInfos", "FloatInfos");
        Patch(typeof(DazedUtils), "TryMoveItemFromUnderLevel", "Rescue");
        Patch(typeof(CreatureManager), "GetRandomItem", "Choose");
        Patch(typeof(CreatureManager), "FindFishForBait", "Fishing");
        Patch(typeof(SaveManager), "CanSaveWorldItem", "SaveWorld");
        // The helper installers receive the same Harmony instance, so the UnpatchSelf call in
        // Dispose also removes their patches.
        LuminousKrakenLoot.Install(patch);
        // The target is the generated network RPC body and is found by exact name. The Hit prefix
        // binds its arguments by position (__0, __2, __3) instead of by parameter name.
        Patch(typeof(Server), "RpcLogic___HitCreature___215526726", "Hit");
        Patch(typeof(Creature), "OnHealthChange", null, "HealthChanged");
        Patch(typeof(Creature), "LoadFromSave", "RestoredCreature");
        LuminousWorkbench.Install(patch);
        LuminousQuests.Install(patch);
        LuminousShops.Install(patch);
        LuminousJournal.Install(patch);
    }

    /// <summary>
    /// Resolves the target by name with AccessTools and wraps the named static LuminousPack methods
    /// as prefix and postfix; passing null for either skips it. A missing target raises
    /// MissingMethodException instead of being silently ignored.
    /// </summary>
    private void Patch(Type type, string method, string pre = null, string post = null) {
        MethodInfo target = AccessTools.Method(type, method);
        if (target == null) throw new MissingMethodException(type.Name, method);
        patch.Patch(target, pre == null ? null : new HarmonyMethod(typeof(LuminousPack), pre), post == null ? null : new HarmonyMethod(typeof(LuminousPack), post));
    }

    private static void Register() => Instance?.TryRegister();

    /// <summary>
    /// Returning early without setting failed means "try again later". The Net.Instances check
    /// requires exactly one NetworkManager, and registration also waits for three native spawnables
    /// and a Ready FrostboundPack.
    /// </summary>
    internal void TryRegister() {
        if (Ready || failed || Time.realtimeSinceStartup < retry) return;
        // Pushed forward before any work, so every early return below waits at least one second
        // before the next attempt.
        retry = Time.realtimeSinceStartup + 1f;
        try {
            if (!GameInfo.GetSpawnable(10) || !GameInfo.GetSpawnable(243) || !GameInfo.GetSpawnable(244) || FrostboundPack.Instance == null || !FrostboundPack.Instance.Ready || NetworkManager.Instances.Count != 1) return;
            Net = NetworkManager.Instances[0];
            if (!registered) {
                // Prefab and table additions must happen before networking starts. If a server or
                // client is already running, this throws, which sets failed and ends registration
                // for the session.
                if (Net.IsServerStarted || Net.IsClientStarted) throw new InvalidOperationException("Island8 missed pre-connect registration");
                Dictionary<byte, Item> allItems = Table("_allItems");
                Dictionary<byte, Item> idToSpawnable = Table("_idToSpawnable");
                Dictionary<string, Item> nameToSpawnable = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
                // Every definition is checked against all three tables before anything is added. A
                // collision therefore aborts while the game tables are still unchanged.
                foreach (LuminousDefinition definition in LuminousDefinitions.All)
                    if (allItems.ContainsKey(definition.ItemId) || idToSpawnable.ContainsKey(definition.ItemId) || nameToSpawnable.ContainsKey(definition.Id))
                        throw new InvalidOperationException("Island8 item ID collision: " + definition.ItemId);
                if (Net.GetPrefabObjects<SinglePrefabObjects>(PrefabCollection, false) != null) throw new InvalidOperationException("Island8 prefab collection collision");
                // The bundle is loaded from the directory that holds the plugin assembly.
                assets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "tortenex_dlc_jaltanix_island8.bundle"));
                if (!assets) throw new InvalidOperationException("Island8 bundle missing");
                // The root is made inactive and kept across scene loads, so clones parented under
                // it stay inactive in the hierarchy and the templates survive scene changes.
                root = new GameObject("JALTANIX Luminous Abyss templates");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                // All templates are built before any are published. A Build failure throws here,
                // before the prefab collection is created. Templates.Add also throws on a
                // duplicate ItemId.
                foreach (LuminousDefinition definition in LuminousDefinitions.All) Templates.Add(definition.ItemId, Build(definition));
                // The true argument creates the collection that the earlier false-argument call
                // confirmed was absent.
                PrefabObjects prefabs = Net.GetPrefabObjects<SinglePrefabObjects>(PrefabCollection, true);
                List<Creature> creatures = (List<Creature>)AccessTools.Field(typeof(GameInfo), "_allCreatures").GetValue(null);
                foreach (LuminousDefinition definition in LuminousDefinitions.All) {
                    Item template = Templates[definition.ItemId];
                    prefabs.AddObject(template.GetComponent<NetworkObject>(), true, true);
                    allItems.Add(definition.ItemId, template);
                    idToSpawnable.Add(definition.ItemId, template);
                    nameToSpawnable.Add(definition.Id, template);
                    catalog.Register(definition);
                    // Only creatures with Hp and salvage items get a Fishable, which makes them
                    // possible catch results.
                    if (definition.Hp > 0 || LuminousDefinitions.Salvage(definition.ItemId)) {
                        Fishable fishable = ScriptableObject.CreateInstance<Fishable>();
                        fishable.name = definition.Id;
                        FaunaPack.Write(fishable, "_itemToSpawn", template);
                        fishables.Add(definition.ItemId, fishable);
                    }
                    Creature creature = template.GetComponent<Creature>();
                    if (creature) creatures.Add(creature);
                }
                List<BaitInfo> allBaits = (List<BaitInfo>)AccessTools.Field(typeof(GameInfo), "_allBaits").GetValue(null);
                // Leaves room for the three new baits. For example, 251 existing baits plus 3
                // equals 254, which passes; 252 plus 3 equals 255, which throws.
                if (allBaits.Count + 3 >= 255) throw new InvalidOperationException("Bait index space exhausted");
                foreach (byte baitId in new byte[] { LuminousDefinitions.CoralGrub, LuminousDefinitions.LumenRoe, LuminousDefinitions.AbyssFlesh }) {
                    // Each bait is a copy of the first non-null native bait, and every relevant
                    // field is then overwritten from the definition.
                    BaitInfo bait = UnityEngine.Object.Instantiate(allBaits.First(x => x));
                    LuminousDefinition definition = LuminousDefinitions.Get(baitId);
                    bait.name = definition.Id;
                    FaunaPack.Write(bait, "_name", definition.English);
                    FaunaPack.Write(bait, "_description", definition.HintEn);
                    FaunaPack.Write(bait, "_mesh", Templates[baitId].Mesh);
                    FaunaPack.Write(bait, "_meshForNpc", Templates[baitId].Mesh);
                    FaunaPack.Write(bait, "_cost", LuminousDefinitions.BaitPrice(baitId));
                    FaunaPack.Write(bait, "_lostOnBaitChance", JaltanixBaitRules.LostChance(baitId));
                    FaunaPack.Write(bait, "_requireReelingToCatch", false);
                    FaunaPack.Write(bait, "_catchTimeMinMax", new Vector2(6f, 11f));
                    FaunaPack.Write(bait, "_hookPoint", Vector3.zero);
                    List<ItemInfoWeight> weights = new List<ItemInfoWeight>();
                    // Each bait gets its own new list. Ordinary fish have weight 1 and salvage has
                    // 0.08, so one salvage entry is drawn roughly 0.08 / (n + 0.08) as often as
                    // the n ordinary fish combined. Choose identifies the bait by the reference of
                    // this list.
                    foreach (KeyValuePair<byte, Fishable> entry in fishables.Where(x => LuminousDefinitions.Ordinary(x.Key) || LuminousDefinitions.Salvage(x.Key))) {
                        ItemInfoWeight weight = new ItemInfoWeight();
                        FaunaPack.Write(weight, "fishable", entry.Value);
                        FaunaPack.Write(weight, "_weight", LuminousDefinitions.Salvage(entry.Key) ? 0.08f : 1f);
                        weights.Add(weight);
                    }
                    FaunaPack.Write(bait, "_itemWeights", weights);
                    allBaits.Add(bait);
                    Baits.Add(baitId, bait);
                }
                // Sets the preferred bait on every creature template with Hp. The Kraken gets
                // null, so no bait is marked as its preferred one.
                foreach (byte id in LuminousDefinitions.All.Where(d => d.Hp > 0).Select(d => d.ItemId)) {
                    BaitInfo preferred = id == LuminousDefinitions.Kraken ? null : Baits[LuminousDefinitions.PreferredBait(id)];
                    AccessTools.Property(typeof(Creature), "BaitForCreature").SetValue(Templates[id].GetComponent<Creature>(), preferred, null);
                }
                LuminousShops.ConfigureWeapons();
                LuminousActor.Register(Net);
                LuminousWorkbench.Register(Net);
                LuminousContainers.Register(Net);
                registered = true;
            }
            Ready = true;
            log.Info("Luminous Abyss registered: IDs120–149, 16 journal creatures (12 ordinary), 3 baits, prefab collection61409. Original prefab indices retained; Kraken loot appended.");
        } catch (Exception exception) {
            failed = true;
            log.Error("Island8 registration failed", exception);
        }
    }

    /// <summary>
    /// Reads one of GameInfo's private static byte-keyed item dictionaries by field name.
    /// </summary>
    private static Dictionary<byte, Item> Table(string key) => (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), key).GetValue(null);

    /// <summary>
    /// Clones a native donor prefab under the hidden root, hides the donor's own renderers,
    /// animators and colliders, attaches a custom visual, rewrites item and creature fields, and
    /// builds new hit and pickup colliders. It ends by checking that the clone's network component
    /// layout still matches the donor's.
    /// </summary>
    private Item Build(LuminousDefinition d) {
        // Fish listed in NativeFishCombat use a combat donor; every other definition uses its own
        // resource path.
        string donorPath = NativeFishCombat.Contains(d.ItemId) ? NativeFishCombat.Donor(d.ItemId) : d.Resource;
        GameObject donor = Resources.Load<GameObject>(donorPath);
        if (!donor) throw new InvalidOperationException("Missing native donor " + donorPath);
        GameObject clone = UnityEngine.Object.Instantiate(donor, root.transform, false);
        clone.name = d.Id;
        clone.transform.localScale = Vector3.one;
        Item item = clone.GetComponent<Item>();
        item.SetID(d.ItemId);
        GameObject visual;
        Mesh icon;
        // The original parts are disabled rather than removed, so the donor's network behaviours
        // and their order stay intact.
        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Kraken fragments get generated geometry derived from the Creature131 prefab, with the
        // arm variant chosen by ItemId, and are set as pickable items that float.
        if (LuminousKrakenLoot.Fragment(d.ItemId)) {
            visual = LuminousKrakenGeometry.Create(Visual("Creature131"), d.ItemId == LuminousDefinitions.KrakenArm, out icon);
            visual.transform.SetParent(clone.transform, false);
            clone.AddComponent<LuminousKrakenFragment>();
            FaunaPack.Write(item, "<IsQuestItem>k__BackingField", false);
            FaunaPack.Write(item, "_canPickUp", true);
            FaunaPack.Write(item, "_ignoredBySeagulls", true);
            FaunaPack.Write(item, "_sinks", false);
            FaunaPack.Write(item, "_heldPos", new Vector3(0.3f, -0.35f, -1.7f));
            FaunaPack.Write(item, "_inventoryMeshScale", 0.32f);
        } else {
            // Visual sources are tried in order: summoning visuals, then salvage visuals, then the
            // bundle prefab named "Creature" plus the ItemId. Icons follow the same order.
            GameObject authored = JaltanixSummoningVisuals.Contains(d.ItemId) ? JaltanixSummoningVisuals.Prefab(d.ItemId)
                : JaltanixSalvageVisuals.Contains(d.ItemId) ? JaltanixSalvageVisuals.Prefab(d.ItemId)
                : Visual("Creature" + d.ItemId);
            icon = JaltanixSummoningVisuals.Contains(d.ItemId) ? JaltanixSummoningVisuals.Icon(d.ItemId)
                : JaltanixSalvageVisuals.Contains(d.ItemId) ? JaltanixSalvageVisuals.Icon(d.ItemId)
                : assets.LoadAsset<Mesh>("Assets/TORTENEX_DLC_JALTANIX/Island8/Icon" + d.ItemId + ".asset");
            if (!authored || !icon) throw new InvalidOperationException("Missing Island8 authored visual " + d.ItemId);
            visual = UnityEngine.Object.Instantiate(authored, clone.transform, false);
            visual.name = "LuminousVisual";
        }
        // Only the new visual's renderers are listed, so the game shows or hides those and leaves
        // the disabled donor renderers alone.
        FaunaPack.Write(item, "_renderers", new List<Renderer>(visual.GetComponentsInChildren<Renderer>(true)));
        FaunaPack.Write(item, "_skinRenderers", new List<Renderer>());
        FaunaPack.Write(item, "_mesh", icon);
        FaunaPack.Write(item, "_worth", d.Worth);
        FaunaPack.Write(item, "_cost", 0);
        // Items with zero worth are also excluded from money NPC handling.
        FaunaPack.Write(item, "_ignoredByMoneyNPC", d.Worth == 0);
        FaunaPack.Write(item, "_weight", d.Hp > 0 ? 1f : 0.4f);
        List<Collider> colliders = new List<Collider>();
        // For creatures, each mesh in the visual gets a convex MeshCollider on the ItemPart layer.
        // Named glow and sucker meshes are skipped, and TentacleGlow is kept only for ItemId 128.
        if (d.Hp > 0) {
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true)) {
                string name = filter.name;
                if (name == "EyeGlow" || name == "GlowStripe" || name == "EelGlow" || name == "WingGlow" || name == "NeedleGlow" || name == "ScarGlow" || name == "GlassSpineGlow" || name == "Sucker") continue;
                if (name == "TentacleGlow" && d.ItemId != 128) continue;
                GameObject hit = new GameObject("Luminous hit " + name);
                hit.transform.SetParent(filter.transform, false);
                hit.layer = LayerMask.NameToLayer("ItemPart");
                hit.tag = "Item";
                MeshCollider collider = hit.AddComponent<MeshCollider>();
                collider.sharedMesh = filter.sharedMesh;
                collider.convex = true;
                // Solid only for an ordinary creature's BodyHull, EelBody or RayBody mesh; every
                // other mesh is a trigger. For example, an ordinary creature's "Fin" becomes a
                // trigger, and a non-ordinary creature's BodyHull is a trigger too.
                collider.isTrigger = !LuminousDefinitions.Ordinary(d.ItemId) || name != "BodyHull" && name != "EelBody" && name != "RayBody";
                colliders.Add(collider);
            }
        } else {
            // Non-creature items get a single box collider sized to the icon mesh bounds.
            GameObject body = new GameObject("Luminous body");
            body.transform.SetParent(clone.transform, false);
            body.layer = LayerMask.NameToLayer("ItemPart");
            body.tag = "Item";
            BoxCollider box = body.AddComponent<BoxCollider>();
            box.center = icon.bounds.center;
            box.size = icon.bounds.size;
            colliders.Add(box);
        }
        GameObject pickup = new GameObject("Luminous pickup");
        pickup.layer = clone.layer;
        pickup.tag = "Item";
        Collider pickupCollider;
        if (d.Hp > 0) {
            // First throws when no mesh has one of these hull names. That makes Build fail, and
            // with it the whole registration.
            MeshFilter hull = visual.GetComponentsInChildren<MeshFilter>(true).First(filter => filter.name == "BodyHull" || filter.name == "EelBody" || filter.name == "RayBody" || filter.name == "MantaHull" || filter.name == "Bell" || filter.name == "AbyssMantle");
            pickup.transform.SetParent(hull.transform, false);
            MeshCollider meshCollider = pickup.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = hull.sharedMesh;
            meshCollider.convex = true;
            pickupCollider = meshCollider;
        } else {
            pickup.transform.SetParent(clone.transform, false);
            BoxCollider box = pickup.AddComponent<BoxCollider>();
            box.center = icon.bounds.center;
            // Pads the box by 0.15 on each axis. For example, a bounds size of (0.4, 0.2, 0.6)
            // becomes (0.55, 0.35, 0.75).
            box.size = icon.bounds.size + Vector3.one * 0.15f;
            pickupCollider = box;
        }
        // The pickup collider is always a trigger, so it never blocks physics and is only used for
        // picking up.
        pickupCollider.isTrigger = true;
        FaunaPack.Write(item, "_worldColliders", colliders.ToArray());
        FaunaPack.Write(item, "_pickUpCollider", pickupCollider);
        Creature creature = clone.GetComponent<Creature>();
        if (creature) {
            FaunaPack.Write(creature, "_maxHp", d.Hp);
            FaunaPack.Write(creature, "_skipRandomizedWeight", true);
            FaunaPack.Write(creature, "_bossHpMultiplier", 0f);
            FaunaPack.Write(creature, "_bossTimeInSeconds", 1800f);
            // The Kraken is a MegaBoss, other definitions flagged as boss are a Boss, and the rest
            // are None.
            FaunaPack.Write(creature, "_bossType", d.ItemId == LuminousDefinitions.Kraken ? BossType.MegaBoss : LuminousDefinitions.Boss(d.ItemId) ? BossType.Boss : BossType.None);
            FaunaPack.Write(creature, "_excludeFromJournal", false);
            FaunaPack.Write(creature, "_ignoreDeathByWater", true);
            FaunaPack.Write(creature, "_dripMesh", icon);
            // Empty child objects fill the shiny state fields, so native shiny toggling has
            // objects to act on without changing the visual.
            foreach (string field in new[] { "_enableOnShiny", "_disableOnShiny" }) {
                GameObject state = new GameObject("Native shiny state");
                state.transform.SetParent(clone.transform, false);
                FaunaPack.Write(creature, field, state);
            }
            // Ordinary fish use native fish combat settings; every other creature gets boss
            // physics.
            if (LuminousDefinitions.Ordinary(d.ItemId)) NativeFishCombat.Configure(creature);
            else FaunaBossPhysics.Configure(item);
            clone.AddComponent<LuminousActor>();
            clone.AddComponent<LuminousCorpse>();
            if (d.ItemId == LuminousDefinitions.Kraken) clone.AddComponent<LuminousKrakenLoot>();
            // ItemIds 144 and up also get the fish animation component.
            if (d.ItemId >= 144) clone.AddComponent<LuminousFishAnimation>();
        }
        // Compares the ordered NetworkBehaviour types of the donor and the clone. Any component
        // added above that is a NetworkBehaviour would change this sequence and make the build
        // throw.
        if (!donor.GetComponentsInChildren<NetworkBehaviour>(true).Select(n => n.GetType()).SequenceEqual(clone.GetComponentsInChildren<NetworkBehaviour>(true).Select(n => n.GetType())))
            throw new InvalidOperationException("Island8 changed native network layout");
        return item;
    }

    /// <summary>
    /// Registration is retried and the workbench UI is ticked on every call. Everything else runs
    /// only once registration is Ready and a server or client is running.
    /// </summary>
    internal void Tick() {
        TryRegister();
        LuminousWorkbenchUI.Tick();
        if (!Ready || !Net || !Net.IsServerStarted && !Net.IsClientStarted) return;
        LuminousWorkbench.Tick();
        // The rest of the work runs at most once per unscaled second.
        if (Time.unscaledTime < scan) return;
        scan = Time.unscaledTime + 1f;
        // Access progression is refreshed only on the server.
        if (Net.IsServerStarted) RustwaterProgression.RefreshIsland8Access();
        // A destroyed island root compares as false, so after the scene unloads the island is
        // looked up again and markers are gathered fresh.
        if (!Island) {
            Markers.Clear();
            Scene scene = SceneManager.GetSceneByName("JALTANIX_Island_08");
            if (!scene.IsValid() || !scene.isLoaded) return;
            Island = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "IslandHolder")?.transform;
            if (!Island) return;
            foreach (Transform child in Island.GetComponentsInChildren<Transform>(true))
                if (child.name.StartsWith("F8_", StringComparison.Ordinal)) Markers[child.name.Substring(3)] = child;
            // World components are attached once each time the island root is found, and the
            // quest, workbench and shop helpers are bound to it.
            Island.gameObject.AddComponent<LuminousWorld>();
            Island.gameObject.AddComponent<LuminousEncounterMusic>();
            Island.gameObject.AddComponent<LuminousFacilities>();
            Island.gameObject.AddComponent<JaltanixBossHud>().Configure(JaltanixBossHudTheme.Luminous);
            LuminousQuests.Bind();
            LuminousWorkbench.Bind();
            LuminousShops.Bind();
            Island.gameObject.AddComponent<LuminousContainers>();
            Island.gameObject.AddComponent<LuminousBirds>();
        }
        // Quest logic ticks only while this island is the current scene.
        if (CurrentScene) LuminousQuests.Tick();
    }

    /// <summary>
    /// Server only. Ids without a custom template fall back to the native spawnable table. If the
    /// network spawn throws or is not server-initialized, the local clone is destroyed and the
    /// exception is rethrown.
    /// </summary>
    internal Item Spawn(byte id, Vector3 at) {
        if (!Ready || !Net.IsServerStarted) throw new InvalidOperationException("Island8 server spawn only");
        Item template = Templates.ContainsKey(id) ? Templates[id] : GameInfo.GetSpawnable(id);
        if (!template) throw new InvalidOperationException("Unknown output item");
        Item spawned = UnityEngine.Object.Instantiate(template, at, Quaternion.identity);
        try {
            Net.ServerManager.Spawn(spawned.gameObject, null, default(Scene));
            if (!spawned.IsServerInitialized) throw new InvalidOperationException("Unconfirmed Island8 spawn");
            // Starts local rigidbody simulation for the new server object.
            spawned.RigidbodySync.StartSimulateLocal(default(Vector3), default(Quaternion));
            return spawned;
        } catch {
            UnityEngine.Object.Destroy(spawned.gameObject);
            throw;
        }
    }

    /// <summary>
    /// Spawns the item above the player and puts it in their hand, storing whatever they were
    /// holding first. Any failure undoes the spawn and restores the previous hand state before
    /// rethrowing.
    /// </summary>
    internal Item Grant(Player player, byte id) {
        Item held = player.Holding.HeldItem;
        if (!JaltanixPurchaseTransactions.CanStore(player, held)) throw new InvalidOperationException("Inventory full");
        // Records whether the held item was already in the inventory, so the rollback removes only
        // an entry that this call stored.
        bool stored = held && player.Inventory.HasItemInInventory(held);
        Item granted = null;
        try {
            granted = Spawn(id, player.Transform.position + Vector3.up);
            if (held && !player.Inventory.ServerTryStoreHeldItem(held)) throw new InvalidOperationException("Inventory reservation failed");
            granted.SetSyncedHolder(player, false);
            player.Holding.SetHeldItem(granted);
            if (granted.SyncedHolder != player) throw new InvalidOperationException("Ownership failed");
            return granted;
        } catch {
            // Clears the holder before destroying, so the failed grant does not stay attached to
            // the player.
            if (granted) {
                granted.SetSyncedHolder(null, true);
                granted.DestroyItem(0, byte.MaxValue);
            }
            if (held && !stored) player.Inventory.RemoveItem(held);
            player.Holding.SetHeldItem(held);
            throw;
        }
    }

    /// <summary>
    /// Prefix: returning false replaces the native name with the definition's name. Ids without a
    /// definition return true and run the native method.
    /// </summary>
    private static bool Name(Item __instance, ref string __result) {
        LuminousDefinition definition = LuminousDefinitions.Get(__instance.ID);
        if (definition == null) return true;
        __result = definition.Name;
        return false;
    }

    /// <summary>
    /// Custom baits are recognised by the object name that registration set to the definition Id.
    /// </summary>
    private static bool BaitName(BaitInfo __instance, ref LocalizedString __result) {
        LuminousDefinition definition = LuminousDefinitions.All.FirstOrDefault(x => x.Id == __instance.name);
        if (definition == null) return true;
        __result = JaltanixLocalization.Name(definition.Id, definition.Russian, definition.English);
        return false;
    }

    private static bool BaitDescription(BaitInfo __instance, ref string __result) {
        LuminousDefinition definition = LuminousDefinitions.All.FirstOrDefault(x => x.Id == __instance.name);
        if (definition == null) return true;
        __result = definition.Hint;
        return false;
    }

    /// <summary>
    /// A definition with Hp 0 defers to the native maximum hp.
    /// </summary>
    private static bool Hp(Creature __instance, ref int __result) {
        LuminousDefinition definition = LuminousDefinitions.Get(__instance.ID);
        if (definition == null || definition.Hp == 0) return true;
        __result = definition.Hp;
        return false;
    }

    /// <summary>
    /// Postfix that calls SetDrip only for creature IDs 128 to 130.
    /// </summary>
    private static void InitializeCreature(Creature __instance) {
        if (__instance.ID >= 128 && __instance.ID <= 130) __instance.SetDrip();
    }

    /// <summary>
    /// Server-side postfix that acts only on an alive-to-dead transition of a defined creature. For
    /// example, prev 5 and next 0 records a death; prev 0 and next -3 is ignored.
    /// </summary>
    private static void HealthChanged(Creature __instance, int prev, int next, bool asServer) {
        if (!asServer || prev <= 0 || next > 0 || !LuminousDefinitions.Creature(__instance.ID)) return;
        LuminousActor actor = __instance.GetComponent<LuminousActor>();
        if (actor) actor.RecordDeath(__instance);
    }

    /// <summary>
    /// After a creature loads from a save, its actor is told to ignore the spawned corpse.
    /// </summary>
    private static void RestoredCreature(Creature __instance) {
        if (!LuminousDefinitions.Creature(__instance.ID)) return;
        LuminousActor actor = __instance.GetComponent<LuminousActor>();
        if (actor) actor.IgnoreSpawnedCorpse();
    }

    /// <summary>
    /// Prefix shared by the movement, attack and collision methods. It returns false for IDs 128 to
    /// 131, which skips the native behaviour for those creatures only.
    /// </summary>
    private static bool NativeMovement(Fish __instance) => __instance.ID < 128 || __instance.ID > 131;

    /// <summary>
    /// IDs 128 to 131 report no float points, so native floating logic has nothing to apply.
    /// </summary>
    private static bool FloatInfos(Item __instance, ref FloatInfo[] __result) {
        if (__instance.ID < 128 || __instance.ID > 131) return true;
        __result = new FloatInfo[0];
        return false;
    }

    /// <summary>
    /// IDs 128 to 131 are never moved up from under the level; the result is false and the native
    /// method is skipped.
    /// </summary>
    private static bool Rescue(Item item, ref bool __result) {
        if (!item || item.ID < 128 || item.ID > 131) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Kraken loot rules are checked first. After that, defined creatures still alive with hp above
    /// zero are excluded from world saves, and dead ones or other items follow native rules.
    /// </summary>
    private static bool SaveWorld(Item item, ref bool __result) {
        if (!item) return true;
        if (!LuminousKrakenLoot.CanSave(item)) {
            __result = false;
            return false;
        }
        if (!LuminousDefinitions.Creature(item.ID) || !item.Creature || item.Creature._hp.Value <= 0) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Prefix that rewrites the damage argument in place through the creature's actor before the
    /// native RPC applies it. Zero or negative damage is left alone.
    /// </summary>
    private static void Hit(Creature __0, ref int __2, Vector3 __3) {
        if (!__0 || !LuminousDefinitions.Creature(__0.ID) || __2 <= 0) return;
        LuminousActor actor = __0.GetComponent<LuminousActor>();
        if (actor) __2 = actor.DamageReceived(__2, __3);
    }

    /// <summary>
    /// Acts only on the server for positions on the island. The bait is found by comparing the
    /// weights list by reference, and unmatched lists fall back to CoralGrub. A junk roll from 0 to
    /// 9999 can pick a zone-based salvage item; otherwise the catch is drawn from the bait's
    /// weights adjusted for bloom and zone.
    /// </summary>
    private static bool Choose(Vector3 position, List<ItemInfoWeight> weights, ref Fishable __result) {
        LuminousPack pack = Instance;
        if (pack == null || !pack.Ready || !pack.OnIsland(position) || !pack.Net.IsServerStarted) return true;
        KeyValuePair<byte, BaitInfo> match = pack.Baits.FirstOrDefault(x => (object)x.Value.ItemWeights == weights);
        byte baitId = match.Value ? match.Key : LuminousDefinitions.CoralGrub;
        Vector3 local = pack.Island.InverseTransformPoint(position);
        LuminousFishingZone zone = LuminousSalvageRules.Zone(local.x, local.z);
        if (LuminousSalvageRules.IsJunk(baitId, UnityEngine.Random.Range(0, 10000))) {
            __result = pack.fishables[LuminousSalvageRules.Junk(zone, UnityEngine.Random.Range(0, 100))];
            return false;
        }
        float[] chances = LuminousDefinitions.Weights(baitId, LuminousWorld.Bloom);
        LuminousSalvageRules.DeepWeights(chances, zone);
        // The integer roll is turned into a fraction; for example, 250000 becomes 0.25.
        __result = pack.fishables[LuminousDefinitions.SelectCatch(chances, UnityEngine.Random.Range(0, 1000000) / 1e6, false)];
        return false;
    }

    /// <summary>
    /// Tempest baits always go to native handling, and so does anything off the island. On the
    /// island, returning false suppresses the native search whenever this code does not hook
    /// anything itself.
    /// </summary>
    private static bool Fishing(CreatureManager __instance, Bait bait) {
        if (bait && TempestPack.Instance != null && TempestPack.Instance.Baits.Contains(bait.Info)) return true;
        LuminousPack pack = Instance;
        if (pack == null || !pack.Ready || !bait.Info || !pack.OnIsland(bait.transform.position)) return true;
        if (!pack.Net.IsServerStarted || !bait.FishingRod || !bait.FishingRod.Holder) return false;
        Player holder = bait.FishingRod.Holder;
        int index = GameInfo.GetIndexOfBait(bait.Info);
        // The bait index is 1-based. For index 3, the player's current bait must be 3, _ownedBaits
        // must hold at least three entries with _ownedBaits[2] at 1 or more, and nothing may
        // already be on the bait.
        if (index < 1 || holder.Inventory.CurBait != index || holder.Inventory._ownedBaits.Count < index || holder.Inventory._ownedBaits[index - 1] < 1 || bait.ServerItemOnBait) return false;
        float nativeLevel = FaunaPack.Read<float>(__instance, "_minBaitLevel");
        Vector3 local = pack.Island.InverseTransformPoint(bait.transform.position);
        bool central = LuminousSalvageRules.Zone(local.x, local.z) == LuminousFishingZone.Abyss;
        // In the Abyss zone, the bait must sink at least 0.4 below the water height. With a native
        // level of 5 and a water height of 10, the limit is 9.6.
        float surface = central ? Mathf.Max(nativeLevel, WaterManager.WaterHeight - 0.4f) : nativeLevel;
        if (bait.transform.position.y >= surface || bait.TimeUnderWater < bait.RandomizedCatchTime || Time.time - bait.FishingRod.TimeOfEquip < 0.25f) return false;
        // The attempt component stays on the bait. The first qualifying call rolls; later calls,
        // with Reason set to "rolled", go straight to CentralHook until a spawn marks the attempt
        // finished.
        JaltanixBossBaitAttempt attempt = bait.GetComponent<JaltanixBossBaitAttempt>();
        if (!attempt) attempt = bait.gameObject.AddComponent<JaltanixBossBaitAttempt>();
        attempt.Surface = surface;
        if (attempt.Spawned) return false;
        if (attempt.Reason == "rolled") return CentralHook(__instance, bait, central, nativeLevel);
        attempt.Reason = "rolled";
        KeyValuePair<byte, BaitInfo> match = pack.Baits.FirstOrDefault(x => x.Value == bait.Info);
        byte id = LuminousDefinitions.SelectCatch(LuminousDefinitions.Weights(match.Value ? match.Key : LuminousDefinitions.CoralGrub, LuminousWorld.Bloom), UnityEngine.Random.Range(0, 1000000) / 1e6, true);
        // Ordinary results, an existing boss, or a rolled creature that is already alive all fall
        // through to normal hooking.
        if (LuminousDefinitions.Ordinary(id) || BossManager.Boss) return CentralHook(__instance, bait, central, nativeLevel);
        if (LuminousActor.Alive(id)) return CentralHook(__instance, bait, central, nativeLevel);
        // Spawns the rolled creature 12 units along world forward from the bait and engages the
        // angler, then uses up the bait and resets its underwater timer.
        pack.Spawn(id, bait.transform.position + Vector3.forward * 12f).GetComponent<LuminousActor>().EngagedBy = holder;
        attempt.Spawned = true;
        holder.Inventory.ServerOnBaitUsed();
        bait.ResetTimeUnderWater();
        return false;
    }

    /// <summary>
    /// Outside the Abyss, or below the native level, it returns true so native hooking runs.
    /// Otherwise it resets the timer, picks a catch with Choose and invokes the native HookItem by
    /// reflection. If Choose passes through and leaves the fishable null, nothing is hooked.
    /// </summary>
    private static bool CentralHook(CreatureManager manager, Bait bait, bool central, float nativeLevel) {
        if (!central || bait.transform.position.y < nativeLevel) return true;
        bait.ResetTimeUnderWater();
        Fishable fishable = null;
        Choose(bait.transform.position, bait.Info.ItemWeights, ref fishable);
        if (fishable && fishable.ItemToSpawn) NativeHook.Invoke(manager, new object[] { fishable.ItemToSpawn, bait });
        return false;
    }

    /// <summary>
    /// Helpers are shut down before unpatching, then templates are destroyed and the bundle is
    /// unloaded with false, so assets already loaded stay in memory.
    /// </summary>
    public void Dispose() {
        LuminousEncounterMusic.Shutdown();
        LuminousContainers.Shutdown();
        LuminousWorkbench.Shutdown();
        LuminousActor.Shutdown();
        LuminousWorkbenchUI.Shutdown();
        LuminousQuests.Shutdown();
        LuminousShops.Shutdown();
        patch?.UnpatchSelf();
        if (root) UnityEngine.Object.Destroy(root);
        if (assets) assets.Unload(false);
        Instance = null;
    }

    /// <summary>
    /// Resolved once when the type initialises; CentralHook invokes it with the item to spawn and
    /// the bait.
    /// </summary>
    private static readonly MethodInfo NativeHook = AccessTools.Method(typeof(CreatureManager), "HookItem");
}
