/*
 * Holds the static catalog of added creatures and items: each definition pairs a byte item id with
 * English and Russian names, a resource path, hp, fight and size factors, a tint and a content
 * kind. All lists the entries in id order from 220 to 236, and BaseWorth and ZoneWeights are
 * number tables with eight columns kept beside it.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    internal sealed class FaunaDefinition:IContentDefinition {
        internal readonly byte ItemId;
        /// <summary>
        /// True only for ids 225, 226 and 227, the marlin, coelacanth and angler entries.
        /// </summary>
        internal bool SuperCreature {
            get { return ItemId == 225 || ItemId == 226 || ItemId == 227; }
        }
/// <summary>
/// Item-kind entries use Hp 0 with Fight and Size of 1; the two Boss entries use 100000 and 325000
/// hp.
/// </summary>
internal readonly string English,Russian,Resource;internal readonly int Hp;internal readonly float Fight,Size;internal readonly Color Tint;
        public string Id{ get; private set; }
        public ContentKind Kind{ get; private set; }
/// <summary>
/// Id is the name prefixed with "jaltanix.", for example "jaltanix.wreck_eel". Kind defaults to Fish.
/// </summary>
internal FaunaDefinition(byte id,string name,string en,string ru,string source,int hp,float fight,float size,Color tint,ContentKind kind=ContentKind.Fish){ItemId=id;Id="jaltanix."+name;English=en;Russian=ru;Resource=source;Hp=hp;Fight=fight;Size=size;Tint=tint;Kind=kind;}
        /// <summary>
        /// The weight comes entirely from JaltanixRarity.RustWeight.
        /// </summary>
        internal static float Weight(int zone,int fish,int bait) { return JaltanixRarity.RustWeight(zone,fish,bait); }
        /// <summary>
        /// Eight values rising from 7500 to 70000, each step growing by roughly 32% to 43%, for
        /// example 10000 to 14000 is 40%.
        /// </summary>
        internal static readonly int[] BaseWorth={7500,10000,14000,20000,28000,38000,50000,70000};
        /// <summary>
        /// Ids run without gaps from 220 to 236, and FaunaNames.Refresh walks this array, so a new
        /// entry also gets a display name. Entries 232 and 234 share the Goblin Shark resource, and
        /// every Item entry shares the Pufferfish Fin path.
        /// </summary>
        internal static readonly FaunaDefinition[] All={
            new FaunaDefinition(220,"rustscale_mackerel","Rustscale Mackerel","Ржавая скумбрия","Items/Creatures/Mackerel",2800,1.6f,1.15f,new Color(.58f,.29f,.14f)),
            new FaunaDefinition(221,"sawtooth_sardine","Sawtooth Sardine","Пилозубая сардина","Items/Creatures/Needlefish",3000,1.7f,.85f,new Color(.44f,.49f,.42f)),
            new FaunaDefinition(222,"ashfin_snapper","Ashfin Snapper","Пеплопёрый луциан","Items/Creatures/Red Snapper",3400,1.8f,1.2f,new Color(.35f,.38f,.42f)),
            new FaunaDefinition(223,"wreck_eel","Wreck Eel","Угорь кораблекрушений","Items/Creatures/Eel",3900,1.9f,1.3f,new Color(.22f,.32f,.29f)),
            new FaunaDefinition(224,"ember_grouper","Ember Grouper","Угольный групер","Items/Creatures/Bass",4400,2,1.6f,new Color(.44f,.19f,.1f)),
            new FaunaDefinition(225,"blackglass_marlin","Blackglass Marlin","Черностеклянный марлин","Items/Creatures/Gar",5200,2.2f,1.4f,new Color(.1f,.17f,.23f)),
            new FaunaDefinition(226,"ghostfin_coelacanth","Ghostfin Coelacanth","Призрачный целакант","Items/Creatures/Parrotfish",5600,2.3f,1.5f,new Color(.38f,.59f,.59f)),
            new FaunaDefinition(227,"bloodtide_angler","Bloodtide Angler","Кровавый удильщик","Items/Creatures/Anglerfish",6000,2.4f,1.3f,new Color(.44f,.1f,.16f)),
            new FaunaDefinition(228,"rust_worm","Rust Worm","Ржавый червь","Items/Trophies/Pufferfish Fin",0,1,1,new Color(.55f,.25f,.12f),ContentKind.Item),
            new FaunaDefinition(229,"deepwater_paste","Deepwater Paste","Глубинная паста","Items/Trophies/Pufferfish Fin",0,1,1,new Color(.25f,.41f,.39f),ContentKind.Item),
            new FaunaDefinition(230,"predator_bait","Blood Boss Bait","Кровавая приманка на босса","Items/Trophies/Pufferfish Fin",0,1,1,new Color(.51f,.08f,.1f),ContentKind.Item),
            new FaunaDefinition(231,"sharksaw_chain_fragment","SharkSaw Chain Fragment","Фрагмент цепи Акулопила","Items/Trophies/Pufferfish Fin",0,1,1,new Color(.28f,.3f,.31f),ContentKind.Item),
            new FaunaDefinition(232,"sharksaw","SharkSaw","Акулопил","Items/Creatures/Bosses/Goblin Shark",100000,1.4f,1.2f,new Color(.21f,.29f,.3f),ContentKind.Boss),
            new FaunaDefinition(233,"razorgull","Razorgull","Бритвокрылая чайка","Items/Creatures/Seagull",3500,1,1.35f,new Color(.37f,.43f,.44f)),
            new FaunaDefinition(234,"colossal_shrimp","Colossal Shrimp","Колоссальная креветка","Items/Creatures/Bosses/Goblin Shark",325000,1,1,Color.white,ContentKind.Boss),
            new FaunaDefinition(235,"colossal_shrimp_bait","Colossal Shrimp Bait","Приманка на колоссальную креветку","Items/Trophies/Pufferfish Fin",0,1,1,Color.white,ContentKind.Item),
            new FaunaDefinition(236,"next_island_chart","Next Island Navigation Chart","Навигационная карта следующего острова","Items/Trophies/Pufferfish Fin",0,1,1,Color.white,ContentKind.Item)
        };
        /// <summary>
        /// Four rows of eight weights, each summing to 10000, for example 5200+3000+1500+200+100 in
        /// the first; the largest weight moves right row by row, through columns two, two, four and
        /// five.
        /// </summary>
        internal static readonly int[][] ZoneWeights={
            new[]{5200,3000,1500,200,100,0,0,0},
            new[]{2200,3600,2600,1000,450,100,40,10},
            new[]{800,900,1200,4700,2100,150,100,50},
            new[]{200,200,900,1900,6300,250,150,100}
        };
    }
}
