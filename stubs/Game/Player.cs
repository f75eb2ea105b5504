// Stand-in for the game's player, its parts and the player registry (Assembly-CSharp).
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;

public class Player : NetworkBehaviour
{
    public static Player LocalPlayer { get; private set; }
    public ulong SteamID;
    private PlayerInventory _inventory; private PlayerVitals _vitals; private PlayerMovement _movement; private PlayerHolding _holding; private PlayerHands _hands;
    private PlayerCamera _camera; private PlayerToolMovement _toolMovement; private PlayerKillScore _killScore; private PlayerDying _dying; private PlayerArms _arms; private PlayerBody _body;
    public PlayerInventory Inventory => _inventory ? _inventory : _inventory = GetComponent<PlayerInventory>();
    public PlayerVitals Vitals => _vitals ? _vitals : _vitals = GetComponent<PlayerVitals>();
    public PlayerMovement Movement => _movement ? _movement : _movement = GetComponent<PlayerMovement>();
    public PlayerHolding Holding => _holding ? _holding : _holding = GetComponent<PlayerHolding>();
    public PlayerHands Hands => _hands ? _hands : _hands = GetComponentInChildren<PlayerHands>(true);
    public PlayerCamera Camera => _camera ? _camera : _camera = GetComponentInChildren<PlayerCamera>(true);
    public PlayerToolMovement ToolMovement => _toolMovement ? _toolMovement : _toolMovement = GetComponentInChildren<PlayerToolMovement>(true);
    public PlayerKillScore KillScore => _killScore ? _killScore : _killScore = GetComponent<PlayerKillScore>();
    public PlayerDying Dying => _dying ? _dying : _dying = GetComponent<PlayerDying>();
    public PlayerArms Arms => _arms ? _arms : _arms = GetComponentInChildren<PlayerArms>(true);
    public PlayerBody Body => _body ? _body : _body = GetComponentInChildren<PlayerBody>(true);
    public Transform Transform => transform;
    public Rigidbody Rigidbody => Movement ? Movement._rig : GetComponent<Rigidbody>();
    public bool BlockInputs => PlayerUI.UIDisabled || Dying && Dying.IsDead;

    public override void OnStartServer() { if (Owner != null) SteamID = (ulong)(76561190000000000L + Owner.ClientId); PlayerManager.Add(this); }
    public override void OnStartClient() { if (IsOwner) LocalPlayer = this; PlayerManager.Add(this); }
    public override void OnStopNetwork() { PlayerManager.Remove(this); if (LocalPlayer == this) LocalPlayer = null; }
    private void OnDestroy() { PlayerManager.Remove(this); if (LocalPlayer == this) LocalPlayer = null; }
}

public class PlayerManager : MonoBehaviour
{
    public static readonly List<Player> Players = new List<Player>();
    public static IEnumerable<Player> AlivePlayers { get { foreach (var p in Players) if (p && p.Vitals && p.Vitals.Health > 0) yield return p; } }
    public static void Add(Player player) { if (player && !Players.Contains(player)) Players.Add(player); }
    public static void Remove(Player player) => Players.Remove(player);
    public static Player GetPlayerFromBodyPart(Transform part) => part ? part.GetComponentInParent<Player>() : null;
    public static Player GetClosestAlivePlayer(Vector3 position)
    {
        Player best = null; float distance = float.MaxValue;
        foreach (var p in AlivePlayers) { float d = (p.transform.position - position).sqrMagnitude; if (d < distance) { distance = d; best = p; } }
        return best;
    }
}

public class PlayerInventory : NetworkBehaviour
{
    public int _startingSlots = 7;
    public readonly SyncDictionary<byte, Item> _items = new SyncDictionary<byte, Item>();
    public readonly SyncVar<int> _syncedCurSlot = new SyncVar<int>(-1);
    public readonly SyncVar<int> _curBait = new SyncVar<int>();
    public List<int> _ownedBaits = new List<int>();
    public Player _player;
    public int _localCurSlot = -1;
    public List<InventorySlot> _itemSlots = new List<InventorySlot>();
    public int CurSlot => _localCurSlot;
    public int CurBait => _curBait.Value;
    public int ExtraSlots { get; private set; }
    public int SlotCount => _startingSlots + ExtraSlots;
    public void UnlockExtraPocket(byte count) => ExtraSlots = Mathf.Max(ExtraSlots, count);

