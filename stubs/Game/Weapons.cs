// Stand-in for the game's weapons, attachments and projectiles (Assembly-CSharp).
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>
/// Weapon turns input into shots. PrimaryInput fires at once when the weapon is not reloading, has
/// ammo and its fire-rate timer has passed; otherwise it queues a shot, unless queueing is turned
/// off, and Update fires that shot later. Shoot spends ammo, applies recoil from the current barrel
/// and passes one or more spread directions to ProjectileManager. Attachments keeps the chosen
/// barrel, sight, laser, extended magazine and bullet tier in FishNet SyncVars, and the change
/// callbacks that InitAttachments hooks up switch which attachment models are active.
/// InitAttachments is called from Weapon.Awake. ProjectileManager raycasts each tracked projectile
/// over its next step every FixedUpdate and then moves it under gravity. A projectile is marked
/// done on a hit or once it is more than 1000 units from its spawn point, and done projectiles are
/// removed. A hit is reported through Server only for a locally fired projectile that has an owner.
/// </summary>
[System.Serializable] public class AudioSequence { public List<string> Clips = new List<string>(); public int Index; public string Next() => Clips.Count == 0 ? null : Clips[Index++ % Clips.Count]; }

[System.Serializable]
public class WeaponInfo
{
    public Weapon Weapon;
    public ProjectileType ProjectileType;
    public int ProjectileDamage;
    public float ProjectileForce;
    public float ProjectileGravity;
    public GameObject ShootVFX;
    public float BoatForceOverride;
}

public class ProjectileType : ScriptableObject
{
    public float WidthRadius = 0.05f;
}

