/*
 * Adds three pieces to the host game through Unity and Harmony: an armor ring on the vitals HUD, a
 * rebindable "Open Backpack" input action with its own settings row, and inventory patches that
 * extend PlayerInventory past its native slots into backpack slots. JaltanixArmorVitals builds its
 * HUD lazily from Tick. It keeps the cloned objects and loaded assets in static fields until Reset
 * or a rebuild releases them. JaltanixBackpackInput rebuilds its action whenever the game's input
 * asset changes, and it stores the binding override in PlayerPrefs. JaltanixBackpackInventory is
 * wired up by Install: prefixes on native RPC readers record the calling connection, and the
 * RPC-logic prefixes then check it through Authorized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Samples.RebindUI;
using UnityEngine.UI;
using TORTENEX.DLC.JALTANIX.Content.Fauna;

namespace TORTENEX.DLC.JALTANIX.Content.Island7 {
    /// <summary>
    /// Tick is the only entry point: it hides the ring when any precondition fails, builds the
    /// clone once, and then animates the fill and trail rings from the armor ratio.
    /// </summary>
    internal static class JaltanixArmorVitals
    {
        private static readonly Color Blue = new Color(.22f, .65f, 1f, 1f);
        /// <summary>
        /// Each sprite and texture made by LoadSprite is tracked here, so that ReleaseAssets can
        /// destroy them on Reset or before a rebuild.
        /// </summary>
        private static readonly List<Sprite> sprites = new List<Sprite>();
        private static readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// root is the cloned holder, while food and health are native sibling holders under one
        /// common parent, kept for positioning and path lookup.
        /// </summary>
        private static RectTransform root, food, health;
        private static Image fill, trail, icon;
        private static Material iconMaterial;
        /// <summary>
        /// A last value of -1 means there is no previous ratio, which forces the next shown tick to
        /// snap instead of animate.
        /// </summary>
        private static float displayed, delayed, last = -1f;
        internal static void Tick(Player player, JaltanixEquipmentState state)
        {
            // Any failed condition hides the clone and clears last, so the next visible frame
            // starts at the true value rather than animating from a stale one.
            if (!player || state == null || !state.HasBodyArmor || state.ArmorMax <= 0 || player.Vitals.Health <= 0 || PlayerUI.UIDisabled) { if (root) root.gameObject.SetActive(false); last = -1; return; }
            // When Build fails because the UI is not ready yet, nothing is shown this frame and
            // the build is tried again on the next Tick.
            if (!root && !Build()) return;
            root.gameObject.SetActive(true);
            // Without a layout group the position is set by hand, one step past food using the
            // health-to-food offset: health at (0,0) and food at (40,0) put root at (80,0).
            if (!food.parent.GetComponent<HorizontalLayoutGroup>()) root.localPosition = food.localPosition + (food.localPosition - health.localPosition);
            float target = Mathf.Clamp01(state.CurrentArmor / (float)state.ArmorMax);
            // A first frame or a rise snaps both rings, and a drop animates them in unscaled time,
            // the fill at 2 per second and the trail at 1.2, so the trail lags behind: from 1 to
            // 0.5, after 0.1 s fill is 0.8 and trail is 0.88.
            if (last < 0 || target > last) displayed = delayed = target;
            else { displayed = Mathf.MoveTowards(displayed, target, Time.unscaledDeltaTime * 2f); delayed = Mathf.MoveTowards(delayed, target, Time.unscaledDeltaTime * 1.2f); }
            fill.fillAmount = displayed; trail.fillAmount = delayed; last = target;
        }
        /// <summary>
        /// Build reads the game's private fields by name and returns false, leaving root null,
        /// whenever any of them is missing.
        /// </summary>
        private static bool Build()
        {
            var ui = (PlayerUI)AccessTools.Field(typeof(PlayerUI), "_instance").GetValue(null);
            if (!ui) return false;
            var vitals = ui.Read<VitalsUI>("_vitalsUI");
            if (!vitals) return false;
            var foodIcon = vitals.Read<Image>("_fullnessPercent");
            var delayIcon = vitals.Read<Image>("_fullnessPercentLerped");
            var foodFrame = vitals.Read<Image>("_fullnessImage");
            var healthIcon = vitals.Read<Image>("_healthPercent");
            if (!foodIcon || !delayIcon || !foodFrame || !healthIcon) return false;
            // Climbing from the food icon until an ancestor also contains the health icon finds
            // their lowest common parent.
            Transform parent = foodIcon.transform;
            while (parent && !healthIcon.transform.IsChildOf(parent)) parent = parent.parent;
            if (!parent) return false;
            food = Branch(foodIcon.transform, parent) as RectTransform;
            health = Branch(healthIcon.transform, parent) as RectTransform;
            // The food and health holders must be different, and the food holder must contain the
            // frame and lerped icon, because CloneImage finds them by relative path inside the
            // clone.
            if (!food || !health || food == health || !foodFrame.transform.IsChildOf(food) || !delayIcon.transform.IsChildOf(food)) return false;
            // Assets from an earlier build are released first, so a rebuild after root was lost
            // does not keep old sprites and textures alive.
            ReleaseAssets();
            // Duplicate Food's neighbouring native HUD holder, including its static art and coordinate space.
            root = UnityEngine.Object.Instantiate(food.gameObject, parent, false).GetComponent<RectTransform>();
            root.name = "JALTANIX Armor Vitals";
            // Placing the clone right after food in sibling order puts it next to food when a
            // layout group arranges the children.
            root.SetSiblingIndex(food.GetSiblingIndex() + 1);
            fill = CloneImage(foodIcon);
            trail = CloneImage(delayIcon);
            icon = CloneImage(foodFrame);
            // The fill and trail rings share one sprite and differ only in color and fill amount.
            fill.sprite = trail.sprite = LoadSprite("ArmorRing", foodIcon.sprite);
            fill.preserveAspect = trail.preserveAspect = true;
            fill.color = Blue;
            trail.color = new Color(.10f, .32f, .6f, 1f);
            // Copy the ring image as a white frame placed just before the trail ring.
            var frame = UnityEngine.Object.Instantiate(fill.gameObject, fill.transform.parent, false).GetComponent<Image>();
            frame.name = "Armor white frame";
            frame.sprite = LoadSprite("ArmorFrame", foodIcon.sprite);
            frame.fillAmount = 1f; frame.color = Color.white;
            frame.transform.SetSiblingIndex(trail.transform.GetSiblingIndex());
            // Passing true includes inactive children, so no graphic in the clone can catch
            // pointer raycasts.
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            icon.sprite = LoadSprite("ArmorIcon", foodFrame.sprite);
            icon.preserveAspect = true; icon.color = Color.white;
            // A copied material leaves the native food icon's shared material unchanged, and the
            // rotation property is only set when the shader has it.
            if (icon.material)
            {
                // Stop the icon rotation on a private copy of the native material.
                iconMaterial = new Material(icon.material); icon.material = iconMaterial;
                if (iconMaterial.HasProperty("_Rotation_Multiplier")) iconMaterial.SetFloat("_Rotation_Multiplier", 0f);
            }
            // Marking the parent's layout for rebuild lets any layout group place the new sibling.
            LayoutRebuilder.MarkLayoutForRebuild(parent as RectTransform);
            Debug.Log("[JALTANIX Armor] Native Food holder cloned after Food: parent=" + parent.name + " size=" + root.sizeDelta + " scale=" + root.localScale);
            return true;
        }
        /// <summary>
        /// Reads the embedded PNG whose resource name is built from the given name, and decodes it
        /// into a 2x2 placeholder texture that LoadImage resizes. It uses the native sprite's
        /// pixelsPerUnit so the new art scales like the native art. A missing or undecodable
        /// resource throws InvalidOperationException out of Build and Tick.
        /// </summary>
        private static Sprite LoadSprite(string name, Sprite native)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // The texture is tracked before loading, so it is still released if decoding throws.
            textures.Add(texture);
            using (var stream = typeof(JaltanixArmorVitals).Assembly.GetManifestResourceStream("TORTENEX.DLC.JALTANIX.ArmorHud." + name + ".png"))
            {
                if (stream == null) throw new InvalidOperationException("Missing Armor HUD asset: " + name);
                using (var data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    // ImageConversion.LoadImage(texture, bytes, markNonReadable) is found and
                    // invoked by reflection.
                    var load = AccessTools.Method(Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", true), "LoadImage", new Type[]{ typeof(Texture2D), typeof(byte[]), typeof(bool) });
                    if (!(bool)load.Invoke(null, new object[]{ texture, data.ToArray(), true })) throw new InvalidOperationException("Invalid Armor HUD asset: " + name);
                }
            }
            texture.name = "JALTANIX HUD " + name; texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture with a centered pivot.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), native.pixelsPerUnit);
            sprite.name = texture.name; sprites.Add(sprite); return sprite;
        }
        /// <summary>
        /// Destroys the private material copy and every tracked sprite and texture, then empties
        /// the lists, and it can be called repeatedly.
        /// </summary>
        private static void ReleaseAssets()
        {
            if (iconMaterial) UnityEngine.Object.Destroy(iconMaterial);
            iconMaterial = null;
            foreach (var sprite in sprites) if (sprite) UnityEngine.Object.Destroy(sprite);
            sprites.Clear();
            foreach (var image in textures) if (image) UnityEngine.Object.Destroy(image);
            textures.Clear();
        }
        /// <summary>
        /// Walks up from child to the ancestor whose parent is parent, returning null if child is
        /// not under it.
        /// </summary>
        private static Transform Branch(Transform child, Transform parent) { while (child && child.parent != parent) child = child.parent; return child; }
        /// <summary>
        /// Builds the source's name path below food and looks it up under root: food/Ring/Fill
        /// gives "Ring/Fill", and an empty path means food itself, so root is used.
        /// </summary>
        private static Image CloneImage(Image source)
        {
            var path = new List<string>();
            for (var t = source.transform; t && t != food; t = t.parent) path.Insert(0, t.name);
            return (path.Count == 0 ? root : root.Find(string.Join("/", path.ToArray()))).GetComponent<Image>();
        }
        /// <summary>
        /// Destroys the clone and its assets and clears every reference, so the next Tick rebuilds
        /// from scratch.
        /// </summary>
        internal static void Reset() { if (root) UnityEngine.Object.Destroy(root.gameObject); ReleaseAssets(); health = null; food = null; root = null; icon = null; trail = null; fill = null; last = -1; }
    }
    /// <summary>
    /// Makes sure the Player map of the current input asset has an "Open Backpack" action, adds a
    /// settings row for it cloned from the ChangeBait row, and saves its override.
    /// </summary>
    internal static class JaltanixBackpackInput
    {
        private const string Preference = "JALTANIX.OpenBackpack.Binding";
        private static InputAction action;
        private static InputActionAsset asset;
        private static RebindActionUI row;
        private static string saved;
        /// <summary>
        /// "I" is shown until the action exists.
        /// </summary>
        internal static string Display { get { return action != null ? action.GetBindingDisplayString(0) : "I"; } }
        internal static bool Pressed { get { return action != null && action.WasPressedThisFrame(); } }
        internal static void Tick()
        {
            if (!GameInfo.Input) return;
            // The reference comparison also triggers on the first call, when asset is still null.
            if (asset != GameInfo.Input.actions)
            {
                if (row) UnityEngine.Object.Destroy(row.gameObject);
                row = null;
                asset = GameInfo.Input.actions;
                // Passing true throws if the asset has no "Player" map.
                var map = asset.FindActionMap("Player", true);
                // The enabled maps are recorded before all of them are disabled, so that only
                // those are re-enabled afterwards.
                var enabledMaps = asset.actionMaps.Where(delegate(InputActionMap m) { return m.enabled; }).ToArray();
                asset.Disable(); // Actions cannot be added while the maps are enabled.
                action = map.FindAction("Open Backpack", false);
                if (action == null)
                {
                    action = map.AddAction("Open Backpack", InputActionType.Button);
                    // The action gets a fixed id through its private field, and the binding gets a
                    // fixed id, so the rebind row's bindingId stays the same.
                    AccessTools.Field(typeof(InputAction), "m_Id").SetValue(action, "2d287ea0-459c-4afc-938d-fabd2cb73c42");
                    var binding = new InputBinding{ path = "<Keyboard>/i", groups = "Keyboard", id = new Guid("36a8d05c-6a32-405d-a17c-67810ac07075") };
                    action.AddBinding(binding);
                }
                saved = PlayerPrefs.GetString(Preference, "");
                // An empty saved path means there is no override and the default binding is used.
                if (!string.IsNullOrEmpty(saved)) action.ApplyBindingOverride(0, saved);
                foreach (var enabled in enabledMaps) enabled.Enable();
            }
            // The row is recreated whenever it is missing, including after an asset change
            // destroyed it.
            if (!row)
            {
                // Clone the native ChangeBait binding row as a template.
                var template = Resources.FindObjectsOfTypeAll<RebindActionUI>().FirstOrDefault(delegate(RebindActionUI r) {
                    // The scene check skips prefab assets, which FindObjectsOfTypeAll also
                    // returns.
                    return r && r.gameObject.scene.IsValid() && r.actionReference && r.actionReference.action != null && r.actionReference.action.name == "ChangeBait"; });
                if (template)
                {
                    // Instantiating under the template's parent puts the new row in the same
                    // settings list.
                    row = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent, false).GetComponent<RebindActionUI>();
                    row.gameObject.name = "JALTANIX Open Backpack binding";
                    row.actionReference = InputActionReference.Create(action);
                    row.bindingId = action.bindings[0].id.ToString();
                    row.UpdateBindingDisplay();
                }
            }
            // The label is rewritten every tick with the text from FrostboundQuests.Text.
            if (row && row.actionLabel) row.actionLabel.text = FrostboundQuests.Text("Открыть рюкзак", "Open Backpack");
            // PlayerPrefs is written only when the override path changes, and clearing an override
            // stores the empty string.
            var current = action.bindings[0].overridePath ?? "";
            if (current != saved) { saved = current; PlayerPrefs.SetString(Preference, current); }
        }
    }
    internal static class JaltanixBackpackInventory
    {
        /// <summary>
        /// Cached once and used by Changed to refresh the held item on clients.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateHeld = AccessTools.Method(typeof(PlayerInventory), "UpdateHeldItem");
        /// <summary>
        /// Set only while a patched native RPC reader runs, and null otherwise.
        /// </summary>
        private static NetworkConnection caller;

        /// <summary>
        /// Each named method of this class becomes the prefix or postfix of a native method, and a
        /// bool prefix returning false skips the native body.
        /// </summary>
        internal static void Install(Harmony h)
        {
            Patch(h, typeof(PlayerInventory), "AddItem", "Add");
            Patch(h, typeof(PlayerInventory), "GetOpenSlot", "OpenBegin", "Open");
            Patch(h, typeof(PlayerInventory), "OnItemsChange", "Changed");
            Patch(h, typeof(PlayerInventory), "ServerSetSyncedCurSlot", "Select");
            Patch(h, typeof(PlayerInventory), "OnStartServer", null, "Started");
            Patch(h, typeof(PlayerInventory), "OnCurSlotChange", null, "CurChanged");
            Patch(h, typeof(PlayerInventory), "OnStopServer", null, "Stopped");
            Patch(h, typeof(PlayerInventory), "OnStopClient", null, "Stopped");
            Patch(h, typeof(PlayerInventory), "LocalTrySelectSlot", "LocalSelect");
            Patch(h, typeof(PlayerInventory), "ApplySlot", "LocalSelect");
            Patch(h, typeof(Item), "PickUp", "LocalPickup");
            Patch(h, typeof(Server), "RpcLogic___SetItemHolder___3876263354", "Pickup");
            // Remember the calling connection for the duration of each complete native RPC reader.
            foreach (var reader in new[]{ "RpcReader___SetItemHolder___3876263354", "RpcReader___PutItemInInventory___3873472972", "RpcReader___SelectInvSlot___3709775007", "RpcReader___RemoveItemFromInventory___241039439" })
                h.Patch(AccessTools.Method(typeof(Server), reader), prefix: new HarmonyMethod(typeof(JaltanixBackpackInventory), "Begin"), finalizer: new HarmonyMethod(typeof(JaltanixBackpackInventory), "End"));
            Patch(h, typeof(Server), "RpcLogic___PutItemInInventory___3873472972", "StoreRpc");
            Patch(h, typeof(Server), "RpcLogic___SelectInvSlot___3709775007", "SelectRpc");
            Patch(h, typeof(Server), "RpcLogic___RemoveItemFromInventory___241039439", "RemoveRpc");
        }
        private static void Patch(Harmony h, Type t, string method, string before = null, string after = null)
        { h.Patch(AccessTools.Method(t, method), before == null ? null : new HarmonyMethod(typeof(JaltanixBackpackInventory), before), after == null ? null : new HarmonyMethod(typeof(JaltanixBackpackInventory), after)); }
        private static void Begin(NetworkConnection conn) { caller = conn; }
        private static void End() { caller = null; }
        internal static void Reset() { caller = null; }
        private static void Stopped(PlayerInventory __instance) { JaltanixPlayerEquipment.Forget(Owner(__instance)); }
        private static Player Owner(PlayerInventory inventory) { return inventory.Read<Player>("_player"); }
        /// <summary>
        /// Inside an RPC the calling connection must own the player; outside one, only the local
        /// player passes, and the player must be server-initialized in both cases.
        /// </summary>
        private static bool Authorized(Player p) { return p && p.IsServerInitialized && (caller != null ? p.Owner == caller : p == Player.LocalPlayer); }
        /// <summary>
        /// The item must be held by that player and the slot must be allowed for it, or the native
        /// store logic is skipped.
        /// </summary>
        private static bool StoreRpc(Player __0, Item __1, byte __2) { return Authorized(__0) && __1 && __1.SyncedHolder == __0 && JaltanixPlayerEquipment.SlotAllowed(__0, __2); }
        private static bool SelectRpc(Player __0, int __1) { return Authorized(__0) && JaltanixPlayerEquipment.SlotAllowed(__0, __1); }
        private static bool RemoveRpc(Player __0, Item __1) { return Authorized(__0) && __1 && __1.SyncedHolder == __0; }
        /// <summary>
        /// A pickup goes through when it is not local, has no player, re-takes the held item, or
        /// the held item can be stored; otherwise the player gets a chat message and the pickup is
        /// cancelled.
        /// </summary>
        private static bool LocalPickup(Item __instance, Player player, bool calledFromLocal)
        {
            if (!calledFromLocal || !player || player.Holding.HeldItem == __instance || JaltanixPurchaseTransactions.CanStore(player, player.Holding.HeldItem)) return true;
            ChatManager.ChatMessage(FrostboundQuests.Text("Инвентарь заполнен.", "Inventory full."));
            return false;
        }
        private static bool Pickup(Server __instance, Item __0, Player __1, Item __2)
        {
            // A null player means a release, which is allowed when the item has no holder or its
            // holder is authorized.
            if (!__1) return !__0 || !__0.SyncedHolder || Authorized(__0.SyncedHolder);
            if (!Authorized(__1)) return false;
            if (FrostboundBaits.Token(__0))
            {
                // Bait tokens are collected when the player is close instead of being held.
                if (Vector3.Distance(__0.transform.position, __1.Transform.position) < 8) FrostboundBaits.Collect(__0, __1);
                return false;
            }
            var current = __1.Holding.HeldItem;
            // A different previous item still held by the player is the one to restore, and
            // otherwise the current held item is used. Each must be the picked item or storable,
            // or the pickup is reconciled as rejected on the owner's connection.
            var restored = __2 && __2 != __0 && __2.SyncedHolder == __1 ? __2 : current;
            if (((restored == __0 || JaltanixPurchaseTransactions.CanStore(__1, restored)) && (current == __0 || JaltanixPurchaseTransactions.CanStore(__1, current))))
                return true;
            AccessTools.Method(typeof(Server), "TargetReconcileRejectedItemPickup").Invoke(__instance, new object[]{ __1.Owner, __0, restored });
            Full(__1);
            return false;
        }
        private static bool Add(PlayerInventory __instance, byte index, Item item)
        {
            // Rejects null items, bait tokens and disallowed slots, then allows the add only into
            // an empty or null slot or one already holding this item.
            if (!item || FrostboundBaits.Token(item) || !JaltanixPlayerEquipment.SlotAllowed(Owner(__instance), index)) return false;
            Item old; return !__instance._items.TryGetValue(index, out old) || !old || old == item;
        }
        private static bool Select(PlayerInventory __instance, int slot) { return JaltanixPlayerEquipment.SlotAllowed(Owner(__instance), slot); }
        /// <summary>
        /// Local selection stays within native slots, and backpack slots are chosen through Move.
        /// </summary>
        private static bool LocalSelect(PlayerInventory __instance, int slot) { return slot < JaltanixEquipmentRules.NativeSlots && JaltanixPlayerEquipment.SlotAllowed(Owner(__instance), slot); }
        /// <summary>
        /// Before the native search, a selected slot that is disallowed or has no key in _items
        /// becomes -1.
        /// </summary>
        private static void OpenBegin(PlayerInventory __instance, ref int selected)
        { if (!JaltanixPlayerEquipment.SlotAllowed(Owner(__instance), selected) || !__instance._items.ContainsKey((byte)selected)) selected = -1; }
        /// <summary>
        /// A negative or disallowed result is replaced by the first open backpack slot from
        /// OpenBackpackSlot.
        /// </summary>
        private static void Open(PlayerInventory __instance, ref int __result)
        { if (__result < 0 || !JaltanixPlayerEquipment.SlotAllowed(Owner(__instance), __result)) __result = JaltanixPlayerEquipment.OpenBackpackSlot(Owner(__instance)); }
        /// <summary>
        /// Native slots keep native handling, while backpack indices skip it; clients then refresh
        /// the held item from the synced current slot.
        /// </summary>
        private static bool Changed(PlayerInventory __instance, byte index, bool asServer)
        {
            if (index < JaltanixEquipmentRules.NativeSlots) return true;
            if (!asServer) UpdateHeld.Invoke(__instance, new object[]{ __instance._syncedCurSlot.Value });
            return false;
        }
        private static void CurChanged(PlayerInventory __instance, int next, bool asServer)
        {
            // This only runs on the owning client: when the synced slot enters backpack range, the
            // previous native slot is deselected and _localCurSlot is set to -1, so no native slot
            // looks selected.
            if (asServer || !__instance.Owner.IsLocalClient) return;
            if (next >= JaltanixEquipmentRules.NativeSlots)
            {
                int previous = __instance.Read<int>("_localCurSlot");
                var slots = __instance.Read<List<InventorySlot>>("_itemSlots");
                if (previous >= 0 && previous < slots.Count) slots[previous].Deselect();
                __instance.Write("_localCurSlot", -1);
            }
        }
        private static void Started(PlayerInventory __instance) { EnsureKeys(__instance); }
        /// <summary>
        /// Runs on the server only, and only when the backpack is owned, over indices from
        /// NativeSlots to NativeSlots + GridSlots - 1.
        /// </summary>
        internal static void EnsureKeys(PlayerInventory inventory)
        {
            // Reserve empty keys for every backpack slot; entries that already exist are left untouched.
            if (!inventory.IsServerInitialized) return;
            var state = JaltanixPlayerEquipment.Get(Owner(inventory));
            if (state == null || !state.BackpackOwned) return;
            for (byte z = JaltanixEquipmentRules.NativeSlots; z < JaltanixEquipmentRules.NativeSlots + JaltanixEquipmentRules.GridSlots; z++)
                if (!inventory._items.ContainsKey(z)) inventory._items[z] = null;
        }
        /// <summary>
        /// requestSlot packs a flag and an offset: bit 128 means move to a primary slot, and the
        /// low 7 bits give the backpack offset. 131 means a primary move from NativeSlots + 3.
        /// expected is the client's object id for that slot, or -1 for empty, and a mismatch drops
        /// a stale request.
        /// </summary>
        internal static void Move(Player p, byte requestSlot, int expected)
        {
            bool toPrimary = (requestSlot & 128) != 0;
            int containerIndex = JaltanixEquipmentRules.NativeSlots + (requestSlot & 127);
            if (!JaltanixPlayerEquipment.SlotAllowed(p, containerIndex)) return;
            Item selected; p.Inventory._items.TryGetValue((byte)containerIndex, out selected);
            if ((selected ? selected.ObjectId : -1) != expected) return;
            var held = p.Holding.HeldItem;
            if (selected)
            {
                if (toPrimary)
                {
                    // The first empty or null slot among _startingSlots + ExtraSlots takes the
                    // item, and a selection on the backpack slot follows it there.
                    int primary = p.Inventory.Read<int>("_startingSlots") + p.Inventory.ExtraSlots;
                    for (byte target = 0; target < primary; target++)
                    {
                        Item old; if (p.Inventory._items.TryGetValue(target, out old) && old) continue;
                        p.Inventory._items[(byte)containerIndex] = null; p.Inventory._items[target] = selected;
                        if (p.Inventory._syncedCurSlot.Value == containerIndex) p.Inventory.ServerSetSyncedCurSlot(target);
                        return;
                    }
                    Full(p); return;
                }
                // Selecting first requires storing a different held item, and selecting the
                // already selected slot clears the selection to -1.
                if (held && held != selected && !p.Inventory.HasItemInInventory(held) && !p.Inventory.ServerTryStoreHeldItem(held)) { Full(p); return; }
                p.Inventory.ServerSetSyncedCurSlot(p.Inventory._syncedCurSlot.Value == containerIndex ? -1 : containerIndex);
            }
            else if (held && held.SyncedHolder == p && !held.DeadPlayer && !held.IsDeinitializing)
            {
                var heldSlot = p.Inventory._items.FirstOrDefault(delegate(KeyValuePair<byte, Item> k){ return k.Value == held; });
                if (heldSlot.Value) p.Inventory._items[heldSlot.Key] = null;
                p.Inventory.AddItem((byte)containerIndex, held); p.Inventory.ServerSetSyncedCurSlot(-1);
            }
        }
        private static void Full(Player p) { Progression.RustwaterServices.Feedback(p, FrostboundQuests.Text("Инвентарь заполнен.", "Inventory full.")); }
    }
}
