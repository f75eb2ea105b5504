// Stand-in for the game's shops and money (Assembly-CSharp): purchasable displays, currencies and the money manager.
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.Localization;

public enum Currency { Money, Platinum, StashBucks, Vouchers, Local }

public class MoneyManager : NetworkBehaviour
{
    public SyncVar<int> _money = new SyncVar<int>(0);
    private readonly Dictionary<Currency, int> _otherMoney = new Dictionary<Currency, int>();
    public static MoneyManager Instance { get; private set; }
    public static int GetMoney(Currency currency = Currency.Money) => !Instance ? 0 : currency == Currency.Money ? Instance._money.Value : Instance._otherMoney.TryGetValue(currency, out var m) ? m : 0;
    public static void SetMoney(int amount, Currency currency = Currency.Money)
    {
        if (!Instance) return;
        if (currency == Currency.Money) Instance._money.Value = amount; else Instance._otherMoney[currency] = amount;
    }
    public static bool CanAfford(int cost, Currency currency = Currency.Money) => GetMoney(currency) >= cost;
    public static void AddMoney(int amount, Player player, Currency currency = Currency.Money) => SetMoney(GetMoney(currency) + amount, currency);
    public static void RemoveMoney(int amount, Player player, Currency currency = Currency.Money) => SetMoney(GetMoney(currency) - amount, currency);
    private void Awake() => Instance = this;
}

public class Purchasable : Interactable
{
    protected int _customCost;
    protected bool _isFree;
    protected bool _customCanBuy;
    protected string _hoverString = "";
    public string HoverText { get; protected set; } = "";
    public virtual int Cost => _isFree ? 0 : _customCost;
    public virtual Currency Currency => Currency.Money;
    protected virtual char CostPrefix => '$';
    public override void Hover()
    {
        base.Hover();
        HoverText = Cost > 0 ? _hoverString + "\n" + CostPrefix + Cost.ToString("N0") : _hoverString;
        PlayerUI.SetLookAtText(HoverText, TextTarget);
    }
    public override void UnHover() { base.UnHover(); PlayerUI.HideLookAtText(HoverText); HoverText = ""; }
    public override void Interact(Player player)
    {
        if (!player || player != Player.LocalPlayer || !Server.Instance) return;
        if (!_customCanBuy && !MoneyManager.CanAfford(Cost, Currency)) { CantBuyEffects(); return; }
        Buy(player);
    }
    protected virtual void Buy(Player player) { }
    protected void CantBuyEffects() { AudioManager.PlayClipAt("CantBuy", transform.position, true, AudioDistance.Close, 1f, 0f); }
    protected static Weapon HeldWeapon(Player player) => player.Holding ? player.Holding.HeldItem as Weapon : null;
}

public class ItemPurchasable : Purchasable
{
    protected Item _itemToPurchase;
    private char _costPrefix = '$';
    public override bool InteractableWhenHoldingItem => true;
    public override Currency Currency => _itemToPurchase ? _itemToPurchase.Currency : Currency.Money;
    protected override char CostPrefix => _costPrefix;
    public override void Hover()
    {
        if (_itemToPurchase)
        {
            _hoverString = _itemToPurchase.GetName();
            if (!_isFree && _itemToPurchase.Cost > 0) _customCost = _itemToPurchase.Cost;
        }
        base.Hover();
    }
    protected override void Buy(Player player)
    {
        if (_itemToPurchase) Server.Instance.BuyItem(_itemToPurchase.ID, player, player.Holding ? player.Holding.HeldItem : null, transform.position, transform.rotation, _isFree);
    }
}

public class BaitPurchasable : Purchasable
{
    protected BaitInfo _bait;
    public override bool InteractableWhenHoldingItem => true;
    public override int Cost => _isFree ? 0 : _customCost > 0 ? _customCost : _bait ? _bait.Cost : 0;
    public override void Hover() { if (_bait) _hoverString = _bait.NameLocalized.GetLocalizedString() is { Length: > 0 } n ? n : _bait.Name; base.Hover(); }
    protected override void Buy(Player player) { if (_bait) Server.Instance.BuyBait(player, (byte)GameInfo.GetIndexOfBait(_bait), Cost); }
}

public class BulletPurchasable : Purchasable
{
    protected byte _maxBulletUpgrade = 255;
    public override bool InteractableWhenHoldingItem => true;
    public override int Cost
    {
        get
        {
            var weapon = Player.LocalPlayer ? HeldWeapon(Player.LocalPlayer) : null;
            var next = weapon && weapon.Attachments ? weapon.Attachments.GetNextBulletUpgrade(_maxBulletUpgrade) : null;
            return _isFree || next == null ? 0 : next.Cost;
        }
    }
    public override void Hover() { _hoverString = "Bullet upgrade"; base.Hover(); }
    protected override void Buy(Player player)
    {
        var weapon = HeldWeapon(player);
        if (weapon && weapon.Attachments && weapon.Attachments.AmmoType < _maxBulletUpgrade) Server.Instance.BuyBulletUpgrade(weapon);
    }
}

public class SharpnessPurchasable : Purchasable
{
    protected byte _maxSharpnessUpgrade = 255;
    public override bool InteractableWhenHoldingItem => true;
    public override void Hover() { _hoverString = "Sharpness upgrade"; base.Hover(); }
    protected override void Buy(Player player)
    {
        var melee = player.Holding ? player.Holding.HeldItem as Melee : null;
        if (!melee || !Server.Instance.IsServerInitialized || melee.SharpnessIndex >= _maxSharpnessUpgrade || melee.SharpnessIndex + 1 >= melee._sharpnessUpgrades.Length) return;
        int cost = melee._sharpnessUpgrades[melee.SharpnessIndex + 1].Cost;
        if (!MoneyManager.CanAfford(cost)) { CantBuyEffects(); return; }
        MoneyManager.RemoveMoney(cost, player);
        melee._sharpnessIndex.Value++;
    }
}

public class AttachmentPurchasable : Purchasable
{
    protected AttachmentInfo _info;
    public override bool InteractableWhenHoldingItem => true;
    public override int Cost
    {
        get
        {
            var weapon = Player.LocalPlayer ? HeldWeapon(Player.LocalPlayer) : null;
            return _isFree || !_info ? 0 : weapon && weapon.Attachments ? weapon.Attachments.GetAttachmentCost(_info) : _info.Cost;
        }
    }
    public override void Hover() { if (_info) _hoverString = _info.NameLocalized; base.Hover(); }
    protected override void Buy(Player player)
    {
        var weapon = HeldWeapon(player);
        if (weapon && _info) Server.Instance.BuyAttachment(weapon, (byte)GameInfo.GetIndexOfAttachment(_info));
    }
}

public class MotorPurchasable : Purchasable
{
    protected byte _motorIndex;
    protected LocalizedString _motorNameLocalized;
    public override bool InteractableWhenHoldingItem => true;
    public override void Hover() { _hoverString = _motorNameLocalized != null ? _motorNameLocalized.GetLocalizedString() : "Motor"; base.Hover(); }
    protected override void Buy(Player player) => Server.Instance.BuyBoatMotor(player, _motorIndex, Cost);
}
