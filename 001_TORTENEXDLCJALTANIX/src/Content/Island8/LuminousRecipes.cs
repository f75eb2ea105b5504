/*
 * Holds the island's crafting catalogue: materials and recipes, each with English and Russian
 * names, built once in static initializers and indexed by key. Recipe inputs are written as
 * "key:count" lists separated by commas and parsed into dictionaries. Tab 0 recipes, generated
 * from items 132 to 139, have no material inputs and yield several materials. The other recipes
 * consume materials and yield at most one material. CanPay checks a recipe against a
 * LuminousInventory, and ApplyMaterials performs the whole exchange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    /// <summary>
    /// Price defaults to 0; in the catalogue only five entries set it.
    /// </summary>
    internal sealed class LuminousMaterial
    {
        internal readonly string Key, English, Russian;
        internal readonly int Price;
        internal LuminousMaterial(string key, string en, string ru, int price = 0)
        {
            Key = key; English = en; Russian = ru; Price = price;
        }
        /// <summary>
        /// Picks the Russian name whenever FaunaNames.Russian is set, otherwise the English one.
        /// </summary>
        internal string Name { get { return Fauna.FaunaNames.Russian ? Russian : English; } }
    }

    internal sealed class LuminousRecipe
    {
        /// <summary>
        /// For tab 0 recipes Output is itself a "key:count" list, parsed in ApplyMaterials; for
        /// other tabs it is a single key.
        /// </summary>
        internal readonly string Key, English, Russian, Output;
        internal readonly int Tab, Tier, Fee, Count, Gate;
        internal readonly byte InputItem, OutputItem;
        internal readonly Dictionary<string, int> Inputs;
        internal LuminousRecipe(string key, string en, string ru, int tab, int fee,
            string output, string inputs, int count = 1, byte inputItem = 0,
            byte outputItem = 0, int gate = 0, int tier = 1)
        {
            Key = key; English = en; Russian = ru; Tab = tab; Fee = fee;
            Output = output; Count = count; InputItem = inputItem;
            OutputItem = outputItem; Gate = gate; Tier = tier;
            Inputs = Parse(inputs);
        }
        internal string Name { get { return Fauna.FaunaNames.Russian ? Russian : English; } }
        /// <summary>
        /// Example: "glass:1,wire:1" gives {glass:1, wire:1}, and an empty string gives an empty
        /// dictionary because empty entries are dropped. Keys compare ordinally and are not
        /// trimmed. A repeated key makes Dictionary.Add throw, a part without a colon fails on
        /// value[1], and a non-integer count fails in int.Parse.
        /// </summary>
        internal static Dictionary<string, int> Parse(string input)
        {
            var rows = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var part in input.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = part.Split(':');
                rows.Add(value[0], int.Parse(value[1], CultureInfo.InvariantCulture));
            }
            return rows;
        }
    }

    internal static class LuminousRecipes
    {
        internal static LuminousMaterial[] Materials = new[]
        {
            M("scrap","Scrap Metal","Металлолом",0), M("glass","Glass","Стекло",0), M("wire","Copper Wire","Медная проволока",0),
            M("battery","Battery Cell","Аккумуляторная ячейка",0), M("electronics","Electronic Parts","Электронные детали",0),
            M("sensor","Sensor","Датчик",0), M("spring","Spring","Пружина",0), M("gear","Gear","Шестерня",0),
            M("reinforced_glass","Reinforced Glass","Усиленное стекло",0), M("valve","Valve","Клапан",0),
            M("optical_glass","Optical Glass","Оптическое стекло",0), M("motor","Small Motor","Малый мотор",0),
            M("fabric","Reinforced Fabric","Усиленная ткань",0), M("rubber","Rubber","Резина",0), M("bearing","Bearing","Подшипник",0),
            M("plates","Reinforced Plates","Усиленные пластины",0), M("jelly","Conductive Jelly","Проводящий гель",0),
            M("chitin","Deep Chitin","Глубинный хитин",0), M("coral_glass","Coral Glass","Коралловое стекло",0),
            M("tendon","Abyss Tendon","Сухожилие Бездны",0), M("gland","Luminous Gland","Светящаяся железа",0),
            M("membrane","Pressure Membrane","Глубинная мембрана",0), M("scale","Reinforced Scale","Усиленная чешуя",0),
            M("receiver_blank","Receiver Blank","Заготовка ствольной коробки",220000),
            M("precision_trigger","Precision Trigger","Прецизионный спуск",180000),
            M("fasteners","Hardened Fasteners","Закалённый крепёж",120000),
            M("spring_set","Gun Spring Set","Набор оружейных пружин",150000),
            M("lubricant","Industrial Lubricant","Промышленная смазка",100000),
            M("weapon_parts","Weapon Parts","Оружейные детали",0), M("receiver","Reinforced Receiver","Усиленная ствольная коробка",0),
            M("barrel","Heavy Barrel","Тяжёлый ствол",0), M("feed","Feed Mechanism","Механизм подачи",0),
            M("housing","Pressure Housing","Герметичный корпус",0), M("trigger","Electronic Trigger Unit","Электронный спусковой блок",0),
            M("crown_core","Crown Jelly Core","Ядро королевской медузы",0), M("manta_membrane","Black Manta Membrane","Мембрана чёрного манта",0),
            M("bone_tendon","Bone Eel Tendon","Сухожилие костяного угря",0), M("kraken_chitin","Kraken Chitin","Хитин Кракена",0),
            M("sample","Bloom Sample","Образец цветения",0)
        };
        /// <summary>
        /// Static initializers run in textual order, so Materials is filled before this index is
        /// built; a duplicate material key would throw during type initialization.
        /// </summary>
        internal static readonly Dictionary<string, LuminousMaterial> ByMaterial = Materials.ToDictionary(
            m => m.Key, StringComparer.Ordinal);
        private static LuminousMaterial M(string key, string en, string ru, int price = 0) { return new LuminousMaterial(key, en, ru, price); }

        internal static LuminousRecipe[] All = Build();
        internal static readonly Dictionary<string, LuminousRecipe> ByKey = All.ToDictionary(r => r.Key, StringComparer.Ordinal);

        /// <summary>
        /// Builds the recipes in order: eight disassembly recipes, then tab 1 components, then tab
        /// 2 items; ByKey requires every key to be distinct.
        /// </summary>
        private static LuminousRecipe[] Build()
        {
            var recipes = new List<LuminousRecipe>();
            // Entry i holds the materials yielded by junk item 132+i. Example: i = 1 is item 133,
            // which yields one glass, one wire and one battery.
            string[] yields = { "scrap:2","glass:1,wire:1,battery:1","electronics:2,wire:1,sensor:1","spring:1,gear:1,reinforced_glass:1","scrap:2,valve:1","optical_glass:1,electronics:2,motor:1","fabric:2,rubber:1","gear:1,spring:2,scrap:1" };
            for (byte i = 0; i < 8; i++)
            {
                var junk = LuminousDefinitions.Get((byte)(132 + i));
                // Tab 0 and fee 0, with the yield list as Output, no material inputs, count 1, and
                // the junk item's ItemId as InputItem.
                recipes.Add(new LuminousRecipe("disassemble_" + junk.ItemId, junk.English, junk.Russian, 0,
                    0, yields[i], "", 1, junk.ItemId));
            }
            recipes.Add(new LuminousRecipe("weapon_parts","Weapon Parts","Оружейные детали",1,0,"weapon_parts","scrap:4,spring:2,gear:1"));
            recipes.Add(new LuminousRecipe("bearing","Bearing","Подшипник",1,0,"bearing","gear:2,scrap:2,lubricant:1"));
            recipes.Add(new LuminousRecipe("sensor","Sensor","Датчик",1,0,"sensor","electronics:3,optical_glass:1,wire:2,gland:2,battery:1"));
            recipes.Add(new LuminousRecipe("reinforced_glass","Reinforced Glass","Усиленное стекло",1,0,"reinforced_glass","glass:3,rubber:2,fasteners:1"));
            recipes.Add(new LuminousRecipe("optical_glass","Optical Glass","Оптическое стекло",1,0,"optical_glass","glass:3,coral_glass:2,lubricant:1"));
            recipes.Add(new LuminousRecipe("plates","Reinforced Plates","Усиленные пластины",1,0,"plates","scrap:5,scale:2,fasteners:2,tendon:2"));
            // The trailing arguments are count 1, InputItem 0 and OutputItem 0, followed by gate
            // 2; tier keeps its default of 1.
            recipes.Add(new LuminousRecipe("receiver","Reinforced Receiver","Усиленная ствольная коробка",1,0,"receiver","weapon_parts:2,plates:1,scale:2,fasteners:2,receiver_blank:1",1,0,0,2));
            recipes.Add(new LuminousRecipe("barrel","Heavy Barrel","Тяжёлый ствол",1,0,"barrel","weapon_parts:2,plates:1,coral_glass:2,scale:2,lubricant:1",1,0,0,2));
            recipes.Add(new LuminousRecipe("feed","Feed Mechanism","Механизм подачи",1,0,"feed","gear:2,bearing:2,weapon_parts:2,spring:3,spring_set:2,motor:1,tendon:2",1,0,0,2));
            recipes.Add(new LuminousRecipe("housing","Pressure Housing","Герметичный корпус",1,0,"housing","chitin:2,reinforced_glass:2,scrap:4,valve:2,membrane:2,rubber:2",1,0,0,2));
            recipes.Add(new LuminousRecipe("trigger","Electronic Trigger Unit","Электронный спусковой блок",1,0,"trigger","electronics:3,sensor:2,wire:3,precision_trigger:1,jelly:2,battery:2",1,0,0,2));
            // Tab 2 recipes carry the fee and higher gates. Their output keys are not materials,
            // so ApplyMaterials only removes their inputs; ironstorm and beacon also set
            // OutputItem.
            recipes.Add(new LuminousRecipe("armor_ii","Body Armor — Level II","Бронежилет — уровень II",2,5000000,"armor_ii","chitin:8,fabric:6,plates:4,membrane:4,coral_glass:3",1,0,0,4));
            recipes.Add(new LuminousRecipe("ironstorm","Ironstorm LMG","Стальной шторм",2,7000000,"ironstorm","weapon_parts:12,receiver:3,barrel:3,feed:3,housing:3,trigger:2,chitin:6,bone_tendon:2,lubricant:3",1,0,244,8));
            recipes.Add(new LuminousRecipe("beacon","Abyss Beacon","Маяк Бездны",2,0,"beacon","crown_core:1,manta_membrane:1,bone_tendon:1,trigger:2,housing:2,gland:4,optical_glass:2,jelly:3",1,0,LuminousDefinitions.Beacon,9));
            return recipes.ToArray();
        }

        /// <summary>
        /// Every listed input must be present in at least the required count; a recipe with no
        /// inputs, like each disassembly, always passes.
        /// </summary>
        internal static bool CanPay(LuminousInventory inventory, LuminousRecipe recipe)
        {
            return recipe.Inputs.All(x => inventory.Count(x.Key) >= x.Value);
        }

        /// <summary>
        /// Throws before touching the inventory when any input is short, so a failed call leaves
        /// counts unchanged. Example: weapon_parts with scrap 6, spring 2 and gear 1 leaves scrap
        /// 2, spring 0, gear 0 and adds one weapon_parts. The fee and InputItem are not handled
        /// here.
        /// </summary>
        internal static void ApplyMaterials(LuminousInventory inventory, LuminousRecipe recipe)
        {
            if (!CanPay(inventory, recipe)) throw new InvalidOperationException("Missing crafting materials");
            foreach (var item in recipe.Inputs) inventory.Add(item.Key, -item.Value);
            // Tab 0 adds every material in the parsed yield list; other tabs add Count only when
            // Output is a known material key.
            if (recipe.Tab == 0) foreach (var output in LuminousRecipe.Parse(recipe.Output)) inventory.Add(output.Key, output.Value);
            else if (ByMaterial.ContainsKey(recipe.Output)) inventory.Add(recipe.Output, recipe.Count);
        }
    }
}
