/*
 * Adds Jaltanix weapon descriptions to the weapon inspection text by wrapping
 * WeaponUI.UpdateInspectedItemText with a Harmony prefix and postfix. Before checks whether the
 * inspected item is a Jaltanix weapon with a known description. If so, it saves the UI's current
 * extra description and writes the flavour text, the skin caption and that saved text into the
 * field. The original method then renders from the changed field. After writes the saved value
 * back, and State carries that value from the prefix to the postfix.
 */
using HarmonyLib;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Fauna;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class JaltanixWeaponInfo
{
    /// <summary>
    /// Harmony hands this from Before to After through the __state parameter. Applied is needed
    /// because a saved Extra of null is still a real value that must be restored.
    /// </summary>
    private struct State
    {
        internal bool Applied;
        internal string Extra;
    }

    /// <summary>
    /// Unknown IDs give null, and Before takes null to mean the UI should be left unchanged;
    /// currently only IDs 240 to 246 have text.
    /// </summary>
    internal static string Description(byte id, bool russian) => id switch
    {
        241 => russian
            ? "Тяжёлый пистолет для тех, кто предпочитает один хороший выстрел половине магазина в стене. Бьёт весомо, но за промах приходится платить временем."
            : "A heavy handgun for anyone who prefers one good shot to half a magazine in the wall. Every hit carries weight. Every miss costs time.",
        240 => russian
            ? "Барракуда — дробовик с убедительными доводами для ближнего боя. Мощный залп быстро освобождает личное пространство, но вдали её дробь теряет и кучность, и красноречие."
            : "Barracuda is a shotgun with a persuasive approach to close encounters. A heavy blast clears your personal space; at a distance, the spread loses much of its charm.",
        242 => russian
            ? "Магазин, автоматический огонь и никаких сложных идей. Простая, надёжная винтовка на большинство местных неприятностей. Пока есть патроны, разговор можно продолжать."
            : "A magazine, automatic fire, and no grand theories. A dependable all-round rifle for the local troubles. As long as the ammo lasts, it has more to say.",
        243 => russian
            ? "Чернопёр любит спокойные руки и заранее выбранную цель. Точная полуавтоматическая винтовка для средней и дальней дистанции: размеренный выстрел ей милее суеты на спуске."
            : "Blackfin rewards steady hands and a target picked in advance. A precise semi-automatic rifle for medium and long range, happiest when you make each shot count.",
        244 => russian
            ? "Кто-то совместил ленточный пулемёт, мастерскую и сомнительное чувство меры. Стальной Шторм тяжёл, шумен и расточителен — зато поводов отпускать спуск у него немного."
            : "Someone combined a belt-fed machine gun, a workshop, and questionable restraint. Ironstorm is heavy, loud, and wasteful, with very few reasons to let go of the trigger.",
        245 => russian
            ? "Копьё Бездны — огромная винтовка с личными счётами к большим целям. Чудовищный патрон, тяжёлая отдача и неспешный нрав. Зато попадание сложно с чем-то перепутать."
            : "An enormous rifle with a personal grudge against enormous targets. Abyss Lance brings a massive cartridge, punishing kick, and an unhurried pace. The hit is unmistakable.",
        246 => russian
            ? "Вращающиеся стволы — ответ на вопрос, который лучше было не задавать. Мальстрёму нужно мгновение раскрутиться; затем боезапас исчезает с пугающей скоростью. Роскошь для тех, кто дошёл далеко."
            : "Rotating barrels answer a question best left unasked. Maelstrom takes a moment to spin up, then makes ammunition vanish at an alarming rate. A heavy indulgence for those who made it this far.",
        _ => null
    };

    /// <summary>
    /// The target is looked up by its method name string, so renaming it in WeaponUI would make the
    /// lookup fail.
    /// </summary>
    internal static void Install(Harmony h) => h.Patch(AccessTools.Method(typeof(WeaponUI), "UpdateInspectedItemText"),
        prefix: new HarmonyMethod(typeof(JaltanixWeaponInfo), nameof(Before)),
        postfix: new HarmonyMethod(typeof(JaltanixWeaponInfo), nameof(After)));

    private static void Before(WeaponUI __instance, out State __state)
    {
        // With default, Applied is false, so After does nothing after any early return below.
        __state = default;
        Item item = WeaponPack.Read<Item>(__instance, "_inspectedItem");
        // This uses Unity's object truthiness, so a destroyed item or a missing JaltanixWeapon
        // component counts as absent.
        if (!item || !item.GetComponent<JaltanixWeapon>()) return;
        string text = Description(item.ID, FaunaNames.Russian);
        if (text == null) return;
        text += "\n\n" + JaltanixSkinUI.Caption(JaltanixSkinCatalog.Find(item.ID, item.CurSkin));
        __state = new() { Applied = true, Extra = WeaponPack.Read<string>(__instance, "_extraDescription") };
        // For example, an existing extra "X" becomes description, a blank line, the caption, a
        // blank line and "X"; an empty or null extra adds no trailing separator.
        WeaponPack.Write(__instance, "_extraDescription",
            text + (string.IsNullOrEmpty(__state.Extra) ? "" : "\n\n" + __state.Extra));
    }

    private static void After(WeaponUI __instance, State __state)
    {
        // Restoring the field after rendering stops a later call from prepending the description
        // on top of text that already contains it.
        if (__state.Applied) WeaponPack.Write(__instance, "_extraDescription", __state.Extra);
    }
}
