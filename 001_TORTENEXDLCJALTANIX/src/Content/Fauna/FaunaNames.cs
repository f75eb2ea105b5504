/*
 * Keeps the display names and a few descriptions of the fauna entries in the current game
 * language. Tick runs Refresh at most once per unscaled second; Refresh decides Russian or English
 * and rebuilds both dictionaries only when that choice changes.
 */
using System.Collections.Generic;
using System; using System.Reflection;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    internal static class FaunaNames
    {
        internal readonly static Dictionary<byte,string> Names=new Dictionary<byte,string>(14),Descriptions=new Dictionary<byte,string>(3);
        /// <summary>
        /// Looked up by name through HarmonyLib, so both stay null when the localization type is
        /// absent and Refresh falls back to the system language.
        /// </summary>
        private static readonly Type Settings=HarmonyLib.AccessTools.TypeByName("UnityEngine.Localization.Settings.LocalizationSettings");
        private static readonly PropertyInfo Selected=Settings==null?null:HarmonyLib.AccessTools.Property(Settings,"SelectedLocale");
        private static PropertyInfo _identifier;
        private static float _next;
        /// <summary>
        /// Null until the first Refresh, so that call always fills the dictionaries, and Russian
        /// reads false before it.
        /// </summary>
        private static bool? _russian;
        internal static bool Russian { get { return _russian == true; } }
        internal static void Tick(){if(Time.unscaledTime>=_next){_next=Time.unscaledTime+1f;Refresh();}}
        internal static void Refresh()
        {
            // An Identifier whose text starts with "ru" in any case picks Russian and overrides
            // the system language; any exception keeps the system-language result. The Identifier
            // property comes from the first locale's type and is reused.
            var russian=Application.systemLanguage==SystemLanguage.Russian;try{var locale=Selected==null?null:Selected.GetValue(null,null);if(locale!=null){if(_identifier==null)_identifier=HarmonyLib.AccessTools.Property(locale.GetType(),"Identifier");var value=_identifier.GetValue(locale,null);if(value!=null)russian=value.ToString().StartsWith("ru",StringComparison.OrdinalIgnoreCase);}}catch{}if(_russian==russian)return;_russian=russian;
            foreach(var definition in FaunaDefinition.All)Names[definition.ItemId]=russian?definition.Russian:definition.English;
            // Only baits 228 and 229 pass through JaltanixBaitRules.Describe. The other descriptions
            // are fixed text.
            Descriptions[228]=JaltanixBaitRules.Describe(228,russian?"LVL1: бюджетная наживка для обычной рыбы Ржавой бухты.":"LVL1: budget bait for Rusty Bay's everyday fish.",russian);
            Descriptions[229]=JaltanixBaitRules.Describe(229,russian?"LVL2: более быстрые поклёвки и повышенные шансы ценной и редкой рыбы в её зонах обитания.":"LVL2: faster bites and better chances of valuable and rare fish in their habitats.",russian);
            Descriptions[230]=russian?"Кровавая приманка на босса. Забросьте в открытую глубокую воду Ржавой бухты. Один заряд за успешный вызов Акулопила.":"Blood Boss Bait. Cast into open, deep water in Rustwater Cove. One charge per successful SharkSaw encounter.";
            Descriptions[235]=russian?"Установите приманку на колоссальную креветку и забросьте удочку в воду.":"Equip Colossal Shrimp Bait and cast into the water.";
        }
    }
}
