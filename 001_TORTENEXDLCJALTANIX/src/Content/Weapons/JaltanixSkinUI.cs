/*
 * Shows skin names in game UI through Harmony postfixes that Install attaches to three game
 * methods. Label builds the name and rarity in Russian or English, and Caption wraps it in the
 * rarity's colour tag. Slot-machine results, local weapon skin changes and boat skin changes each
 * route through these helpers.
 */
using System.Reflection.Emit;
using HarmonyLib;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using UnityEngine;
using TMPro;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons { internal static class JaltanixSkinUI {
 /// <summary>
 /// A null skin reads as the factory label, and any rarity not matched earlier is worded as
 /// legendary.
 /// </summary>
 internal static string Label(JaltanixSkinDefinition skin,bool russian)=>skin==null?(russian?"Заводской":"Factory"):(russian?skin.Russian:skin.English)+" · "+(skin.Rarity==Rarity.Common?(russian?"Обычный":"Common"):skin.Rarity==Rarity.Uncommon?(russian?"Необычный":"Uncommon"):skin.Rarity==Rarity.Rare?(russian?"Редкий":"Rare"):(russian?"Легендарный":"Legendary"));
 internal static string Caption(JaltanixSkinDefinition skin){string text=Label(skin,FaunaNames.Russian);if(skin==null)return text;Color colour=skin.Rarity==Rarity.Common?GameInfo.CommonColor:skin.Rarity==Rarity.Uncommon?GameInfo.UncommonColor:skin.Rarity==Rarity.Rare?GameInfo.RareColor:GameInfo.LegendaryColor;return "<color=#"+ColorUtility.ToHtmlStringRGB(colour)+">"+text+"</color>";}
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(SlotMachine),"OnRollFinished"),postfix:new HarmonyMethod(typeof(JaltanixSkinUI),"Result"));h.Patch(AccessTools.Method(typeof(Item),"OnCurSkinChange"),postfix:new HarmonyMethod(typeof(JaltanixSkinUI),"Selected"));h.Patch(AccessTools.Method(typeof(Boat),"OnSkinChange"),postfix:new HarmonyMethod(typeof(JaltanixSkinUI),"BoatSelected"));}
 /// <summary>
 /// Reads the roll's static item and skin indices by reflection and replaces the roller text only
 /// when the catalogue knows that pair.
 /// </summary>
 static void Result(SlotMachine __instance){if(JaltanixSkinRewards.Island(__instance)==0)return;var item=(byte)AccessTools.Field(typeof(SlotMachine),"_itemIndex").GetValue(null);var skin=(byte)AccessTools.Field(typeof(SlotMachine),"_skinIndex").GetValue(null);var definition=JaltanixSkinCatalog.Find(item,skin);if(definition==null)return;WeaponPack.Read<TextMeshProUGUI>(__instance,"_rollerText").text=Caption(definition);}
 /// <summary>
 /// Runs only on the client for a real change of a catalogued weapon held by the local player.
 /// </summary>
 static void Selected(Item __instance,byte prev,byte next,bool asServer){if(prev==next||asServer||!JaltanixSkinCatalog.Weapon(__instance.ID)||!__instance.Holder||!__instance.Holder.Owner.IsLocalClient)return;PlayerUI.ShowInspectInfo(__instance,"");}
 /// <summary>
 /// Posts when the new skin is catalogued, or when switching to 0 from a catalogued one. In the
 /// second case the null definition makes Caption print the factory label.
 /// </summary>
 static void BoatSelected(Boat __instance,byte prev,byte next,bool asServer){if(prev==next||asServer||!__instance.Driver||!__instance.Driver.Owner.IsLocalClient)return;var definition=JaltanixSkinCatalog.Find(255,next);if(definition!=null||(next==0&&JaltanixSkinCatalog.Find(255,prev)!=null))ChatManager.ChatMessage(Caption(definition));}
}}
