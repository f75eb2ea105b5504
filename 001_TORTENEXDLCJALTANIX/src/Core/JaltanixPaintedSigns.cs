/*
 * Puts localized TextMeshPro lettering onto the painted signs of one island scene and turns off
 * each sign's original label renderer. Entries is a fixed table of sign locations. Install hooks
 * scene loading and also sweeps scenes that are already open, and Loaded matches the table against
 * the scene's IslandHolder root. Each entry names a parent path, the sign's local position under
 * that parent, a localization key, and Russian and English fallbacks. A sign gets lettering at
 * most once, however often Loaded runs, and Shutdown only unhooks the load callback.
 */
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TORTENEX.DLC.JALTANIX.Core;

/// <summary>
/// Adds localized TextMeshPro lettering to the painted signs of the JALTANIX_Island_07 scene and hides
/// the sign's own label mesh.
/// </summary>
internal static class JaltanixPaintedSigns
{
    /// <summary>
    /// One sign record: Parent is a path relative to the IslandHolder root, and Position is the
    /// sign's local position under that parent, used to pick the right PaintedSign when several
    /// children share the name.
    /// </summary>
    internal sealed class Entry
    {
        internal string Parent, Key, Ru, En;
        internal Vector3 Position;
        internal Entry(string parent, float x, float y, float z, string key, string ru, string en)
        {
            // Key gets the "sign.i7." prefix, so the "bait" entry ends up with the key
            // sign.i7.bait; Ru and En go to the resolver along with it.
            Parent = parent; Position = new Vector3(x, y, z); Key = "sign.i7." + key; Ru = ru; En = en;
        }
    }

