using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Core{
static class JaltanixItemRegistryRepair{
 internal static void Install(Harmony patch){
  // Priority 800 makes this prefix run before lower-priority prefixes on the unload handler.
  patch.Patch(AccessTools.Method(typeof(ItemManager),"OnIslandUnloaded"),new HarmonyMethod(typeof(JaltanixItemRegistryRepair),nameof(Repair)){priority=800},null,null);
 }
 // Drops registry entries whose transform or item was destroyed before the unload scan and
 // re-keys live items under their own transform; the original method still runs after.
 internal static void Repair(){
  var items=ItemManager.Items;if(items==null)return;int repaired=0;
  // Entries are walked over a snapshot so that removing and re-adding them does not break the
  // enumeration.
  foreach(var pair in items.ToArray()){
   // Entries with a destroyed key are re-added under the item's current transform when the item
   // still lives; dead items are dropped.
   if(!pair.Key||!pair.Value){items.Remove(pair.Key);if(pair.Value&&pair.Value.transform)items[pair.Value.transform]=pair.Value;repaired++;}
  }
  if(repaired>0)Debug.Log("[JALTANIX travel] Repaired "+repaired+" stale item registry entries before island unload; live items retained.");
}}}