    private void Awake()
    {
        _player = GetComponent<Player>();
        _items.OnChange += OnItemsChange;
        _syncedCurSlot.OnChange += OnCurSlotChange;
    }
    public override void OnStartServer() { for (byte i = 0; i < _startingSlots; i++) if (!_items.ContainsKey(i)) _items[i] = null; }
    public override void OnStopServer() { }
    public override void OnStartClient() { var hotbar = GameObject.Find("Hotbar"); if (IsOwner && hotbar) _itemSlots.AddRange(hotbar.GetComponentsInChildren<InventorySlot>(true)); }
    public override void OnStopClient() { }

    public int GetOpenSlot(int selected)
    {
        if (selected >= 0 && selected < SlotCount && (!_items.TryGetValue((byte)selected, out var cur) || !cur)) return selected;
        for (int i = 0; i < SlotCount; i++) if (!_items.TryGetValue((byte)i, out var item) || !item) return i;
        return -1;
    }
    public bool HasItemInInventory(Item item) { if (!item) return false; foreach (var pair in _items) if (pair.Value == item) return true; return false; }
    public void AddItem(byte index, Item item)
    {
        _items[index] = item;
        if (!item) return;
        item.IsInInventory = true;
        item.SetSyncedHolder(_player, true);
    }
    public bool ServerTryStoreHeldItem(Item item)
    {
        if (!item) return false;
        if (HasItemInInventory(item)) return true;
        int slot = GetOpenSlot(_syncedCurSlot.Value);
        if (slot < 0) return false;
        AddItem((byte)slot, item);
        return true;
    }
    public void RemoveItem(Item item)
    {
        foreach (var pair in new List<KeyValuePair<byte, Item>>(_items)) if (pair.Value == item) _items[pair.Key] = null;
        if (item) item.IsInInventory = false;
    }
    public void ServerSetSyncedCurSlot(int slot) => _syncedCurSlot.Value = slot;
    public void LocalTrySelectSlot(int slot) { if (slot == CurSlot) slot = -1; ApplySlot(slot); if (Server.Instance) Server.Instance.SelectInvSlot(_player, slot); }
    public void ApplySlot(int slot)
    {
        if (_localCurSlot >= 0 && _localCurSlot < _itemSlots.Count) _itemSlots[_localCurSlot].Deselect();
        _localCurSlot = slot; UpdateHeldItem(slot);
        if (slot >= 0 && slot < _itemSlots.Count) _itemSlots[slot].Select();
    }
    public void UpdateHeldItem(int slot)
    {
        if (!_player || !_player.Holding) return;
        _player.Holding.SetHeldItem(slot >= 0 && _items.TryGetValue((byte)slot, out var item) ? item : null);
    }
    public void OnCurSlotChange(int prev, int next, bool asServer) { if (asServer) return; ApplySlot(next); UpdateHeldItem(next); }
    public void OnItemsChange(SyncDictionaryOperation op, byte index, Item item, bool asServer)
    {
        if (asServer) return;
        if (IsOwner && index < _itemSlots.Count) _itemSlots[index].SetItem(item);
        if (index == CurSlot) UpdateHeldItem(CurSlot);
    }
    public void ServerBoughtBait(byte index)
    {
        while (_ownedBaits.Count < index) _ownedBaits.Add(0);
        _ownedBaits[index - 1]++;
        if (_curBait.Value == 0) _curBait.Value = index;
    }
    public void ServerOnBaitUsed()
    {
        int index = _curBait.Value;
        if (index < 1 || _ownedBaits.Count < index || index < GameInfo.AllBaits.Count && GameInfo.AllBaits[index] && Random.Range(0f, 100f) >= GameInfo.AllBaits[index].LostOnBaitChance) return;
        if (--_ownedBaits[index - 1] <= 0) { _ownedBaits[index - 1] = 0; _curBait.Value = 0; }
    }
    public void ServerSetCurBait(int index) => _curBait.Value = index;
    public List<byte> SavedItemIds { get; } = new List<byte>();
    public void SaveInventory() { SavedItemIds.Clear(); foreach (var pair in _items) if (pair.Value) SavedItemIds.Add(pair.Value.ID); }
}

public class PlayerVitals : NetworkBehaviour
{
    public const int _maxHealth = 100;
    public const int _maxFullness = 100;
    public Player _player;
    public readonly SyncVar<int> _health = new SyncVar<int>(_maxHealth);
    public readonly SyncVar<int> _fullness = new SyncVar<int>(_maxFullness);
    public int Health => _health.Value;
    public int Fullness => _fullness.Value;
    private void Awake() { if (!_player) _player = GetComponent<Player>(); }
    public void TakeDamage(int damage, Vector3 point, Vector3 force, bool fromServer)
    {
        int amount = Mathf.Abs(damage);
        if (amount == 0 || _health.Value <= 0) return;
        _health.Value = Mathf.Max(0, _health.Value - amount);
        if (_health.Value == 0 && _player && _player.Dying) _player.Dying.Die();
    }
    public void Heal(int amount) => _health.Value = Mathf.Clamp(_health.Value + amount, 0, _maxHealth);
    public void RestoreFullness(int amount) => _fullness.Value = Mathf.Clamp(_fullness.Value + amount, 0, _maxFullness);
    public void ResetVitals() { _health.Value = _maxHealth; _fullness.Value = _maxFullness; }
}