public class Weapon : Tool
{
    public WeaponInfo _weaponInfo = new WeaponInfo();
    public Attachments _attachments;
    public int _projectileCountPerShot = 1;
    public float _timeBetweenShots = 0.1f;
    public float _spread;
    public float _projSpeed = 300f;
    public bool _fullAuto;
    public bool _noQueueingShots;
    public bool _noShootingDuringShootAnim;
    public bool _isReloading;
    public bool _queueReload;
    public bool _queuedShoot;
    public bool _holdingFireInput;
    public bool _holdingAdsInput;
    public bool _hasCoolDown;
    public float _aimPercent;
    public string _activeReloadAnimName = "Reload";
    public ParticleSystem _casingParticle;
    public AudioSequence _fireAudioSeq = new AudioSequence(), _fireLastAudioSeq = new AudioSequence(), _inspectAudioSeq = new AudioSequence(), _reloadAudioSeq = new AudioSequence(), _reloadLastAudioSeq = new AudioSequence();
    private float _nextShot;
    private Vector3 _modelRecoil;
    public int Ammo { get; private set; }
    public Attachments Attachments => _attachments;
    public WeaponInfo WeaponInfo => _weaponInfo;
    public bool IsAds => _holdingAdsInput && !_isReloading;
    public int ShotsFired { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        if (!_attachments) _attachments = GetComponentInChildren<Attachments>(true);
        if (_weaponInfo != null && !_weaponInfo.Weapon) _weaponInfo.Weapon = this;
        if (_attachments) { _attachments.InitAttachments(this); Ammo = _attachments.AmmoPerMag; }
    }
    public override void OnPickUp() => _nextShot = 0f;
    public override void LoadFromSave(SavedItem savedItem) { base.LoadFromSave(savedItem); if (_attachments) _attachments.LoadFromSave(savedItem); }
    public override void OnDrop() { _holdingFireInput = false; _holdingAdsInput = false; _isReloading = false; }
    public void PrimaryInput(InputAction.CallbackContext context) { _holdingFireInput = true; if (CanShoot()) Shoot(); else if (!_noQueueingShots) _queuedShoot = true; }
    public void PrimaryInputCancel(InputAction.CallbackContext context) { _holdingFireInput = false; _queuedShoot = false; }
    public void SecondaryInput(InputAction.CallbackContext context) => _holdingAdsInput = !context.canceled;
    public void ReloadInput(InputAction.CallbackContext context) => Reload(true);
    private bool CanShoot() => !_isReloading && Ammo > 0 && Time.time >= _nextShot;
    public void Reload(bool calledFromLocal)
    {
        if (!_attachments || _isReloading || Ammo >= _attachments.AmmoPerMag) return;
        _activeReloadAnimName = Ammo == 0 && _anim && _anim["ReloadLast"] != null ? "ReloadLast" : "Reload";
        _isReloading = true; _queueReload = false;
        if (!_anim || !_anim.Play(_activeReloadAnimName)) FinishReload();
    }
    private void FinishReload() { _isReloading = false; Ammo = _attachments.AmmoPerMag; }
    public void Shoot()
    {
        if (Ammo <= 0) { _queueReload = true; return; }
        Ammo--; ShotsFired++;
        _nextShot = Time.time + _timeBetweenShots;
        _queuedShoot = false;
        var holder = Holder;
        if (holder)
        {
            holder.Camera.Recoil(_attachments ? _attachments.ScreenRecoilAmount : Vector2.one);
            holder.ToolMovement.Recoil(_attachments ? _attachments.ModelRecoilRot : Vector2.one);
            var origin = holder.Camera ? holder.Camera.transform : transform;
            var directions = new Vector3[Mathf.Max(1, _projectileCountPerShot)];
            for (int i = 0; i < directions.Length; i++) directions[i] = (origin.forward + Random.insideUnitSphere * _spread * 0.01f).normalized;
            if (ProjectileManager.Instance)
            {
                if (directions.Length == 1) ProjectileManager.Instance.AddProjectile(holder, _weaponInfo, true, origin.position, directions[0], 0, (uint)ShotsFired, false, false);
                else ProjectileManager.Instance.AddProjectiles(holder, _weaponInfo, true, origin.position, directions, 0, (uint)ShotsFired, false, false);
            }
        }
        AddModelRecoil(1f);
        ShootEffects(true);
    }
    public void ShootEffects(bool fromLocal) { if (_casingParticle) _casingParticle.Play(); }
    public void AddModelRecoil(float multiplier) => _modelRecoil += (_attachments ? _attachments.ModelRecoilPos : Vector3.back * 0.01f) * multiplier;
    public void SetRecoilSprings() => _modelRecoil = Vector3.zero;
    private void Update()
    {
        if (_isReloading && (!_anim || !_anim.IsPlaying(_activeReloadAnimName))) FinishReload();
        if (_fullAuto && _holdingFireInput && CanShoot() || _queuedShoot && CanShoot()) Shoot();
        _aimPercent = Mathf.MoveTowards(_aimPercent, IsAds ? 1f : 0f, Time.deltaTime * 5f);
        _modelRecoil = Vector3.Lerp(_modelRecoil, Vector3.zero, Time.deltaTime * 10f);
    }
}

public class AttachmentInfo : ScriptableObject
{
    public string _name;
    public LocalizedString _nameLocalized = new LocalizedString();
    public LocalizedString _descriptionLocalized = new LocalizedString();
    public int _cost;
    public string Name => _name;
    public string NameLocalized => _nameLocalized != null && !_nameLocalized.IsEmpty ? _nameLocalized.GetLocalizedString() : _name ?? name;
    public int Cost => _cost;
}

[System.Serializable] public enum WeaponID : byte { None, Projectile, Melee, Explosion, EnemyFishHit, Fall, Drown }

[System.Serializable] public class BulletUpgrade { public int _damage; public int _cost; public int Damage => _damage; public int Cost => _cost; }

public class Attachment : MonoBehaviour
{
    public AttachmentInfo _info;
    public int _cost;
    public AttachmentInfo Info => _info;
    public int Cost => _cost > 0 ? _cost : _info ? _info.Cost : 0;
}