    /// <summary>
    /// Several entries share a parent, such as the four under Meshes/FrozenLake, and only Position
    /// tells them apart, so it must match the placed sign within 0.03 units. Two entries may carry
    /// the same text, as the two frozen-samples signs do, but their keys differ.
    /// </summary>
    internal static readonly Entry[] Entries = new[]
    {
        new Entry("Meshes/FrozenHarbor/Cabin_BaitTackle", 0f, 6f, -6.65f, "bait", "НАЖИВКИ", "BAIT"),
        new Entry("Meshes/FrozenHarbor/Cabin_BaitTackle/Interior_BaitTackle", 0f, 5.8f, 5.3f, "larva_krill", "МОРОЗНАЯ ЛИЧИНКА / ПОЛЯРНЫЙ КРИЛЬ", "FROST LARVA / POLAR KRILL"),
        new Entry("Meshes/FrozenHarbor/Cabin_Armory", 0f, 6f, -6.65f, "armory", "ОРУЖИЕ", "ARMORY"),
        new Entry("Meshes/FrozenHarbor/Cabin_Armory/Interior_Armory", 0f, 5.8f, 5.3f, "arsenal", "ОСНОВНОЕ ОРУЖИЕ + JALTANIX", "BASE ARSENAL + JALTANIX"),
        new Entry("Meshes/FrozenHarbor", 8f, 7f, -10.1f, "harbor", "ЗАМЁРЗШАЯ ГАВАНЬ", "FROZEN HARBOR"),
        new Entry("Meshes/PolarVillage/Cabin_Workshop", 0f, 6f, -8.15f, "workshop", "МАСТЕРСКАЯ", "WORKSHOP"),
        new Entry("Meshes/PolarVillage/Cabin_FisherSupply", 0f, 6f, -8.15f, "supplies", "СНАБЖЕНИЕ", "SUPPLIES"),
        new Entry("Meshes/PolarVillage/Cabin_FisherSupply/Interior_FisherSupply", -3f, 4.4f, 6.95f, "tides", "ПРИЛИВЫ / ЗАПАСЫ", "TIDES / SUPPLIES"),
        new Entry("Meshes/PolarVillage/Cabin_HunterLodge", 0f, 6f, -8.15f, "holt", "ХОЛТ", "HOLT"),
        new Entry("Meshes/PolarVillage/Cabin_HunterLodge/Interior_HunterLodge", 0f, 4.5f, 6.8f, "coast", "БЕРЕГ / СНЕЖНОЕ ПОЛЕ / ВЕРШИНА", "COAST / SNOWFIELD / PEAK"),
        new Entry("Meshes/PolarVillage/Cabin_HunterLodge/Interior_HunterLodge", -3f, 4.4f, 6.95f, "notes", "ХОЛТ / ПОЛЕВЫЕ ЗАМЕТКИ", "HOLT / FIELD NOTES"),
        new Entry("Meshes/PolarVillage/Cabin_WarmingInn", 0f, 6f, -8.15f, "inn", "ОБОГРЕВ", "WARMING INN"),
        new Entry("Meshes/PolarVillage/Cabin_WarmingInn/Interior_WarmingInn", 0f, 4f, 6.8f, "shelter", "ГОРЯЧАЯ ЕДА / УКРЫТИЕ", "WARM FOOD / SHELTER"),
        new Entry("Meshes/ResearchStation/Cabin_ResearchArchive", 0f, 6f, -9.65f, "archive", "АРХИВ", "ARCHIVE"),
        new Entry("Meshes/ResearchStation/Cabin_ResearchArchive/Interior_ResearchArchive", 0f, 4.4f, 8.4f, "samples_archive", "ЗАМОРОЖЕННЫЕ ОБРАЗЦЫ", "FROZEN SAMPLES"),
        new Entry("Meshes/ResearchStation/Cabin_ResearchLab", 0f, 6f, -9.65f, "lab", "ЛАБОРАТОРИЯ", "LABORATORY"),
        new Entry("Meshes/ResearchStation/Cabin_ResearchLab/Interior_ResearchLab", 0f, 4.4f, 8.4f, "study", "ИССЛЕДОВАНИЕ ЛЕДНИКА", "GLACIER STUDY"),
        new Entry("Meshes/ResearchStation/Cabin_SampleStorage", 0f, 6f, -9.65f, "storage", "СКЛАД", "STORAGE"),
        new Entry("Meshes/ResearchStation/Cabin_SampleStorage/Interior_SampleStorage", 0f, 4.4f, 8.4f, "samples_storage", "ЗАМОРОЖЕННЫЕ ОБРАЗЦЫ", "FROZEN SAMPLES"),
        new Entry("Meshes/ResearchStation", 0f, 8f, -10.1f, "research", "ПОЛЯРНАЯ СТАНЦИЯ", "POLAR RESEARCH"),
        new Entry("Meshes/ResearchStation", -13f, 8f, 15.9f, "voltage", "ВЫСОКОЕ НАПРЯЖЕНИЕ", "HIGH VOLTAGE"),
        new Entry("Meshes/FrozenLake", -7.8f, 5.46f, -7.9f, "fish_nw", "РЫБАЛКА", "FISHING"),
        new Entry("Meshes/FrozenLake", -7.8f, 5.46f, 28.1f, "fish_sw", "РЫБАЛКА", "FISHING"),
        new Entry("Meshes/FrozenLake", 28.2f, 5.46f, -7.9f, "fish_ne", "РЫБАЛКА", "FISHING"),
        new Entry("Meshes/FrozenLake", 28.2f, 5.46f, 28.1f, "fish_se", "РЫБАЛКА", "FISHING"),
        new Entry("Meshes/GlacierCaves", -9f, 6f, -38.1f, "caves", "ЛЕДНИКОВЫЕ ПЕЩЕРЫ", "GLACIER CAVES"),
        new Entry("Meshes/Snowfield", 0f, 6.9f, -27.5f, "krill", "ПОЛЯРНЫЙ КРИЛЬ", "POLAR KRILL"),
        new Entry("Meshes/WyvernPeak", 0f, 24f, -22.5f, "blood", "КРОВЬ ЛЕДНИКА", "GLACIER BLOOD"),
        new Entry("Meshes", -76f, 7f, -19.1f, "lake_hunt", "ОЗЕРО  •  ОХОТА", "LAKE  •  HUNT"),
        new Entry("Meshes", 54f, 7f, -43.1f, "peak_caves", "ВЕРШИНА  •  ПЕЩЕРЫ", "PEAK  •  CAVES"),
        new Entry("Meshes", -90f, 7f, 45.9f, "warden", "СНЕГОВИК-СТРАЖ", "FROST WARDEN"),
    };

