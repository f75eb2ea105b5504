/*
 * Adds a vertical foregrip attachment through Harmony patches. The native compensator definition
 * is cloned into the game's attachment list, and attachment queries for it are intercepted so the
 * grip's owned and equipped flags live in a JaltanixGripState component on each compatible weapon
 * instead of native attachment data. Recoil getters are scaled while the grip is equipped.
 * Purchases reach Buy through the server's buy-attachment handler, which checks the holder,
 * proximity, rail conflicts and request rate before toggling the grip. Tick rebroadcasts grip
 * state from the server each second, and saves go through Capture, then CaptureSave, with Load
 * reading the records back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.Rendering;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class JaltanixVerticalForegrip
    {
        /// <summary>
        /// Charged in StashBucks by Buy only when the grip is not already owned and equipped.
        /// </summary>
        internal const int Cost = 3000000;
        /// <summary>
        /// Multipliers keep 55% of vertical and 65% of horizontal recoil; for example, a screen
        /// recoil of (2, 4) becomes (1.3, 2.2).
        /// </summary>
        internal const float Vertical = .55f;
        internal const float Horizontal = .65f;
        /// <summary>
        /// Null until Register runs; every patch compares against it by reference, so other
        /// attachments fall through to native code.
        /// </summary>
        internal static AttachmentInfo Info;
        /// <summary>
        /// Once set, Register returns immediately on later GameInfo.Awake calls.
        /// </summary>
        internal static Transform Display;
        /// <summary>
        /// Tick walks this set and skips entries whose state or weapon is destroyed or not spawned.
        /// </summary>
        internal static readonly HashSet<JaltanixGripState> Live = new HashSet<JaltanixGripState>();
        static NetworkManager net;
        /// <summary>
        /// Filled by Capture while items are serialized, keyed by the SavedItem instance;
        /// CaptureSave consumes it and then clears it.
        /// </summary>
        static readonly Dictionary<SavedItem, CapturedGrip> captured = new Dictionary<SavedItem, CapturedGrip>();
        /// <summary>
        /// Client side: the last accepted reply per weapon ObjectId, applied on every Tick.
        /// </summary>
        static readonly Dictionary<int, JaltanixGripReply> received = new Dictionary<int, JaltanixGripReply>();
        /// <summary>
        /// Last accepted request time per connection, used for the 0.35 second throttle in Buy.
        /// </summary>
        static readonly Dictionary<NetworkConnection, float> requests = new Dictionary<NetworkConnection, float>();
        /// <summary>
        /// Connection whose buy RPC is being read, set only between Begin and End; when null, Buy
        /// accepts only the local player.
        /// </summary>
        static NetworkConnection caller;
        /// <summary>
        /// Next unscaled time at which the server rebroadcasts every live grip.
        /// </summary>
        static float syncAt;
        static Material bodyMaterial;
        static Material edgeMaterial;

        internal static void Install(Harmony h)
        {
            // The recoil postfixes run at the lowest priority, so the scaling applies to values
            // other patches have already adjusted.
            JaltanixForegripHandPose.Install(h);
            h.Patch(AccessTools.Method(typeof(GameInfo), "Awake"),
                postfix: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(Register)) { priority = Priority.Last });
            Patch(h, typeof(Attachments), nameof(Attachments.InitAttachments), null, nameof(Init));
            Patch(h, typeof(Attachments), "CanAttach", nameof(CanAttach));
            Patch(h, typeof(Attachments), "HasAttachment", nameof(Has));
            Patch(h, typeof(Attachments), "SetAttachment", nameof(Set));
            Patch(h, typeof(Attachments), "GetAttachmentCost", nameof(Price));
            Patch(h, typeof(Attachments), "GetAttachmentInfo", null, nameof(InfoText));
            h.Patch(AccessTools.Method(typeof(Attachments), "get_ScreenRecoilAmount"),
                postfix: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(VectorRecoil)) { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(Attachments), "get_ModelRecoilRot"),
                postfix: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(VectorRecoil)) { priority = Priority.Last });
            h.Patch(AccessTools.Method(typeof(Attachments), "get_ModelRecoilPos"),
                postfix: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(PositionRecoil)) { priority = Priority.Last });
            // End runs as a finalizer, so caller is cleared even if reading the RPC throws and
            // cannot leak into a later Buy.
            h.Patch(AccessTools.Method(typeof(Server), "RpcReader___BuyAttachment___2937188526"),
                prefix: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(Begin)), finalizer: new HarmonyMethod(typeof(JaltanixVerticalForegrip), nameof(End)));
            Patch(h, typeof(Server), "RpcLogic___BuyAttachment___2937188526", nameof(Buy), nameof(Bought));
            Patch(h, typeof(SaveManager), nameof(SaveManager.ItemToSavedItem), null, nameof(Capture));
            Patch(h, typeof(Attachments), nameof(Attachments.LoadFromSave), null, nameof(Load));
        }
        static void Patch(Harmony h, Type type, string name, string prefix = null, string postfix = null)
        {
            // A null method name leaves that side of the patch empty.
            h.Patch(AccessTools.Method(type, name), prefix == null ? null : new HarmonyMethod(typeof(JaltanixVerticalForegrip), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(JaltanixVerticalForegrip), postfix));
        }
        internal static void Register()
        {
            if (Display) return;
            // Info survives a failed template build, so the definition is cloned and added to the
            // list at most once.
            if (!Info)
            {
                AttachmentInfo native = Resources.Load<AttachmentInfo>("attachments/Compensator");
                if (!native) throw new InvalidOperationException("Native compensator attachment definition unavailable");
                Info = UnityEngine.Object.Instantiate(native); Info.name="jaltanix.vertical_foregrip"; WeaponPack.Write(Info,"_name","Vertical Foregrip"); WeaponPack.Write(Info,"_nameLocalized",JaltanixLocalization.Name(Info.name,"Вертикальная рукоятка","Vertical Foregrip"));
                WeaponPack.Write(Info,"_descriptionLocalized",JaltanixLocalization.Name(Info.name+".description","Отдача: вертикальная −45%, горизонтальная −35%. Нижняя планка.","Vertical recoil −45%, horizontal recoil −35%. Underbarrel rail."));
                // Buy receives the attachment index as a byte, so the list must hold fewer than
                // 255 entries before the grip is appended.
                var all=(List<AttachmentInfo>)AccessTools.Field(typeof(GameInfo),"_allAttachments").GetValue(null); if(all.Count>=255)throw new InvalidOperationException("Attachment index overflow"); all.Add(Info);
            }
            // The template sits under an inactive root that persists across scene loads and uses
            // layer 0.
            var root=new GameObject("JALTANIX foregrip template"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root); Display=Model(root.transform,0);
        }
        internal static bool Compatible(Weapon weapon)
        {
            // The ID checks run before the name test, so ID 241 is rejected even when its name
            // matches; for example, ID 100 named "Sniper Rifle" passes on its name alone.
            if (weapon && weapon.ID >= 243 && weapon.ID <= 246) return true;
            if (!weapon) return false;
            if (weapon.ID == 242 || weapon.ID == 240 || weapon.ID == 54 || weapon.ID == 69) return true;
            if (weapon.ID == 241) return false;
            string n=weapon.name;
            return n.IndexOf("Assault",StringComparison.OrdinalIgnoreCase)>=0 || n.IndexOf("Automatic",StringComparison.OrdinalIgnoreCase)>=0 || n.IndexOf("Sniper",StringComparison.OrdinalIgnoreCase)>=0;
        }
        static void Init(Attachments __instance, Weapon weapon)
        {
            if (!Compatible(weapon)) return;
            // Reuses an existing state component so repeated Init calls do not stack components.
            JaltanixGripState state=weapon.GetComponent<JaltanixGripState>(); if(!state)state=weapon.gameObject.AddComponent<JaltanixGripState>(); state.Weapon=weapon;
        }
        static bool CanAttach(Attachments __instance, AttachmentInfo info, ref bool __result)
        {
            // Returning true runs the native method; for the grip the result is set here and the
            // native method is skipped.
            if (info != Info || !Info) return true; __result=Compatible(__instance.Weapon); return false;
        }
        static bool Has(Attachments __instance, AttachmentInfo info, ref bool __result)
        {
            if (info != Info || !Info) return true; __result=Equipped(__instance.Weapon); return false;
        }
        /// <summary>
        /// Returning false skips the native SetAttachment for the grip, which keeps grip state only
        /// in JaltanixGripState.
        /// </summary>
        static bool Set(AttachmentInfo info) { return !Info || info!=Info; }
        static bool Price(Attachments __instance, AttachmentInfo info, ref int __result)
        {
            // Incompatible weapons report 0, which Buy treats as a refusal because it requires a
            // positive cost.
            if (info!=Info || !Info)return true;__result=Compatible(__instance.Weapon)?Cost:0;return false;
        }
        internal static void Migrate(RustwaterProgression.World world)
        {
            // Resets each player's reusable foregrip flag and marks the ownership record as
            // version 2.
            foreach(var p in world.Players) if(p!=null){ if(p.ReusableAttachments==null)p.ReusableAttachments=new JaltanixAttachmentOwnership(); p.ReusableAttachments.VerticalForegrip=false; p.ReusableAttachments.Version=2;}
            // Only equipped records are kept, because Load grants ownership only from an equipped
            // record.
            world.Foregrips.RemoveAll(g=>g==null||!g.Equipped);
        }
        static void InfoText(Attachments __instance, ref string __result)
        {
            if(!Equipped(__instance.Weapon))return;
            string line=FrostboundQuests.Text("Вертикальная рукоятка","Vertical Foregrip");
            string header="<b>"+LocalizationManager.AttachmentsLocalized.GetLocalizedString()+"</b>";
            // When the localized attachments header is already present, only a newline is added;
            // otherwise a blank line and the header come before the grip line.
            __result=__result.TrimEnd()+(__result.Contains(header)?"\n":"\n\n"+header+"\n")+line;
        }
        internal static bool Equipped(Weapon weapon)
        {
            // Both flags are required, so an owned but unequipped grip has no effect.
            var state=weapon ? weapon.GetComponent<JaltanixGripState>() : null; return state && state.Owned && state.Equipped;
        }
        static void VectorRecoil(Attachments __instance, ref Vector2 __result)
        {
            // Shared by the screen recoil and model rotation getters: x is horizontal and y is
            // vertical.
            if(Equipped(__instance.Weapon))__result=new Vector2(__result.x*Horizontal,__result.y*Vertical);
        }
        static void PositionRecoil(Attachments __instance, ref Vector3 __result)
        {
            // Both y and z are scaled by the vertical factor.
            if(Equipped(__instance.Weapon))__result=new Vector3(__result.x*Horizontal,__result.y*Vertical,__result.z*Vertical);
        }
        static void Begin(NetworkConnection conn){caller=conn;}
        static void End(){caller=null;}
        static bool Buy(Server __instance, Weapon __0, byte __1, out bool __state)
        {
            // Off the server, or with an out-of-range index, the native logic runs unchanged.
            __state=false;if(!__instance.IsServerInitialized||__1>=GameInfo.AllAttachments.Count)return true;
            AttachmentInfo info=GameInfo.AllAttachments[__1];if(!info)return true;
            Weapon weapon=__0; JaltanixGripState grip=weapon?weapon.GetComponent<JaltanixGripState>():null;
            LaserSight laser=weapon?WeaponPack.Read<LaserSight>(weapon.Attachments,"_laserSight"):null;
            // Three cases are intercepted: the grip, the holographic sight, and the native laser
            // while the grip already occupies the rail.
            bool foregrip=Info && info==Info,holo=JaltanixHolographic.Info && info==JaltanixHolographic.Info,occupy=grip && grip.Equipped && laser && info==laser.Info;
            if(!foregrip&&!holo&&!occupy)return true; Player player=weapon?weapon.Holder:null;
            // Returning false skips the native purchase. The buyer must be alive, holding this
            // weapon as its synced holder, and the owner of the calling connection.
            if(!player||!player.IsServerInitialized||player.Vitals.Health<=0||player.Holding.HeldItem!=weapon||weapon.SyncedHolder!=player||(caller!=null?player.Owner!=caller:player!=Player.LocalPlayer))return false;
            // A matching active purchasable must be within 5.5 units, in one of the permitted
            // scenes; the Island 9 scene additionally needs TempestServices approval.
            bool proximity=UnityEngine.Object.FindObjectsByType<AttachmentPurchasable>(FindObjectsInactive.Exclude).Any(p=>p.isActiveAndEnabled && WeaponPack.Read<AttachmentInfo>(p,"_info")==info && Vector3.Distance(p.transform.position,player.Transform.position)<5.5f && (p.gameObject.scene.name=="JALTANIX_Island_07"||(weapon.ID is>=243 and <=244 && p.gameObject.scene.name=="JALTANIX_Island_08")||(p.gameObject.scene.name=="JALTANIX_Island_09" && Island9.TempestServices.Valid(player))));
            if(!proximity || !weapon.Attachments.CanAttach(info))return false;
            // The grip and the laser share the underbarrel rail, so either one blocks the other.
            if(occupy||(foregrip && weapon.Attachments.LaserSight)){RustwaterServices.Feedback(player,FrostboundQuests.Text("Нижняя планка занята. Сначала снимите другое оборудование.","Underbarrel rail occupied. Remove the other attachment first."));return false;}
            // Only accepted requests update the timestamp; a second request 0.2 seconds later is
            // dropped.
            if(requests.TryGetValue(player.Owner,out float previous)&&Time.unscaledTime-previous<.35f)return false;requests[player.Owner]=Time.unscaledTime;
            // The holographic sight continues to native logic, with __state telling Bought to
            // commit progression.
            if(holo){if(weapon.Attachments.HasAttachment(info))return false;__state=true;return true;}
            // The mounted model is created lazily and hidden; Present later decides its
            // visibility.
            if(!grip)return false;if(!grip.Model){grip.Model=Mount(weapon);grip.Model.gameObject.SetActive(false);} bool had=grip.Equipped&&grip.Owned;
            // Acts as a toggle: a first buy charges Cost and sets both flags, and a second buy
            // clears both flags without a refund, so equipping again charges again. The new state
            // is broadcast and committed immediately.
            if(!had){int cost=weapon.Attachments.GetAttachmentCost(info);if(cost<=0||!MoneyManager.CanAfford(cost,Currency.StashBucks))return false;MoneyManager.RemoveMoney(cost,player,Currency.StashBucks);} grip.Owned=grip.Equipped=!had;grip.Present();Send(grip);RustwaterProgression.Commit();return false;
        }
        static void Bought(Weapon __0, byte __1, bool __state)
        {if(__state&&__0&&__0.Attachments.HasAttachment(GameInfo.AllAttachments[__1]))RustwaterProgression.Commit();}
        static Transform Model(Transform parent,int layer)
        {
            // Materials are created on the first call and shared by every later model.
            if(!bodyMaterial){bodyMaterial=JaltanixHolographic.Matte("JALTANIX grip polymer",new Color(.095f,.105f,.095f,1));edgeMaterial=JaltanixHolographic.Matte("JALTANIX grip rail hardware",new Color(.22f,.24f,.25f,1));}
            var root=new GameObject("Vertical foregrip").transform;root.SetParent(parent,false);root.gameObject.layer=layer;root.gameObject.AddComponent<JaltanixAttachmentPresentationMarker>();
            JaltanixAttachmentGeometry.Box(root,"Underbarrel mount",new Vector3(0,-.007f,0),new Vector3(.046f,.014f,.060f),.004f,edgeMaterial,layer);
            JaltanixAttachmentGeometry.Box(root,"Contoured grip",new Vector3(0,-.062f,-.003f),new Vector3(.033f,.103f,.039f),.009f,bodyMaterial,layer);
            JaltanixAttachmentGeometry.Box(root,"Grip heel",new Vector3(0,-.115f,-.003f),new Vector3(.038f,.011f,.043f),.004f,bodyMaterial,layer);
            // Four ribs at y of −.035, −.052, −.069 and −.086.
            for(int i=0;i<4;i++)JaltanixAttachmentGeometry.Box(root,"Grip texture rib",new Vector3(0,-.035f-i*.017f,-.003f),new Vector3(.035f,.003f,.041f),.001f,edgeMaterial,layer);
            JaltanixVisualQuality.Grip(root,bodyMaterial,edgeMaterial);
            return root;
        }
        internal static Transform Mount(Weapon weapon)
        {
            // A weapon's own UnderbarrelSocket is preferred; otherwise the grip hangs under the
            // native laser sight's parent.
            var owner=weapon.GetComponent<JaltanixWeapon>();var bespoke=owner && owner.Visual ? owner.Visual.Find("UnderbarrelSocket") : null;
            Transform socket=bespoke;
            if(!socket){var railLaser=WeaponPack.Read<LaserSight>(weapon.Attachments,"_laserSight");if(!railLaser)throw new InvalidOperationException("Compatible rifle lacks underbarrel mount");socket=railLaser.transform.parent;}
            var m=Model(socket,weapon.gameObject.layer);
            if(bespoke){m.localRotation=Quaternion.identity;m.localScale=Vector3.one;}
            else{var laser=WeaponPack.Read<LaserSight>(weapon.Attachments,"_laserSight");var points=WeaponPack.Read<List<BarrelAttachment>>(weapon.Attachments,"_barrelAttachments");m.position=laser.transform.position;m.rotation=points[0].FirePoint.rotation;Vector3 local;if(weapon.ID==54)local=new Vector3(0,-.0221f,-.135f);else if(weapon.ID==69)local=new Vector3(0,-.0138f,-.065f);else if(weapon.ID==70)local=SniperHandguard(weapon,points[0].FirePoint);else local=NativeRail(laser,points[0].FirePoint);m.position=points[0].FirePoint.position+m.rotation*local;}
            // Cancels the parent's world scale so the grip keeps its modeled size; a lossy scale
            // of (2, 2, .5) multiplies the local scale by (.5, .5, 2).
            Vector3 scale=m.lossyScale;m.localScale=Vector3.Scale(m.localScale,new Vector3(1/Mathf.Abs(scale.x),1/Mathf.Abs(scale.y),1/Mathf.Abs(scale.z)));
            // The grip's renderers are appended to the weapon's renderer list so they are handled
            // with the weapon's own.
            var renderers=new List<Renderer>(WeaponPack.Read<List<Renderer>>(weapon,"_renderers"));renderers.AddRange(m.GetComponentsInChildren<Renderer>(true));WeaponPack.Write(weapon,"_renderers",renderers);
            // Each sight hides the grip along with its other objects while the sniper UI is shown.
            foreach(var sight in WeaponPack.Read<List<Sight>>(weapon.Attachments,"_sights")) if(sight){var handledBySight=new List<GameObject>(sight.DisableWhenSniperUi);handledBySight.Add(m.gameObject);WeaponPack.Write(sight,"_disableWhenSniperUi",handledBySight.ToArray());}
            var pose=weapon.GetComponent<JaltanixForegripHandPose>();if(!pose)pose=weapon.gameObject.AddComponent<JaltanixForegripHandPose>();pose.Bind(weapon,m);
            return m;
        }
        static Vector3 NativeRail(LaserSight laser,Transform muzzle)
        {
            // any stays true until the first corner is seen, which seeds the bounds.
            bool any=true;Bounds range=new Bounds();var rotation=Quaternion.Inverse(muzzle.rotation);
            // Every corner of each laser mesh's bounds is moved into muzzle-local space and
            // accumulated into one box.
            foreach(var filter in laser.GetComponentsInChildren<MeshFilter>(true))if(filter.sharedMesh){var mesh=filter.sharedMesh.bounds;for(int i=0;i<8;i++){var corner=mesh.center+Vector3.Scale(mesh.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));corner=rotation*(filter.transform.TransformPoint(corner)-muzzle.position);if(any){range=new Bounds(corner,Vector3.zero);any=false;}else range.Encapsulate(corner);}}
            // The grip is placed at the top of that box, at its middle along the barrel.
            if(any)throw new InvalidOperationException("Compatible rifle lacks visible native underbarrel geometry");return new Vector3(0,range.max.y,range.center.z);
        }
        static Vector3 SniperHandguard(Weapon weapon,Transform muzzle)
        {
            float lower=float.PositiveInfinity;var rotation=Quaternion.Inverse(muzzle.rotation);
            // Skinned meshes other than the hands are baked in their current pose; vertices within
            // .045 sideways and .020 of z = −.385 are sampled, and the lowest y is kept.
            foreach(var skin in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if(skin!=weapon.HandsMesh && skin.sharedMesh){var baked=new Mesh();skin.BakeMesh(baked);foreach(var point in baked.vertices){var local=rotation*(skin.transform.TransformPoint(point)-muzzle.position);if(Mathf.Abs(local.x)<.045f&&Mathf.Abs(local.z+.385f)<.020f)lower=Mathf.Min(lower,local.y);}UnityEngine.Object.Destroy(baked);}
            if(float.IsPositiveInfinity(lower))throw new InvalidOperationException("Native sniper front handguard surface missing");
            // A lowest y of −.030 gives an offset of (0, −.0295, −.385).
            return new Vector3(0,lower+.0005f,-.385f);
        }
        internal static void Tick(NetworkManager manager)
        {
            if(!manager)return;
            // A new manager triggers Shutdown, which unregisters from the old one, before
            // serializers and the client broadcast handler are registered again.
            if(net!=manager){Shutdown();net=manager;GenericWriter<JaltanixGripReply>.SetWrite((w,p)=>{w.WriteInt32(p.Item);w.WriteBoolean(p.Owned);w.WriteBoolean(p.Equipped);});GenericReader<JaltanixGripReply>.SetRead(r=>new JaltanixGripReply{Item=r.ReadInt32(),Owned=r.ReadBoolean(),Equipped=r.ReadBoolean()});net.ClientManager.RegisterBroadcast<JaltanixGripReply>(Receive);}
            // With neither server nor client running, received replies and request times are
            // dropped.
            if(!net.IsServerStarted&&!net.IsClientStarted){received.Clear();requests.Clear();return;}
            // At most one pulse per second: a pulse at t = 10.2 sets the next pulse for 11.2.
            bool pulse=Time.unscaledTime>=syncAt;if(pulse)syncAt=Time.unscaledTime+1;
            // The server sends on a pulse, clients copy the last reply, and both call Present
            // every tick.
            foreach(var state in Live) if(state && state.Weapon && state.Weapon.IsSpawned){if(net.IsServerStarted){if(pulse)Send(state);}else if(received.TryGetValue(state.Weapon.ObjectId,out var reply)){state.Owned=reply.Owned;state.Equipped=reply.Equipped;}state.Present();}
        }
        static void Send(JaltanixGripState state){if(net&&net.IsServerStarted&&state.Weapon.IsSpawned)net.ServerManager.Broadcast(new JaltanixGripReply{Item=state.Weapon.ObjectId,Owned=state.Owned,Equipped=state.Equipped});}
        /// <summary>
        /// A reply claiming equipped without owned is ignored, so the previous state is kept.
        /// </summary>
        static void Receive(JaltanixGripReply reply,Channel channel){if(reply.Equipped&&!reply.Owned)return;received[reply.Item]=reply;}
        static void Capture(Item __1, SavedItem __result)
        {if(!__1||!__1.Weapon)return;var state=__1.GetComponent<JaltanixGripState>();captured[__result]=new CapturedGrip{Owned=state&&state.Owned,Equipped=state&&state.Equipped};}
        internal static void CaptureSave(RustwaterProgression.World world)
        {
            var save=SaveManager.CurServerSave;if(save==null)return;var kept=new List<JaltanixGripSave>();
            // Held items use slot −1 and inventory items use their slot, both with world index −1;
            // Load searches with the same keys.
            foreach(var p in save.Players){SaveGrip(world,kept,p.HeldItem,p.SteamID,-1,-1);foreach(var item in p.InventoryItems)SaveGrip(world,kept,item,p.SteamID,item.InventorySlot,-1);}
            // World items use player 0, slot 0 and their list index.
            for(int i=0;i<save.WorldItems.Count;i++)SaveGrip(world,kept,save.WorldItems[i].Item,0,0,i);
            world.Foregrips=kept;captured.Clear();
        }
        static void SaveGrip(RustwaterProgression.World world,List<JaltanixGripSave> result,SavedItem item,ulong player,int slot,int index)
        {
            if(item==null||!item.Exists)return;
            // A captured state takes priority, and an unowned grip is dropped; an uncaptured item
            // keeps its previous record with the same key.
            if(captured.TryGetValue(item,out var state)){if(state.Owned)result.Add(new JaltanixGripSave{Player=player,Slot=slot,WorldIndex=index,Item=item.ItemID,Equipped=state.Equipped});return;}
            var previous=world.Foregrips.FirstOrDefault(g=>g.Player==player&&g.Slot==slot&&g.WorldIndex==index&&g.Item==item.ItemID);if(previous!=null)result.Add(previous);
        }
        static void Load(Attachments __instance, SavedItem __0)
        {
            SavedItem save=__0;Weapon weapon=__instance.Weapon;if(!Compatible(weapon)||save==null)return;
            var world=SaveManager.CurServerSave;var current=RustwaterProgression.CurrentWorld();if(world==null||current==null)return;
            ulong player=0;int slot=0,index=-1;bool found=false;
            // Searches the held item, then inventories, then world items, matching the keys
            // CaptureSave wrote.
            foreach(var p in world.Players){if(p.HeldItem==save){player=p.SteamID;slot=-1;found=true;break;}foreach(var item in p.InventoryItems)if(item==save){player=p.SteamID;slot=item.InventorySlot;found=true;break;}if(found)break;}
            if(!found)for(int i=0;i<world.WorldItems.Count;i++)if(world.WorldItems[i].Item==save){index=i;found=true;break;}
            var grip=weapon.GetComponent<JaltanixGripState>();if(!grip)grip=weapon.gameObject.AddComponent<JaltanixGripState>();
            var saved=found?current.Foregrips.FirstOrDefault(g=>g.Player==player&&g.Slot==slot&&g.WorldIndex==index&&g.Item==save.ItemID):null;
            // With no record found, the grip is neither owned nor equipped.
            grip.Owned=grip.Equipped=saved!=null&&saved.Equipped;grip.Present();
        }
        internal static void Shutdown()
        {
            // Resets all static state, so the next Tick with a manager re-registers from scratch.
            if(net)net.ClientManager.UnregisterBroadcast<JaltanixGripReply>(Receive);net=null;received.Clear();requests.Clear();captured.Clear();syncAt=0;caller=null;
        }
        struct CapturedGrip{internal bool Owned,Equipped;}
    }
}
