/*
 * Sets up and drives the AK's recoil. Configure writes one fixed base profile into every barrel
 * attachment, then adds this component and a JaltanixAKTuning that captures that profile. For each
 * accepted shot by a local player, AcceptedShot scales the base kicks by the current muzzle and
 * any vertical foregrip, adds a burst heat value that climbs with each shot, and sends the kicks
 * to the camera, the tool movement and the recoil rig. Update lets the heat decay once firing
 * pauses.
 */
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
public sealed class JaltanixAKRecoil : MonoBehaviour
{
    private static readonly Vector2 BaseScreen = new(3.4f, 6.6f);
    private static readonly Vector2 BaseModelRot = new(2.5f, 7.5f);
    private static readonly Vector3 BaseModelPos = new(0.004f, 0.007f, 0.028f);
    private Weapon _weapon;
    /// <summary>
    /// Heat rises 0.23 per shot up to 3, so it reaches the cap on the fourteenth quick shot: 13 ×
    /// 0.23 = 2.99.
    /// </summary>
    private const float BaseBurstLimit = 3f;
    private const float BaseBurstStep = 0.23f;
    private float _heat;
    private float _lastShot = -100f;
    /// <summary>
    /// Heat scaled by the current muzzle's vertical scale; the weapon is looked up on first use.
    /// </summary>
    public float BurstClimb { get {
            if (!_weapon) _weapon = GetComponent<Weapon>();
            return _heat * JaltanixAKAttachments.Scale(JaltanixAKAttachments.Current(_weapon));
        } }
    internal static void Configure(Weapon weapon)
    {
        // Native 1.2 adds caliber/speed/shake layers after this base and applies
        // them on every shot. Keeping the profile static avoids compounding.
        List<BarrelAttachment> barrels = WeaponPack.Read<List<BarrelAttachment>>(weapon.Attachments, "_barrelAttachments");
        for (int i = 0; i < barrels.Count; i++)
        {
            WeaponPack.Write(barrels[i], "_screenRecoilAmount", BaseScreen);
            WeaponPack.Write(barrels[i], "_modelRecoilRot", BaseModelRot);
            WeaponPack.Write(barrels[i], "_modelRecoilPos", BaseModelPos);
            WeaponPack.Write(barrels[i], "_recoilSpringRot", 45f);
            WeaponPack.Write(barrels[i], "_recoilDamperRot", 12f);
            WeaponPack.Write(barrels[i], "_recoilSpringPos", 10000f);
            WeaponPack.Write(barrels[i], "_recoilDamperPos", 0f);
            WeaponPack.Write(barrels[i], "_weaponRecoilMulti", 1f);
            WeaponPack.Write(barrels[i], "_adsRecoilPosMulti", .75f);
            WeaponPack.Write(barrels[i], "_adsRecoilRotMulti", 1f);
            WeaponPack.Write(barrels[i], "_adsRecoilSpringMulti", 2f);
        }
        // AddComponent can run the tuning's Awake before Capture is called here; _captured makes
        // whichever call comes second do nothing.
        weapon.gameObject.AddComponent<JaltanixAKRecoil>();
        weapon.gameObject.AddComponent<JaltanixAKTuning>().Capture(weapon);
    }
    public void AcceptedShot()
    {
        if (!_weapon) _weapon = GetComponent<Weapon>();
        // Shots with no holder, or with a holder owned by a remote client, change neither heat nor
        // kick.
        if (!_weapon.Holder || !_weapon.Holder.Owner.IsLocalClient) return;
        AKMuzzle muzzle = JaltanixAKAttachments.Current(_weapon);
        // Caps on the muzzle factors: 0.30 with a suppressor, 1 with the stock muzzle, 0.45
        // otherwise.
        float limit = muzzle == AKMuzzle.Suppressor ? .30f : muzzle == AKMuzzle.Stock ? 1f : .45f;
        float scale = Mathf.Clamp(JaltanixAKAttachments.Scale(muzzle), 0f, limit);
        float lateral = Mathf.Clamp(JaltanixAKAttachments.Horizontal(muzzle), 0f, limit);
        if (JaltanixVerticalForegrip.Equipped(_weapon)) { scale *= JaltanixVerticalForegrip.Vertical; lateral *= JaltanixVerticalForegrip.Horizontal; }
        _heat = Mathf.Min(BaseBurstLimit, _heat + BaseBurstStep);
        _lastShot = Time.time;
        float sign = Random.Range(-1f, 1f);
        // sign is uniform in [-1, 1], so horizontal kick spans -3.1 to 3.7 times lateral, biased
        // right. The first shot's vertical kick is (6.6 + 0.23) × scale; with scale 0.45 that is
        // about 3.07.
        Vector2 screen = new((sign * BaseScreen.x + .3f) * lateral,
            (BaseScreen.y + _heat) * scale);
        _weapon.Holder.Camera.Recoil(screen);
        _weapon.Holder.ToolMovement.Recoil(new Vector2(
            (sign * BaseScreen.x + .15f * Mathf.Sin(_heat * 3f)) * lateral,
            (BaseScreen.y + _heat) * scale));
        PlayerToolMovement movement = _weapon.Holder.ToolMovement;
        movement.AddRotToRecoilRig(new Vector3(-BaseModelRot.y * scale,
            sign * BaseModelRot.x * lateral, -sign * BaseModelRot.x * lateral));
        // At full aim the rig's position kick is cut to 75%.
        float adsDamping = 1f - .25f * Mathf.Clamp01(WeaponPack.Read<float>(_weapon, "_aimPercent"));
        movement.AddPosToRecoilRig(new Vector3(sign * BaseModelPos.x * lateral,
            BaseModelPos.y * scale, -BaseModelPos.z * scale) * adsDamping);
    }
    private void Update()
    {
        // After a 0.16 s pause heat falls 1.8 per second, so a full 3 clears in about 1.7 s.
        if (Time.time - _lastShot > .16f)
            _heat = Mathf.MoveTowards(_heat, 0f, Time.deltaTime * 1.8f);
    }
    private void OnDisable() { _heat = 0f; _lastShot = -100f; }
}