    internal static void Install()
    {
        // Subscribing and then sweeping open scenes covers both a scene loaded later and one
        // already open when Install runs; the marker check in Loaded stops an overlap from adding
        // lettering twice.
        SceneManager.sceneLoaded += Loaded;
        // Loaded never reads the mode argument, so Additive here only fills the signature.
        for (int i = 0; i < SceneManager.sceneCount; i++) Loaded(SceneManager.GetSceneAt(i), LoadSceneMode.Additive);
    }

    internal static void Shutdown()
    {
        // Only the callback is removed; lettering already added stays in the scene.
        SceneManager.sceneLoaded -= Loaded;
    }

    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "JALTANIX_Island_07") return;
        // Only root-level objects are searched, so the holder must be a scene root named exactly
        // IslandHolder; without one the scene is left untouched and nothing is logged.
        GameObject root = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "IslandHolder");
        if (!root) return;
        foreach (Entry entry in Entries)
        {
            // Transform.Find follows a slash-separated path of child names, so "Meshes" alone
            // targets the direct Meshes child and longer paths reach cabins and interiors.
            Transform parent = root.transform.Find(entry.Parent);
            // A missing parent or sign is logged and skipped so the remaining entries are still
            // processed.
            if (!parent) { UnityEngine.Debug.LogError("[JALTANIX signs] Missing parent " + entry.Parent); continue; }
            // Only direct children are scanned. For example, the fish_ne entry matches the
            // PaintedSign at about (28.2, 5.46, -7.9) under FrozenLake and not its neighbours 36
            // units away.
            Transform old = parent.Cast<Transform>().FirstOrDefault(t => t.name == "PaintedSign" && Vector3.Distance(t.localPosition, entry.Position) < .03f);
            if (!old) { UnityEngine.Debug.LogError("[JALTANIX signs] Missing painted sign " + entry.Key); continue; }
            // The child's name serves as a marker: a sign that already has it was handled on an
            // earlier pass and is skipped.
            if (old.Find("JALTANIX localized lettering")) continue;
            // Copying the sign's layer makes camera culling and layer masks treat the lettering
            // the same as the sign.
            GameObject go = new("JALTANIX localized lettering", typeof(RectTransform)) { layer = old.gameObject.layer };
            // Passing false keeps the new object's default local transform, so it sits at the
            // sign's origin in the sign's own space.
            go.transform.SetParent(old, false);
            TextMeshPro text = go.AddComponent<TextMeshPro>();
            // Auto-sizing between 4.2 and 5.2 with normal wrapping lets long labels such as the
            // three-part coast sign shrink and wrap, and Overflow lets text run past the rect
            // instead of being cut.
            text.font = TMP_Settings.defaultFontAsset; text.fontSize = 5.2f; text.fontSizeMin = 4.2f; text.fontSizeMax = 5.2f;
            text.enableAutoSizing = true; text.textWrappingMode = TextWrappingModes.Normal; text.overflowMode = TextOverflowModes.Overflow;
            text.alignment = TextAlignmentOptions.Center; text.color = new Color(.91f, .91f, .77f); text.raycastTarget = false;
            // Among the SignBoard siblings, the one nearest the painted sign sets the text width,
            // which picks the right board when a parent holds several.
            Transform board = parent.Cast<Transform>().Where(t => t.name == "SignBoard").OrderBy(t => Vector3.Distance(t.localPosition, old.localPosition)).FirstOrDefault();
            // Width is the board's x scale minus 0.4 as a margin. For example, a board scaled 8
            // gives a rect 7.6 wide, and with no board the width falls back to 12. Height is fixed
            // at 1.22.
            text.rectTransform.sizeDelta = new Vector2(board ? board.localScale.x - .4f : 12f, 1.22f);
            Entry item = entry;
            // Bind gets a callback instead of a finished string; the text comes from
            // JaltanixLocalization.Resolve with this entry's key and its Russian and English
            // fallbacks whenever the label invokes it.
            JaltanixLocalizedLabel.Bind(text, () => JaltanixLocalization.Resolve(item.Key, item.Ru, item.En));
            // Disabling the sign's own MeshRenderer, instead of destroying anything, hides the
            // original label while keeping the object and its marker child; a sign without a
            // renderer is left as it is.
            MeshRenderer sourceLabel = old.GetComponent<MeshRenderer>(); if (sourceLabel) sourceLabel.enabled = false;
        }
    }
}
