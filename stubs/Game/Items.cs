// Stand-in for the game's items, tools, baits and their infos (Assembly-CSharp).
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Localization;

public class Item : NetworkBehaviour
{
    public byte _id;
    public string _name;
    public LocalizedString _nameLocalized;
    public int _cost;
    public int _worth;
    public float _weight = 1f;
    public Mesh _mesh;
    public float _inventoryMeshScale = 1f;
    public Vector3 _inventoryMeshRot;
    public Currency _currency;
    public Vector3 _heldPos;
    public bool _canPickUp = true;
    public bool _sinks = true;
    public bool _ignoredByMoneyNPC;
    public bool _ignoredBySeagulls;
    public Collider _pickUpCollider;
    public Collider[] _worldColliders = new Collider[0];
    public List<Renderer> _renderers = new List<Renderer>();
    public List<Renderer> _skinRenderers = new List<Renderer>();
    public SkinPreset _skinPreset;
    public readonly SyncVar<Player> _syncedHolder = new SyncVar<Player>();
    public readonly SyncVar<FishingRod> _attachedRod = new SyncVar<FishingRod>();
    public readonly SyncVar<byte> _curSkin = new SyncVar<byte>();
    public readonly SyncVar<float> _killScoreMultiplier = new SyncVar<float>(1f);
    public readonly SyncVar<float> _syncedRandomWeight = new SyncVar<float>(1f);
    public readonly SyncVar<float> _cookness = new SyncVar<float>();
    public readonly SyncVar<float> _bettingMultiplier = new SyncVar<float>(1f);
    public readonly SyncVar<bool> _isInteractable = new SyncVar<bool>(true);
    public readonly SyncVar<bool> _isDamp = new SyncVar<bool>();

    public byte ID => _id;
    public string Name => _name;
    public int Cost => _cost;
    public int Worth => _worth;
    public int DefaultWorth => _worth;
    public virtual int TotalWorth => Mathf.RoundToInt(_worth * RandomizedWeight * KillScoreMultiplier * BettingMultiplier);
    public float Weight => _weight;
    public Mesh Mesh => _mesh;
    public Mesh MeshForNpc => _mesh;
    public float RandomizedWeight => _syncedRandomWeight.Value;
    public float BettingMultiplier => _bettingMultiplier.Value;
    public float Cookness => _cookness.Value;
    public float KillScoreMultiplier => _killScoreMultiplier.Value;
    public bool IgnoredBySeagulls => _ignoredBySeagulls;
    public bool IgnoredByMoneyNPC => _ignoredByMoneyNPC;
    public bool IsQuestItem { get; set; }
    public bool DeadPlayer { get; set; }
    public bool Fish => this is global::Fish;
    public Currency Currency => _currency;
    public float InventoryMeshScale => _inventoryMeshScale;
    public Vector3 InventoryMeshRot => _inventoryMeshRot;
    public virtual bool CanPickUp => _canPickUp && !IsDestroying && !SyncedHolder;
    public bool IsInteractable => _isInteractable.Value;
    public SkinPreset SkinPreset => _skinPreset;
    public byte CurSkin => _curSkin.Value;
    public virtual FloatInfo[] FloatInfos => new FloatInfo[0];
    public Player SyncedHolder => _syncedHolder.Value;
    public Player Holder { get; private set; }
    public Player LastHolder { get; private set; }
    public bool HasPlayerHolder => Holder;
    public bool HasBeenHeld { get; private set; }
    public bool IsInInventory { get; set; }
    public FishingRod AttachedRod => _attachedRod.Value;
    public Bird BirdHolder { get; set; }
    public bool IsDestroying { get; private set; }
    public Creature Creature => this as Creature;
    public Weapon Weapon => this as Weapon;
    public Tool Tool => this as Tool;
    public Melee Melee => this as Melee;
    public Bird Bird => this as Bird;
    private Rigidbody _rig; private RigidbodySync _rigidbodySync;
    public Rigidbody Rig => _rig ? _rig : _rig = GetComponent<Rigidbody>();
    public RigidbodySync RigidbodySync => _rigidbodySync ? _rigidbodySync : _rigidbodySync = GetComponent<RigidbodySync>();

