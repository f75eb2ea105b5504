/*
 * Builds one URP Lit material per skin id from three embedded textures: surface, response and
 * emission. The material is shared and reference-counted. Acquire creates it on first request and
 * counts every caller. Release drops one count and destroys the material and its textures when
 * none remain, so each Acquire needs a Release with the same id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class JaltanixSkinMaterials
    {
        /// <summary>
        /// Users counts outstanding Acquire calls; Textures is kept so Release can destroy the maps
        /// along with the material.
        /// </summary>
        sealed class Entry { internal Material Material; internal Texture2D[] Textures; internal int Users; }
        private static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
        private static Texture2D Load(string file, bool linear)
        {
            using (var stream = JaltanixSkinCatalog.Resource(file)) using (var memory = new MemoryStream())
            {
                // The 2x2 size is a placeholder that LoadImage replaces with the decoded image
                // size.
                stream.CopyTo(memory); var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = file }; texture.filterMode = FilterMode.Trilinear; texture.wrapMode = TextureWrapMode.Clamp; texture.anisoLevel = 4;
                if (!(bool)typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }).Invoke(null, new object[] { texture, memory.ToArray(), false })) throw new InvalidDataException(file);
                // Apply with makeNoLongerReadable true rebuilds the mipmaps, then frees the CPU
                // copy.
                texture.Compress(false); texture.Apply(true, true); return texture;
            }
        }
        internal static Material Acquire(JaltanixSkinDefinition skin)
        {
            Entry entry; if (!cache.TryGetValue(skin.Id, out entry))
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Lit"); if (!shader) throw new InvalidOperationException("JALTANIX skin URP shader unavailable");
                // Only the response map is linear, so its metallic and smoothness values skip sRGB
                // conversion.
                var textures = new[] { Load(skin.Asset + "_Surface.png", false), Load(skin.Asset + "_Response.png", true), Load(skin.Asset + "_Emission.png", false) };
                var material = new Material(shader) { name = "JALTANIX finish " + skin.Id };
                material.SetTexture("_BaseMap", textures[0]); material.SetColor("_BaseColor", Color.white); material.SetTexture("_MetallicGlossMap", textures[1]); material.SetFloat("_Smoothness", 1F); material.EnableKeyword("_METALLICSPECGLOSSMAP");
                material.SetTexture("_EmissionMap", textures[2]); material.SetColor("_EmissionColor", Color.white * 0.8F); material.EnableKeyword("_EMISSION");
                entry = new Entry { Material = material, Textures = textures }; cache.Add(skin.Id, entry);
            }
            entry.Users++; return entry.Material;
        }
        internal static void Release(string id)
        {
            // Because of short-circuiting, the count drops only for a cached id. A null or unknown
            // id, or an entry still above zero, is left alone.
            Entry entry; if (id == null || !cache.TryGetValue(id, out entry) || --entry.Users > 0) return;
            cache.Remove(id); UnityEngine.Object.Destroy(entry.Material); foreach (var texture in entry.Textures) UnityEngine.Object.Destroy(texture);
        }
    }
}
