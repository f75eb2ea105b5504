/*
 * Builds the island's shop: it creates weapon, bait, attachment, upgrade, rod and beer displays
 * with purchase components under one root object, and patches the server's buy RPCs so island
 * purchases are checked. Bind is polled. It builds everything under an inactive root, turns the
 * root on only when every step succeeds, and on any exception destroys the root and waits 15
 * seconds before retrying. The RPC reader prefix stores the calling connection in the shared
 * caller field and the finalizer clears it. The logic prefixes BuyItem and BuyBait compare that
 * connection and the buyer's distance to a display. Shutdown tears down the root, caller and
 * materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    internal static class FrostboundShops
    {
        /// <summary>
        /// Materials owned by the shop. ClearMaterials destroys each one still alive and empties
        /// the list before every rebuild, after a failed build and on shutdown.
        /// </summary>
        static readonly List<Material> displayMaterials = new List<Material>();

        /// <summary>
        /// Clones a native visual under a new interactable display parented to root, so it may only
        /// run while Bind has root set. A null source throws, and that aborts the whole Bind
        /// attempt.
        /// </summary>
        static Transform VisualDisplay(Transform source, Vector3 position, string name,
            float size = .52f, bool wall = false)
        {
            if (!source) throw new InvalidOperationException("Missing native visual: " + name);
            var result = new GameObject(name).transform;
            result.SetParent(root.transform, false);
            // Displays float 0.35 units above their slot marker; every display builder in this
            // class uses the same offset.
            result.position = position + Vector3.up * .35f;
            result.gameObject.layer = 21;
            result.tag = "Interactable";
            var merchandise = new GameObject("Merchandise").transform;
            merchandise.SetParent(result, false);
            FrostboundDisplayGeometry.CopyVisual(source, merchandise, size, wall);
            // The trigger box (0.9 by 0.6 by 0.8) gives the purchase component its interaction
            // volume. Configure later hands it over as _interactCol.
            var collider = result.gameObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(.9f, .6f, .8f);
            collider.isTrigger = true;
            ReportVisual(result, source.name, name);
            return result;
        }

        /// <summary>
        /// Checks that a finished display really renders, counting inactive children too. It counts
        /// meshes with a non-null shared mesh, distinct live materials, and distinct textures read
        /// from every texture property of those materials. If any of the three counts is zero it
        /// throws, which makes Bind discard the shop.
        /// </summary>
        static void ReportVisual(Transform display, string source, string purchase)
        {
            var materials = display.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m).Distinct().ToArray();
            int textures = materials.SelectMany(m => m.GetTexturePropertyNames().Select(m.GetTexture))
                .Where(t => t).Distinct().Count();
            int meshes = display.GetComponentsInChildren<MeshFilter>(true).Count(f => f.sharedMesh);
            if (meshes == 0 || materials.Length == 0 || textures == 0)
                throw new InvalidOperationException("JALTANIX shop visual incomplete: " + purchase);
            // The log line is written only when runtime diagnostics are on; the throw above
            // happens either way.
            if (Plugin.RuntimeDiagnostics) Debug.Log("[JALTANIX SHOP VISUAL] item=" + purchase +
                " display=render-only native clone source=" + source + " meshes=" + meshes +
                " materials=" + materials.Length + " textures=" + textures + " purchase=" + purchase);
        }

        /// <summary>
        /// Finds a source for the bait visual in fixed order. First is the pack template's
        /// "FrostboundVisual" child when a definition has the bait's name. Next is a loaded Item
        /// with the same name, whose meshes include the bait's NPC mesh and that has an enabled
        /// renderer. Last is a renderer on the native item prefabs that uses that mesh. nativeItems
        /// must already be loaded, which BindCatalogs does before its bait loop.
        /// </summary>
        static Transform BaitDisplay(BaitInfo bait, Vector3 position)
        {
            var lure = FrostboundDefinitions.All.FirstOrDefault(d => d.Id == bait.name);
            if (lure != null) return VisualDisplay(FrostboundPack.Instance.Templates[lure.ItemId]
                .transform.Find("FrostboundVisual"), position, "Bait " + lure.ItemId + " " + bait.name);
            var item = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i =>
                i.name == bait.name && i.GetComponentsInChildren<MeshFilter>(true).Any(f => f.sharedMesh == bait.MeshForNpc));
            if (item && item.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled))
                return VisualDisplay(item.transform, position, "Bait " + bait.name);
            var source = nativeItems.SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                .FirstOrDefault(f => f.sharedMesh == bait.MeshForNpc && f.GetComponent<Renderer>());
            // When no native prefab uses the bait mesh, the first native Bait's private
            // _meshFilter lends its materials, while the mesh itself still comes from the bait.
            if (!source)
            {
                var nativeBait = nativeItems.SelectMany(g => g.GetComponentsInChildren<Bait>(true)).FirstOrDefault();
                if (nativeBait) source = FaunaPack.Read<MeshFilter>(nativeBait, "_meshFilter");
            }
            if (!source || !source.GetComponent<Renderer>())
                throw new InvalidOperationException("Native bait material missing: " + bait.name);
            // GenericDisplay sets only one material, so the full material array is copied
            // afterwards to cover meshes with several submeshes, and FitBait then resizes the
            // merchandise.
            var result = GenericDisplay(bait.MeshForNpc, source.GetComponent<Renderer>().sharedMaterial, position, "Bait " + bait.name);
            result.Find("Merchandise").GetComponent<Renderer>().sharedMaterials = source.GetComponent<Renderer>().sharedMaterials;
            FrostboundDisplayGeometry.FitBait(result.Find("Merchandise"), bait.MeshForNpc);
            ReportVisual(result, "GameInfo.AllBaits/" + bait.name + " mesh=" + bait.MeshForNpc.name +
                " material=" + source.name, "bait-index:" + GameInfo.GetIndexOfBait(bait));
            return result;
        }

        /// <summary>
        /// Prefers a native attachment prefab with the same Info that passes UsableVisual.
        /// Otherwise it derives an equipment prefab name by removing spaces and renaming "RedDot"
        /// to "RedDotSight", so "Red Dot" becomes "NativeUpgrade_RedDotSight". A null result makes
        /// VisualDisplay throw.
        /// </summary>
        static Transform AttachmentVisual(AttachmentInfo info)
        {
            var source = nativeItems.SelectMany(g => g.GetComponentsInChildren<Attachment>(true))
                .FirstOrDefault(a => a.Info == info && UsableVisual(a.transform));
            if (source) return source.transform;
            string item = info.name.Replace(" ", "");
            if (item == "IronSight") item = "IronSight";
            if (item == "RedDot") item = "RedDotSight";
            var prefab = FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_" + item);
            return prefab ? prefab.transform : null;
        }

        /// <summary>
        /// A source counts as usable when at least one mesh filter has an enabled renderer, a mesh
        /// and a non-collapsed scale (squared magnitude of at least 0.000001). Its own object and
        /// each parent up to, but not including, source must also be active.
        /// </summary>
        static bool UsableVisual(Transform source)
        {
            return source.GetComponentsInChildren<MeshFilter>(true).Any(f =>
            {
                var renderer = f.GetComponent<Renderer>();
                if (!renderer || !renderer.enabled || !f.sharedMesh ||
                    f.transform.lossyScale.sqrMagnitude < .000001f) return false;
                for (var t = f.transform; t && t != source; t = t.parent)
                    if (!t.gameObject.activeSelf) return false;
                return true;
            });
        }

        /// <summary>
        /// Case-insensitive substring test: "Shotgun_Backup" or "RifleDEBUG" is rejected anywhere
        /// in the name, not just as a prefix.
        /// </summary>
        static bool ProductionName(string name)
        {
            return name.IndexOf("debug", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("backup", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("placeholder", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Collects IDs of purchasable weapon, melee and explosive prefabs with a positive cost.
        /// IDs 240, 241 and 242 are always added whatever the folder holds, and the HashSet drops
        /// duplicates. Each ID is then resolved through GetSpawnable and filtered again, which also
        /// requires a mesh. The result is sorted by ascending cost.
        /// </summary>
        internal static Item[] WeaponCatalog()
        {
            var prefabs = Resources.LoadAll<GameObject>("Items/Purchasable");
            var ids = new HashSet<byte>(prefabs.Where(g => ProductionName(g.name))
                .Select(g => g.GetComponent<Item>()).Where(w => w && (w is Weapon || w is Melee || w is Explosive) && w.Cost > 0)
                .Select(w => w.ID));
            foreach (byte id in new byte[] { 240, 241, 242 })
                ids.Add(id);
            return ids.Select(GameInfo.GetSpawnable)
                .Where(i => i && (i is Weapon || i is Melee || i is Explosive) && i.Cost > 0 && i.Mesh)
                .OrderBy(i => i.Cost).ToArray();
        }

        /// <summary>
        /// Native baits need a positive cost, a mesh and a production name. Baits whose name starts
        /// with "jaltanix." are kept only when they are pack baits 214 and 215 or fauna definitions 8 to
        /// 10, which are IDs 228 to 230 minus 220.
        /// </summary>
        internal static BaitInfo[] BaitCatalog()
        {
            // Distinct removes repeated entries, and sorting by cost puts the cheapest bait in
            // BaitSlot00, in the order FitStock keeps.
            return GameInfo.AllBaits
                .Where(b => b && b.Cost > 0 && b.Mesh && ProductionName(b.name) &&
                    (!b.name.StartsWith("jaltanix.", StringComparison.Ordinal) ||
                     b == FrostboundPack.Instance.Baits[214] || b == FrostboundPack.Instance.Baits[215] ||
                     new[] { 228, 229, 230 }.Any(id =>
                        b.name == FaunaDefinition.All[id - 220].Id)))
                .Distinct()
                .OrderBy(b => b.Cost).ToArray();
        }

        /// <summary>
        /// Builds a display straight from a mesh and one material, for baits that have no prefab to
        /// clone. Its trigger box matches VisualDisplay, but it does not call ReportVisual;
        /// BaitDisplay does that afterwards.
        /// </summary>
        static Transform GenericDisplay(Mesh mesh, Material material, Vector3 position, string name)
        {
            var result = new GameObject(name).transform;
            result.SetParent(root.transform, false);
            result.position = position + Vector3.up * .35f;
            result.gameObject.layer = 21;
            result.tag = "Interactable";
            var merch = new GameObject("Merchandise").transform;
            merch.SetParent(result, false);
            merch.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            merch.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            FrostboundDisplayGeometry.Fit(merch, mesh, .52f);
            var collider = result.gameObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(.9f, .6f, .8f);
            collider.isTrigger = true;
            return result;
        }

        /// <summary>
        /// Fills every shop slot. Armory weapons fill at most 18 slots, with IDs 240 to 242 and
        /// pistol or automatic names kept first. Baits fill at most 22 slots, with pack baits kept
        /// first. Attachments are followed by the bullet, sharpness and foregrip upgrades on the
        /// next three upgrade positions.
        /// </summary>
        static void BindCatalogs()
        {
            var p = FrostboundPack.Instance;
            var weapons = WeaponCatalog();
            var baits = BaitCatalog();
            weapons = FitStock(weapons, 18, w => w.ID >= 240 && w.ID <= 242 ||
                w.name.IndexOf("Pistol", StringComparison.OrdinalIgnoreCase) >= 0 ||
                w.name.IndexOf("Automatic", StringComparison.OrdinalIgnoreCase) >= 0, "weapons");
            baits = FitStock(baits, 22, b => b.name.StartsWith("jaltanix.", StringComparison.Ordinal), "baits");
            for (int i = 0; i < weapons.Length; i++)
                ItemDisplay(weapons[i], p.Position("ArmorySlot" + i.ToString("00")),
                    weapons[i].ID == 242);
            // Loaded only now, because BaitDisplay and AttachmentVisual below search these prefabs
            // and the weapon displays above do not.
            nativeItems = Resources.LoadAll<GameObject>("items");
            for (int i = 0; i < baits.Length; i++)
            {
                // Bait 215 goes to its own counter by the bait cabin instead of BaitSlot i, so
                // that slot index stays empty.
                bool krill = baits[i] == p.Baits[215];
                var visual = BaitDisplay(baits[i], krill ? KrillCounter() :
                    p.Position("BaitSlot" + i.ToString("00")));
                var bait = krill ? visual.gameObject.AddComponent<FrostboundKrillPurchasable>() :
                    visual.gameObject.AddComponent<BaitPurchasable>();
                Configure(bait, visual);
                // The purchase components are configured by writing their private fields.
                // _customCost makes the displayed price the catalogue cost.
                FaunaPack.Write(bait, "_bait", baits[i]);
                FaunaPack.Write(bait, "_customCost", baits[i].Cost);
            }
            // The vertical foregrip is left out here and added as the last upgrade, so it never
            // takes an attachment slot. Ordinal name order keeps slot assignment stable between
            // builds.
            var attachments = GameInfo.AllAttachments.Where(a => a &&
                a != JaltanixVerticalForegrip.Info && ProductionName(a.name))
                .Distinct().OrderBy(a => a.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < attachments.Length; i++)
            {
                var position = UpgradePosition(i);
                var visual = VisualDisplay(attachments[i] == JaltanixHolographic.Info ?
                    JaltanixHolographic.Display : AttachmentVisual(attachments[i]), position,
                    "Attachment " + attachments[i].name);
                // Attachments from index 9 onward stand off the named slots and need a counter
                // under the tray.
                AttachmentTray(visual, position, i >= 9);
                var upgrade = visual.gameObject.AddComponent<AttachmentPurchasable>();
                Configure(upgrade, visual);
                FaunaPack.Write(upgrade, "_info", attachments[i]);
            }
            // With n attachments, the bullet upgrade takes position n, sharpness n + 1 and the
            // foregrip n + 2. Bullets get a counter only if n is at least 9; the other two always
            // get one.
            var bullets = VisualDisplay(p.EquipmentPrefab("NativeUpgrade_Bullets").transform,
                UpgradePosition(attachments.Length), "Bullet damage upgrade");
            AttachmentTray(bullets, UpgradePosition(attachments.Length), attachments.Length >= 9);
            var bulletUpgrade = bullets.gameObject.AddComponent<BulletPurchasable>();
            Configure(bulletUpgrade, bullets);
            // 255 is the largest byte, so the upgrade cap written here is as high as the field can
            // hold.
            FaunaPack.Write(bulletUpgrade, "_maxBulletUpgrade", (byte)255);
            var sharpness = VisualDisplay(p.EquipmentPrefab("NativeUpgrade_Sharpness").transform,
                UpgradePosition(attachments.Length + 1), "Sharpness upgrade");
            AttachmentTray(sharpness, UpgradePosition(attachments.Length + 1), true);
            var sharp = sharpness.gameObject.AddComponent<SharpnessPurchasable>();
            Configure(sharp, sharpness);
            FaunaPack.Write(sharp, "_maxSharpnessUpgrade", (byte)255);
            var foregripPosition = UpgradePosition(attachments.Length + 2);
            var foregrip = VisualDisplay(JaltanixVerticalForegrip.Display, foregripPosition,
                "Vertical Foregrip");
            AttachmentTray(foregrip, foregripPosition, true);
            var grip = foregrip.gameObject.AddComponent<JaltanixForegripPurchasable>();
            Configure(grip, foregrip); FaunaPack.Write(grip, "_info", JaltanixVerticalForegrip.Info);
            Debug.Log("[JALTANIX Island7] Armory IDs=" + string.Join(",", weapons.Select(w => w.ID.ToString())) +
                "; bait stock=" + string.Join(",", baits.Select(b => b.name)));
        }

        /// <summary>
        /// Indexes 0 to 8 use the named markers UpgradeSlot00 to UpgradeSlot08. Later indexes form
        /// a second row: from slot 00 along the slot 00 to 01 direction in 1.35-unit steps, shifted
        /// 1.6 units against the island's forward axis. Index 11, for example, lands 2.7 units
        /// along that direction.
        /// </summary>
        static Vector3 UpgradePosition(int index)
        {
            var p = FrostboundPack.Instance;
            if (index < 9) return p.Position("UpgradeSlot" + index.ToString("00"));
            var first = p.Position("UpgradeSlot00");
            var to = (p.Position("UpgradeSlot01") - first).normalized;
            return first + to * (index - 9) * 1.35f - p.Island.forward * 1.6f;
        }

        /// <summary>
        /// Builds a steel tray with lining and four rims at the display's position and the island's
        /// rotation, then lifts the merchandise 0.007 units so it rests on the lining.
        /// </summary>
        static void AttachmentTray(Transform purchase, Vector3 position, bool counter)
        {
            RustwaterHubAssets.Load();
            var tray = new GameObject("Attachment counter tray").transform;
            tray.SetParent(root.transform, false);
            tray.SetPositionAndRotation(position, FrostboundPack.Instance.Island.rotation);
            RustwaterFurniture.Piece(tray, "Tray base", new Vector3(0f, .0175f, 0f),
                new Vector3(.86f, .065f, .74f), RustwaterHubAssets.Steel);
            RustwaterFurniture.Piece(tray, "Tray lining", new Vector3(0f, .052f, 0f),
                new Vector3(.8f, .01f, .68f), RustwaterHubAssets.Trim);
            foreach (float x in new float[] { -.42f, .42f })
                RustwaterFurniture.Piece(tray, "Tray rim", new Vector3(x, .078f, 0f),
                    new Vector3(.022f, .06f, .74f), RustwaterHubAssets.Steel);
            foreach (float z in new float[] { -.36f, .36f })
                RustwaterFurniture.Piece(tray, "Tray rim", new Vector3(0f, .078f, z),
                    new Vector3(.86f, .06f, .022f), RustwaterHubAssets.Steel);
            purchase.Find("Merchandise").localPosition += Vector3.up * .007f;
            if (!counter) return;
            RaycastHit hit;
            // Counter mode needs the floor below the tray; if there is none it throws and the shop
            // build is abandoned.
            if (!RustwaterPlacement.Floor(FrostboundPack.Instance.Island, position, out hit))
                throw new InvalidOperationException("Attachment counter has no floor");
            RustwaterFurniture.Piece(tray, "Counter top", new Vector3(0f, -.075f, 0f),
                new Vector3(1.05f, .12f, .9f), RustwaterHubAssets.Wood, RustwaterHubAssets.Plank);
            // The legs run from the counter underside at -0.135 down to the floor. Example: a tray
            // 1.2 units above the floor gives legHeight 1.065 and a leg centre at -0.6675.
            float legHeight = position.y - hit.point.y - .135f;
            foreach (float x in new float[] { -.4f, .4f }) foreach (float z in new float[] { -.31f, .31f })
                RustwaterFurniture.Piece(tray, "Counter leg", new Vector3(x, -.135f - legHeight * .5f, z),
                    new Vector3(.07f, legHeight, .07f), RustwaterHubAssets.Steel);
        }

        /// <summary>
        /// Places a low counter for bait 215 at a fixed offset in the local space of the
        /// "Cabin_BaitTackle" transform, dropped onto the floor found there. The counter top spans
        /// 0.96 to 1.08 units high. The returned point is 1.06 units above the floor, and the
        /// display builder then adds its usual 0.35.
        /// </summary>
        static Vector3 KrillCounter()
        {
            var p = FrostboundPack.Instance;
            var cabin = p.Island.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "Cabin_BaitTackle");
            if (!cabin) throw new InvalidOperationException("Native bait shop cabin missing");
            var floor = cabin.TransformPoint(new Vector3(2.8f, .6f, -2.5f));
            RaycastHit hit;
            if (!RustwaterPlacement.Floor(p.Island, floor, out hit))
                throw new InvalidOperationException("Krill counter has no floor");
            var counter = new GameObject("Polar Krill low counter").transform;
            counter.SetParent(root.transform, false);
            counter.SetPositionAndRotation(hit.point, cabin.rotation);
            RustwaterHubAssets.Load();
            RustwaterFurniture.Piece(counter, "Krill counter top", new Vector3(0f, 1.02f, 0f),
                new Vector3(1.4f, .12f, .95f), RustwaterHubAssets.Wood, RustwaterHubAssets.Plank);
            foreach (float x in new float[] { -.55f, .55f }) foreach (float z in new float[] { -.32f, .32f })
                RustwaterFurniture.Piece(counter, "Counter leg", new Vector3(x, .48f, z),
                    new Vector3(.08f, .96f, .08f), RustwaterHubAssets.Steel);
            Debug.Log("[JALTANIX bait] 215 moved from high shelf to low counter at " + counter.position);
            return counter.position + Vector3.up * 1.06f;
        }

        /// <summary>
        /// Trims a catalogue to the slot count without reordering it. Example: 20 weapons with 3
        /// priority entries and capacity 18 keeps those 3 plus the first 15 others. The result
        /// keeps the cost order of the input.
        /// </summary>
        static T[] FitStock<T>(T[] stock, int capacity, Func<T, bool> priority, string label)
        {
            if (stock.Length <= capacity) return stock;
            Debug.LogWarning("[JALTANIX Island7] " + label + " catalog has " + stock.Length +
                " entries for " + capacity + " slots; extras omitted, shop remains available.");
            var keepers = new HashSet<T>(stock.Where(priority).Concat(stock.Where(x => !priority(x))).Take(capacity));
            return stock.Where(keepers.Contains).ToArray();
        }

        static void ClearMaterials()
        {
            foreach (var m in displayMaterials) if (m) UnityEngine.Object.Destroy(m);
            displayMaterials.Clear();
        }

        /// <summary>
        /// Reader prefixes and finalizers record the connection around the whole RPC read, so the
        /// logic prefixes that run inside it can see who called. The finalizer clears the field
        /// even when the reader throws.
        /// </summary>
        internal static void Start(Harmony h)
        {
            foreach (string name in new[] { "RpcReader___BuyItem___4197152275",
                "RpcReader___BuyBait___4169050770" })
                h.Patch(AccessTools.Method(typeof(Server), name), prefix:
                    new HarmonyMethod(typeof(FrostboundShops), nameof(Begin)),
                    finalizer: new HarmonyMethod(typeof(FrostboundShops), nameof(End)));
            h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyItem___4197152275"),
                prefix: new HarmonyMethod(typeof(FrostboundShops), nameof(BuyItem)));
            h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyBait___4169050770"),
                prefix: new HarmonyMethod(typeof(FrostboundShops), nameof(BuyBait)));
        }

        /// <summary>
        /// Harmony fills conn from the patched reader's parameter of the same name.
        /// </summary>
        static void Begin(NetworkConnection conn) { caller = conn; }
        static void End() { caller = null; }
        static bool Valid(Player p, string marker)
        {
            var pack = FrostboundPack.Instance;
            return pack != null && pack.Ready && pack.Island && p && p.IsServerInitialized &&
                p.Vitals.Health > 0 && (caller != null ? p.Owner == caller : p == Player.LocalPlayer) &&
                Vector3.Distance(p.Transform.position, pack.Position(marker)) < 7f;
        }
        /// <summary>
        /// Returning false skips the server's purchase logic. Items listed in FrostboundDefinitions
        /// are always refused here. IDs outside 240 to 242 pass through, and those three must pass
        /// ValidWeapon with the stored caller.
        /// </summary>
        static bool BuyItem(byte __0, Player __1, Vector3 __3, bool __5)
        {
            if (FrostboundDefinitions.Contains(__0)) return false;
            return __0 < 240 || __0 > 242 || JaltanixPurchaseTransactions.ValidWeapon(__0, __1, __3, __5, caller);
        }
        /// <summary>
        /// Only baits whose name starts with "jaltanix.frostbound_" are filtered; out-of-range indices
        /// and other baits fall through to the game's own handling. Writing __2 sets the price the
        /// original method charges to the catalogue cost.
        /// </summary>
        static bool BuyBait(Player __0, byte __1, ref int __2)
        {
            // The checks run in a fixed order: the Tempest island rules first, then a loaded
            // Luminous scene, and the Frostbound shop only when neither applies. Each branch that
            // accepts sets the charged price to the bait's cost.
            if (__1 >= GameInfo.AllBaits.Count) return true;
            var bait = GameInfo.AllBaits[__1];
            if (!bait || !bait.name.StartsWith("jaltanix.frostbound_", StringComparison.Ordinal)) return true;
            if (Island9.TempestRecipes.Here)
            {
                if (caller != null && __0.Owner != caller ||
                    !Island8.LuminousShops.ValidTempestBait(__0, bait)) return false;
                __2 = bait.Cost; return true;
            }
            var luminous = Island8.LuminousPack.Instance;
            if (luminous != null && luminous.CurrentScene)
            {
                if (caller != null && __0.Owner != caller ||
                    !Island8.LuminousShops.ValidBaitPurchase(__0, bait)) return false;
                __2 = bait.Cost; return true;
            }
            var p = FrostboundPack.Instance;
            // Bait 215 can be bought before the quest unlock, while other island baits need
            // progress.Unlocked. Bait 216 is always refused through this path.
            if (!ValidBaitPurchase(__0, bait)) return false;
            var progress = FrostboundQuests.Get(__0);
            if (progress == null) return false;
            if (bait != p.Baits[215] && !progress.Unlocked) return false;
            if (bait == p.Baits[216]) return false;
            __2 = bait.Cost;
            return true;
        }
        /// <summary>
        /// Besides the pack, root, scene and player-state checks, the buyer must stand within 6
        /// units of an active bait display under root that sells this exact bait. Distance is
        /// measured to the closest point of its interaction collider, or to the display position
        /// when there is none. When caller is null there is no connection to compare, so the owner
        /// check is skipped.
        /// </summary>
        static bool ValidBaitPurchase(Player player, BaitInfo bait)
        {
            var p = FrostboundPack.Instance;
            if (p == null || !p.Ready || !p.Island || !root || !p.Island.gameObject.scene.isLoaded ||
                !player || !player.IsServerInitialized || player.Vitals.Health <= 0 ||
                caller != null && player.Owner != caller) return false;
            foreach (var display in UnityEngine.Object.FindObjectsByType<BaitPurchasable>(FindObjectsInactive.Exclude))
            {
                if (!display || !display.transform.IsChildOf(root.transform) ||
                    FaunaPack.Read<BaitInfo>(display, "_bait") != bait) continue;
                var collider = FaunaPack.Read<Collider>(display, "_interactCol");
                var point = collider ? collider.ClosestPoint(player.Transform.position) :
                    display.transform.position;
                if (Vector3.Distance(player.Transform.position, point) < 6f) return true;
            }
            return false;
        }

        internal static void Bind()
        {
            // Runs cheaply on every poll: it returns once root exists, or until 15 seconds have
            // passed after a failed attempt.
            if (root || Time.unscaledTime < retryAt) return;
            var p = FrostboundPack.Instance;
            if (!p.Ready || !p.Island) return;
            ClearMaterials();
            root = new GameObject("Frostbound native shops");
            // Root stays inactive while displays are built, so players never meet a partly built
            // shop.
            root.SetActive(false);
            root.transform.SetParent(p.Island, false);
            try
            {
                BindCatalogs();
                JaltanixPlayerEquipment.Bind(root.transform);
                // Rods come from the game's private ID-to-spawnable table: fishing rods with a
                // positive cost, sorted by ID. They are laid out from the Supplies marker 1.4
                // units apart, and at least two are required.
                var rods = ((Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), "_idToSpawnable").GetValue(null)).Values.OfType<FishingRod>().Where(r => r.Cost > 0).OrderBy(r => r.ID).ToArray();
                if (rods.Length < 2) throw new InvalidOperationException("Both native Fishing Rod and Crab Rod are required");
                for (int i = 0; i < rods.Length; i++) ItemDisplay(rods[i], p.Position("Supplies") + Vector3.right * (i * 1.4f), false);
                var beerPrefab = Resources.Load<GameObject>("Items/Purchasable/Beer");
                // Beer, when its prefab loads, takes the next 1.4-unit step after the last rod.
                if (beerPrefab) ItemDisplay(GameInfo.IDToItem(beerPrefab.GetComponent<Item>().ID), p.Position("Supplies") + Vector3.right * (rods.Length * 1.4f), false);
                root.SetActive(true);
            }
            catch
            {
                // Any failure removes everything built so far, sets the next retry time and
                // rethrows so the caller still sees the error.
                UnityEngine.Object.Destroy(root); root = null; ClearMaterials();
                retryAt = Time.unscaledTime + 15f; throw;
            }
        }
        /// <summary>
        /// Builds the display for an Item. A JaltanixWeapon wrapper with a visual is cloned at size
        /// 1.02. Otherwise the size comes from the ID or type: 69 gives 0.62, 66 gives 0.30, other
        /// weapons 1.02, everything else 0.58. For IDs 69 and 66 the fire point is also passed.
        /// </summary>
        static Transform Display(Item item, Vector3 position)
        {
            if (!item || !item.Mesh) throw new InvalidOperationException("Shop item mesh missing");
            var result = new GameObject("Native display " + item.ID).transform;
            result.SetParent(root.transform, false);
            result.position = position + Vector3.up * .35f;
            var merch = new GameObject("Merchandise");
            merch.transform.SetParent(result, false);
            var weaponShop = FrostboundPack.Instance.Position("WeaponShop");
            // Displays more than 6 units along x from the WeaponShop marker are treated as
            // wall-shelf items, and CopyVisual receives that flag.
            bool wallShelf = Mathf.Abs(position.x - weaponShop.x) > 6f;
            var wrapper = item.GetComponent<JaltanixWeapon>();
            if (wrapper && wrapper.Visual)
                FrostboundDisplayGeometry.CopyVisual(wrapper.Visual, merch.transform, 1.02f, wallShelf);
            else
            {
                bool apparatus = item.ID == 69 || item.ID == 66;
                float size = item.ID == 69 ? .62f : item.ID == 66 ? .30f :
                    item is Weapon ? 1.02f : .58f;
                var source = item as Weapon;
                FrostboundDisplayGeometry.CopyVisual(item.transform, merch.transform, size,
                    wallShelf, apparatus ? source.Attachments.FirePoint : null,
                    source ? source.HandsMesh : null);
            }
            ReportVisual(result, item.name, "" + item.ID);
            var collider = result.gameObject.AddComponent<BoxCollider>();
            collider.size = new Vector3(1f, .6f, .6f);
            collider.isTrigger = true;
            result.gameObject.layer = 21;
            result.tag = "Interactable";
            return result;
        }
        /// <summary>
        /// Wires a purchase component to its display by private fields: never free, the display's
        /// collider for interaction, the display as text target, and an outline list of an empty
        /// "Purchase origin" object plus every renderer object without repeats.
        /// </summary>
        static void Configure(Purchasable p, Transform t)
        {
            var origin = new GameObject("Purchase origin");
            origin.transform.SetParent(t, false);
            var outline = new[] { origin }.Concat(t.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject)).Distinct().ToArray();
            FaunaPack.Write(p, "_isFree", false); FaunaPack.Write(p, "_interactCol", t.GetComponent<Collider>());
            FaunaPack.Write(p, "_textTarget", t); FaunaPack.Write(p, "_modelsToOutline", outline);
        }
        /// <summary>
        /// Shared by armory weapons, rods and beer. The price is the item's own cost, the flag
        /// hooks the ID 242 display into JaltanixAKShop, and every display is registered with the
        /// purchase transaction tracker.
        /// </summary>
        static void ItemDisplay(Item item, Vector3 position, bool ak47)
        {
            var t = Display(item, position);
            var purchase = t.gameObject.AddComponent<ItemPurchasable>();
            Configure(purchase, t);
            FaunaPack.Write(purchase, "_itemToPurchase", item); FaunaPack.Write(purchase, "_customCost", item.Cost);
            if (ak47) JaltanixAKShop.BindIsland7Display(purchase);
            JaltanixPurchaseTransactions.RegisterDisplay(purchase, true);
        }
        /// <summary>
        /// Also clears caller so a connection cannot carry over into a later session.
        /// </summary>
        internal static void Shutdown()
        {
            if (root) UnityEngine.Object.Destroy(root);
            root = null; caller = null;
            ClearMaterials();
        }
        /// <summary>
        /// Item prefabs from Resources "items", searched for bait and attachment visuals; assigned
        /// in BindCatalogs before its first use.
        /// </summary>
        static GameObject[] nativeItems;
        /// <summary>
        /// Parent of every shop object; non-null only after a successful build, and the marker Bind
        /// uses to skip rebuilding.
        /// </summary>
        static GameObject root;
        /// <summary>
        /// Connection of the RPC being read, or null outside a patched reader call.
        /// </summary>
        static NetworkConnection caller;
        /// <summary>
        /// Unscaled time before which Bind won't retry after a failure.
        /// </summary>
        static float retryAt;
    }
}
