/*
 * Runs a server-authoritative crafting workbench and interaction points for one island. Clients
 * send small numbered requests, and the server checks them and runs crafting, component purchases,
 * exploration, talks, shops or a boss summon. It then pushes the player's workbench inventory back
 * as JSON, which the client stores in ClientInventory. The static dictionaries and the busy set
 * keep per-player and per-connection state between calls. Register must run before Request,
 * Receive or Send can work, and Shutdown undoes it and clears that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Progression;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Localization;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    internal static class LuminousWorkbench
    {
        /// <summary>
        /// sequence numbers this client's outgoing requests; heartbeat is the unscaled time at
        /// which the server next pushes inventories to every valid player.
        /// </summary>
        private static NetworkManager net; private static uint sequence; private static float heartbeat;
        /// <summary>
        /// Highest request sequence accepted from each connection, so repeated or out-of-order
        /// requests are dropped.
        /// </summary>
        private static readonly Dictionary<NetworkConnection, uint> sequences = new Dictionary<NetworkConnection, uint>();
        /// <summary>
        /// requests holds the time of each player's last rate-limited request; busy marks players
        /// with a craft, purchase or summon in progress so a second one cannot overlap it.
        /// </summary>
        private static readonly Dictionary<Player, float> requests = new Dictionary<Player, float>(); private static readonly HashSet<Player> busy = new HashSet<Player>();
        /// <summary>
        /// ownsLanternGlow is true only when the lantern material was created here rather than
        /// taken from the island, and it decides whether Shutdown destroys that material.
        /// </summary>
        internal static Transform Station; internal static LuminousInventory ClientInventory = new LuminousInventory(); private static GameObject lanternClue; private static Material lanternGlow; private static bool ownsLanternGlow;

        /// <summary>
        /// Patches the player's input-block getter and the camera mouse toggle so that an open
        /// workbench UI freezes movement and keeps the cursor free.
        /// </summary>
        internal static void Install(Harmony h)
        {
            h.Patch(AccessTools.PropertyGetter(typeof(Player), "BlockInputs"), postfix: new HarmonyMethod(typeof(LuminousWorkbench), "Block"));
            h.Patch(AccessTools.Method(typeof(PlayerCamera), "ToggleMouse"), prefix: new HarmonyMethod(typeof(LuminousWorkbench), "Mouse"));
        }
        /// <summary>
        /// Postfix: forces BlockInputs to true for the local player only, and only while the
        /// workbench UI is open.
        /// </summary>
        private static void Block(Player __instance, ref bool __result) { if (__instance == Player.LocalPlayer && LuminousWorkbenchUI.Open) __result = true; }
        /// <summary>
        /// Prefix: rewrites the argument so every mouse toggle unlocks the cursor while the UI is
        /// open.
        /// </summary>
        private static void Mouse(ref bool unlock) { if (LuminousWorkbenchUI.Open) unlock = true; }
        /// <summary>
        /// Creates the personal workbench inventory on first use and normalizes it on every access;
        /// returns null when the player has no personal progression record.
        /// </summary>
        internal static LuminousInventory Inventory(Player p) { var q = RustwaterProgression.GetPersonal(p); if (q == null) return null; if (q.Workbench == null) q.Workbench = new LuminousInventory(); q.Workbench.Normalize(); return q.Workbench; }
        /// <summary>
        /// On the server side a player's own record is used and its Luminous part is created on
        /// first use. Otherwise the host reads the world's shared quests and a pure client reads
        /// the last shared snapshot, and either may be null.
        /// </summary>
        internal static LuminousProgress Progress(Player p = null)
        {
            if (p && p.IsServerInitialized)
            {
                var q = RustwaterProgression.Get(p);
                if (q == null) return null;
                if (q.Luminous == null) q.Luminous = new LuminousProgress();
                return q.Luminous;
            }
            if (net && net.IsServerStarted) return RustwaterProgression.CurrentWorld()?.SharedQuests?.Luminous;
            return JaltanixSharedQuests.Snapshot?.Luminous;
        }
        /// <summary>
        /// The writers and readers must keep the same field order (Action, Sequence, Key; then
        /// Inventory, Message), or both ends will misread every broadcast.
        /// </summary>
        internal static void Register(NetworkManager value)
        {
            net = value;
            GenericWriter<LuminousRequest>.SetWrite((w, p) => { w.WriteUInt8Unpacked(p.Action); w.WriteUInt32(p.Sequence); w.WriteString(p.Key); });
            GenericReader<LuminousRequest>.SetRead(r => new LuminousRequest { Action = r.ReadUInt8Unpacked(), Sequence = r.ReadUInt32(), Key = r.ReadStringAllocated() });
            GenericWriter<LuminousReply>.SetWrite((w, p) => { w.WriteString(p.Inventory); w.WriteString(p.Message); });
            GenericReader<LuminousReply>.SetRead(r => new LuminousReply { Inventory = r.ReadStringAllocated(), Message = r.ReadStringAllocated() });
            net.ServerManager.RegisterBroadcast<LuminousRequest>(Receive, true);
            net.ClientManager.RegisterBroadcast<LuminousReply>(Reply);
        }
        /// <summary>
        /// The counter is incremented before sending, so the first request carries 1 and beats the
        /// server's default of no previous value.
        /// </summary>
        internal static void Request(byte action, string key = "") { if (net && net.IsClientStarted) net.ClientManager.Broadcast(new LuminousRequest { Action = action, Key = key, Sequence = ++sequence }); }
        /// <summary>
        /// Server handler for every workbench request, which checks the request and then runs the
        /// chosen action.
        /// </summary>
        private static void Receive(NetworkConnection connection, LuminousRequest request, Channel channel)
        {
            // Keys that are null or longer than 64 characters are rejected before any lookup.
            if (!net || !net.IsServerStarted || request.Key == null || request.Key.Length > 64) return;
            // The sender must own a live, initialized player; requests from dead or despawning
            // players are ignored.
            var p = PlayerManager.Players.FirstOrDefault(x => x && x.IsServerInitialized && !x.IsDeinitializing && x.Owner == connection && x.Vitals.Health > 0); if (!p) return;
            // The sequence is recorded before ValidPlayer runs, so a rejected request still uses
            // up its number. For example, after 7 is accepted, a resent 7 or a late 6 is dropped.
            if (sequences.TryGetValue(connection, out var previous) && request.Sequence <= previous) return; sequences[connection] = request.Sequence; if (!ValidPlayer(p)) return;
            // Action 0 only asks for a fresh inventory and skips the rate limit.
            if (request.Action == 0) { Send(p, ""); return; }
            // Allows at most one acting request per 0.25 s of unscaled time per player: after one
            // at 10.0 s, one at 10.2 s is dropped and one at 10.3 s is accepted. The timestamp
            // changes only on acceptance.
            if (requests.TryGetValue(p, out float at) && Time.unscaledTime - at < .25f) return; requests[p] = Time.unscaledTime;
            // When the Tempest recipe set is active, every action of 3 or more goes to Tempest
            // services instead of the branches below.
            if (TempestRecipes.Here && request.Action >= 3) { TempestServices.Dispatch(p, request.Action, request.Key); Send(p, ""); return; }
            if (request.Action == 1 && LuminousRecipes.ByKey.TryGetValue(request.Key, out var recipe)) Craft(p, recipe);
            else if (request.Action == 2) BuyComponent(p, request.Key);
            else if (request.Action == 3) LuminousWorld.Explore(p, request.Key);
            else if (request.Action == 4 && byte.TryParse(request.Key, out var npc)) LuminousQuests.Talk(p, npc);
            else if (request.Action == 5) Summon(p);
            else if (request.Action == 6) LuminousShops.Ammo(p);
            else if (request.Action == 7) LuminousShops.Armor(p);
            else if (request.Action == 8) LuminousShops.Backpack(p);
            // Every handled request ends with a push of the current inventory, even when the
            // action failed without a message.
            Send(p, "");
        }
        /// <summary>
        /// Tempest's own validity test wins first. Otherwise the pack must be ready with a current
        /// scene, this must be the server, and the player must be live, standing on the island and
        /// have island access.
        /// </summary>
        internal static bool ValidPlayer(Player p)
        {
            if (TempestServices.Valid(p)) return true;
            var pack = LuminousPack.Instance; return pack != null && pack.Ready && pack.CurrentScene && net && net.IsServerStarted && p && p.IsServerInitialized && !p.IsDeinitializing && p.Vitals.Health > 0 && pack.OnIsland(p.Transform.position) && RustwaterProgression.HasIsland8Access();
        }
        /// <summary>
        /// Distance check against a named marker, which also requires ValidPlayer outside the
        /// Tempest case.
        /// </summary>
        internal static bool Near(Player p, string marker, float distance = 5.5f) { return TempestRecipes.Here ? TempestPack.Instance.Near(p, marker, distance) : ValidPlayer(p) && Vector3.Distance(p.Transform.position, LuminousPack.Instance.Position(marker)) <= distance; }
        /// <summary>
        /// Client handler: payloads over 16384 characters or bad JSON are ignored and the previous
        /// ClientInventory is kept; a message is shown only when non-empty.
        /// </summary>
        private static void Reply(LuminousReply r, Channel channel) { if (r.Inventory == null || r.Inventory.Length > 16384) return; try { var inv = JsonConvert.DeserializeObject<LuminousInventory>(r.Inventory); if (inv == null) return; inv.Normalize(); ClientInventory = inv; if (!string.IsNullOrEmpty(r.Message)) LuminousWorkbenchUI.Message = r.Message; } catch (JsonException) { } }
        /// <summary>
        /// Broadcasts the player's inventory as JSON to their connection; does nothing off-server
        /// or when the player has no inventory.
        /// </summary>
        internal static void Send(Player p, string message)
        {
            var inv = Inventory(p); if (inv == null || !net || !net.IsServerStarted) return;
            net.ServerManager.Broadcast(p.Owner, new LuminousReply { Inventory = JsonConvert.SerializeObject(inv), Message = message }, true);
            // On a host the local player receives no network copy, so a JSON round-trip gives
            // ClientInventory its own object instead of the server's live inventory.
            if (p == Player.LocalPlayer) ClientInventory = JsonConvert.DeserializeObject<LuminousInventory>(JsonConvert.SerializeObject(inv));
            if (!string.IsNullOrEmpty(message)) RustwaterServices.Feedback(p, message);
        }
        internal static string Text(string ru, string en) { return FrostboundQuests.Text(ru, en); }
        /// <summary>
        /// A recipe with Gate n needs bit n-1 of Completed, because subtraction binds tighter than
        /// the shift. Gate 3 tests 1 &lt;&lt; 2 = 4, and Gate 0 needs nothing. A few named recipes
        /// also unlock through their own flags.
        /// </summary>
        internal static bool RecipeAvailable(LuminousProgress q, LuminousRecipe r) { return TempestRecipes.IsNew(r) ? TempestRecipes.Available(r) : q != null && q.Workbench && (r.Gate == 0 || (q.Completed & 1 << r.Gate - 1) != 0 || (r.Key == "armor_ii" && (q.Accepted & 16) != 0) || (r.Key == "ironstorm" && q.IronstormRecipe) || (r.Key == "beacon" && q.BeaconRecipe)); }
        /// <summary>
        /// Checks everything first, then snapshots the state, then applies changes in order. Each
        /// step sets a flag so the catch block can reverse exactly what ran. busy is released in
        /// finally on every path, including the early returns.
        /// </summary>
        internal static bool Craft(Player p, LuminousRecipe recipe)
        {
            if (!Near(p, "Workbench", 5.5f) || !busy.Add(p)) return false;
            TempestCraftUndo tempestUndo = null;
            Item granted = null, input = null; bool paid = false, input_consumed = false; LuminousInventory before = null; JaltanixEquipmentState equipmentBefore = null;
            // The old bitmasks are saved before try so a rollback can restore them.
            var progress = Progress(p); int oldSalvaged = progress?.Salvaged ?? 0, oldCrafted = progress?.Crafted ?? 0;
            try
            {
                var inv = Inventory(p);
                // All cheap checks happen before any state changes, so these early returns need no
                // rollback.
                if (inv == null || !RecipeAvailable(progress, recipe) || !LuminousRecipes.CanPay(inv, recipe) || !MoneyManager.CanAfford(recipe.Fee)) { Send(p, Text("Нужны материалы, деньги и открытый рецепт.", "Materials, money and an unlocked recipe are required.")); return false; }
                if (recipe.InputItem != 0) { input = FrostboundRituals.Owned(p, recipe.InputItem); if (!input) { Send(p, Text("Возьми этот предмет с собой.", "Bring this item with you.")); return false; } }
                var equipment = JaltanixPlayerEquipment.Get(p);
                if (recipe.Key == "armor_ii" && (equipment == null || !equipment.HasBodyArmor || equipment.ArmorTier >= 2)) { Send(p, Text("Нужен надетый бронежилет уровня I.", "Equip a Level I Body Armor first.")); return false; }
                if (recipe.OutputItem != 0 && !JaltanixPurchaseTransactions.CanStore(p, p.Holding.HeldItem)) { Send(p, Text("Освободи место для результата.", "Make room for the crafted item.")); return false; }
                // JSON round-trips give deep copies of the inventory and equipment to restore on
                // failure.
                before = JsonConvert.DeserializeObject<LuminousInventory>(JsonConvert.SerializeObject(inv));
                equipmentBefore = equipment == null ? null : JsonConvert.DeserializeObject<JaltanixEquipmentState>(JsonConvert.SerializeObject(equipment));
                tempestUndo = TempestRecipes.Prepare(p, recipe);
                if (recipe.OutputItem != 0) granted = LuminousPack.Instance.Grant(p, recipe.OutputItem);
                if (recipe.Fee > 0) { MoneyManager.RemoveMoney(recipe.Fee, p); paid = true; }
                LuminousRecipes.ApplyMaterials(inv, recipe);
                TempestRecipes.Apply(p, recipe, tempestUndo);
                if (recipe.Key == "armor_ii")
                {
                    if (!JaltanixEquipmentRules.UpgradeArmor(equipment, 2)) throw new InvalidOperationException("Armor upgrade state changed");
                    inv.ArmorIIUnlocked = true;
                }
                if (recipe.Key == "ironstorm") inv.IronstormCrafted = true;
                // Salvage recipes with an input item of 132–139 set bit (item − 132), so 135 sets
                // 1 << 3 = 8. Component recipes set one of four fixed bits in Crafted.
                if (recipe.Tab == 0) { inv.Disassemblies++; if (recipe.InputItem >= 132 && recipe.InputItem <= 139) progress.Salvaged |= 1 << recipe.InputItem - 132; }
                else { inv.ComponentCrafts++; if (recipe.Key == "weapon_parts") progress.Crafted |= 1; if (recipe.Key == "sensor") progress.Crafted |= 2; if (recipe.Key == "armor_ii") progress.Crafted |= 4; if (recipe.Key == "ironstorm") progress.Crafted |= 8; }
                // The input item is consumed last, so any earlier failure leaves it untouched.
                if (input) { FrostboundRituals.Consume(p, input); input_consumed = true; }
                // Progression is committed only after every step has succeeded.
                RustwaterProgression.Commit(); Send(p, Text("Готово: ", "Completed: ") + recipe.Name); return true;
            }
            catch (Exception e)
            {
                TempestRecipes.Rollback(p, tempestUndo);
                if (granted) FrostboundRituals.Consume(p, granted);
                // Rollback replaces the personal inventory and equipment objects with the
                // snapshots rather than editing the live ones.
                if (before != null) RustwaterProgression.GetPersonal(p).Workbench = before;
                if (equipmentBefore != null) RustwaterProgression.GetPersonal(p).Equipment = equipmentBefore;
                if (progress != null) { progress.Salvaged = oldSalvaged; progress.Crafted = oldCrafted; }
                if (paid) MoneyManager.AddMoney(recipe.Fee, p);
                // A consumed input is given back as a newly granted item of the same id.
                if (input_consumed) LuminousPack.Instance.Grant(p, recipe.InputItem);
                Debug.LogError("[JALTANIX Island8 crafting] rolled back " + recipe.Key + ": " + e);
                Send(p, Text("Сборка отменена. Ресурсы возвращены.", "Assembly cancelled. Resources restored.")); return false;
            }
            finally { busy.Remove(p); }
        }
        /// <summary>
        /// Buys one unit of a priced material; the price must be positive and affordable.
        /// </summary>
        internal static bool BuyComponent(Player p, string key)
        {
            LuminousMaterial material;
            // busy.Add is the last test, so a player is marked busy only when every other check
            // has passed.
            if (!Near(p, "Workbench", 5.5f) || !LuminousRecipes.ByMaterial.TryGetValue(key, out material) || material.Price <= 0 || !MoneyManager.CanAfford(material.Price) || !busy.Add(p)) return false;
            // This path returns before try, so busy has to be cleared here by hand.
            var inv = Inventory(p); if (inv == null) { busy.Remove(p); return false; } int before = inv.Count(key); bool paid = false;
            try { MoneyManager.RemoveMoney(material.Price, p); paid = true; inv.Add(key, 1); RustwaterProgression.Commit(); Send(p, material.Name + " +1"); return true; }
            catch { inv.Materials[key] = before; if (paid) MoneyManager.AddMoney(material.Price, p); return false; }
            finally { busy.Remove(p); }
        }
        /// <summary>
        /// Spawns the Kraken at its marker for a player holding the beacon, and consumes the beacon
        /// only once the spawn is confirmed.
        /// </summary>
        internal static bool Summon(Player p)
        {
            if (!Near(p, "BeaconSocket", 4f) || !busy.Add(p)) return false; Item boss = null; bool consumed = false;
            try
            {
                // Since && binds tighter than ||, the summon is refused when bit 512 of Accepted
                // is clear and the Kraken was not turned in. It is also refused when any boss or a
                // live Kraken exists.
                var q = Progress(p); if (q == null || !q.BeaconRecipe || (q.Accepted & 512) == 0 && !q.KrakenTurnedIn || BossManager.Boss || LuminousActor.Alive(LuminousDefinitions.Kraken)) return false;
                var beacon = FrostboundRituals.Owned(p, LuminousDefinitions.Beacon); if (!beacon) return false; boss = LuminousPack.Instance.Spawn(LuminousDefinitions.Kraken, LuminousPack.Instance.Position("Kraken")); boss.GetComponent<LuminousActor>().EngagedBy = p;
                // A spawn that is not server-initialized or has no living creature counts as a
                // failure and triggers the rollback.
                if (!boss.IsServerInitialized || !boss.Creature || boss.Creature._hp.Value <= 0) throw new InvalidOperationException("Kraken spawn not confirmed");
                FrostboundRituals.Consume(p, beacon); consumed = true; RustwaterProgression.Commit(); Send(p, Text("Маяк замолчал. Глубина отвечает.", "The beacon falls silent. The deep answers.")); return true;
            }
            catch (Exception e) { if (boss) boss.DestroyItem(0, 255); if (consumed) LuminousPack.Instance.Grant(p, LuminousDefinitions.Beacon); Debug.LogError("[JALTANIX Island8 beacon] rollback: " + e); return false; }
            finally { busy.Remove(p); }
        }
        /// <summary>
        /// Builds every interaction point on the island. The workbench key "bench" opens the UI
        /// locally instead of sending a request, the socket sends action 5, and exploration and
        /// salvage points send action 3 with their marker as key.
        /// </summary>
        internal static void Bind()
        {
            Station = AddPoint("Workbench", 1, "bench", Text("Оружейный верстак\nМара знает, что с этим делать.", "Weapon Workbench\nMara knows what to do with it."), new Vector3(2.5f, 1.3f, 1.3f)).transform;
            AddPoint("BeaconSocket", 5, "", Text("Маяк Бездны\nПоместить маяк • начать встречу с Кракеном", "Abyss Beacon\nInsert beacon • begin Kraken encounter"), new Vector3(1.5f, 2.0f, 1.5f));
            foreach (string key in new[] { "BloomSample", "SonarConsole", "LanternTrace", "MantaTrace", "BoneTrace" })
                AddPoint(key, 3, key, LuminousQuests.ExploreLabel(key), new Vector3(1.2f, 1.4f, 1.2f));
            LuminousPack.Instance.Island.gameObject.AddComponent<LuminousBloomMarker>();
            for (int i = 0; i < LuminousSalvageRules.ContainerCount; i++) AddPoint("Salvage" + i, 3, "Salvage" + i, Text("Затонувший контейнер\nИзвлечь находку", "Sunken container\nRecover salvage"), new Vector3(1.3f, .9f, 1.3f));
        }
        /// <summary>
        /// Creates an inactive trigger object at the marker, configures a LuminousPoint on it, and
        /// activates it only at the end.
        /// </summary>
        internal static LuminousPoint AddPoint(string marker, byte action, string key, string label, Vector3 size)
        {
            // Raises the object above the marker by a per-kind height.
            float height = marker == "BeaconSocket" ? 1.2f : marker == "Workbench" ? 1.05f : marker.StartsWith("Salvage", StringComparison.Ordinal) ? .95f : .5f;
            var pack = LuminousPack.Instance; var o = new GameObject("JALTANIX Island8 " + marker); o.SetActive(false); o.transform.SetParent(pack.Island, false);
            o.transform.position = pack.Position(marker) + Vector3.up * height; o.layer = 21; o.tag = "Interactable";
            // The center offset of .5 − height puts the box's center .5 above the marker whatever
            // the height. For the workbench, a height of 1.05 gives a local center of −0.55.
            var c = o.AddComponent<BoxCollider>(); c.size = size; c.center = Vector3.up * (.5f - height); c.isTrigger = true;
            var p = o.AddComponent<LuminousPoint>(); p.Action = action; p.Key = key; p.Label = label; p.Marker = marker; var models = new GameObject[0];
            if (marker == "LanternTrace")
            {
                lanternClue = LanternClue(pack.Island, pack.Position(marker));
                // The lantern clue's renderers become the point's outline models; other points get
                // none.
                if (lanternClue) models = lanternClue.GetComponentsInChildren<Renderer>(true).Select(r => r.gameObject).ToArray();
            }
            // Sets the named fields on the point directly: its collider, text anchor, outline
            // models and free flag.
            FaunaPack.Write(p, "_interactCol", c); FaunaPack.Write(p, "_textTarget", o.transform); FaunaPack.Write(p, "_modelsToOutline", models); FaunaPack.Write(p, "_isFree", true);
            JaltanixQuestPointCue.Bind(p, marker, label, false);
            o.SetActive(true); return p;
        }
        /// <summary>
        /// Prefers an island material whose name contains "LuminousCyan", which is shared and never
        /// destroyed here. Otherwise it builds a cyan material from the first shader found and sets
        /// only the properties that shader has. It returns null if neither shader exists.
        /// </summary>
        private static Material LanternMaterial(Transform island) { var candidate = island.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m && m.name.IndexOf("LuminousCyan", StringComparison.OrdinalIgnoreCase) >= 0); if (candidate) return candidate; var shader = Shader.Find("JALTANIX/LuminousLit"); if (!shader) shader = Shader.Find("Standard"); if (!shader) return null; lanternGlow = new Material(shader); ownsLanternGlow = true; var color = new Color(.075f, .82f, .91f); if (lanternGlow.HasProperty("_Tint")) lanternGlow.SetColor("_Tint", color); if (lanternGlow.HasProperty("_Color")) lanternGlow.SetColor("_Color", color); if (lanternGlow.HasProperty("_Emission")) lanternGlow.SetFloat("_Emission", 1.5f); if (lanternGlow.HasProperty("_EmissionColor")) { lanternGlow.EnableKeyword("_EMISSION"); lanternGlow.SetColor("_EmissionColor", color * 2f); } return lanternGlow; }
        /// <summary>
        /// Builds four pairs of footprints leading away from the marker, plus a glowing sphere and
        /// a point light.
        /// </summary>
        private static GameObject LanternClue(Transform island, Vector3 position)
        {
            var root = new GameObject("JALTANIX Island8 Lantern clue"); root.transform.SetParent(island, false); root.transform.position = position; var material = LanternMaterial(island);
            // Footprint i sits at x = ±(.28 + .06i), z = .9 + 1.7i, so i = 2 gives x = ±.40 and z
            // = 4.3. It is turned ±16° on even steps and ±24° on odd steps.
            for (int i = 0; i < 4; i++) foreach (int side in new[] { -1, 1 }) { var footprint = ClueSphere("Lantern footprint", root.transform, new Vector3(side * (.28f + i * .06f), -.16f, .9f + i * 1.7f), new Vector3(.30f, .07f, .52f), material); footprint.transform.localRotation = Quaternion.Euler(0, side * (i % 2 == 0 ? 16 : 24), 0); }
            ClueSphere("Lantern lure", root.transform, new Vector3(0, 1.25f, 0), Vector3.one * .72f, material);
            var glow = new GameObject("Lantern clue glow"); glow.transform.SetParent(root.transform, false); glow.transform.localPosition = new Vector3(0, 1.25f, 0); var light = glow.AddComponent<Light>(); light.type = LightType.Point; light.color = new Color(.35f, .9f, 1f); light.range = 12f; light.intensity = 1.7f; light.shadows = LightShadows.None;
            return root;
        }
        /// <summary>
        /// The sphere's collider is disabled, so the decoration blocks neither players nor the
        /// interaction trigger. With a null material the primitive keeps its default one.
        /// </summary>
        private static GameObject ClueSphere(string name, Transform parent, Vector3 position, Vector3 scale, Material material) { var o = GameObject.CreatePrimitive(PrimitiveType.Sphere); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = position; o.transform.localScale = scale; var col = o.GetComponent<Collider>(); if (col) col.enabled = false; var r = o.GetComponent<Renderer>(); if (material) r.sharedMaterial = material; return o; }
        /// <summary>
        /// Builds hover text when asked, from the current texts and shop labels; markers it does
        /// not know fall back to the stored label.
        /// </summary>
        internal static string PointLabel(string marker, string fallback)
        {
            switch (marker) { case "Workbench": return Text("Оружейный верстак\nМара знает, что с этим делать.", "Weapon Workbench\nMara knows what to do with it."); case "BeaconSocket": return Text("Маяк Бездны\nПоместить маяк • начать встречу с Кракеном", "Abyss Beacon\nInsert beacon • begin Kraken encounter"); case "ArmorShop": return JaltanixPlayerEquipment.Label(2) + "\n" + Text("Второй уровень — на верстаке Мары", "Level II — at Mara's workbench"); case "AmmoShop": return LuminousShops.AmmoLabel(); case "BackpackShop": return LuminousShops.BackpackLabel();
                case "BloomSample": case "SonarConsole": case "LanternTrace": case "MantaTrace": case "BoneTrace": return LuminousQuests.ExploreLabel(marker); }
            return marker != null && marker.StartsWith("Salvage", StringComparison.Ordinal) ? Text("Затонувший контейнер\nИзвлечь находку", "Sunken container\nRecover salvage") : fallback;
        }
        /// <summary>
        /// When neither server nor client is running, per-session state resets. While serving, it
        /// pushes inventories to all valid players at most once every 2 s of unscaled time.
        /// </summary>
        internal static void Tick() { if (!net) return; if (!net.IsServerStarted && !net.IsClientStarted) { sequences.Clear(); requests.Clear(); busy.Clear(); sequence = 0; ClientInventory = new LuminousInventory(); return; } if (!net.IsServerStarted || Time.unscaledTime < heartbeat) return; heartbeat = Time.unscaledTime + 2f; foreach (var p in PlayerManager.Players) if (ValidPlayer(p)) Send(p, ""); }
        /// <summary>
        /// Drops a leaving player's rate-limit, busy and sequence entries; the sequence entry is
        /// found through the player's connection.
        /// </summary>
        internal static void Forget(Player player) { if (!player) return; requests.Remove(player); busy.Remove(player); if (player.Owner != null) sequences.Remove(player.Owner); }
        /// <summary>
        /// Unregisters both broadcasts and clears state. It destroys the lantern clue, and destroys
        /// the material only when it was created here.
        /// </summary>
        internal static void Shutdown() { if (net) { net.ServerManager.UnregisterBroadcast<LuminousRequest>(Receive); net.ClientManager.UnregisterBroadcast<LuminousReply>(Reply); } net = null; Station = null; sequences.Clear(); requests.Clear(); busy.Clear(); if (lanternClue) UnityEngine.Object.Destroy(lanternClue); lanternClue = null; if (ownsLanternGlow && lanternGlow) UnityEngine.Object.Destroy(lanternGlow); lanternGlow = null; ownsLanternGlow = false; }
    }

    /// <summary>
    /// Interaction component for one island point, using the fields set by AddPoint.
    /// </summary>
    internal sealed class LuminousPoint : Purchasable
    {
        internal byte Action; internal string Key; internal string Label; internal string Marker;
        public override bool InteractableWhenHoldingItem { get { return true; } }
        /// <summary>
        /// Sets the cost to zero so the point shows as free, and rebuilds the label on each hover.
        /// </summary>
        public override void Hover() { _hoverString = LuminousWorkbench.PointLabel(Marker, Label) + "\n" + SpriteManager.GetPickUpInput(); _customCost = 0; base.Hover(); }
        /// <summary>
        /// Only the local player's own interaction acts. "bench" opens the UI; every other point
        /// sends its action and key to the server.
        /// </summary>
        public override void Interact(Player player) { if (player != Player.LocalPlayer) return; if (Key == "bench") { LuminousWorkbenchUI.Show(); return; } LuminousWorkbench.Request(Action, Key); }
    }
}
