/*
 * Catalogues the island's abyss content as byte ids 120–149, with range rules and a weighted catch
 * roll. The roll works in two steps: Weights builds a bait- and bloom-dependent table aligned with
 * CatchIds, and SelectCatch turns a unit roll into one id from that table. LuminousProgress and
 * LuminousInventory are plain serializable records of quest and material state.
 * LuminousEncounterMusic is a single per-scene component: every LateUpdate it picks the
 * highest-priority live encounter, fades its track in through a LuminousMusicTransition, and
 * silences native music while that transition reports Suppress. Harmony prefixes stop MusicManager
 * from restarting obsolete themes during that time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;

namespace TORTENEX.DLC.JALTANIX.Content.Island8 {
    /// <summary>
    /// Immutable entry for one id. Kind and Resource are derived in the constructor from the id and
    /// hp rather than passed in.
    /// </summary>
    internal sealed class LuminousDefinition : IContentDefinition {
        /// <summary>
        /// The constructor narrows the int id to a byte; every table id (120–149) fits.
        /// </summary>
        internal readonly byte ItemId;
        internal readonly string English;
        internal readonly string Russian;
        internal readonly string Resource;
        internal readonly string HintEn;
        internal readonly string HintRu;
        /// <summary>
        /// Hp is 0 for bait, salvage, beacon and Kraken parts, and that zero also selects the
        /// trophy resource path below.
        /// </summary>
        internal readonly int Hp;
        internal readonly int Damage;
        internal readonly int Worth;
        internal readonly float Size;
        internal readonly float Speed;
        internal readonly float Telegraph;
        public string Id { get; private set; }
        public ContentKind Kind { get; private set; }
        internal LuminousDefinition(int id, string key, string en, string ru, int hp, int damage, int worth, float size, float speed, float telegraph, string hintEn, string hintRu) {
            ItemId = (byte)id;
            // Example: key "glowfang" gives Id "jaltanix.abyss_glowfang".
            Id = "jaltanix.abyss_" + key;
            English = en;
            Russian = ru;
            Hp = hp;
            Damage = damage;
            Worth = worth;
            Size = size;
            Speed = speed;
            Telegraph = telegraph;
            HintEn = hintEn;
            HintRu = hintRu;
            // Ordinary is tested before Boss, and anything else becomes Resource. So 131 (Kraken)
            // is Boss, while 132–149 outside the ordinary band, including bait and Kraken parts,
            // are Resource.
            Kind = LuminousDefinitions.Ordinary((byte)id) ? ContentKind.Monster : LuminousDefinitions.Boss((byte)id) ? ContentKind.Boss : ContentKind.Resource;
            // Hp alone picks the asset path. Kraken Tentacle Section has worth but hp 0, so it
            // gets the trophy path.
            Resource = hp > 0 ? "Items/Creatures/Bosses/Goblin Shark" : "Items/Trophies/Pufferfish Fin";
        }
        /// <summary>
        /// The language flag is read on every access, so switching FaunaNames.Russian takes effect
        /// without rebuilding definitions.
        /// </summary>
        internal string Name { get { return TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian ? Russian : English; } }
        /// <summary>
        /// The localized base hint, the item id and the language flag go to
        /// JaltanixBaitRules.Describe, and its return value is the final hint.
        /// </summary>
        internal string Hint { get { return TORTENEX.DLC.JALTANIX.Content.Fauna.JaltanixBaitRules.Describe(ItemId, TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian ? HintRu : HintEn, TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian); } }
    }
    /// <summary>
    /// Id constants, the definition table and pure id rules shared by catching, loot, bait pricing
    /// and kill tracking.
    /// </summary>
    internal static class LuminousDefinitions {
        internal const string Scene = "JALTANIX_Island_08";
        /// <summary>
        /// First is the offset Get subtracts to index All.
        /// </summary>
        internal const byte First = 120, CrownJelly = 128, BlackManta = 129, BoneEel = 130, Kraken = 131, TinCan = 132;
        internal const byte CoralGrub = 140, LumenRoe = 141, AbyssFlesh = 142, Beacon = 143;
        internal const byte MoonTrigger = 144, AshenLion = 145, ObsidianBarracuda = 146, AbyssHammerhead = 147, KrakenArm = 148, KrakenMantle = 149;
        internal static readonly byte[] OrdinaryIds = new byte[] { 120, 121, 122, 123, 124, 125, 126, 127, 144, 145, 146, 147 };
        /// <summary>
        /// Order here fixes the index meaning for Weights and SelectCatch: 0–7 are 120–127, 8–10
        /// are the mini-bosses 128–130, and 11–14 are 144–147. The Kraken (131) is never rolled.
        /// </summary>
        internal static readonly byte[] CatchIds = new byte[] { 120, 121, 122, 123, 124, 125, 126, 127, 128, 129, 130, 144, 145, 146, 147 };
        /// <summary>
        /// Get indexes All[id - 120], so entries must stay sorted and gapless: 30 entries for ids
        /// 120 through 149.
        /// </summary>
        internal static readonly LuminousDefinition[] All = new[] {
            D(120, "glowfang", "Glowfang", "Светоклык", 9100, 7,550000, 2.2f, 10f, 1.15f, "A luminous hunter that leaps from the water to bite. Keep room to dodge.", "Светящийся хищник выпрыгивает из воды, чтобы укусить. Оставь место для уклонения."),
            D(121, "glassfin", "Glassfin", "Стеклопёр", 11200, 10,625000, 2.1f, 12f, 1.05f, "Glasslike fins hide a sharp bite. Watch its leaps near the shore.", "За стеклянными плавниками скрывается острый укус. Следи за прыжками у берега."),
            D(122, "mangrove_eel", "Mangrove Eel", "Мангровый угорь", 14700, 18,700000, 3.4f, 9f, 1.2f, "A restless eel among the roots. It can lunge again while airborne.", "Беспокойный угорь среди корней. Может повторить выпад даже в воздухе."),
            D(123, "needlewing", "Needlewing", "Иглокрыл", 18200, 14,800000, 3.2f, 13f, 1.25f, "A wide-finned predator that leaps toward nearby fishers.", "Хищник с широкими плавниками прыгает к рыбакам, подошедшим слишком близко."),
            D(124, "coral_ram", "Coral Ram", "Коралловый таран", 24750, 23,900000, 3.9f, 7f, 1.7f, "Frontal coral plates stop bullets. Flank during the slow turn.", "Лобовые коралловые пластины держат пулю. Обойди во время разворота."),
            D(125, "abyss_lantern", "Abyss Lantern", "Фонарник Бездны", 23100, 24,1000000, 4.1f, 9f, 1.55f, "A pale lure marks a deep-water hunter. Keep clear of its lunging jaws.", "Бледный огонёк выдаёт глубинного хищника. Держись подальше от его бросков и челюстей."),
            D(126, "deep_shellback", "Deep Shellback", "Глубинный панцирник", 26400, 24,1100000, 4.6f, 4f, 1.8f, "Heavy armour above, soft joints on the sides and back.", "Сверху тяжёлый панцирь, сбоку и сзади — мягкие сочленения."),
            D(127, "rift_catfish", "Rift Catfish", "Разломный сом", 24750, 24,1200000, 4.7f, 6f, 1.65f, "Its whiskers find nearby movement. Give this heavy, biting fish room.", "Усы замечают движение поблизости. Держись на расстоянии от тяжёлой кусачей рыбы."),
            D(128, "crown_jelly", "Crown Jelly", "Королевская медуза", 96000, 32,1750000, 7f, 8f, 1.4f, "Cross the expanding ring, dodge the marked bloom, then punish its recovery. Enrages at half health.", "Пересекай расходящееся кольцо, уходи из метки цветения и бей после атаки. Ниже половины здоровья впадает в ярость."),
            D(129, "black_manta", "Black Manta", "Чёрный манта", 220000, 50,2200000, 11f, 13f, 1.2f, "Dodge across the marked charge lane. Close range provokes a wing sweep. Enrages at half health.", "Уходи поперёк отмеченного рывка. Вблизи бьёт крыльями. Ниже половины здоровья впадает в ярость."),
            D(130, "bone_eel", "Bone Eel", "Костяной угорь", 310000, 58,2750000, 13f, 12f, 1.2f, "Sidestep its jaws, leave the tail-sweep ring, and watch the distant eruption mark. Enrages at half health.", "Уклоняйся от челюстей, выходи из круга хвостового удара и следи за меткой дальнего выброса. Ниже половины здоровья впадает в ярость."),
            D(131, "kraken", "Abyssal Kraken", "Кракен Бездны", 1280000, 52,5250000, 32f, 0f, 2.1f, "Read the glowing arms. Strike the exposed scars after each sweep.", "Следи за светящимися руками. Бей в открытые шрамы после взмаха."),
            J(132, "tin_can", "Tin Can", "Консервная банка"), J(133, "dive_lamp", "Broken Dive Lamp", "Сломанный водолазный фонарь"),
            J(134, "sonar", "Cracked Sonar", "Разбитый сонар"), J(135, "gauge", "Broken Pressure Gauge", "Сломанный манометр"),
            J(136, "cylinder", "Empty Dive Cylinder", "Пустой водолазный баллон"), J(137, "camera", "Old Underwater Camera", "Старая подводная камера"),
            J(138, "suit", "Torn Diving Suit", "Порванный водолазный костюм"), J(139, "reel", "Broken Reel", "Сломанная катушка"),
            D(140, "coral_grub", "Coral Grub", "Коралловая личинка", 0, 0, 0, .30f, 0f, 0f, "A dependable bait for the atoll's everyday hunters.", "Надёжная наживка для обычных хищников атолла."),
            D(141, "lumen_roe", "Lumen Roe", "Светящаяся икра", 0, 0, 0, .30f, 0f, 0f, "Brings luminous hunters closer: Glowfang, Glassfin and Abyss Lantern.", "Привлекает светящихся хищников: Светоклыка, Стеклопёра и Фонарника Бездны."),
            D(142, "abyss_flesh", "Abyss Flesh", "Глубинная плоть", 0, 0, 0, .40f, 0f, 0f, "Rare predators and mini-bosses notice the scent. The Kraken does not.", "Редкие хищники и мини-боссы замечают запах. Кракен — нет."),
            D(143, "beacon", "Abyss Beacon", "Маяк Бездны", 0, 0, 0, .60f, 0f, 0f, "Carry to the Abyss Platform. One beacon begins one encounter.", "Принеси на Платформу Бездны. Один маяк начинает один бой."),
            D(144, "moon_triggerfish", "Moon Triggerfish", "Лунный спинорог", 13500, 12, 675000, 2.6f, 10f, 1.1f, "A silver reef hunter with crescent fins. Lumen Roe attracts it; its bite yields coral glass.", "Серебристый охотник рифа с серповидными плавниками. Любит светящуюся икру; даёт коралловое стекло."),
            D(145, "ashen_lionfish", "Ashen Lionfish", "Пепельная крылатка", 19800, 17, 850000, 3.1f, 9f, 1.3f, "Striped fins conceal a lunging predator. Lumen Roe draws it from the reef; yields glands.", "За полосатыми плавниками скрывается резкий хищник. Светящаяся икра выманивает её из рифа; даёт железы."),
            D(146, "obsidian_barracuda", "Obsidian Barracuda", "Обсидиановая барракуда", 23600, 22, 1050000, 4.3f, 13f, 1.2f, "A narrow black hunter with long jaws. Found near the observatory; yields scales.", "Узкий чёрный хищник с длинными челюстями. Обитает у обсерватории; даёт чешую."),
            D(147, "abyss_hammerhead", "Abyss Hammerhead", "Бездонный молотоглав", 29800, 27, 1350000, 5.2f, 10f, 1.4f, "A broad head watches the Abyss edge. Abyss Flesh improves the catch; yields tendons.", "Широкая голова следит за краем Бездны. Лучше ловится на глубинную плоть; даёт сухожилия."),
            D(148, "kraken_arm", "Kraken Tentacle Section", "Часть щупальца Кракена", 0, 0, 750000, 2.4f, 0f, 0f, "A manageable piece of the defeated Kraken. Sell normally.", "Часть побеждённого Кракена. Можно продать обычным способом."),
            D(149, "kraken_mantle", "Kraken Mantle Chunk", "Кусок мантии Кракена", 0, 0, 1125000, 1.8f, 0f, 0f, "A manageable piece of the defeated Kraken. Sell normally.", "Часть побеждённого Кракена. Можно продать обычным способом."),
        };
        static LuminousDefinition D(int id, string key, string en, string ru, int hp, int damage, int worth, float size, float speed, float telegraph, string hintEn, string hintRu) {
            return new LuminousDefinition(id, key, en, ru, hp, damage, worth, size, speed, telegraph, hintEn, hintRu);
        }
        /// <summary>
        /// Salvage entries share zero stats, size .45 and one workbench hint.
        /// </summary>
        static LuminousDefinition J(int id, string key, string en, string ru) { return D(id, key, en, ru, 0, 0, 0, .45f, 0f, 0f, "Mara's workbench can recover useful components.", "На верстаке Мары можно извлечь полезные компоненты."); }
        internal static bool Contains(byte id) { return id >= 120 && id <= 149; }
        internal static bool Ordinary(byte id) { return (id >= 120 && id <= 127) || (id >= 144 && id <= 147); }
        /// <summary>
        /// Includes 131, so Boss covers one more id than the mini-boss slots in CatchIds.
        /// </summary>
        internal static bool Boss(byte id) { return id >= 128 && id <= 131; }
        internal static bool Creature(byte id) { return Ordinary(id) || Boss(id); }
        internal static bool Salvage(byte id) { return id >= 132 && id <= 139; }
        /// <summary>
        /// Gives 16 slots: 120–131 map to 0–11 and 144–147 to 12–15, e.g. 146 gives 14. Other ids
        /// still return id - 120, e.g. 140 gives 20.
        /// </summary>
        internal static int KillIndex(byte id) { return id >= 144 && id <= 147 ? id - 144 + 12 : id - 120; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||. 128–130 and 147 prefer Abyss Flesh (142); 120, 121,
        /// 125, 144 and 145 prefer Lumen Roe (141); every other id, 131 included, falls to Coral
        /// Grub (140).
        /// </summary>
        internal static byte PreferredBait(byte id) { return id >= 128 && id <= 130 || id == 147 ? (byte)142 : id == 120 || id == 121 || id == 125 || id == 144 || id == 145 ? (byte)141 : (byte)140; }
        /// <summary>
        /// The later creatures reuse habitat slots of earlier ones: 145 returns 3, the same as 123.
        /// Ids outside the switch return id - 120 unchecked.
        /// </summary>
        internal static int Habitat(byte id) {
            switch (id) {
                case 144: return 1; case 145: return 3; case 146: return 4; case 147: return 5;
                default: return id - 120;
            }
        }
        /// <summary>
        /// The default table has 12 entries indexed by id - 120, so only 120–131 and the four
        /// switch cases resolve. Any other id indexes past the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal static string LootResource(byte id) {
            switch (id) {
                case 144: return "coral_glass"; case 145: return "gland"; case 146: return "scale"; case 147: return "tendon";
                default: return new[] { "gland", "coral_glass", "tendon", "membrane", "scale", "gland", "chitin", "membrane", "jelly", "membrane", "tendon", "kraken_chitin" }[id - 120];
            }
        }
        /// <summary>
        /// Returns null for ids outside 120–149.
        /// </summary>
        internal static LuminousDefinition Get(byte id) { return Contains(id) ? All[id - First] : null; }
        /// <summary>
        /// Only the three baits have prices; the beacon (143) and all other ids return 0.
        /// </summary>
        internal static int BaitPrice(byte id) { return id == 140 ? 350000 : id == 141 ? 750000 : id == 142 ? 1250000 : 0; }
        /// <summary>
        /// Returns 15 weights aligned with CatchIds. The base table depends on bait (142, 141,
        /// anything else), with bloom boosts, and a quarter of the eight original creatures' weight
        /// moves to the four later creatures, so the table total is unchanged.
        /// </summary>
        internal static float[] Weights(byte bait, bool bloom) {
            float[] weights = bait == 142 ? new[] { 7f, 7f, 8f, 8f, 9f, 10f, 10f, 10f, 7f, 7f, 7f, 0f, 0f, 0f, 0f }
                : bait == 141 ? new[] { 18f, 18f, 8f, 8f, 8f, 18f, 7f, 7f, 2f, 2f, 2f, 0f, 0f, 0f, 0f }
                : new[] { 19f, 18f, 16f, 14f, 12f, 9f, 7f, 5f, 1f, 1f, 1f, 0f, 0f, 0f, 0f };
            // Bloom raises Glowfang, Glassfin, Abyss Lantern and Crown Jelly by 60% before the
            // skim, so the boosted entries also donate more.
            if (bloom) foreach (int i in new[] { 0, 1, 5, 8 }) weights[i] *= 1.6f;
            // Example with Coral Grub and no bloom: the first eight sum to 100, so 25 is skimmed
            // and Glowfang drops from 19 to 14.25.
            float stolenEight = 0f; for (int i = 0; i < 8; i++) { stolenEight += weights[i] * .25f; weights[i] *= .75f; }
            // These are relative shares for 144–147, not final weights; bloom boosts the first
            // two.
            float[] large = bait == 142 ? new[] { 2f, 3f, 6f, 9f } : bait == 141 ? new[] { 8f, 9f, 3f, 2f } : new[] { 8f, 6f, 4f, 2f };
            if (bloom) { large[0] *= 1.6f; large[1] *= 1.6f; }
            // Slots 11–14 start at 0 and are overwritten here. Continuing the example: shares
            // 8,6,4,2 (total 20) turn the skimmed 25 into 10, 7.5, 5 and 2.5.
            float total = large.Sum(); for (int i = 0; i < 4; i++) weights[11 + i] = stolenEight * large[i] / total; return weights;
        }
        /// <summary>
        /// Picks one catch id by walking cumulative weights. When includeMinis is false, the
        /// mini-boss slots 8–10 are ignored entirely.
        /// </summary>
        internal static byte SelectCatch(float[] weights, double unitRoll, bool includeMinis) {
            // A wrong-length or null table is reported with the same ArgumentOutOfRangeException
            // as a roll outside [0,1).
            if (weights == null || weights.Length != CatchIds.Length || double.IsNaN(unitRoll) || unitRoll < 0 || unitRoll >= 1) throw new ArgumentOutOfRangeException("unitRoll");
            double total = 0; byte last = 0;
            // last ends as the final included id, 147 in both modes, because 147 is ordinary.
            for (int i = 0; i < weights.Length; i++) if (includeMinis || Ordinary(CatchIds[i])) { total += weights[i]; last = CatchIds[i]; }
            double ticket = unitRoll * total;
            // Example: Coral Grub, no bloom, no minis gives a total of 100. Roll .5 makes the
            // ticket 50; subtracting 14.25, 13.5, 12 and 10.5 leaves -0.25 at 123. Zero-weight
            // entries can never be the one that turns the ticket negative.
            for (int i = 0; i < weights.Length; i++) if (includeMinis || Ordinary(CatchIds[i])) { ticket -= weights[i]; if (ticket < 0) return CatchIds[i]; }
            // Reached when floating-point rounding keeps the ticket at or above zero, or when the
            // included weights sum to 0.
            return last;
        }
    }
    /// <summary>
    /// Save record kept as public fields for serialization, with Version starting at 1.
    /// </summary>
    [Serializable] public sealed class LuminousProgress { public int Version = 1; public int Accepted, Completed, Investigations, Kills, Salvaged, Crafted, KrakenKills; public bool Workbench, SonarOnline, IronstormRecipe, BeaconRecipe, KrakenTurnedIn, Island9Unlocked; public long BloomStartUtc; public Dictionary<string, long> SalvageReady = new Dictionary<string, long>(); }
    /// <summary>
    /// Material counts use ordinal key comparison, so keys match case-sensitively.
    /// </summary>
    [Serializable] public sealed class LuminousInventory { public int Version = 1; public Dictionary<string, int> Materials = new Dictionary<string, int>(StringComparer.Ordinal); public bool IronstormCrafted, ArmorIIUnlocked; public int Disassemblies, ComponentCrafts;
        /// <summary>
        /// Recreates a missing dictionary and clamps each count into 0–99999. Keys are copied first
        /// so values can be reassigned while looping.
        /// </summary>
        public void Normalize() { if (Materials == null) Materials = new Dictionary<string,int>(StringComparer.Ordinal); foreach (string k in Materials.Keys.ToArray()) Materials[k] = Math.Max(0, Math.Min(99999, Materials[k])); }
        public int Count(string key) { int value; return Materials != null && Materials.TryGetValue(key, out value) ? value : 0; }
        /// <summary>
        /// checked raises OverflowException instead of wrapping. No range cap is applied here; only
        /// Normalize clamps.
        /// </summary>
        public void Add(string key, int n) { Materials[key] = checked(Count(key) + n); }
    }
    /// <summary>
    /// The high execution order runs this LateUpdate after default-order scripts, so its muting and
    /// volume reflect that frame's other audio changes.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(20000)] internal sealed class LuminousEncounterMusic : MonoBehaviour {
        /// <summary>
        /// The static Harmony prefixes reach the live component through this field.
        /// </summary>
        static LuminousEncounterMusic instance;
        /// <summary>
        /// pausedLoop means this component paused the native loop and must unpause it.
        /// loopWasPaused means suppression happened and a single Restore is owed once it ends.
        /// </summary>
        Harmony patch; LuminousPack pack; AudioSource music, nativeLoop, nativeShot; MusicManager manager; bool pausedLoop, loopWasPaused;
        readonly LuminousMusicTransition transition = new LuminousMusicTransition();
        /// <summary>
        /// Maps each muted source to its mute state before the first mute, so Restore can put it
        /// back.
        /// </summary>
        readonly Dictionary<AudioSource, bool> muted = new Dictionary<AudioSource, bool>();
        readonly Dictionary<string,AudioClip> clips = new Dictionary<string,AudioClip>();
        /// <summary>
        /// MusicManager's singleton is a static field, read by reflection in Bind to notice when
        /// the manager is replaced.
        /// </summary>
        static readonly FieldInfo ManagerField = AccessTools.Field(typeof(MusicManager), "_instance");
        void Awake() {
            // A duplicate removes itself, leaving the first component as the only one driving
            // music and patches.
            if (instance) { Destroy(this); return; }
            instance = this; pack = LuminousPack.Instance;
            // All three encounter clips must load, or Awake throws before any patch is installed.
            foreach (string name in new[] { "KrakenMetal", "MiniMoonlit", "MiniAcceleration" }) { AudioClip clip = pack.Audio(name); if (!clip) throw new InvalidOperationException("Missing licensed Island8 music: " + name); clips.Add(name, clip); }
            // Volume starts at 0; LateUpdate sets it every frame from the transition level.
            music = gameObject.AddComponent<AudioSource>(); music.playOnAwake = false; music.loop = true; music.spatialBlend = 0f; music.volume = 0f;
            patch = new Harmony("jaltanix.tortenex.dlc.island8.music");
            // The PlayMusic overload is matched by its exact parameter list.
            patch.Patch(AccessTools.Method(typeof(MusicManager), "PlayMusic", new[] { typeof(string), typeof(string), typeof(float), typeof(bool) }), prefix: new HarmonyMethod(typeof(LuminousEncounterMusic), "NativeTheme"));
            patch.Patch(AccessTools.Method(typeof(MusicManager), "FadeInMusic"), prefix: new HarmonyMethod(typeof(LuminousEncounterMusic), "NativeFade"));
        }
        /// <summary>
        /// Harmony prefix: returning false skips PlayMusic. The clip parameter is bound by name to
        /// the original argument.
        /// </summary>
        static bool NativeTheme(string clip) {
            LuminousEncounterMusic m = instance;
            if (!m || !m.pack.CurrentScene || !LuminousMusicRules.Obsolete(clip)) return true;
            Creature boss = BossManager.Boss;
            // An obsolete theme may still play only while not suppressing and no Boss-range
            // creature (128–131) is the current BossManager boss.
            return !m.transition.Suppress && (!boss || !LuminousDefinitions.Boss(boss.ID));
        }
        /// <summary>
        /// Prefix for FadeInMusic. An obsolete target in this scene has its state cleared and the
        /// fade skipped.
        /// </summary>
        static bool NativeFade() {
            LuminousEncounterMusic m = instance;
            if (!m || !m.pack.CurrentScene) return true;
            // The field is static, hence the null target object.
            AudioClip target = (AudioClip)AccessTools.Field(typeof(MusicManager), "_targetMusicClip").GetValue(null);
            if (!target || !LuminousMusicRules.Obsolete(target.name)) return true;
            m.ClearObsolete();
            return false;
        }
        /// <summary>
        /// Re-reads the native sources only when MusicManager's instance changes.
        /// </summary>
        void Bind() {
            MusicManager current = (MusicManager)ManagerField.GetValue(null);
            if (current == manager) return;
            // Restore runs before switching, so sources muted under the old manager get their
            // recorded state back.
            Restore(); manager = current;
            nativeLoop = manager ? FaunaPack.Read<AudioSource>(manager, "_musicSourceLooping") : null;
            nativeShot = manager ? FaunaPack.Read<AudioSource>(manager, "_musicSourceOneShot") : null;
            // Routes the encounter track through the same mixer group as native music.
            if (nativeLoop) music.outputAudioMixerGroup = nativeLoop.outputAudioMixerGroup;
        }
        // The native ambience may still own the music loop when a new encounter
        // is selected. FadeInMusic/PlayMusic reject the target clip, but their
        // existing configuration remains active. Remove only that obsolete
        // MusicManager configuration.
        void ClearObsolete() {
            AudioClip target = (AudioClip)AccessTools.Field(typeof(MusicManager), "_targetMusicClip").GetValue(null);
            bool targetObsolete = target && LuminousMusicRules.Obsolete(target.name);
            if (!targetObsolete && (!nativeLoop || !nativeLoop.clip || !LuminousMusicRules.Obsolete(nativeLoop.clip.name))) return;
            // With no target the early return guarantees the loop clip is obsolete and non-null,
            // so this name read is valid.
            string removed = target ? target.name : nativeLoop.clip.name;
            // Target is current and only the loop holds an obsolete clip, so just that source is
            // stopped and manager state is left intact.
            if (target && !targetObsolete) {
                if (nativeLoop) { nativeLoop.Stop(); nativeLoop.clip = null; pausedLoop = false; }
                return;
            }
            foreach (string field in new[] { "_targetMusicClip", "_introClip", "_outroClip" }) AccessTools.Field(typeof(MusicManager), field).SetValue(null, null);
            AccessTools.Field(typeof(MusicManager), "_isPlaying").SetValue(null, false);
            AccessTools.Field(typeof(MusicManager), "_replayingSong").SetValue(null, false);
            if (nativeLoop) {
                // Cancels tweens on the loop's object so a pending fade does not act on the
                // stopped source.
                AccessTools.Method(AccessTools.TypeByName("LeanTween"), "cancel", new[] { typeof(GameObject) }).Invoke(null, new object[] { nativeLoop.gameObject });
                nativeLoop.Stop(); nativeLoop.clip = null; pausedLoop = false;
            }
            if (nativeShot) nativeShot.Stop();
            Debug.Log("[JALTANIX Island8 music] removed obsolete native theme " + removed + " from MusicManager looping/one-shot sources");
        }
        /// <summary>
        /// Only the first mute records the original state, so repeated calls each frame do not
        /// overwrite it with true.
        /// </summary>
        void Mute(AudioSource source) {
            if (!source || source == music) return;
            if (!muted.ContainsKey(source)) muted.Add(source, source.mute);
            source.mute = true;
            // Other obsolete players are stopped; the native pair is left to pause/unpause
            // handling so it can resume.
            if (source != nativeLoop && source != nativeShot && source.clip && LuminousMusicRules.Obsolete(source.clip.name)) source.Stop();
        }
        /// <summary>
        /// Runs every frame while the transition suppresses native audio.
        /// </summary>
        void Suppress() {
            ClearObsolete(); Mute(nativeLoop); Mute(nativeShot);
            if (nativeLoop && nativeLoop.isPlaying) { nativeLoop.Pause(); pausedLoop = true; }
            AudioMixerGroup group = nativeLoop ? nativeLoop.outputAudioMixerGroup : null;
            foreach (AudioSource source in FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude)) {
                if (source == music) continue;
                // Mutes any active source playing an obsolete clip, routed to the native music
                // group, or under a Radio. Inactive objects are not scanned.
                if ((source.clip && LuminousMusicRules.Obsolete(source.clip.name)) || (group && source.outputAudioMixerGroup == group) || source.GetComponentInParent<Radio>()) Mute(source);
            }
            // Re-applies mute to every recorded source in case another script unmuted it since the
            // last frame.
            foreach (AudioSource source in muted.Keys) if (source) source.mute = true;
        }
        void Restore() {
            foreach (KeyValuePair<AudioSource,bool> pair in muted) if (pair.Key) pair.Key.mute = pair.Value; muted.Clear();
            // ClearObsolete resets pausedLoop when it empties the loop, so a stopped source is not
            // unpaused here.
            if (pausedLoop && nativeLoop) nativeLoop.UnPause(); pausedLoop = false; loopWasPaused = false;
        }
        void LateUpdate() {
            Player local = Player.LocalPlayer;
            // Leaving the scene, losing the client or the local player dying drops all encounter
            // audio and restores native sources.
            if (pack == null || !pack.CurrentScene || !pack.Net || !pack.Net.IsClientStarted || !local || local.Vitals.Health <= 0) { ResetPlayback(); return; }
            Bind();
            if (!nativeLoop) { ResetPlayback(); return; }
            // Highest priority wins; ties go to the lowest ObjectId, so the choice is stable
            // between frames.
            LuminousActor chosen = LuminousActor.Live.Where(a => a && a.MusicEncounter(local)).OrderByDescending(a => LuminousMusicRules.Priority(a.Creature.ID)).ThenBy(a => a.Creature.ObjectId).FirstOrDefault();
            string track = chosen ? LuminousMusicRules.Track(chosen.Creature.ID) : null;
            // The transition owns the fade state; Step reports when the clip must be swapped.
            bool restart = transition.Step(track, Time.unscaledDeltaTime);
            if (transition.Suppress) { Suppress(); loopWasPaused = true; }
            if (restart) {
                music.Stop();
                // transition.Track must be null or one of the three names loaded in Awake, or this
                // lookup throws KeyNotFoundException.
                music.clip = transition.Track == null ? null : clips[transition.Track];
                if (music.clip) { music.Play(); Debug.Log("[JALTANIX Island8 music] start " + transition.Track + " encounter=" + (chosen ? chosen.Creature.ObjectId : -1).ToString()); }
            }
            // Example: gain 1 and level .5 give volume .35.
            music.volume = .70f * LuminousMusicRules.Gain(transition.Track) * transition.Level;
            // Restore clears loopWasPaused, so this runs once per suppression episode.
            if (!transition.Suppress && loopWasPaused) { Restore(); Debug.Log("[JALTANIX Island8 music] combat ended; native ambience restored once"); }
        }
        void ResetPlayback() { if (music) { music.Stop(); music.clip = null; } transition.Track = null; transition.Level = 0f; transition.Suppress = false; Restore(); }
        void OnDisable() { ResetPlayback(); }
        /// <summary>
        /// Also removes this component's Harmony patches and the source it added. A duplicate
        /// destroyed in Awake has neither and leaves the live instance registered.
        /// </summary>
        void OnDestroy() { ResetPlayback(); if (patch != null) patch.UnpatchSelf(); if (music) Destroy(music); if (instance == this) instance = null; }
        /// <summary>
        /// Static entry point that resets audio before destroying the live component.
        /// </summary>
        internal static void Shutdown() { if (instance) { instance.ResetPlayback(); Destroy(instance); } }
    }
}
