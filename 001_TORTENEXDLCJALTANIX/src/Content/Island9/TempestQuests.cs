/*
 * Runs the fortress's shared quest chain. Seven quests go strictly in order, and their acceptance,
 * completion, survey, anchor and kill data live in one TempestProgress from TempestState.Get. Talk
 * moves the current quest through accept, check and reward. Explore handles proximity
 * interactions: it sets survey and anchor bits, spends workbench materials, or hands salvage
 * markers to TempestContainers.Open. Each state change is followed by RustwaterProgression.Commit.
 * Ready, Objective and Explore read the same bit layout, so they must stay in step.
 */
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Progression;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    /// <summary>
    /// Accepted and Completed hold one bit per quest index. Survey uses bits 0–2 for courtyard,
    /// wall and channel and bit 3 (value 8) for the pump, so 15 means all four are done. Restored
    /// uses bits 0–3 for the harbor, channel, keep and deep anchors. Kills holds five guardian
    /// counters.
    /// </summary>
    [Serializable] public sealed class TempestProgress
    {
        public int Version = 1, Accepted, Completed, Survey, Restored, Species;
        public int[] Kills = new int[5];
        public Dictionary<string,long> SalvageReady = new Dictionary<string,long>();
        /// <summary>
        /// Repairs loaded data. A null or wrongly sized Kills array is replaced with zeros, which
        /// drops its old counts. Negative kills are clamped to 0, and a null salvage dictionary is
        /// recreated.
        /// </summary>
        public void Normalize()
        {
            if (Kills == null || Kills.Length != 5) Kills = new int[5];
            for (var i=0;i<5;i++) Kills[i] = Math.Max(0,Kills[i]);
            if (SalvageReady == null) SalvageReady = new Dictionary<string,long>();
        }
    }
    static class TempestQuests
    {
        /// <summary>
        /// Quests are addressed by index in Current, Ready and Talk, so their order matters. The
        /// first argument of each Q call is the giver's NPC id (211–213), which is later mapped
        /// through NpcMarkers[npc-211].
        /// </summary>
        internal static readonly LuminousQuest[] All = new[]
        {
            Q(212,1_200_000,"Камень помнит море","Stone Remembers the Sea","Я видел, как молния дважды повернула к одной башне. Это не погода. Осмотри двор, стену и канал. Потом запусти старую помпу: датчик и два мотка проволоки должны подойти.","I watched lightning turn toward the same tower twice. This isn't weather. Survey the courtyard, wall and channel. Then restart the tide pump with a sensor and two copper wires.","Осмотри три точки и восстанови помпу.","Survey three sites and restore the pump.","Под камнем проходит цепь. Иона сможет собрать оружие, которое её пробьёт.","A circuit runs beneath the stone. Iona can build a weapon that will break it."),
            Q(211,1_500_000,"Пила и порт","The Saw and the Harbor","Пилорыл рвёт швартовы. Подставь ему железную тумбу — пила застрянет. Когда стихнет, восстанови портовый якорь: катушка и две пластины.","The sawfish tears through our moorings. Put an iron bollard in its charge path to lodge the saw. Then restore the harbor anchor: one coil and two plates.","Победи Палача-Пилорыла и восстанови портовый якорь.","Defeat Gallows Sawfish and restore the harbor anchor.","Теперь лодки переживут ночь. А рострум подойдёт для механизма Мальстрёма.","The boats will survive the night. That rostrum will brace the Maelstrom's mechanism."),
            Q(212,1_500_000,"Гроза под плавниками","Thunder Beneath the Fins","Грозолом собирает заряд на брюхе. Выходи из полосы разгона и круга удара. После промаха бей снизу. Катушка и две пластины вернут каналу его якорь.","Stormbreaker stores charge along its belly. Leave the sweep lane and the slam circle. A missed slam exposes its underside. A coil and two plates will restore the channel anchor.","Победи Грозолома и восстанови якорь канала.","Defeat Stormbreaker Ray and restore the channel anchor.","Молния снова уходит в море. Осталось заставить колокол замолчать.","Lightning runs back into the sea. Now we need to silence the bell."),
            Q(213,1_750_000,"Колокол под водой","The Bell Beneath the Water","Колокол звонит, хотя языка давно нет. Угорь обвился вокруг основания. Рябь выдаёт его раньше зубов. Восстанови якорь крепости после боя: катушка и две пластины.","The bell rings without its clapper. An eel coils around the foundation. Ripples reveal it before its teeth do. Restore the keep anchor after the fight: a coil and two plates.","Победи Колокольного Угря и восстанови якорь крепости.","Defeat Belltower Eel and restore the keep anchor.","Тишина непривычная. Иона умеет вшить этот орган в защитную подкладку.","I'm not used to the silence. Iona can weave that organ into a protective lining."),
            Q(213,2_000_000,"Последний огонёк","The Last Light","У внешнего уступа светится корона. Не подходи к ней. Дай челюстям пройти мимо — и стреляй, пока они открыты. Последнему якорю тоже нужны катушка и две пластины.","A crown glows beyond the outer ledge. Stay back. Let the jaws pass, then fire while they remain open. The last anchor also needs a coil and two plates.","Победи Коронозуба и восстанови глубинный якорь.","Defeat Crownmaw and restore the deep anchor.","Все четыре держат. Буря теперь заперта над Венцом.","All four hold. The storm is trapped above the Crown."),
            Q(211,2_000_000,"Перед последней грозой","Before the Last Storm","Собери броню третьего уровня и печать. Для печати нужны трофеи всех четырёх стражей. Лазарет рядом — почини жилет перед подъёмом.","Build Level III armor and a seal. The seal needs trophies from all four guardians. The infirmary is nearby; repair your vest before climbing.","Изготовь броню III и принеси Печать призыва бури.","Craft Level III armor and bring a Stormcall Seal.","Печать положи на алтарь Венца. Если на камне появился голубой круг — уходи из него.","Place the seal on the Crown altar. If a blue circle appears beneath you, leave it."),
            Q(212,22_000_000,"Владыка бури","Lord of the Storm","Дракон держал крепость внутри этой грозы дольше, чем мы помним её имя. Заряд во рту предупреждает о дыхании; уходи поперёк пикирования. После посадки берегись когтей и укуса. Бей во время передышки.","The Dragon held this fortress inside the storm longer than we have known its name. A charged mouth warns of storm breath; dodge across the dive. After landing, watch its claws and bite. Strike during recovery.","Призови Штормового Дракона на Венце, победи и вернись.","Summon the Storm Dragon at the Crown, defeat it and return.","Море снова движется по своей воле. Чешую оставь себе. Нам хватит спокойной ночи.","The sea moves of its own will again. Keep the scales. A quiet night is enough for us.")
        };
        static LuminousQuest Q(byte npc,int reward,string ru,string en,string a,string am,string o,string om,string d,string dm) { return new LuminousQuest(npc,reward,ru,en,a,am,o,om,d,dm); }
        static string T(string ru,string en) { return TempestServices.T(ru,en); }
        /// <summary>
        /// Returns the lowest index whose Completed bit is clear, or All.Length (7) once bits 0–6
        /// are all set. Example: Completed=0b0000111 gives 3.
        /// </summary>
        internal static int Current(TempestProgress q) { for (var i=0;i<All.Length;i++) if ((q.Completed & (1<<i))==0) return i; return All.Length; }
        /// <summary>
        /// With no saved state, index 0 is used and Objective gets a null q, so it shows the
        /// quest's Text(2) line instead of the checklist.
        /// </summary>
        internal static string Summary() { var q=TempestState.Get(); var i=q==null?0:Current(q); return i<All.Length?All[i].Text(0)+"\n"+Objective(q,i):T("Крепость свободна","The fortress is free"); }
        /// <summary>
        /// Only the first quest gets a live checklist built from the Survey bits. Every other quest
        /// shows its Text(2) line.
        /// </summary>
        static string Objective(TempestProgress q,int i)
        {
            if (i==0&&q!=null)
            {
                var names=new[]{"Двор","Стена","Канал"}; var en=new[]{"Courtyard","Wall","Channel"};
                // Example: Survey=5 (courtyard and channel) ticks those two sites and leaves wall
                // and pump unticked. It shows the one-quest hint, because the return-for-reward
                // line needs all four bits (15).
                var survey=string.Join("\n",Enumerable.Range(0,3).Select(n=>((q.Survey&(1<<n))!=0?"[+] ":"[ ] ")+T(names[n],en[n]))); return survey+"\n"+((q.Survey&8)!=0?T("[+] Помпа восстановлена","[+] Pump restored"):T("[ ] Восстанови помпу: датчик ×1, проволока ×2 (материалы верстака)","[ ] Restore pump: Sensor ×1, Copper Wire ×2 (workbench materials)"))+"\n"+((q.Survey&15)==15?T("Вернись к Сорену за наградой.","Return to Soren for your reward."):T("Осмотры и ремонт помпы — один квест.","The surveys and pump repair are one quest."));
            }
            return All[i].Text(2);
        }
        /// <summary>
        /// Quests 1–4 each need one guardian kill counter above zero plus its anchor bit: Kills[1]
        /// with harbor, Kills[0] with channel, Kills[2] with keep, Kills[3] with deep. This matches
        /// the kills map in Explore. Quest 5 checks per-player Level III armor and seal ownership,
        /// and quest 6 needs Kills[4].
        /// </summary>
        static bool Ready(Player p,TempestProgress q,int i)
        {
            switch(i){case 0:return (q.Survey&15)==15;case 1:return q.Kills[1]>0&&(q.Restored&1)!=0;case 2:return q.Kills[0]>0&&(q.Restored&2)!=0;case 3:return q.Kills[2]>0&&(q.Restored&4)!=0;case 4:return q.Kills[3]>0&&(q.Restored&8)!=0;case 5:return TempestState.Personal(p).ArmorIII&&FrostboundRituals.Owned(p,TempestDefinitions.Seal);case 6:return q.Kills[4]>0;}return false;
        }
        /// <summary>
        /// Each branch replies and ends the call: finished chain, redirect to the right NPC,
        /// first-talk acceptance, objective reminder, or payout.
        /// </summary>
        internal static void Talk(Player p,byte npc)
        {
            var q=TempestState.Get(); var i=Current(q); if (i>=All.Length){TempestServices.Say(p,npc,T("Буря ослабла. Печать можно собрать снова.","The storm has weakened. You can build another seal."));return;}
            var quest=All[i]; if (npc!=quest.Npc){TempestServices.Say(p,npc,T("Сейчас тебя ждёт ","Speak with ")+TempestServices.NpcMarkers[quest.Npc-211]+".\n"+quest.Text(2));return;}
            // Acceptance is committed before the briefing is shown, so the next talk with this NPC
            // goes straight to the readiness check.
            var mask=1<<i; if ((q.Accepted&mask)==0){q.Accepted|=mask;RustwaterProgression.Commit();TempestServices.Say(p,npc,quest.Text(1)+"\n\n"+quest.Text(2));return;}
            if (!Ready(p,q,i)){TempestServices.Say(p,npc,Objective(q,i));return;}
            // The Completed bit is set and the reward paid before one commit. The reply also names
            // the next quest's giver and title when there is a next quest.
            q.Completed|=mask;MoneyManager.AddMoney(quest.Reward,p,Currency.Local);RustwaterProgression.Commit();TempestServices.Say(p,npc,quest.Text(3)+"\n+$"+quest.Reward.ToString("N0")+(i+1<All.Length?"\n"+TempestServices.NpcMarkers[All[i+1].Npc-211]+": "+All[i+1].Text(0):""));
        }
        /// <summary>
        /// Any key other than the survey and pump keys is treated as an anchor; AnchorName supplies
        /// a generic name for unknown keys.
        /// </summary>
        internal static string PointText(string key){switch(key){case "SurveyCourt":return T("Двор — осмотреть следы бури","Courtyard — survey the storm's traces");case "SurveyWall":return T("Стена — осмотреть следы бури","Wall — survey the storm's traces");case "SurveyChannel":return T("Канал — осмотреть следы бури","Channel — survey the storm's traces");case "RestorePump":return T("Восстановить помпу: датчик ×1, проволока ×2","Restore pump: Sensor ×1, Copper Wire ×2");default:return AnchorName(key)+T(": катушка ×1, пластины ×2",": Induction Coil ×1, Plates ×2");}}
        internal static string AnchorName(string key){switch(key){case "HarborAnchor":return T("Портовый якорь","Harbor anchor");case "ChannelAnchor":return T("Якорь канала","Channel anchor");case "KeepAnchor":return T("Якорь крепости","Keep anchor");case "DeepAnchor":return T("Глубинный якорь","Deep anchor");}return T("Штормовой якорь","Storm anchor");}
        internal static void Explore(Player p,string key)
        {
            // Ignores unknown markers and players more than 5.5 units from the marker.
            var pack=TempestPack.Instance; if (!pack.Markers.ContainsKey(key)||!pack.Near(p,key,5.5f)) return;
            // Salvage markers are "Salvage" followed by an index. Only indices 0–23 reach a
            // container; a malformed suffix does nothing.
            if (key.StartsWith("Salvage",StringComparison.Ordinal)){if(int.TryParse(key.Substring(7),out var sal)&&sal>=0&&sal<24)TempestContainers.Open(p,sal);return;}
            // The pump needs sensor ×1 and wire ×2 and is set only once, as bit 8. An anchor needs
            // its guardian's kill counter above zero, using the kills map {1,0,2,3} so harbor
            // checks Kills[1]. It also needs storm_coil ×1 and plates ×2. A failed check messages
            // and returns before anything is deducted.
            var q=TempestState.Get(); var inv=LuminousWorkbench.Inventory(p); int s=Array.IndexOf(new[]{"SurveyCourt","SurveyWall","SurveyChannel"},key);
            // Survey bits are OR'd in, so revisiting a site changes nothing, yet it still commits
            // and replies.
            if (s>=0) q.Survey|=1<<s;
            else if (key=="RestorePump") { if((q.Survey&8)!=0)return; if (inv.Count("sensor")<1||inv.Count("wire")<2){LuminousWorkbench.Send(p,T("Для помпы не хватает материалов верстака. Датчик: ","Missing workbench materials for the pump. Sensor: ")+inv.Count("sensor")+"/1; "+T("проволока: ","Copper Wire: ")+inv.Count("wire")+"/2. "+T("Разбери находки на верстаке Ионы.","Dismantle salvage at Iona's workbench."));return;} inv.Add("sensor",-1);inv.Add("wire",-2);q.Survey|=8; }
            else { var keys=new[]{"HarborAnchor","ChannelAnchor","KeepAnchor","DeepAnchor"}; var kills=new[]{1,0,2,3}; s=Array.IndexOf(keys,key); if(s<0)return; if((q.Restored&(1<<s))!=0){LuminousWorkbench.Send(p,AnchorName(key)+T(" уже восстановлен.", " is already restored."));return;} if(q.Kills[kills[s]]==0){LuminousWorkbench.Send(p,T("Сначала победи стража этой зоны.","Defeat this zone's guardian first."));return;} if(inv.Count("storm_coil")<1||inv.Count("plates")<2){LuminousWorkbench.Send(p,AnchorName(key)+T(" — не хватает материалов верстака. Катушка: "," — missing workbench materials. Induction Coil: ")+inv.Count("storm_coil")+"/1; "+T("пластины: ","Plates: ")+inv.Count("plates")+"/2. "+T("Разбери находки на верстаке Ионы.","Dismantle salvage at Iona's workbench."));return;} inv.Add("storm_coil",-1);inv.Add("plates",-2);q.Restored|=1<<s; }
            // While the first quest is current, the reply repeats its checklist; after that a
            // generic journal line is sent.
            RustwaterProgression.Commit(); LuminousWorkbench.Send(p,Current(q)==0?Objective(q,0):T("Записано в журнал крепости.","Recorded in the fortress journal."));
        }
    }
}
