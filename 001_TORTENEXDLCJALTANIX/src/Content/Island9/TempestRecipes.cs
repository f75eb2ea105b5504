/*
 * Adds the fortress materials and recipes to the shared workbench tables and decides which recipes
 * show and unlock. Crafting runs as prepare, apply, rollback. Prepare validates gear and snapshots
 * personal data and weapon attachment values into a TempestCraftUndo. Apply records the craft's
 * effects. Rollback writes the snapshot back. Recipe gate numbers tie unlocking to the shared
 * progress from TempestState.
 */
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Progression;
using Newtonsoft.Json;
using System;
using System.Linq;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    /// <summary>
    /// Per-player saved data: five claim counters plus flags for the crafted lance, Maelstrom and
    /// Level III armor. Normalize repairs the counters in the same way as the shared progress.
    /// </summary>
    [Serializable] public sealed class TempestPersonal
    {
        public int[] Claimed=new int[5];
        public bool LanceCrafted,MaelstromCrafted,ArmorIII;
        public void Normalize(){if(Claimed==null||Claimed.Length!=5)Claimed=new int[5];for(var i=0;i<5;i++)Claimed[i]=Math.Max(0,Claimed[i]);}
    }
    /// <summary>
    /// Snapshot made by Prepare. Attachments is set only for the magazine and sight recipes,
    /// together with the extended-mag and sight values held before the craft.
    /// </summary>
    sealed class TempestCraftUndo { internal TempestPersonal Personal; internal Attachments Attachments; internal bool Extended; internal byte Sight; }
    static class TempestRecipes
    {
        internal static bool IsNew(LuminousRecipe r){return r.Key.StartsWith("i9_",StringComparison.Ordinal);}
        /// <summary>
        /// True only while the fortress pack exists and reports its scene as current; Visible and
        /// Available both rely on it.
        /// </summary>
        internal static bool Here{get{return TempestPack.Instance!=null&&TempestPack.Instance.CurrentScene;}}
        internal static bool Visible(LuminousRecipe r){return !IsNew(r)||Here;}
        internal static string ItemName(byte id){return TempestDefinitions.Get(id)?.Name??LuminousDefinitions.Get(id)?.Name??"Item";}
        /// <summary>
        /// Gate 5, and any number outside 1–4, falls through to the Storm Dragon hint, as in
        /// Available's last branch.
        /// </summary>
        internal static string GateHint(LuminousRecipe r){return TempestServices.T("Открой рецепт в крепости: ","Unlock this fortress recipe: ")+(r.Gate==1?TempestServices.T("заверши исследование и восстановление помпы.","complete the survey and pump restoration."):r.Gate==2?TempestServices.T("победи любого стража.","defeat one guardian."):r.Gate==3?TempestServices.T("победи Грозолома и Колокольного Угря.","defeat Stormbreaker Ray and Belltower Eel."):r.Gate==4?TempestServices.T("победи четырёх стражей и восстанови четыре якоря.","defeat four guardians and restore four anchors."):TempestServices.T("победи Штормового Дракона.","defeat the Storm Dragon."));}
        internal static void Register()
        {
            // A present lance key means registration already ran, so a second call returns before
            // any Add meets a duplicate key.
            if (LuminousRecipes.ByKey.ContainsKey("i9_lance")) return;
            foreach (var m in new[]{
                new LuminousMaterial("storm_membrane","Storm Membrane","Штормовая мембрана",0),
                new LuminousMaterial("saw_plate","Reinforced Rostrum","Усиленный рострум",0),
                new LuminousMaterial("resonant_organ","Resonant Organ","Резонансный орган",0),
                new LuminousMaterial("crown_lure","Crown Lure","Коронная приманка",0),
                new LuminousMaterial("dragon_core","Dragon Storm Core","Штормовое ядро Дракона",0),
                new LuminousMaterial("storm_coil","Storm Induction Coil","Штормовая индукционная катушка",0)})
            {
                // Materials is rebuilt as a new array with the material appended, so the array
                // stays in step with ByMaterial.
                LuminousRecipes.ByMaterial.Add(m.Key,m);LuminousRecipes.Materials=LuminousRecipes.Materials.Concat(new[]{m}).ToArray();
            }

            // The strip recipes take a salvage item id (their last argument) and output a material
            // list. The others take material lists, followed by an optional input byte, an item id
            // (245, 246 or Seal), a gate and, for the dragon plates, a count of 6.
            foreach(var r in new[]{
                R("strip_sensor","Broken Storm Sensor","Сломанный штормовой датчик",0,0,"electronics:2,sensor:1,wire:2","",TempestDefinitions.Sensor),R("strip_relay","Cracked Fortress Relay","Разбитое крепостное реле",0,0,"storm_coil:1,electronics:1,scrap:1","",TempestDefinitions.Relay),R("strip_battery","Flooded Marine Battery","Затопленная морская батарея",0,0,"battery:3,wire:1,rubber:1","",TempestDefinitions.Battery),
                R("coil","Storm Induction Coil","Штормовая индукционная катушка",1,400000,"storm_coil","wire:4,electronics:2,battery:2,sensor:1",0,0,0),
                R("lance","Abyss Lance .50","Копьё Бездны .50",2,18000000,"lance","receiver:1,barrel:2,housing:1,optical_glass:2,scale:3,storm_coil:1",0,245,1),
                R("maelstrom","Maelstrom","Мальстрём",2,24000000,"maelstrom","receiver:2,barrel:3,feed:2,motor:2,saw_plate:1,storm_coil:2",0,246,2),
                R("armor_iii","Body Armor III - 95% / 5000","Бронежилет III — 95% / 5000",2,9000000,"armor_iii","plates:4,fabric:4,chitin:3,storm_membrane:1,resonant_organ:1",0,0,3),
                R("lance_mag","Abyss Lance - 10-round magazine","Копьё Бездны — магазин на 10 патронов",2,1500000,"lance_mag","spring:3,plates:1,weapon_parts:2",0,0,1),
                R("holographic","Fortress holographic sight","Крепостной голографический прицел",2,4200000,"holographic","optical_glass:2,sensor:1,electronics:2,storm_coil:1",0,0,2),
                R("seal","Stormcall Seal","Печать призыва бури",2,2000000,"seal","storm_membrane:1,saw_plate:1,resonant_organ:1,crown_lure:1,storm_coil:2",0,TempestDefinitions.Seal,4),
                R("dragon_plates","Dragon reinforced plates x6","Драконьи усиленные пластины ×6",1,0,"plates","dragon_core:1,scrap:4",0,0,5,6)})
            {
                LuminousRecipes.ByKey.Add(r.Key,r);LuminousRecipes.All=LuminousRecipes.All.Concat(new[]{r}).ToArray();
            }
        }
        /// <summary>
        /// Prefixes each key with i9_, which IsNew relies on, and moves count to the constructor's
        /// position; the constructor's last argument is always 1.
        /// </summary>
        static LuminousRecipe R(string key,string en,string ru,int tab,int fee,string output,string inputs,byte input=0,byte item=0,int gate=0,int count=1){return new LuminousRecipe("i9_"+key,en,ru,tab,fee,output,inputs,count,input,item,gate,1);}
        /// <summary>
        /// Nothing is available outside the fortress scene or without saved progress, not even gate
        /// 0. Example: gate 3 needs Kills[0] and Kills[2] above zero. Gate 4 needs a MiniCount of
        /// exactly 4 and Restored of 15, meaning all four anchor bits.
        /// </summary>
        internal static bool Available(LuminousRecipe r)
        {
            if (!Here) return false; var q=TempestState.Get(); if (q==null) return false;
            if (r.Gate==0) return true;
            if (r.Gate==1) return (q.Completed&1)!=0;
            if (r.Gate==2) return TempestState.MiniCount(q)>=1;
            if (r.Gate==3) return q.Kills[0]>0&&q.Kills[2]>0;
            if (r.Gate==4) return TempestState.MiniCount(q)==4&&q.Restored==15;
            return q.Kills[4]>0;
        }
        /// <summary>
        /// Refuses a craft by throwing. Non-fortress recipes return null, which makes Apply and
        /// Rollback return at once.
        /// </summary>
        internal static TempestCraftUndo Prepare(Player p,LuminousRecipe r)
        {
            if (!IsNew(r)) return null;
            var personal=TempestState.Personal(p); if(personal==null) throw new InvalidOperationException("No player save");
            if (r.Key=="i9_armor_iii") { var state=JaltanixPlayerEquipment.Get(p); if(state==null||!state.HasBodyArmor||state.ArmorTier!=2) throw new InvalidOperationException("Equip a working Level II armor first"); }
            // Round-tripping through JSON gives a separate copy, so the flags Apply later sets
            // don't change the snapshot.
            var u=new TempestCraftUndo{Personal=JsonConvert.DeserializeObject<TempestPersonal>(JsonConvert.SerializeObject(personal))};
            if (r.Key=="i9_lance_mag"||r.Key=="i9_holographic")
            {
                // The magazine fits only item 245, while the sight fits 245 or 246. The weapon
                // must be held and synced to this player.
                var weapon=p.Holding.HeldItem as Weapon; if(!weapon||weapon.SyncedHolder!=p||((weapon.ID!=245&&weapon.ID!=246)||(r.Key=="i9_lance_mag"&&weapon.ID!=245))) throw new InvalidOperationException("Hold the compatible Island9 weapon");
                var info=Info(weapon.Attachments,r); if(!info||!weapon.Attachments.CanAttach(info)||weapon.Attachments.HasAttachment(info)) throw new InvalidOperationException("Attachment incompatible or already fitted");
                // The current extended-mag and sight values are read from private SyncVar fields
                // by reflection, so Rollback can write them back.
                u.Attachments=weapon.Attachments;u.Extended=((FishNet.Object.Synchronizing.SyncVar<bool>)AccessTools.Field(typeof(Attachments),"_syncedExtendedMag").GetValue(weapon.Attachments)).Value;u.Sight=((FishNet.Object.Synchronizing.SyncVar<byte>)AccessTools.Field(typeof(Attachments),"_syncedSight").GetValue(weapon.Attachments)).Value;
            }
            return u;
        }
        static AttachmentInfo Info(Attachments attachments,LuminousRecipe r)
        {
            // The sight uses the shared holographic info; the magazine uses this component's
            // private extended-mag info.
            return r.Key=="i9_holographic"?(AttachmentInfo)JaltanixHolographic.Info:(AttachmentInfo)AccessTools.Field(typeof(Attachments),"_extendedMagInfo").GetValue(attachments);
        }
        internal static void Apply(Player p,LuminousRecipe r,TempestCraftUndo undo)
        {
            if (undo==null) return;
            var personal=TempestState.Personal(p);
            // UpgradeArmor checks the armor again at apply time. If it returns false, this throws
            // and Level III is not recorded.
            if (r.Key=="i9_armor_iii"){var state=JaltanixPlayerEquipment.Get(p);if(!JaltanixEquipmentRules.UpgradeArmor(state,3))throw new InvalidOperationException("Armor changed during crafting");personal.ArmorIII=true;} if(r.Key=="i9_lance")personal.LanceCrafted=true; if(r.Key=="i9_maelstrom")personal.MaelstromCrafted=true;
            // The attachment is checked after it is set, and its absence throws.
            if (undo.Attachments){var info=Info(undo.Attachments,r);undo.Attachments.SetAttachment(info);if(!undo.Attachments.HasAttachment(info))throw new InvalidOperationException("Attachment grant failed");}
        }
        internal static void Rollback(Player p,TempestCraftUndo undo)
        {
            // Puts the snapshot object in place of the player's personal record, which undoes the
            // flags Apply set.
            if (undo==null) return; RustwaterProgression.GetPersonal(p).TempestPersonal=undo.Personal;
            // Writes the captured extended-mag and sight values back into the private SyncVars.
            if (undo.Attachments) { ((FishNet.Object.Synchronizing.SyncVar<bool>)AccessTools.Field(typeof(Attachments),"_syncedExtendedMag").GetValue(undo.Attachments)).Value=undo.Extended;((FishNet.Object.Synchronizing.SyncVar<byte>)AccessTools.Field(typeof(Attachments),"_syncedSight").GetValue(undo.Attachments)).Value=undo.Sight; }
        }
    }
}
