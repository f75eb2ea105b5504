/*
 * Runs the Rustwater service counters and guards several of the game's own server purchase RPCs. A
 * client sends a ServiceRequest broadcast holding an action byte and a rising sequence number. The
 * server's Receive checks the player, the sequence, the distance to a bound counter and a rate
 * limit, and only then lets Transact sell the ammo HUD, sell inventory slots 8 and 9, or return a
 * bait hint. The result goes back as a ServiceState broadcast, which sets the client's HUD and
 * guide flags and prints chat. Start installs Harmony prefixes on the game's RPCs, and Begin/End
 * record the sending connection while each RPC reader runs. Tick registers networking once, asks
 * for the HUD state and draws the ammo readout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using FishNet;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using FishNet.Connection;
using UnityEngine;
using TMPro;
using System.Linq;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
namespace TORTENEX.DLC.JALTANIX.Progression;
internal static class RustwaterServices
{
    /// <summary>
    /// Charged by Transact action 30 and shown with thousands separators in its messages.
    /// </summary>
    internal const int AmmoHudPrice = 135000;
    /// <summary>
    /// Counter transforms keyed by action byte, filled by Add and RegisterCounter; Receive drops
    /// any counter action that has no entry here.
    /// </summary>
    private static readonly Dictionary<byte, Transform> Counters=new();
    /// <summary>
    /// Last accepted sequence per connection; the entry is removed when that connection stops.
    /// </summary>
    private static readonly Dictionary<NetworkConnection, uint> Sequences = new();
    /// <summary>
    /// Time of the last accepted counter request per SteamID, used for the 0.6 s throttle.
    /// </summary>
    private static readonly Dictionary<ulong, float> Requests = new();
    /// <summary>
    /// Tick resends the HUD query no sooner than 2 s apart until a reply arrives.
    /// </summary>
    private static float _nextHudRequest;
    private static NetworkManager? _net;
    private static Harmony? _patch;
    /// <summary>
    /// Connection whose RPC reader is running, set by Begin and cleared by End; null means the
    /// guards skip the owner check.
    /// </summary>
    private static NetworkConnection? _caller;
    /// <summary>
    /// Pre-incremented before each send, so the first request carries 1 and passes the server's
    /// "greater than previous" check.
    /// </summary>
    private static uint _sequence;
    private static TextMeshProUGUI? _hud;
    private static Transform? _island;
    /// <summary>
    /// _hudStateRequested turns true only when a HUD-state reply is applied, not when the query is
    /// sent.
    /// </summary>
    private static bool _localHudUnlocked, _hudStateRequested;
    /// <summary>
    /// Sends a chat-only state to that player's connection; HudState and GuideState stay unset, so
    /// the client keeps its flags.
    /// </summary>
    internal static void Feedback(Player p,string message){ if(_net&&p) _net.ServerManager.Broadcast(p.Owner,new ServiceState{Message=message},true); }
    /// <summary>
    /// Sends the full state with an empty message, so State prints nothing. On a host, it also sets
    /// the local flag directly.
    /// </summary>
    private static void SendHudState(Player p)
    {
        if(!_net || !p) return;
        bool unlocked=RustwaterProgression.GetPersonal(p)?.AmmoHudUnlocked==true;
        _net.ServerManager.Broadcast(p.Owner,new ServiceState
        {
            Message="",
            HasHudState=true, HudUnlocked=unlocked,
            HasGuideState=true, GuideVisible=RustwaterProgression.GuideShouldAppear()
        },true);
        if(p==Player.LocalPlayer) _localHudUnlocked=unlocked;
    }
    /// <summary>
    /// Client handler: each part is applied only when its Has flag is set.
    /// </summary>
    private static void State(ServiceState state,Channel _)
    {
        if(state.HasHudState){ _localHudUnlocked=state.HudUnlocked; _hudStateRequested=true; }
        if(state.HasGuideState) RustwaterProgression.SetGuideVisible(state.GuideVisible);
        if(!string.IsNullOrEmpty(state.Message)) ChatManager.ChatMessage(state.Message);
    }
    private static void Receive(NetworkConnection conn,ServiceRequest request,Channel _)
    {
        // Only a living, server-initialized player owned by the sending connection can use
        // services.
        var player=PlayerManager.AlivePlayers.FirstOrDefault(x=>x && x.Owner==conn && x.IsServerInitialized && x.Vitals.Health>0);
        // The sequence is recorded before the later checks, so a request rejected for distance or
        // rate still uses up its number.
        if(!player || (Sequences.TryGetValue(conn,out uint previous) && request.Sequence<=previous)) return; Sequences[conn]=request.Sequence;
        // Action 31 is the HUD-state query, answered before the counter and rate-limit checks.
        if(request.Action==31){SendHudState(player);return;}
        // Needs Bind to have run, a live counter for this action, and the player within 5 units of
        // it.
        if(!_island || !Counters.TryGetValue(request.Action,out Transform counter) || !counter || Vector3.Distance(player.Transform.position,counter.position)>5f) return;
        // Example: accepted at 10.0, a request at 10.4 is dropped (0.4 < 0.6) and one at 10.7
        // passes. Dropped requests don't move the timestamp.
        if(Requests.TryGetValue(player.SteamID,out float requested) && Time.time-requested<.6f) return;
        Requests[player.SteamID]=Time.time;
        string message=Transact(player,request.Action,counter); RustwaterProgression.Commit(); Feedback(player,message); Debug.Log("[JALTANIX services] "+request.Action+": "+message);
    }
    /// <summary>
    /// Action 30 sells the HUD, 20 and 21 sell slots 8 and 9, and any other action (such as the
    /// summon counter's 2) returns the bait hint.
    /// </summary>
    private static string Transact(Player p, byte a, Transform counter)
    {
        if(a==30)
        {
            var state=RustwaterProgression.GetPersonal(p); if(state==null) return Text("Сохранение недоступно.","Save unavailable.");
            if(state.AmmoHudUnlocked){SendHudState(p);return Text("Дисплей патронов уже установлен.","Ammo HUD already installed.");}
            if(!MoneyManager.Instance||MoneyManager.Instance._money.Value<AmmoHudPrice) return Text("Недостаточно денег — нужно $"+AmmoHudPrice.ToString("N0")+".","Not enough money — $"+AmmoHudPrice.ToString("N0")+" required.");
            // Money is removed, then the flag is saved and pushed to the client, so its HUD
            // appears without another query.
            MoneyManager.RemoveMoney(AmmoHudPrice,p);state.AmmoHudUnlocked=true;RustwaterProgression.Commit();SendHudState(p);
            return Text("Дисплей патронов установлен.","Ammo HUD installed.");
        }
        if(a==20||a==21)
        {
            // Action 20 targets slot 8 and action 21 targets slot 9.
            int pocket=a==20?8:9;var state=RustwaterProgression.GetPersonal(p); if(state==null) return Text("Сохранение недоступно.","Save unavailable.");
            // Capacity is starting slots plus extra slots. If the target is already reached, the
            // save flags are brought in line and nothing is charged.
            int capacity=Capacity(p); if(capacity>=pocket){if(pocket==8) state.Slot8Unlocked=true; else state.Slot9Unlocked=true;return Text("Этот слот уже открыт.","That slot is already unlocked.");}
            // Slots must be bought in order: slot 9 needs a capacity of exactly 8.
            if(capacity!=pocket-1) return Text("Сначала купи предыдущий слот.","Buy the previous slot first.");
            int expected=pocket==8?RustwaterEconomy.Pocket8:RustwaterEconomy.Pocket9;
            if(!MoneyManager.Instance||MoneyManager.Instance._money.Value<expected) return Text("Недостаточно денег — нужно $"+expected.ToString("N0")+".","Not enough money — $"+expected.ToString("N0")+" required.");
            try
            {
                // The extra-pocket index is relative to the starting slots, e.g. starting 7 and
                // pocket 9 gives 2. Capacity is re-checked before charging, so a failed unlock
                // costs nothing.
                byte unlock=(byte)(pocket-FaunaPack.Read<int>(p.Inventory,"_startingSlots"));p.Inventory.UnlockExtraPocket(unlock);
                if(Capacity(p)<pocket) return Text("Игра не смогла открыть новый слот.","The game could not unlock the new slot.");
                MoneyManager.RemoveMoney(expected,p);
                // Reaching slot 9 required slot 8, so both flags are set.
                state.Slot8Unlocked=true;if(pocket==9) state.Slot9Unlocked=true;RustwaterProgression.Commit();
                return Text("Открыт слот ","Unlocked slot ")+pocket;
            }
            catch(Exception e){Debug.LogError("[JALTANIX services] slot "+pocket+" unlock failed: "+e);return Text("Не удалось открыть слот — см. лог.","Slot unlock failed — see log.");}
        }
        return Text("Установите приманку на колоссальную креветку и забросьте удочку в воду.","Equip Colossal Shrimp Bait and cast into the water.");
    }
    /// <summary>
    /// Without a running client or local player, the flags reset and the guide hides, so the next
    /// session queries again and the HUD stays hidden.
    /// </summary>
    internal static void Tick()
    {
        Register();
        if(!_net || !_net.IsClientStarted || !Player.LocalPlayer)
        {
            _hudStateRequested=false;
            _localHudUnlocked=false;
            RustwaterProgression.SetGuideVisible(false);
        }
        else if(!_hudStateRequested && Time.unscaledTime>=_nextHudRequest)
        {
            _nextHudRequest=Time.unscaledTime+2f;
            _net.ClientManager.Broadcast(new ServiceRequest{Action=31,Sequence=++_sequence});
        }
        DrawHud();
    }
    private static bool IsJaltanixWeapon(Weapon w) =>
        w != null && w.GetComponent<TORTENEX.DLC.JALTANIX.Content.Weapons.JaltanixWeapon>() != null;
    internal static string Text(string ru,string en)=>JaltanixLocalization.Text(ru,en);
    /// <summary>
    /// Must run before the Patch helper, which uses _patch. Prefixes on the RpcLogic methods decide
    /// whether the original runs.
    /// </summary>
    internal static void Start()
    {
        _patch=new Harmony("jaltanix.rustwater.services");
        Patch(typeof(PlayerInventory),"ServerBoughtBait",nameof(BaitPack));Patch(typeof(Server),"RpcLogic___BuyBait___4169050770",nameof(BaitPrice));
        Patch(typeof(Server),"RpcLogic___BuyItem___4197152275",nameof(NativeWeaponGuard));
        Patch(typeof(Server),"RpcLogic___BuyBulletUpgrade___1996094309",nameof(NativeUpgradeGuard));
        RustwaterInternetRadio.Start(_patch);
        RustwaterWeaponProgression.Start(_patch);
        var readers=new[]{"RpcReader___BuyBait___4169050770","RpcReader___BuyItem___4197152275","RpcReader___BuyBulletUpgrade___1996094309"};
        // Harmony binds Begin's parameter by its name conn. The finalizer runs even when the
        // reader throws, so _caller is cleared.
        foreach(string n in readers) _patch.Patch(AccessTools.Method(typeof(Server),n),prefix:new HarmonyMethod(typeof(RustwaterServices),nameof(Begin)),finalizer:new HarmonyMethod(typeof(RustwaterServices),nameof(End)));
    }
    private static void Patch(Type t,string name,string pre)=>_patch!.Patch(AccessTools.Method(t,name),prefix:new HarmonyMethod(typeof(RustwaterServices),pre));
    private static void Begin(NetworkConnection conn){ _caller=conn; }
    private static void End(){ _caller=null; }
    /// <summary>
    /// Drops the sequence entry once a connection stops.
    /// </summary>
    private static void Connection(NetworkConnection conn,RemoteConnectionStateArgs args){ if(args.ConnectionState==RemoteConnectionState.Stopped) Sequences.Remove(conn); }
    private static int Capacity(Player player) => FaunaPack.Read<int>(player.Inventory,"_startingSlots")+player.Inventory.ExtraSlots;
    /// <summary>
    /// Prefix: returning false skips the original buy. Only item indices 240 and 241 are checked;
    /// every other item passes.
    /// </summary>
    private static bool NativeWeaponGuard(byte __0,Player __1,Vector3 __3,bool __5) =>
        __0!=240&&__0!=241||
        JaltanixPurchaseTransactions.ValidWeapon(__0,__1,__3,__5,_caller);
    /// <summary>
    /// Scans all active T in the scene. Distance is measured to the closest point of the interact
    /// collider, or to the transform if there is none.
    /// </summary>
    private static bool NearPurchase<T>(Vector3 position,float radius) where T:Purchasable
    {
        foreach(var purchase in UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude))
        {
            if(!purchase||!purchase.isActiveAndEnabled) continue;
            var collider=FaunaPack.Read<Collider>(purchase,"_interactCol");
            Vector3 point=collider?collider.ClosestPoint(position):purchase.transform.position;
            if(Vector3.Distance(position,point)<=radius) return true;
        }
        return false;
    }
    /// <summary>
    /// Allows an upgrade only for a weapon held by its synced holder, owned by the caller when one
    /// is known, within 7 units of a bullet counter.
    /// </summary>
    private static bool NativeUpgradeGuard(Weapon __0)
    {
        if(!__0) return false;
        var owner=__0.SyncedHolder;
        if(owner && owner.Holding.HeldItem==__0 && (_caller==null || owner.Owner==_caller)) return NearPurchase<BulletPurchasable>(owner.Transform.position,7f);
        return false;
    }
    /// <summary>
    /// Out-of-range bait indices and non-guarded baits go straight to the original.
    /// </summary>
    private static bool BaitPrice(Player __0,byte __1,ref int __2)
    {
        if(__1>=GameInfo.AllBaits.Count) return true;
        BaitInfo bait=GameInfo.AllBaits[__1];
        // Only "jaltanix." baits are guarded, except the "jaltanix.frostbound_" family, which is handled
        // like vanilla bait.
        if(!bait.name.StartsWith("jaltanix.") || bait.name.StartsWith("jaltanix.frostbound_",StringComparison.Ordinal)) return true;
        // Blocks the purchase when the player is missing, belongs to another connection, or is
        // more than 6 units from a bait counter.
        if(!__0||(_caller!=null&&__0.Owner!=_caller)||!NearPurchase<BaitPurchasable>(__0.Transform.position,6f)) return false;
        // Replaces the price argument with the bait's own Cost before the original runs.
        __2=bait.Cost;return true;
    }
    /// <summary>
    /// Prefix that pads _ownedBaits with zeros for jaltanix baits, e.g. count 3 and index 5 adds
    /// two entries to reach count 5.
    /// </summary>
    private static void BaitPack(PlayerInventory __instance,byte index)
    {
        if(index>=GameInfo.AllBaits.Count || !GameInfo.AllBaits[index].name.StartsWith("jaltanix.")) return;
        while(__instance._ownedBaits.Count<index) __instance._ownedBaits.Add(0);
    }
    /// <summary>
    /// Looks up named children, including inactive ones. The gun shop falls back to marlowe, and
    /// equipment goes on the floor hit found 2.5 units right and 2 forward of nell.
    /// </summary>
    internal static void Bind(Transform root,Transform island,Transform nell,Transform marlowe)
    {
        _island=island; Counters.Clear(); var all=island.GetComponentsInChildren<Transform>(true);
        var gun=all.FirstOrDefault(t=>t.name=="JALTANIX_GunShop_Spawn") ?? marlowe;
        if(RustwaterPlacement.Floor(island,nell.position+nell.right*2.5f+nell.forward*2f,out var floorHit)) JaltanixPlayerEquipment.BindRustwater(root,floorHit.point);
        RustwaterNativeShop.PrepareServices(root,gun);
        var facilities=root.gameObject.AddComponent<RustwaterVanillaFacilities>();facilities.Island=island;facilities.Nell=nell;facilities.Gun=gun;facilities.Plaza=all.FirstOrDefault(t=>t.name=="ServicePlaza_KeepClear");
        var shrimp=all.FirstOrDefault(t=>t.name=="JALTANIX_ColossalShrimp_SummonPoint");
        // The summon counter (action 2) sits 1 unit above the named point, or at a fixed offset
        // from the island if that point is missing.
        if(shrimp) Add(root,2,shrimp.position+Vector3.up,Text("Сигнал в глубину — вызвать Колоссальную креветку","Basin signal — summon Colossal Shrimp"));
        else Add(root,2,island.position+new Vector3(-36,2.1f,14),Text("Сигнал в глубину","Basin signal"));
    }
    /// <summary>
    /// The object stays inactive until its counter fields are written and it is registered, then it
    /// is activated. The cube's own collider is destroyed, so the BoxCollider is the interact
    /// collider.
    /// </summary>
    private static void Add(Transform root,byte action,Vector3 position,string label)
    {
        var go=new GameObject("JALTANIX Service "+action+" "+label);go.SetActive(false);go.transform.SetParent(root,false);go.transform.position=position;go.layer=LayerMask.NameToLayer("Interactable");
        var body=GameObject.CreatePrimitive(PrimitiveType.Cube);body.name="Rusted service sign";body.transform.SetParent(go.transform,false);body.transform.localScale=new(1,.55f,.075f);UnityEngine.Object.Destroy(body.GetComponent<Collider>());
        var metal=Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m=>m.name=="Service_RustedMetal"); if(metal) body.GetComponent<Renderer>().sharedMaterial=metal;
        var col=go.AddComponent<BoxCollider>();col.size=new(1,.6f,.15f);var zone=go.AddComponent<RustwaterCounter>();
        zone.Action=action;FaunaPack.Write(zone,"_interactCol",col);FaunaPack.Write(zone,"_textTarget",go.transform);FaunaPack.Write(zone,"_modelsToOutline",new[] {body});Counters[action]=go.transform;go.SetActive(true);
    }
    internal static void RegisterCounter(byte action,Transform counter) { if(counter) Counters[action]=counter; }
    /// <summary>
    /// Ignores action: every counter shows the summon label.
    /// </summary>
    internal static string Label(byte action) => Text("Вызвать Колоссальную креветку","Summon Colossal Shrimp");
    internal static void Request(byte action)
    {
        if(_net && _net.IsClientStarted) _net.ClientManager.Broadcast(new ServiceRequest{Action=action,Sequence=++_sequence});
    }
    /// <summary>
    /// Runs once, and only while exactly one NetworkManager exists. The read order must match the
    /// write order field by field.
    /// </summary>
    private static void Register()
    {
        if(_net || NetworkManager.Instances.Count!=1)return;_net=NetworkManager.Instances[0];
        GenericWriter<ServiceRequest>.SetWrite((w,p)=>{w.WriteUInt8Unpacked(p.Action);w.WriteUInt32(p.Sequence);});
        GenericReader<ServiceRequest>.SetRead(r=>new(){Action=r.ReadUInt8Unpacked(),Sequence=r.ReadUInt32()});
        GenericWriter<ServiceState>.SetWrite((w,p)=>{w.WriteString(p.Message);w.WriteBoolean(p.HasHudState);w.WriteBoolean(p.HudUnlocked);w.WriteBoolean(p.HasGuideState);w.WriteBoolean(p.GuideVisible);});
        GenericReader<ServiceState>.SetRead(r=>new(){Message=r.ReadStringAllocated(),
            HasHudState=r.ReadBoolean(),HudUnlocked=r.ReadBoolean(),
            HasGuideState=r.ReadBoolean(),GuideVisible=r.ReadBoolean()});
        // The server handler requires authenticated clients.
        _net.ServerManager.RegisterBroadcast<ServiceRequest>(Receive,true);_net.ClientManager.RegisterBroadcast<ServiceState>(State);
        _net.ServerManager.OnRemoteConnectionState+=Connection;
    }
    /// <summary>
    /// Builds the text lazily under the canvas of the first active TMP text in PlayerUI's static
    /// instance, retrying each tick until one exists.
    /// </summary>
    private static void DrawHud()
    {
        var local=Player.LocalPlayer; var weapon=local?local.Holding.HeldItem as Weapon:null;
        if(!_hud && local)
        {
            var ui=(PlayerUI?)AccessTools.Field(typeof(PlayerUI),"_instance")?.GetValue(null); if(!ui)return;
            var template=ui.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t=>t && t.canvas && t.gameObject.activeInHierarchy); if(!template)return;
            var go=new GameObject("JALTANIX compact ammunition",typeof(RectTransform));go.transform.SetParent(template.canvas.transform,false);
            _hud=go.AddComponent<TextMeshProUGUI>();
            _hud.font=template.font;
            _hud.fontSize=24;
            _hud.alignment=TextAlignmentOptions.BottomRight;
            _hud.raycastTarget=false;
            var r=_hud.rectTransform;
            // Anchored bottom-right, 35 units in from the right and 145 up.
            r.anchorMax=r.anchorMin=new(1f,0); r.pivot=new(1f,0);
            r.anchoredPosition=new(-35f,145f);
            r.sizeDelta=new(270,65);
        }
        // Shown only after a server reply says unlocked, while a living local player holds a
        // weapon and the UI is enabled.
        bool show=_hudStateRequested && _localHudUnlocked &&weapon&&local.Vitals.Health>0&&!local.Dying.IsDead&&!PlayerUI.UIDisabled;
        if(!_hud)return;
        JaltanixEquipmentPresentation.AmmoIcon(_hud.transform);
        _hud.gameObject.SetActive(show);
        // E.g. "Name\n12 / ∞"; the text turns red when ammo is 0.
        _hud.text=show? weapon.GetName()+"\n"+weapon.Ammo+" / ∞" : "";
        _hud.color=show && weapon.Ammo==0? new(1f,.4f,.3f) : Color.white;
    }
    /// <summary>
    /// Reverses Start and Register and resets client state, so a later Tick registers again.
    /// </summary>
    internal static void Shutdown(){_patch?.UnpatchSelf();if(_net){_net.ServerManager.UnregisterBroadcast<ServiceRequest>(Receive);_net.ClientManager.UnregisterBroadcast<ServiceState>(State);_net.ServerManager.OnRemoteConnectionState-=Connection;}
        if(_hud)UnityEngine.Object.Destroy(_hud.gameObject);_net=null;_localHudUnlocked=false;_hudStateRequested=false;Counters.Clear();}
}
/// <summary>
/// Shop entry that shows a title and price text; Interact does a local affordability check before
/// the server's own.
/// </summary>
internal sealed class RustwaterServicePurchasable:Purchasable
{
    internal byte Action;internal string Title="";internal string PriceText="";internal int Price;
    public override void Hover()
    {
        Title=RustwaterNativeShop.ServiceTitle(Action);
        _customCost=Price;
        _customCanBuy=true;
        _hoverString=Title+" — "+PriceText+"\n"+SpriteManager.GetPickUpInput();
        base.Hover();
    }
    public override void Interact(Player player)
    {
        if(player!=Player.LocalPlayer) return;
        if(!MoneyManager.CanAfford(Price)){CantBuyEffects();return;}
        RustwaterServices.Request(Action);
    }
}
/// <summary>
/// Free-to-use counter that only sends its action on the local player's interact.
/// </summary>
internal sealed class RustwaterCounter:Purchasable
{
    internal byte Action;
    public override void Hover() { _hoverString=RustwaterServices.Label(Action)+"\n"+SpriteManager.GetPickUpInput(); _customCost=0; base.Hover(); }
    public override void Interact(Player player) { if(player==Player.LocalPlayer)RustwaterServices.Request(Action); }
}