public class BarrelAttachment : Attachment
{
    public Transform FirePoint;
    public ParticleSystem FireParticle;
    public string _outsideFireSound, _insideFireSound;
    public int _fireSoundCount = 1;
    public float _fireSoundVolume = 1f;
    public Vector3 _modelRecoilPos = new Vector3(0f, 0.01f, 0.03f);
    public Vector2 _modelRecoilRot = new Vector2(1f, 3f), _screenRecoilAmount = new Vector2(1f, 3f);
    public float _recoilSpringPos = 100f, _recoilSpringRot = 40f, _recoilDamperPos = 10f, _recoilDamperRot = 10f;
    public float _weaponRecoilMulti = 1f, _adsRecoilPosMulti = 1f, _adsRecoilRotMulti = 1f, _adsRecoilSpringMulti = 1f;
    public Vector3 ModelRecoilPos => _modelRecoilPos;
    public Vector2 ModelRecoilRot => _modelRecoilRot;
    public Vector2 ScreenRecoilAmount => _screenRecoilAmount;
    public float RecoilSpringPos => _recoilSpringPos;
    public float RecoilSpringRot => _recoilSpringRot;
    public float RecoilDamperPos => _recoilDamperPos;
    public float RecoilDamperRot => _recoilDamperRot;
    public float WeaponRecoilMulti => _weaponRecoilMulti;
}

public class Sight : Attachment
{
    public Vector3 _adsPos;
    public Transform _sniperUiPos;
    public float _adsSpeedDamping = 0.25f;
    public GameObject[] _disableWhenSniperUi = new GameObject[0];
    public Vector3 AdsPos => _adsPos;
    public Transform SniperUiPos => _sniperUiPos;
    public GameObject[] DisableWhenSniperUi => _disableWhenSniperUi;
}

public class RedDotSight : Sight
{
    public Image _redDot;
    public RectTransform _redDotCanvas;
    public Vector2 RedDotPos { get; private set; }
    private void SetRedDotPos() { if (_redDotCanvas) RedDotPos = _redDotCanvas.anchoredPosition; }
    private void LateUpdate() => SetRedDotPos();
}

public class LaserSight : Attachment { }

public class Attachments : NetworkBehaviour
{
    public List<BarrelAttachment> _barrelAttachments = new List<BarrelAttachment>();
    public List<Sight> _sights = new List<Sight>();
    public LaserSight _laserSight;
    public BulletUpgrade[] _bulletUpgrades = { new BulletUpgrade() };
    public AttachmentInfo _extendedMagInfo;
    public Attachment _extendedMag;
    public Dictionary<AttachmentInfo, int> _attachmentCosts = new Dictionary<AttachmentInfo, int>();
    public int _extendedMagCost = 1000;
    public int _defaultAmmoPerMag = 10;
    public int _extendedAmmoPerMag = 20;
    public readonly SyncVar<byte> _syncedBarrel = new SyncVar<byte>();
    public readonly SyncVar<byte> _syncedSight = new SyncVar<byte>();
    public readonly SyncVar<bool> _syncedLaser = new SyncVar<bool>();
    public readonly SyncVar<bool> _syncedExtendedMag = new SyncVar<bool>();
    public readonly SyncVar<byte> _syncedAmmoType = new SyncVar<byte>();
    public Weapon Weapon { get; private set; }
    public byte BarrelAttachment => _syncedBarrel.Value;
    public Transform FirePoint => CurBarrel ? CurBarrel.FirePoint : transform;
    public ParticleSystem FireParticle => CurBarrel ? CurBarrel.FireParticle : null;
    public byte Sight => _syncedSight.Value;
    public bool LaserSight => _syncedLaser.Value;
    public bool ExtendedMag => _syncedExtendedMag.Value;
    public byte AmmoType => _syncedAmmoType.Value;
    public int AmmoPerMag => ExtendedMag ? _extendedAmmoPerMag : _defaultAmmoPerMag;
    public int Damage => _bulletUpgrades[Mathf.Min(AmmoType, _bulletUpgrades.Length - 1)].Damage;
    private BarrelAttachment CurBarrel => BarrelAttachment < _barrelAttachments.Count ? _barrelAttachments[BarrelAttachment] : null;
    public Vector3 ModelRecoilPos => CurBarrel ? CurBarrel.ModelRecoilPos : Vector3.zero;
    public Vector2 ModelRecoilRot => CurBarrel ? CurBarrel.ModelRecoilRot : Vector2.zero;
    public Vector2 ScreenRecoilAmount => CurBarrel ? CurBarrel.ScreenRecoilAmount : Vector2.zero;
    public float WeaponRecoilMulti => CurBarrel ? CurBarrel._weaponRecoilMulti : 1f;
    public float AdsRecoilPosMulti => CurBarrel ? CurBarrel._adsRecoilPosMulti : 1f;
    public float AdsRecoilRotMulti => CurBarrel ? CurBarrel._adsRecoilRotMulti : 1f;
    public float AdsRecoilSpringMulti => CurBarrel ? CurBarrel._adsRecoilSpringMulti : 1f;
    public float RecoilSpringPos => CurBarrel ? CurBarrel.RecoilSpringPos : 100f;
    public float RecoilDamperPos => CurBarrel ? CurBarrel.RecoilDamperPos : 10f;
    public float RecoilSpringRot => CurBarrel ? CurBarrel.RecoilSpringRot : 40f;
    public float RecoilDamperRot => CurBarrel ? CurBarrel.RecoilDamperRot : 10f;

