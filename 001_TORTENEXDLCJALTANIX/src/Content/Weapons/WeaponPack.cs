/*
 * Adds three extra weapons to the game by cloning stock weapon prefabs into hidden templates,
 * restyling them with visuals, audio and icons from a weapon asset bundle, and registering them in
 * the game's item tables and in a runtime networked prefab collection. Start installs all Harmony
 * patches once and publishes the static _instance, which the static patch methods use to reach the
 * module. The GameInfo.Awake postfix then calls TryRegister, which retries until the stock items
 * and a single NetworkManager exist, builds the templates, and registers them before any network
 * session starts. Most other patches act only on weapons carrying a JaltanixWeapon marker or the
 * item ID 242. Any registration error disables the module and rolls back through RemoveTemplates,
 * which Dispose also runs after unpatching.
 */
using BepInEx.Configuration;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Skins;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    /// <summary>
    /// Owns the Harmony instance, the template root, the loaded weapon bundle and the prefab
    /// collection, and releases all of them in RemoveTemplates.
    /// </summary>
    internal sealed class WeaponPack : ICoreModule, IDisposable
    {
        /// <summary>
        /// Key of the runtime prefab collection that this module creates and later removes.
        /// TryRegister fails if a collection with this key already exists.
        /// </summary>
        private const ushort CollectionId = 61406;
        /// <summary>
        /// The one live module. Static patch methods reach it through this field, and Start refuses
        /// a second one while it is set.
        /// </summary>
        private static WeaponPack _instance;
        private readonly ContentCatalog _catalog;
        private CoreLog _log;
        private Harmony _harmony;
        private GameObject _templateRoot;
        private NetworkManager _manager;
        private PrefabObjects _prefabs;
        private AssetBundle _weaponAssets;
        /// <summary>
        /// Set when registration throws or on Dispose, and never cleared, so TryRegister stops
        /// retrying for good.
        /// </summary>
        private bool _failed;
        private bool _ready;
        /// <summary>
        /// Earliest realtimeSinceStartup for the next TryRegister attempt, so retries run at most
        /// once per second.
        /// </summary>
        private float _nextAttempt;
        /// <summary>
        /// Built weapon templates keyed by item ID. RemoveTemplates uses it to find the table
        /// entries it owns.
        /// </summary>
        private readonly Dictionary<byte, Weapon> _templates = new Dictionary<byte, Weapon>();
        /// <summary>
        /// Weapons built and registered, in this order. Their item IDs 240, 241 and 242 are the
        /// values tested across the patches below.
        /// </summary>
        private readonly WeaponDefinition[] _definitions =
        {
            WeaponDefinition.Barracuda,
            WeaponDefinition.Magnum,
            WeaponDefinition.AK
        };

        public string Id { get { return "jaltanix.weapons"; } }
        internal WeaponPack(ContentCatalog catalog, ConfigFile config)
        {
            _catalog = catalog;
        }

        /// <summary>
        /// Installs every patch before any registration takes place. A target method that cannot be
        /// found throws from Patch and aborts Start partway through.
        /// </summary>
        public void Start(CoreLog log)
        {
            _log = log;
            // Only one module may exist, because the static patches send everything to a single
            // _instance.
            if (_instance != null) throw new InvalidOperationException("Weapon pack already initialized.");
            _instance = this;
            _harmony = new Harmony("jaltanix.tortenex.dlc.weapons");
            JaltanixWeaponInfo.Install(_harmony);
            JaltanixMuzzleEffects.Install(_harmony);
            BarracudaFalloff.Install(_harmony);
            // Registration is driven from GameInfo.Awake, because the stock item tables it extends
            // are only available after that point.
            Patch(typeof(GameInfo), "Awake", null, "AfterGameInfo");
            Patch(typeof(Item), "GetName", "GetName");
            Patch(typeof(Weapon), "Awake", null, "AfterWeaponAwake");
            Patch(typeof(Weapon), "PrimaryInput", "BeforePrimary");
            Patch(typeof(Weapon), "Shoot", "AuthorizeShot");
            // Adds a transpiler to Weapon.Shoot next to the AuthorizeShot prefix. It sends the two
            // native recoil calls through NativeCameraRecoil and NativeToolRecoil.
            _harmony.Patch(AccessTools.Method(typeof(Weapon), "Shoot"), null, null,
                new HarmonyMethod(typeof(WeaponPack), "SingleAKRecoilPath"));
            Patch(typeof(Weapon), "AddModelRecoil", "BeforeAKNativeRecoil");
            Patch(typeof(Attachments), "get_ScreenRecoilAmount", null, "FinalAKVectorRecoil");
            Patch(typeof(Attachments), "get_ModelRecoilRot", null, "FinalAKVectorRecoil");
            Patch(typeof(Attachments), "get_ModelRecoilPos", null, "FinalAKPositionRecoil");
            // A single postfix covers all eight scalar recoil getters. FinalAKScalarRecoil uses
            // __originalMethod.Name to decide which getter it is overriding.
            foreach (string p in new[] { "WeaponRecoilMulti", "AdsRecoilPosMulti", "AdsRecoilRotMulti",
                "AdsRecoilSpringMulti", "RecoilSpringPos", "RecoilDamperPos", "RecoilSpringRot", "RecoilDamperRot" })
                Patch(typeof(Attachments), "get_" + p, null, "FinalAKScalarRecoil");
            Patch(typeof(Weapon), "OnPickUp", null, "AfterPickup");
            Patch(typeof(Weapon), "SecondaryInput", "CancelCosmetic");
            Patch(typeof(Weapon), "ReloadInput", "CancelCosmetic");
            Patch(typeof(Tool), "PlayInspectAnim", "InspectCosmetic");
            Patch(typeof(Tool), "TryActivateAnimatedHands", "UsePlayerHands");
            Patch(typeof(PlayerHands), "MoveHandToItem", "FollowJaltanixGrip");
            Patch(typeof(AudioManager), "Start", null, "RegisterAudio");
            Patch(typeof(Weapon), "ShootEffects", null, "AfterShootEffects");
            Patch(typeof(Attachments), "OnBarrelChange", null, "AfterAKBarrelChange");
            Patch(typeof(Attachments), "GetAttachmentCost", "AKAttachmentCost");
            Patch(typeof(Weapon), "OnDrop", null, "AfterDrop");
            Patch(typeof(InventorySlot), "SetItem", null, "AfterSlotItem");
            JaltanixCosmetics.Install(_harmony);
            _log.Info("Stage02 weapon module ready; awaiting vanilla item catalog.");
            JaltanixHolographic.Install(_harmony);
            JaltanixVerticalForegrip.Install(_harmony);
        }
        /// <summary>
        /// Patches a method that is looked up by name with this class's methods named by prefix and
        /// postfix, where null means none. A missing target throws MissingMethodException instead
        /// of being skipped.
        /// </summary>
        private void Patch(Type type, string method, string prefix, string postfix = null)
        {
            var original = AccessTools.Method(type, method);
            if (original == null) throw new MissingMethodException(type.FullName, method);
            _harmony.Patch(original,
                prefix == null ? null : new HarmonyMethod(typeof(WeaponPack), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(WeaponPack), postfix));
        }
        /// <summary>
        /// A static bridge from the GameInfo.Awake postfix to the live module. It does nothing
        /// before Start or after Dispose.
        /// </summary>
        private static void AfterGameInfo() { if (_instance != null) _instance.TryRegister(); }
        /// <summary>
        /// Plain returns leave registration pending so a later call can retry it. Throws are final:
        /// the catch sets _failed and rolls back whatever was already built.
        /// </summary>
        internal void TryRegister()
        {
            // For example, a call at 10.2 s sets the next attempt to 11.2 s, so a call at 10.8 s
            // returns at once. After _ready or _failed, every call returns at once.
            if (_ready || _failed || Time.realtimeSinceStartup < _nextAttempt) return;
            _nextAttempt = Time.realtimeSinceStartup + 1f;
            try
            {
                // Waits until stock spawnables 68 and 66 exist, which means the item tables are
                // filled.
                if (GameInfo.GetSpawnable(68) == null || GameInfo.GetSpawnable(66) == null) return;
                JaltanixHolographic.Register();
                JaltanixVerticalForegrip.Register();
                var instances = NetworkManager.Instances;
                // Retries until exactly one NetworkManager instance exists.
                if (instances.Count != 1) return;
                _manager = instances[0];
                // Prefabs must be added before a server or client starts, so an already running
                // session is treated as a permanent failure.
                if (_manager.IsServerStarted || _manager.IsClientStarted)
                    throw new InvalidOperationException("Registration must finish before a network session starts. Restart the game.");
                if (_manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, false) != null)
                    throw new InvalidOperationException("JALTANIX prefab collection ID collision: " + CollectionId);
                // Checks all three definitions against the ID, item and name tables before
                // anything is created. A collision therefore aborts before any object exists.
                foreach (var d in _definitions)
                    if (Items("_idToSpawnable").ContainsKey(d.ItemId) ||
                        Items("_allItems").ContainsKey(d.ItemId) || Names().ContainsKey(d.Id))
                        throw new InvalidOperationException("JALTANIX item ID collision: " + d.Id);
                // The root is inactive and survives scene loads. Clones placed under it do not run
                // as live objects.
                _templateRoot = new GameObject("JALTANIX weapon templates (inactive)");
                _templateRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateRoot);
                _weaponAssets = LoadWeaponAssets();
                // Builds every template before creating the prefab collection. A Build failure
                // then leaves no collection to remove.
                foreach (var d in _definitions) _templates.Add(d.ItemId, Build(d));
                // Passing true creates the collection under CollectionId. The earlier call with
                // false only checked that the key was free.
                _prefabs = _manager.GetPrefabObjects<SinglePrefabObjects>(CollectionId, true);
                foreach (var d in _definitions)
                {
                    var w = _templates[d.ItemId];
                    _prefabs.AddObject(w.GetComponent<NetworkObject>(), true, true);
                    Items("_idToSpawnable").Add(d.ItemId, w);
                    Items("_allItems").Add(d.ItemId, w);
                    Names().Add(d.Id, w);
                    // Each template is added to the networked collection and the three GameInfo
                    // tables under its ID and name, then handed to the content catalog.
                    _catalog.Register(d);
                }
                _ready = true;
                _log.Info("Stage02 weapons registered: jaltanix.barracuda12=240, jaltanix.heavymagnum=241; FishNet collection=61406, slots=0/1/2; jaltanix.ak=242 (Island 7 hook only).");
            }
            catch (Exception ex)
            {
                // Marks the module as failed so it never retries, then removes whatever was built
                // or registered before the error.
                _failed = true;
                _log.Error("Stage02 weapon registration disabled", ex);
                RemoveTemplates();
            }
        }
        /// <summary>
        /// Clones a stock weapon resource into the inactive template root and turns it into an
        /// independent weapon. It gives the clone its own ID, prices, WeaponInfo, bullet-upgrade
        /// array, magazine, fire-rate, spread and recoil data, plus the bundle visual. Each check
        /// throws, which makes TryRegister roll back.
        /// </summary>
        private Weapon Build(WeaponDefinition definition)
        {
            var baseObject = Resources.Load<GameObject>(definition.BaseResource);
            if (baseObject == null) throw new InvalidOperationException("Missing vanilla resource: " + definition.BaseResource);
            var original = baseObject.GetComponent<Weapon>();
            // Checks the ID of the base weapon: 242 needs a base with ID 54, automatic definitions
            // need 68, and the rest need 66.
            if (original == null || original.ID != (definition.ItemId == 242 ? (byte)54 : definition.Automatic ? (byte)68 : (byte)66))
                throw new InvalidOperationException("Vanilla weapon identity changed: " + definition.BaseResource);
            var vanilla = Read<BulletUpgrade[]>(original.Attachments, "_bulletUpgrades");
            var vanillaInfo = Read<WeaponInfo>(original, "_weaponInfo");
            int vanillaPellets = Read<int>(original, "_projectileCountPerShot");
            _log.Info(string.Format(CultureInfo.InvariantCulture,
                "Vanilla {0}: id={1}, damage={2}..{3}/projectile, count={4}, interval={5}, spread={6}, mag={7}, projectileType={8}",
                baseObject.name, original.ID, vanilla[0].Damage, vanilla[vanilla.Length - 1].Damage,
                vanillaPellets, Read<float>(original, "_timeBetweenShots"), Read<float>(original, "_spread"),
                original.Attachments.AmmoPerMag, vanillaInfo.ProjectileType));
            // The base must fire 25 projectiles per shot for item 240 and 1 for the others. The
            // clone keeps this count, because only per-projectile damage is replaced.
            if (vanillaPellets != (definition.ItemId == 240 ? 25 : 1))
                throw new InvalidOperationException("Vanilla pellet count changed.");
            var clone = UnityEngine.Object.Instantiate(baseObject, _templateRoot.transform, false);
            clone.name = definition.Id;
            var weapon = clone.GetComponent<Weapon>();
            weapon.SetID(definition.ItemId);
            // Item 242 costs JaltanixAKShop.Price, 240 costs 650000 and 241 costs 900000; worth is
            // half the cost in each case. AfterWeaponAwake writes the same values again on every
            // instance.
            Write(weapon, "_cost", definition.ItemId == 242 ? JaltanixAKShop.Price :
                definition.ItemId == 240 ? 650000 : 900000);
            Write(weapon, "_worth", definition.ItemId == 242 ? JaltanixAKShop.Price / 2 :
                definition.ItemId == 240 ? 325000 : 450000);
            var marker = clone.AddComponent<JaltanixWeapon>();
            marker.DefinitionId = definition.Id;
            marker.DisplayName = definition.DisplayName;
            marker.ReloadSeconds = definition.ReloadSeconds;
            marker.Automatic = definition.Automatic;
            // Only non-automatic weapons get JaltanixSemiAuto, which the PrimaryInput and Shoot
            // prefixes use to gate shots.
            if (!definition.Automatic)
                clone.AddComponent<JaltanixSemiAuto>();
            AttachVisual(clone, definition);
            // A new WeaponInfo keeps the stock projectile type, force, gravity, effects and boat
            // force, and only replaces damage. This keeps the clone from sharing the original's
            // object.
            var info = new WeaponInfo
            {
                Weapon = weapon,
                ProjectileType = vanillaInfo.ProjectileType,
                ProjectileDamage = definition.Damage,
                ProjectileForce = vanillaInfo.ProjectileForce,
                ProjectileGravity = vanillaInfo.ProjectileGravity,
                ShootVFX = vanillaInfo.ShootVFX,
                BoatForceOverride = vanillaInfo.BoatForceOverride
            };
            Write(weapon, "_weaponInfo", info);
            // Builds a fresh upgrade array of the same length as the stock one, so the tier count
            // stays the same.
            var upgrades = new BulletUpgrade[vanilla.Length];
            int upgradeMax = upgrades.Length - 1;
            for (int i = 0; i < upgrades.Length; i++)
            {
                upgrades[i] = new BulletUpgrade();
                // Item 242 runs linearly from 100 to 350. With six tiers (upgradeMax 5), tier 2
                // gives 100 + RoundToInt(250 × 2 / 5) = 200. Other items add 8% per tier, so a
                // Damage of 50 at tier 3 gives RoundToInt(50 × 1.24) = 62.
                Write(upgrades[i], "_damage", definition.ItemId == 242
                    ? (i == 0 ? 100 : i == upgradeMax ? 350 :
                        100 + Mathf.RoundToInt(250f * i / upgradeMax))
                    : Mathf.RoundToInt(definition.Damage * (1f + 0.08f * i)));
                // Tier 0 is free. Higher tiers are priced by UpgradePrice.
                int upgradeCost = i == 0 ? 0 : UpgradePrice(definition.ItemId, i);
                Write(upgrades[i], "_cost", upgradeCost);
            }
            Write(weapon.Attachments, "_bulletUpgrades", upgrades);
            TORTENEX.DLC.JALTANIX.Progression.RustwaterWeaponProgression.ConfigureTemplate(weapon);
            Write(weapon.Attachments, "_defaultAmmoPerMag", definition.Magazine);
            // Extended magazines hold 40 rounds on item 242 and 10 on item 241. Item 240 keeps its
            // normal magazine size, so extending it adds no rounds.
            Write(weapon.Attachments, "_extendedAmmoPerMag", definition.ItemId == 242 ? 40 :
                definition.ItemId == 241 ? 10 : definition.Magazine);
            if (definition.ItemId == 241)
                Write(weapon.Attachments, "_extendedMagCost", 500000);
            Write(weapon, "_fullAuto", definition.Automatic);
            Write(weapon, "_timeBetweenShots", definition.ShotInterval);
            Write(weapon, "_spread", definition.Spread);
            // Set to false so semi-automatic shots are not blocked by the shoot animation;
            // JaltanixSemiAuto controls the timing instead.
            Write(weapon, "_noShootingDuringShootAnim", false);
            // Scales the recoil of every barrel attachment, inactive ones included, by the
            // definition's multiplier. For item 242, JaltanixAKRecoil and the getter postfixes
            // further down may also adjust it.
            foreach (var barrel in clone.GetComponentsInChildren<BarrelAttachment>(true))
            {
                Write(barrel, "_screenRecoilAmount", barrel.ScreenRecoilAmount * definition.RecoilMultiplier);
                Write(barrel, "_modelRecoilPos", barrel.ModelRecoilPos * definition.RecoilMultiplier);
                Write(barrel, "_modelRecoilRot", barrel.ModelRecoilRot * definition.RecoilMultiplier);
            }
            if (definition.ItemId == 242)
                JaltanixAKRecoil.Configure(weapon);
            // Last guard against the clone still pointing at the stock WeaponInfo or upgrade
            // array, which would change the vanilla weapon as well.
            if (ReferenceEquals(info, vanillaInfo) || Read<BulletUpgrade[]>(weapon.Attachments, "_bulletUpgrades") == vanilla)
                throw new InvalidOperationException("Shared weapon data detected.");
            _log.Info(definition.DisplayName + ": " + definition.Damage + " x " + vanillaPellets +
                " damage, " + definition.Magazine + " rounds; independent data verified.");
            return weapon;
        }
        /// <summary>
        /// Looks for the bundle file in the plugin assembly's folder. A missing file or a failed
        /// load throws, which aborts registration.
        /// </summary>
        private AssetBundle LoadWeaponAssets()
        {
            string root = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
            string path = Path.Combine(root, "tortenex_dlc_jaltanix_weapons.bundle");
            if (!File.Exists(path)) throw new FileNotFoundException("Missing JALTANIX weapon asset bundle.", path);
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) throw new InvalidOperationException("Unable to load JALTANIX weapon asset bundle: " + path);
            _log.Info("Stage03A weapon asset bundle loaded: " + Path.GetFileName(path));
            return bundle;
        }
        /// <summary>
        /// Puts the bundle visual on a cloned weapon so that its Muzzle child sits on the stock
        /// muzzle anchor. It then parents the visual to the animated Gun bone, moves it so its
        /// RightGrip meets the hand grip, and realigns the first sight's ADS position to the
        /// visual's SightLine. It also joins the visual's renderers to the weapon's list and binds
        /// the skin, shell, icon, attachment, hand and audio parts.
        /// </summary>
        private void AttachVisual(GameObject clone, WeaponDefinition definition)
        {
            var visualPrefab = _weaponAssets.LoadAsset<GameObject>(definition.VisualAsset);
            if (visualPrefab == null) throw new InvalidOperationException("Missing visual in JALTANIX bundle: " + definition.VisualAsset);
            var visible = clone.transform.Find(definition.VisibleRenderer);
            var baseRenderer = visible == null ? null : visible.GetComponent<Renderer>();
            if (baseRenderer == null) throw new InvalidOperationException("Vanilla visible renderer changed: " + definition.VisibleRenderer);
            var muzzleAnchor = clone.transform.Find(definition.MuzzleAnchor);
            if (muzzleAnchor == null) throw new InvalidOperationException("Vanilla muzzle anchor changed: " + definition.MuzzleAnchor);
            // Item 242 hides only the stock visible renderer. The other weapons go through every
            // renderer.
            if (definition.ItemId == 242) baseRenderer.enabled = false;
            else
                foreach (var stockRenderer in clone.GetComponentsInChildren<Renderer>(true))
                    // Keep Barracuda's/Magnum's attached sights visible; hide only the
                    // vanilla body mesh, whose silhouette is behind the separately placed JALTANIX visual.
                    if (stockRenderer.GetComponentInParent<Attachment>(true) == null)
                        stockRenderer.enabled = false;
            // The visual starts as a child of the clone root so the alignment below can work in
            // clone-local space.
            var visual = UnityEngine.Object.Instantiate(visualPrefab, clone.transform, false);
            visual.name = definition.VisualAsset;
            JaltanixVisualQuality.Weapon(visual.transform, definition.ItemId);
            var visualMuzzle = visual.transform.Find("Muzzle");
            if (visualMuzzle == null) throw new InvalidOperationException("JALTANIX visual has no Muzzle: " + definition.VisualAsset);
            // Rotates the visual so that, relative to the clone, it faces the same way as the
            // stock muzzle anchor.
            visual.transform.localRotation = Quaternion.Inverse(clone.transform.rotation) * muzzleAnchor.rotation;
            Vector3 muzzleWorld = clone.transform.InverseTransformPoint(muzzleAnchor.position);
            // Subtracts the rotated and scaled offset of the visual's own Muzzle child, so that
            // this child lands on the anchor's clone-local point.
            visual.transform.localPosition = muzzleWorld -
                visual.transform.localRotation * Vector3.Scale(visual.transform.localScale,
                    visualMuzzle.localPosition);
            var renderer = visual.GetComponentInChildren<Renderer>(true);
            var previousBounds = renderer.bounds;
            var sway = clone.GetComponent<Weapon>().SwayTransform;
            if (sway == null || sway == clone.transform || !sway.IsChildOf(clone.transform))
                throw new InvalidOperationException("Invalid vanilla sway branch: " + definition.Id);
            var rig = sway.Find("Rig/Gun");
            if (rig == null) throw new InvalidOperationException("Missing JALTANIX base animated Gun bone.");
            // Preserve the visual's already-final muzzle transform while making the
            // vanilla Gun animation the parent for recoil, attachments and ADS.
            visual.transform.SetParent(rig, true);
            // Moves the visual so its RightGrip lands on the grip centre of the right hand model.
            // This can pull the muzzle off the anchor, and the muzzleError in the log below
            // measures that distance.
            visual.transform.position += JaltanixHandRig.GripCentre(clone.GetComponent<Weapon>().HandModelRight) -
                visual.transform.Find("RightGrip").position;
            var sightLine = visual.transform.Find("SightLine");
            if (sightLine == null) throw new InvalidOperationException("JALTANIX visual has no SightLine: " + definition.Id);
            var sights = Read<List<Sight>>(clone.GetComponent<Weapon>().Attachments, "_sights");
            var vanillaAds = sights[0].AdsPos;
            // Uses the sight line's position in sway space. Negating its x and y moves the ADS
            // offset so the sight line is centred, and the stock ADS depth z is kept.
            var sightWorld = sway.InverseTransformPoint(sightLine.position);
            var aligned = new Vector3(-sightWorld.x, -sightWorld.y, vanillaAds.z);
            Write(sights[0], "_adsPos", aligned);
            _log.Info("JALTANIX visual ADS: weapon=" + definition.Id +
                "; old=" + vanillaAds.ToString("F6") +
                "; new=" + aligned.ToString("F6") +
                "; muzzleError=" + Vector3.Distance(visualMuzzle.position, muzzleAnchor.position).ToString("F6"));
            renderer.gameObject.layer = baseRenderer.gameObject.layer;
            // Builds a list of the clone's existing renderers plus every visual renderer, each set
            // to the stock renderer's layer, and writes that list back into the weapon.
            var renderers = new List<Renderer>(Read<List<Renderer>>(clone.GetComponent<Weapon>(), "_renderers"));
            foreach (var item in visual.GetComponentsInChildren<Renderer>(true))
            {
                item.gameObject.layer = baseRenderer.gameObject.layer;
                renderers.Add(item);
            }
            Write(clone.GetComponent<Weapon>(), "_renderers", renderers);
            var marker = clone.GetComponent<JaltanixWeapon>();
            marker.Visual = visual.transform;
            marker.VanillaSkinRenderer = baseRenderer;
            if (definition.ItemId == 242) baseRenderer.enabled = false;
            JaltanixSkinCatalog.Bind(clone.GetComponent<Weapon>());
            if (definition.ItemId == 240)
            {
                marker.ShellEjection = visual.transform.Find("ShellEjectSocket").GetComponent<ParticleSystem>();
                if (marker.ShellEjection == null) throw new InvalidOperationException("Missing Barracuda shell emitter.");
                // Clearing the stock casing particle stops double shells; JaltanixWeapon.EjectShell
                // uses the bundle emitter instead.
                Write(clone.GetComponent<Weapon>(), "_casingParticle", null);
            }
            if (definition.ItemId == 242)
            {
                marker.ShellEjection = visual.transform.Find("ShellEjectSocket").GetComponent<ParticleSystem>();
                if (!marker.ShellEjection) throw new InvalidOperationException("Missing AK shell emitter");
                Write(clone.GetComponent<Weapon>(), "_casingParticle", null);
            }
            // The icon is loaded under the visual asset name with "Visual" replaced by "Icon". The
            // audio and muzzle lookups below strip "Visual" to get their prefix.
            marker.Icon = _weaponAssets.LoadAsset<Texture2D>(definition.VisualAsset.Replace("Visual", "Icon"));
            if (marker.Icon == null) throw new InvalidOperationException("Missing custom icon: " + definition.Id);
            JaltanixAttachmentVisuals.Bind(clone.GetComponent<Weapon>(), visual.transform);
            JaltanixAttachmentVisuals.ReplaceMuzzles(clone.GetComponent<Weapon>(), visual.transform, _weaponAssets,
                definition.VisualAsset.Replace("Visual", ""));
            BindHands(clone.GetComponent<Weapon>(), visual.transform);
            BindAudio(clone.GetComponent<Weapon>(), marker, definition.VisualAsset.Replace("Visual", ""));
            clone.AddComponent<JaltanixMechanicalVisual>();
            _log.Info("JALTANIX visual reference: weapon=" + definition.Id + "; visible=" +
                TransformInfo(visible) + "; visible.renderer.bounds=" + baseRenderer.bounds.ToString("F6") +
                "; parent=" + TransformInfo(sway) + "; bounds.beforeParenting=" + previousBounds.ToString("F6") + "; bounds.afterParenting=" +
                renderer.bounds.ToString("F6"));
            LogVisual(clone.GetComponent<JaltanixWeapon>(), "template");
        }
        /// <summary>
        /// Builds a log line with the transform's hierarchy path and its local position, rotation,
        /// scale and world scale.
        /// </summary>
        private static string TransformInfo(Transform value)
        {
            return TransformPath(value) +
                " localPosition=" + value.localPosition.ToString("F6") +
                " localRotation=" + value.localRotation.ToString("F6") +
                " localScale=" + value.localScale.ToString("F6") +
                " lossyScale=" + value.lossyScale.ToString("F6");
        }
        /// <summary>
        /// Recursively joins names from the root down, for example "Root/Rig/Gun".
        /// </summary>
        private static string TransformPath(Transform value)
        {
            return value.parent == null ? value.name : TransformPath(value.parent) + "/" + value.name;
        }
        /// <summary>
        /// Logs where a weapon's visual sits and how it renders. The template and every Awake copy
        /// log it, so the two can be compared.
        /// </summary>
        private void LogVisual(JaltanixWeapon marker, string phase)
        {
            if (marker.Visual == null) return;
            _log.Info("JALTANIX visual created: weapon=" + marker.DefinitionId +
                "; phase=" + phase +
                "; parent path=" + TransformPath(marker.Visual.parent) +
                "; " + TransformInfo(marker.Visual) +
                "; parent.lossyScale=" + marker.Visual.parent.lossyScale.ToString("F6") +
                "; part count=" + marker.Visual.GetComponentsInChildren<MeshFilter>(true).Length +
                "; renderer.bounds=" + marker.Visual.GetComponentInChildren<Renderer>(true).bounds.ToString("F6") +
                "; layer=" + marker.Visual.gameObject.layer +
                "; shader=" + marker.Visual.GetComponentInChildren<Renderer>(true).sharedMaterial.shader.name);
        }
        /// <summary>
        /// Prefix on Item.GetName: returning false replaces the name only for marked items, and
        /// every other item keeps the stock name.
        /// </summary>
        private static bool GetName(Item __instance, ref string __result)
        {
            var marker = __instance.GetComponent<JaltanixWeapon>();
            if (marker == null) return true;
            // Item 242 gets a fixed name that switches on the FaunaNames.Russian flag. The other
            // marked weapons use their definition's DisplayName.
            __result = __instance.ID == 242
                ? TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian ? "Калаш" : "AK"
                : marker.DisplayName;
            return false;
        }
        /// <summary>
        /// Postfix on Weapon.Awake for every weapon instance, including network spawns of the
        /// templates. It writes the fixed costs again and sets the reload animation speed from the
        /// marker.
        /// </summary>
        private static void AfterWeaponAwake(Weapon __instance)
        {
            var marker = __instance.GetComponent<JaltanixWeapon>();
            if (marker == null) return;
            // For example, item 240 gets a cost of 650000 and a worth of 325000. The worth is
            // always half the cost, matching the values Build wrote.
            if (__instance.ID == 240) { Write(__instance, "_cost", 650000); Write(__instance, "_worth", 325000); }
            if (__instance.ID == 241) { Write(__instance, "_cost", 900000); Write(__instance, "_worth", 450000); }
            if (__instance.ID == 242) { Write(__instance, "_cost", JaltanixAKShop.Price); Write(__instance, "_worth", JaltanixAKShop.Price / 2); }
            if (_instance != null) _instance.LogVisual(marker, "instance Awake");
            // Throws MissingFieldException if the weapon has no _anim field. This runs only for
            // marked weapons.
            var animation = Read<Animation>(__instance, "_anim");
            foreach (string name in new[] { "Reload", "ReloadLast" })
            {
                var state = animation[name];
                // The speed is clip length divided by target seconds. A 3 s clip with
                // ReloadSeconds of 2 plays at 1.5 and ends in 2 s.
                if (state != null) state.speed = state.length / marker.ReloadSeconds;
            }
        }
        /// <summary>
        /// Prefix on Weapon.Shoot: weapons without JaltanixSemiAuto always shoot. Semi-automatic
        /// ones shoot only when ConsumePermit grants a permit.
        /// </summary>
        private static bool AuthorizeShot(Weapon __instance)
        {
            var semi = __instance.GetComponent<JaltanixSemiAuto>();
            return semi == null || semi.ConsumePermit();
        }
        /// <summary>
        /// Postfix on OnPickUp that lets the semi-auto component know it is equipped. AfterDrop
        /// undoes this with Detach.
        /// </summary>
        private static void AfterPickup(Weapon __instance)
        {
            var semi = __instance.GetComponent<JaltanixSemiAuto>();
            if (semi != null) semi.Equip();
        }
        /// <summary>
        /// Shared prefix for secondary, reload and primary input, so any of these actions stops a
        /// running cosmetic inspect.
        /// </summary>
        private static void CancelCosmetic(Weapon __instance)
        {
            var visual = __instance.GetComponent<JaltanixMechanicalVisual>();
            if (visual != null) visual.CancelInspect();
        }
        /// <summary>
        /// Log helper for the barrel index that was selected. For weapons other than 242, index 0
        /// is named default, 1 Compensator and 2 Suppressor, and the name is prefixed with the
        /// weapon's audio prefix.
        /// </summary>
        internal static void LogSelectedBarrel(Weapon weapon, int index)
        {
            if (_instance == null) return;
            var marker = weapon.GetComponent<JaltanixWeapon>();
            var original = Read<List<BarrelAttachment>>(weapon.Attachments, "_barrelAttachments")[index];
            // Throws if the index is outside the weapon's barrel list. Non-242 weapons also need
            // the JaltanixWeapon marker, because its AudioPrefix is read.
            string visual = weapon.ID == 242 ? JaltanixAKAttachments.Kind(original).ToString()
                : index == 0 ? "default" : marker.AudioPrefix + (index == 1 ? "Compensator" : "Suppressor");
            _instance._log.Info("JALTANIX active attachment: " + marker.DefinitionId + "; category=Barrel; index=" + index +
                "; vanilla=" + original.name + "; visual=" + visual);
        }
        /// <summary>
        /// Prefix on PrimaryInput: any press cancels an inspect, plays the dry-fire clip on an
        /// empty, held, non-reloading weapon, and sends semi-automatic input to JaltanixSemiAuto
        /// instead of the stock handler.
        /// </summary>
        private static bool BeforePrimary(Weapon __instance, InputAction.CallbackContext context)
        {
            CancelCosmetic(__instance);
            var marker = __instance.GetComponent<JaltanixWeapon>();
            if (marker != null && __instance.Holder && __instance.Ammo == 0 && !Read<bool>(__instance, "_isReloading"))
                AudioManager.PlayPlayerClip(marker.AudioPrefix + "_DryFire", __instance.Holder, false, AudioDistance.Close, 0.7f, 0.18f);
            var semi = __instance.GetComponent<JaltanixSemiAuto>();
            if (semi == null) return true;
            semi.Press(context);
            return false;
        }
        /// <summary>
        /// Prefix on PlayInspectAnim: for item 242 the stock inspect runs only when every listed
        /// condition holds. Other weapons with a mechanical visual always skip the stock inspect.
        /// </summary>
        private static bool InspectCosmetic(Tool __instance, bool calledFromLocal)
        {
            // The AK may inspect only with an Inspect clip that is not already playing. It must
            // also not be aiming, reloading, holding fire or ADS input, queued to reload, or
            // cooling down.
            if (__instance.ID == 242)
            {
                var ak = __instance as Weapon;
                var animation = Read<Animation>(__instance, "_anim");
                return ak && animation && animation["Inspect"] != null && !animation.IsPlaying("Inspect") &&
                    !ak.IsAds && !Read<bool>(ak, "_holdingAdsInput") && !Read<bool>(ak, "_isReloading") &&
                    !Read<bool>(ak, "_queueReload") && !Read<bool>(ak, "_hasCoolDown") && !Read<bool>(ak, "_holdingFireInput");
            }
            // Only calls from the local player start the custom inspect. Remote calls are still
            // kept from reaching the stock animation.
            var visual = __instance.GetComponent<JaltanixMechanicalVisual>();
            if (visual == null) return true;
            if (calledFromLocal) visual.Inspect();
            return false;
        }
        /// <summary>
        /// Marked weapons hide the stock hands mesh and report no activation, so the player's own
        /// hands are placed through JaltanixHandRig.
        /// </summary>
        private static bool UsePlayerHands(Tool __instance, ref bool __result)
        {
            if (__instance.GetComponent<JaltanixWeapon>() == null) return true;
            __instance.HandsMesh.enabled = false;
            __result = false;
            return false;
        }
        /// <summary>
        /// Prefix on MoveHandToItem that forces the move whenever the held item, or the override
        /// item if given, is marked, so the hands follow the weapon every time.
        /// </summary>
        private static void FollowJaltanixGrip(PlayerHands __instance, ref bool forced, Item itemOverride)
        {
            var player = Read<Player>(__instance, "_player");
            var item = itemOverride != null ? itemOverride : player.Holding.HeldItem;
            if (item && item.GetComponent<JaltanixWeapon>() != null) forced = true;
        }
        /// <summary>
        /// Adds a JaltanixHandRig to the template, where it is bound to the weapon and its visual.
        /// </summary>
        private static void BindHands(Weapon weapon, Transform visual)
        {
            weapon.gameObject.AddComponent<JaltanixHandRig>().Bind(weapon, visual);
        }
        /// <summary>
        /// Writes the bundle's clips into AudioManager's static _realClips table. It runs through
        /// the AudioManager.Start postfix and again from BindAudio for each template, so the clips
        /// exist whichever comes first.
        /// </summary>
        private static void RegisterAudio()
        {
            if (_instance == null || _instance._weaponAssets == null) return;
            // Each clip is looked up as prefix_name. The AK set adds MagOut, MagIn and Charging,
            // and any missing clip throws.
            var clips = (Dictionary<string, AudioClip>)AccessTools.Field(typeof(AudioManager), "_realClips").GetValue(null);
            foreach (string prefix in new[] { "Barracuda12", "HeavyMagnum", "AK" })
                foreach (string name in prefix == "AK"
                    ? new[] { "Fire", "FireSuppressed", "Reload", "Equip", "DryFire", "MagOut", "MagIn", "Charging" }
                    : new[] { "Fire", "FireSuppressed", "Reload", "Equip", "DryFire" })
                {
                    string id = prefix + "_" + name;
                    var clip = _instance._weaponAssets.LoadAsset<AudioClip>(id);
                    if (clip == null) throw new InvalidOperationException("Missing JALTANIX audio: " + id);
                    clips[id] = clip;
                    // Fire and FireSuppressed clips are stored a second time under the same name
                    // with "1" appended, pointing at the same clip.
                    if (name == "Fire" || name == "FireSuppressed") clips[id + "1"] = clip;
                }
        }
        /// <summary>
        /// Sets every barrel's inside and outside fire sound to one clip, with a sound count of 1,
        /// and replaces the stock reload and fire audio sequences with new empty ones.
        /// </summary>
        private void BindAudio(Weapon weapon, JaltanixWeapon marker, string prefix)
        {
            marker.AudioPrefix = prefix;
            RegisterAudio();
            var barrels = Read<List<BarrelAttachment>>(weapon.Attachments, "_barrelAttachments");
            for (int i = 0; i < barrels.Count; i++)
            {
                var barrel = barrels[i];
                // Item 242 takes its clip from its attachment kind. Other weapons use the
                // suppressed clip on barrel index 2 and the normal fire clip everywhere else.
                string clip = weapon.ID == 242
                    ? JaltanixAKAttachments.Fire(JaltanixAKAttachments.Kind(barrel))
                    : prefix + (i == 2 ? "_FireSuppressed" : "_Fire");
                Write(barrel, "_outsideFireSound", clip);
                Write(barrel, "_insideFireSound", clip);
                Write(barrel, "_fireSoundCount", 1);
            }
            marker.ReloadClip = _weaponAssets.LoadAsset<AudioClip>(prefix + "_Reload");
            // A single empty sequence object is written to both reload slots. The reload sound is
            // kept instead on the marker as ReloadClip.
            var reloadSeq = new AudioSequence();
            Write(weapon, "_reloadAudioSeq", reloadSeq);
            Write(weapon, "_reloadLastAudioSeq", reloadSeq);
            Write(weapon, "_fireAudioSeq", new AudioSequence());
            Write(weapon, "_fireLastAudioSeq", new AudioSequence());
        }
        /// <summary>
        /// Postfix on ShootEffects that adds the mechanical shot motion, the AK recoil
        /// acknowledgement and shell ejection.
        /// </summary>
        private static void AfterShootEffects(Weapon __instance, bool fromLocal)
        {
            // For the local player's own weapon, the call with fromLocal false is skipped, so the
            // effects run once, from the local call. Weapons held by others run on every call.
            if (__instance.Holder && __instance.Holder.Owner.IsLocalClient && !fromLocal) return;
            var visual = __instance.GetComponent<JaltanixMechanicalVisual>();
            if (visual != null) visual.Shot();
            var recoil = __instance.GetComponent<JaltanixAKRecoil>();
            if (recoil && fromLocal) recoil.AcceptedShot();
            var marker = __instance.GetComponent<JaltanixWeapon>();
            if (marker != null) marker.EjectShell();
        }
        /// <summary>
        /// After a barrel change on item 242, it applies the final tuning, rebuilds the recoil
        /// springs and restores the magazine material through the skin adapter. The byte and bool
        /// arguments are not read.
        /// </summary>
        private static void AfterAKBarrelChange(Attachments __instance, byte __0, byte __1, bool __2)
        {
            if (__instance == null || __instance.Weapon == null || __instance.Weapon.ID != 242) return;
            var tuning = __instance.Weapon.GetComponent<JaltanixAKTuning>();
            if (tuning != null) tuning.ApplyFinal();
            __instance.Weapon.SetRecoilSprings();
            var skin = __instance.Weapon.GetComponent<JaltanixSkinAdapter>();
            if (skin != null) skin.FixAkMagazineOpaque();
        }
        /// <summary>
        /// Prefix that skips the stock AddModelRecoil for item 242 and applies the final tuning in
        /// its place. All other weapons run the stock method.
        /// </summary>
        private static bool BeforeAKNativeRecoil(Weapon __instance)
        {
            if (!__instance || __instance.ID != 242) return true;
            var tuning = __instance.GetComponent<JaltanixAKTuning>();
            if (tuning != null) tuning.ApplyFinal();
            return false;
        }
        /// <summary>
        /// Rewrites each call to PlayerCamera.Recoil and PlayerToolMovement.Recoil inside
        /// Weapon.Shoot into a static call that also receives the Weapon.
        /// </summary>
        private static IEnumerable<CodeInstruction> SingleAKRecoilPath(IEnumerable<CodeInstruction> instructions)
        {
            int camera = 0, tool = 0;
            foreach (var instruction in instructions)
            {
                string replacement = null;
                if (instruction.Calls(AccessTools.Method(typeof(PlayerCamera), "Recoil")))
                {
                    replacement = "NativeCameraRecoil"; camera++;
                }
                if (instruction.Calls(AccessTools.Method(typeof(PlayerToolMovement), "Recoil")))
                {
                    replacement = "NativeToolRecoil"; tool++;
                }
                if (replacement != null)
                {
                    // Replace the intact native callvirt, including its original
                    // argument loads, with a static call that also receives the Weapon.
                    var push = new CodeInstruction(OpCodes.Ldarg_0);
                    // Moves the labels and exception blocks onto the pushed instruction, so that
                    // any branch aimed at the call now lands before the added argument.
                    push.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    push.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();
                    yield return push;
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(WeaponPack), replacement);
                }
                yield return instruction;
            }
            // The check runs once the instructions have been enumerated. Unless each call appeared
            // exactly once, the patch fails and Start is aborted.
            if (camera != 1 || tool != 1)
                throw new InvalidOperationException("Weapon.Shoot recoil call layout changed; refusing an incomplete AK bypass");
        }
        /// <summary>
        /// The replaced camera recoil call: weapons other than 242 keep the stock behaviour, while
        /// item 242 gets no native camera recoil.
        /// </summary>
        private static void NativeCameraRecoil(PlayerCamera camera, Vector2 value, Weapon weapon)
        {
            if (weapon.ID != 242) camera.Recoil(value);
        }
        private static void NativeToolRecoil(PlayerToolMovement tool, Vector2 value, Weapon weapon)
        {
            if (weapon.ID != 242) tool.Recoil(value);
        }
        /// <summary>
        /// Postfix on the screen and model-rotation recoil getters for item 242. It replaces the
        /// stock values with a fixed base vector scaled by the current muzzle.
        /// </summary>
        private static void FinalAKVectorRecoil(Attachments __instance, System.Reflection.MethodBase __originalMethod, ref Vector2 __result)
        {
            if (__instance.Weapon == null || __instance.Weapon.ID != 242) return;
            var muzzle = JaltanixAKAttachments.Current(__instance.Weapon);
            // The screen getter uses a base of (3.4, 6.6) and the rotation getter uses (2.5, 7.5).
            // x is scaled by Horizontal(muzzle) and y by Scale(muzzle).
            var baseValue = __originalMethod.Name == "get_ScreenRecoilAmount" ? new Vector2(3.4f, 6.6f)
                : new Vector2(2.5f, 7.5f);
            __result = new Vector2(baseValue.x * JaltanixAKAttachments.Horizontal(muzzle), baseValue.y * JaltanixAKAttachments.Scale(muzzle));
        }
        /// <summary>
        /// For item 242, the model recoil position becomes (0.004 × Horizontal, 0.007 × Scale,
        /// 0.028 × Scale) for the current muzzle.
        /// </summary>
        private static void FinalAKPositionRecoil(Attachments __instance, ref Vector3 __result)
        {
            if (__instance.Weapon == null || __instance.Weapon.ID != 242) return;
            var muzzle = JaltanixAKAttachments.Current(__instance.Weapon);
            float scale = JaltanixAKAttachments.Scale(muzzle);
            __result = new Vector3(0.004f * JaltanixAKAttachments.Horizontal(muzzle), 0.007f * scale, 0.028f * scale);
        }
        private static void FinalAKScalarRecoil(Attachments __instance, System.Reflection.MethodBase __originalMethod,
            ref float __result)
        {
            if (__instance.Weapon == null || __instance.Weapon.ID != 242) return;
            // WeaponRecoilMulti and AdsRecoilRotMulti reach the final else branch and become 1.
            // The other getters receive the fixed values listed here.
            if (__originalMethod.Name == "get_AdsRecoilPosMulti") __result = 0.75f;
            else if (__originalMethod.Name == "get_AdsRecoilSpringMulti") __result = 2f;
            else if (__originalMethod.Name == "get_RecoilSpringPos") __result = 10000f;
            else if (__originalMethod.Name == "get_RecoilDamperPos") __result = 0f;
            else if (__originalMethod.Name == "get_RecoilSpringRot") __result = 45f;
            else if (__originalMethod.Name == "get_RecoilDamperRot") __result = 12f;
            else __result = 1f;
        }
        /// <summary>
        /// A negative price from JaltanixAKTuning means "not handled" and leaves the stock cost.
        /// Only items 240 and 241 are rescaled by the Rustwater economy while it is active.
        /// </summary>
        private static bool AKAttachmentCost(Attachments __instance, AttachmentInfo info, ref int __result)
        {
            if (__instance == null || __instance.Weapon == null) return true;
            int cost = JaltanixAKTuning.AttachmentPrice(__instance.Weapon.ID, __instance, info);
            if (cost < 0) return true;
            // The two ifs nest with no braces, so the Rustwater scaling applies only to items 240
            // and 241, and only while the economy is active.
            if (__instance.Weapon.ID == 240 || __instance.Weapon.ID == 241)
            if (TORTENEX.DLC.JALTANIX.Progression.RustwaterEconomy.Active)
                cost = TORTENEX.DLC.JALTANIX.Progression.RustwaterEconomy.EquipmentPrice(cost);
            __result = cost;
            return false;
        }
        /// <summary>
        /// Fixed prices for tiers 1 to 3, then a linear step for each tier above 3. Item 240 at
        /// tier 5 costs 600000 + 2 × 175000 = 950000, and any other ID returns 0.
        /// </summary>
        private static int UpgradePrice(byte id, int tier)
        {
            if (id == 240)
                return tier == 3 ? 600000 : tier == 2 ? 400000 : tier == 1 ? 250000 : 600000 + (tier - 3) * 175000;
            if (id == 241)
                return tier == 3 ? 800000 : tier == 2 ? 550000 : tier == 1 ? 350000 : 800000 + (tier - 3) * 225000;
            if (id == 242)
                return tier == 3 ? 1800000 : tier == 2 ? 1300000 : tier == 1 ? 900000 : 1800000 + (tier - 3) * 400000;
            return 0;
        }
        /// <summary>
        /// On a drop, the semi-auto component is detached and the mechanical visual is returned to
        /// its resting pose.
        /// </summary>
        private static void AfterDrop(Weapon __instance)
        {
            var semi = __instance.GetComponent<JaltanixSemiAuto>();
            if (semi != null) semi.Detach();
            var visual = __instance.GetComponent<JaltanixMechanicalVisual>();
            if (visual != null) visual.ResetPose();
        }
        /// <summary>
        /// Postfix on SetItem that adds JaltanixSlotIcon the first time a marked weapon enters a
        /// slot. Once the slot has the component, it is updated on every later change, including
        /// empty or stock items.
        /// </summary>
        private static void AfterSlotItem(InventorySlot __instance)
        {
            var marker = __instance.Item == null ? null : __instance.Item.GetComponent<JaltanixWeapon>();
            var slotIcon = __instance.GetComponent<JaltanixSlotIcon>();
            if (marker == null && slotIcon == null) return;
            if (slotIcon == null) slotIcon = __instance.gameObject.AddComponent<JaltanixSlotIcon>();
            slotIcon.Set(__instance, null);
        }
        /// <summary>
        /// Reads a field by name from the runtime type of the instance. A missing field throws
        /// MissingFieldException, and the cast throws if the type does not match.
        /// </summary>
        internal static T Read<T>(object instance, string name)
        {
            var field = AccessTools.Field(instance.GetType(), name);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            return (T)field.GetValue(instance);
        }
        /// <summary>
        /// Writes by field name in the same way, and throws MissingFieldException for a missing
        /// field.
        /// </summary>
        internal static void Write(object instance, string name, object value)
        {
            var field = AccessTools.Field(instance.GetType(), name);
            if (field == null) throw new MissingFieldException(instance.GetType().FullName, name);
            field.SetValue(instance, value);
        }
        /// <summary>
        /// Fetches one of GameInfo's static byte-keyed item tables, such as _idToSpawnable or
        /// _allItems.
        /// </summary>
        private static Dictionary<byte, Item> Items(string name)
        {
            return (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), name).GetValue(null);
        }
        private static Dictionary<string, Item> Names()
        {
            return (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
        }
        /// <summary>
        /// Undoes registration as far as it got. It may run after a partial failure, so every step
        /// checks its own state before acting.
        /// </summary>
        private void RemoveTemplates()
        {
            foreach (var definition in _definitions)
                if (_templates.ContainsKey(definition.ItemId))
                {
                    var item = _templates[definition.ItemId];
                    foreach (string dictionary in new[] { "_allItems", "_idToSpawnable" })
                    {
                        Item existing;
                        // Removes a table entry only when it is this module's template, so an
                        // entry with the same key that belongs to another item stays.
                        if (Items(dictionary).TryGetValue(definition.ItemId, out existing) && object.ReferenceEquals(existing, item))
                            Items(dictionary).Remove(definition.ItemId);
                    }
                    Item named;
                    if (Names().TryGetValue(definition.Id, out named) && object.ReferenceEquals(named, item))
                        Names().Remove(definition.Id);
                }
            // The collection is taken out of the manager's runtime table only if it is still the
            // exact object this module registered.
            if (_manager != null && _prefabs != null)
            {
                var objects = Read<Dictionary<ushort, PrefabObjects>>(_manager, "_runtimeSpawnablePrefabs");
                PrefabObjects registered;
                if (objects.TryGetValue(CollectionId, out registered) && object.ReferenceEquals(registered, _prefabs))
                    objects.Remove(CollectionId);
            }
            // Destroys the collection object and the template root, and unloads the bundle with
            // false so assets already loaded from it are kept. The fields are then reset so a
            // second call does nothing.
            if (_prefabs != null) UnityEngine.Object.Destroy(_prefabs);
            if (_templateRoot != null) UnityEngine.Object.Destroy(_templateRoot);
            if (_weaponAssets != null) _weaponAssets.Unload(false);
            _prefabs = null;
            _templateRoot = null;
            _weaponAssets = null;
            _templates.Clear();
            _ready = false;
        }
        /// <summary>
        /// Shuts down in order: it stops any future registration, removes the patches, then removes
        /// the templates, and finally clears _instance if it points to this module.
        /// </summary>
        public void Dispose()
        {
            // Set first so a GameInfo.Awake that arrives before unpatching cannot start a new
            // registration.
            _failed = true;
            // The nested finally blocks make sure the templates are removed and _instance is
            // cleared even if unpatching or removal throws.
            try { if (_harmony != null) _harmony.UnpatchSelf(); }
            finally { try { RemoveTemplates(); } finally { if (_instance == this) _instance = null; } }
        }
    }
}
