/*
 * Runs the island's four physical ritual points on a networked server: a deposit that yields a
 * core item, two altars that consume a held item to summon a boss, and a purchase point that sells
 * another blood item. Bind builds the points into a shared table, and
 * FrostboundRitualPoint.Interact sends a numbered broadcast from the client. Receive filters that
 * broadcast by sequence and rate, then Activate checks quest flags, ownership and the world
 * cooldown before granting, charging or summoning. Tick, which must be called each frame,
 * registers the broadcast whenever the network manager changes and clears state when networking
 * stops. On the server, Tick also delivers blood charges that MigrateCharges moved out of the old
 * bait list, and Shutdown resets all of it.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using FishNet.Connection;using FishNet.Serializing;using FishNet.Transporting;using FishNet.Managing;using FishNet.Object.Synchronizing;using HarmonyLib;using TORTENEX.DLC.JALTANIX.Content.Fauna;using TORTENEX.DLC.JALTANIX.Progression;using UnityEngine;using UnityEngine.InputSystem;
/// <summary>
/// RepeatBloodPrice is charged by the key 3 purchase. CoreDeadline turns the 600-second cooldown
/// into ticks: 600 × 10,000,000 adds 6,000,000,000 ticks to the consumption time, and checked makes
/// an overflow throw instead of wrapping.
/// </summary>
static class FrostboundRituals{internal const int RepeatBloodPrice=600000;internal const int IceCoreCooldownSeconds=600;internal static long CoreDeadline(long consumedUtcTicks)=>checked(consumedUtcTicks+IceCoreCooldownSeconds*TimeSpan.TicksPerSecond);
/// <summary>
/// Rounds partial seconds up and clamps to int.MaxValue. For example, 12,000,000 ticks left is 1.2
/// s, which gives 2; any deadline at or before now gives 0.
/// </summary>
internal static int CoreRemaining(long deadlineUtcTicks,long nowUtcTicks)=>deadlineUtcTicks<=nowUtcTicks?0:(int)Math.Min(int.MaxValue,Math.Ceiling((deadlineUtcTicks-nowUtcTicks)/(double)TimeSpan.TicksPerSecond));
/// <summary>
/// points maps ritual keys 0–3 to their scene components. sequences holds the last accepted request
/// number per connection, and requests holds the unscaled time of each player's last accepted
/// request. sequence is the client's own outgoing counter, and connected records whether networking
/// was up on the previous Tick, so clearing happens once per disconnect.
/// </summary>
static NetworkManager net;static readonly Dictionary<byte,FrostboundRitualPoint>points=new Dictionary<byte,FrostboundRitualPoint>();static readonly Dictionary<NetworkConnection,uint>sequences=new Dictionary<NetworkConnection,uint>();static readonly Dictionary<Player,float>requests=new Dictionary<Player,float>();static Transform bound;static uint sequence;static bool connected;
static Vector3 Local(Vector3 p)=>FrostboundPack.Instance.Island.TransformPoint(p);
/// <summary>
/// Tests an island-local box, ignoring height: 118 &lt; x &lt; 132 and -21 &lt; z &lt; 51. Returns
/// false when the pack or its island is missing.
/// </summary>
internal static bool InCave(Vector3 p){var a=FrostboundPack.Instance;if(a==null||!a.Island)return false;var q=a.Island.InverseTransformPoint(p);return Mathf.Abs(q.x-125f)<7f&&Mathf.Abs(q.z-15f)<36f;}
/// <summary>
/// Adds BeforeSave as a Harmony prefix, so migration runs just before each inventory save writes
/// the bait list.
/// </summary>
internal static void Install(Harmony h)=>h.Patch(AccessTools.Method(typeof(PlayerInventory),"SaveInventory"),new HarmonyMethod(typeof(FrostboundRituals),nameof(BeforeSave)));
/// <summary>
/// Checks both spawned items and the live actor list. Actors flagged Temporary never count, so only
/// a persistent living creature with this ID blocks a new grant or summon.
/// </summary>
internal static bool Alive(byte id)=>ItemManager.Items.Values.Any(i=>i&&i.ID==id&&i.IsServerInitialized&&!i.IsDestroying&&i.Creature&&i.Creature._hp.Value>0&&(!i.GetComponent<FrostboundActor>()||!i.GetComponent<FrostboundActor>().Temporary))||FrostboundActor.Live.Any(a=>a&&a.Creature&&a.Creature.ID==id&&a.Creature.IsServerInitialized&&!a.Creature.IsDestroying&&a.Creature._hp.Value>0&&!a.Temporary);
/// <summary>
/// The held item is tried first, then the inventory values. Returns null for a missing player or
/// when no item passes Valid.
/// </summary>
internal static Item Owned(Player p,byte id){if(!p)return null;var held=p.Holding.HeldItem;if(Valid(held,p,id))return held;return p.Inventory._items.Values.FirstOrDefault(i=>Valid(i,p,id));}
static bool Valid(Item i,Player p,byte id)=>i&&i.ID==id&&i.IsServerInitialized&&!i.IsDestroying&&!i.IsDeinitializing&&i.SyncedHolder==p;
/// <summary>
/// Boss 212 is checked against point 1, and every other ID against point 2. `at` must lie within
/// 0.75 of that point and the player within 4. Quest gates: 212 needs the warden quest accepted or
/// done, 213 needs research done, blood granted, and the final quest accepted or the heart turned
/// in. Any other ID fails.
/// </summary>
internal static bool CanSummon(Player p,byte id,Vector3 at){var w=FrostboundPack.Instance;if(w==null||!w.CurrentScene||!p||!p.IsServerInitialized||p.IsDeinitializing||p.Vitals.Health<=0)return false;if(!points.TryGetValue(id==212?(byte)1:(byte)2,out var point)||!point||!point.isActiveAndEnabled||Vector3.Distance(at,point.transform.position)>.75f||Vector3.Distance(p.Transform.position,point.transform.position)>4f)return false;var r=FrostboundQuests.Get(p);if(r==null||!r.Unlocked)return false;if(id==212)return r.WardenAccepted||r.WardenDone;return id==213&&r.ResearchDone&&r.BloodGranted&&(r.FinalAccepted||r.HeartTurnedIn);}
/// <summary>
/// The storage check happens before anything is spawned. Order inside try: spawn one unit above the
/// player, store the previously held item, assign holder, hold the new item, then confirm
/// ownership. On any failure the spawned item is released and destroyed, the old item is removed
/// from the inventory only if this call stored it, and it is held again. The exception is always
/// rethrown to the caller.
/// </summary>
internal static Item Grant(Player p,byte id){if(!p||!p.IsServerInitialized||!JaltanixPurchaseTransactions.CanStore(p,p.Holding.HeldItem))throw new InvalidOperationException("No inventory space for ritual item");var pack=FrostboundPack.Instance;var oldHeld=p.Holding.HeldItem;var oldAlreadyStored=oldHeld&&p.Inventory.HasItemInInventory(oldHeld);Item item=null;try{item=pack.Spawn(id,p.Transform.position+Vector3.up);if(oldHeld&&!p.Inventory.ServerTryStoreHeldItem(oldHeld))throw new InvalidOperationException("Ritual item inventory reservation failed");item.SetSyncedHolder(p,false);p.Holding.SetHeldItem(item);if(item.SyncedHolder!=p)throw new InvalidOperationException("Ritual item ownership not confirmed");return item;}catch{if(item){item.SetSyncedHolder(null,true);item.DestroyItem();}if(oldHeld&&!oldAlreadyStored)p.Inventory.RemoveItem(oldHeld);p.Holding.SetHeldItem(oldHeld);throw;}}
/// <summary>
/// The matching slots are snapshotted with ToArray so the loop does not write to the dictionary it
/// is enumerating. Slots are set to null rather than removed, keeping their keys.
/// </summary>
internal static void Consume(Player p,Item item){foreach(var kv in p.Inventory._items.Where(x=>x.Value==item).ToArray())p.Inventory._items[kv.Key]=null;if(p.Holding.HeldItem==item)p.Holding.SetHeldItem(null);item.SetSyncedHolder(null,true);item.DestroyItem();}
/// <summary>
/// Creates the ritual record on first use inside the personal progression data. Returns null when
/// the player has no personal data.
/// </summary>
static FrostboundRitualInventory Inventory(Player p){var d=RustwaterProgression.GetPersonal(p);if(d==null)return null;d.RitualInventory??=new FrostboundRitualInventory();return d.RitualInventory;}
/// <summary>
/// Bait indices are treated as 1-based, with slot index-1 holding the count. Example: 3 old charges
/// and PendingBlood 1 become PendingBlood 4 and a zeroed slot; checked throws on overflow. If that
/// bait is selected, the selection is reset to 0. A true result tells the caller a commit is
/// needed, including on the first run, which bumps Version to 1.
/// </summary>
static bool MigrateCharges(Player p){var d=Inventory(p);if(d==null)return false;var index=GameInfo.GetIndexOfBait(FrostboundPack.Instance.Baits[216]);var changed=d.Version<1;d.Version=1;if(index>0&&p.Inventory._ownedBaits.Count>=index){var old=p.Inventory._ownedBaits[index-1];if(old>0){d.PendingBlood=checked(d.PendingBlood+old);p.Inventory._ownedBaits[index-1]=0;changed=true;}if(p.Inventory.CurBait==index){p.Inventory._curBait.Value=0;changed=true;}}return changed;}
/// <summary>
/// Only runs on the server once the pack is ready. The player is read from the inventory's private
/// _player field. A void prefix does not skip the original save.
/// </summary>
static void BeforeSave(PlayerInventory __instance){var w=FrostboundPack.Instance;if(w!=null&&w.Ready&&__instance.IsServerInitialized)MigrateCharges(FaunaPack.Read<Player>(__instance,"_player"));}
/// <summary>
/// Negative stored counts read as 0, as does a missing record.
/// </summary>
internal static int PendingBlood(Player p){return Math.Max(0,Inventory(p)?.PendingBlood??0);}
/// <summary>
/// On the server, each eligible player gets at most one blood item per Tick. The count drops only
/// after Grant succeeds, so a failed delivery is logged and retried on a later Tick. Delivery waits
/// for a living player, no island loading, an item manager, storage space and an initialized held
/// item.
/// </summary>
internal static void Tick(){var w=FrostboundPack.Instance;if(w==null||!w.Net)return;if(net!=w.Net)Register(w.Net);if(!(net.IsServerStarted||net.IsClientStarted)){if(connected){sequences.Clear();requests.Clear();points.Clear();bound=null;sequence=0;}connected=false;return;}connected=true;if(!net.IsServerStarted)return;var saved=false;foreach(var p in PlayerManager.Players)if(p&&p.IsServerInitialized&&!p.IsDeinitializing&&p.Inventory.IsServerInitialized){saved|=MigrateCharges(p);var d=Inventory(p);if(d!=null&&d.PendingBlood>0&&p.Vitals.Health>0&&!IslandManager.IsLoading&&ItemManager.Instance&&JaltanixPurchaseTransactions.CanStore(p,p.Holding.HeldItem)&&!p.Holding.UninitializedHeldItem){try{Grant(p,216);d.PendingBlood--;saved=true;Debug.Log("[JALTANIX ritual migration] physical216 delivered; pending="+d.PendingBlood);}catch(Exception e){Debug.LogError("[JALTANIX ritual migration] delivery retained: "+e.Message);}}}
// Progress is committed once per Tick, and only if a migration or delivery changed it.
if(saved)RustwaterProgression.Commit();}
/// <summary>
/// The old handler is unregistered before net is replaced, so only one manager ever routes requests
/// here. The writer and reader must agree on the wire layout of one unpacked byte for the point,
/// then a UInt32 sequence.
/// </summary>
static void Register(NetworkManager manager){if(net)net.ServerManager.UnregisterBroadcast<FrostboundRitualRequest>(Receive);net=manager;GenericWriter<FrostboundRitualRequest>.SetWrite((w,p)=>{w.WriteUInt8Unpacked(p.Point);w.WriteUInt32(p.Sequence);});GenericReader<FrostboundRitualRequest>.SetRead(r=>new FrostboundRitualRequest{Point=r.ReadUInt8Unpacked(),Sequence=r.ReadUInt32()});net.ServerManager.RegisterBroadcast<FrostboundRitualRequest>(Receive,true);}
/// <summary>
/// Drops only the sequence record for the player's connection; the player's throttle time in
/// requests stays.
/// </summary>
internal static void Forget(Player player){if(player.Owner!=null)sequences.Remove(player.Owner);}
/// <summary>
/// Only sends while the client is started. Pre-increment makes the first number 1, which passes the
/// server's strictly-greater check against a missing entry.
/// </summary>
internal static void Request(byte point){if(net&&net.IsClientStarted)net.ClientManager.Broadcast(new FrostboundRitualRequest{Point=point,Sequence=++sequence});}
/// <summary>
/// A message is dropped unless it comes from a living player owned by conn and its sequence exceeds
/// the last seen. The sequence is stored before throttling, so a throttled message still uses up
/// its number. Throttle example: accepted at 10.0, dropped at 10.2, accepted at 10.4, since a
/// dropped message does not update the time.
/// </summary>
static void Receive(NetworkConnection conn,FrostboundRitualRequest message,Channel channel){if(!net||!net.IsServerStarted)return;var p=PlayerManager.Players.FirstOrDefault(x=>x&&x.IsServerInitialized&&!x.IsDeinitializing&&x.Owner==conn&&x.Vitals.Health>0);if(!p||sequences.TryGetValue(conn,out var old)&&message.Sequence<=old)return;sequences[conn]=message.Sequence;if(requests.TryGetValue(p,out var at)&&Time.unscaledTime-at<.35f)return;requests[p]=Time.unscaledTime;Activate(p,message.Point);}
/// <summary>
/// Key 0 uses the world-wide deadline set by the key 1 ritual, so the cooldown runs from the last
/// summon, not from the last extraction. For example, 75 s left shows as 01:15. Key 3 grants before
/// charging, and on failure it consumes the grant and refunds only money that was taken. For keys 1
/// and 2, TryEncounter must succeed before the item is consumed, so a refused encounter keeps the
/// item; any other key gives boss 0 and fails.
/// </summary>
internal static bool Activate(Player p,byte key){var w=FrostboundPack.Instance;if(w==null||!w.Ready||!w.Net.IsServerStarted||!w.CurrentScene||!p||!p.IsServerInitialized||p.IsDeinitializing||p.Vitals.Health<=0||!points.TryGetValue(key,out var point)||!point||!point.isActiveAndEnabled||point.gameObject.scene!=w.Island.gameObject.scene||Vector3.Distance(p.Transform.position,point.transform.position)>4f)return false;var d=FrostboundQuests.Get(p);if(d==null||!d.Unlocked)return false;var world=RustwaterProgression.CurrentWorld();if(world==null)return false;if(key==0){var remaining=CoreRemaining(world.IceCoreReadyUtcTicks,DateTime.UtcNow.Ticks);if(remaining>0){RustwaterServices.Feedback(p,FrostboundQuests.Text("Ледяное ядро ещё не восстановилось. Осталось ","The Ice Core is still regenerating. Time remaining: ")+TimeSpan.FromSeconds(remaining).ToString(@"mm\:ss"));return false;}if((!d.WardenAccepted&&!d.WardenDone)||Owned(p,238)||Alive(212))return false;try{Grant(p,238);d.IceCoreAcquired=true;RustwaterProgression.Commit();return true;}catch(Exception e){Debug.LogError("[JALTANIX ritual] core acquisition failed: "+e);return false;}}if(key==3){if(!d.HeartTurnedIn||Owned(p,216)||PendingBlood(p)>0||Alive(213)||!MoneyManager.CanAfford(RepeatBloodPrice,Currency.Money))return false;Item granted=null;var moneyRemoved=false;try{granted=Grant(p,216);MoneyManager.RemoveMoney(RepeatBloodPrice,p,Currency.Money);moneyRemoved=true;RustwaterProgression.Commit();return true;}catch(Exception e){if(granted)Consume(p,granted);if(moneyRemoved)MoneyManager.AddMoney(RepeatBloodPrice,p,Currency.Money);Debug.LogError("[JALTANIX ritual] blood purchase rolled back: "+e);return false;}}byte boss=key==2?(byte)213:key==1?(byte)212:(byte)0;if(boss==0||!CanSummon(p,boss,point.transform.position)||BossManager.Boss||Alive(boss))return false;var ritualItem=Owned(p,key==1?(byte)238:(byte)216);if(!ritualItem)return false;if(!w.TryEncounter(p,boss,point.transform.position))return false;Consume(p,ritualItem);if(key==1){d.WardenRitualActivated=true;world.IceCoreReadyUtcTicks=CoreDeadline(DateTime.UtcNow.Ticks);}else d.WyvernRitualActivated=true;RustwaterProgression.Commit();Debug.Log("[JALTANIX ritual] boss="+boss+" consumed=1");return true;}
/// <summary>
/// Each label is a bilingual pair passed to FrostboundQuests.Text. Any key other than 0–2 gets the
/// purchase label.
/// </summary>
internal static string Label(byte key)=>key==0?FrostboundQuests.Text("Ледяное месторождение\nИзвлечь ледяное ядро • после задания Холта","Frozen deposit\nExtract Ice Core • after Holt's quest"):key==1?FrostboundQuests.Text("Пещерный алтарь Стража\nПоместить ледяное ядро","Warden cave altar\nOffer Ice Core"):key==2?FrostboundQuests.Text("Чаша крови ледника\nСовершить ритуал виверны","Glacier blood basin\nPerform the Wyvern ritual"):FrostboundQuests.Text("Ритуальные припасы Линн\nКровь ледника — $600 000\nПосле сдачи сердца","Lynn's ritual supplies\nGlacier Blood — $600,000\nAfter turning in the heart");
/// <summary>
/// Each material is copied before tinting, so the shared source materials stay unchanged. Only the
/// color and emission properties the shader actually has are set.
/// </summary>
internal static void ColorCore(GameObject visual){foreach(var r in visual.GetComponentsInChildren<Renderer>(true))r.sharedMaterials=r.sharedMaterials.Select(m=>{var n=new Material(m);if(n.HasProperty("_Tint"))n.SetColor("_Tint",new Color(.04f,.65f,1));if(n.HasProperty("_Emission"))n.SetFloat("_Emission",.55f);if(n.HasProperty("_BaseColor"))n.SetColor("_BaseColor",new Color(.04f,.65f,1));if(n.HasProperty("_Color"))n.SetColor("_Color",new Color(.04f,.65f,1));return n;}).ToArray();}
/// <summary>
/// Six 60° segments each add an upper triangle (ring edge to apex at 0.4) and a lower one (ring
/// edge to tip at -0.05), with the ring at radius 0.16 and height 0.13. That is 36 unshared
/// vertices and 12 triangles, so recalculated normals stay flat and faceted. The child is named
/// FrostboundVisual because Add looks that name up on item 238's template.
/// </summary>
internal static GameObject CoreVisual(Transform parent,out Mesh mesh){var v=new List<Vector3>();var t=new List<int>();for(var i=0;i<6;i++){var a=i*Mathf.PI/3;var b=(i+1)*Mathf.PI/3;var p=new Vector3(Mathf.Cos(a)*.16f,.13f,Mathf.Sin(a)*.16f);var q=new Vector3(Mathf.Cos(b)*.16f,.13f,Mathf.Sin(b)*.16f);var s=v.Count;v.Add(p);v.Add(new Vector3(0,.4f,0));v.Add(q);v.Add(q);v.Add(new Vector3(0,-.05f,0));v.Add(p);for(var j=0;j<6;j++)t.Add(s+j);}mesh=new Mesh{name="JALTANIX faceted Ice Core"};mesh.SetVertices(v);mesh.SetTriangles(t,0);mesh.RecalculateNormals();mesh.RecalculateBounds();var go=new GameObject("FrostboundVisual");go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;var mat=new Material(Shader.Find("Universal Render Pipeline/Lit")){name="JALTANIX Ice Core cyan crystal"};mat.SetColor("_BaseColor",new Color(.015f,.58f,1f));mat.SetFloat("_Smoothness",.6f);mat.EnableKeyword("_EMISSION");mat.SetColor("_EmissionColor",new Color(.01f,.28f,.65f));go.AddComponent<MeshRenderer>().sharedMaterial=mat;return go;}
/// <summary>
/// Returns early while a root exists, so points are built once until Shutdown destroys the root.
/// Clearing points first keeps Add's Dictionary.Add from throwing on repeated keys.
/// </summary>
internal static void Bind(){var w=FrostboundPack.Instance;if(bound||!w.Island)return;bound=new GameObject("Frostbound physical rituals").transform;bound.SetParent(w.Island,false);points.Clear();
// Move the already placed Warden spawn into the arena.
w.Markers["WardenArena"].position=Local(new Vector3(125,4.2f,30));
// These keys are the ones Activate and Label branch on: 0 deposit, 1 warden altar, 2 wyvern altar,
// 3 purchase.
Add(0,Local(new Vector3(122,4.2f,-3)),true);Add(1,Local(new Vector3(122,4.2f,21)),false);Add(2,w.Position("WyvernAltar"),false);
// Keep the purchase marker clear of the covered-lodge mesh.
Add(3,w.Position("Lynn")+w.Island.right*2.5f,false);
// Hide the old offering bowl, plinth and signs at this spot.
foreach(var t in w.Island.GetComponentsInChildren<Transform>(true))if((w.Island.InverseTransformPoint(t.position)-new Vector3(-95,5,51)).sqrMagnitude<20&&(t.name=="OfferingBowl"||t.name=="SummonPlinth"||t.name=="PaintedSign"||t.name.StartsWith("Sign",StringComparison.Ordinal)))t.gameObject.SetActive(false);}
/// <summary>
/// The object stays inactive while being built, so the Interactable's Awake runs at
/// SetActive(true), after its private collider, text target and outline fields are written. The
/// plinth's own collider is removed so the trigger box is the only interaction volume. Item 238's
/// template must contain a FrostboundVisual child, or Find returns null.
/// </summary>
static void Add(byte key,Vector3 at,bool deposit){var obj=new GameObject("JALTANIX ritual point "+key);obj.SetActive(false);obj.transform.SetParent(bound,false);obj.transform.position=at;obj.layer=LayerMask.NameToLayer("Interactable");obj.tag="Interactable";var fx=UnityEngine.Object.Instantiate(FrostboundPack.Instance.Templates[238].transform.Find("FrostboundVisual").gameObject,obj.transform,false);fx.name=deposit?"Frozen crystal deposit":"Ritual core pedestal";fx.transform.localPosition=Vector3.up*(deposit?.8f:.65f);fx.transform.localScale=Vector3.one*(deposit?2.2f:1.6f);ColorCore(fx);var plinth=GameObject.CreatePrimitive(PrimitiveType.Cylinder);plinth.name="Ice ritual plinth";plinth.transform.SetParent(obj.transform,false);plinth.transform.localPosition=Vector3.up*.25f;plinth.transform.localScale=new Vector3(1.6f,.25f,1.6f);UnityEngine.Object.Destroy(plinth.GetComponent<Collider>());var pm=new Material(Shader.Find("Universal Render Pipeline/Lit"));pm.SetColor("_BaseColor",new Color(.1f,.24f,.32f));plinth.GetComponent<Renderer>().sharedMaterial=pm;var box=obj.AddComponent<BoxCollider>();box.size=new Vector3(1.8f,1.6f,1.8f);box.center=Vector3.up*.8f;box.isTrigger=true;var point=obj.AddComponent<FrostboundRitualPoint>();point.Point=key;FaunaPack.Write(point,"_interactCol",box);FaunaPack.Write(point,"_textTarget",fx.transform);FaunaPack.Write(point,"_modelsToOutline",new[]{fx,plinth});points.Add(key,point);obj.SetActive(true);}
/// <summary>
/// Clearing net and the root lets the next Tick re-register and the next Bind rebuild the points.
/// The client counter restarts at 0.
/// </summary>
internal static void Shutdown(){if(net)net.ServerManager.UnregisterBroadcast<FrostboundRitualRequest>(Receive);net=null;points.Clear();sequences.Clear();requests.Clear();if(bound)UnityEngine.Object.Destroy(bound.gameObject);bound=null;sequence=0;connected=false;}
}
/// <summary>
/// Interaction only sends a request from the local player's own client; every rule is checked on
/// the server in Activate. Hover and UnHover build the same string, so the text that is hidden
/// matches the text that was shown.
/// </summary>
sealed class FrostboundRitualPoint:Interactable{internal byte Point;public override void Hover(){base.Hover();PlayerUI.SetLookAtText(FrostboundRituals.Label(Point)+"\n"+SpriteManager.GetPickUpInput(),TextTarget);}public override void UnHover(){PlayerUI.HideLookAtText(FrostboundRituals.Label(Point)+"\n"+SpriteManager.GetPickUpInput());base.UnHover();}public override void Interact(Player player){if(player==Player.LocalPlayer)FrostboundRituals.Request(Point);}}
/// <summary>
/// Adds nothing to BaitPurchasable except an explicit public parameterless constructor.
/// </summary>
sealed class FrostboundKrillPurchasable:BaitPurchasable{public FrostboundKrillPurchasable(){}}
