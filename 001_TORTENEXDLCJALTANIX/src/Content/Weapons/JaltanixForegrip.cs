/*
 * Tracks and shows a vertical foregrip attachment on weapons. JaltanixGripState sits on each
 * weapon object and holds its owned and equipped flags. It stays in the shared
 * JaltanixVerticalForegrip.Live set while enabled, and Present turns its flags into a shown or
 * hidden model plus a hand-pose refresh. JaltanixForegripPurchasable is the shop interaction:
 * hovering over it with a weapon that owns the grip shows a remove-and-discard prompt, and
 * interacting sends a purchase request for a compatible held weapon. The two serializable classes
 * are plain data records.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using Newtonsoft.Json;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

[System.Serializable]
public sealed class JaltanixAttachmentOwnership
{
    public int Version=1;
    public bool VerticalForegrip;
}

[System.Serializable]
public sealed class JaltanixGripSave
{
    public ulong Player;
    public int Slot;
    public int Item;
    public bool Equipped;
    public int WorldIndex=-1;
}

/// <summary>
/// Lives in JaltanixVerticalForegrip.Live only while enabled, so disabled weapons drop out of that set.
/// </summary>
internal sealed class JaltanixGripState:MonoBehaviour
{
    internal Weapon Weapon;
    internal bool Owned,Equipped;
    internal Transform Model;
    void OnEnable()
    {
        Weapon=GetComponent<Weapon>();
        JaltanixVerticalForegrip.Live.Add(this);
    }
    void OnDisable()=>JaltanixVerticalForegrip.Live.Remove(this);
    internal void Present()
    {
        if(!Weapon)Weapon=GetComponent<Weapon>();
        // Mount runs only when the grip is equipped and no model exists yet, so unequipping later
        // hides the model rather than destroying it.
        if(Equipped&&!Model)Model=JaltanixVerticalForegrip.Mount(Weapon);
        if(Model)Model.gameObject.SetActive(Equipped);
        var hand=GetComponent<JaltanixForegripHandPose>();
        if(hand)hand.Refresh();
    }
}

internal sealed class JaltanixForegripPurchasable:AttachmentPurchasable
{
    string gripHover;
    public override void Hover()
    {
        base.Hover();
        var weapon=Player.LocalPlayer?Player.LocalPlayer.Holding.HeldItem as Weapon:null;
        var state=weapon?weapon.GetComponent<JaltanixGripState>():null;
        // With no held weapon, or a weapon that does not own the grip, only the base hover text is
        // shown.
        if(state==null||!state.Owned)return;
        gripHover=FrostboundQuests.Text(
            "Вертикальная рукоятка\nУстановлена • снять и списать\nПовторная установка требует покупки",
            "Vertical Foregrip\nInstalled • remove and discard\nReinstallation requires purchase")
            +" "+SpriteManager.GetPickUpInput();
        PlayerUI.UpdateLookAtText(gripHover);
        PlayerUI.SetLookAtColor(Color.white);
    }
    public override void Interact(Player player)
    {
        var weapon=player.Holding.HeldItem as Weapon;
        if(weapon&&JaltanixVerticalForegrip.Compatible(weapon))Server.Instance.BuyAttachment(weapon,GameInfo.GetIndexOfAttachment(JaltanixVerticalForegrip.Info));
    }
    public override void UnHover()
    {
        // Only the text this hover set is hidden, and only if one was set.
        if(!string.IsNullOrEmpty(gripHover))PlayerUI.HideLookAtText(gripHover);
        gripHover=null;
        base.UnHover();
    }
}