public class PlayerMovement : NetworkBehaviour
{
    public float _walkSpeed = 5f;
    public float _sprintSpeed = 8f;
    public Rigidbody _rig;
    public CapsuleCollider _col;
    public bool Sprinting;
    public float MoveSpeed { get; private set; }
    private void Awake() { if (!_rig) _rig = GetComponent<Rigidbody>(); if (!_col) _col = GetComponent<CapsuleCollider>(); if (_rig) _rig.useGravity = false; UpdateMoveSpeed(); }
    public void UpdateMoveSpeed() => MoveSpeed = Sprinting ? _sprintSpeed : _walkSpeed;
    private float _feet;
    // With no move input the walk brings a pushed body back to rest; the stand-in movement keeps the player on its feet:
    // a body thrown up falls back to the height it stood at (no ground contact is rebuilt, so it takes no free fall below).
    private void FixedUpdate()
    {
        UpdateMoveSpeed();
        if (!_rig || _rig.isKinematic) return;
        var v = _rig.linearVelocity; float dt = Time.fixedDeltaTime, y = transform.position.y;
        if (v == Vector3.zero) { _feet = y; return; }
        var walk = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), Vector3.zero, MoveSpeed * 10f * dt);
        float fall = v.y + Physics.gravity.y * dt;
        if (y + fall * dt <= _feet) { transform.position = new Vector3(transform.position.x, _feet, transform.position.z); fall = 0f; }
        _rig.linearVelocity = walk + Vector3.up * fall;
    }
}

public class PlayerHands : MonoBehaviour
{
    public Player _player;
    public Transform HandBoneRight;
    public Transform HandBoneLeft;
    public SkinnedMeshRenderer HandsMesh;
    public Item Item { get; private set; }
    public void ToggleHandMeshes(bool on) { if (HandsMesh) HandsMesh.enabled = on; }
    public void MoveHandToItem(bool right, bool forced, Item itemOverride)
    {
        if (!_player) _player = GetComponentInParent<Player>();
        Item = itemOverride ? itemOverride : _player && _player.Holding ? _player.Holding.HeldItem : null;
        var tool = Item ? Item.Tool : null;
        if (!tool) return;
        var bone = right ? HandBoneRight : HandBoneLeft;
        var target = right ? tool.HandModelRight : tool.HandModelLeft;
        if (bone && target && (forced || tool.HandsMesh == null)) bone.SetPositionAndRotation(target.position, target.rotation);
    }
}

public class PlayerHolding : NetworkBehaviour
{
    private Player _player;
    public Item HeldItem { get; private set; }
    public Item UninitializedHeldItem { get; private set; }
    private void Awake() => _player = GetComponent<Player>();
    public void SetHeldItem(Item item)
    {
        var old = HeldItem;
        if (old == item) return;
        if (old) old.OnDrop();
        HeldItem = item; UninitializedHeldItem = item;
        if (item && _player) item.PickUp(_player, false, false);
        UninitializedHeldItem = null;
    }
    public void ChangeSkinInput(InputAction.CallbackContext context)
    {
        if (!HeldItem || !HeldItem.SkinPreset || HeldItem.SkinPreset.Skins.Count == 0) return;
        int count = HeldItem.SkinPreset.Skins.Count;
        for (int step = 1; step <= count; step++)
        {
            byte next = (byte)((HeldItem.CurSkin + step) % count);
            if (SaveManager.GetSkin(HeldItem.ID, next, true) == next) { HeldItem.ServerSetSkin(next); return; }
        }
    }
}

public class PlayerArms : MonoBehaviour
{
    public Transform RightTarget { get; private set; }
    public Transform LeftTarget { get; private set; }
    public void SetIKTarget(Transform right, Transform left) { RightTarget = right; LeftTarget = left; }
}

public class PlayerBody : MonoBehaviour
{
    public Transform LowerBody;
}

public static class KillScoreCalculator
{
    public static float GetMultiplier(List<Bonus> bonuses) { float m = 1f; if (bonuses != null) foreach (var b in bonuses) if (b != null) m *= b.Multiplier; return m; }
}