    protected virtual void Awake()
    {
        _syncedHolder.OnChange += OnSyncedHolderChange;
        _attachedRod.OnChange += OnAttachedRodChange;
        _curSkin.OnChange += OnCurSkinChange;
        ItemManager.Add(this, _pickUpCollider, _worldColliders);
    }
    protected virtual void OnDestroy() => ItemManager.Remove(this, _pickUpCollider, _worldColliders);

    public void SetID(byte id) => _id = id;
    public virtual string GetName() => _nameLocalized != null && !_nameLocalized.IsEmpty ? _nameLocalized.GetLocalizedString() : _name ?? name;
    public void SetKillscoreMultiplier(float to) => _killScoreMultiplier.Value = to;
    public void SetRandomizedWeight(float weight) => _syncedRandomWeight.Value = weight;
    public void SetCookness(float cookness) => _cookness.Value = cookness;
    public void SetBettingMultiplier(float multiplier) => _bettingMultiplier.Value = multiplier;
    public void SetDamp() => _isDamp.Value = true;
    public void SetDrip(bool drip = true) { if (this is Creature c) c._isDrip.Value = drip; }
    public void ServerSetSkin(byte to) => _curSkin.Value = to;
    public void ServerSetAttachedRod(FishingRod rod) => _attachedRod.Value = rod;

    public void SetSyncedHolder(Player newHolder, bool asServer = true)
    {
        if (newHolder) { LastHolder = newHolder; HasBeenHeld = true; }
        if (newHolder && asServer && Creature) SaveManager.GetSavedCreature(Creature).BeenCaught = true;
        _syncedHolder.Value = newHolder;
        Holder = newHolder;
        if (RigidbodySync) RigidbodySync.Freeze(newHolder);
    }
    public void ReconcileLocalHolderWithSyncedHolder() => Holder = SyncedHolder;
    public void ReleasedByBird() { BirdHolder = null; if (Holder && !SyncedHolder) Holder = null; }
    public virtual void PickUp(Player player, bool calledFromLocal, bool sendToServer)
    {
        if (!player || !CanPickUp && calledFromLocal) return;
        Holder = player; LastHolder = player; HasBeenHeld = true;
        if (sendToServer) SetSyncedHolder(player, true);
        OnPickUp();
    }
    public virtual void OnPickUp() { }
    public virtual void OnDrop() { }
    public void Drop() { SetSyncedHolder(null, true); IsInInventory = false; OnDrop(); }
    public virtual void LoadFromSave(SavedItem savedItem)
    {
        if (savedItem == null) return;
        _syncedRandomWeight.Value = savedItem.Weight; _killScoreMultiplier.Value = savedItem.KillScoreMultiplier;
        _cookness.Value = savedItem.Cookness; _curSkin.Value = savedItem.SkinIndex;
    }
    public void DestroyByWater() => DestroyItem(0, 255);
    public void DestroyItem(byte reason = 0, byte slot = 255)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        if (IsServerInitialized) Despawn();
        Destroy(gameObject);
    }

    protected virtual void OnSyncedHolderChange(Player prev, Player next, bool asServer) { if (!asServer) Holder = next; }
    protected virtual void OnAttachedRodChange(FishingRod prev, FishingRod next, bool asServer) { }
    protected virtual void OnCurSkinChange(byte prev, byte next, bool asServer) { }
}

