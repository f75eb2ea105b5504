/*
 * Install adds postfixes to five slot and UI methods. For items found in TempestDefinitions, they
 * attach a JaltanixNativeIcon and fit the slot's mesh into the icon area, set a seal label for the
 * dragon journal entry and prepend a hint to inspected descriptions. Private fields are read by
 * name through FaunaPack.Read.
 */
using HarmonyLib;using System;using System.Reflection;using TMPro;using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island9 { internal static class TempestJournal{internal static void Install(Harmony h){Add(h,typeof(JournalSlot),"SetCreature","Journal");Add(h,typeof(InventorySlot),"SetItem","Inventory");Add(h,typeof(InventorySlot),"ApplySkin","Inventory");Add(h,typeof(BaitSlot),"SetBait","Bait");Add(h,typeof(WeaponUI),"UpdateInspectedItemText","Description");}
/// <summary>
/// Postfixes are ordered after the "jaltanix.tortenex.dlc.fauna" patches and at Priority.Last. Our icon
/// and text changes then win over theirs on the same methods.
/// </summary>
static void Add(Harmony h,Type t,string m,string callback){h.Patch(AccessTools.Method(t,m),null,new HarmonyMethod(typeof(TempestJournal),callback){after=new[]{"jaltanix.tortenex.dlc.fauna"},priority=Priority.Last});}
/// <summary>
/// The box is axis-aligned after the mesh's local rotation, found by summing the absolute rotated
/// extents. The larger of its width and height is scaled to 0.58, and the rotated centre is shifted
/// to the origin. With unrotated extents x=0.5, y=0.25 the size is 1, so s=0.58. The 0.001 floor
/// avoids dividing by zero.
/// </summary>
static void Bind(Component slot,Item item){if(!item||!TempestDefinitions.Contains(item.ID))return;var n=slot.GetComponent<Fauna.JaltanixNativeIcon>();if(!n)n=slot.gameObject.AddComponent<Fauna.JaltanixNativeIcon>();MeshFilter filter=Fauna.FaunaPack.Read<MeshFilter>(slot,"_filter");n.Bind(item,filter);if(!filter||!filter.sharedMesh)return;var b=filter.sharedMesh.bounds;var q=filter.transform.localRotation;var e=b.extents;var ext=Abs(q*new Vector3(e.x,0,0))+Abs(q*new Vector3(0,e.y,0))+Abs(q*new Vector3(0,0,e.z));float s=0.58f/Mathf.Max(.001f,Mathf.Max(ext.x,ext.y)*2f);filter.transform.localScale=Vector3.one*s;filter.transform.localPosition=-(q*b.center)*s;}
static Vector3 Abs(Vector3 v){return new Vector3(Mathf.Abs(v.x),Mathf.Abs(v.y),Mathf.Abs(v.z));}
/// <summary>
/// The label is cleared for a dragon that has not been killed, so a reused slot shows no stale seal
/// text.
/// </summary>
static void Journal(JournalSlot __instance,Creature creature){Bind(__instance,creature);if(!creature||creature.ID!=TempestDefinitions.Dragon)return;var text=Fauna.FaunaPack.Read<TextMeshProUGUI>(__instance,"_baitText");if(text)text.text=SaveManager.GetSavedCreature(creature).BeenKilled?TempestServices.T("Печать призыва бури","Stormcall Seal"):"";}
static void Inventory(InventorySlot __instance){Bind(__instance,__instance.Item);}
/// <summary>
/// Only the first definition whose Id equals the bait's name is bound.
/// </summary>
static void Bait(BaitSlot __instance,BaitInfo bait){if(!bait)return;foreach(var d in TempestDefinitions.All)if(d.Id==bait.name){Bind(__instance,GameInfo.GetSpawnable(d.ItemId));return;}}
/// <summary>
/// The Contains check keeps the hint from being prepended again on repeated updates.
/// </summary>
static void Description(WeaponUI __instance){var item=Fauna.FaunaPack.Read<Item>(__instance,"_inspectedItem");var d=item?TempestDefinitions.Get(item.ID):null;if(d==null)return;var text=Fauna.FaunaPack.Read<TextMeshProUGUI>(__instance,"_descriptionText");if(text&&!text.text.Contains(d.Hint))text.text=d.Hint+"\n"+text.text;}} }