public class PlayerCamera : MonoBehaviour
{
    public Vector2 RecoilOffset { get; private set; }
    public static void ToggleMouse(bool unlock) { Cursor.visible = unlock; Cursor.lockState = unlock ? CursorLockMode.None : CursorLockMode.Locked; }
    public void Recoil(Vector2 value) => RecoilOffset += value;
    private void LateUpdate() => RecoilOffset = Vector2.Lerp(RecoilOffset, Vector2.zero, Time.deltaTime * 10f);
}

public class PlayerToolMovement : MonoBehaviour
{
    public Transform RecoilRig;
    public Vector3 RecoilPos { get; private set; }
    public Vector3 RecoilRot { get; private set; }
    public void Recoil(Vector2 value) => AddRotToRecoilRig(new Vector3(-value.y, value.x, 0f));
    public void AddPosToRecoilRig(Vector3 pos) => RecoilPos += pos;
    public void AddRotToRecoilRig(Vector3 rot) => RecoilRot += rot;
    private void LateUpdate() { RecoilPos = Vector3.Lerp(RecoilPos, Vector3.zero, Time.deltaTime * 10f); RecoilRot = Vector3.Lerp(RecoilRot, Vector3.zero, Time.deltaTime * 10f); if (RecoilRig) RecoilRig.SetLocalPositionAndRotation(RecoilPos, Quaternion.Euler(RecoilRot)); }
}

public class PlayerUI : MonoBehaviour
{
    private static PlayerUI _instance;
    public CanvasGroup _mainCanvas;
    public VitalsUI _vitalsUI;
    public JournalUI _journal;
    public static bool UIDisabled { get; set; }
    public static string LookAtText { get; private set; }
    public static Transform LookAtTarget { get; private set; }
    public static Color LookAtColor { get; private set; } = Color.white;
    public static string NpcText { get; private set; }
    public static Item InspectedItem { get; private set; }
    private void Awake()
    {
        _instance = this;
        // The journal page, hidden until the player opens it.
        var page = new GameObject("Journal", typeof(RectTransform)); page.SetActive(false); page.transform.SetParent(transform, false);
        _journal = page.AddComponent<JournalUI>();
    }
    public static void SetLookAtText(string text, Transform target = null) { LookAtText = text; LookAtTarget = target; }
    public static void UpdateLookAtText(string text) => LookAtText = text;
    public static void HideLookAtText(string text) { if (LookAtText == text) { LookAtText = null; LookAtTarget = null; } }
    public static void SetLookAtColor(Color color) => LookAtColor = color;
    public static void SetNpcText(string text, Transform target) { NpcText = text; LookAtTarget = target; NpcUI.NPCDialougeOpen = true; }
    public static void ShowInspectInfo(Item item, string extra) => InspectedItem = item;
}

public class PlayerKillScore : NetworkBehaviour
{
    public int _baseScore;
    public int _bonusIndex;
    public float _multiplier = 1f;
    public Queue<KeyValuePair<string, int>> _killScoreQueue = new Queue<KeyValuePair<string, int>>();
    public KeyValuePair<string, int>? _curKillScore;
    public Coroutine _worthRoutine;
    public float _curScore, _targetScore;
    public List<BonusScoreRow> _bonusRows = new List<BonusScoreRow>();
    public BonusScoreRow _mainBonusScoreRow;
    public TMPro.TextMeshProUGUI _multiplierText;
    public int TotalScore { get; private set; }
    private void Awake() { }
    public void AddKillScore(string killed, int worth, List<Bonus> bonuses)
    {
        _killScoreQueue.Enqueue(new KeyValuePair<string, int>(killed, worth));
        _baseScore = worth; _bonusIndex = 0; _multiplier = 1f;
        if (bonuses != null) foreach (var bonus in bonuses) AddScoreFromBonus(bonus);
        TotalScore += Mathf.RoundToInt(_baseScore * _multiplier);
        _curKillScore = _killScoreQueue.Dequeue(); _targetScore = TotalScore;
    }
    private void Update() { if (_curKillScore.HasValue) { _curScore = Mathf.MoveTowards(_curScore, _targetScore, Time.deltaTime * 1000f); if (_curScore >= _targetScore) _curKillScore = null; } }
    private void AddScoreFromBonus(Bonus bonus) { _bonusIndex++; if (bonus != null) _multiplier *= bonus.Multiplier; }
}

public class PlayerDying : NetworkBehaviour
{
    public Player _player;
    public readonly SyncVar<bool> _isDead = new SyncVar<bool>();
    public bool IsDead => _isDead.Value;
    public void Die() => _isDead.Value = true;
    private void ResurrectEffect(bool respawn)
    {
        _isDead.Value = false;
        if (!_player) _player = GetComponent<Player>();
        if (respawn && _player && _player.Vitals) _player.Vitals.ResetVitals();
    }
}