    public void InitAttachments(Weapon weapon)
    {
        Weapon = weapon;
        _attachmentCosts.Clear();
        foreach (var part in GetComponentsInChildren<Attachment>(true)) if (part.Info) _attachmentCosts[part.Info] = part.Cost;
        _syncedBarrel.OnChange += OnBarrelChange;
        _syncedSight.OnChange += OnSightChange;
        _syncedExtendedMag.OnChange += OnMagChange;
        ToggleSightModels();
    }
    public bool HasAttachment(AttachmentInfo info) => info && (CurBarrel && CurBarrel.Info == info || Sight > 0 && Sight < _sights.Count && _sights[Sight].Info == info || LaserSight && _laserSight && _laserSight.Info == info || ExtendedMag && _extendedMagInfo == info);
    public bool CanAttach(AttachmentInfo info) => info && !HasAttachment(info) && (_barrelAttachments.Exists(b => b && b.Info == info) || _sights.Exists(s => s && s.Info == info) || _laserSight && _laserSight.Info == info || _extendedMagInfo == info);
    public int GetAttachmentCost(AttachmentInfo info) => !info ? 0 : info == _extendedMagInfo ? _extendedMagCost : _attachmentCosts.TryGetValue(info, out var cost) ? cost : info.Cost;
    public string GetAttachmentInfo() => "Barrel " + BarrelAttachment + ", sight " + Sight + (LaserSight ? ", laser" : "") + (ExtendedMag ? ", extended mag" : "");
    public void SetAttachment(AttachmentInfo info)
    {
        int barrel = _barrelAttachments.FindIndex(b => b && b.Info == info);
        int sight = _sights.FindIndex(s => s && s.Info == info);
        if (barrel >= 0) _syncedBarrel.Value = (byte)barrel;
        else if (sight > 0) _syncedSight.Value = (byte)sight;
        else if (_laserSight && _laserSight.Info == info) _syncedLaser.Value = true;
        else if (info && info == _extendedMagInfo) _syncedExtendedMag.Value = true;
    }
    public BulletUpgrade GetNextBulletUpgrade(byte maxUpgrade) => AmmoType < maxUpgrade && AmmoType + 1 < _bulletUpgrades.Length ? _bulletUpgrades[AmmoType + 1] : null;
    public void UpgradeBullets() { if (GetNextBulletUpgrade(byte.MaxValue) != null) _syncedAmmoType.Value++; }
    public void LoadFromSave(SavedItem savedItem) { if (savedItem != null && savedItem.AmmoType < _bulletUpgrades.Length) _syncedAmmoType.Value = savedItem.AmmoType; }
    public void OnBarrelChange(byte prev, byte next, bool asServer) { for (int i = 0; i < _barrelAttachments.Count; i++) if (_barrelAttachments[i]) _barrelAttachments[i].gameObject.SetActive(i == next); }
    public void OnSightChange(byte prev, byte next, bool asServer) => ToggleSightModels();
    public void OnMagChange(bool prev, bool next, bool asServer) { if (_extendedMag) _extendedMag.gameObject.SetActive(next); }
    public void ToggleSightModels() { for (int i = 0; i < _sights.Count; i++) if (_sights[i]) _sights[i].gameObject.SetActive(i == Sight); }
}

