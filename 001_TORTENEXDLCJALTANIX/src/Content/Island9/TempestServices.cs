/*
 * Adds custom island services to the host game. Harmony prefixes on NPC and Server methods skip
 * the native logic for NPC IDs 211–213 and for selected item IDs. Bind builds interaction points
 * and four cloned NPCs at pack markers. A local interaction sends an action byte and key through
 * LuminousWorkbench.Request. Dispatch, which first requires Valid (including a started server),
 * routes that action to quests, shops, armor, ammo or dragon summoning. Replies come back as
 * TempestReply broadcasts, which Receive applies either as a magazine count or as NPC speech.
 * Register must run before Say or Ammo broadcast, and Shutdown clears the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestServices
    {
        /// <summary>
        /// Maps NPC IDs 211–214 to the clones made in BindNpcs; Receive looks up the speaker here,
        /// so a reply naming an ID that was never bound is dropped.
        /// </summary>
        static readonly Dictionary<byte, NPC> npcs = new Dictionary<byte, NPC>();
        /// <summary>
        /// Time.time of each player's last paid refill, used by Ammo for a 5-second cooldown; it is
        /// written only after a refill succeeds.
        /// </summary>
        static readonly Dictionary<Player, float> purchases = new Dictionary<Player, float>();
        /// <summary>
        /// Index i belongs to NPC ID 211 + i, for example ID 214 → "Seller". The names serve both
        /// as pack marker names for positioning and as hover titles.
        /// </summary>
        internal static readonly string[] NpcMarkers = { "Iona", "Soren", "Merrin", "Seller" };
        static NetworkManager net;
        /// <summary>
        /// Connection of the BuyBait RPC being read. BeginBuy sets it and the EndBuy finalizer
        /// clears it, so it is non-null only while that reader runs.
        /// </summary>
        static NetworkConnection buyer;

        internal static string T(string ru, string en) { return Content.Island8.LuminousWorkbench.Text(ru, en); }
        /// <summary>
        /// Labels are recomputed at hover time. For example, "ammo" follows the currently held
        /// weapon. Every "Salvage…" key shares one label, and unknown keys fall back to
        /// TempestQuests.PointText with null turned into "".
        /// </summary>
        internal static string PointLabel(string key)
        {
            switch (key)
            {
                case "bench": return T("Верстак Ионы", "Iona's workbench");
                case "ammo": return AmmoLabel();
                case "backpack": return Content.Island8.LuminousShops.BackpackLabel();
                case "supplies": return T("Лазарет — лечение и ремонт брони: $600 000", "Infirmary — heal and repair armor: $600,000");
                case "armor": return T("Замена разбитого бронежилета\nI: $300 000 / II: $900 000 / III: $1 500 000\nУровень III открывается изготовлением", "Replace broken armor\nI: $300,000 / II: $900,000 / III: $1,500,000\nLevel III is unlocked through crafting");
                case "dragon": return T("Печать призыва бури — призвать Дракона", "Stormcall Seal — summon the Dragon");
            }
            if (key != null && key.StartsWith("Salvage", StringComparison.Ordinal)) return T("Затопленный контейнер — извлечь находку", "Flooded container — recover salvage");
            return TempestQuests.PointText(key ?? "");
        }

        /// <summary>
        /// Every condition must hold: pack ready, server started, scene current, access granted,
        /// and the player live and alive on the island. The &amp;&amp; order checks p before
        /// reading p.Vitals or p.Transform.
        /// </summary>
        internal static bool Valid(Player p)
        {
            var pack = TempestPack.Instance;
            return pack != null && pack.Ready && pack.Net && pack.Net.IsServerStarted && pack.CurrentScene && TempestState.Access && p && p.IsServerInitialized && !p.IsDeinitializing && p.Vitals.Health > 0 && pack.OnIsland(p.Transform.position);
        }
        /// <summary>
        /// NativeNpc guards OnTriggerStay and SetNpcText, so those native methods run only for IDs
        /// outside 211–213. Hover's postfix overwrites the native text after it is set. Grant and
        /// Buy veto the native server logic for their IDs.
        /// </summary>
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(NPC), "OnInteract"), prefix: new HarmonyMethod(typeof(TempestServices), "Interact"));
            foreach (var n in new[] { "OnTriggerStay", "SetNpcText" })
                h.Patch(AccessTools.Method(typeof(NPC), n), prefix: new HarmonyMethod(typeof(TempestServices), "NativeNpc"));
            h.Patch(AccessTools.Method(typeof(NPCInteractable), "Hover"), postfix: new HarmonyMethod(typeof(TempestServices), "Hover"));
            h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___TakeItemFromNpc___1382779195"), prefix: new HarmonyMethod(typeof(TempestServices), "Grant"));
            h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyItem___4197152275"), prefix: new HarmonyMethod(typeof(TempestServices), "Buy"));
            // A finalizer runs even if the reader throws, so a stale buyer cannot carry over into
            // a later BuyBait call.
            h.Patch(AccessTools.Method(typeof(Server), "RpcReader___BuyBait___4169050770"), prefix: new HarmonyMethod(typeof(TempestServices), "BeginBuy"), finalizer: new HarmonyMethod(typeof(TempestServices), "EndBuy"));
            h.Patch(AccessTools.Method(typeof(Server), "RpcLogic___BuyBait___4169050770"), prefix: new HarmonyMethod(typeof(TempestServices), "BuyBait"));
        }
        static void BeginBuy(NetworkConnection conn) { buyer = conn; }
        static void EndBuy() { buyer = null; }
        /// <summary>
        /// Outside the scene, or for an out-of-range bait index, the native logic runs unchanged.
        /// Bait that fails ValidTempestBait, or a read connection that isn't the player's owner,
        /// skips the purchase. Otherwise the ref price is overwritten with b.Cost, so the passed-in
        /// amount is ignored.
        /// </summary>
        static bool BuyBait(Player __0, byte __1, ref int __2)
        {
            TempestPack p = TempestPack.Instance;
            if (p == null || !p.CurrentScene || __1 >= GameInfo.AllBaits.Count) return true;
            BaitInfo b = GameInfo.AllBaits[__1];
            if (!Content.Island8.LuminousShops.ValidTempestBait(__0, b) || (buyer != null && buyer != __0.Owner)) return false;
            __2 = b.Cost;
            return true;
        }
        /// <summary>
        /// Returning false skips the native BuyItem for pack-defined IDs and for 245 and 246.
        /// </summary>
        static bool Buy(byte __0) { return !TempestDefinitions.Contains(__0) && __0 != 245 && __0 != 246; }
        /// <summary>
        /// The native logic runs only when the second argument lies outside 211–213.
        /// </summary>
        static bool Grant(byte __1) { return __1 < 211 || __1 > 213; }
        /// <summary>
        /// True lets native code run. ID 214 counts as native here, so the Seller keeps its own
        /// interaction and quest behaviour.
        /// </summary>
        static bool NativeNpc(NPC __instance) { return __instance.ID < 211 || __instance.ID > 213; }
        /// <summary>
        /// For 211–213 the native OnInteract is skipped for every player. Only the local player's
        /// interaction sends action 4 with the ID as its key, which Dispatch parses back.
        /// </summary>
        static bool Interact(NPC __instance, Player player)
        {
            if (NativeNpc(__instance)) return true;
            if (player == Player.LocalPlayer) Content.Island8.LuminousWorkbench.Request(4, __instance.ID.ToString());
            return false;
        }
        /// <summary>
        /// Runs after the native hover and replaces its text. For example, ID 212 shows "Soren"
        /// followed by the quest summary, and ID 214 shows the sell hint.
        /// </summary>
        static void Hover(NPCInteractable __instance)
        {
            NPC n = __instance.GetComponentInParent<NPC>();
            if (!n || n.ID < 211 || n.ID > 214) return;
            string text = NpcMarkers[n.ID - 211] + "\n" + (n.ID == 214 ? T("Продать улов: отпусти перед торговцем.", "Sell catch: release it in front of the merchant.") : TempestQuests.Summary()) + "\n" + SpriteManager.GetPickUpInput();
            Content.Fauna.FaunaPack.Write(__instance, "_hoverText", text);
            PlayerUI.UpdateLookAtText(text);
        }

        /// <summary>
        /// Writer and reader must use the same field order (Npc byte, Text, Weapon, Ammo), or every
        /// field after a mismatch is misread.
        /// </summary>
        internal static void Register(NetworkManager manager)
        {
            net = manager;
            GenericWriter<TempestReply>.SetWrite((w, p) => { w.WriteUInt8Unpacked(p.Npc); w.WriteString(p.Text); w.WriteInt32(p.Weapon); w.WriteInt32(p.Ammo); });
            GenericReader<TempestReply>.SetRead(r => new TempestReply { Npc = r.ReadUInt8Unpacked(), Text = r.ReadStringAllocated(), Weapon = r.ReadInt32(), Ammo = r.ReadInt32() });
            net.ClientManager.RegisterBroadcast<TempestReply>(Receive);
        }
        /// <summary>
        /// A non-negative Weapon marks an ammo sync; speech replies from Say carry Weapon = -1.
        /// </summary>
        static void Receive(TempestReply r, Channel channel)
        {
            if (r.Weapon >= 0)
            {
                var w = ItemManager.Items.Values.FirstOrDefault(i => i && i.ObjectId == r.Weapon) as Weapon;
                // The magazine is set only for weapon IDs 243–246 and only for counts from 0 to
                // AmmoPerMag; the Ammo setter is reached through reflection.
                if (w && w.ID >= 243 && w.ID <= 246 && r.Ammo >= 0 && r.Ammo <= w.Attachments.AmmoPerMag) AccessTools.Property(typeof(Weapon), "Ammo").SetValue(w, r.Ammo, null);
                return;
            }
            NPC n;
            // Speech is dropped if the text is null or longer than 8000 characters, if the NPC is
            // unknown or destroyed, or if it is more than 8 units from the local player.
            if (r.Text == null || r.Text.Length > 8000 || !npcs.TryGetValue(r.Npc, out n) || !n || !Player.LocalPlayer || Vector3.Distance(n.transform.position, Player.LocalPlayer.Transform.position) > 8f) return;
            Interactable ci = Content.Fauna.FaunaPack.Read<Interactable>(n, "_characterInteractable");
            PlayerUI.SetNpcText(r.Text, ci.TextTarget); Progression.JaltanixNpcSpeech.Say(n, r.Text);
        }
        /// <summary>
        /// Sends only to this player's connection.
        /// </summary>
        internal static void Say(Player p, byte npc, string text) { net.ServerManager.Broadcast(p.Owner, new TempestReply { Npc = npc, Text = text, Weapon = -1 }); }

        /// <summary>
        /// Action bytes match Dispatch: 6 ammo, 7 supplies, 5 dragon, 9 armor, and 3 for survey,
        /// anchor and salvage points. Action 1 is never dispatched because TempestPoint opens the
        /// bench UI locally.
        /// </summary>
        internal static void Bind()
        {
            TempestPack p = TempestPack.Instance;
            Point("Workbench", 1, "bench", T("Верстак Ионы", "Iona's workbench"));
            Content.Island8.LuminousWorkbench.Station = p.Markers["Workbench"];
            Point("AmmoShop", 6, "ammo", T("Патроны: Копьё Бездны $400 000 / Мальстрём $900 000\nПополнить магазин удерживаемого оружия", "Ammo: Abyss Lance $400,000 / Maelstrom $900,000\nRefill the held weapon's magazine"));
            Point("SupplyShop", 7, "supplies", T("Лазарет — лечение и ремонт брони: $600 000", "Infirmary — heal and repair armor: $600,000"));
            Point("ArmorShop", 9, "armor", T("Замена разбитого бронежилета\nI: $300 000 / II: $900 000 / III: $1 500 000\nУровень III открывается изготовлением", "Replace broken armor\nI: $300,000 / II: $900,000 / III: $1,500,000\nLevel III is unlocked through crafting"));
            Point("DragonSocket", 5, "dragon", T("Печать призыва бури — призвать Дракона", "Stormcall Seal — summon the Dragon"));
            foreach (string m in new[] { "SurveyCourt", "SurveyWall", "SurveyChannel", "RestorePump", "ChannelAnchor", "HarborAnchor", "KeepAnchor", "DeepAnchor" })
                Point(m, 3, m, TempestQuests.PointText(m));
            // Creates 24 points, Salvage0 through Salvage23, each needing a marker of that name.
            for (int i = 0; i < 24; i++) Point("Salvage" + i, 3, "Salvage" + i, T("Затопленный контейнер — извлечь находку", "Flooded container — recover salvage"));
            BindNpcs();
            Content.Island8.LuminousShops.BindTempestMarket();
        }
        /// <summary>
        /// The clones are parented under an inactive root, so they stay inactive until ID, quests
        /// and voice are set. root.SetActive(true) then enables all four together.
        /// </summary>
        static void BindNpcs()
        {
            TempestPack p = TempestPack.Instance; System.Reflection.FieldInfo f = AccessTools.Field(typeof(NPCManager), "_idToNpc");
            Dictionary<byte, NPC> m = (Dictionary<byte, NPC>)f.GetValue(null); GameObject root = new GameObject("Tempest refuge characters"); root.SetActive(false); root.transform.SetParent(p.Island, false);
            string[] names = { "WeaponSeller NPC", "StoreClerc NPC", "Seagull NPC", "StoreClerc NPC" };
            // Native NPC prefabs serve only as sources for voice clips; First throws if no prefab
            // has the wanted voice ID.
            NPC[] bodies = Resources.LoadAll<GameObject>("npcs").Select(g => g.GetComponent<NPC>()).Where(n => n).ToArray();
            byte[] voiceIds = { 10, 2, 3, 10 };
            float[] pitch = { .90f, 1.02f, .93f, 1.15f };
            for (int i = 0; i < 4; i++)
            {
                byte id = (byte)(211 + i);
                // The native static registry _idToNpc is checked so that a live native NPC already
                // holding an ID from 211 to 214 causes a throw instead of a silent overlap.
                if (m.ContainsKey(id) && m[id]) throw new InvalidOperationException("Island9 NPC ID collision " + id);
                GameObject go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("npcs/island4/" + names[i]), root.transform, false);
                go.transform.position = p.Position(NpcMarkers[i]); go.name = NpcMarkers[i];
                NPC n = go.GetComponent<NPC>(); Content.Fauna.FaunaPack.Write(n, "_id", id);
                // The first three clones get empty quest lists. The fourth keeps its prefab's
                // quests and must contain a Sell quest, or binding throws.
                if (i < 3) Content.Fauna.FaunaPack.Write(n, "_quests", new List<NPCQuest>());
                else if (!n.Quests.Any(q => q && q.Type == QuestType.Sell)) throw new InvalidOperationException("Missing native sale quest");
                // Hides the cloned quest badge.
                QuestInteractable questBadge = Content.Fauna.FaunaPack.Read<QuestInteractable>(n, "questInteractable"); if (questBadge) questBadge.gameObject.SetActive(false);
                AudioSource source = Content.Fauna.FaunaPack.Read<AudioSource>(bodies.First(x => x.ID == voiceIds[i]), "_mouthSource");
                if (!source || !source.clip) throw new InvalidOperationException("Missing vanilla dialogue loop");
                Progression.JaltanixNpcSpeech.Bind(n, source.clip, pitch[i]); npcs[id] = n;
            }
            root.SetActive(true);
        }
        static void BindUpgrades()
        {
            TempestPack p = TempestPack.Instance; GameObject parent = new GameObject("Tempest paid damage upgrade"); parent.SetActive(false); parent.transform.SetParent(p.Island, false); parent.transform.position = p.Position("UpgradeShop"); parent.layer = 21; parent.tag = "Interactable";
            BoxCollider col = parent.AddComponent<BoxCollider>(); col.isTrigger = true; col.size = new Vector3(1.4f, 1.6f, 1.2f);
            BulletPurchasable up = parent.AddComponent<BulletPurchasable>(); Configure(up, col); Content.Fauna.FaunaPack.Write(up, "_isFree", false); Content.Fauna.FaunaPack.Write(up, "_maxBulletUpgrade", (byte)255);
            FrostboundDisplayGeometry.CopyVisual(Island7.FrostboundPack.Instance.EquipmentPrefab("NativeUpgrade_Bullets").transform, up.transform, .6f, false); parent.SetActive(true);
        }
        static void BindBait()
        {
            TempestPack p = TempestPack.Instance; GameObject parent = new GameObject("Tempest native Storm Roe shop"); parent.SetActive(false); parent.transform.SetParent(p.Island, false); parent.transform.position = p.Position("BaitShop"); parent.layer = 21; parent.tag = "Interactable";
            BoxCollider col = parent.AddComponent<BoxCollider>(); col.size = new Vector3(1.4f, 1.4f, 1.3f); col.isTrigger = true;
            BaitPurchasable b = parent.AddComponent<BaitPurchasable>(); Configure(b, col); Content.Fauna.FaunaPack.Write(b, "_isFree", false); Content.Fauna.FaunaPack.Write(b, "_bait", p.Bait); Content.Fauna.FaunaPack.Write(b, "_customCost", p.Bait.Cost);
            parent.SetActive(true);
        }
        /// <summary>
        /// The object stays inactive while its collider and TempestPoint are configured. Its
        /// position is the marker position plus the per-marker Offset, and a quest cue is bound
        /// before activation.
        /// </summary>
        internal static TempestPoint Point(string marker, byte action, string key, string text)
        {
            Vector3 o = JaltanixTempestPointGeometry.Offset(marker); TempestPack p = TempestPack.Instance; GameObject go = new GameObject("Tempest " + marker); go.SetActive(false); go.transform.SetParent(p.Island, false); go.transform.position = p.Position(marker) + o; go.layer = 21; go.tag = "Interactable";
            BoxCollider col = go.AddComponent<BoxCollider>(); JaltanixTempestPointGeometry.Configure(col, marker);
            TempestPoint tp = go.AddComponent<TempestPoint>(); tp.Action = action; tp.Key = key; tp.Label = text; Configure(tp, col); Progression.JaltanixQuestPointCue.Bind(tp, marker, text, true); go.SetActive(true); return tp;
        }
        /// <summary>
        /// Writes private Purchasable fields so the point has a collider, a text anchor, no
        /// outlined models, and no price.
        /// </summary>
        static void Configure(Purchasable p, Collider box)
        {
            Content.Fauna.FaunaPack.Write(p, "_interactCol", box); Content.Fauna.FaunaPack.Write(p, "_textTarget", p.transform); Content.Fauna.FaunaPack.Write(p, "_modelsToOutline", new GameObject[0]); Content.Fauna.FaunaPack.Write(p, "_isFree", true);
        }
        /// <summary>
        /// Points send the action; the server side acts only when Valid passes. For action 4 the
        /// key must parse as 211–213 with the player within 5.5 units of that NPC's marker; for
        /// example "212" is checked against "Soren". Unknown actions are ignored.
        /// </summary>
        internal static void Dispatch(Player p, byte action, string key)
        {
            if (!Valid(p)) return;
            if (action == 3) TempestQuests.Explore(p, key);
            else if (action == 4) { byte n; if (byte.TryParse(key, out n) && n >= 211 && n <= 213 && TempestPack.Instance.Near(p, NpcMarkers[n - 211], 5.5f)) TempestQuests.Talk(p, n); }
            else if (action == 5) Summon(p);
            else if (action == 6) Ammo(p);
            else if (action == 7) Supply(p);
            else if (action == 8) Bait(p);
            else if (action == 9) Armor(p);
            else if (action == 10) Content.Island8.LuminousShops.Backpack(p);
        }
        /// <summary>
        /// Sells a replacement only when no armor is worn. Tier 3 costs 1,500,000, tier 2 costs
        /// 900,000, and any other tier costs 300,000. Money is removed before equipping, then
        /// progress is committed.
        /// </summary>
        static void Armor(Player p)
        {
            if (!TempestPack.Instance.Near(p, "ArmorShop", 5.5f)) return;
            Island7.JaltanixEquipmentState s = Island7.JaltanixPlayerEquipment.Get(p); if (s == null || s.HasBodyArmor) return;
            int cost = s.ArmorTier == 3 ? 1500000 : s.ArmorTier == 2 ? 900000 : 300000;
            if (!MoneyManager.CanAfford(cost)) return;
            MoneyManager.RemoveMoney(cost, p);
            Island7.JaltanixEquipmentRules.EquipPurchasedArmor(s);
            Progression.RustwaterProgression.Commit();
        }
        /// <summary>
        /// Held weapons outside IDs 243–246 get the native reload for free. Custom weapons pay 243
        /// → 300,000, 244 → 500,000, 245 → 400,000, or otherwise 900,000. Nothing happens if the
        /// magazine is full, a reload is running, money is short, or the last refill was under 5
        /// seconds ago.
        /// </summary>
        static void Ammo(Player p)
        {
            if (!TempestPack.Instance.Near(p, "AmmoShop", 5.5f)) return;
            Weapon w = p.Holding.HeldItem as Weapon; if (!w || w.SyncedHolder != p) return;
            if (w.ID < 243 || w.ID > 246) { Server.Instance.RpcLogic___ReloadWeapon___1996094309(w); return; }
            float at; if (purchases.TryGetValue(p, out at) && Time.time - at < 5f) return;
            int cost = w.ID == 243 ? 300000 : w.ID == 244 ? 500000 : w.ID == 245 ? 400000 : 900000; if (w.Ammo >= w.Attachments.AmmoPerMag || Content.Fauna.FaunaPack.Read<bool>(w, "_isReloading") || !MoneyManager.CanAfford(cost)) return;
            int old = w.Ammo;
            // If setting ammo, broadcasting or committing throws, the old count and the money are
            // restored before rethrowing. The broadcast reaches all clients so Receive updates
            // each copy of the weapon.
            MoneyManager.RemoveMoney(cost, p); try
            {
                AccessTools.Property(typeof(Weapon), "Ammo").SetValue(w, w.Attachments.AmmoPerMag, null); net.ServerManager.Broadcast(new TempestReply { Weapon = w.ObjectId, Ammo = w.Ammo }); purchases[p] = Time.time; Progression.RustwaterProgression.Commit();
            }
            catch { AccessTools.Property(typeof(Weapon), "Ammo").SetValue(w, old, null); MoneyManager.AddMoney(cost, p); throw; }
        }
        /// <summary>
        /// Runs on the client for the local player. Prices mirror Ammo, with 0 meaning the free
        /// native reload. "N0" adds culture-based group separators, for example 900000 → "900,000"
        /// in en-US.
        /// </summary>
        internal static string AmmoLabel()
        {
            Player p = Player.LocalPlayer; Weapon w = p ? p.Holding.HeldItem as Weapon : null;
            if (!w) return T("Боеприпасы — возьми оружие в руки.", "Ammunition — hold a firearm.");
            int cost = w.ID == 243 ? 300000 : w.ID == 244 ? 500000 : w.ID == 245 ? 400000 : w.ID == 246 ? 900000 : 0;
            return w.GetName() + "\n" + (cost == 0 ? T("Штатная перезарядка; резерв ∞, бесплатно.", "Native reload; unlimited reserve, free.") : T("Пополнить магазин — $", "Refill magazine — $") + cost.ToString("N0"));
        }
        /// <summary>
        /// Charges 600,000 only when health is below 100 or worn armor is below its maximum. It
        /// then heals by 100 and refills that armor.
        /// </summary>
        static void Supply(Player p)
        {
            if (!TempestPack.Instance.Near(p, "SupplyShop", 5.5f) || !MoneyManager.CanAfford(600000)) return;
            Island7.JaltanixEquipmentState state = Island7.JaltanixPlayerEquipment.Get(p);
            bool needsHealing = p.Vitals.Health < 100 || (state != null && state.HasBodyArmor && state.CurrentArmor < state.ArmorMax);
            if (!needsHealing) return;
            MoneyManager.RemoveMoney(600000, p);
            p.Vitals.Heal(100);
            if (state != null && state.HasBodyArmor) state.CurrentArmor = state.ArmorMax;
            Progression.RustwaterProgression.Commit();
        }
        /// <summary>
        /// Calls the patched BuyBait logic directly. With buyer null the owner check is skipped,
        /// but ValidTempestBait and the cost rewrite still apply.
        /// </summary>
        static void Bait(Player p)
        {
            TempestPack pack = TempestPack.Instance; if (!pack.Near(p, "BaitShop", 5.5f) || !MoneyManager.CanAfford(pack.Bait.Cost)) return;
            Server.Instance.RpcLogic___BuyBait___4169050770(p, GameInfo.GetIndexOfBait(pack.Bait), pack.Bait.Cost);
        }
        /// <summary>
        /// Requires Restored == 15, four minis, no active boss or dragon, and an owned seal; each
        /// failure sends the player a message. The seal is consumed only after the spawned dragon
        /// is confirmed alive. On any throw the dragon is destroyed and a consumed seal is granted
        /// back.
        /// </summary>
        static void Summon(Player p)
        {
            TempestPack pack = TempestPack.Instance;
            TempestProgress s = TempestState.Get();
            if (!pack.Near(p, "DragonSocket", 5f) || s == null) return;
            if (s.Restored != 15 || TempestState.MiniCount(s) != 4) { Content.Island8.LuminousWorkbench.Send(p, T("Для алтаря нужно победить четырёх стражей и восстановить все четыре якоря.", "Defeat all four guardians and restore all four anchors before using the altar.")); return; }
            if (BossManager.Boss || TempestActor.Alive(TempestDefinitions.Dragon)) { Content.Island8.LuminousWorkbench.Send(p, T("Бой уже идёт. Печать сохранена.", "An encounter is already active. Seal preserved.")); return; }
            Item seal = Content.Island7.FrostboundRituals.Owned(p, TempestDefinitions.Seal); if (!seal) { Content.Island8.LuminousWorkbench.Send(p, T("Принеси Печать призыва бури. Её можно изготовить на верстаке Ионы.", "Bring a Stormcall Seal. Craft one at Iona's workbench.")); return; }
            Item dragon = null; bool consumed = false;
            try
            {
                dragon = pack.Spawn(TempestDefinitions.Dragon, pack.Position("Dragon"));
                if (!dragon.IsServerInitialized || dragon.Creature._hp.Value <= 0) throw new InvalidOperationException("Dragon not spawned");
                dragon.GetComponent<TempestActor>().EngagedBy = p;
                Content.Island7.FrostboundRituals.Consume(p, seal); consumed = true;
                Progression.RustwaterProgression.Commit();
            }
            catch { if (dragon) dragon.DestroyItem(); if (consumed) pack.Grant(p, TempestDefinitions.Seal); throw; }
        }

        /// <summary>
        /// Clears the market, the broadcast handler and all static state, so a later Register and
        /// Bind start empty.
        /// </summary>
        internal static void Shutdown()
        {
            Content.Island8.LuminousShops.ClearTempestMarket();
            if (net) net.ClientManager.UnregisterBroadcast<TempestReply>(Receive);
            net = null; buyer = null; npcs.Clear(); purchases.Clear();
        }
    }

    /// <summary>
    /// A Purchasable used as a generic interaction point that carries an action byte, a key and a
    /// label.
    /// </summary>
    internal sealed class TempestPoint : Purchasable
    {
        internal byte Action; internal string Key; internal string Label;
        public override bool InteractableWhenHoldingItem { get { return true; } }
        public override void Hover()
        {
            // Rebuilds the text on every hover instead of using Label, and sets _customCost to 0
            // before the base Hover runs.
            _hoverString = TempestServices.PointLabel(Key) + "\n" + SpriteManager.GetPickUpInput();
            _customCost = 0;
            base.Hover();
        }
        /// <summary>
        /// Only the local player's interaction acts. The bench opens its UI locally, and every
        /// other point sends its action and key as a request.
        /// </summary>
        public override void Interact(Player p)
        {
            if (p != Player.LocalPlayer) return;
            if (Key == "bench") Content.Island8.LuminousWorkbenchUI.Show();
            else Content.Island8.LuminousWorkbench.Request(Action, Key);
        }
    }
}
