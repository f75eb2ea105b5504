/*
 * Adds four firearms with IDs 243 to 246 by cloning the stock assault rifle prefab into hidden
 * templates, retuning each clone from the Definitions table, and registering the clones in
 * GameInfo's item lookups and in a FishNet prefab collection of their own. Start installs Harmony
 * patches that supply the new items' names, audio, attachment rules, rotary firing and shot
 * effects. TryRegister does nothing until the game's item table is loaded and exactly one idle
 * NetworkManager exists, and it makes at most one attempt per second. RegisterAudio is a static
 * patch, so it reaches the asset bundle through the static instance. Dispose removes the patches
 * and undoes each registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;
using UnityEngine.InputSystem;
using TORTENEX.DLC.JALTANIX.Progression;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    /// <summary>
    /// Runs as a core module: Start sets up the patches, TryRegister adds the content, and Dispose
    /// tears both down.
    /// </summary>
    internal sealed class NewJaltanixWeaponPack : ICoreModule, IDisposable
    {
        /// <summary>
        /// Holds the fixed stats for one new weapon. Build copies these values onto the cloned
        /// prefab, and the Name and Russian patches read them back by ID.
        /// </summary>
        internal sealed class Definition
        {
            internal byte ID; internal string Name, English, Russian; internal int Magazine, Damage;
            internal float Interval, Spread, Reload, Recoil; internal bool Auto;
            internal Definition(byte id, string name, string en, string ru, int mag, int damage, float interval, float spread, float reload, float recoil, bool auto)
            {
                ID=id; Name=name; English=en; Russian=ru; Magazine=mag; Damage=damage;
                Interval=interval; Spread=spread; Reload=reload; Recoil=recoil; Auto=auto;
            }
        }
        /// <summary>
        /// The entries must stay in ascending ID order starting at 243, because Get finds an entry
        /// by subtracting 243 from the ID.
        /// </summary>
        internal static readonly Definition[] Definitions =
        {
            new Definition(243,"Blackfin","Blackfin DMR","Чернопёр",15,235,.30f,.16f,2.9f,1.30f,false),
            new Definition(244,"Ironstorm","Ironstorm LMG","Стальной Шторм",60,115,.105f,1.65f,4.4f,1.70f,true),
            new Definition(245,"AbyssLance","Abyss Lance .50","Копьё Бездны",5,1150,1.65f,.06f,4.6f,3.60f,false),
            new Definition(246,"Maelstrom","Maelstrom","Мальстрём",150,48,.040f,2.1f,5.3f,.55f,true)
        };
        /// <summary>
        /// The FishNet collection ID under which the templates become spawnable. Registration
        /// aborts if a collection with this ID already exists.
        /// </summary>
        internal const ushort Collection=61410;
        private static NewJaltanixWeaponPack instance;
        private CoreLog log; private Harmony harmony; private GameObject root; private AssetBundle bundle;
        private NetworkManager manager; private PrefabObjects prefabs; private bool ready,failed;
        /// <summary>
        /// The earliest realtimeSinceStartup at which TryRegister may make its next attempt.
        /// </summary>
        private float next;
        private readonly Dictionary<byte,Weapon> templates=new Dictionary<byte,Weapon>();
        public string Id=>"jaltanix.newweapons.assets";
        internal static bool IsNew(Item item){ return item && item.ID>=243 && item.ID<=246; }
        /// <summary>
        /// Has no bounds check, so callers first check IsNew. For example, Get(245) returns
        /// Definitions[2], which is AbyssLance.
        /// </summary>
        internal static Definition Get(byte id){ return Definitions[id-243]; }
        public void Start(CoreLog value)
        {
            log=value; instance=this; harmony=new Harmony("jaltanix.tortenex.dlc.newweapons");
            Patch(typeof(Item),"GetName","Name",null);
            Patch(typeof(AudioManager),"Start",null,"RegisterAudio");
            Patch(typeof(AudioManager),"PlayPlayerClip","HandlingAudio",null);
            Patch(typeof(Attachments),"InitAttachments",null,"FitInstance");
            Patch(typeof(Attachments),"OnSightChange",null,"RefreshIronSights");
            Patch(typeof(Attachments),"ToggleSightModels",null,"RefreshIronSights");
            Patch(typeof(Attachments),"CanAttach","CanAttach",null);
            Patch(typeof(Weapon),"PrimaryInput","Primary",null);
            Patch(typeof(Weapon),"PrimaryInputCancel","Release",null);
            Patch(typeof(Weapon),"Shoot","Authorize",null);
            Patch(typeof(Tool),"PlayInspectAnim","AllowInspect",null);
            Patch(typeof(Weapon),"ShootEffects",null,"Shot");
            Patch(typeof(Weapon),"OnDrop","Drop",null);
        }
        private void Patch(Type type,string method,string before,string after)
        {
            // Only postfixes get Priority.Last, so they run after other mods' postfixes on the
            // same method. Prefixes keep the default priority.
            HarmonyMethod postfix=after==null?null:new HarmonyMethod(typeof(NewJaltanixWeaponPack),after){priority=Priority.Last};
            harmony.Patch(AccessTools.Method(type,method),before==null?null:new HarmonyMethod(typeof(NewJaltanixWeaponPack),before),postfix);
        }
        /// <summary>
        /// Reads a static dictionary field of GameInfo by name on each call, so every call sees the
        /// live table.
        /// </summary>
        private static Dictionary<byte,Item> Items(string field)
        { return (Dictionary<byte,Item>)AccessTools.Field(typeof(GameInfo),field).GetValue(null); }
        private static Dictionary<string,Item> Names
        { get { return (Dictionary<string,Item>)AccessTools.Field(typeof(GameInfo),"_nameToSpawnable").GetValue(null); } }
        internal void TryRegister()
        {
            // A successful or failed attempt ends all later tries. Otherwise each attempt pushes
            // the next one at least one second ahead.
            if(ready || failed || Time.realtimeSinceStartup<next) return; next=Time.realtimeSinceStartup+1f;
            // Waits until the spawnable with ID 242 exists and exactly one NetworkManager is
            // present, because registration targets Instances[0].
            if(!GameInfo.GetSpawnable(242) || NetworkManager.Instances.Count!=1) return;
            try
            {
                manager=NetworkManager.Instances[0];
                if(manager.IsClientStarted || manager.IsServerStarted) throw new InvalidOperationException("New weapons must register before a session starts");
                // Passing false to GetPrefabObjects only looks up the collection. A non-null
                // result means the ID is already taken, so registration stops before anything
                // changes.
                if(manager.GetPrefabObjects<SinglePrefabObjects>(Collection,false)) throw new InvalidOperationException("New weapon collection collision: "+Collection);
                // All collision checks run before any state is changed. A clash on the ID or on
                // the lowercase "jaltanix." name therefore aborts with nothing to undo.
                foreach(Definition d in Definitions)
                    if(Items("_idToSpawnable").ContainsKey(d.ID) || Items("_allItems").ContainsKey(d.ID) || Names.ContainsKey("jaltanix."+d.Name.ToLowerInvariant()))
                        throw new InvalidOperationException("New weapon ID collision: "+d.ID);
                bundle=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"tortenex_dlc_jaltanix_newweapons.bundle"));
                if(!bundle) throw new InvalidOperationException("Missing new weapon asset bundle");
                // Templates are parented under an inactive root, so the clones stay inactive in
                // the hierarchy. DontDestroyOnLoad keeps them alive across scene loads.
                root=new GameObject("JALTANIX new weapon templates (no acquisition)"); root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(root);
                // Registers the clips here because the bundle is only set now. An
                // AudioManager.Start postfix that ran earlier would have returned without doing
                // anything.
                RegisterAudio();
                foreach(Definition d in Definitions) templates.Add(d.ID,Build(d));
                // Passing true creates the collection, and the earlier check guarantees it is new.
                // Objects are added in Definitions order, so they take slots 0 to 3.
                prefabs=manager.GetPrefabObjects<SinglePrefabObjects>(Collection,true);
                foreach(Definition d in Definitions) {
                    Weapon w=templates[d.ID]; prefabs.AddObject(w.GetComponent<NetworkObject>(),true,true);
                    Items("_idToSpawnable").Add(d.ID,w); Items("_allItems").Add(d.ID,w); Names.Add(w.name,w);
                }
                ready=true; log.Info("New weapons registered 243/244/245/246; collection61410 slots0/1/2/3; acquisition intentionally absent.");
            }
            catch(Exception e){failed=true;log.Error("New weapon registration failed",e);Remove();}
        }
        /// <summary>
        /// Builds one template from a fresh clone of the donor rifle. If any asset in the bundle is
        /// missing, Require throws and the whole registration fails.
        /// </summary>
        private Weapon Build(Definition d)
        {
            GameObject donor=Resources.Load<GameObject>("Items/Purchasable/Assault Rifle"); Weapon src=donor.GetComponent<Weapon>();
            // The donor must still report ID 54, or the build stops before anything is cloned.
            if(src.ID!=54) throw new InvalidOperationException("New weapon donor identity changed");
            GameObject go=UnityEngine.Object.Instantiate(donor,root.transform,false); go.name="jaltanix."+d.Name.ToLowerInvariant();
            Weapon w=go.GetComponent<Weapon>(); w.SetID(d.ID); JaltanixWeapon marker=go.AddComponent<JaltanixWeapon>();
            marker.DefinitionId=go.name; marker.DisplayName=d.English; marker.Automatic=d.Auto; marker.ReloadSeconds=d.Reload; marker.AudioPrefix=d.Name;
            WeaponInfo donorInfo=WeaponPack.Read<WeaponInfo>(src,"_weaponInfo");
            // Copies the donor's projectile settings but uses this weapon's damage. For ID 245 the
            // force is 2.5 times the donor's.
            WeaponPack.Write(w,"_weaponInfo",new WeaponInfo{Weapon=w,ProjectileType=donorInfo.ProjectileType,ProjectileDamage=d.Damage,ProjectileForce=donorInfo.ProjectileForce*(d.ID==245?2.5f:1),ProjectileGravity=donorInfo.ProjectileGravity,ShootVFX=donorInfo.ShootVFX,BoatForceOverride=donorInfo.BoatForceOverride});
            BulletUpgrade[] u={new BulletUpgrade()}; WeaponPack.Write(u[0],"_damage",d.Damage); WeaponPack.Write(w.Attachments,"_bulletUpgrades",u);
            RustwaterWeaponProgression.ConfigureTemplate(w);
            // Sets the size of an extended magazine: 20 rounds for 243 and 10 for 245. For 244 and
            // 246 it equals the default magazine (60 and 150), and CanAttach rejects the extended
            // mag for those two anyway.
            WeaponPack.Write(w.Attachments,"_defaultAmmoPerMag",d.Magazine); WeaponPack.Write(w.Attachments,"_extendedAmmoPerMag",d.ID==243?20:(d.ID==245?10:d.Magazine));
            WeaponPack.Write(w,"_fullAuto",d.Auto); WeaponPack.Write(w,"_timeBetweenShots",d.Interval); WeaponPack.Write(w,"_spread",d.Spread);
            WeaponPack.Write(w,"_noShootingDuringShootAnim",false); WeaponPack.Write(w,"_noQueueingShots",true);
            // Scales the donor's projectile speed: 1.6 times for 245, 1.3 times for 243, and
            // unchanged otherwise.
            WeaponPack.Write(w,"_projSpeed",WeaponPack.Read<float>(src,"_projSpeed")*(d.ID==245?1.6f:(d.ID==243?1.3f:1)));
            if(!d.Auto) go.AddComponent<JaltanixSemiAuto>();
            // Writes back a new list copied from the clone's sight list, so later changes to this
            // weapon's sights go to a list it owns.
            List<Sight> sights=new List<Sight>(WeaponPack.Read<List<Sight>>(w.Attachments,"_sights")); WeaponPack.Write(w.Attachments,"_sights",sights);
            List<BarrelAttachment> incoming=WeaponPack.Read<List<BarrelAttachment>>(w.Attachments,"_barrelAttachments");
            List<BarrelAttachment> kept=new List<BarrelAttachment>();
            foreach(BarrelAttachment a in incoming){
                // Always keeps barrel entries that have no Info. IDs 244 and 245 keep every barrel
                // attachment, 243 also keeps the suppressor, and 246 keeps only the Info-less
                // entries. Rejected attachments are deactivated.
                if(!a.Info || d.ID==244 || d.ID==245 || (d.ID==243 && a.Info==Resources.Load<AttachmentInfo>("attachments/Suppressor"))) kept.Add(a);
                else a.gameObject.SetActive(false);
            }
            WeaponPack.Write(w.Attachments,"_barrelAttachments",kept);
            foreach(BarrelAttachment a in kept){
                // Scales screen recoil by the weapon's Recoil value on both axes. The exception is
                // 244, whose horizontal factor is 2.2 while its vertical factor is 1.70.
                WeaponPack.Write(a,"_screenRecoilAmount",Vector2.Scale(a.ScreenRecoilAmount,new Vector2(d.ID==244?2.2f:d.Recoil,d.Recoil)));
                WeaponPack.Write(a,"_modelRecoilPos",a.ModelRecoilPos*d.Recoil); WeaponPack.Write(a,"_modelRecoilRot",a.ModelRecoilRot*d.Recoil);
                if(d.ID==245){WeaponPack.Write(a,"_recoilSpringRot",a.RecoilSpringRot*.55f);WeaponPack.Write(a,"_recoilSpringPos",a.RecoilSpringPos*.65f);}
            }
            // Hides the stock rifle mesh, and its layer is later copied onto the imported
            // renderers.
            Renderer original=w.transform.Find("AssaultRifleAnimated/AssaultRifle").GetComponent<Renderer>(); original.enabled=false;
            GameObject visualAsset=Require<GameObject>(d.Name+"Visual");
            Transform imported=BuildNewJaltanixWeapons.CreateVisual(d.Name,visualAsset.GetComponentInChildren<Renderer>(true).sharedMaterial).transform;
            // Lines the imported model up with the first kept barrel's fire point. This assumes at
            // least one barrel attachment was kept.
            imported.SetParent(go.transform,false); imported.name=d.Name+"Visual"; imported.rotation=kept[0].FirePoint.rotation;
            // Passing true to SetParent keeps the world pose, so the alignment to the fire point
            // survives the move under Rig/Gun.
            imported.SetParent(w.SwayTransform.Find("Rig/Gun"),true);
            // Moves the model so that its RightGrip child lands on the centre of the right hand's
            // grip.
            imported.position += JaltanixHandRig.GripCentre(w.HandModelRight)-imported.Find("RightGrip").position;
            marker.Visual=imported;
            marker.VanillaSkinRenderer=donor.transform.Find("AssaultRifleAnimated/AssaultRifle").GetComponent<Renderer>();
            marker.Icon=Require<Texture2D>(d.Name+"Icon");
            List<Renderer> renderers=new List<Renderer>(WeaponPack.Read<List<Renderer>>(w,"_renderers"));
            // Adds the imported renderers to the weapon's renderer list and puts them on the
            // original mesh's layer.
            foreach(Renderer r in imported.GetComponentsInChildren<Renderer>(true)){r.gameObject.layer=original.gameObject.layer;renderers.Add(r);}
            WeaponPack.Write(w,"_renderers",renderers);
            JaltanixSkinCatalog.Bind(w);
            NewJaltanixWeaponMounts.Bind(w,imported,bundle);
            NewJaltanixWeaponPresentation presentation=go.AddComponent<NewJaltanixWeaponPresentation>();
            presentation.Bind(w,imported); NewJaltanixAnimations.Bind(w,d.Reload);
            if(d.ID==244 || d.ID==246) go.AddComponent<NewJaltanixFeed>();
            // Moves the casing particles to the model's EjectionPort with a zero offset and turns
            // them 90 degrees around Y.
            ParticleSystem casings=WeaponPack.Read<ParticleSystem>(w,"_casingParticle"); if(casings){ Transform port=imported.Find("EjectionPort"); casings.transform.SetParent(port,false); casings.transform.localPosition=Vector3.zero; casings.transform.localRotation=Quaternion.Euler(0f,90f,0f); }
            marker.ReloadClip=Require<AudioClip>(d.Name+"_Reload"); presentation.EquipClip=Require<AudioClip>(d.Name+"_Equip"); presentation.InspectClip=Require<AudioClip>(d.Name+"_Inspect");
            foreach(BarrelAttachment a in kept){ bool sup=a.Info==Resources.Load<AttachmentInfo>("attachments/Suppressor");
                // Both the outside and inside fire sounds use one bundle clip, for example
                // "Blackfin_FireSuppressed" when the attachment is the suppressor.
                string sound=d.Name+(sup?"_FireSuppressed":"_Fire"); WeaponPack.Write(a,"_outsideFireSound",sound); WeaponPack.Write(a,"_insideFireSound",sound);
                WeaponPack.Write(a,"_fireSoundCount",1);
                // Sets fire volume to 0.65 for 246 whatever the attachment. Other weapons get 0.68
                // with the suppressor and 1 without it.
                WeaponPack.Write(a,"_fireSoundVolume",d.ID==246?.65f:(sup?.68f:1f));
            }
            // Replaces the donor's reload, fire and inspect audio sequences with new default
            // instances.
            WeaponPack.Write(w,"_reloadAudioSeq",new AudioSequence()); WeaponPack.Write(w,"_reloadLastAudioSeq",new AudioSequence());
            WeaponPack.Write(w,"_fireAudioSeq",new AudioSequence()); WeaponPack.Write(w,"_fireLastAudioSeq",new AudioSequence());
            WeaponPack.Write(w,"_inspectAudioSeq",new AudioSequence());
            // Only the Maelstrom gets the rotary controller. The Primary, Release, Authorize,
            // AllowInspect and Drop patches look this component up on ID 246.
            if(d.ID==246)
            {
                NewJaltanixRotary rotary=go.AddComponent<NewJaltanixRotary>(); rotary.Rotor=imported.Find("Rotor"); rotary.Visual=imported; rotary.Muzzle=kept[0].FirePoint;
                rotary.MotorLoop=Require<AudioClip>("Maelstrom_MotorLoop"); rotary.StartClip=Require<AudioClip>("Maelstrom_MotorStart"); rotary.StopClip=Require<AudioClip>("Maelstrom_MotorStop");
                rotary.LowLoop=Require<AudioClip>("Maelstrom_FiringLoop"); rotary.HighLoop=Require<AudioClip>("Maelstrom_HighRPMLoop");
            }
            return w;
        }
        private T Require<T>(string name) where T : UnityEngine.Object
        {
            T value=bundle.LoadAsset<T>(name); if(!value) throw new InvalidOperationException("Missing new weapon asset: "+name); return value;
        }
        /// <summary>
        /// Runs directly and also as the AudioManager.Start postfix. It returns early while no
        /// bundle is loaded or the clip table is null.
        /// </summary>
        private static void RegisterAudio()
        {
            if(instance==null || !instance.bundle) return;
            Dictionary<string,AudioClip> clips=(Dictionary<string,AudioClip>)AccessTools.Field(typeof(AudioManager),"_realClips").GetValue(null);
            if(clips==null) return;
            foreach(Definition d in Definitions) foreach(string name in new[]{"Fire","FireSuppressed","DryFire","Reload","Equip","AdsIn","AdsOut"}){
                AudioClip clip=instance.Require<AudioClip>(d.Name+"_"+name); clips[d.Name+"_"+name]=clip;
                // Also stores each Fire and FireSuppressed clip under a "1" suffix, for example
                // "Blackfin_Fire1". DryFire does not start with "Fire", so it gets no such copy.
                if(name.StartsWith("Fire",StringComparison.Ordinal)) clips[d.Name+"_"+name+"1"]=clip;
            }
        }
        /// <summary>
        /// Renames clips only while the player holds a new weapon. For example, "AdsIn" becomes
        /// "Blackfin_AdsIn" and "PickUp" becomes "Blackfin_Equip".
        /// </summary>
        private static void HandlingAudio(ref string clip,Player player){
            if(!player || !IsNew(player.Holding.HeldItem)) return;
            if(clip=="AdsIn" || clip=="AdsOut") clip=Get(player.Holding.HeldItem.ID).Name+"_"+clip;
            else if(clip=="PickUp") clip=Get(player.Holding.HeldItem.ID).Name+"_Equip";
        }
        /// <summary>
        /// Returning false skips the original GetName. The name shown depends on
        /// FaunaNames.Russian.
        /// </summary>
        private static bool Name(Item __instance,ref string __result){if(!IsNew(__instance))return true;Definition d=Get(__instance.ID);__result=FaunaNames.Russian?d.Russian:d.English;return false;}
        private static void FitInstance(Attachments __instance,Weapon weapon)
        {
            if(IsNew(weapon)) NewJaltanixWeaponMounts.Optics(weapon,weapon.GetComponent<JaltanixWeapon>().Visual);
        }
        private static void RefreshIronSights(Attachments __instance)
        {
            Weapon weapon=__instance.Weapon; if(!IsNew(weapon)) return;
            NewJaltanixWeaponPresentation presentation=weapon.GetComponent<NewJaltanixWeaponPresentation>();
            if(presentation) presentation.RefreshIronSights();
        }
        /// <summary>
        /// For new weapons, the vertical foregrip is always allowed, the laser sight is always
        /// refused, and the extended mag is allowed only on 243 and 245. Any other attachment falls
        /// through to the original check.
        /// </summary>
        private static bool CanAttach(Attachments __instance,AttachmentInfo info,ref bool __result){Weapon w=__instance.Weapon;if(!IsNew(w))return true;if(info==JaltanixVerticalForegrip.Info){__result=true;return false;}LaserSight laser=WeaponPack.Read<LaserSight>(__instance,"_laserSight");if(info==laser.Info){__result=false;return false;}if(info==WeaponPack.Read<AttachmentInfo>(__instance,"_extendedMagInfo")){__result=w.ID==243||w.ID==245;return false;}return true;}
        /// <summary>
        /// For 246, the press goes to the rotary controller instead of the stock input handling.
        /// </summary>
        private static bool Primary(Weapon __instance,InputAction.CallbackContext context){if(__instance.ID!=246)return true;__instance.GetComponent<NewJaltanixRotary>().Press();return false;}
        private static void Release(Weapon __instance){if(__instance.ID==246)__instance.GetComponent<NewJaltanixRotary>().Release();}
        /// <summary>
        /// Ends any inspect on a new weapon before firing. For 246, Shoot runs only when the rotary
        /// reports CanFire.
        /// </summary>
        private static bool Authorize(Weapon __instance){if(IsNew(__instance))__instance.GetComponent<NewJaltanixWeaponPresentation>().CancelInspectForFire();return __instance.ID!=246||__instance.GetComponent<NewJaltanixRotary>().CanFire;}
        /// <summary>
        /// Inspect is allowed on 246 if it has no rotary component. Otherwise it needs the trigger
        /// released and the rotor speed at zero.
        /// </summary>
        private static bool AllowInspect(Tool __instance){if(__instance.ID!=246)return true;NewJaltanixRotary r=__instance.GetComponent<NewJaltanixRotary>();return !r || (!r.TriggerHeld&&r.Speed==0);}
        /// <summary>
        /// For a weapon whose holder is owned by the local client, only calls with fromLocal true
        /// drive the effects. Unheld weapons and remote holders react to every call.
        /// </summary>
        private static void Shot(Weapon __instance,bool fromLocal){if(!IsNew(__instance)||(__instance.Holder&&__instance.Holder.Owner.IsLocalClient&&!fromLocal))return;__instance.GetComponent<NewJaltanixWeaponPresentation>().Shot();NewJaltanixRotary r=__instance.GetComponent<NewJaltanixRotary>();if(r)r.Shot(fromLocal);NewJaltanixFeed feed=__instance.GetComponent<NewJaltanixFeed>();if(feed)feed.Shot();}
        private static void Drop(Weapon __instance){if(__instance.ID==246)__instance.GetComponent<NewJaltanixRotary>().Release();}
        /// <summary>
        /// Removes only the entries that still point at this pack's own templates or collection, so
        /// any entry another module registered under the same key is left alone.
        /// </summary>
        private void Remove()
        {
            foreach(KeyValuePair<byte,Weapon> pair in templates){
                foreach(string field in new[]{"_allItems","_idToSpawnable"}){Item value;if(Items(field).TryGetValue(pair.Key,out value)&&value==pair.Value)Items(field).Remove(pair.Key);} 
                if(pair.Value && Names.ContainsKey(pair.Value.name)&&Names[pair.Value.name]==pair.Value)Names.Remove(pair.Value.name);
            }
            if(manager && prefabs){
                Dictionary<ushort,PrefabObjects> runtime=WeaponPack.Read<Dictionary<ushort,PrefabObjects>>(manager,"_runtimeSpawnablePrefabs");
                PrefabObjects existing; if(runtime.TryGetValue(Collection,out existing)&&existing==prefabs)runtime.Remove(Collection); UnityEngine.Object.Destroy(prefabs);
            }
            // Passing false to Unload frees the bundle but leaves the assets already loaded from
            // it in memory.
            if(root) UnityEngine.Object.Destroy(root); if(bundle)bundle.Unload(false); templates.Clear(); ready=false;
        }
        /// <summary>
        /// Setting failed blocks any further TryRegister attempts before teardown starts. The
        /// static instance is cleared only if it still refers to this pack.
        /// </summary>
        public void Dispose(){failed=true;if(harmony!=null)harmony.UnpatchSelf();Remove();if(instance==this)instance=null;}
    }
}