public class Projectile
{
    public Player Owner;
    public bool FromNpc;
    public Vector3 SpawnPos;
    public Vector3 Position;
    public Vector3 Velocity;
    public int Damage;
    public float Gravity;
    public uint Tick;
    public uint Id;
    public bool Local;
    public float CatchingUpToDo;
    public bool Done;
    public Projectile(Player owner, WeaponInfo info, bool local, Vector3 position, Vector3 direction, uint tick, uint id)
    {
        Owner = owner; Local = local; SpawnPos = Position = position; Tick = tick; Id = id;
        Velocity = direction * (info != null && info.ProjectileForce > 0f ? info.ProjectileForce : 300f);
        Damage = info != null ? info.ProjectileDamage : 0; Gravity = info != null ? info.ProjectileGravity : 0f;
    }
}

public class ProjectileManager : NetworkBehaviour
{
    public static ProjectileManager Instance { get; private set; }
    public readonly List<Projectile> Projectiles = new List<Projectile>();
    public readonly Dictionary<Projectile, ProjectileType> Types = new Dictionary<Projectile, ProjectileType>();
    public float _catchUpSpeed = 1f;
    private void Awake() => Instance = this;
    public void AddProjectile(Player player, WeaponInfo info, bool local, Vector3 position, Vector3 direction, uint tick, uint id, bool hit, bool ninth)
    {
        Track(new Projectile(player, info, local, position, direction, tick, id), info);
    }
    public void AddProjectiles(Player player, WeaponInfo info, bool local, Vector3 position, Vector3[] directions, uint tick, uint id, bool hit, bool ninth)
    {
        for (int i = 0; i < directions.Length; i++) Track(new Projectile(player, info, local, position, directions[i], tick, id + (uint)i), info);
    }
    private void Track(Projectile projectile, WeaponInfo info) { Projectiles.Add(projectile); Types[projectile] = info?.ProjectileType; }
    private float HitScan(Projectile projectile, ProjectileType type)
    {
        var step = projectile.Velocity * Time.fixedDeltaTime;
        if (Physics.Raycast(projectile.Position, step.normalized, out var hit, step.magnitude, GameInfo.ProjectileHitLayer, QueryTriggerInteraction.Ignore)) { Hit(projectile, type, hit); return hit.distance; }
        return -1f;
    }
    private void UpdateProjectileScan(Projectile projectile, ProjectileType type) => HitScan(projectile, type);
    private void Move(Projectile projectile)
    {
        projectile.Position += projectile.Velocity * Time.fixedDeltaTime;
        projectile.Velocity += Vector3.down * projectile.Gravity * Time.fixedDeltaTime;
        if ((projectile.Position - projectile.SpawnPos).sqrMagnitude > 1000000f) projectile.Done = true;
    }
    private void Hit(Projectile projectile, ProjectileType type, RaycastHit hit)
    {
        projectile.Done = true;
        if (projectile.Owner == null || !projectile.Local || !Server.Instance) return;
        var creature = hit.collider ? hit.collider.GetComponentInParent<Creature>() : null;
        var player = hit.collider ? hit.collider.GetComponentInParent<Player>() : null;
        if (creature) Server.Instance.HitCreature(creature, projectile.Owner, projectile.Damage, hit.point, projectile.Velocity.normalized);
        else if (player && player != projectile.Owner) Server.Instance.HitPlayer(player, projectile.Damage, projectile.Velocity.normalized, hit.point, 0, projectile.Owner);
    }
    private void FixedUpdate()
    {
        foreach (var projectile in Projectiles.ToArray())
        {
            if (!projectile.Done) UpdateProjectileScan(projectile, Types[projectile]);
            if (!projectile.Done) Move(projectile);
        }
        Projectiles.RemoveAll(p => p.Done);
    }
}
