// Stand-in for the game's creatures, fish, birds and the fishing catch tables (Assembly-CSharp).
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public enum BossType { None, NotBoss, Normal, Heavy, MiniBoss, Boss, MegaBoss, Encounter, FishingQuest }

public class Creature : Item
{
    public int _maxHp = 100;
    public int _hpToRestore = 10;
    public bool _ignoreDeathByWater;
    public bool _excludeFromJournal;
    public bool _skipRandomizedWeight;
    public Mesh _dripMesh;
    public BossType _bossType;
    public float _bossHpMultiplier = 1f;
    public float _bossTimeInSeconds = 600f;
    public float _jumpForce = 1f;
    public int _onHitDamage;
    public GameObject _enableOnShiny, _disableOnShiny;
    public readonly SyncVar<bool> _isShiny = new SyncVar<bool>();
    public readonly SyncVar<int> _hp = new SyncVar<int>();
    public readonly SyncVar<bool> _isDrip = new SyncVar<bool>();
    public virtual int MaxHp => _maxHp;
    public int Hp => _hp.Value;
    public bool IsDead => _hp.Value <= 0;
    public bool IsDrip => _isDrip.Value;
    public int HpToRestore => _hpToRestore;
    public bool ExcludeFromJournal => _excludeFromJournal;
    public BossType BossType => _bossType;
    public BaitInfo BaitForCreature { get; private set; }
    public Vector3 FakeWorldVelocity { get; protected set; }
    public Player Target { get; protected set; }
    public bool HasTarget => Target;

    protected override void Awake() { base.Awake(); _hp.OnChange += OnHealthChange; _isShiny.OnChange += (prev, next, asServer) => ApplyShiny(next); ApplyShiny(false); }
    private void ApplyShiny(bool shiny) { if (_enableOnShiny) _enableOnShiny.SetActive(shiny); if (_disableOnShiny) _disableOnShiny.SetActive(!shiny); }
    public override void OnStartServer() { _hp.Value = MaxHp; }
    public void ServerTakeDamage(int damage) { if (_hp.Value > 0) _hp.Value = Mathf.Max(0, _hp.Value - damage); }
    public override void LoadFromSave(SavedItem savedItem) { base.LoadFromSave(savedItem); }
    protected virtual void OnHealthChange(int prev, int next, bool asServer)
    {
        if (next > 0 || prev <= 0) return;
        if (Rig) Rig.useGravity = true;
        if (asServer) SaveManager.GetSavedCreature(this).BeenKilled = true;
    }
}

public class Fish : Creature
{
    public List<HingeJoint> _joints = new List<HingeJoint>();
    public float _minTime = 0.5f, _maxTime = 1.5f, _motorTime = 0.3f, _rotForce = 1000f;
    protected float _nextMove;
    protected override void Awake() { base.Awake(); InitializeMovement(); }
    public virtual void InitializeMovement() => _nextMove = Time.time + Random.Range(_minTime, _maxTime);
    public virtual void UpdateMovement()
    {
        if (IsDead || SyncedHolder || Time.time < _nextMove || !Rig) return;
        _nextMove = Time.time + Random.Range(_minTime, _maxTime);
        Rig.AddTorque(Random.insideUnitSphere * _rotForce * _motorTime);
        FakeWorldVelocity = Rig.linearVelocity;
    }
    private void FixedUpdate() { if (IsServerInitialized) UpdateMovement(); }
}

public class AttackingFish : Fish
{
    public float _timeBetweenDamage = 1f, _towardsPlayerForce = 10f, _airTowardsPlayerForce = 2f, _keepOldVelOnAttackPercent = 0.5f, _setNewTargetDelay = 2f, _underwaterAttackForceMulti = 1f;
    public bool _attackInAir = true, _jumpOnWater = true;
    private float _nextDamage, _nextTarget;
    public override void OnStartServer() { base.OnStartServer(); InitializeMovement(); }
    public override void InitializeMovement() { base.InitializeMovement(); _nextTarget = Time.time; }
    public override void UpdateMovement()
    {
        if (IsDead || SyncedHolder) return;
        if (Time.time >= _nextTarget) { _nextTarget = Time.time + _setNewTargetDelay; Target = PlayerManager.GetClosestAlivePlayer(transform.position); }
        if (Target) AttackTarget(); else base.UpdateMovement();
    }
    public void AttackTarget()
    {
        if (!Target || !Rig) return;
        var towards = (Target.transform.position - transform.position).normalized;
        Rig.linearVelocity = Rig.linearVelocity * _keepOldVelOnAttackPercent + towards * _towardsPlayerForce * _underwaterAttackForceMulti;
        FakeWorldVelocity = Rig.linearVelocity;
        if ((Target.transform.position - transform.position).sqrMagnitude < 2.25f) DamageOnCollision(Target, transform.position);
    }
    public void DamageOnCollision(Player player, Vector3 pos)
    {
        if (!player || Time.time < _nextDamage || !IsServerInitialized) return;
        _nextDamage = Time.time + _timeBetweenDamage;
        if (player.Vitals) player.Vitals.TakeDamage(_onHitDamage, pos, (player.transform.position - pos).normalized, true);
    }
}

