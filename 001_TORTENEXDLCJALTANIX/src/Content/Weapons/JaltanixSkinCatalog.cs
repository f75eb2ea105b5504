/*
 * Loads the skin catalog once from embedded JSON and validates all of it, then builds and caches a
 * SkinPreset for each target, with catalog skins at fixed slot indices. Ensure is called lazily by
 * All, Find, Name and Preset; Bind gives a weapon its preset and its skin adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Content.Skins;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class JaltanixSkinCatalog
    {
        /// <summary>
        /// Weapon skins use indices 128–139 and boat skins use 192–207.
        /// </summary>
        internal const byte FirstWeapon = 128, FirstBoat = 192;
        private static List<JaltanixSkinDefinition> all;
        private static readonly Dictionary<byte, SkinPreset> presets = new Dictionary<byte, SkinPreset>();
        private static readonly Dictionary<string, JaltanixSkinDefinition> names = new Dictionary<string, JaltanixSkinDefinition>();
        internal static IReadOnlyList<JaltanixSkinDefinition> All { get { Ensure(); return all; } }
        internal static bool Weapon(byte id) => id >= 240 && id <= 246;
        /// <summary>
        /// Throws when the embedded resource is missing instead of returning null.
        /// </summary>
        internal static Stream Resource(string name)
        {
            var s = typeof(JaltanixSkinCatalog).Assembly.GetManifestResourceStream("TORTENEX.DLC.JALTANIX.Skins." + name);
            return s ?? throw new InvalidOperationException("Missing JALTANIX skin resource: " + name);
        }
        private static void Ensure()
        {
            if (all != null) return;
            List<JaltanixSkinDefinition> parsed;
            using (var stream = Resource("Catalog.json")) using (var reader = new StreamReader(stream)) parsed = JsonConvert.DeserializeObject<List<JaltanixSkinDefinition>>(reader.ReadToEnd());
            // 100 entries means seven weapons with 12 skins each plus 16 for the boat.
            if (parsed == null || parsed.Count != 100) throw new InvalidDataException("JALTANIX catalog must contain 84 weapon and 16 boat finishes");
            var indices = new HashSet<int>(); var ids = new HashSet<string>(); var assets = new HashSet<string>();
            var resources = new HashSet<string>(typeof(JaltanixSkinCatalog).Assembly.GetManifestResourceNames());
            int last = -1;
            foreach (var skin in parsed)
            {
                // Each entry needs non-blank names, an Id and Asset not used before, and a
                // (Target,Index) pair not used before. The pair is keyed as Target*256+Index; the
                // target must be a weapon or 255, Island 6–9 and Rarity 1–3.
                if (string.IsNullOrWhiteSpace(skin.Id) || string.IsNullOrWhiteSpace(skin.English) || string.IsNullOrWhiteSpace(skin.Russian) || !indices.Add(skin.Target * 256 + skin.Index) || !ids.Add(skin.Id) || string.IsNullOrWhiteSpace(skin.Asset) || !assets.Add(skin.Asset) || !(Weapon(skin.Target) || skin.Target == 255) || skin.Island < 6 || skin.Island > 9 || (int)skin.Rarity < 1 || (int)skin.Rarity > 3)
                    throw new InvalidDataException("Invalid JALTANIX cosmetic catalog: " + skin.Id);
                int floor = skin.Target == 255 ? FirstBoat : FirstWeapon;
                int count = skin.Target == 255 ? 16 : 12;
                // Keys must strictly increase, so the file is sorted by target and then by index;
                // for example target 240 index 128 gives key 61568, and the next entry must exceed
                // it.
                if (skin.Index < floor || skin.Index >= floor + count || skin.Target * 256 + skin.Index <= last)
                    throw new InvalidDataException("JALTANIX skin stable index/order mismatch: " + skin.Id);
                last = skin.Target * 256 + skin.Index;
                foreach (string suffix in new[] { "_Surface.png", "_Response.png", "_Emission.png" })
                    if (!resources.Contains("TORTENEX.DLC.JALTANIX.Skins." + skin.Asset + suffix))
                        throw new InvalidDataException("JALTANIX finish asset missing: " + skin.Asset + suffix);
            }
            foreach (byte target in new byte[] { 240, 241, 242, 243, 244, 245, 246, 255 })
                if (parsed.Count(s => s.Target == target) != (target == 255 ? 16 : 12)) throw new InvalidDataException("Incomplete JALTANIX skin set: " + target);
            // Names are filled only after every check passes; a failed Ensure leaves all null, so
            // the next access tries again.
            foreach (var skin in parsed)
                names.Add(skin.Id, skin);
            all = parsed;
        }
        internal static JaltanixSkinDefinition Find(byte target, int index) { Ensure(); return all.Find(s => s.Target == target && s.Index == index); }
        /// <summary>
        /// A weapon skin index with no catalog entry becomes 0; boat and other targets pass through
        /// unchanged.
        /// </summary>
        internal static byte Normalize(byte target, byte index) => (Weapon(target) && Find(target, index) == null) ? (byte)0 : index;
        /// <summary>
        /// The factory id has a fixed name, and an unknown id is returned unchanged.
        /// </summary>
        internal static string Name(string id) { if (id == "jaltanix.factory") return TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian ? "Заводской" : "Factory"; Ensure(); JaltanixSkinDefinition skin; return names.TryGetValue(id, out skin) ? (TORTENEX.DLC.JALTANIX.Content.Fauna.FaunaNames.Russian ? skin.Russian : skin.English) : id; }
        private static ItemSkin Native(string id, Rarity rarity, bool use) => new ItemSkin(id, rarity, use, false, (SkinNoise)0, (SkinAffects)2, Vector2.zero, Vector2.zero, Vector2.zero, 1F, 0F, 0F, Vector2.one, 0F, 0F, 0F, 0F);
        internal static SkinPreset Preset(byte target, SkinPreset boatOriginal = null)
        {
            // Presets are cached per target, so each one is built once.
            Ensure(); SkinPreset result; if (presets.TryGetValue(target, out result)) return result;
            // For the boat, boatOriginal is required and its native skins are copied first. A
            // weapon starts with one factory slot.
            List<ItemSkin> slots = target == 255 ? new List<ItemSkin>(boatOriginal.Skins) : new List<ItemSkin> { Native("jaltanix.factory", Rarity.Common, false) };
            int floor = target == 255 ? FirstBoat : FirstWeapon;
            if (target == 255) JaltanixBoatSkin.NativeCount = slots.Count;
            if (slots.Count > floor) throw new InvalidOperationException("Native boat catalog overlaps reserved JALTANIX indices");
            while (slots.Count < floor) slots.Add(Native("jaltanix.factory", Rarity.Common, false));
            foreach (var skin in all.Where(s => s.Target == target).OrderBy(s => s.Index))
            {
                if (skin.Index != slots.Count) throw new InvalidOperationException("JALTANIX stable skin index gap: " + skin.Id);
                slots.Add(Native(skin.Id, skin.Rarity, true));
            }
            // The slot list is written into the preset's private _skins field.
            result = ScriptableObject.CreateInstance<SkinPreset>(); result.name = "JALTANIX cosmetic catalog " + target; WeaponPack.Write(result, "_skins", slots); presets.Add(target, result); return result;
        }
        internal static void Bind(Weapon weapon)
        {
            // Gives the weapon its cached preset and an empty renderer list, then adds the adapter
            // only when it is absent before binding it.
            WeaponPack.Write(weapon, "_skinPreset", Preset(weapon.ID));
            WeaponPack.Write(weapon, "_skinRenderers", new List<Renderer>());
            var adapter = weapon.GetComponent<JaltanixSkinAdapter>(); if (!adapter) adapter = weapon.gameObject.AddComponent<JaltanixSkinAdapter>(); adapter.Bind(weapon);
        }
    }
}
