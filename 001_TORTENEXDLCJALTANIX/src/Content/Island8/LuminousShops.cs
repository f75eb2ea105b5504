/*
 * Builds the in-world shops for two islands and hooks the server's purchase handlers. Each piece
 * of stock gets a display object with a copied or rebuilt model, a trigger collider, a supported
 * counter and a price plaque, and then one of the game's purchasable components, whose private
 * fields are filled by reflection writes. Bind builds the Luminous shop and BindTempestMarket
 * builds a separate market on the Tempest island. Both hang everything under the shared static
 * root and return early while it exists, so only one can be built at a time until Shutdown or
 * ClearTempestMarket clears it. Harmony prefixes reprice and gate bait and item purchases. Ammo
 * and Armor charge money directly, and ammo changes reach clients through the LuminousAmmoReply
 * broadcast that ConfigureWeapons registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameKit.Dependencies.Utilities;
using UnityEngine;
using TMPro;
using HarmonyLib;
using FishNet.Transporting;
using FishNet.Object;
using FishNet.Broadcast;
using FishNet.Serializing;
using FishNet.Connection;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Weapons; using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island9; using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Progression;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;

internal static class LuminousShops
{
    /// <summary>
    /// RadioId and DynamiteId are internal because MarketPrice overrides their prices. RadioPrice
    /// is used in three places for the radio: the display cost, the transaction registration and
    /// the label, so all three agree.
    /// </summary>
    internal const byte RadioId = 67, DynamiteId = 60;
    internal const int RadioPrice = 350000;
    /// <summary>
    /// Ironstorm is left out of every weapon catalog here, its native BuyItem is refused by the
    /// Item prefix, and Price forces its cost to 0. Blackfin is added to both catalogs and sold
    /// with instant magazine refills.
    /// </summary>
    private const byte BlackfinId = 243, IronstormId = 244;
    private const int BlackfinAmmoPrice = 300000, IronstormAmmoPrice = 500000, BodyArmorPrice = 300000;
    /// <summary>
    /// Parent of every object either market spawns. It stays inactive while being filled, and its
    /// null state is what Bind, BindTempestMarket, ValidBaitPurchase and ValidTempestBait test.
    /// </summary>
    private static GameObject root;
    /// <summary>
    /// Holds the connection of the bait RPC currently being read. Begin sets it and the End
    /// finalizer clears it even when the reader throws. Outside that window it is null and the Bait
    /// prefix skips its ownership check.
    /// </summary>
    private static NetworkConnection caller;

    /// <summary>
    /// Merges the Frostbound catalog, the Luminous pack baits and the Tempest magnet bait when that
    /// pack and bait exist. Distinct drops baits that appear in more than one source, and sorting
    /// by Cost makes BindBaits lay out the cheapest bait first.
    /// </summary>
    internal static BaitInfo[] BaitCatalog() => FrostboundShops.BaitCatalog().Concat(LuminousPack.Instance.Baits.Values)
        .Concat(TempestPack.Instance?.MagnetBait ? new[] { TempestPack.Instance.MagnetBait } : Array.Empty<BaitInfo>()).Distinct().OrderBy(b => b.Cost).ToArray();
    internal static bool ValidBaitPurchase(Player player, BaitInfo bait)
    {
        // A bait is purchasable only while the shop exists. GetComponentsInChildren without
        // includeInactive sees only active displays, and the player must be within 5.5 units of a
        // display showing that exact bait.
        if (!root || !LuminousWorkbench.ValidPlayer(player) || !bait) return false;
        foreach (BaitPurchasable display in root.GetComponentsInChildren<BaitPurchasable>())
            if (display.Read<BaitInfo>("_bait") == bait &&
                Vector3.Distance(player.Transform.position, display.transform.position) < 5.5f) return true;
        return false;
    }

    private static Transform NativeWeaponDisplay(Item item, Vector3 position)
    {
        // Looks for a renderer whose mesh is the item's own mesh, either as a skinned renderer or
        // through a sibling MeshFilter, so its materials can be borrowed. If no renderer matches,
        // the display cannot be built and construction throws.
        Renderer source = item.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r =>
            r is SkinnedMeshRenderer s ? s.sharedMesh == item.Mesh :
            r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh == item.Mesh);
        if (!source) throw new InvalidOperationException("Missing native weapon material " + item.ID);
        var display = new GameObject("Weapon " + item.ID).transform; display.SetParent(root.transform, false);
        display.position = position + Vector3.up * .35f; display.gameObject.layer = 21; display.tag = "Interactable";
        Transform visual = new GameObject("Merchandise").transform; visual.SetParent(display, false);
        visual.gameObject.AddComponent<MeshFilter>().sharedMesh = item.Mesh;
        visual.gameObject.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
        // IDs 57, DynamiteId and 63 are fitted to 0.6 instead of 1.1. Seat then re-centres the
        // fitted model on its counter.
        FrostboundDisplayGeometry.Fit(visual, item.Mesh, item.ID is 57 or DynamiteId or 63 ? .6f : 1.1f);
        Seat(display, visual, position); return display;
    }

    /// <summary>
    /// Lays out one display per catalog bait, 7 per row: x = (i % 7) * 2.9, z = (i / 7) * 3.4. For
    /// example, i = 9 gives x = 5.8, z = 3.4. A bait's visual comes from its Luminous template,
    /// else its Frostbound template, else the Tempest magnet template, and only otherwise from its
    /// native NPC mesh.
    /// </summary>
    private static void BindBaits()
    {
        LuminousPack pack = LuminousPack.Instance;
        BaitInfo[] baits = BaitCatalog();
        GameObject[] assets = Resources.LoadAll<GameObject>("items");
        // Only mesh filters that have a renderer are kept, because the fallback path copies that
        // renderer's materials.
        MeshFilter[] liveMeshes = assets.SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
            .Where(f => f.sharedMesh && f.GetComponent<Renderer>()).ToArray();
        Bait baitTemplate = assets.SelectMany(g => g.GetComponentsInChildren<Bait>(true)).FirstOrDefault();
        // The first native Bait prefab's mesh filter is the material source of last resort for a
        // native bait whose mesh matches nothing in liveMeshes.
        MeshFilter baitMesh = baitTemplate ? baitTemplate.Read<MeshFilter>("_meshFilter") : null;
        for (int i = 0; i < baits.Length; i++)
        {
            BaitInfo bait = baits[i];
            Vector3 pos = pack.Position("BaitShop") + new Vector3((i % 7) * 2.9f, 0, (i / 7) * 3.4f);
            Transform display;
            LuminousDefinition luminous = LuminousDefinitions.All.FirstOrDefault(d => d.Id == bait.name);
            FrostboundDefinition frostbound = FrostboundDefinitions.All.FirstOrDefault(d => d.Id == bait.name);
            if (luminous != null) display = Display(pack.Templates[luminous.ItemId].transform.Find("LuminousVisual"), pos, "Bait " + bait.name, .55f);
            else if (frostbound != null) display = Display(FrostboundPack.Instance.Templates[frostbound.ItemId].transform.Find("FrostboundVisual"), pos, "Bait " + bait.name, .55f);
            else if (bait == TempestPack.Instance?.MagnetBait)
                display = Display(TempestPack.Instance.Templates[176].transform.Find("TempestVisual"), pos, "Bait " + bait.name, .55f);
            else
            {
                // FirstOrDefault yields null when no mesh matches, which lets the template
                // fallback apply. With neither one available the bait cannot be textured and
                // construction throws.
                MeshFilter liveMesh = liveMeshes.FirstOrDefault(f => f.sharedMesh == bait.MeshForNpc) ?? baitMesh;
                if (!liveMesh) throw new InvalidOperationException("Missing bait material " + bait.name);
                display = new GameObject("Bait " + bait.name).transform;
                display.SetParent(root.transform, false); display.position = pos + Vector3.up * .35f;
                display.gameObject.layer = 21; display.tag = "Interactable";
                Transform visual = new GameObject("Merchandise").transform; visual.SetParent(display, false);
                visual.gameObject.AddComponent<MeshFilter>().sharedMesh = bait.MeshForNpc;
                visual.gameObject.AddComponent<MeshRenderer>().sharedMaterials = liveMesh.GetComponent<Renderer>().sharedMaterials;
                FrostboundDisplayGeometry.FitBait(visual, bait.MeshForNpc);
                Seat(display, visual, pos);
            }
            BaitPurchasable purchase = display.gameObject.AddComponent<BaitPurchasable>();
            Configure(purchase, display);
            // The purchasable's cost is written from bait.Cost, the same value the Bait prefix
            // forces on the server and the label shows.
            purchase.Write("_bait", bait); purchase.Write("_customCost", bait.Cost);
            Label(display, () => bait.NameLocalized.GetLocalizedString() + "\n$" + bait.Cost.ToString("N0"));
        }
        Debug.Log("[JALTANIX Island8] complete bait stock: " + string.Join(",", baits.Select(b => b.name)));
    }

    /// <summary>
    /// Computes world-space bounds over every mesh whose renderer is enabled. Readable meshes
    /// contribute every vertex, which keeps rotated models tight. Unreadable meshes contribute the
    /// 8 corners of their local bounds: bit 0 of i picks the x sign, bit 1 y and bit 2 z, so i = 5
    /// (binary 101) is the (+x, -y, +z) corner.
    /// </summary>
    private static Bounds VisualBounds(Transform model)
    {
        // The started flag exists because seeding from a default Bounds would pull the origin into
        // the box.
        bool started = false; Bounds b = new();
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true)) if (filter.sharedMesh && filter.GetComponent<Renderer>().enabled)
        {
            Mesh mesh = filter.sharedMesh; Vector3[] vertices;
            if (mesh.isReadable) vertices = mesh.vertices;
            else { vertices = new Vector3[8]; Bounds local = mesh.bounds;
                for (int i = 0; i < 8; i++) vertices[i] = local.center + Vector3.Scale(local.extents, new Vector3((i&1) == 0 ? -1 : 1, (i&2) == 0 ? -1 : 1, (i&4) == 0 ? -1 : 1)); }
            foreach (Vector3 vertex in vertices)
            {
                Vector3 world = filter.transform.TransformPoint(vertex);
                if (!started) { b = new Bounds(world, Vector3.zero); started = true; } else b.Encapsulate(world);
            }
        }
        // A model with no enabled mesh has no size to seat, so it is rejected.
        if (!started) throw new InvalidOperationException("Empty merchandise " + model.name);
        return b;
    }
    /// <summary>
    /// Moves the model so its lowest point rests on surface.y and its centre sits over surface x
    /// and z. For example, surface (10, 2, 5), a bounds centre of (10.3, 2.5, 4.8) and min.y 2.1
    /// shift the model by (-0.3, -0.1, 0.2). The bounds are then measured again for the collider
    /// and pivot.
    /// </summary>
    private static void Seat(Transform display, Transform model, Vector3 surface)
    {
        Bounds b = VisualBounds(model);
        model.position += new Vector3(surface.x - b.center.x, surface.y - b.min.y, surface.z - b.center.z);
        b = VisualBounds(model);
        // Moving the parent drags the child with it, so the model's world position is saved and
        // restored while the display pivot jumps to the bounds centre.
        Vector3 kept = model.position; display.position = b.center; model.position = kept;
        BoxCollider c = display.gameObject.AddComponent<BoxCollider>();
        // The trigger is 0.14 larger than the bounds on each axis, giving a margin for
        // interaction. Configure later reads this collider as _interactCol.
        c.size = b.size + Vector3.one * .14f; c.isTrigger = true;
        // The counter is built for every seated display, so one display over open space makes
        // Counter throw and aborts the whole build.
        Counter(surface, display.name);
        Transform card = new GameObject("Price card anchor").transform;
        // Label looks this anchor up by name, so Label only works on a display that has been
        // through Seat.
        card.SetParent(display, false); card.position = surface + new Vector3(0,-.27f,-.72f);
    }

    // A merchandise counter is planted on the floor beneath its top edge.
    private static void Counter(Vector3 surface, string name)
    {
        // The 4-unit ray checks the level layer only and ignores triggers, so other shop colliders
        // cannot count as floor.
        if (!Physics.Raycast(surface, Vector3.down, out var floorHit, 4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            throw new InvalidOperationException("No shop floor: " + name);
        RustwaterHubAssets.Load();
        Transform table = new GameObject("Supported counter " + name).transform;
        table.SetParent(root.transform, false); table.position = surface;
        // The top is 0.12 thick and centred 0.06 below surface, which puts its upper face exactly
        // at the merchandise's resting height.
        RustwaterFurniture.Piece(table, "Counter top", new Vector3(0,-.06f,0), new Vector3(1.8f,.12f,1.4f), RustwaterHubAssets.Wood);
        foreach (float x in new[] { -.72f, .72f })
            foreach (float z in new[] { -.53f, .53f })
            {
                Vector3 leg = surface + new Vector3(x, 0, z);
                if (!Physics.Raycast(leg, Vector3.down, out var ground, 4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                    throw new InvalidOperationException("Counter leg has no floor: " + name);
                // Each leg spans from the underside of the top down to its own floor hit. For
                // surface.y = 1.0 over ground at 0.0, height is 0.88 and the leg centre sits at
                // local y -0.12 - 0.44 = -0.56.
                float height = surface.y - ground.point.y - .12f;
                if (height <= 0) throw new InvalidOperationException("Counter below floor: " + name);
                RustwaterFurniture.Piece(table, "Counter leg", new Vector3(x,-.12f-height*.5f,z), new Vector3(.1f,height,.1f), RustwaterHubAssets.Steel);
            }
    }

    private static TextMeshPro Text(Transform parent, string name, string text, Vector3 position, Vector2 size, float fontSize)
    {
        // Creates a world-space TextMeshPro in the default font. Auto sizing lets long text shrink
        // to 60% of fontSize inside the given rect; for example, 1.9 can shrink to 1.14.
        Transform tr = new GameObject(name).transform; tr.SetParent(parent, false); tr.position = position;
        TextMeshPro tmp = tr.gameObject.AddComponent<TextMeshPro>(); tmp.font = TMP_Settings.defaultFontAsset; tmp.text = text;
        tmp.fontSize = fontSize; tmp.enableAutoSizing = true; tmp.fontSizeMin = fontSize * .6f; tmp.fontSizeMax = fontSize;
        tmp.alignment = TextAlignmentOptions.Center; tmp.color = new Color(.93f, .96f, .9f); tmp.rectTransform.sizeDelta = size; return tmp;
    }
    private static void Label(Transform display, Func<string> text)
    {
        // Label must follow Seat, which creates this anchor. Because Configure runs before Label,
        // the plaque's renderers are not in the outline list Configure builds.
        Transform card = display.Find("Price card anchor");
        // The label is mounted on a plaque panel riding the anchor.
        RustwaterFurniture.Piece(card, "Price plaque", Vector3.zero,
            new Vector3(1.70f, .48f, .04f), RustwaterHubAssets.Steel);
        foreach (float side in new[] { -.65f, .65f })
            RustwaterFurniture.Piece(card, "Plaque bracket",
                new Vector3(side, .17f, .015f), new Vector3(.035f, .25f, .05f), RustwaterHubAssets.Steel);
        // The text sits 0.025 along world -z from the anchor, just past the 0.04-deep plaque's
        // 0.02 half-depth. The text is passed as a delegate to JaltanixLocalizedLabel.Bind rather
        // than as a fixed string.
        JaltanixLocalizedLabel.Bind(Text(card, "Price", "", card.position + Vector3.back * .025f, new Vector2(1.62f,.44f), 1.9f), text);
    }
    private static void Sign(string marker, Func<string> text)
    {
        // A board on a steel post, seated on the floor found by raycast.
        Vector3 at = LuminousPack.Instance.Position(marker);
        Transform post = new GameObject("Shop sign " + marker).transform;
        post.SetParent(root.transform, false);
        // The board hangs 2.3 above and 0.7 in front of the marker. The floor ray starts 0.79
        // forward, matching the post's 0.7 world offset plus its 0.09 local offset, so the ray
        // tests the spot the post stands on.
        post.position = at + new Vector3(0, 2.3f, .7f);
        RustwaterFurniture.Piece(post, "Signboard", Vector3.zero,
            new Vector3(4.0f, .65f, .12f), RustwaterHubAssets.Steel);
        if (!Physics.Raycast(at + Vector3.forward * .79f, Vector3.down, out var floor, 4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            throw new InvalidOperationException("Sign has no floor " + marker);
        // drop is measured from the board centre. The post is centred half that distance below it,
        // so it reaches exactly from the board down to the floor.
        float drop = post.position.y - floor.point.y;
        RustwaterFurniture.Piece(post, "Signpost", new Vector3(0, -drop * .5f, .09f),
            new Vector3(.08f, drop, .08f), RustwaterHubAssets.Steel);
        JaltanixLocalizedLabel.Bind(Text(post, "Shop title", "", post.position + Vector3.back * .07f, new Vector2(3.8f,.6f), 3f), text);
    }
    /// <summary>
    /// The label and the purchase both use level 9 when TempestRecipes.Here is set and level 8
    /// otherwise, so what is shown matches what is sold.
    /// </summary>
    internal static string BackpackLabel() => JaltanixPlayerEquipment.BackpackLabel(TempestRecipes.Here ? 9 : 8);
    internal static bool Backpack(Player player)
    {
        if (!LuminousWorkbench.Near(player, "BackpackShop", 5.5f)) return false;
        return JaltanixPlayerEquipment.BuyBackpack(player, TempestRecipes.Here ? 9 : 8);
    }
    private static void BindRadio()
    {
        Item radio = GameInfo.GetSpawnable(RadioId);
        // The spawnable for RadioId must be a Radio and must resolve back to the same object by
        // its ID. Otherwise no radio stock is created and construction throws.
        if (radio is not Radio || radio.ID != RadioId || GameInfo.IDToItem(radio.ID) != radio) throw new InvalidOperationException("Existing native Radio67 does not resolve");
        // The search includes inactive objects, which matters because root is still inactive
        // during Bind, so a radio display made earlier in the same build is still found and not
        // duplicated.
        if (LuminousPack.Instance.Island.GetComponentsInChildren<ItemPurchasable>(true).Any(display => display.Read<Item>("_itemToPurchase") == radio)) return;
        // The radio sits 3 units along +x from the AmmoShop marker.
        Transform display = Display(radio.transform, LuminousPack.Instance.Position("AmmoShop") + new Vector3(3,0,0), "Radio 67", .7f);
        ItemPurchasable purchase = display.gameObject.AddComponent<ItemPurchasable>();
        Configure(purchase, display);
        purchase.Write("_itemToPurchase", radio); purchase.Write("_customCost", RadioPrice);
        JaltanixPurchaseTransactions.RegisterDisplay(purchase, true, RadioPrice);
        Label(display, () => radio.GetName() + "\n$" + RadioPrice.ToString("N0"));
    }
    /// <summary>
    /// Dynamite costs 7,000,000 when island is 9 and 5,000,000 otherwise. The radio costs
    /// RadioPrice, and every other item keeps its own Cost.
    /// </summary>
    internal static int MarketPrice(Item item, int island) => item.ID == DynamiteId ? (island == 9 ? 7000000 : 5000000)
        : item.ID == RadioId ? RadioPrice : item.Cost;
    internal static void Install(Harmony h)
    {
        LuminousAttachmentEconomy.Install(h);
        // Begin and End wrap the server's bait RPC reader so caller is known while the bait logic
        // prefix runs. The bait and item logic prefixes can veto purchases, and the Awake postfix
        // reprices both special weapons on every Item instance.
        h.Patch(AccessTools.Method(typeof(Server), "RpcReader___BuyBait___4169050770"), prefix: new HarmonyMethod(typeof(LuminousShops), nameof(Begin)), finalizer: new HarmonyMethod(typeof(LuminousShops), nameof(End)));
        h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyBait___4169050770"), prefix: new HarmonyMethod(typeof(LuminousShops), nameof(Bait)));
        h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyItem___4197152275"), prefix: new HarmonyMethod(typeof(LuminousShops), nameof(Item)));
        h.Patch(AccessTools.Method(typeof(Item), "Awake"), postfix: new HarmonyMethod(typeof(LuminousShops), nameof(Price)));
    }
    /// <summary>
    /// Harmony injects arguments by parameter name, so conn must keep the patched method's
    /// parameter name.
    /// </summary>
    private static void Begin(NetworkConnection conn) => caller = conn;
    private static void End() => caller = null;
    /// <summary>
    /// Returning false makes Harmony skip the original, so BuyItem refuses any ID listed in
    /// LuminousDefinitions and Ironstorm.
    /// </summary>
    private static bool Item(byte __0) => !LuminousDefinitions.Contains(__0) && __0 != IronstormId;
    private static void Price(Item __instance)
    {
        // Blackfin's _cost becomes 14,000,000 and Ironstorm's becomes 0. ConfigureWeapons also
        // calls this directly for templates that are already awake.
        if (__instance.ID == BlackfinId) __instance.Write("_cost", 14000000);
        else if (__instance.ID == IronstormId) __instance.Write("_cost", 0);
    }

    internal static void ConfigureWeapons()
    {
        // The writer and reader must handle the two Int32 fields in the same order, Weapon then
        // Ammo, or replies will deserialize into the wrong fields.
        GenericWriter<LuminousAmmoReply>.SetWrite((w, p) => { w.WriteInt32(p.Weapon); w.WriteInt32(p.Ammo); });
        GenericReader<LuminousAmmoReply>.SetRead(r => new LuminousAmmoReply { Weapon = r.ReadInt32(), Ammo = r.ReadInt32() });
        LuminousPack.Instance.Net.ClientManager.RegisterBroadcast<LuminousAmmoReply>(AmmoReply);
        foreach (byte id in new byte[] { BlackfinId, IronstormId })
        {
            // Both weapon templates must already exist as Weapon spawnables. Each one is repriced,
            // gets a _worth of 7,000,000 for Blackfin or 3,500,000 for Ironstorm, and then goes to
            // the progression setup.
            if (GameInfo.GetSpawnable(id) is not Weapon weapon) throw new InvalidOperationException("Island8 requires existing Blackfin/Ironstorm assets");
            Price(weapon);
            weapon.Write("_worth", id == BlackfinId ? 7000000 : 3500000);
            RustwaterWeaponProgression.ConfigureTemplate(weapon);
        }
    }
    private static void AmmoReply(LuminousAmmoReply reply, Channel channel)
    {
        // Finds the client-side item by its network ObjectId with a linear scan of
        // ItemManager.Items.
        Item item = ItemManager.Items.Values.FirstOrDefault(i => i && i.ObjectId == reply.Weapon);
        // Replies are ignored unless they target a Blackfin or Ironstorm weapon and the ammo lies
        // between 0 and that weapon's AmmoPerMag inclusive.
        if (!item || !item.Weapon || item.ID is not BlackfinId and not IronstormId ||
            reply.Ammo < 0 || reply.Ammo > item.Weapon.Attachments.AmmoPerMag)
            return;
        // Ammo is set through reflection on the property rather than by a direct assignment.
        AccessTools.Property(typeof(Weapon), "Ammo").SetValue(item.Weapon, reply.Ammo, null);
    }
    internal static string AmmoLabel()
    {
        Player player = Player.LocalPlayer;
        Weapon weapon = player ? player.Holding.HeldItem as Weapon : null;
        if (!weapon || weapon.ID is not BlackfinId and not IronstormId)
            return LuminousWorkbench.Text("Боеприпасы\nВозьми Чернопёр или Стальной шторм", "Ammunition\nHold Blackfin or Ironstorm");
        // For example, AmmoPerMag 20 with 7 loaded gives 13 missing rounds at $300,000 for
        // Blackfin. The price does not depend on how many rounds are missing.
        int missing = Math.Max(0, weapon.Attachments.AmmoPerMag - weapon.Ammo);
        int price = weapon.ID == BlackfinId ? BlackfinAmmoPrice : IronstormAmmoPrice;
        return weapon.GetName() + "\n" + LuminousWorkbench.Text("Мгновенно пополнить магазин: ", "Instant magazine refill: ") +
            missing + LuminousWorkbench.Text(" патронов", " rounds") + " — $" + price.ToString("N0");
    }
    private static bool Bait(Player __0, byte __1, ref int __2)
    {
        LuminousPack pack = LuminousPack.Instance;
        // Returning true lets the native purchase run unchanged. That happens when the pack is
        // missing or not ready, or when the bait index is outside AllBaits.
        if (pack == null || !pack.Ready || __1 >= GameInfo.AllBaits.Count) return true;
        BaitInfo bait = GameInfo.AllBaits[__1];
        // Baits that are not Luminous are only checked while the Luminous scene is current.
        if (!pack.Baits.Values.Contains(bait) && !pack.CurrentScene) return true;
        // The player must stand at a matching display, and during an RPC read the player's owner
        // must be the sending connection. A failure in either check vetoes the purchase.
        if (!ValidBaitPurchase(__0, bait) || (caller != null && __0.Owner != caller)) return false;
        // The incoming cost argument is replaced with the catalog Cost, so the displayed price is
        // what gets charged.
        __2 = bait.Cost; return true;
    }

    internal static void Bind()
    {
        LuminousPack pack = LuminousPack.Instance;
        // Runs only in the Luminous scene and only while no market root exists. Shutdown or a
        // cleared root allows a rebuild.
        if (root || !pack.CurrentScene) return;
        root = new GameObject("Luminous Abyss shops"); root.SetActive(false); root.transform.SetParent(pack.Island, false);
        // The weapon list is the Frostbound catalog plus Blackfin, with nulls and Ironstorm
        // removed, duplicates dropped and sorted by Cost.
        Item[] weapons = FrostboundShops.WeaponCatalog()
            .Concat(new[] { GameInfo.GetSpawnable(BlackfinId) }).Where(i => i && i.ID != IronstormId).Distinct().OrderBy(i => i.Cost).ToArray();
        for (int n = 0; n < weapons.Length; n++)
        {
            Item item = weapons[n];
            var fw = item.GetComponent<JaltanixWeapon>(); Transform visual = fw && fw.Visual ? fw.Visual : item.transform;
            // Weapons are laid out 7 per row, 3 apart, with rows 3.2 apart. Weapons with a custom
            // JaltanixWeapon visual copy it; others rebuild from the native mesh.
            Vector3 pos = pack.Position("WeaponShop") + new Vector3((n % 7) * 3f, 0, (n / 7) * 3.2f); Transform display = fw && fw.Visual ? Display(visual, pos, "Weapon " + item.ID, 1.1f) : NativeWeaponDisplay(item, pos);
            // Only dynamite is registered with a fixed transaction price; every other weapon is
            // registered with -1.
            int price = MarketPrice(item, 8);
            ItemPurchasable p = display.gameObject.AddComponent<ItemPurchasable>(); Configure(p,display);
            p.Write("_itemToPurchase", item); p.Write("_customCost", price);
            JaltanixPurchaseTransactions.RegisterDisplay(p,true, item.ID == DynamiteId ? price : -1);
            Label(display, () => item.GetName() + "\n$" + price.ToString("N0"));
        }
        // Baits and the radio are built after the weapons and before root is activated.
        BindBaits(); BindRadio();
        GameObject[] assets = Resources.LoadAll<GameObject>("items");
        // The vertical foregrip is left out here because it gets its own
        // JaltanixForegripPurchasable after the loop.
        AttachmentInfo[] attachments = GameInfo.AllAttachments.Where(a => a && a != JaltanixVerticalForegrip.Info).Distinct().ToArray();
        int slot = 0;
        foreach (AttachmentInfo info in attachments)
        {
            Attachment template = assets.SelectMany(g => g.GetComponentsInChildren<Attachment>(true)).FirstOrDefault(a => a.Info == info && a.GetComponentInChildren<MeshFilter>());
            // The upgrade prefab name drops spaces from the attachment name, with one special
            // case. For example, "Red Dot" becomes "RedDot", which is renamed "RedDotSight" and
            // looked up as "NativeUpgrade_RedDotSight".
            string native = info.name.Replace(" ", ""); if (native == "RedDot") native = "RedDotSight";
            GameObject upgrade = FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_" + native);
            // The model is picked in this order: the holographic sight's own display, a native
            // Attachment prefab that has a mesh, the NativeUpgrade prefab. If none exists,
            // construction throws.
            Transform model = info == JaltanixHolographic.Info ? JaltanixHolographic.Display : template ? template.transform : upgrade ? upgrade.transform : null;
            if (!model) throw new InvalidOperationException("Island8 missing production attachment display " + info.name);
            // UpgradePosition places 7 slots per row, 2.8 apart, with rows 3.2 apart. For example,
            // slot 8 lands at (2.8, 0, 3.2) from the UpgradeShop marker.
            Transform display = Display(model,UpgradePosition(slot++),"Attachment " + info.name,.55f);
            AttachmentPurchasable p = display.gameObject.AddComponent<AttachmentPurchasable>(); Configure(p,display);
            p.Write("_info",info);
        }
        Transform foregrip = Display(JaltanixVerticalForegrip.Display,UpgradePosition(slot++),"Vertical Foregrip",.55f);
        JaltanixForegripPurchasable grip = foregrip.gameObject.AddComponent<JaltanixForegripPurchasable>(); Configure(grip,foregrip);
        grip.Write("_info", JaltanixVerticalForegrip.Info);
        Transform bullets = Display(FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_Bullets").transform, UpgradePosition(slot++),"Weapon damage upgrade",.55f);
        BulletPurchasable bu = bullets.gameObject.AddComponent<BulletPurchasable>(); Configure(bu,bullets);
        // 255 is the byte maximum, used as the cap for bullet upgrades; the sharpness cap below is
        // set the same way.
        bu.Write("_maxBulletUpgrade", (byte)255);
        // The sharpness display takes the last slot, so slot is not incremented again.
        Transform sharp = Display(FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_Sharpness").transform, UpgradePosition(slot),"Sharpness upgrade",.55f);
        SharpnessPurchasable s = sharp.gameObject.AddComponent<SharpnessPurchasable>(); Configure(s,sharp);
        s.Write("_maxSharpnessUpgrade", (byte)255);
        // The ammo text repeats the BlackfinAmmoPrice and IronstormAmmoPrice amounts as literals,
        // so changing those constants means changing this text too.
        LuminousWorkbench.AddPoint("AmmoShop", 6, "ammo", LuminousWorkbench.Text("Боеприпасы\nЧернопёр: магазин 15 / 20 — $300 000\nСтальной шторм: лента 60 — $500 000", "Ammunition\nBlackfin: 15 / 20 magazine — $300,000\nIronstorm: 60-round belt — $500,000"), new Vector3(1.3f,1.3f,1));
        LuminousWorkbench.AddPoint("ArmorShop", 7, "armor", JaltanixPlayerEquipment.Label(2), new Vector3(1,1.5f,.7f));
        // These displays get no purchasable component; they are seated models with counters beside
        // the matching shop points.
        Display(FrostboundPack.Instance.EquipmentPrefab("BodyArmor").transform, pack.Position("ArmorShop"),"Body Armor Level I display",1.1f);
        Display(FrostboundPack.Instance.EquipmentPrefab("AmmoSupply").transform, pack.Position("AmmoShop"),"Ammunition display",.9f);
        Label(Display(FrostboundPack.Instance.EquipmentPrefab("Backpack").transform, pack.Position("BackpackShop"), "Backpack display", 1.1f),
            () => LuminousWorkbench.Text("РЮКЗАК • LVL1–9\nПокупка / улучшение до 20 ячеек", "BACKPACK • LVL1–9\nBuy / upgrade to 20 slots"));
        LuminousWorkbench.AddPoint("BackpackShop", 8, "backpack", BackpackLabel(), new Vector3(1.2f,1.2f,1));
        // root is activated only after every display, label and sign exists.
        Sign("WeaponShop", () => LuminousWorkbench.Text("ОРУЖИЕ", "WEAPONS")); Sign("UpgradeShop", () => LuminousWorkbench.Text("УЛУЧШЕНИЯ ОРУЖИЯ", "WEAPON UPGRADES")); Sign("BaitShop", () => LuminousWorkbench.Text("ВСЕ НАЖИВКИ", "ALL BAITS")); Sign("BackpackShop", () => LuminousWorkbench.Text("РЮКЗАК", "BACKPACK")); root.SetActive(true);
        foreach (ItemPurchasable display in root.GetComponentsInChildren<ItemPurchasable>())
        {
            // Once root is active, each active dynamite display has its _customCost set again to
            // the island-8 market price.
            Item item = display.Read<Item>("_itemToPurchase"); if (item && item.ID == DynamiteId) display.Write("_customCost", MarketPrice(item, 8));
        }
    }

    private static Vector3 UpgradePosition(int i) => LuminousPack.Instance.Position("UpgradeShop") + new Vector3((i % 7) * 2.8f,0,(i / 7) * 3.2f);

    /// <summary>
    /// Copies the source visual at the given size into a new display and seats it. frame and
    /// exclude are passed straight to CopyVisual, and a missing source throws with the display
    /// name.
    /// </summary>
    private static Transform Display(Transform source, Vector3 position, string name, float size, Transform frame = null, Renderer exclude = null)
    {
        if (!source) throw new InvalidOperationException("Missing display " + name);
        Transform d = new GameObject(name).transform; d.SetParent(root.transform, false); d.position = position + (Vector3.up * .35f); d.gameObject.layer = 21; d.tag = "Interactable";
        Transform visual = new GameObject("Merchandise").transform; visual.SetParent(d, false);
        FrostboundDisplayGeometry.CopyVisual(source, visual, size, false, frame, exclude);
        Seat(d, visual, position); return d;
    }
    private static void Configure(Purchasable p, Transform t)
    {
        GameObject origin = new GameObject("Purchase origin"); origin.transform.SetParent(t,false);
        // Reads the BoxCollider that Seat added, so Configure must run after Display or Seat. The
        // outline list is an empty origin object plus every renderer under the display at this
        // moment.
        p.Write("_isFree",false); p.Write("_interactCol",t.GetComponent<Collider>()); p.Write("_textTarget",t); p.Write("_modelsToOutline",new[]{origin}.Concat(t.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject)).ToArray());
    }
    internal static bool Ammo(Player p)
    {
        if (!LuminousWorkbench.Near(p, "AmmoShop", 5.5f)) return false;
        Weapon weapon = p.Holding.HeldItem as Weapon;
        // Only the holder synced to this player may buy, and only for Blackfin or Ironstorm.
        if (!weapon || weapon.ID is not BlackfinId and not IronstormId || weapon.SyncedHolder != p) return false;
        // A player can refill once every 6 seconds. The timestamp is recorded only after a refill
        // succeeds.
        if (ammoRequests.TryGetValue(p, out float last) && Time.time - last < 6f) return false;
        int price = weapon.ID == BlackfinId ? BlackfinAmmoPrice : IronstormAmmoPrice;
        // A full magazine, a reload in progress or too little money all refuse the purchase before
        // anything is charged.
        if (weapon.Ammo >= weapon.Attachments.AmmoPerMag || weapon.Read<bool>("_isReloading") || !MoneyManager.CanAfford(price)) return false;
        int old = weapon.Ammo, full = weapon.Attachments.AmmoPerMag;
        MoneyManager.RemoveMoney(price, p);
        try
        {
            AccessTools.Property(typeof(Weapon), "Ammo").SetValue(weapon, full, null);
            LuminousPack.Instance.Net.ServerManager.Broadcast(new LuminousAmmoReply { Weapon = weapon.ObjectId, Ammo = full }, true, Channel.Reliable);
            ammoRequests[p] = Time.time; RustwaterProgression.Commit();
            // For example, full = 20 and old = 5 report 15 rounds supplied.
            LuminousWorkbench.Send(p, LuminousWorkbench.Text("Пополнено патронов: ", "Rounds supplied: ") + (full - old));
            return true;
        }
        catch
        {
            // If any step after charging throws, the ammo is restored, clients are sent the old
            // count, the price is refunded and the exception is rethrown.
            AccessTools.Property(typeof(Weapon), "Ammo").SetValue(weapon, old, null);
            LuminousPack.Instance.Net.ServerManager.Broadcast(new LuminousAmmoReply { Weapon = weapon.ObjectId, Ammo = old }, true, Channel.Reliable);
            MoneyManager.AddMoney(price, p);
            throw;
        }
    }
    internal static bool Armor(Player p)
    {
        if (!LuminousWorkbench.Near(p, "ArmorShop", 5.5f)) return false;
        var state = JaltanixPlayerEquipment.Get(p);
        // Armor is sold only to players with equipment state and no body armor, and only when the
        // price is affordable.
        if (state == null || state.HasBodyArmor || !MoneyManager.CanAfford(BodyArmorPrice)) return false;
        MoneyManager.RemoveMoney(BodyArmorPrice, p); JaltanixEquipmentRules.EquipPurchasedArmor(state);
        RustwaterProgression.Commit(); return true;
    }
    internal static void Shutdown()
    {
        LuminousAttachmentEconomy.Shutdown();
        if (LuminousPack.Instance?.Net) LuminousPack.Instance.Net.ClientManager.UnregisterBroadcast<LuminousAmmoReply>(AmmoReply);
        // Unity destroys the object later, but root is nulled at once so a following Bind builds a
        // fresh market.
        if (root) UnityEngine.Object.Destroy(root);
        root = null; caller = null; ammoRequests.Clear();
    }
    /// <summary>
    /// Per-player time of the last successful refill, used for the 6-second cooldown and emptied
    /// only by Shutdown.
    /// </summary>
    private static readonly Dictionary<Player, float> ammoRequests = new();

    // Complete native Tempest market: every purchasable item except recipe outputs.
    internal static Item[] TempestItemCatalog()
    {
        // IDs produced by any recipe are collected so crafted goods are never sold directly.
        var craft = new HashSet<byte>(LuminousRecipes.All.Where(r => r.OutputItem != 0).Select(r => r.OutputItem));
        // Items under Items/Purchasable are kept unless their name contains debug, test, backup or
        // placeholder in any case, and only if their cost is positive.
        var loose = Resources.LoadAll<GameObject>("Items/Purchasable").Where(g => new[] { "debug", "test", "backup", "placeholder" }.All(s => g.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) < 0)).Select(g => g.GetComponent<Item>()).Where(i => i && i.Cost > 0);
        return FrostboundShops.WeaponCatalog().Concat(new[] { GameInfo.GetSpawnable(BlackfinId), GameInfo.GetSpawnable(RadioId) })
            .Concat(loose.Select(i => GameInfo.GetSpawnable(i.ID))).Where(i => i && i.Cost > 0 && !craft.Contains(i.ID) && i.ID != IronstormId && i.ID != 245 && i.ID != 246)
            .GroupBy(i => i.ID).Select(g => g.First()).OrderBy(i => i is Weapon ? 0 : 1).ThenBy(i => i.Cost).ToArray();
    }
    internal static BaitInfo[] TempestBaitCatalog() => BaitCatalog().Concat(TempestPack.Instance.Baits)
        .Where(b => b && b.Cost > 0 && b.MeshForNpc).Distinct().OrderBy(b => b.Cost).ToArray();
    internal static bool ValidTempestBait(Player p, BaitInfo bait)
    {
        // The catalog is rebuilt on each call, and only an active, enabled display within 5.5
        // units validates the bait.
        if (!TempestServices.Valid(p) || !root || !TempestBaitCatalog().Contains(bait)) return false;
        return root.GetComponentsInChildren<BaitPurchasable>().Any(s => s.isActiveAndEnabled && s.Read<BaitInfo>("_bait") == bait &&
            Vector3.Distance(s.transform.position, p.Transform.position) < 5.5f);
    }
    internal static void BindTempestMarket()
    {
        TempestPack pack = TempestPack.Instance; if (root || !pack.CurrentScene) return;
        // If any step throws, the partly built root is destroyed and nulled before the exception
        // is rethrown, so a later call can try again.
        root = new GameObject("Tempest complete native market"); root.SetActive(false); root.transform.SetParent(pack.Island, false);
        try
        {
            Item[] weapons = TempestItemCatalog();
            for (int n = 0; n < weapons.Length; n++)
            {
                Item item = weapons[n];
                // Items sit 8 per row in island-local coordinates at height 9.35. For example, n =
                // 10 gives local (-273.8, 9.35, -213.7), which TransformPoint converts to world
                // space.
                Vector3 pos = pack.Island.TransformPoint(new Vector3(-280 + (n % 8) * 3.1f, 9.35f, -217 + (n / 8) * 3.3f));
                // Custom weapon visuals are copied, native weapons are rebuilt from their mesh,
                // and non-weapons copy their own transform at size 0.7.
                var fw = item.GetComponent<JaltanixWeapon>(); Transform display = fw && fw.Visual ? Display(fw.Visual, pos, "Weapon " + item.ID, 1.1f) : item is Weapon ? NativeWeaponDisplay(item, pos) : Display(item.transform, pos, "Supply " + item.ID, .7f);
                ItemPurchasable p = display.gameObject.AddComponent<ItemPurchasable>(); Configure(p, display);
                p.Write("_itemToPurchase", item); int price = MarketPrice(item, 9);
                // Platinum-priced items show '€'; all others show '$', both on the purchasable and
                // on the label.
                char symbol = item.Currency == Currency.Platinum ? '€' : '$';
                p.Write("_customCost", price); p.Write("_costPrefix", symbol);
                // Only the radio and dynamite are registered with fixed transaction prices.
                JaltanixPurchaseTransactions.RegisterDisplay(p, true, item.ID is RadioId or DynamiteId ? price : -1);
                Label(display, () => item.GetName() + "\n" + symbol + price.ToString("N0"));
            }
            GameObject[] assets = Resources.LoadAll<GameObject>("items");
            MeshFilter[] liveMeshes = assets.SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true)).Where(f => f.sharedMesh && f.GetComponent<Renderer>()).ToArray();
            // First throws when no native Bait prefab has a renderer-bearing mesh filter, and the
            // outer catch then discards the market.
            MeshFilter baitMesh = assets.SelectMany(g => g.GetComponentsInChildren<Bait>(true)).Select(b => b.Read<MeshFilter>("_meshFilter")).First(f => f && f.GetComponent<Renderer>());
            BaitInfo[] baits = TempestBaitCatalog();
            for (int n = 0; n < baits.Length; n++)
            {
                // Baits use 8 per row, 3 apart in x and 3.1 apart in z, starting at local (-230,
                // -230).
                BaitInfo bait = baits[n]; Vector3 pos = pack.Island.TransformPoint(new Vector3(-230 + (n % 8) * 3, 9.35f, -230 + (n / 8) * 3.1f));
                Transform display; var lum = LuminousDefinitions.All.FirstOrDefault(d => d.Id == bait.name); var frost = FrostboundDefinitions.All.FirstOrDefault(d => d.Id == bait.name); var tempest = TempestDefinitions.All.FirstOrDefault(d => d.Id == bait.name);
                // Tempest definitions take priority, then Luminous and Frostbound, before the
                // native mesh fallback.
                if (tempest != null) display = Display(pack.Templates[tempest.ItemId].transform.Find("TempestVisual"), pos, "Bait " + bait.name, .55f);
                else if (lum != null) display = Display(LuminousPack.Instance.Templates[lum.ItemId].transform.Find("LuminousVisual"), pos, "Bait " + bait.name, .55f);
                else if (frost != null) display = Display(FrostboundPack.Instance.Templates[frost.ItemId].transform.Find("FrostboundVisual"), pos, "Bait " + bait.name, .55f);
                else
                {
                    display = new GameObject("Bait " + bait.name).transform; display.SetParent(root.transform,false); display.position = pos + Vector3.up * .35f; display.gameObject.layer = 21; display.gameObject.tag = "Interactable";
                    Transform visual = new GameObject("Merchandise").transform; visual.SetParent(display,false); visual.gameObject.AddComponent<MeshFilter>().sharedMesh = bait.MeshForNpc;
                    visual.gameObject.AddComponent<MeshRenderer>().sharedMaterials = (liveMeshes.FirstOrDefault(f => f.sharedMesh == bait.MeshForNpc) ?? baitMesh).GetComponent<Renderer>().sharedMaterials;
                    FrostboundDisplayGeometry.FitBait(visual,bait.MeshForNpc); Seat(display,visual,pos);
                }
                BaitPurchasable p = display.gameObject.AddComponent<BaitPurchasable>(); Configure(p,display); p.Write("_bait",bait); p.Write("_customCost",bait.Cost);
                Label(display, () => bait.NameLocalized.GetLocalizedString() + "\n$" + bait.Cost.ToString("N0"));
            }
            int upgrade = 0;
            foreach (AttachmentInfo info in GameInfo.AllAttachments.Where(a => a && a != JaltanixVerticalForegrip.Info).Distinct())
            {
                Attachment template = assets.SelectMany(g => g.GetComponentsInChildren<Attachment>(true)).FirstOrDefault(a => a.Info == info && a.GetComponentInChildren<MeshFilter>());
                string native = info.name.Replace(" ","");
                if (native == "RedDot") native = "RedDotSight";
                GameObject upgradePrefab = FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_" + native);
                // A null model here is rejected by Display's own null check.
                Transform model = info == JaltanixHolographic.Info ? JaltanixHolographic.Display : template ? template.transform : upgradePrefab ? upgradePrefab.transform : null;
                Transform d = Display(model, TempestUpgradePosition(upgrade++), "Attachment " + info.name, .55f);
                AttachmentPurchasable p = d.gameObject.AddComponent<AttachmentPurchasable>(); Configure(p, d);
                p.Write("_info", info); Label(d, () => info.NameLocalized);
            }
            // The foregrip, bullet and sharpness displays continue in the same grid after the
            // attachments; sharpness takes the last index without incrementing.
            Transform vertical = Display(JaltanixVerticalForegrip.Display, TempestUpgradePosition(upgrade++), "Vertical Foregrip", .55f);
            JaltanixForegripPurchasable v = vertical.gameObject.AddComponent<JaltanixForegripPurchasable>(); Configure(v, vertical);
            v.Write("_info", JaltanixVerticalForegrip.Info); Label(vertical, () => JaltanixVerticalForegrip.Info.NameLocalized);
            Transform bullets = Display(FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_Bullets").transform, TempestUpgradePosition(upgrade++), "All weapon damage upgrades", .55f);
            BulletPurchasable bu = bullets.gameObject.AddComponent<BulletPurchasable>(); Configure(bu, bullets); bu.Write("_maxBulletUpgrade", (byte)255);
            Label(bullets, () => TempestServices.T("УРОН ОРУЖИЯ\nВозьми оружие в руки", "WEAPON DAMAGE\nHold a firearm"));
            Transform sharp = Display(FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_Sharpness").transform, TempestUpgradePosition(upgrade), "Sharpness upgrades", .55f);
            SharpnessPurchasable s = sharp.gameObject.AddComponent<SharpnessPurchasable>(); Configure(s, sharp); s.Write("_maxSharpnessUpgrade", (byte)255);
            Label(sharp, () => TempestServices.T("ЗАТОЧКА", "SHARPNESS"));
            Label(Display(FrostboundPack.Instance.EquipmentPrefab("Backpack").transform, pack.Position("BackpackShop"), "Backpack supply", 1.1f),
                () => TempestServices.T("РЮКЗАК • LVL1–13\nПокупка / улучшение до 27 ячеек", "BACKPACK • LVL1–13\nBuy / upgrade to 27 slots"));
            TempestServices.Point("BackpackShop", 10, "backpack", BackpackLabel());
            // Market signs sit at fixed island-local positions with no floor raycast.
            TempestMarketSign(new Vector3(-271, 11.8f, -220), () => TempestServices.T("ОРУЖИЕ И СНАРЯЖЕНИЕ", "WEAPONS & EQUIPMENT"));
            TempestMarketSign(new Vector3(-270, 11.8f, -207), () => TempestServices.T("ОБВЕСЫ И УРОН", "ATTACHMENTS & DAMAGE"));
            TempestMarketSign(new Vector3(-221, 11.8f, -233), () => TempestServices.T("НАЖИВКИ ВСЕХ ОСТРОВОВ", "BAITS FROM EVERY ISLAND"));
            root.SetActive(true);
            foreach (ItemPurchasable display in root.GetComponentsInChildren<ItemPurchasable>())
                display.Write("_customCost", MarketPrice(display.Read<Item>("_itemToPurchase"), 9));
            Debug.Log("[JALTANIX Island9 market] items=" + string.Join(",", weapons.Select(i => i.ID.ToString())) + " baits=" + baits.Length + "; crafted outputs excluded; all weapon upgrades use native transactions");
        }
        catch { UnityEngine.Object.Destroy(root); root = null; throw; }
    }
    /// <summary>
    /// Seven slots per row, 3 apart in x and 3.2 apart in z, from island-local (-279, 9.35, -204).
    /// </summary>
    private static Vector3 TempestUpgradePosition(int index) => TempestPack.Instance.Island.TransformPoint(new Vector3(-279 + (index % 7) * 3, 9.35f, -204 + (index / 7) * 3.2f));
    private static void TempestMarketSign(Vector3 local, Func<string> title)
    {
        Transform sign = new GameObject("JALTANIX market sign").transform; sign.SetParent(root.transform,false);
        sign.position = TempestPack.Instance.Island.TransformPoint(local);
        RustwaterFurniture.Piece(sign, "Weathered signboard", Vector3.zero, new Vector3(7.2f, .8f, .12f), RustwaterHubAssets.Steel);
        JaltanixLocalizedLabel.Bind(Text(sign, "Market title", "", sign.position + Vector3.back*.07f, new Vector2(7,.7f), 3.4f), title);
        // Each post is 3.4 tall and centred 1.7 below the board, so it reaches 3.4 down from the
        // board's centre.
        foreach (float x in new[] { -3.2f, 3.2f })
            RustwaterFurniture.Piece(sign, "Signpost", new Vector3(x,-1.7f,.09f), new Vector3(.09f,3.4f,.09f), RustwaterHubAssets.Steel);
    }
    /// <summary>
    /// Only a root in scene JALTANIX_Island_09 is cleared, so a Luminous market root is left
    /// untouched.
    /// </summary>
    internal static void ClearTempestMarket() { if (root && root.scene.name == "JALTANIX_Island_09") { UnityEngine.Object.Destroy(root); root = null; } }
}