public class ItemManager : NetworkBehaviour
{
    public static ItemManager Instance { get; private set; }
    public static Dictionary<Transform, Item> Items { get; } = new Dictionary<Transform, Item>();
    private void Awake() => Instance = this;
    public static void Add(Item item, Collider pickUp, Collider[] worldColliders)
    {
        if (!item) return;
        Items[item.transform] = item;
        if (pickUp) Items[pickUp.transform] = item;
        if (worldColliders != null) foreach (var c in worldColliders) if (c) Items[c.transform] = item;
    }
    public static void Remove(Item item, Collider pickUp, Collider[] worldColliders)
    {
        foreach (var pair in new List<KeyValuePair<Transform, Item>>(Items)) if (pair.Value == item) Items.Remove(pair.Key);
    }
    public static Item Get(Collider collider) => collider && Items.TryGetValue(collider.transform, out var item) ? item : null;
    public static Item AvailableItemForBird(Bird bird)
    {
        Item best = null; float distance = float.MaxValue;
        foreach (var i in Items.Values)
        {
            if (!i || i == bird || i.SyncedHolder || i.IgnoredBySeagulls || i.BirdHolder || i.IsDestroying) continue;
            float d = (i.transform.position - bird.transform.position).sqrMagnitude;
            if (d < distance) { best = i; distance = d; }
        }
        return best;
    }
    public void OnIslandUnloaded(byte island) { foreach (var pair in new List<KeyValuePair<Transform, Item>>(Items)) if (!pair.Key || !pair.Value) Items.Remove(pair.Key); }
}

public class Tool : Item
{
    public Animation _anim;
    public HandTransforms _handTransformsRight;
    public HandTransforms _handTransformsLeft;
    public SkinnedMeshRenderer HandsMesh;
    public Transform HandModelRight;
    public Transform HandModelLeft;
    public Transform SwayTransform;
    public HandTransforms HandTransformsRight => _handTransformsRight;
    public HandTransforms HandTransformsLeft => _handTransformsLeft;
    public virtual void PlayInspectAnim(bool calledFromLocal) { if (_anim) _anim.Play("Inspect"); }
    public virtual bool TryActivateAnimatedHands(Player player) => player && HandsMesh;
    public override void LoadFromSave(SavedItem savedItem) { base.LoadFromSave(savedItem); }
}

public class Melee : Tool
{
    public SharpnessUpgrade[] _sharpnessUpgrades = { new SharpnessUpgrade() };
    public readonly SyncVar<byte> _sharpnessIndex = new SyncVar<byte>();
    public byte SharpnessIndex => _sharpnessIndex.Value;
}
[System.Serializable] public class SharpnessUpgrade { public int _cost; public int _damage; public int Cost => _cost; public int Damage => _damage; }
public class Explosive : Tool { }

public class FishingRod : Tool
{
    public Player Holder => SyncedHolder;
    public Bait CurBait { get; set; }
    public float TimeOfEquip { get; private set; }
    public override void OnPickUp() => TimeOfEquip = Time.time;
}

[System.Serializable] public class FloatInfo { public Transform Point; public float Force = 1f; }

[System.Serializable]
public struct HandTransforms
{
    public bool Enabled; public Vector3 Position; public Quaternion Rotation; public Quaternion[] FingerRots; public Transform Parent;
    public HandTransforms(bool enabled, Vector3 position, Quaternion rotation, Quaternion[] fingerRots, Transform parent) { Enabled = enabled; Position = position; Rotation = rotation; FingerRots = fingerRots; Parent = parent; }
}

