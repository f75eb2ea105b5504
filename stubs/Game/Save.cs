// Stand-in for the game's saving (Assembly-CSharp): the save objects, SaveManager and the SaveSystem file store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine;

[Serializable]
public class SavedItem
{
    public byte ItemID;
    public bool Exists = true;
    public int InventorySlot = -1;
    public byte SkinIndex;
    public byte AmmoType;
    public float Weight = 1f;
    public float KillScoreMultiplier = 1f;
    public float Cookness;
    public Vector3 Position;
    public Quaternion Rotation = new Quaternion(0f, 0f, 0f, 1f);
}

[Serializable]
public class SavedWorldItem
{
    public SavedItem Item;
}

[Serializable]
public class SavedCreature
{
    public byte ID;
    public bool BeenCaught;
    public bool BeenKilled;
}

[Serializable]
public class SavedPlayer
{
    public ulong SteamID;
    public SavedItem HeldItem;
    public List<SavedItem> InventoryItems = new List<SavedItem>();
    public List<int> OwnedBaits = new List<int>();
    public Vector3 Position;
}

[Serializable]
public class ServerSave
{
    public string Name = "";
    public bool HasFinishedGame;
    public int Money;
    public byte SpawnedIsland;
    public byte MaxIsland = 1;
    public bool HasMiniIsland;
    public byte SpawnedMiniIsland = byte.MaxValue;
    public Vector2 MiniIslandPosition;
    public List<SavedPlayer> Players = new List<SavedPlayer>();
    public List<SavedWorldItem> WorldItems = new List<SavedWorldItem>();
    public List<SavedCreature> Creatures = new List<SavedCreature>();
}

public static class SaveSystem
{
    private static string _folder;
    public static string Folder { get => _folder ??= Path.Combine(Application.persistentDataPath, "Saves"); set => _folder = value; }
    private static string PathOf(string name) => Path.Combine(Folder, name + ".json");
    public static void SaveServer(string name, string saveString) { Directory.CreateDirectory(Folder); File.WriteAllText(PathOf(name), saveString); }
    public static List<string> LoadAllServers() => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json").OrderBy(f => f).Select(File.ReadAllText).ToList() : new List<string>();
    public static void SaveLocal(string saveString) { Directory.CreateDirectory(Folder); File.WriteAllText(Path.Combine(Folder, "local.dat"), saveString); }
    public static string LoadLocal() { var p = Path.Combine(Folder, "local.dat"); return File.Exists(p) ? File.ReadAllText(p) : null; }
}

public class SaveManager : MonoBehaviour
{
    [Serializable]
    public class UnlockedItemSkin
    {
        public byte ID;
        public List<byte> SkinsUnlocked = new List<byte>();
    }

    [Serializable]
    public class LocalSaveObject
    {
        public List<UnlockedItemSkin> UnlockedItemSkins = new List<UnlockedItemSkin>();
        public List<byte> UnlockedBoatSkins = new List<byte>();
    }

    internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { t => { if (t.Type.IsValueType && t.Type.Namespace == "UnityEngine" && t.Kind == JsonTypeInfoKind.Object) for (int i = t.Properties.Count - 1; i >= 0; i--) if (t.Properties[i].AttributeProvider is PropertyInfo) t.Properties.RemoveAt(i); } } }
    };
    private static LocalSaveObject _curLocalSave;
    private static readonly HashSet<ulong> _restoredPlayers = new HashSet<ulong>();
    private float _autoSaveInterval = 300f;
    private float _nextAutoSave;
    public static ServerSave CurServerSave { get; set; }
    public static SaveManager Instance { get; private set; }
    private void Awake() { Instance = this; LoadLocal(); _nextAutoSave = Time.time + _autoSaveInterval; }

    public static void LoadLocal()
    {
        var text = SaveSystem.LoadLocal();
        _curLocalSave = text == null ? new LocalSaveObject() : JsonSerializer.Deserialize<LocalSaveObject>(text, Json) ?? new LocalSaveObject();
    }
    public static void SaveLocal() { if (_curLocalSave != null) SaveSystem.SaveLocal(JsonSerializer.Serialize(_curLocalSave, Json)); }

    public static void UnlockSkin(byte itemID, byte skinIndex)
    {
        if (_curLocalSave == null) LoadLocal();
        if (itemID == 255) { if (!_curLocalSave.UnlockedBoatSkins.Contains(skinIndex)) _curLocalSave.UnlockedBoatSkins.Add(skinIndex); }
        else
        {
            var entry = _curLocalSave.UnlockedItemSkins.FirstOrDefault(s => s.ID == itemID);
            if (entry == null) _curLocalSave.UnlockedItemSkins.Add(entry = new UnlockedItemSkin { ID = itemID });
            if (!entry.SkinsUnlocked.Contains(skinIndex)) entry.SkinsUnlocked.Add(skinIndex);
        }
        SaveLocal();
    }

    public static byte GetSkin(byte itemID, byte skinIndex, bool onlyUnlocked)
    {
        if (!onlyUnlocked || skinIndex == 0) return skinIndex;
        if (_curLocalSave == null) return 0;
        bool owned = itemID == 255 ? _curLocalSave.UnlockedBoatSkins.Contains(skinIndex) : _curLocalSave.UnlockedItemSkins.Any(s => s.ID == itemID && s.SkinsUnlocked.Contains(skinIndex));
        return owned ? skinIndex : (byte)0;
    }

    public static SavedCreature GetSavedCreature(Creature creature)
    {
        var save = CurServerSave ??= new ServerSave();
        var saved = save.Creatures.FirstOrDefault(c => c.ID == creature.ID);
        if (saved == null) save.Creatures.Add(saved = new SavedCreature { ID = creature.ID });
        return saved;
    }

    public static bool CanSaveWorldItem(Item item) => item && item.IsSpawned && !item.IsDestroying && !item.SyncedHolder && !item.IsInInventory && GameInfo.GetSpawnable(item.ID);

    public static SavedItem ItemToSavedItem(int inventorySlot, Item item)
    {
        if (!item) return new SavedItem { Exists = false, InventorySlot = inventorySlot };
        var weapon = item.Weapon;
        return new SavedItem
        {
            ItemID = item.ID, InventorySlot = inventorySlot, SkinIndex = item.CurSkin, Weight = item.RandomizedWeight, KillScoreMultiplier = item.KillScoreMultiplier,
            Cookness = item.Cookness, AmmoType = weapon && weapon.Attachments ? weapon.Attachments.AmmoType : (byte)0, Position = item.transform.position, Rotation = item.transform.rotation
        };
    }

    public static Item SavedItemToItem(SavedItem saved)
    {
        var prefab = saved != null && saved.Exists ? GameInfo.GetSpawnable(saved.ItemID) : null;
        if (!prefab || !Server.Instance || !Server.Instance.IsServerInitialized) return null;
        var item = Instantiate(prefab, saved.Position, saved.Rotation);
        item.SetRandomizedWeight(saved.Weight);
        item.SetCookness(saved.Cookness);
        item.LoadFromSave(saved);
        Server.Instance.ServerManager.Spawn(item.gameObject);
        item.ServerSetSkin(saved.SkinIndex);
        item.SetKillscoreMultiplier(saved.KillScoreMultiplier);
        return item;
    }

    public static void LoadServer(string name)
    {
        ServerSave found = null;
        foreach (var json in SaveSystem.LoadAllServers())
        {
            var save = JsonSerializer.Deserialize<ServerSave>(json, Json);
            if (save != null && save.Name == name) found = save;
        }
        CurServerSave = found ?? new ServerSave { Name = name };
        _restoredPlayers.Clear();
    }

    public static void RestoreWorld()
    {
        var save = CurServerSave;
        if (save == null) return;
        MoneyManager.SetMoney(save.Money);
        foreach (var world in save.WorldItems) SavedItemToItem(world.Item);
    }

    private static void RestorePlayer(Player player)
    {
        var saved = CurServerSave.Players.FirstOrDefault(p => p.SteamID == player.SteamID);
        if (saved == null) return;
        foreach (var entry in saved.InventoryItems) { var item = SavedItemToItem(entry); if (item && entry.InventorySlot >= 0) player.Inventory.AddItem((byte)entry.InventorySlot, item); }
        var held = SavedItemToItem(saved.HeldItem);
        if (held) { held.SetSyncedHolder(player, true); player.Holding.SetHeldItem(held); }
        for (int i = 0; i < saved.OwnedBaits.Count; i++) for (int n = 0; n < saved.OwnedBaits[i]; n++) player.Inventory.ServerBoughtBait((byte)(i + 1));
    }

    public static void SaveServer(bool forced)
    {
        var save = CurServerSave;
        if (save == null || string.IsNullOrEmpty(save.Name)) return;
        save.Money = MoneyManager.GetMoney();
        foreach (var player in PlayerManager.Players)
        {
            if (!player || !player.Inventory) continue;
            var saved = save.Players.FirstOrDefault(p => p.SteamID == player.SteamID);
            if (saved == null) save.Players.Add(saved = new SavedPlayer { SteamID = player.SteamID });
            saved.Position = player.transform.position;
            saved.HeldItem = player.Holding && player.Holding.HeldItem && !player.Inventory.HasItemInInventory(player.Holding.HeldItem) ? ItemToSavedItem(-1, player.Holding.HeldItem) : null;
            saved.InventoryItems = player.Inventory._items.Where(p => p.Value).Select(p => ItemToSavedItem(p.Key, p.Value)).ToList();
            saved.OwnedBaits = new List<int>(player.Inventory._ownedBaits);
        }
        save.WorldItems = ItemManager.Items.Values.Distinct().Where(CanSaveWorldItem).Select(i => new SavedWorldItem { Item = ItemToSavedItem(-1, i) }).ToList();
        SaveSystem.SaveServer(save.Name, JsonSerializer.Serialize(save, Json));
        if (Instance) Instance._nextAutoSave = Time.time + Instance._autoSaveInterval;
    }

    private void Update()
    {
        if (CurServerSave == null || !Server.Instance || !Server.Instance.IsServerInitialized) return;
        foreach (var player in PlayerManager.Players) if (player && player.IsServerInitialized && _restoredPlayers.Add(player.SteamID)) RestorePlayer(player);
        if (Time.time >= _nextAutoSave) SaveServer(false);
    }
}
