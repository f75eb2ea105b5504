/*
 * Turns three cloned NPCs (ids 203–205) into a server-run quest chain for island 7. Harmony
 * patches installed by Start send each talk to the server, where HandIn checks the player and
 * walks the quest state. HandIn then grants bait, money or items, saves progress and broadcasts a
 * seven-byte reply to that player's client. ReceiveReply renders the reply as dialogue, and Hover
 * builds look-at text from the same progress. The static dictionaries are shared across all of
 * these. Bind must run before NPC talks can pass the npcs lookup, Tick runs each frame for
 * registration, offers and unlocking, and Shutdown clears every static.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Fauna; using TORTENEX.DLC.JALTANIX.Progression;
namespace TORTENEX.DLC.JALTANIX.Content.Island7{internal static class FrostboundQuests{private sealed class Offer{internal byte Npc;internal FrostboundQuest Quest;internal float Until;}
/// <summary>
/// offers maps a SteamID to its one pending offer with an unscaled-time deadline. replies caches
/// the last reply per NPC on the client for Hover. lastTalk throttles talks. caller is set only
/// while an RPC is read (Begin/End). bound also stops Bind from running twice. migrationDirty
/// defers saving to Tick.
/// </summary>
private static readonly Dictionary<ulong,Offer> offers=new Dictionary<ulong,Offer>();private static readonly Dictionary<byte,FrostboundQuestReply> replies=new Dictionary<byte,FrostboundQuestReply>();private static readonly Dictionary<byte,NPC> npcs=new Dictionary<byte,NPC>();private static readonly Dictionary<ulong,float> lastTalk=new Dictionary<ulong,float>();private static NetworkManager replyNet;private static NetworkConnection caller;private static GameObject bound;private static bool migrationDirty;
/// <summary>
/// Exactly the three ids Bind assigns, so native NPCs never match.
/// </summary>
private static bool Custom(byte id){return id>=203&&id<=205;}
/// <summary>
/// Returning false skips the native interaction. The request goes through Server.TakeItemFromNpc,
/// whose RPC logic is patched to reach HandIn.
/// </summary>
private static bool Talk(NPC __instance,Player player){if(!Custom(__instance.ID))return true;if(Server.Instance&&player)Server.Instance.TakeItemFromNpc(player,__instance.ID);return false;}
/// <summary>
/// Keeps the native trigger only for 203, the clone that keeps its native Money quest, and for all
/// non-custom NPCs.
/// </summary>
private static bool Trigger(NPC __instance){return __instance.ID==203||!Custom(__instance.ID);}
/// <summary>
/// Blocks native NPC text for custom NPCs, so their text comes only from ReceiveReply.
/// </summary>
private static bool Dialogue(NPC __instance){return !Custom(__instance.ID);}
/// <summary>
/// Bracket the TakeItemFromNpc RPC reader, so HandIn can require that the player belongs to the
/// sending connection. When the call is not from a read RPC, caller is null and HandIn accepts only
/// the local player.
/// </summary>
private static void Begin(NetworkConnection conn){caller=conn;}private static void End(){caller=null;}
/// <summary>
/// Does nothing for the same manager. On a new manager it first unregisters the handler from the
/// old one, so replies are never handled twice.
/// </summary>
private static void RegisterReplies(NetworkManager net){if(replyNet==net)return;if(replyNet)replyNet.ClientManager.UnregisterBroadcast<FrostboundQuestReply>(ReceiveReply);replyNet=net;
// Writes seven unpacked bytes in a fixed order. The reader below must read them in the same order.
GenericWriter<FrostboundQuestReply>.SetWrite(delegate(Writer w,FrostboundQuestReply p){w.WriteUInt8Unpacked(p.Npc);w.WriteUInt8Unpacked(p.Quest);w.WriteUInt8Unpacked(p.Line);w.WriteUInt8Unpacked(p.Fish);w.WriteUInt8Unpacked(p.Hunts);w.WriteUInt8Unpacked(p.Flags);w.WriteUInt8Unpacked(p.Stages);});
GenericReader<FrostboundQuestReply>.SetRead(delegate(Reader r){return new FrostboundQuestReply{Npc=r.ReadUInt8Unpacked(),Quest=r.ReadUInt8Unpacked(),Line=r.ReadUInt8Unpacked(),Fish=r.ReadUInt8Unpacked(),Hunts=r.ReadUInt8Unpacked(),Flags=r.ReadUInt8Unpacked(),Stages=r.ReadUInt8Unpacked()};});
net.ClientManager.RegisterBroadcast<FrostboundQuestReply>(ReceiveReply);}
/// <summary>
/// Client handler. It drops replies with a foreign NPC id, quest above 6 or line above 8. It caches
/// the reply before the distance check, so Hover can use it even when the player is far. Text is
/// shown only within 8 units of the NPC.
/// </summary>
private static void ReceiveReply(FrostboundQuestReply response,Channel channel){if(!Custom(response.Npc)||response.Quest>6||response.Line>8)return;replies[response.Npc]=response;NPC npc;if(!Player.LocalPlayer||!npcs.TryGetValue(response.Npc,out npc)||!npc||Vector3.Distance(Player.LocalPlayer.Transform.position,npc.transform.position)>8f)return;var ui=FaunaPack.Read<Interactable>(npc,"_characterInteractable");string text=FrostboundDialogue.Render(response.Npc,(FrostboundQuest)response.Quest,(FrostboundLine)response.Line,response.Fish,response.Hunts,response.Flags,FaunaNames.Russian,response.Stages);PlayerUI.SetNpcText(text,ui.TextTarget);JaltanixNpcSpeech.Say(npc,text);}
/// <summary>
/// Packs progress into flag bits: 1 warden killed, 2 core granted or identified, 4 holding 217, 8
/// blood granted, 16 wyvern defeated, 32 heart granted, 64 holding 218, 128 heart turned in.
/// Example: warden killed while holding 217 gives 1|4 = 5.
/// </summary>
private static void Reply(Player player,byte npc,FrostboundQuest quest,FrostboundLine line){RegisterReplies(FrostboundPack.Instance.Net);var p=Get(player);byte flags=0;if(p.WardenKilled)flags|=1;if(p.CoreGranted||p.CoreIdentified)flags|=2;if(Held(player,217))flags|=4;if(p.BloodGranted)flags|=8;if(p.WyvernDefeated)flags|=16;if(p.HeartGranted)flags|=32;if(Held(player,218))flags|=64;if(p.HeartTurnedIn)flags|=128;
// Fish is cut to five bits (item ids 204–208) and Hunts to three (creatures 209–211). The
// broadcast goes only to this player's connection.
replyNet.ServerManager.Broadcast(player.Owner,new FrostboundQuestReply{Npc=npc,Quest=(byte)quest,Line=(byte)line,Fish=(byte)(p.FishMask&31),Hunts=(byte)(p.Hunts&7),Flags=flags,Stages=Stages(p)});}
/// <summary>
/// Later outcomes also set earlier stage bits. Example: warden killed with no rituals gives 1|2 =
/// 3. Wyvern defeated alone gives 4.
/// </summary>
private static byte Stages(FrostboundProgress p){return(byte)((p.IceCoreAcquired||p.WardenKilled?1:0)|((p.WardenRitualActivated||p.WardenKilled)?2:0)|((p.WyvernRitualActivated||p.WyvernDefeated)?4:0));}
/// <summary>
/// Prefers the shared snapshot and shows title, then lock, accept or objectives. The objective bits
/// match Reply's flags except 128. Without a snapshot it falls back to the cached reply and offers
/// Accept when the line is 0 or 1.
/// </summary>
private static void Hover(NPCInteractable __instance){var npc=__instance.GetComponentInParent<NPC>();if(!npc||!Custom(npc.ID))return;string hover=FrostboundDialogue.Name(npc.ID,FaunaNames.Russian);var snapshot=JaltanixSharedQuests.Snapshot;var p=snapshot==null?null:snapshot.Frostbound;FrostboundQuestReply reply;if(p!=null){var q=FrostboundQuestRules.Current(p,npc.ID);hover+=" — "+FrostboundDialogue.Titles[(byte)q].Get(FaunaNames.Russian);if(!FrostboundQuestRules.Available(p,q))hover+="\n"+Text("Закрыто — сначала сдайте предыдущее задание.","Locked — turn in the preceding quest first.");else if(!FrostboundQuestRules.Accepted(p,q)&&!FrostboundQuestRules.Done(p,q))hover+="\n"+Text("Принять","Accept");else if(!FrostboundQuestRules.Done(p,q)){byte held=0;if(p.WardenKilled)held|=1;if(p.CoreGranted||p.CoreIdentified)held|=2;if(Player.LocalPlayer&&Held(Player.LocalPlayer,217))held|=4;if(p.BloodGranted)held|=8;if(p.WyvernDefeated)held|=16;if(p.HeartGranted)held|=32;if(Player.LocalPlayer&&Held(Player.LocalPlayer,218))held|=64;hover+="\n"+FrostboundDialogue.Objectives(q,(byte)p.FishMask,(byte)p.Hunts,held,FaunaNames.Russian,Stages(p));}}else if(replies.TryGetValue(npc.ID,out reply)){hover+=" — "+FrostboundDialogue.Titles[reply.Quest].Get(FaunaNames.Russian);if(reply.Line==1||reply.Line==0)hover+="\n"+Text("Принять","Accept");}
// The hover text is written into the private field and pushed to the UI. Held counts an item only
// if it is synced to this player and not being destroyed. Owns also searches the inventory.
if(npc.ID==203)hover+="\n"+Text("Продать улов: отпустите добычу перед Эйрой.","Sell catch: release it in front of Eira.");hover+=" "+SpriteManager.GetPickUpInput();FaunaPack.Write(__instance,"_hoverText",hover);PlayerUI.UpdateLookAtText(hover);}private static bool Held(Player player,byte id){var held=player.Holding.HeldItem;return held&&held.ID==id&&held.SyncedHolder==player&&!held.IsDestroying;}private static bool Owns(Player p,byte id){return Held(p,id)||p.Inventory._items.Any(x=>x.Value&&x.Value.ID==id&&!x.Value.IsDestroying);}private static void ConsumeHeld(Player player){FrostboundRituals.Consume(player,player.Holding.HeldItem);}
/// <summary>
/// Bait indexes are 1-based, and GiveBait pads the owned list with zeros. Example: index 5 with
/// three entries adds two zeros, then adds to slot 4. CanRecover needs a dead 207 in hand and no
/// 216, pending blood, 218 or live wyvern. UpdateOffers drops an offer without a reply when its
/// player or NPC is gone or its non-Recovery quest is taken. It sends Decline when the offer
/// expires or the player is more than 6 units away. HandIn needs a living, server-initialized
/// player within 5 units, the right connection and 0.65 s since the last talk.
/// </summary>
private static int BaitCount(Player player,byte id){int i=GameInfo.GetIndexOfBait(FrostboundPack.Instance.Baits[id]);return i<=0||player.Inventory._ownedBaits.Count<i?0:player.Inventory._ownedBaits[i-1];}internal static void GiveBait(Player player,byte id,int amount){int i=GameInfo.GetIndexOfBait(FrostboundPack.Instance.Baits[id]);if(i<=0)throw new InvalidOperationException("Unregistered bait");while(player.Inventory._ownedBaits.Count<i)player.Inventory._ownedBaits.Add(0);player.Inventory._ownedBaits[i-1]+=amount;}private static bool WyvernAlive(){return FrostboundActor.Live.Any(a=>a&&a.Creature&&a.Creature.ID==213&&a.Creature._hp.Value>0);}private static bool CanRecover(Player player,FrostboundProgress p){return FrostboundQuestRules.Available(p,FrostboundQuest.Recovery)&&!Owns(player,216)&&FrostboundRituals.PendingBlood(player)==0&&!WyvernAlive()&&!Owns(player,218)&&Held(player,207)&&player.Holding.HeldItem.Creature&&!(player.Holding.HeldItem.Creature._hp.Value>0);}private static void UpdateOffers(){foreach(var pair in offers.ToArray()){var p=PlayerManager.AlivePlayers.FirstOrDefault(x=>x&&x.SteamID==pair.Key);NPC npc;if(!p||!npcs.TryGetValue(pair.Value.Npc,out npc)||!npc){offers.Remove(pair.Key);continue;}var rp=Get(p);if(rp!=null&&pair.Value.Quest!=FrostboundQuest.Recovery&&(FrostboundQuestRules.Accepted(rp,pair.Value.Quest)||FrostboundQuestRules.Done(rp,pair.Value.Quest))){offers.Remove(pair.Key);continue;}if(Time.unscaledTime>pair.Value.Until||Vector3.Distance(p.Transform.position,npc.transform.position)>6f){offers.Remove(pair.Key);Reply(p,pair.Value.Npc,pair.Value.Quest,FrostboundLine.Decline);}}}private static bool HandIn(Player __0,byte __1){if(!Custom(__1))return true;var player=__0;if(!player||!player.IsServerInitialized||player.Vitals.Health<=0||!npcs.TryGetValue(__1,out NPC npc)||!npc||Vector3.Distance(player.Transform.position,npc.transform.position)>5f||(caller!=null?player.Owner!=caller:player!=Player.LocalPlayer))return false;if(lastTalk.TryGetValue(player.SteamID,out float time)&&Time.unscaledTime-time<.65f)return false;lastTalk[player.SteamID]=Time.unscaledTime;var p=Get(player);if(p==null)return false;var q=FrostboundQuestRules.Current(p,__1);
// A locked player gets only the Locked line, before any grant or offer logic.
if(!p.Unlocked){Reply(player,__1,q,FrostboundLine.Locked);return false;}
// At 205, after research, it grants blood 216 unless one is owned or pending. If the held item
// cannot be stored, or the grant throws, it replies Missing and leaves BloodGranted unset, so the
// next talk tries again.
if(__1==205&&p.ResearchDone&&!p.BloodGranted){if(!Owns(player,216)&&FrostboundRituals.PendingBlood(player)==0){if(!JaltanixPurchaseTransactions.CanStore(player,player.Holding.HeldItem)){Reply(player,__1,q,FrostboundLine.Missing);return false;}try{FrostboundRituals.Grant(player,216);}catch(Exception ex){UnityEngine.Debug.LogError("[JALTANIX ritual] legacy research dose retained: "+ex);Reply(player,__1,q,FrostboundLine.Missing);return false;}}p.BloodGranted=true;RustwaterProgression.Commit();}
// Recovery replaces the current quest only at 205. Once the heart is turned in, every other quest
// answers Post. Availability is checked before completion.
if(__1==205&&p.ResearchDone&&Held(player,207)&&CanRecover(player,p))q=FrostboundQuest.Recovery;if(p.HeartTurnedIn&&q!=FrostboundQuest.Recovery){Reply(player,__1,q,FrostboundLine.Post);return false;}if(!FrostboundQuestRules.Available(p,q)){Reply(player,__1,q,FrostboundLine.Locked);return false;}if(FrostboundQuestRules.Done(p,q)){Reply(player,__1,q,FrostboundLine.Post);return false;}
// Acceptance takes two talks. This second talk must match the offer's NPC and quest within its
// deadline. Recovery checks CanRecover again because state may have changed. It then swaps the
// held 207 for a new 216 and counts the recovery. If Accept fails, no reply is sent.
if(!FrostboundQuestRules.Accepted(p,q)){if(offers.TryGetValue(player.SteamID,out Offer offer)&&offer.Npc==__1&&offer.Quest==q&&Time.unscaledTime<=offer.Until){offers.Remove(player.SteamID);if(q==FrostboundQuest.Recovery){if(!CanRecover(player,p)){Reply(player,__1,q,FrostboundLine.Missing);return false;}var blood=FrostboundPack.Instance.Spawn(216,player.Transform.position+Vector3.up);ConsumeHeld(player);blood.SetSyncedHolder(player,false);player.Holding.SetHeldItem(blood);p.BloodRecoveries++;RustwaterProgression.Commit();Reply(player,__1,q,FrostboundLine.Complete);return false;}if(!FrostboundQuestRules.Accept(p,q))return false;
// StarterGranted keeps the two starter baits to one grant per player.
if(q==FrostboundQuest.FirstHole&&!p.StarterGranted){GiveBait(player,214,2);p.StarterGranted=true;}
// A new offer replaces any earlier one for this player. Greeted keeps one bit per NPC (203→1,
// 204→2, 205→4), so only the first visit gets Greeting.
RustwaterProgression.Commit();Reply(player,__1,q,FrostboundLine.Accepted);return false;}offers[player.SteamID]=new Offer{Npc=__1,Quest=q,Until=Time.unscaledTime+60f};int bit=1<<(((int)__1)-203);bool first=(p.Greeted&bit)==0;p.Greeted|=(byte)bit;RustwaterProgression.Commit();Reply(player,__1,q,first?FrostboundLine.Greeting:FrostboundLine.Offer);return false;}
// Missing means a needed token is absent: always for ColdCore, and for Warden or Heart once their
// kill is done. Otherwise the quest is still in progress.
if(!FrostboundQuestRules.Objectives(p,q,Held(player,217),Held(player,218))){Reply(player,__1,q,q==FrostboundQuest.ColdCore||(q==FrostboundQuest.Warden&&p.WardenKilled)||(q==FrostboundQuest.Heart&&p.WyvernDefeated)?FrostboundLine.Missing:FrostboundLine.Progress);return false;}
switch(q){case FrostboundQuest.FirstHole:GiveBait(player,214,3);p.EiraFirstDone=true;MoneyManager.AddMoney(125000,player,Currency.Money);break;
case FrostboundQuest.ThickIce:GiveBait(player,214,4);p.FisherPaid=true;MoneyManager.AddMoney(625000,player,Currency.Money);break;case FrostboundQuest.BigTracks:GiveBait(player,214,2);p.HuntRewarded=true;MoneyManager.AddMoney(250000,player,Currency.Money);break;
// ColdCore consumes the held core and hands blood only if none was granted before. Heart swaps the
// held item for 219 and sets HeartTurnedIn, which ends every non-Recovery quest.
case FrostboundQuest.Warden:p.WardenDone=true;break;case FrostboundQuest.ColdCore:var blood=p.BloodGranted?null:FrostboundPack.Instance.Spawn(216,player.Transform.position+Vector3.up);ConsumeHeld(player);p.CoreIdentified=p.ResearchDone=true;if(blood){blood.SetSyncedHolder(player,false);player.Holding.SetHeldItem(blood);p.BloodGranted=true;}break;case FrostboundQuest.Heart:var heart=FrostboundPack.Instance.Spawn(219,player.Transform.position+Vector3.up);ConsumeHeld(player);heart.SetSyncedHolder(player,false);player.Holding.SetHeldItem(heart);p.HeartTurnedIn=p.ChartGranted=true;MoneyManager.AddMoney(2500000,player,Currency.Money);break;}
// One save and one Complete reply cover every reward branch.
RustwaterProgression.Commit();Reply(player,__1,q,FrostboundLine.Complete);return false;}
/// <summary>
/// Server only. It marks who hooked a quest fish (204–208), so Collected can credit that player.
/// </summary>
private static void Hooked(Bait __instance,Item item,bool asServer){if(!asServer||!item||item.ID<204||item.ID>208||!__instance.FishingRod)return;var actor=item.GetComponent<FrostboundActor>();if(actor)actor.CaughtBy=__instance.FishingRod.Holder;}
/// <summary>
/// Credits only when the catcher picks up the fish. Clearing CaughtBy stops repeat pickups from
/// counting. Example: item 206 sets bit 4.
/// </summary>
private static void Collected(Item __instance,Player newHolder){if(!newHolder||!__instance.IsServerInitialized||__instance.SyncedHolder!=newHolder)return;var actor=__instance.GetComponent<FrostboundActor>();if(!actor||actor.CaughtBy!=newHolder||__instance.ID<204||__instance.ID>208)return;actor.CaughtBy=null;var p=Get(newHolder);if(p==null||!p.Unlocked)return;p.FishMask|=1<<(__instance.ID-204);RustwaterProgression.Commit();}
internal static void Encounter(Creature creature){}
/// <summary>
/// QuestTokenPresent also checks saved items of players who are not connected. Killed credits
/// living players within 180 units. Hunt bits: 209→1, 210→2, 211→4. The warden counts only after
/// acceptance with all three hunts. Core 217 and heart 218 go to at most one player per kill, and
/// to none if one already exists.
/// </summary>
internal static bool QuestTokenPresent(byte id){if(ItemManager.Items.Values.Any(i=>i&&i.ID==id&&!i.IsDestroying))return true;var save=SaveManager.CurServerSave;if(save==null)return false;foreach(var saved in save.Players){if(PlayerManager.Players.Any(player=>player&&player.SteamID==saved.SteamID))continue;if(saved.HeldItem!=null&&saved.HeldItem.Exists&&saved.HeldItem.ItemID==id)return true;if(saved.InventoryItems!=null&&saved.InventoryItems.Any(item=>item!=null&&item.Exists&&item.ItemID==id))return true;}return false;}internal static void Killed(Creature creature){if(!creature||!creature.IsServerInitialized||creature._hp.Value>0)return;var actor=creature.GetComponent<FrostboundActor>();if(actor&&actor.Temporary)return;bool grantedCore=QuestTokenPresent(217),grantedHeart=QuestTokenPresent(218);foreach(var player in PlayerManager.AlivePlayers)if(player&&Vector3.Distance(player.Transform.position,creature.transform.position)<=180){var p=Get(player);if(p==null||!p.Unlocked)continue;if(creature.ID>=209&&creature.ID<=211)p.Hunts|=1<<(creature.ID-209);if(creature.ID==212&&p.WardenAccepted&&(p.Hunts&7)==7){p.WardenKilled=true;if(!p.CoreIdentified&&!grantedCore){FrostboundPack.Instance.Give(player,217);p.CoreGranted=true;grantedCore=true;}}if(creature.ID==213&&p.FinalAccepted){p.WyvernDefeated=true;if(!p.HeartTurnedIn&&!grantedHeart){FrostboundPack.Instance.Give(player,218);p.HeartGranted=true;grantedHeart=true;}}}RustwaterProgression.Commit();}internal static bool CanSummon(Player player,byte id,Vector3 altar){return FrostboundRituals.CanSummon(player,id,altar);}internal static void Shutdown(){
// Resets every static field. Clearing bound lets Bind run again, and clearing replyNet forces
// RegisterReplies to run again.
if(replyNet)replyNet.ClientManager.UnregisterBroadcast<FrostboundQuestReply>(ReceiveReply);replyNet=null;if(bound)UnityEngine.Object.Destroy(bound);bound=null;npcs.Clear();lastTalk.Clear();offers.Clear();replies.Clear();migrationDirty=false;}
/// <summary>
/// Returns null when the player has no progression. It creates, migrates and unlocks the data
/// lazily. Changes only set migrationDirty, and Tick saves them.
/// </summary>
internal static FrostboundProgress Get(Player player){var p=RustwaterProgression.Get(player);if(p==null)return null;if(p.Frostbound==null)p.Frostbound=new FrostboundProgress();if(FrostboundQuestRules.Migrate(p.Frostbound))migrationDirty=true;if(!p.Frostbound.Unlocked&&RustwaterProgression.HasIsland7Access()){p.Frostbound.Unlocked=true;migrationDirty=true;}return p.Frostbound;}
/// <summary>
/// Each patch names a method in this class. Begin and End wrap the RPC reader, so caller is set
/// only during HandIn's logic.
/// </summary>
internal static string Text(string ru,string en)=>JaltanixLocalization.Text(ru,en);internal static string BaitText(byte id){var d=FrostboundDefinitions.Get(id);return JaltanixBaitRules.Describe(id,Text(d.RussianDescription,d.EnglishDescription),FaunaNames.Russian);}internal static void Start(Harmony h){Add(h,typeof(NPC),"OnInteract","Talk");Add(h,typeof(NPC),"OnTriggerStay","Trigger");Add(h,typeof(NPC),"SetNpcText","Dialogue");Add(h,typeof(Server),"RpcReader___TakeItemFromNpc___1382779195","Begin","End");Add(h,typeof(Server),"RpcLogic___TakeItemFromNpc___1382779195","HandIn");Add(h,typeof(Bait),"AddItemOnBait",null,"Hooked");Add(h,typeof(Item),"SetSyncedHolder",null,"Collected");Add(h,typeof(NPCInteractable),"Hover",null,"Hover");}private static void Add(Harmony h,Type type,string method,string pre=null,string post=null)=>h.Patch(AccessTools.Method(type,method),pre==null?null:new HarmonyMethod(typeof(FrostboundQuests),pre),post==null?null:new HarmonyMethod(typeof(FrostboundQuests),post));
/// <summary>
/// Finds the island entry by its scene file name, ignoring case, through reflection. It unlocks the
/// entry's index plus one. Any missing type, field or island info returns false.
/// </summary>
internal static bool UnlockNavigation(){if(!OnlineIslandManager.Instance)return false;var host=AccessTools.TypeByName("ExtraIslands.ExtraIslandsHost");if(host==null)return false;var field=AccessTools.Field(host,"Extras");var extras=field==null?null:field.GetValue(null)as System.Collections.IEnumerable;if(extras==null)return false;foreach(var e in extras)if(string.Equals(System.IO.Path.GetFileNameWithoutExtension((string)AccessTools.Field(e.GetType(),"ScenePath").GetValue(e)),"JALTANIX_Island_07",StringComparison.OrdinalIgnoreCase)){byte i=(byte)AccessTools.Field(e.GetType(),"Index").GetValue(e);if(IslandManager.GetIslandInfo(i)==null)return false;OnlineIslandManager.Instance.UnlockIsland((byte)(i+1));return true;}return false;}
/// <summary>
/// Registration is repeated each tick because RegisterReplies returns early when unchanged.
/// Unlocking is server-only and needs the final boss turned in with the chart held. Changes are
/// saved once per tick.
/// </summary>
internal static void Tick(){var pack=FrostboundPack.Instance;if(pack==null||!pack.Net)return;RegisterReplies(pack.Net);JaltanixSharedQuests.Tick(pack.Net);if(!pack.Net.IsServerStarted)return;bool unlocked=false;foreach(var p in PlayerManager.AlivePlayers){if(!p)continue;var r=RustwaterProgression.Get(p);var f=Get(p);if(r==null||f==null)continue;bool charted=r.FinalBossTurnedIn&&r.NextIslandChart;if(!f.Unlocked&&charted&&UnlockNavigation()){f.Unlocked=true;r.NextIslandChartRedeemed=true;unlocked=true;}}UpdateOffers();if(unlocked||migrationDirty){migrationDirty=false;RustwaterProgression.Commit();}}
/// <summary>
/// Fails rather than overwrite native NPCs that already use 203–205.
/// </summary>
internal static void Bind(Transform island){if(bound||!NPCManager.Instance)return;var ids=(Dictionary<byte,NPC>)AccessTools.Field(typeof(NPCManager),"_idToNpc").GetValue(null);foreach(byte id in new byte[]{203,204,205})if(ids.ContainsKey(id)&&ids[id])throw new InvalidOperationException("Island7 NPC ID collision "+id);
// The parent stays inactive while clones are set up, so their components do not activate until the
// id and quests are written.
bound=new GameObject("Frostbound NPCs");bound.SetActive(false);bound.transform.SetParent(island,false);
// Parallel arrays: index i gives name, prefab and id 203+i.
string[] names={"Eira","Holt","Lynn"};string[] prefabs={"npcs/island4/StoreClerc NPC","npcs/island4/WeaponSeller NPC","npcs/island4/Seagull NPC"};
// Clone 0 keeps native quests but must have a Money quest. The others lose theirs. Quest markers
// are hidden, and each NPC is entered in npcs for HandIn and ReceiveReply.
for(int i=0;i<3;i++){var prefab=Resources.Load<GameObject>(prefabs[i]);if(!prefab)throw new InvalidOperationException("Missing native NPC "+prefabs[i]);var clone=UnityEngine.Object.Instantiate(prefab,bound.transform,false);clone.name=names[i];clone.transform.position=FrostboundPack.Instance.Position(names[i]);var npc=clone.GetComponent<NPC>();FaunaPack.Write(npc,"_id",(byte)(203+i));if(i==0){if(!npc.Quests.Any(quest=>quest&&quest.Type==QuestType.Money))throw new InvalidOperationException("Island7 seller native Money quest missing");}else FaunaPack.Write(npc,"_quests",new List<NPCQuest>());var questMarker=FaunaPack.Read<QuestInteractable>(npc,"questInteractable");if(questMarker)questMarker.gameObject.SetActive(false);npcs[(byte)(203+i)]=npc;clone.AddComponent<FrostboundNpcPresentation>();JaltanixNpcSpeech.Bind(npc);}bound.SetActive(true);}
}}
