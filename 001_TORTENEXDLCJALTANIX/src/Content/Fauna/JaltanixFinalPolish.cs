/*
 * Harmony patches that change how the game values and displays this pack's items. Install hooks
 * item worth, the server's eat RPC and several UI slot setters. Worth and the eat handler give
 * cooked creatures custom pricing and a full heal, and give weapons and melee items a resale value
 * of 60% of what was spent. Slot hooks attach a JaltanixNativeIcon to each slot on demand, which
 * bakes the item's visible renderers into one mesh with its own material copies and restores the
 * slot's original materials on Clear. JaltanixRarity derives spawn weights from the rarest
 * non-boss fish on native baits.
 */
using System;
using System.Linq;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TMPro; using UnityEngine; using UnityEngine.Rendering;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna {
 internal static class JaltanixFinalPolish {
  internal static void Install(Harmony h) {
   h.Patch(AccessTools.PropertyGetter(typeof(Item),"TotalWorth"),prefix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Worth"));
   // Hooks the generated RPC logic method by its exact name; the prefix's return value decides
   // whether the native eating logic still runs.
   h.Patch(AccessTools.Method(typeof(Server),"RpcLogic___FinishEatingCreature___1039939981"),prefix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Eat"));
   // SetItem gets both a prefix that drops a stale icon and a postfix that binds the new one.
   h.Patch(AccessTools.Method(typeof(InventorySlot),"SetItem"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Slot"));
   h.Patch(AccessTools.Method(typeof(InventorySlot),"SetItem"),prefix:new HarmonyMethod(typeof(JaltanixFinalPolish),"BeforeSlot"));
   // The ApplySkin prefix can veto native skinning, and the postfix rebuilds the icon afterwards.
   h.Patch(AccessTools.Method(typeof(InventorySlot),"ApplySkin"),prefix:new HarmonyMethod(typeof(JaltanixFinalPolish),"BeforeSkin"));
   h.Patch(AccessTools.Method(typeof(InventorySlot),"ApplySkin"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Slot"));
   h.Patch(AccessTools.Method(typeof(MachineSlot),"SetIndex"),prefix:new HarmonyMethod(typeof(JaltanixFinalPolish),"BeforeMachine"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Machine"));
   h.Patch(AccessTools.Method(typeof(JournalSlot),"SetCreature"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"Journal"));
   h.Patch(AccessTools.Method(typeof(BaitSlot),"SetBait"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"BaitIcon"));
   h.Patch(AccessTools.Method(typeof(WeaponUI),"UpdateInspectedItemText"),postfix:new HarmonyMethod(typeof(JaltanixFinalPolish),"FoodText"));
  }
  /// <summary>
  /// IDs 220 to 227 inclusive with cookness between 0.9 and 1.1; for example, cookness 1.0
  /// qualifies and 1.2 does not.
  /// </summary>
  internal static bool Cooked(Item item) { return item.ID>=220 && item.ID<=227 && item.Cookness>=0.9f && item.Cookness<=1.1f; }
  /// <summary>
  /// The native multiplier text is rebuilt with the same "0.##" format (1.25 gives "1.25x") so it
  /// can be swapped for the 1.5x that Worth applies; if the description lacks that exact string,
  /// nothing changes.
  /// </summary>
  private static void FoodText(WeaponUI __instance) { var item=FaunaPack.Read<Item>(__instance,"_inspectedItem"); if(!item||!Cooked(item))return;
   var t=FaunaPack.Read<TextMeshProUGUI>(__instance,"_descriptionText");string native=GameInfo.CooknessWorthCurve.Evaluate(item.Cookness).ToString("0.##")+"x";t.text=t.text.Replace(native,"1.5x");}
 private static bool Worth(Item __instance,ref int __result) {
  // Sums in long: base cost, bullet upgrades 1 through AmmoType, and each distinct installed
  // attachment, with negatives clamped to 0, then takes 60% and caps at int.MaxValue. Example:
  // 1000 + 200 + 300 = 1500, and 1500*3/5 = 900.
  if(__instance is Weapon w&&w){long t=Math.Max(0,w.Cost);var a=w.Attachments;if(a){var u=FaunaPack.Read<BulletUpgrade[]>(a,"_bulletUpgrades");for(int i=1;i<=a.AmmoType&&i<u.Length;i++)t+=Math.Max(0,u[i].Cost);foreach(var x in GameInfo.AllAttachments.Distinct())if(x&&a.HasAttachment(x))t+=Math.Max(0,a.GetAttachmentCost(x));}__result=(int)Math.Min(int.MaxValue,t*3/5);return false;}
  // Melee follows the same rule, using sharpness upgrades up to SharpnessIndex.
  if(__instance.Melee is Melee m&&m){long t=Math.Max(0,__instance.Cost);var u=FaunaPack.Read<SharpnessUpgrade[]>(m,"_sharpnessUpgrades");for(int i=1;i<=m.SharpnessIndex&&i<u.Length;i++)t+=Math.Max(0,u[i].Cost);__result=(int)Math.Min(int.MaxValue,t*3/5);return false;}
  // Returning true lets the native getter compute worth for every other item.
  if(!Cooked(__instance))return true;
  // BaseWorth is indexed 0 to 7 by ID-220. The value is truncated before and after the kill-score
  // multiplier: base 100, weight 1.2 and betting 1 give 180, and kill score 1.5 then gives 270.
  float worth=FaunaDefinition.BaseWorth[__instance.ID-220]*__instance.RandomizedWeight*1.5f*__instance.BettingMultiplier;__result=(int)((int)worth*__instance.KillScoreMultiplier);return false;}
 /// <summary>
 /// Null or uncooked input falls through to native eating; a cooked creature that fails the server,
 /// lifetime or holder checks is consumed by nothing, because false skips the native method as
 /// well.
 /// </summary>
 private static bool Eat(Creature __0,Player __1) { if(!__0||!__1||!Cooked(__0))return true; if(!__0.IsServerInitialized||__0.IsDeinitializing||__1.IsDeinitializing||__0.SyncedHolder!=__1)return false;
  // Reads the maxima through GetRawConstantValue, so the fields must be constants; heals and
  // refills by the gap to each maximum, clamped at 0.
  int mh=(int)AccessTools.Field(typeof(PlayerVitals),"_maxHealth").GetRawConstantValue();int mf=(int)AccessTools.Field(typeof(PlayerVitals),"_maxFullness").GetRawConstantValue();__1.Vitals.Heal(Math.Max(0,mh-__1.Vitals.Health));__1.Vitals.RestoreFullness(Math.Max(0,mf-__1.Vitals.Fullness));__0.DestroyItem(3,255);return false; }
 /// <summary>
 /// Clears only when a different item arrives, so re-setting the same item keeps the built mesh and
 /// Bind's early return skips a rebuild.
 /// </summary>
 private static void BeforeSlot(InventorySlot __instance,Item __0) { var n=__instance.GetComponent<JaltanixNativeIcon>();if(n&&__instance.Item!=__0)n.Clear(); }
 /// <summary>
 /// False skips native skinning for pack weapons and fauna; a null item lets the native method run.
 /// </summary>
 private static bool BeforeSkin(InventorySlot __instance,Item __0) { return !__0||(!__0.GetComponent<JaltanixWeapon>()&&!__0.GetComponent<JaltanixFaunaTag>()); }
 private static void BeforeMachine(MachineSlot __instance){var n=__instance.GetComponent<JaltanixNativeIcon>();if(n)n.Clear();}
 /// <summary>
 /// The second byte is passed as a preview skin, so the machine slot shows that skin rather than
 /// the item's current one.
 /// </summary>
 private static void Machine(MachineSlot __instance,byte __0,byte __1){if(!JaltanixSkinCatalog.Weapon(__0))return;var n=__instance.GetComponent<JaltanixNativeIcon>();if(!n)n=__instance.gameObject.AddComponent<JaltanixNativeIcon>();n.Bind(GameInfo.IDToItem(__0),FaunaPack.Read<MeshFilter>(__instance,"_filter"),__1);}
 private static void Slot(InventorySlot __instance) { var item=__instance.Item;var n=__instance.GetComponent<JaltanixNativeIcon>();if(!item||(!item.GetComponent<JaltanixFaunaTag>()&&!item.GetComponent<JaltanixWeapon>())){if(n)n.Clear();return;}if(!n)n=__instance.gameObject.AddComponent<JaltanixNativeIcon>();n.Bind(item,FaunaPack.Read<MeshFilter>(__instance,"_filter")); }
 private static void Journal(JournalSlot __instance,Creature creature){var n=__instance.GetComponent<JaltanixNativeIcon>();if(!creature||!creature.GetComponent<JaltanixFaunaTag>()){if(n)n.Clear();return;}if(!n)n=__instance.gameObject.AddComponent<JaltanixNativeIcon>();n.Bind(creature,FaunaPack.Read<MeshFilter>(__instance,"_filter"));}
 /// <summary>
 /// Bait is matched by its name against definition Ids, and a null bait matches nothing; the icon
 /// shows the definition's spawnable item.
 /// </summary>
 private static void BaitIcon(BaitSlot __instance,BaitInfo bait){var d=FaunaDefinition.All.FirstOrDefault(x=>bait&&x.Id==bait.name);var n=__instance.GetComponent<JaltanixNativeIcon>();if(d==null){if(n)n.Clear();return;}if(!n)n=__instance.gameObject.AddComponent<JaltanixNativeIcon>();n.Bind(GameInfo.GetSpawnable(d.ItemId),FaunaPack.Read<MeshFilter>(__instance,"_filter"));}
}
/// <summary>
/// Execution order 1000 makes LateUpdate run after scripts with the default order.
/// </summary>
[DefaultExecutionOrder(1000)] public sealed class JaltanixNativeIcon:MonoBehaviour {
 /// <summary>
 /// _previewSkin of -1 means follow the item's live skin, and _skin is the skin the current mesh
 /// was built with.
 /// </summary>
 Item _item; MeshFilter _filter; Mesh _mesh; Material[] _original; int _skin=-1; int _previewSkin=-1; GameObject _preview;
 public void Bind(Item item,MeshFilter filter,int previewSkin=-1) {
  // Skips work when nothing changed, but rebuilds if something else has replaced the filter's
  // mesh.
  if(!filter||!item)return;int s=previewSkin<0?item.CurSkin:previewSkin;if(_item==item&&_filter==filter&&_previewSkin==previewSkin&&_skin==s&&_mesh&&filter.sharedMesh==_mesh)return;
  _item=item;_filter=filter;_previewSkin=previewSkin;
  // Captured once, so Clear can restore the slot's native materials.
  if(_original==null)_original=filter.GetComponent<Renderer>().sharedMaterials;
  Rebuild();_skin=previewSkin<0?item.CurSkin:previewSkin; }
 /// <summary>
 /// Live skin changes are tracked only outside preview mode; a destroyed item with a leftover mesh
 /// is cleared.
 /// </summary>
 void LateUpdate() { if(_item&&_previewSkin<0&&_skin!=_item.CurSkin){Rebuild();_skin=_item.CurSkin;}else if(!_item&&_mesh)Clear(); }
 readonly System.Collections.Generic.List<Material> _owned=new System.Collections.Generic.List<Material>();
 void Rebuild() {
  var w=_item.GetComponent<JaltanixWeapon>();
  if(w) { var old=GetComponent<InventorySlot>();var fresh=GetComponent<JaltanixSlotIcon>();if(old&&fresh)fresh.Set(old,null); }
  var root=_item.transform;Renderer[] rs;
  if(w) {
   var sa=_item.GetComponent<JaltanixSkinAdapter>();
   if(_previewSkin>=0) {
    // The preview skin is applied to an inactive copy of the weapon visual, so the real weapon
    // keeps its own skin; any earlier preview copy is destroyed first.
    if(_preview)UnityEngine.Object.Destroy(_preview);_preview=new GameObject("JALTANIX isolated skin preview");_preview.SetActive(false);
    var p=_preview.AddComponent<JaltanixWeapon>();
    p.Visual=UnityEngine.Object.Instantiate(w.Visual,_preview.transform,false);
    p.VanillaSkinRenderer=w.VanillaSkinRenderer;
    _preview.AddComponent<JaltanixSkinAdapter>().Preview(_item,_previewSkin);
    root=p.Visual;rs=p.Visual.GetComponentsInChildren<Renderer>(true);
   } else {
    sa.EnsureCurrent();
    root=w.Visual;
    rs=w.Visual.GetComponentsInChildren<Renderer>(true);
   }
  } else rs=FaunaPack.Read<System.Collections.Generic.List<Renderer>>(_item,"_renderers").ToArray();
  var combine=new System.Collections.Generic.List<CombineInstance>();var mats=new System.Collections.Generic.List<Material>();
  var temp=new System.Collections.Generic.List<Mesh>();
  // Item 233 uses its own Mesh, with the first non-particle material on every submesh, and empties
  // rs so the loop adds nothing more.
  if(_item.ID==233) {
   var mat=_item.GetComponentsInChildren<Renderer>(true).First(r=>!(r is ParticleSystemRenderer)&&r.sharedMaterial).sharedMaterial;
   for(int sm=0;sm<_item.Mesh.subMeshCount;sm++){combine.Add(new CombineInstance{mesh=_item.Mesh,subMeshIndex=sm,transform=Matrix4x4.identity});mats.Add(mat);}
   rs=new Renderer[0];
  }
  // Disabled renderers are skipped only for non-weapons; particle renderers are always skipped.
  foreach(var r in rs) { if(!r||(!w&&!r.enabled)||r is ParticleSystemRenderer)continue;
   // Any inactive ancestor below root hides the renderer; the walk also ends at null if r is not
   // under root.
   bool visible=true;for(var t=r.transform;t&&t!=root;t=t.parent)if(!t.gameObject.activeSelf){visible=false;break;}
   if(!visible)continue;
   Mesh mesh=null;var mf=r.GetComponent<MeshFilter>();if(mf)mesh=mf.sharedMesh;
   // Skinned renderers are baked to temporary meshes, which are destroyed after combining.
   if(r is SkinnedMeshRenderer smr&&smr){mesh=new Mesh();smr.BakeMesh(mesh);temp.Add(mesh);}
   if(!mesh)continue;var m=root.worldToLocalMatrix*r.transform.localToWorldMatrix;
   // Submesh s pairs with material s, so extras on the longer side are dropped.
   for(int s=0;s<mesh.subMeshCount&&s<r.sharedMaterials.Length;s++){combine.Add(new CombineInstance{mesh=mesh,subMeshIndex=s,transform=m});mats.Add(r.sharedMaterials[s]);}
  }
  // With nothing to combine, the previous mesh stays. UInt32 indices allow more than 65535
  // vertices, and unmerged submeshes keep one material per submesh.
  if(combine.Count==0)return;ReleaseOwned();_mesh=new Mesh{name="JALTANIX native slot visual",indexFormat=IndexFormat.UInt32};_mesh.CombineMeshes(combine.ToArray(),false,true);
  foreach(var m in temp)UnityEngine.Object.Destroy(m);
  // Materials are copied so slot changes never touch shared assets; ReleaseOwned destroys the
  // copies.
  var b=_mesh.bounds;float intended=Mathf.Max(b.size.x,b.size.y,b.size.z);foreach(var m in mats)_owned.Add(new Material(m){name="JALTANIX slot-owned snapshot"});
  _filter.sharedMesh=_mesh;_filter.GetComponent<Renderer>().sharedMaterials=_owned.ToArray();
  _filter.transform.localRotation=Quaternion.Euler(20f,110f,0f);
  float target=.19f;
  if(w) {
   // Weapons are sized to match a native item's inventory footprint: ID 242 and above use 54, ID
   // 240 uses 68, and others use 66.
   var native=GameInfo.GetSpawnable((byte)(_item.ID>=242?54:_item.ID==240?68:66));var nb=native.Mesh.bounds;
   var nr=Quaternion.Euler(native.InventoryMeshRot);var ne=nb.extents*native.InventoryMeshScale;
   // Summing the absolute rotated axis extents gives the half-size of the rotated box; only x and
   // y count, as the on-screen width and height.
   var no=Abs(nr*new Vector3(ne.x,0,0))+Abs(nr*new Vector3(0,ne.y,0))+Abs(nr*new Vector3(0,0,ne.z));
   target=Mathf.Max(no.x,no.y)*2f;
   var wr=_filter.transform.localRotation;var we=_mesh.bounds.extents;
   var wo=Abs(wr*new Vector3(we.x,0,0))+Abs(wr*new Vector3(0,we.y,0))+Abs(wr*new Vector3(0,0,we.z));
   intended=Mathf.Max(wo.x,wo.y)*2f;
  } else if(_item.ID==232||_item.ID==233||_item.ID==234) {
   // Items 232 to 234 get a larger target, measured the same way.
   target=.64f;
   var rot=_filter.transform.localRotation;var ext=b.extents;
   var o=Abs(rot*new Vector3(ext.x,0,0))+Abs(rot*new Vector3(0,ext.y,0))+Abs(rot*new Vector3(0,0,ext.z));
   intended=Mathf.Max(o.x,o.y)*2f;
  }
  // The measured size is floored at 0.001 to avoid dividing by zero; for example, target 0.19 over
  // size 0.38 gives scale 0.5.
  _filter.transform.localScale=Vector3.one*(target/Mathf.Max(.001f,intended));
  // Shifting by the rotated, scaled bounds centre centres the mesh on the filter's pivot.
  _filter.transform.localPosition=-(_filter.transform.localRotation*b.center)*_filter.transform.localScale.x;
 }
 static Vector3 Abs(Vector3 v){return new Vector3(Mathf.Abs(v.x),Mathf.Abs(v.y),Mathf.Abs(v.z));}
 void ReleaseOwned() {
  if(_mesh)UnityEngine.Object.Destroy(_mesh);_mesh=null;
  foreach(var m in _owned)if(m)UnityEngine.Object.Destroy(m);_owned.Clear();}
 /// <summary>
 /// Unassigns the mesh only if it is still this component's own, then restores the original
 /// materials.
 /// </summary>
 public void Clear(){_item=null;_skin=-1;_previewSkin=-1;if(_filter){if(_filter.sharedMesh==_mesh)_filter.sharedMesh=null;if(_original!=null)_filter.GetComponent<Renderer>().sharedMaterials=_original;}ReleaseOwned();if(_preview)UnityEngine.Object.Destroy(_preview);_preview=null;}
 void OnDestroy(){Clear();}
}
internal sealed class JaltanixHookBaitVisual : MonoBehaviour {
 Renderer Source;Material[] NativeMaterials;
 /// <summary>
 /// The first call fixes the renderer and its native materials; later calls reuse that renderer
 /// whatever filter is passed.
 /// </summary>
 internal void Apply(MeshFilter filter,Material[] materials){ if(!Source){Source=filter.GetComponent<Renderer>();NativeMaterials=Source.sharedMaterials;}Source.sharedMaterials=materials;}
 internal void Restore(){ if(Source)Source.sharedMaterials=NativeMaterials; }
}
/// <summary>
/// A cached value of 0 means no reference was found yet, so the search reruns on each read.
/// </summary>
internal static class JaltanixRarity { static float rare;
 internal static float NativeRareFraction { get { if(rare>0)return rare;
  // Candidates are paid, non-pack, non-boss baits with at least 8 weight entries.
  var candidates=GameInfo.AllBaits.Where(b=>b&&b.Cost>0&&!b.name.StartsWith("jaltanix.",StringComparison.Ordinal)&&b.name.IndexOf("Boss",StringComparison.OrdinalIgnoreCase)<0&&b.ItemWeights!=null&&b.ItemWeights.Count>=8);
  string reference=null;float best=float.PositiveInfinity;
  foreach(var bait in candidates){
   float[] weights=bait.ItemWeights.Where(w=>w!=null&&w.Weight>0&&w.Fishable&&w.Fishable.ItemToSpawn&&w.Fishable.ItemToSpawn.GetComponent<Fish>()&&w.Fishable.ItemToSpawn.GetComponent<Creature>().BossType==BossType.None).Select(w=>w.Weight).ToArray();
   if(weights.Length<8)continue;
   // The rare fraction is the smallest weight over the total, such as 1/200 = 0.005, and the bait
   // with the lowest fraction wins.
   float candidate=weights.Min()/weights.Sum();if(candidate<best){best=candidate;reference=bait.name;}}
  if(reference!=null){rare=best;Debug.Log("[JALTANIX rarity] Native reference="+reference+" rare="+rare.ToString("P3"));return rare;} return 0;
 }}
 internal static float RustWeight(int zone,int fish,int bait) { float w=FaunaDefinition.ZoneWeights[zone][fish];
  // From fish index 5 on, the weight is raised to at least c·r/(1-3r), which solves w/(c+3w) = r;
  // c=100 and r=0.01 give about 1.031.
  if(fish>=5 && w>0 && NativeRareFraction>0) { float c=FaunaDefinition.ZoneWeights[zone].Take(5).Sum(); w=Mathf.Max(w,c*NativeRareFraction/(1f-3f*NativeRareFraction)); }
  // Bait 0 favours fish below index 3, and bait 1 favours index 5 and up; any other bait leaves w
  // unchanged.
  if(bait==0)w*=fish<3?1.5f:fish>=5?.75f:1f;if(bait==1)w*=fish>=5?3f:fish>=3?1.6f:.85f;return w; }
}
}