public enum Rarity { Common, Uncommon, Rare, Legendary }
public enum SkinNoise { None, Perlin, Voronoi }
public enum SkinAffects { None, Albedo, Emission, Both }
[System.Serializable]
public class ItemSkin
{
    public string _name; public Rarity _rarity; public bool _useTexture, _isAnimated; public SkinNoise _noise; public SkinAffects _affects;
    public Vector2 _offset, _scroll, _tiling2; public float _strength, _hue, _saturation; public Vector2 _tiling; public float _metallic, _smoothness, _emission, _speed;
    public ItemSkin() { }
    public ItemSkin(string name, Rarity rarity, bool useTexture, bool isAnimated, SkinNoise noise, SkinAffects affects, Vector2 offset, Vector2 scroll, Vector2 tiling2, float strength, float hue, float saturation, Vector2 tiling, float metallic, float smoothness, float emission, float speed)
    {
        _name = name; _rarity = rarity; _useTexture = useTexture; _isAnimated = isAnimated; _noise = noise; _affects = affects; _offset = offset; _scroll = scroll; _tiling2 = tiling2;
        _strength = strength; _hue = hue; _saturation = saturation; _tiling = tiling; _metallic = metallic; _smoothness = smoothness; _emission = emission; _speed = speed;
    }
    public string Name => _name;
    public Rarity Rarity => _rarity;
}
public class SkinPreset : ScriptableObject
{
    public List<ItemSkin> _skins = new List<ItemSkin>();
    public List<ItemSkin> Skins => _skins;
    public byte GetRandomSkinIndex(Rarity rarity)
    {
        var choices = new List<byte>();
        for (int i = 0; i < _skins.Count; i++) if (_skins[i] != null && _skins[i].Rarity == rarity) choices.Add((byte)i);
        return choices.Count == 0 ? (byte)0 : choices[Random.Range(0, choices.Count)];
    }
}

public class BaitInfo : ScriptableObject
{
    public string _name;
    public LocalizedString _nameLocalized = new LocalizedString();
    public string _description;
    public Mesh _mesh;
    public Mesh _meshForNpc;
    public int _cost;
    public float _lostOnBaitChance;
    public bool _requireReelingToCatch;
    public Vector2 _catchTimeMinMax = new Vector2(3f, 8f);
    public Vector3 _hookPoint;
    public List<ItemInfoWeight> _itemWeights = new List<ItemInfoWeight>();
    public LocalizedString NameLocalized => _nameLocalized;
    public string Description => _description;
    public string Name => _name;
    public Mesh Mesh => _mesh;
    public Mesh MeshForNpc => _meshForNpc;
    public int Cost => _cost;
    public float LostOnBaitChance => _lostOnBaitChance;
    public Vector2 CatchTimeMinMax => _catchTimeMinMax;
    public List<ItemInfoWeight> ItemWeights => _itemWeights;
}

public class Bait : Item
{
    public MeshFilter _meshFilter;
    public BaitInfo Info { get; private set; }
    public FishingRod FishingRod { get; set; }
    public float TimeUnderWater { get; private set; }
    public float RandomizedCatchTime { get; private set; }
    public Item ServerItemOnBait { get; private set; }
    public void SetBaitInfo(BaitInfo info)
    {
        Info = info;
        if (_meshFilter && info) _meshFilter.sharedMesh = info.Mesh;
        ResetTimeUnderWater();
    }
    public void ResetTimeUnderWater() { TimeUnderWater = 0f; RandomizedCatchTime = Info ? Random.Range(Info.CatchTimeMinMax.x, Info.CatchTimeMinMax.y) : 5f; }
    public void AddItemOnBait(Item item, bool asServer) { if (asServer) ServerItemOnBait = item; if (item) item.transform.position = transform.TransformPoint(Info ? Info._hookPoint : Vector3.zero); }
    private void FixedUpdate()
    {
        if (!Info || ServerItemOnBait || transform.position.y >= WaterManager.WaterHeight) return;
        TimeUnderWater += Time.fixedDeltaTime;
        if (IsServerInitialized && CreatureManager.Instance) CreatureManager.Instance.FindFishForBait(this);
    }
}

public class BaitSlot : MonoBehaviour
{
    public MeshFilter _filter;
    public BaitInfo Bait { get; private set; }
    public int Count { get; private set; }
    public void SetBait(BaitInfo bait, int count) { Bait = bait; Count = count; if (_filter) _filter.sharedMesh = bait ? bait.Mesh : null; }
}

public static class DazedUtils
{
    public static bool TryMoveItemFromUnderLevel(Item item)
    {
        if (!item || item.transform.position.y > -50f) return false;
        item.transform.position = SpawnManager.MainSpawnPos + Vector3.up;
        return true;
    }
}

public static class DazedCommands
{
    public static bool IsServerCommand(string command) => !string.IsNullOrEmpty(command) && command.StartsWith("/");
}
