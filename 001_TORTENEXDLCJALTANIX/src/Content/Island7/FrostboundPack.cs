/*
 * Adds a pack of custom items, creatures and baits to the game's static registries and keeps them
 * running while a session is live. Start installs Harmony patches, and both the GameInfo.Awake
 * postfix and Tick call TryRegister. TryRegister first clones native resources into hidden
 * templates with visuals from an asset bundle, then adds them to private GameInfo tables and
 * FishNet prefab collection 61408; this must happen before any server or client starts. A second
 * stage waits for a specific native bait before cloning the pack's baits, and only then sets
 * `ready`, which gates spawning, scanning and most patch callbacks. The static prefix callbacks
 * reach pack state through Instance and return false to replace native results for the pack's item
 * IDs.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;
using FishNet.Connection;using FishNet.Managing;using FishNet.Managing.Object;using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Fauna;using TORTENEX.DLC.JALTANIX.Content.Weapons;using TORTENEX.DLC.JALTANIX.Core;using HarmonyLib;using UnityEngine;using UnityEngine.Localization;using UnityEngine.SceneManagement;
namespace TORTENEX.DLC.JALTANIX.Content.Island7 {
 /// <summary>
 /// Instance is set in Start and cleared in Dispose. The static Harmony callbacks below reach
 /// templates, baits and the network manager only through it and return early when it is null.
 /// </summary>
 internal sealed class FrostboundPack:ICoreModule,IDisposable {internal static FrostboundPack Instance;ContentCatalog catalog;AssetBundle assets;Harmony patch;CoreLog log;
 /// <summary>
 /// Templates holds the hidden, never-spawned copies that Spawn and SpawnMinions instantiate, keyed
 /// by byte item ID. Baits holds the cloned BaitInfo objects for IDs 214, 215 and 216.
 /// </summary>
 internal readonly Dictionary<byte,Item> Templates=new Dictionary<byte,Item>();internal readonly Dictionary<byte,BaitInfo> Baits=new Dictionary<byte,BaitInfo>();
 /// <summary>
 /// fishables gets an entry only for definitions whose template carries a Creature. Markers maps a
 /// marker name with its "F7_" prefix removed to the transform found by FindIsland.
 /// </summary>
 Dictionary<byte,Fishable> fishables=new Dictionary<byte,Fishable>();internal readonly Dictionary<string,Transform> Markers=new Dictionary<string,Transform>();
 /// <summary>
 /// root is kept inactive, so the templates parented under it never run their own behaviours.
 /// </summary>
 internal NetworkManager Net;internal Transform Island;GameObject root;Item minionTemplate;
 readonly Dictionary<string,GameObject> qualityEquipment=new Dictionary<string,GameObject>();
 /// <summary>
 /// Backpack and BodyArmor are rebuilt by `JaltanixEquipmentModels` and cached for each name, so the
 /// model is built only once. Other names return the bundle prefab directly.
 /// </summary>
 internal GameObject EquipmentPrefab(string name){if(!assets)return null;var prefab=assets.LoadAsset<GameObject>("Assets/TORTENEX_DLC_JALTANIX/Island7/"+name+".prefab");if(!prefab||(name!="Backpack"&&name!="BodyArmor"))return prefab;GameObject quality;if(qualityEquipment.TryGetValue(name,out quality))return quality;quality=JaltanixEquipmentModels.Create(root.transform,name=="Backpack");qualityEquipment.Add(name,quality);return quality;}
 internal Texture2D EquipmentIcon(string name){return assets?assets.LoadAsset<Texture2D>("Assets/TORTENEX_DLC_JALTANIX/Island7/"+name+"Icon.png"):null;}
 internal AudioClip MusicClip(string name){return assets?assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Island7/Music/"+name+".ogg"):null;}
 internal AudioClip SoundClip(string name){return assets?assets.LoadAsset<AudioClip>("Assets/TORTENEX_DLC_JALTANIX/Island7/SFX/"+name+".ogg"):null;}
 internal Material EffectMaterial{get{return assets?assets.LoadAsset<Material>("Assets/TORTENEX_DLC_JALTANIX/Island7/FrostVapor.mat"):null;}}
 /// <summary>
 /// failed latches permanently: after one exception TryRegister never runs again. retry and scan
 /// are realtime and unscaled timestamps that throttle registration and island scanning to once per
 /// second.
 /// </summary>
 internal bool Ready{get{return ready;}}bool registered,ready,failed;float retry,scan;
 public string Id{get{return "jaltanix.frostbound";}}
 internal FrostboundPack(ContentCatalog value){catalog=value;}
 /// <summary>
 /// Each Patch call throws if the target method is missing, so Start stops at the first absent
 /// method. The GameInfo.Awake postfix is the earliest point where registration is attempted.
 /// </summary>
 public void Start(CoreLog value){Instance=this;log=value;patch=new Harmony("jaltanix.tortenex.dlc.island7");Patch(typeof(GameInfo),"Awake",null,"Register");Patch(typeof(Item),"GetName","Name");Patch(typeof(BaitInfo),"get_NameLocalized","BaitName");Patch(typeof(BaitInfo),"get_Description","BaitDescription");Patch(typeof(CreatureManager),"GetRandomItem","Choose");Patch(typeof(CreatureManager),"FindFishForBait","Summon");Patch(typeof(Creature),"get_MaxHp","Hp");Patch(typeof(Creature),"OnStartServer","Super");Patch(typeof(AttackingFish),"OnStartServer","Super");
 // One shared prefix covers movement on both Fish and AttackingFish, plus AttackingFish's attack
 // and collision damage, so custom large creatures 209–213 skip all native movement logic.
 foreach(var m in new[]{"UpdateMovement","InitializeMovement"}){Patch(typeof(Fish),m,"NativeMovement");Patch(typeof(AttackingFish),m,"NativeMovement");}Patch(typeof(AttackingFish),"AttackTarget","NativeMovement");Patch(typeof(AttackingFish),"DamageOnCollision","NativeMovement");
 // The subsystems install their patches on the same Harmony instance, so the single UnpatchSelf in
 // Dispose removes theirs too.
 Patch(typeof(Item),"get_FloatInfos","FloatInfos");Patch(typeof(DazedUtils),"TryMoveItemFromUnderLevel","Rescue");Patch(typeof(Server),"RpcLogic___HitCreature___215526726",null,"WingHit");Patch(typeof(SaveManager),"CanSaveWorldItem","SaveWorldItem");FrostboundQuests.Start(patch);FrostboundShops.Start(patch);FrostboundSimulation.Install(patch);JaltanixPurchaseTransactions.Install(patch);JaltanixPlayerEquipment.Install(patch);JaltanixHoverUI.Install(patch);FrostbiteSystem.Install(patch);FrostboundJournal.Install(patch);JaltanixBossHud.Install(patch);FrostboundBaits.Install(patch);FrostboundRituals.Install(patch);JaltanixIslandCompatibility.Install(patch);FrostboundEconomy.Install(patch);FrostboundPetrels.Install(patch);FrostboundCasinoPayout.Install(patch);}
 /// <summary>
 /// Prefix and postfix names are resolved as methods of FrostboundPack, so every callback named in
 /// Start must be declared in this class.
 /// </summary>
 internal void Patch(Type t,string name,string pre=null,string post=null){var method=AccessTools.Method(t,name);if(method==null)throw new MissingMethodException(t.Name,name);patch.Patch(method,pre==null?null:new HarmonyMethod(typeof(FrostboundPack),pre),post==null?null:new HarmonyMethod(typeof(FrostboundPack),post));}
 static void Register(){if(Instance!=null)Instance.TryRegister();}
 /// <summary>
 /// Runs at most once per second until ready or failed. It waits quietly until spawnable ID 10
 /// exists and exactly one NetworkManager is present.
 /// </summary>
 internal void TryRegister(){if(ready||failed||Time.realtimeSinceStartup<retry)return;retry=Time.realtimeSinceStartup+1f;try{if(!GameInfo.GetSpawnable(10)||NetworkManager.Instances.Count!=1)return;Net=NetworkManager.Instances[0];
 // The item tables must be filled before any connection exists. If a session has already started,
 // the exception latches `failed` and the pack never registers.
 if(!registered){if(Net.IsServerStarted||Net.IsClientStarted)throw new InvalidOperationException("Island7 missed pre-connect registration window");var all=ItemTable("_allItems");var ids=ItemTable("_idToSpawnable");var names=(Dictionary<string,Item>)AccessTools.Field(typeof(GameInfo),"_nameToSpawnable").GetValue(null);
  // Every ID and name is checked before any table is changed, so a collision leaves the native
  // registries untouched.
  foreach(var d in FrostboundDefinitions.All.Concat(new[]{FrostboundDefinitions.PetrelDefinition,FrostboundDefinitions.IceCoreDefinition}))if(all.ContainsKey(d.ItemId)||ids.ContainsKey(d.ItemId)||names.ContainsKey(d.Id))throw new InvalidOperationException("Island7 ID collision: "+d.ItemId);
  // Collection 61408 must not exist yet. The later call with `true` creates it.
  if(Net.GetPrefabObjects<SinglePrefabObjects>(61408,false)!=null)throw new InvalidOperationException("Island7 prefab collection collision");
  assets=AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"tortenex_dlc_jaltanix_island7.bundle"));if(!assets)throw new InvalidOperationException("Missing Island7 visual bundle");
  // Templates are built here, before collection 61408 is fetched, so a missing native resource or
  // bundle asset throws before the collection is created.
  root=new GameObject("JALTANIX Frostbound templates");root.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(root);foreach(var d in FrostboundDefinitions.All)Templates.Add(d.ItemId,BuildItem(d));
  var collection=Net.GetPrefabObjects<SinglePrefabObjects>(61408,true);var creatures=(List<Creature>)AccessTools.Field(typeof(GameInfo),"_allCreatures").GetValue(null);
  // Each template is added to the prefab collection and all three lookup tables. Creatures are
  // also added to the native creature list and get a Fishable whose item to spawn is the template,
  // which the bait weight lists below point to.
  foreach(var d in FrostboundDefinitions.All){var item=Templates[d.ItemId];collection.AddObject(item.GetComponent<NetworkObject>(),true,true);all.Add(d.ItemId,item);ids.Add(d.ItemId,item);names.Add(d.Id,item);catalog.Register(d);var creature=item.GetComponent<Creature>();if(creature){creatures.Add(creature);var fishable=ScriptableObject.CreateInstance<Fishable>();fishable.name=d.Id;FaunaPack.Write(fishable,"_itemToSpawn",item);fishables.Add(d.ItemId,fishable);}}
  // The petrel template is stored in Templates under the literal key 237. The minion is built from
  // definition 212 in temporary mode and only added to the prefab collection, so lookup by ID
  // still finds the normal 212 template. The AddObject calls run in a fixed sequence, and
  // reordering them changes the position each prefab takes in collection 61408.
  var bird=BuildPetrel();Templates.Add(237,bird);collection.AddObject(bird.GetComponent<NetworkObject>(),true,true);FrostboundDefinition petrelDefinition=FrostboundDefinitions.PetrelDefinition;all.Add(petrelDefinition.ItemId,bird);ids.Add(petrelDefinition.ItemId,bird);names.Add(petrelDefinition.Id,bird);catalog.Register(petrelDefinition);creatures.Add(bird.GetComponent<Creature>());FrostboundDefinition coreDefinition=FrostboundDefinitions.IceCoreDefinition;Item iceCore=BuildItem(coreDefinition,false);Templates.Add(coreDefinition.ItemId,iceCore);all.Add(coreDefinition.ItemId,iceCore);ids.Add(coreDefinition.ItemId,iceCore);names.Add(coreDefinition.Id,iceCore);catalog.Register(coreDefinition);minionTemplate=BuildItem(FrostboundDefinitions.Get(212),true);minionTemplate.name="jaltanix.frostbound_temporary_snow_minion";collection.AddObject(minionTemplate.GetComponent<NetworkObject>(),true,true);collection.AddObject(iceCore.GetComponent<NetworkObject>(),true,true);FrostboundActor.Register(Net);
  // Set only after the whole table stage succeeds, so the bait stage can retry each second without
  // re-adding items.
  registered=true;}
 // Once `registered` is true, later calls skip straight to this point. The bait step waits until a
 // bait named "jaltanix.colossal_shrimp_bait" shows up in AllBaits, and it retries each second
 // until then.
 if(!GameInfo.AllBaits.Any(b=>b&&b.name=="jaltanix.colossal_shrimp_bait"))return;
 // Adding three baits must keep the native bait count below 255. The first non-null native bait is
 // cloned as a donor, so every native field not overwritten below keeps the donor's value.
 if(GameInfo.AllBaits.Count+3>=255)throw new InvalidOperationException("Native bait index space exhausted");BaitInfo donor=GameInfo.AllBaits.First(b=>b);
 // Each bait's object name is set to the definition Id, which is how BaitDefinition later matches
 // a BaitInfo back to its definition.
 foreach(var id in new byte[]{214,215,216}){var d=FrostboundDefinitions.Get(id);var bait=UnityEngine.Object.Instantiate(donor);bait.name=d.Id;FaunaPack.Write(bait,"_name",d.English);FaunaPack.Write(bait,"_description",d.EnglishDescription);FaunaPack.Write(bait,"_mesh",Templates[id].Mesh);FaunaPack.Write(bait,"_meshForNpc",Templates[id].Mesh);
  // Cost is chosen by ID: 214 costs 60000, 215 costs 250000 and 216 costs 600000. Catching needs
  // no reeling and takes 7 to 12 seconds.
  FaunaPack.Write(bait,"_cost",id==215?250000:id==214?60000:600000);FaunaPack.Write(bait,"_lostOnBaitChance",JaltanixBaitRules.LostChance(id));FaunaPack.Write(bait,"_requireReelingToCatch",false);FaunaPack.Write(bait,"_catchTimeMinMax",new Vector2(7f,12f));FaunaPack.Write(bait,"_hookPoint",new Vector3(0,-0.1f,0));
  // Bait 216 gets an empty weight list. For 214, creatures 209–211 weigh .05 and lower keys weigh
  // 1. For 215, keys 209–211 use the encounter percentage divided by 100, and keys from 204 use
  // zone-3 odds scaled by .62/100; for example, a normal odd of 20 becomes 20*.62/100 = .124.
  var items=new List<ItemInfoWeight>();foreach(var p in fishables)if(id!=216&&p.Key<=211){var w=new ItemInfoWeight();FaunaPack.Write(w,"fishable",p.Value);var normal=p.Key>=209?.05f:1f;if(id==215)normal=p.Key>=209?FrostboundBaitOdds.Encounters(id)[p.Key-209]/100f:FrostboundBaitOdds.Normal(3,id,0f)[p.Key-204]*.62f/100f;FaunaPack.Write(w,"_weight",normal);items.Add(w);}
  // Adding to the native bait list is what gives the clone an index for GameInfo.GetIndexOfBait,
  // which Summon checks.
  FaunaPack.Write(bait,"_itemWeights",items);NativeBaits().Add(bait);Baits.Add(id,bait);
 }ready=true;log.Info("Frostbound: 18 items, 11 journal creatures, 2 baits + reserved legacy216; native network layouts preserved; collection 61408");}catch(Exception ex){failed=true;log.Error("Island7 registration failed",ex);}}
 /// <summary>
 /// Reads a private static dictionary of GameInfo by field name. Callers mutate the returned live
 /// table.
 /// </summary>
 static Dictionary<byte,Item> ItemTable(string field){return (Dictionary<byte,Item>)AccessTools.Field(typeof(GameInfo),field).GetValue(null);}
 static List<BaitInfo> NativeBaits(){return(List<BaitInfo>)AccessTools.Field(typeof(GameInfo),"_allBaits").GetValue(null);}
 /// <summary>
 /// Clones the native bird resource, hides its renderers and adds the authored visual, hitboxes and
 /// pickup trigger. It then rejects the result if its list of NetworkBehaviour types differs from
 /// the source.
 /// </summary>
 Item BuildPetrel(){
 var d=FrostboundDefinitions.PetrelDefinition;var source=Resources.Load<GameObject>(d.Resource);var visual=EquipmentPrefab("FrostPetrel");
 if(!source||!visual)throw new InvalidOperationException("Frost Petrel native Bird or visual missing");
 // The copy is parented under the inactive root, so it stays dormant until Spawn instantiates it.
 var go=UnityEngine.Object.Instantiate(source,root.transform,false);go.name=d.Id;var item=go.GetComponent<Item>();var bird=go.GetComponent<Bird>();
 if(!item||!bird||!go.GetComponent<NetworkObject>()||!go.GetComponent<RigidbodySync>())throw new InvalidOperationException("Frost Petrel native Bird network layout missing");
 item.SetID(d.ItemId);
 // Native renderers are disabled rather than removed, so the component layout the network check
 // relies on stays the same.
 foreach(var r in go.GetComponentsInChildren<Renderer>(true))r.enabled=false;
 var clone=UnityEngine.Object.Instantiate(visual,go.transform,false);clone.name="FrostboundVisual";
 foreach(var t in clone.GetComponentsInChildren<Transform>(true))t.gameObject.layer=LayerMask.NameToLayer("ItemPart");
 // The authored visual must have a child named "Head", whose mesh becomes the item's icon mesh.
 var renderers=clone.GetComponentsInChildren<Renderer>(true).ToList();var head=clone.transform.Find("Head");var mesh=head?head.GetComponent<MeshFilter>().sharedMesh:null;if(!mesh||renderers.Count==0)throw new InvalidOperationException("Frost Petrel authored visual has no icon mesh/renderers");
 FaunaPack.Write(item,"_renderers",renderers);FaunaPack.Write(item,"_skinRenderers",new List<Renderer>());FaunaPack.Write(item,"_mesh",mesh);
 FaunaPack.Write(item,"_worth",d.Worth);FaunaPack.Write(item,"_cost",0);FaunaPack.Write(item,"_ignoredByMoneyNPC",false);FaunaPack.Write(item,"_weight",3f);
 // The body box is solid, while the two wing boxes, placed .92 units to either side, are triggers.
 // All three are listed as world colliders.
 var collider=new GameObject("Frost Petrel body hitbox");collider.transform.SetParent(go.transform,false);collider.layer=LayerMask.NameToLayer("ItemPart");collider.tag="Item";
 var body=collider.AddComponent<BoxCollider>();body.size=new Vector3(1.3f,.75f,1.4f);body.isTrigger=false;
 var left=new GameObject("Left wing hitbox");left.transform.SetParent(go.transform,false);left.transform.localPosition=new Vector3(-.92f,0f,0f);left.layer=collider.layer;left.tag="Item";
 var leftBox=left.AddComponent<BoxCollider>();leftBox.size=new Vector3(1.1f,.2f,.65f);leftBox.isTrigger=true;
 var right=new GameObject("Right wing hitbox");right.transform.SetParent(go.transform,false);right.transform.localPosition=new Vector3(.92f,0f,0f);right.layer=collider.layer;right.tag="Item";
 var rightBox=right.AddComponent<BoxCollider>();rightBox.size=leftBox.size;rightBox.isTrigger=true;
 FaunaPack.Write(item,"_worldColliders",new Collider[]{body,leftBox,rightBox});
 // The pickup trigger is the body box grown by .2 on each axis, so 1.3×.75×1.4 becomes
 // 1.5×.95×1.6.
 var pickup=new GameObject("Frost Petrel pickup");pickup.transform.SetParent(go.transform,false);pickup.layer=item.gameObject.layer;pickup.tag="Item";var box=pickup.AddComponent<BoxCollider>();box.size=body.size+Vector3.one*.2f;box.isTrigger=true;FaunaPack.Write(item,"_pickUpCollider",box);
 FaunaPack.Write(bird,"_maxHp",d.Hp);FaunaPack.Write(bird,"_bossType",BossType.NotBoss);FaunaPack.Write(bird,"_excludeFromJournal",false);FaunaPack.Write(bird,"_skipRandomizedWeight",true);FaunaPack.Write(bird,"_ignoreDeathByWater",true);
 // FrostboundPetrelActor is added before the check, so the check passes only if that component
 // adds no NetworkBehaviour.
 go.AddComponent<FrostboundPetrelActor>();var sourceNetworks=source.GetComponentsInChildren<NetworkBehaviour>(true).Select(n=>n.GetType());var cloneNetworks=go.GetComponentsInChildren<NetworkBehaviour>(true).Select(n=>n.GetType());if(!sourceNetworks.SequenceEqual(cloneNetworks))throw new InvalidOperationException("Frost Petrel native network behaviour order changed");
 return item;}
 /// <summary>
 /// Builds one hidden template from a native resource, replaces its visuals and colliders and
 /// configures creature fields. temporary produces the shrunken, low-HP, unsaved minion variant. It
 /// ends with the same network-layout check as BuildPetrel.
 /// </summary>
 Item BuildItem(FrostboundDefinition d,bool temporary=false){
 // IDs known to NativeFishCombat take their donor resource from it, and all others use the
 // definition's resource path.
 var resource=NativeFishCombat.Contains(d.ItemId)?NativeFishCombat.Donor(d.ItemId):d.Resource;
 var source=Resources.Load<GameObject>(resource);if(!source)throw new InvalidOperationException("Missing native template "+resource);
 var go=UnityEngine.Object.Instantiate(source,root.transform,false);go.name=d.Id;var item=go.GetComponent<Item>();item.SetID(d.ItemId);
 // Native renderers, animators and colliders are switched off but kept, leaving the network
 // component list as in the source.
 foreach(var r in go.GetComponentsInChildren<Renderer>(true))r.enabled=false;
 foreach(var a in go.GetComponentsInChildren<Animator>(true))a.enabled=false;
 foreach(var co in go.GetComponentsInChildren<Collider>(true))co.enabled=false;
 // ID 238 borrows the assets of visual 217 for the existence check. Its actual clone and mesh come
 // from FrostboundRituals.CoreVisual.
 string folder="Assets/TORTENEX_DLC_JALTANIX/Island7/";byte visualId=(d.ItemId==238?(byte)217:d.ItemId);var authored=assets.LoadAsset<GameObject>(folder+"Creature"+visualId+".prefab");
 var mesh=assets.LoadAsset<Mesh>(folder+"Icon"+visualId+".asset");
 if(!authored||!mesh)throw new InvalidOperationException("Missing authored Island7 visual "+d.ItemId);
 var clone=d.ItemId==238?FrostboundRituals.CoreVisual(go.transform,out mesh):UnityEngine.Object.Instantiate(authored,go.transform,false);clone.name="FrostboundVisual";
 // ID 215 replaces the icon mesh with the one returned by JaltanixVisualQuality.Krill.
 if(d.ItemId==215)mesh=JaltanixVisualQuality.Krill(clone.transform);
 FaunaPack.Write(item,"_renderers",new List<Renderer>(clone.GetComponentsInChildren<Renderer>(true)));
 FaunaPack.Write(item,"_skinRenderers",new List<Renderer>());FaunaPack.Write(item,"_mesh",mesh);
 FaunaPack.Write(item,"_worth",d.Worth);
 // Creatures (Hp > 0) cost twice their worth and weigh 10 plus 3 per step above 204, so 209 weighs
 // 25. Non-creatures cost 0 and weigh .4. A worth of 0 marks the item as ignored by the money NPC.
 FaunaPack.Write(item,"_cost",d.Hp>0?d.Worth*2:0);FaunaPack.Write(item,"_ignoredByMoneyNPC",d.Worth==0);FaunaPack.Write(item,"_weight",d.Hp>0?10f+(d.ItemId-204)*3:.4f);
 var body=new GameObject("Frostbound body");body.transform.SetParent(go.transform,false);body.layer=go.layer;body.tag="Item";
 // The body box matches the icon mesh bounds and is a trigger for the large creatures 209–213.
 var collider=body.AddComponent<BoxCollider>();collider.center=mesh.bounds.center;collider.size=mesh.bounds.size;collider.isTrigger=(d.ItemId>=209&&d.ItemId<=213);FaunaPack.Write(item,"_worldColliders",new Collider[]{collider});
 // ID 213 disables that box and instead puts trigger boxes on its Body, Head, LeftWing and
 // RightWing children. Other children get a zero size and are skipped. The result replaces the
 // world collider list.
 if(d.ItemId==213){collider.enabled=false;var colliders=new List<Collider>();foreach(var child in clone.GetComponentsInChildren<Transform>(true)){var size=child.name=="Body"?new Vector3(5f,6f,10f):child.name=="Head"?new Vector3(3,3,4):(child.name=="LeftWing"||child.name=="RightWing")?new Vector3(10,1,6):Vector3.zero;if(size==Vector3.zero)continue;var box=child.gameObject.AddComponent<BoxCollider>();box.isTrigger=true;box.size=size;box.center=child.name=="Body"?new Vector3(0,3,0):child.name=="LeftWing"?new Vector3(-5,0,-2):child.name=="RightWing"?new Vector3(5,0,-2):Vector3.zero;colliders.Add(box);}FaunaPack.Write(item,"_worldColliders",colliders.ToArray());}
 // Creatures 209–213 get one extra solid box appended to their world colliders, with a size chosen
 // per ID. It is raised by half its height except for 211; for 212, a 5×8×4.5 box is centered at y
 // 4.
 if(d.ItemId>=209&&d.ItemId<=213){var solid=new GameObject("Frostbound solid body");solid.transform.SetParent(go.transform,false);solid.layer=LayerMask.NameToLayer("ItemPart");solid.tag="Item";var floor=solid.AddComponent<BoxCollider>();floor.isTrigger=false;floor.size=d.ItemId==209?new Vector3(1.7f,3.5f,1.5f):d.ItemId==210?new Vector3(2.8f,3.5f,5.5f):d.ItemId==211?new Vector3(3.5f,3.5f,10):d.ItemId==212?new Vector3(5,8,4.5f):new Vector3(4.5f,5.5f,9);floor.center=d.ItemId==211?Vector3.zero:new Vector3(0,floor.size.y*.5f,0);var solids=FaunaPack.Read<Collider[]>(item,"_worldColliders").ToList();solids.Add(floor);FaunaPack.Write(item,"_worldColliders",solids.ToArray());}
 // The pickup trigger is the mesh bounds plus .1 on each axis.
 var pickup=new GameObject("Frostbound pickup");pickup.transform.SetParent(go.transform,false);pickup.layer=go.layer;pickup.tag="Item";var trigger=pickup.AddComponent<BoxCollider>();trigger.center=mesh.bounds.center;trigger.size=mesh.bounds.size+Vector3.one*.1f;trigger.isTrigger=true;FaunaPack.Write(item,"_pickUpCollider",trigger);
 // 212 is a miniboss and 213 a boss; every other creature is marked not a boss.
 var creature=go.GetComponent<Creature>();if(creature){FaunaPack.Write(creature,"_maxHp",d.Hp);FaunaPack.Write(creature,"_skipRandomizedWeight",true);FaunaPack.Write(creature,"_bossHpMultiplier",0f);FaunaPack.Write(creature,"_bossTimeInSeconds",1800f);FaunaPack.Write(creature,"_bossType",d.ItemId==212?BossType.MiniBoss:d.ItemId==213?BossType.Boss:BossType.NotBoss);FaunaPack.Write(creature,"_excludeFromJournal",false);
  FaunaPack.Write(creature,"_ignoreDeathByWater",true);
  FaunaPack.Write(creature,"_dripMesh",mesh);
  // Both shiny-state fields get fresh empty children, so toggling shiny state touches nothing
  // visible.
  foreach(var f in new[]{"_enableOnShiny","_disableOnShiny"}){var shiny=new GameObject("Frostbound native shiny state");shiny.transform.SetParent(go.transform,false);FaunaPack.Write(creature,f,shiny);}
  // IDs up to 208 use native fish combat, while larger ones get boss physics and a corpse
  // component.
  if(d.ItemId<=208)NativeFishCombat.Configure(creature);else{
   FaunaBossPhysics.Configure(item);
   go.AddComponent<FrostboundCorpse>();
  }
  go.AddComponent<FrostboundActor>().Temporary=temporary;
  // Temporary minions shrink to .22 scale with 2500 HP, matching the value the Hp prefix returns
  // for them. They are not bosses and stay out of the journal.
  if(temporary){go.transform.localScale*=.22f;FaunaPack.Write(creature,"_maxHp",2500);FaunaPack.Write(creature,"_bossType",BossType.NotBoss);FaunaPack.Write(creature,"_excludeFromJournal",true);}}
 if(d.ItemId<=213){if(!creature||!go.GetComponent<FrostboundActor>())throw new InvalidOperationException("JALTANIX actor missing from template "+d.ItemId);}
 // Templates 209–213 and below must keep a rigidbody, its sync, a NetworkObject, an enabled actor
 // and an active self, or registration fails.
 if(d.ItemId<=213&&(!go.GetComponent<Rigidbody>()||!go.GetComponent<RigidbodySync>()||!go.GetComponent<NetworkObject>()||!go.GetComponent<FrostboundActor>().enabled||!go.activeSelf))throw new InvalidOperationException("JALTANIX actor lifecycle/physics missing from template "+d.ItemId);
 var sourceNetworkTypes=source.GetComponentsInChildren<NetworkBehaviour>(true).Select(n=>n.GetType());
 var cloneNetworkTypes=go.GetComponentsInChildren<NetworkBehaviour>(true).Select(n=>n.GetType());
 if(!sourceNetworkTypes.SequenceEqual(cloneNetworkTypes))throw new InvalidOperationException("Island7 native network layout changed");
 return item;}
 /// <summary>
 /// TryRegister runs every frame but throttles itself. Once ready, the island scan and the
 /// per-second subsystem ticks run only while a server or client is started.
 /// </summary>
 internal void Tick(){JaltanixIslandCompatibility.Tick();TryRegister();if(!ready)return;JaltanixPlayerEquipment.Tick();FrostboundActor.DiagnosticTick();if(!Net||(!Net.IsServerStarted&&!Net.IsClientStarted))return;if(Time.unscaledTime>=scan){scan=Time.unscaledTime+1f;FindIsland();FrostboundRituals.Tick();FrostboundQuests.Tick();FrostbiteSystem.Tick();if(Island){FrostboundQuests.Bind(Island);FrostboundShops.Bind();}}}
 /// <summary>
 /// Returns at once while a found Island is still alive; after the scene unloads, Unity's null
 /// check clears it and the scan repeats. Markers are keyed without their prefix, so "F7_Bear"
 /// becomes "Bear", and a later duplicate name overwrites an earlier one. The island components are
 /// added once per found IslandHolder.
 /// </summary>
 void FindIsland(){if(Island)return;Markers.Clear();for(int i=0;i<SceneManager.sceneCount;i++){var scene=SceneManager.GetSceneAt(i);if(!scene.isLoaded||scene.name!="JALTANIX_Island_07")continue;Island=scene.GetRootGameObjects().FirstOrDefault(g=>g.name=="IslandHolder")?.transform;if(!Island)return;foreach(var t in Island.GetComponentsInChildren<Transform>(true))if(t.name.StartsWith("F7_",StringComparison.Ordinal))Markers[t.name.Substring(3)]=t;Island.gameObject.AddComponent<FrostboundAmbience>();Island.gameObject.AddComponent<FrostboundEncounterMusic>();Island.gameObject.AddComponent<JaltanixBossHud>().Configure(JaltanixBossHudTheme.Frostbound);Island.gameObject.AddComponent<FrostboundPetrels>();Island.gameObject.AddComponent<FrostboundRazorgulls>();Island.gameObject.AddComponent<FrostboundGrill>();Island.gameObject.AddComponent<FrostboundCasino>();FrostboundRituals.Bind();FrostboundQuests.Bind(Island);break;}}
 /// <summary>
 /// Throws instead of returning a default position when a marker is absent or destroyed.
 /// </summary>
 internal Vector3 Position(string name){Transform t;if(!Markers.TryGetValue(name,out t)||!t)throw new InvalidOperationException("Missing Frostbound marker "+name);return t.position;}
 /// <summary>
 /// A 410×410 square centered on the island in X and Z, with height ignored. A point 204 units east
 /// is on the island; one 205 units east is not.
 /// </summary>
 internal bool OnIsland(Vector3 p){return Island&&Mathf.Abs(p.x-Island.position.x)<205&&Mathf.Abs(p.z-Island.position.z)<205;}
 /// <summary>
 /// True only when the tracked island's scene is the game's current island and no island load is in
 /// progress.
 /// </summary>
 internal bool CurrentScene{get{return Island&&global::Island.CurIsland&&!IslandManager.IsLoading&&global::Island.CurIsland.gameObject.scene==Island.gameObject.scene;}}
 /// <summary>
 /// Server-only. Instantiating without a parent puts the copy at scene root, so it is active even
 /// though the template stays under the inactive root.
 /// </summary>
 internal Item Spawn(byte id,Vector3 p){if(!ready||!Net.IsServerStarted)throw new InvalidOperationException("Island7 server spawn only");var item=UnityEngine.Object.Instantiate(Templates[id],p,Quaternion.identity);
  // The petrel (237) skips grounding and local rigidbody simulation. On any failure the copy is
  // destroyed before the exception is rethrown.
  try{if(id!=237)FrostboundGrounding.Prepare(item,p);Net.ServerManager.Spawn(item.gameObject);if(!item.IsServerInitialized)throw new InvalidOperationException("Unconfirmed network spawn");if(id!=237)item.RigidbodySync.StartSimulateLocal(default,default);return item;}catch{UnityEngine.Object.Destroy(item.gameObject);throw;}}
 /// <summary>
 /// Counts living temporary actors and tops up toward four, two at most per call. With 3 alive, one
 /// minion spawns at x −6; with 4 or more, the count is zero or negative and the loop does not run.
 /// </summary>
 internal void SpawnMinions(Vector3 position){if(!Net.IsServerStarted)return;int live=FrostboundActor.Live.Count(a=>a&&a.Temporary&&a.Creature&&a.Creature._hp.Value>0),count=Math.Min(2,4-live);for(int i=0;i<count;i++){var item=UnityEngine.Object.Instantiate(minionTemplate,position+new Vector3(i==0?-6:6,0,0),Quaternion.identity);try{FrostboundGrounding.Prepare(item,item.transform.position);Net.ServerManager.Spawn(item.gameObject);if(!item.IsServerInitialized)throw new InvalidOperationException("Minion spawn failed");item.RigidbodySync.StartSimulateLocal(default,default);}catch{UnityEngine.Object.Destroy(item.gameObject);throw;}}}
 /// <summary>
 /// Baits 214 and 215 go through quests, and 216 and 238 through rituals. Any other ID is spawned
 /// above the player and put in hand; the previously held item is stored, or released if storage
 /// fails.
 /// </summary>
 internal Item Give(Player player,byte id){if(id==214||id==215){FrostboundQuests.GiveBait(player,id,1);return null;}if(id==216||id==238)return FrostboundRituals.Grant(player,id);var item=Spawn(id,player.Transform.position+Vector3.up);var old=player.Holding.HeldItem;if(old){if(!player.Inventory.ServerTryStoreHeldItem(old))old.SetSyncedHolder(null,false);player.Holding.SetHeldItem(null);}item.SetSyncedHolder(player,false);player.Holding.SetHeldItem(item);return item;}
 /// <summary>
 /// Spawns a large-creature encounter at its marker only when the pack is ready on the server, both
 /// the player and the bait are on the island, no native boss exists, the creature is not already
 /// alive and the player has quest state.
 /// </summary>
 internal bool TryEncounter(Player player,byte id,Vector3 baitPosition){
 if(!ready||!Net.IsServerStarted||!OnIsland(player.Transform.position)||!OnIsland(baitPosition)||BossManager.Boss)return false;
 if(FrostboundRituals.Alive(id))return false;
 if(FrostboundQuests.Get(player)==null)return false;
 // IDs 212 and above also need quest permission at the bait position.
 if(id>=212&&!FrostboundQuests.CanSummon(player,id,baitPosition))return false;
 // Any ID other than 209–212 maps to the wyvern arena marker.
 string marker=id==212?"WardenArena":id==211?"Narwhal":id==210?"Bear":id==209?"Penguin":"WyvernArena";
 // Called before the try, so a missing marker throws to the caller instead of returning false.
 Vector3 at=Position(marker);
 try{Spawn(id,at);return true;}catch(Exception ex){log.Error("Island7 encounter spawn failed; summoning item preserved",ex);return false;}
 }
 /// <summary>
 /// Prefix: returning false replaces the native name for pack IDs. Temporary minions show a fixed
 /// Snow Minion text, and others use the Russian or English definition name.
 /// </summary>
 static bool Name(Item __instance,ref string __result){var d=FrostboundDefinitions.Get(__instance.ID);if(d==null)return true;var actor=__instance.GetComponent<FrostboundActor>();__result=actor&&actor.Temporary?FrostboundQuests.Text("Снежный прислужник","Snow Minion"):FaunaNames.Russian?d.Russian:d.English;return false;}
 /// <summary>
 /// Matches by the object name assigned when the bait was cloned.
 /// </summary>
 static FrostboundDefinition BaitDefinition(BaitInfo b){return FrostboundDefinitions.All.FirstOrDefault(d=>d.Id==b.name);}
 static bool BaitName(BaitInfo __instance,ref LocalizedString __result){var d=BaitDefinition(__instance);if(d==null)return true;__result=JaltanixLocalization.Name(d.Id,d.Russian,d.English);return false;}
 static bool BaitDescription(BaitInfo __instance,ref string __result){var d=BaitDefinition(__instance);if(d==null)return true;__result=FrostboundQuests.BaitText(d.ItemId);return false;}
 static bool Hp(Creature __instance,ref int __result){var d=FrostboundDefinitions.Get(__instance.ID);if(d==null)return true;var actor=__instance.GetComponent<FrostboundActor>();__result=actor&&actor.Temporary?2500:d.Hp;return false;}
 /// <summary>
 /// Temporary minions are never written to the world save.
 /// </summary>
 static bool SaveWorldItem(Item item,ref bool __result){var actor=item?item.GetComponent<FrostboundActor>():null;if(!actor||!actor.Temporary)return true;__result=false;return false;}
 /// <summary>
 /// Postfix on server start: only creatures 209–211 get drip enabled.
 /// </summary>
 static void Super(Creature __instance){if(__instance.ID>=209&&__instance.ID<=211)__instance.SetDrip();}
 /// <summary>
 /// A prefix returning false skips the native method, so IDs 209–213 never run native fish movement
 /// or attacks.
 /// </summary>
 static bool NativeMovement(Fish __instance){return __instance.ID<209||__instance.ID>213;}
 /// <summary>
 /// Large creatures 209–213 report no float infos.
 /// </summary>
 static bool FloatInfos(Item __instance,ref FloatInfo[] __result){if(__instance.ID<209||__instance.ID>213)return true;__result=new FloatInfo[0];return false;}
 /// <summary>
 /// Large creatures 209–213 are never moved out from under the level.
 /// </summary>
 static bool Rescue(Item item,ref bool __result){if(!item||item.ID<209||item.ID>213)return true;__result=false;return false;}
 /// <summary>
 /// Postfix on the server hit RPC: parameter 0 is the creature, 2 the damage and 3 the hit point.
 /// For a living 213, a hit 4 to 14 units sideways in local space, such as x −6, counts as wing
 /// damage, while x 3 does not.
 /// </summary>
 static void WingHit(Creature __0,int __2,Vector3 __3){if(!__0||__0.ID!=213||!__0.IsServerInitialized||__0._hp.Value<=0||__2<=0)return;Vector3 local=__0.transform.InverseTransformPoint(__3);if(Mathf.Abs(local.x)>4&&Mathf.Abs(local.x)<14){var actor=__0.GetComponent<FrostboundActor>();if(actor)actor.WingDamage(__2);}}
 /// <summary>
 /// Replaces the native catch roll only for the pack's baits, recognised by reference equality of
 /// their weight list.
 /// </summary>
 static bool Choose(Vector3 position,List<ItemInfoWeight> weights,ref Fishable __result){
 var pack=Instance;if(pack==null||!pack.ready)return true;
 var baitEntry=pack.Baits.FirstOrDefault(k=>k.Value.ItemWeights==weights);
 if(!baitEntry.Value)return true;
 __result=null;
 // Every pack bait other than 214 and 215 yields no catch.
 if(baitEntry.Key!=214&&baitEntry.Key!=215)return false;
 if(!pack.OnIsland(position))return false;
 // Odds are in parts of 10000 over fishables 204–208. With odds 5000 and 3000, a roll of 6200
 // leaves 1200 after the first and −1800 after the second, so 205 is chosen. A roll beyond the sum
 // of the five leaves no catch.
 var odds=FrostboundBaitOdds.Normal(FrostboundBaitOdds.Zone(pack,position),baitEntry.Key,JaltanixRarity.NativeRareFraction);int roll=UnityEngine.Random.Range(0,10000);
 for(int i=0;i<5;i++){roll-=odds[i];if(roll<0){__result=pack.fishables[(byte)(204+i)];break;}}
 return false;
 }
 /// <summary>
 /// Replaces native creature summoning for pack baits. Bait 216 never summons, and 214 and 215 roll
 /// for a large encounter before falling back to native logic.
 /// </summary>
 static bool Summon(CreatureManager __instance,Bait bait){
 var pack=Instance;if(pack==null||!pack.ready||!bait.Info)return true;
 var baitEntry=pack.Baits.FirstOrDefault(k=>k.Value==bait.Info);
 if(!baitEntry.Value)return true;
 if(baitEntry.Key==216)return false;
 if(!pack.Net.IsServerStarted||!bait.FishingRod||!bait.FishingRod.Holder)return false;
 var player=bait.FishingRod.Holder;int index=GameInfo.GetIndexOfBait(bait.Info);
 // Bait indices are 1-based. The bait must be the player's selected one and owned at least once,
 // with nothing already on the hook.
 if(index<1||player.Inventory.CurBait!=index||player.Inventory._ownedBaits.Count<index||player.Inventory._ownedBaits[index-1]<1||bait.ServerItemOnBait)return false;
 // Proceeds only once the bait is below the surface level and has stayed underwater for its
 // randomized catch time.
 if(bait.transform.position.y>=FaunaPack.Read<float>(__instance,"_minBaitLevel")||bait.TimeUnderWater<bait.RandomizedCatchTime)return false;
 // One attempt component per bait object. Spawned latches after a successful encounter and blocks
 // repeats until that component is cleared.
 var attempt=bait.GetComponent<JaltanixBossBaitAttempt>();if(!attempt)attempt=bait.gameObject.AddComponent<JaltanixBossBaitAttempt>();attempt.Surface=FaunaPack.Read<float>(__instance,"_minBaitLevel");if(attempt.Spawned)return false;
 if(baitEntry.Key==214||baitEntry.Key==215){
  // The encounter roll happens once per attempt. Any later call, or an off-island position, a zero
  // roll or a failed spawn, returns true and leaves the catch to native code.
  if(attempt.Reason=="rolled")return true;attempt.Reason="rolled";
  if(!pack.OnIsland(bait.transform.position))return true;
  byte id=FrostboundBaitOdds.RollEncounter(baitEntry.Key,UnityEngine.Random.Range(0,10000));if(id==0)return true;
  if(!pack.TryEncounter(player,id,bait.transform.position))return true;
 }else return false;
 // A successful encounter consumes one bait and resets the underwater timer.
 attempt.Spawned=true;
 player.Inventory.ServerOnBaitUsed();bait.ResetTimeUnderWater();
 return false;
 }
 /// <summary>
 /// Shuts the subsystems down first and then unpatches everything. Unloading the bundle with false
 /// keeps already loaded assets alive. Clearing Instance makes every static callback fall through
 /// to native behaviour.
 /// </summary>
 public void Dispose(){FrostboundRituals.Shutdown();JaltanixIslandCompatibility.Shutdown();FrostboundEncounterMusic.Shutdown();JaltanixPlayerEquipment.Shutdown();JaltanixPurchaseTransactions.Reset();FrostboundQuests.Shutdown();FrostboundShops.Shutdown();FrostboundActor.Shutdown();FrostboundCasinoPayout.Reset();if(patch!=null)patch.UnpatchSelf();if(root)UnityEngine.Object.Destroy(root);if(assets)assets.Unload(false);Instance=null;}
 }}
