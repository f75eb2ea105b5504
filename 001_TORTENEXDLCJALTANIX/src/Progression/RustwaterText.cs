/*
 * Picks the localized line a Rustwater NPC speaks from the NPC id, that NPC's quest state and a
 * progress count. The shared FaunaNames.Russian flag sets the language. Each state either maps to
 * a fixed line or falls through to a progress readout that prints the count against a target.
 */
namespace TORTENEX.DLC.JALTANIX.Progression
{
    internal static class RustwaterText
    {
        /// <summary>
        /// npc 200 selects Marlowe, 201 selects Nell, and any other value selects Bram. States are
        /// tested one by one as exact matches, so a code with no branch of its own lands on that
        /// NPC's progress line. count is printed as a plain number and is never clamped:
        /// Dialogue(201, 2, 1) in English yields "Nell: Local bait charges used: 1/3."
        /// </summary>
        internal static string Dialogue(byte npc, byte state, byte count)
        {
            // The flag is read on every call, so a change to it shows up in the next line
            // requested.
            bool ru = Content.Fauna.FaunaNames.Russian;
            if (npc == 200)
            {
                // Marlowe's lines for states 0 and 5 to 10 carry the speaker name inside the
                // literal. States 1, 3, 4 and the fallback build it from prefix further down.
                if (state == 0)
                    return ru
                        ? "Марлоу: Сначала помоги Браму освоить местную рыбалку и испытай наживку Нелл. Потом поговорим об охоте."
                        : "Marlowe: Help Bram with the local catch and test Nell's bait first. Then we'll talk hunting.";
                // States 5 and 6 share one briefing for the shrimp contract.
                if (state == 5 || state == 6)
                    return ru
                        ? "Марлоу: Установите приманку на колоссальную креветку и забросьте удочку в воду. После победы принеси саму креветку, держа её в руке. Награда — $450 000 и навигационная карта следующего острова."
                        : "Marlowe: Equip Colossal Shrimp Bait and cast into the water. After the fight, bring the Shrimp back in your hand. Reward: $450,000 and the next island navigation chart.";
                if (state == 7)
                    return ru
                        ? "Марлоу: Она поднимается из глубины! Держись подальше от клешней. После победы возвращайся за наградой."
                        : "Marlowe: It's rising from the basin! Stay clear of those claws. Return after the kill for your reward.";
                if (state == 8)
                    return ru
                        ? "Марлоу: Трофей принят. $450 000 в общую кассу. Навигационная карта получена и сохранена. Доступное направление появится на радаре."
                        : "Marlowe: Trophy received. $450,000 for the crew. Navigation chart received and saved. The available destination will appear on the radar.";
                if (state == 10)
                    return ru
                        ? "Марлоу: Победа засчитана. Принеси Колоссальную креветку в руке и поговори со мной. Не продавай её Нелл до сдачи контракта."
                        : "Marlowe: The victory is recorded. Hold the Colossal Shrimp and talk to me to hand it in. Do not sell it to Nell before completing the contract.";
                if (state == 9)
                    return ru
                        ? "Марлоу: Финальный контракт закрыт, награда выплачена. Доброй рыбалки, охотник."
                        : "Marlowe: Final contract closed, reward paid. Good fishing, hunter.";
                string prefix = ru ? "Марлоу: " : "Marlowe: ";
                if (state == 1) return prefix + (ru
                    ? "Забрось предмет «Кровавая приманка на босса» в открытую глубокую воду Ржавой бухты. Принеси шесть режущих цепей Акулопила — награда $180 000, три кровавые приманки и три приманки на колоссальную креветку. Сдавай цепи по одной, держа в руке."
                    : "Cast Blood Boss Bait into open, deep Rustwater water. Bring six SharkSaw cutting chains for $180,000, three Blood Boss Bait charges and three Colossal Shrimp Bait charges. Hand chains over one at a time while holding them.");
                if (state == 3) return prefix + (ru
                    ? "Контракт на цепи закрыт. Получена приманка на колоссальную креветку: 3 заряда. Финальный контракт принят: установите приманку на колоссальную креветку и забросьте удочку в воду и после победы принеси трофей в руке."
                    : "Chain contract complete. Colossal Shrimp Bait received: 3 charges. Final contract accepted: equip Colossal Shrimp Bait and cast into the water, then bring the trophy back in your hand.");
                if (state == 4) return prefix + (ru
                    ? "Ты уже выполнил этот контракт. Море снова шумит как море, а не как лесопилка."
                    : "You've completed this contract. The sea sounds like the sea again, instead of a sawmill.");
                // Reached for state 2 and any other unlisted code. With count 4 in English it
                // reads "Marlowe: SharkSaw chain fragments: 4/6. Hold a fragment and talk to me to
                // hand it over."
                return prefix + (ru ? "Фрагменты цепи Акулопила: " : "SharkSaw chain fragments: ") + count + "/6. " + (ru
                    ? "Держи фрагмент в руке и поговори со мной, чтобы сдать его."
                    : "Hold a fragment and talk to me to hand it over.");
            }
            if (npc == 201)
            {
                // Every Nell line starts with her name, and only states 0, 1, 3 and 4 have fixed
                // text.
                string prefix = ru ? "Нелл: " : "Nell: ";
                if (state == 0)
                    return prefix + (ru
                        ? "Черви, глубинная паста, наживка на хищника — всё на прилавке. Брам у причала поможет освоиться."
                        : "Worms, deepwater paste, predator bait — all on the counter. Bram by the dock will help you get started.");
                if (state == 1)
                    return prefix + (ru
                        ? "Испытай три заряда нашей наживки. Награда — шесть зарядов глубинной пасты и два заряда предмета «Кровавая приманка на босса»."
                        : "Test three local bait charges. Reward: six Deepwater Paste charges and two Blood Boss Bait charges.");
                if (state == 3)
                    return prefix + (ru
                        ? "Награда выдана: запас глубинной пасты и кровавой приманки. За контрактом на Акулопила — к Марлоу."
                        : "Reward delivered: Deepwater Paste and Blood Boss Bait supplies. Talk to Marlowe about the SharkSaw contract.");
                if (state == 4)
                    return prefix + (ru
                        ? "Испытания закончены. Прилавок открыт — выбирай, что нужно."
                        : "Fieldwork is complete. The counter's open — take your pick.");
                // Any other Nell state, such as 2, shows the local bait charges used out of three.
                return prefix + (ru ? "Использовано зарядов местной наживки: " : "Local bait charges used: ") + count + "/3.";
            }
            {
                // This bare block is reached for every npc value other than 200 and 201, so an
                // unknown id gets Bram's text.
                string prefix = ru ? "Брам: " : "Bram: ";
                // Bram has fixed text only for states 1, 3 and 4. States 0, 2 and any other code
                // reach the fish counter at the end.
                if (state == 1) return prefix + (ru
                    ? "Поймай и подбери три местные рыбы. Награда — $200 000 на снаряжение команды и пять зарядов Ржавого червя."
                    : "Catch and pick up three local fish. Reward: $200,000 for crew equipment and five Rust Worm charges.");
                if (state == 3) return prefix + (ru
                    ? "$200 000 на снаряжение перечислены в общую кассу. Загляни к Нелл, ей нужны испытатели наживки."
                    : "$200,000 for equipment added to crew funds. Visit Nell — she needs someone to test her bait.");
                if (state == 4) return prefix + (ru
                    ? "Ты здесь уже свой. Нелл торгует наживкой, Марлоу платит за цепь Акулопила."
                    : "You're one of us now. Nell sells bait; Marlowe pays for SharkSaw's chain.");
                // For example, state 0 with count 2 in Russian prints "Брам: Поймано и подобрано
                // местных рыб: 2/3."
                return prefix + (ru ? "Поймано и подобрано местных рыб: " : "Local fish caught and picked up: ") + count + "/3.";
            }
        }
    }
}
