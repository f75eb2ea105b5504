/*
 * Reprices a fixed set of island items (IDs 204–213 and 237) by Harmony-patching the game's item
 * worth and kill-score code, and sends island kill announcements to a custom notice component.
 * Install must run with a Harmony instance before any of the prefixes take effect. After that,
 * TotalWorth for these items is rebuilt from clamped factors, incoming kill multipliers are
 * damped, and the native score and bonus handlers are skipped while on the island.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island7;

using System;using System.Reflection;using HarmonyLib;using UnityEngine;
static class FrostboundEconomy
{
 internal static bool Encounter(Item item)=>item && (item.ID>=204&&item.ID<=213||item.ID==237);
 /// <summary>
 /// IDs 204–208 take their definition's Worth; every other ID, including 237, falls through to
 /// EncounterBaseWorth.
 /// </summary>
 internal static int Base(byte id)=>id>=204&&id<=208?FrostboundDefinitions.Get(id).Worth:FrostboundDefinitions.EncounterBaseWorth(id);
 static float Max(byte id)=>id>=209&&id<=211?1.05f:id>=204&&id<=208?1.1f:1.25f;
 static float Min(byte id)=>id>=209&&id<=211?.95f:.9f;
 /// <summary>
 /// Keeps only 6% of the multiplier's excess over 1, for example raw 3 becomes 1.12 and raw 5
 /// becomes 1.24; NaN or infinite input yields 1.
 /// </summary>
 internal static float Bonus(float raw)=>float.IsNaN(raw)||float.IsInfinity(raw)?1:Mathf.Clamp(1+(raw-1)*.06f,1,1.25f);
 internal static int Value(byte id,float bonus,float weight)=>Mathf.RoundToInt(Base(id)*Mathf.Clamp(bonus*Mathf.Clamp(weight,1,1.05f),1,Max(id)));
/// <summary>
/// Each factor is clamped before multiplying, then the product is clamped to the ID's range, so ID
/// 209 with a product of 1.2 is capped at 1.05.
/// </summary>
internal static int Value(Item item){float w=Mathf.Clamp(item.RandomizedWeight,.9f,1.05f),c=Mathf.Clamp(GameInfo.CooknessWorthCurve.Evaluate(item.Cookness),.95f,1.05f),b=Mathf.Clamp(item.BettingMultiplier,1,1.05f),k=Mathf.Clamp(item.KillScoreMultiplier,1,1.25f);return Mathf.RoundToInt(Base(item.ID)*Mathf.Clamp(w*c*b*k,Min(item.ID),Max(item.ID)));}
 internal static void Install(Harmony h)
 {
  h.Patch(AccessTools.PropertyGetter(typeof(Item),"TotalWorth"),prefix:new HarmonyMethod(typeof(FrostboundEconomy),"Worth"));
  h.Patch(AccessTools.Method(typeof(Item),"SetKillscoreMultiplier"),prefix:new HarmonyMethod(typeof(FrostboundEconomy),"Multiplier"));
  h.Patch(AccessTools.Method(typeof(PlayerKillScore),"AddKillScore"),prefix:new HarmonyMethod(typeof(FrostboundEconomy),"Notification"));
  h.Patch(AccessTools.Method(typeof(PlayerKillScore),"AddScoreFromBonus"),prefix:new HarmonyMethod(typeof(FrostboundEconomy),"NativeBonus"));
  h.Patch(AccessTools.Method(typeof(PlayerKillScore),"Awake"),postfix:new HarmonyMethod(typeof(FrostboundEconomy),"AttachNotice"));
 }
 static void AttachNotice(PlayerKillScore __instance){if(!__instance.GetComponent<FrostboundKillNotice>())__instance.gameObject.AddComponent<FrostboundKillNotice>();}
 /// <summary>
 /// Returning false skips the original getter; temporary actors are worth 0.
 /// </summary>
 static bool Worth(Item __instance,ref int __result){if(!Encounter(__instance))return true;var actor=__instance.GetComponent<FrostboundActor>();__result=actor&&actor.Temporary?0:Value(__instance);return false;}
 /// <summary>
 /// Rewrites the argument before the original method receives it.
 /// </summary>
 static void Multiplier(Item __instance,ref float to){if(Encounter(__instance))to=Mathf.Min(Bonus(to),Max(__instance.ID));}
 static bool Notification(PlayerKillScore __instance,string killed,int worth,System.Collections.Generic.List<Bonus> bonuses)
{
    if(!FrostboundKillNotice.InJaltanixIsland)return true;
    killed=(killed??"").Replace("(Clone)","");bonuses=bonuses??new System.Collections.Generic.List<Bonus>();
    // Matching runs after "(Clone)" is stripped and accepts either localized name.
    var fish=System.Linq.Enumerable.FirstOrDefault(FrostboundDefinitions.All,x=>x.ItemId>=204&&x.ItemId<=213&&(killed==x.English||killed==x.Russian));
    var petrel=FrostboundDefinitions.PetrelDefinition;if(fish==null&&(killed==petrel.English||killed==petrel.Russian))fish=petrel;
    var fauna=System.Linq.Enumerable.FirstOrDefault(TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaDefinition.All,x=>(x.ItemId==232||x.ItemId==233||x.ItemId==234)&&(killed==x.English||killed==x.Russian));
    var notice=__instance.GetComponent<FrostboundKillNotice>();if(!notice)notice=__instance.gameObject.AddComponent<FrostboundKillNotice>();
    float finalMultiplier=KillScoreCalculator.GetMultiplier(bonuses);
    // Fauna matches take priority over fish; an unmatched kill keeps the raw multiplier.
    float payout=fauna!=null?TORTENEX.DLC.JALTANIX.Content.Fauna.RustwaterBossEconomy.Bonus(finalMultiplier):fish!=null?Mathf.Min(Bonus(finalMultiplier),Max(fish.ItemId)):finalMultiplier;
    notice.Show(__instance,killed,worth,payout,bonuses);
    return false;
}
/// <summary>
/// Skips AddScoreFromBonus only while on the island.
/// </summary>
static bool NativeBonus()=>!FrostboundKillNotice.InJaltanixIsland;
}
