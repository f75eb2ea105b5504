/*
 * Defines the records for the frozen island's fish, encounters and items. Each
 * FrostboundDefinition turns an offset from First into a byte item id and builds a prefixed string
 * id. It also chooses a worth and a content kind. FrostboundDefinitions holds the id constants, a
 * sixteen-entry table for ids 204 to 219, and two standalone entries at 237 and 238. Callers test
 * an id with Contains and fetch its record with Get, which returns null for any other id.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal sealed class FrostboundDefinition : IContentDefinition
{
    /// <summary>
    /// Names and descriptions are kept in English and Russian side by side. The bait, quest and
    /// chart entries pass 0 for both Hp and Worth.
    /// </summary>
    internal readonly byte ItemId; internal readonly string English; internal readonly string Russian; internal readonly string EnglishDescription; internal readonly string RussianDescription; internal readonly string Resource; internal readonly int Hp; internal readonly int Worth;
    public string Id { get; private set; }
    public ContentKind Kind { get; private set; }
    internal FrostboundDefinition(int offset, string key, string en, string ru, int hp, int worth, string resource, string desc, string descRu, ContentKind? kind = null)
    {
        // Offset 34 gives ItemId 204 + 34 = 238, the IceCore constant, and offset 33 gives 237,
        // the Petrel constant. The string id becomes, for example, jaltanix.frostbound_ice_core.
        ItemId = (byte)(FrostboundDefinitions.First + offset); Id = "jaltanix.frostbound_" + key; English = en; Russian = ru; Hp = hp;
        // For the five ids from Penguin to Wyvern the passed worth is ignored in favour of the
        // fixed table. The penguin (offset 5, id 209) gets 300000 rather than its listed 275000,
        // and the Frost Warden (id 212) gets 650000 although 0 is passed.
        Worth = ItemId >= FrostboundDefinitions.Penguin && ItemId <= FrostboundDefinitions.Wyvern
            ? FrostboundDefinitions.EncounterBaseWorth(ItemId) : worth;
        // Without an explicit kind, offsets 0 to 7 are Fish, which includes penguin, bear and
        // narwhal. Offsets 8 and 9 (warden, wyvern) are FaunaEncounter, and offset 10 and above
        // are Item. The petrel at offset 33 therefore passes Fish explicitly.
        Resource = resource; EnglishDescription = desc; RussianDescription = descRu; Kind = kind ?? (offset < 8 ? ContentKind.Fish : (offset < 10 ? ContentKind.FaunaEncounter : ContentKind.Item));
    }
}
internal static class FrostboundDefinitions {
    /// <summary>
    /// First and Chart bound the sixteen table entries (204 to 219). Petrel and IceCore lie outside
    /// that range and are served by their own fields.
    /// </summary>
    internal const string Scene = "JALTANIX_Island_07"; internal const byte First = 204, Penguin=209, Bear=210, Narwhal=211, Warden=212, Wyvern=213, Larva=214, Krill=215, Blood=216, Core=217, Heart=218, Chart=219, Petrel=237, IceCore=238;
    /// <summary>
    /// Kept out of All because its id lies past Chart; Get matches it by id before indexing the
    /// table.
    /// </summary>
    internal static readonly FrostboundDefinition IceCoreDefinition = new(34, "ice_core", "Ice Core", "Ледяное ядро", 0, 0, "Items/Trophies/Pufferfish Fin", "An artifact from the glacier caves. Place it on the cave altar to awaken the Frost Warden.", "Артефакт ледяных пещер. Помести его на пещерный алтарь, чтобы пробудить Стража.", ContentKind.Item);
    internal static readonly FrostboundDefinition PetrelDefinition = new(33, "petrel", "Frost Petrel", "Морозный буревестник", 4800, 26000, "Items/Creatures/Seagull", "A hostile coastal bird that dives at careless travellers.", "Враждебная прибрежная птица, пикирующая на неосторожных путников.", ContentKind.Fish);
    /// <summary>
    /// Returns 26000 for the petrel; otherwise it indexes the array by id minus Penguin, so only
    /// ids 209 to 213 map to a value. For example, 211 (Narwhal) gives index 2, which is 500000.
    /// </summary>
    internal static int EncounterBaseWorth(byte id) => id == Petrel ? 26000 : new[] { 300000, 400000, 500000, 650000, 950000 }[id - Penguin];
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as the 204 to 219 range or either of the two
    /// standalone ids.
    /// </summary>
    internal static bool Contains(byte id) => id >= First && id <= Chart || id == Petrel || id == IceCore;
    internal static FrostboundDefinition Get(byte id)
    {
        if (id == IceCore) return IceCoreDefinition;
        if (id == Petrel) return PetrelDefinition;
        // Indexing by id minus First relies on All being listed in offset order 0 to 15. For
        // example, id 214 gives index 10, the Frost Larva.
        return id >= First && id <= Chart ? All[id - First] : null;
    }
    internal static readonly FrostboundDefinition[] All = {
        new(0,"anchovy","Ice Anchovy","Ледяной анчоус", 6500,45000,"Items/Creatures/Mackerel","A tiny frozen anchovy with enough fight to drag a fisher under.","Крошечный ледяной анчоус. Весит почти ничего, но на леске ведёт себя так, будто тащит рыбака на дно."),
        new(1,"herring","Snow Herring","Снежная сельдь", 8000,65000,"Items/Creatures/Mackerel","Silver shoals hide beneath the snow. Save some strength for the last rush.","Серебристые косяки прячутся под снегом. Береги силы для последнего рывка."),
        new(2,"pike","Glacier Pike","Ледниковая щука", 10500,95000,"Items/Creatures/Gar","Ice teeth, a dark back and a temper colder than the lake.","Ледяные зубы, тёмная спина и характер холоднее озера."),
        new(3,"eel","Rime Eel","Инейный угорь", 13000,135000,"Items/Creatures/Eel","A blue light winding through the glacier caves.","Синий огонёк, скользящий по ледниковым пещерам."),
        new(4,"salmon","Aurora Salmon","Лосось северного сияния", 16500,225000,"Items/Creatures/Bass","The northern lights left a few colours beneath the ice.","Северное сияние оставило подо льдом немного своих красок."),
        new(5,"penguin","Emperor Penguin","Императорский пингвин",30000,275000,"Items/Creatures/Bosses/Goblin Shark","The harbour's self-appointed emperor. Surprisingly fast on its belly.","Самопровозглашённый император порта. На брюхе неожиданно быстр."),
        new(6,"bear","Polar Bear","Белый медведь",100000,450000,"Items/Creatures/Bosses/Goblin Shark","Give this hunter room. A roar is your warning to move.","Дай этому охотнику дорогу. Рёв — последнее предупреждение."),
        new(7,"narwhal","Icebreaker Narwhal","Нарвал-ледокол",150000,650000,"Items/Creatures/Bosses/Goblin Shark","A scarred giant beyond the broken floes. Even a Frost Larva can catch its attention.","Израненный гигант за краем плавучих льдин. Даже морозная личинка способна привлечь его внимание."),
        new(8,"warden","Frost Warden","Снеговик-страж",300000,0,"Items/Creatures/Bosses/Goblin Shark","Something ancient beats inside its cracked black chest.","В треснувшей чёрной груди бьётся что-то древнее."),
        new(9,"wyvern","Ice Wyvern","Ледяная виверна",800000,0,"Items/Creatures/Bosses/Goblin Shark","Winter has wings. Watch its breath and strike when it lands.","У зимы есть крылья. Берегись дыхания и бей, когда она приземлится."),
        new(10,"larva","Frost Larva","Морозная личинка",0,0,"Items/Trophies/Pufferfish Fin","The island's everyday bait. Fish love it; penguins, bears and narwhals sometimes answer too.","Обычная местная наживка. Её любит рыба; иногда на запах приходят пингвин, медведь или нарвал.",ContentKind.Item),
        new(11,"krill","Polar Krill","Полярный криль",0,0,"Items/Trophies/Pufferfish Fin","Rare polar bait. Greatly improves your chances of encountering rare fish and the larger creatures of frozen waters — penguins, polar bears, and narwhals.","Редкая полярная наживка. Заметно повышает шанс встретить редкую рыбу и крупных обитателей ледяных вод — пингвина, белого медведя и нарвала.",ContentKind.Item),
        new(12,"blood","Glacier Blood","Кровь ледника",0,0,"Items/Trophies/Pufferfish Fin","Lynn's ritual mixture. Bring the sealed vessel to the blood basin on Wyvern Peak and activate it.","Ритуальный состав Линн. Принеси запечатанный сосуд к чаше крови на Вершине Виверны и активируй её.",ContentKind.Item),
        new(13,"core","Frozen Core","Замёрзшее ядро",0,0,"Items/Trophies/Pufferfish Fin","Bring the Warden's core to Dr. Lynn.","Отнеси ядро стража доктору Линн.",ContentKind.Item),
        new(14,"heart","Ice Wyvern Heart","Сердце ледяной виверны",0,0,"Items/Trophies/Pufferfish Fin","Proof that even winter can fall. Dr. Lynn is waiting.","Доказательство, что даже зима может пасть. Доктор Линн ждёт.",ContentKind.Item),
        new(15,"chart","Next Island Navigation Chart","Карта следующего острова",0,0,"Items/Trophies/Pufferfish Fin","Keep this chart. Its destination is not yet available.","Сохрани карту. Её направление пока недоступно.",ContentKind.Item)
    };
}
