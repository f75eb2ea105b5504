/*
 * Sells the AK and sets its final recoil and attachment prices. BindIsland7Display points an
 * existing purchase display in the Island 07 scene at the registered AK item, at a fixed price.
 * JaltanixAKTuning stores the base recoil and spread profile once, then ApplyFinal rewrites the
 * selected barrel attachment and the weapon's spread from those stored values, scaled by the
 * current muzzle. AttachmentPrice gives prices for weapon IDs 240 to 242.
 */
using System;
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
public static class JaltanixAKShop
{
    public const byte ItemId = 242;
    public static int Price => 3_500_000;
    // This is the provider's authored purchase panel. Binding it retains the
    // native weapon-locker flow: price, fund checks, purchase transaction, and
    // shelf replenishment. Do not replace it with a floating rifle or a crate.
    public static void BindIsland7Display(ItemPurchasable display)
    {
        // The display must exist, belong to the exact scene name compared ordinally, and the AK
        // must already be registered as a spawnable item; each failure throws before anything is
        // written.
        if (!display) throw new ArgumentNullException(nameof(display));
        if (!string.Equals(display.gameObject.scene.name, "JALTANIX_Island_07", StringComparison.Ordinal))
            throw new InvalidOperationException("AK purchase display requires the real JALTANIX_Island_07 scene.");
        Item profile = GameInfo.GetSpawnable(ItemId);
        if (!profile) throw new InvalidOperationException("JALTANIX AK registration has not completed.");
        // The display's item is set, its free flag cleared, and its custom cost set to Price,
        // 3,500,000.
        WeaponPack.Write(display, "_itemToPurchase", profile);
        WeaponPack.Write(display, "_isFree", false);
        WeaponPack.Write(display, "_customCost", Price);
    }
}
/// <summary>
/// Keeps the AK's base recoil and spread so muzzle changes rescale from the same base instead of
/// from values already scaled.
/// </summary>
internal sealed class JaltanixAKTuning : MonoBehaviour
{
    private Weapon _weapon;
    private Vector2 _screen;
    private Vector3 _modelPos;
    private Vector2 _modelRot;
    private float _weaponMulti;
    private float _springPos;
    private float _damperPos;
    private float _springRot;
    private float _damperRot;
    private float _spread;
    private bool _captured;
    /// <summary>
    /// Capture from Awake covers the component being added to a weapon without the explicit call.
    /// </summary>
    private void Awake() => Capture(GetComponent<Weapon>());
    internal void Capture(Weapon weapon)
    {
        // Runs once, and only for the AK; other weapons leave the component inert.
        if (_captured || !weapon || weapon.ID != JaltanixAKShop.ItemId) return;
        _weapon = weapon;
        WeaponPack.Read<List<BarrelAttachment>>(weapon.Attachments, "_barrelAttachments");
        _screen = new(3.4f, 6.6f);
        _modelPos = new(.004f, .007f, .028f);
        _modelRot = new(2.5f, 7.5f);
        _weaponMulti = 1f; _springPos = 10000f; _damperPos = 0f; _springRot = 45f;
        _damperRot = 12f; _spread = 1.1f;
        _captured = true;
        ApplyFinal();
    }
    internal void ApplyFinal()
    {
        if (!_captured || !_weapon || _weapon.ID != JaltanixAKShop.ItemId) return;
        AKMuzzle muzzle = JaltanixAKAttachments.Current(_weapon);
        // Vertical recoil and spread factors are capped at 1, so a muzzle can lower them but never
        // raise them; the lateral factor is not capped.
        float amount = Mathf.Min(1f, JaltanixAKAttachments.Scale(muzzle));
        // Only the barrel attachment at the currently selected index is rewritten.
        BarrelAttachment barrel = WeaponPack.Read<List<BarrelAttachment>>(
            _weapon.Attachments, "_barrelAttachments")[(int)_weapon.Attachments.BarrelAttachment];
        float lateral = JaltanixAKAttachments.Horizontal(muzzle);
        WeaponPack.Write(barrel, "_screenRecoilAmount", new Vector2(
            _screen.x * lateral, _screen.y * amount));
        WeaponPack.Write(barrel, "_modelRecoilPos", new Vector3(
            _modelPos.x * lateral, _modelPos.y * amount, _modelPos.z * amount));
        WeaponPack.Write(barrel, "_modelRecoilRot", new Vector2(
            _modelRot.x * lateral, _modelRot.y * amount));
        WeaponPack.Write(barrel, "_weaponRecoilMulti", _weaponMulti);
        WeaponPack.Write(barrel, "_recoilSpringPos", _springPos);
        WeaponPack.Write(barrel, "_recoilDamperPos", _damperPos);
        WeaponPack.Write(barrel, "_recoilSpringRot", _springRot);
        WeaponPack.Write(barrel, "_recoilDamperRot", _damperRot);
        // With a muzzle spread factor of 0.8 the weapon spread becomes 1.1 × 0.8 = 0.88.
        WeaponPack.Write(_weapon, "_spread", _spread * Mathf.Min(1f, JaltanixAKAttachments.Spread(muzzle)));
    }
    internal static int AttachmentPrice(byte weaponId, Attachments attachments, AttachmentInfo info)
    {
        // Returns -1, meaning no price, for weapons outside 240–242 or a missing info.
        if (weaponId < 240 || weaponId > 242 || !info) return -1;
        // Each price has three tiers: weapon 241, weapon 240, and any other ID that passes the
        // check above, which here is only 242.
        int sight = weaponId == 241 ? 200000 : weaponId == 240 ? 150000 : 700000;
        int scope = weaponId == 241 ? 300000 : weaponId == 240 ? 225000 : 950000;
        // Specific attachments are matched first; only then does the name decide, and a name
        // containing "Scope" takes the scope price even if it also contains "Sight".
        if (info == JaltanixHolographic.Info) return JaltanixHolographic.Price(sight);
        if (info == Resources.Load<AttachmentInfo>("attachments/Compensator"))
            return weaponId == 241 ? 325000 : weaponId == 240 ? 250000 : 900000;
        if (info == Resources.Load<AttachmentInfo>("attachments/Suppressor"))
            return weaponId == 241 ? 450000 : weaponId == 240 ? 350000 : 1200000;
        if (info == WeaponPack.Read<AttachmentInfo>(attachments, "_extendedMagInfo"))
            return weaponId == 241 ? 500000 : weaponId == 240 ? 375000 : 1100000;
        string name = info.name;
        if (name.IndexOf("Scope", StringComparison.OrdinalIgnoreCase) >= 0) return scope;
        if (name.IndexOf("Sight", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("Red Dot", StringComparison.OrdinalIgnoreCase) >= 0) return sight;
        return -1;
    }
}