public class Fishable : ScriptableObject
{
    public Item _itemToSpawn;
    public Item ItemToSpawn => _itemToSpawn;
}

[System.Serializable]
public class ItemInfoWeight
{
    public Fishable fishable;
    public float _weight = 1f;
    public Fishable Fishable => fishable;
    public float Weight => _weight;
}

public class CreatureManager : NetworkBehaviour
{
    public static CreatureManager Instance { get; private set; }
    public readonly List<Item> Hooked = new List<Item>();
    public float _minBaitLevel = -0.4f;
    private void Awake() => Instance = this;
    public Fishable GetRandomItem(Vector3 position, List<ItemInfoWeight> weights)
    {
        float total = 0f;
        foreach (var w in weights) if (w != null && w.Fishable) total += w.Weight;
        float roll = Random.Range(0f, total);
        foreach (var w in weights)
        {
            if (w == null || !w.Fishable) continue;
            if ((roll -= w.Weight) <= 0f) return w.Fishable;
        }
        return null;
    }
    public void FindFishForBait(Bait bait)
    {
        if (!bait || !bait.Info || !bait.FishingRod || !bait.FishingRod.Holder || bait.ServerItemOnBait) return;
        if (bait.transform.position.y >= _minBaitLevel || bait.TimeUnderWater < bait.RandomizedCatchTime) return;
        var fishable = GetRandomItem(bait.transform.position, bait.Info.ItemWeights);
        bait.ResetTimeUnderWater();
        if (fishable && fishable.ItemToSpawn) HookItem(fishable.ItemToSpawn, bait);
    }
    private void HookItem(Item itemToSpawn, Bait bait)
    {
        var item = Instantiate(itemToSpawn.gameObject, bait.transform.position, Quaternion.identity).GetComponent<Item>();
        if (ServerManager != null && ServerManager.Started) ServerManager.Spawn(item.GetComponent<NetworkObject>());
        item.ServerSetAttachedRod(bait.FishingRod);
        bait.AddItemOnBait(item, true);
        Hooked.Add(item);
        if (bait.FishingRod.Holder && bait.FishingRod.Holder.Inventory) bait.FishingRod.Holder.Inventory.ServerOnBaitUsed();
    }
}

public class Bird : Creature
{
    public Item CaughtItem { get; private set; }
    public Item AttackingItem { get; private set; }
    public byte AnimState { get; private set; }
    public float Speed { get; private set; } = 5f;
    public Vector3 ServerPos => transform.position;
    protected override void Awake() { base.Awake(); BirdManager.Birds.Add(this); }
    public void SetAnimState(byte state) => AnimState = state;
    public void SetSpeed(float speed) => Speed = speed;
    public void SetAttackingFood(Item item) => AttackingItem = item;
    public void SetCaughtFood() { if (!AttackingItem) return; CaughtItem = AttackingItem; CaughtItem.BirdHolder = this; AttackingItem = null; }
    public void RemoveFood() { if (CaughtItem) CaughtItem.BirdHolder = null; CaughtItem = null; AttackingItem = null; }
}

public class BirdManager : NetworkBehaviour
{
    public static BirdManager Instance { get; private set; }
    public static readonly List<Bird> Birds = new List<Bird>();
    private void Awake() => Instance = this;
    public void SimulateBird(Bird bird)
    {
        if (!bird || bird.IsDead) return;
        if (!bird.AttackingItem && !bird.CaughtItem) bird.SetAttackingFood(ItemManager.AvailableItemForBird(bird));
        var target = bird.CaughtItem ? bird.transform.position + Vector3.up : bird.AttackingItem ? bird.AttackingItem.transform.position : bird.transform.position;
        bird.transform.position = Vector3.MoveTowards(bird.transform.position, target, bird.Speed * Time.fixedDeltaTime);
        if (bird.AttackingItem && (bird.transform.position - target).sqrMagnitude < 0.01f) bird.SetCaughtFood();
        if (bird.CaughtItem) bird.CaughtItem.transform.position = bird.transform.position;
    }
    private void FixedUpdate()
    {
        Birds.RemoveAll(b => !b);
        if (IsServerInitialized) foreach (var bird in Birds.ToArray()) SimulateBird(bird);
    }
}
