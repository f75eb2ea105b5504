/*
 * Hooks the slot machine so that on the JALTANIX island scenes it lists weapons from a fixed id
 * range and rolls cosmetic finishes. Each client packs the catalog finishes it owns into four
 * 32-bit ints and sends them when it joins and after OwnershipChanged; the server keeps one set
 * per connection. PreparePayment stores the paid item's worth per machine. Roll uses that worth to
 * build a ten-slot result and a pending prize. Finish grants the prize and refunds it when its
 * rarity was already fully owned. Tick must run regularly to bind the network manager and send
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Skins;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class JaltanixSkinRewards
    {
        struct Prize { internal Player Player; internal int Refund, Key; }
        private static NetworkManager net;
        /// <summary>
        /// Server-side ownership as Key values; Receive fills it, Finish grows it, and it is
        /// dropped when the connection stops.
        /// </summary>
        private static readonly Dictionary<NetworkConnection, HashSet<int>> owned = new Dictionary<NetworkConnection, HashSet<int>>();
        /// <summary>
        /// Worth paid into each machine; set by PreparePayment and taken by the next Roll on that
        /// machine.
        /// </summary>
        private static readonly Dictionary<SlotMachine, int> payments = new Dictionary<SlotMachine, int>();
        private static readonly Dictionary<SlotMachine, Prize> pending = new Dictionary<SlotMachine, Prize>();
        /// <summary>
        /// dirty forces a new ownership report; joined records that a report was sent since the
        /// client started.
        /// </summary>
        private static bool dirty = true, joined;
        internal static SlotMachine Machine => (SlotMachine)AccessTools.Field(typeof(SlotMachine), "_instance").GetValue(null);
        internal static int Island(SlotMachine machine)
        {
            if (!machine) return 0; string scene = machine.gameObject.scene.name;
            // Matches scenes named JALTANIX_Island_06 to _09. Any other scene, or no machine,
            // gives 0, which leaves the stock slot machine behaviour untouched.
            for (int island = 6; island <= 9; island++) if (scene == "JALTANIX_Island_0" + island) return island;
            return 0;
        }
        /// <summary>
        /// Lowest island tier a weapon id may appear on: up to 241 gives 6, 242 gives 7, 243 and
        /// 244 give 8, anything higher gives 9.
        /// </summary>
        internal static int Origin(byte id) => id <= 241 ? 6 : (id == 242 ? 7 : (id <= 244 ? 8 : 9));
        internal static void Install(HarmonyLib.Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(SlotMachineManager), "RollRandom"), prefix: new HarmonyMethod(typeof(JaltanixSkinRewards), nameof(Roll)));
            h.Patch(AccessTools.PropertyGetter(typeof(SlotMachine), "AvailableItems"), postfix: new HarmonyMethod(typeof(JaltanixSkinRewards), nameof(Items)));
            h.Patch(AccessTools.Method(typeof(SlotMachine), "UpdatePrizesText"), prefix: new HarmonyMethod(typeof(JaltanixSkinRewards), nameof(PrizeText)));
        }
        /// <summary>
        /// On island 7, for example, ids 240 to 242 qualify, provided their spawnable has a skin
        /// preset.
        /// </summary>
        private static Item[] Weapons(int tier) { var r = new List<Item>(); for (byte id = 240; id <= 246; id++) if (Origin(id) <= tier) { var item = GameInfo.GetSpawnable(id); if (item && item.SkinPreset) r.Add(item); } return r.ToArray(); }
        private static void Items(ref Item[] __result) { int tier = Island(Machine); if (tier > 0) __result = Weapons(tier); }
        /// <summary>
        /// Runs before the original text update, so the shown prizes match what Items returns.
        /// </summary>
        private static void PrizeText(SlotMachine __instance) { int tier = Island(__instance); if (tier == 0) return; WeaponPack.Write(__instance, "_availableItems", Weapons(tier)); WeaponPack.Write(__instance, "_excludeBoat", false); }
        internal static List<JaltanixSkinDefinition> Pool(int tier) => Eligible(WireCatalog(), tier).Where(s => s.Target == 255 ? BoatManager.Boat != null : GameInfo.GetSpawnable(s.Target) != null).ToList();
        /// <summary>
        /// A finish qualifies when: the tier is 6 to 9; its island lies between 6 and the tier; its
        /// rarity value is 1 to 3; its target is the boat or a catalog weapon whose origin tier is
        /// not above the tier; and the catalog resolves it.
        /// </summary>
        internal static List<JaltanixSkinDefinition> Eligible(IEnumerable<JaltanixSkinDefinition> catalog, int tier) => catalog.Where(s => tier >= 6 && tier <= 9 && s.Island >= 6 && s.Island <= tier && (int)s.Rarity >= 1 && (int)s.Rarity <= 3 && (s.Target == 255 || JaltanixSkinCatalog.Weapon(s.Target) && Origin(s.Target) <= tier) && JaltanixSkinCatalog.Find(s.Target, s.Index) != null).ToList();
        private static List<JaltanixSkinDefinition> WireCatalog()
        {
            var all = new List<JaltanixSkinDefinition>(JaltanixSkinCatalog.All);
            // Native boat skins follow the catalog entries, so their list position decides their
            // bit in the report.
            if (BoatManager.Boat) for (int i = 0; i < JaltanixBoatSkin.NativeCount; i++) { var skin = BoatManager.Boat.SkinPreset.Skins[i]; if ((int)skin.Rarity >= 1 && (int)skin.Rarity <= 3) all.Add(new JaltanixSkinDefinition { Id = "native.boat." + i, Target = 255, Index = (byte)i, Island = 6, Rarity = skin.Rarity }); }
            // 128 is the capacity of four 32-bit ints. Sender and receiver must build the same
            // list in the same order for the bits to line up.
            if (all.Count > 128) throw new InvalidOperationException("Cosmetic ownership wire capacity exceeded"); return all;
        }
        internal static void OwnershipChanged() { dirty = true; }
        /// <summary>
        /// For example, target 241 with index 2 gives 61698, and boat index 3 gives 65283.
        /// </summary>
        private static int Key(JaltanixSkinDefinition skin) => skin.Target * 256 + skin.Index;
        private static bool LocalHas(JaltanixSkinDefinition skin)
        {
            var save = JaltanixCosmetics.Local; if (save == null) return false;
            return skin.Target != 255 ? save.UnlockedItemSkins.Any(i => i.ID == skin.Target && i.SkinsUnlocked.Contains(skin.Index)) : save.UnlockedBoatSkins.Contains(skin.Index);
        }
        private static HashSet<int> Decode(JaltanixCosmeticOwnership value)
        {
            var result = new HashSet<int>(); var bits = new[] { value.A, value.B, value.C, value.D }; int i = 0;
            // Catalog position i reads bit i%32 of word i/32; position 37 is bit 5 of B.
            foreach (var skin in WireCatalog()) { if ((bits[i / 32] & (1 << (i % 32))) != 0) result.Add(Key(skin)); i++; }
            return result;
        }
        internal static void Tick(NetworkManager manager)
        {
            if (!manager) return;
            if (net != manager)
            {
                // A new manager discards everything tied to the old one before registering the
                // serializers, the broadcast handler and the disconnect hook.
                Shutdown(); net = manager;
                GenericWriter<JaltanixCosmeticOwnership>.SetWrite((w, p) => { w.WriteInt32(p.A); w.WriteInt32(p.B); w.WriteInt32(p.C); w.WriteInt32(p.D); });
                GenericReader<JaltanixCosmeticOwnership>.SetRead(r => new JaltanixCosmeticOwnership { A = r.ReadInt32(), B = r.ReadInt32(), C = r.ReadInt32(), D = r.ReadInt32() });
                net.ServerManager.RegisterBroadcast<JaltanixCosmeticOwnership>(Receive, true); net.ServerManager.OnRemoteConnectionState += ConnectionState;
            }
            if (!net.IsServerStarted) { owned.Clear(); pending.Clear(); payments.Clear(); }
            // Leaving the client state resets the flags, so the next session reports again.
            if (!net.IsClientStarted) { joined = false; dirty = true; return; }
            // Waits until the local player, boat, native boat skins and local save exist, because
            // WireCatalog and LocalHas read them.
            if ((dirty || !joined) && Player.LocalPlayer && BoatManager.Boat && JaltanixBoatSkin.NativeCount > 0 && JaltanixCosmetics.Local != null)
            {
                var bits = new int[4]; int i = 0;
                foreach (var skin in WireCatalog()) { if (LocalHas(skin)) bits[i / 32] |= 1 << (i % 32); i++; }
                var report = new JaltanixCosmeticOwnership { A = bits[0], B = bits[1], C = bits[2], D = bits[3] };
                // A host passes its report straight to Receive instead of broadcasting to itself.
                if (net.IsServerStarted) Receive(Player.LocalPlayer.Owner, report, Channel.Reliable); else net.ClientManager.Broadcast(report, Channel.Reliable);
                dirty = false; joined = true;
            }
        }
        private static void ConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args) { if (args.ConnectionState == RemoteConnectionState.Stopped) owned.Remove(connection); }
        private static void Receive(NetworkConnection connection, JaltanixCosmeticOwnership value, Channel channel)
        {
            if (connection == null || !connection.IsAuthenticated) return;
            // The first report becomes the set and later reports are merged, so a connection's
            // known ownership only grows until it disconnects.
            HashSet<int> current; if (!owned.TryGetValue(connection, out current)) owned[connection] = Decode(value); else current.UnionWith(Decode(value));
        }
        internal static bool PreparePayment(SlotMachine machine, Item item)
        {
            Player roller = item.LastHolder; var pool = Pool(Island(machine));
            // Refuses unless the roller has reported ownership and the pool holds all three
            // rarities, which Roll needs.
            if (!roller || !BoatManager.Boat || !owned.ContainsKey(roller.Owner) || !pool.Any(s => s.Rarity == Rarity.Uncommon) || !pool.Any(s => s.Rarity == Rarity.Rare) || !pool.Any(s => s.Rarity == Rarity.Legendary)) return false;
            payments[machine] = Math.Max(0, item.TotalWorth); return true;
        }
        private static JaltanixSkinDefinition Pick(List<JaltanixSkinDefinition> pool)
        {
            // Choosing a target first makes each target equally likely, however many finishes it
            // has.
            var families = pool.Select(s => s.Target).Distinct().ToArray(); var family = families[UnityEngine.Random.Range(0, families.Length)];
            var choices = pool.Where(s => s.Target == family).ToList(); return choices[UnityEngine.Random.Range(0, choices.Count)];
        }
        internal static List<JaltanixSkinDefinition> Candidates(List<JaltanixSkinDefinition> pool, Rarity rarity, HashSet<int> ownership, out bool exhausted)
        {
            var eligible = pool.Where(s => s.Rarity == rarity).ToList(); var missing = eligible.Where(s => !ownership.Contains(Key(s))).ToList();
            // exhausted is set only when the rarity has finishes and all are owned; all of them
            // are then returned so a duplicate can be drawn.
            exhausted = eligible.Count > 0 && missing.Count == 0; return exhausted ? eligible : missing;
        }
        private static bool Roll(Player roller)
        {
            // Off the islands, returning true lets the original roll run; every later path skips
            // it.
            SlotMachine machine = Machine; int tier = Island(machine); if (tier == 0) return true;
            if (!Server.Instance || !Server.Instance.IsServerInitialized || !roller || SlotMachine.IsRolling) return false;
            SlotMachineManager manager = (SlotMachineManager)AccessTools.Field(typeof(SlotMachineManager), "_instance").GetValue(null);
            if (!manager || !owned.TryGetValue(roller.Owner, out var ownership)) return false;
            var pool = Pool(tier); var rarities = new Rarity[10]; for (int i = 0; i < 10; i++) rarities[i] = Rarity.Uncommon;
            // All ten slots start Uncommon, then three distinct random slots become Rare, Rare and
            // Legendary.
            var slots = Enumerable.Range(0, 10).ToList(); for (int i = 0; i < 3; i++) { int pick = UnityEngine.Random.Range(0, slots.Count); rarities[slots[pick]] = i == 2 ? Rarity.Legendary : Rarity.Rare; slots.RemoveAt(pick); }
            // wanted is the landing slot; only that slot draws from the roller's unowned finishes.
            byte wanted = (byte)UnityEngine.Random.Range(0, 10); var targets = new byte[10]; var indices = new byte[10]; bool exhausted = false;
            for (int i = 0; i < 10; i++)
            {
                var eligible = pool.Where(s => s.Rarity == rarities[i]).ToList(); if (eligible.Count == 0) return false;
                if (i == wanted) eligible = Candidates(pool, rarities[i], ownership, out exhausted); var skin = Pick(eligible);
                targets[i] = skin.Target; indices[i] = skin.Index;
            }
            // The payment is consumed even when no refund is due; the refund applies only when the
            // landing rarity was exhausted.
            payments.TryGetValue(machine, out int refund); payments.Remove(machine); pending[machine] = new Prize { Player = roller, Refund = exhausted ? refund : 0, Key = targets[wanted] * 256 + indices[wanted] };
            AccessTools.Method(typeof(SlotMachineManager), "SendRoll").Invoke(manager, new object[] { roller, targets, indices, wanted });
            SlotMachine.Roll(roller, targets, indices, wanted); return false;
        }
        internal static void Finish(SlotMachine machine)
        {
            // The prize is removed before the server check, so a roll that ends without a server
            // grants nothing.
            if (!pending.TryGetValue(machine, out Prize prize)) return; pending.Remove(machine); if (!Server.Instance || !Server.Instance.IsServerInitialized) return;
            // The next Roll sees this finish as owned without waiting for a new report.
            if (prize.Player && owned.TryGetValue(prize.Player.Owner, out var ownership)) ownership.Add(prize.Key);
            if (prize.Refund <= 0) return; MoneyManager.AddMoney(prize.Refund, prize.Player); if (prize.Player) TORTENEX.DLC.JALTANIX.Progression.RustwaterServices.Feedback(prize.Player, TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundQuests.Text("Все скины этой редкости уже открыты. Компенсация: ", "All eligible finishes of this rarity are owned. Compensation: ") + prize.Refund.ToString("N0") + ".");
        }
        internal static void Destroyed(SlotMachine machine) { pending.Remove(machine); payments.Remove(machine); }
        internal static void Reset() { pending.Clear(); payments.Clear(); }
        /// <summary>
        /// Also sets dirty and clears joined, so the next manager receives a fresh report.
        /// </summary>
        internal static void Shutdown() { if (net) { net.ServerManager.UnregisterBroadcast<JaltanixCosmeticOwnership>(Receive); net.ServerManager.OnRemoteConnectionState -= ConnectionState; } net = null; owned.Clear(); Reset(); dirty = true; joined = false; }
    }
}
