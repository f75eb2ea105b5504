// Stand-in for the game's casino and grill (Assembly-CSharp): slot machine, its manager and slots, roulette casino, grill box.
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using TMPro;
using UnityEngine;

/// <summary>
/// An unheld dead creature, or an unheld quest item that is not a creature, within 1.25 units of
/// the slot machine's target is destroyed on the server and starts a roll for its last holder. The
/// roll makes ten random item and skin picks: a roll below 0.05 gives Legendary, below 0.3 Rare,
/// otherwise Uncommon. These fill the slots, one pick is chosen, and when the roll time ends the
/// local roller unlocks that skin. Once unlocked, GrillBox raises the cookness of unheld creatures
/// in its trigger, up to 2.
/// </summary>
public class SlotMachine : MonoBehaviour
{
    private static SlotMachine _instance;
    private static byte _itemIndex;
    private static byte _skinIndex;
    private static float _rollEndTime;
    public static Item[] AvailableItems { get; private set; }
    public static bool IsRolling { get; private set; }
    public static Transform SlotDestroyTarget { get; private set; }
    private static Player _roller;
    private Item[] _availableItems = new Item[0];
    private bool _excludeBoat;
    private Transform _slotDestroyTarget;
    private TextMeshProUGUI _rollerText;
    private TextMeshProUGUI _prizesText;
    private MachineSlot[] _slots = new MachineSlot[0];
    private float _rollDuration = 3f;

    public void Awake() { _instance = this; SlotDestroyTarget = _slotDestroyTarget ? _slotDestroyTarget : transform; }
    public void Start() { AvailableItems = _availableItems.Where(i => i).ToArray(); UpdatePrizesText(); }
    private void OnDestroy() { if (_instance == this) { _instance = null; IsRolling = false; } }
    private void UpdatePrizesText()
    {
        if (!_prizesText) return;
        var names = _availableItems.Where(i => i).Select(i => i.GetName()).ToList();
        if (!_excludeBoat) names.Add("Boat");
        _prizesText.text = string.Join("\n", names);
    }
    private void OnTriggerStay(Collider other)
    {
        if (IsRolling || !Server.Instance || !Server.Instance.IsServerInitialized) return;
        var item = ItemManager.Get(other);
        if (!item || item.SyncedHolder || item.IsDestroying || !(item.Creature ? item.Creature.IsDead : item.IsQuestItem)) return;
        if (Vector3.Distance(item.transform.position, SlotDestroyTarget.position) > 1.25f) return;
        var roller = item.LastHolder;
        item.DestroyItem();
        if (roller) SlotMachineManager.RollRandom(roller);
    }
    public static void Roll(Player roller, byte[] itemIndices, byte[] skinIndices, byte wanted)
    {
        if (itemIndices == null || skinIndices == null || wanted >= itemIndices.Length) return;
        IsRolling = true;
        _roller = roller;
        _itemIndex = itemIndices[wanted];
        _skinIndex = skinIndices[wanted];
        _rollEndTime = Time.time + (_instance ? _instance._rollDuration : 0f);
        if (!_instance) return;
        for (int i = 0; i < _instance._slots.Length && i < itemIndices.Length; i++) if (_instance._slots[i]) _instance._slots[i].SetIndex(itemIndices[i], skinIndices[i]);
        if (_instance._rollerText) _instance._rollerText.text = roller ? roller.name : "";
    }
    private void Update() { if (IsRolling && Time.time >= _rollEndTime) OnRollFinished(); }
    private void OnRollFinished()
    {
        IsRolling = false;
        if (_roller && _roller == Player.LocalPlayer) SaveManager.UnlockSkin(_itemIndex, _skinIndex);
        if (_rollerText) _rollerText.text = "";
        _roller = null;
    }
}

public class SlotMachineManager : NetworkBehaviour
{
    private static SlotMachineManager _instance;
    private void Awake() => _instance = this;
    public static void RollRandom(Player roller)
    {
        var items = (SlotMachine.AvailableItems ?? new Item[0]).Where(i => i && i.SkinPreset && i.SkinPreset.Skins.Count > 0).ToList();
        if (!_instance || !roller || SlotMachine.IsRolling || items.Count == 0) return;
        var targets = new byte[10]; var indices = new byte[10];
        for (int i = 0; i < 10; i++)
        {
            var item = items[Random.Range(0, items.Count)];
            float roll = Random.value;
            targets[i] = item.ID;
            indices[i] = item.SkinPreset.GetRandomSkinIndex(roll < 0.05f ? Rarity.Legendary : roll < 0.3f ? Rarity.Rare : Rarity.Uncommon);
        }
        byte wanted = (byte)Random.Range(0, 10);
        _instance.SendRoll(roller, targets, indices, wanted);
        SlotMachine.Roll(roller, targets, indices, wanted);
    }
    private void SendRoll(Player roller, byte[] itemIndices, byte[] skinIndices, byte wanted) { if (!IsServerInitialized) SlotMachine.Roll(roller, itemIndices, skinIndices, wanted); }
}

public class MachineSlot : MonoBehaviour
{
    private MeshFilter _filter;
    private Renderer _renderer;
    public void SetIndex(byte itemIndex, byte skinIndex)
    {
        var item = itemIndex == 255 ? null : GameInfo.IDToItem(itemIndex);
        if (_filter) _filter.sharedMesh = item ? item.Mesh : itemIndex == 255 && BoatManager.Boat ? BoatManager.Boat.GetComponentInChildren<MeshFilter>()?.sharedMesh : null;
        if (_renderer) _renderer.enabled = _filter && _filter.sharedMesh;
    }
}

public class LocalCasino : MonoBehaviour
{
    public static LocalCasino Instance { get; private set; }
    private Transform _rouletteTableHolder;
    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class GrillBox : MonoBehaviour
{
    private bool _isUnlocked;
    private float _cookSpeed = 0.05f;
    private ParticleSystem _grillParticles;
    private ParticleSystem _smokeParticles;
    public void OnUnlockedGrill() { _isUnlocked = true; if (_grillParticles) _grillParticles.Play(); if (_smokeParticles) _smokeParticles.Play(); }
    private void OnTriggerStay(Collider other)
    {
        if (!_isUnlocked || !Server.Instance || !Server.Instance.IsServerInitialized) return;
        var item = ItemManager.Get(other);
        if (item && item.Creature && !item.SyncedHolder && !item.IsDestroying) item.SetCookness(Mathf.Min(2f, item.Cookness + Time.fixedDeltaTime * _cookSpeed));
    }
}
