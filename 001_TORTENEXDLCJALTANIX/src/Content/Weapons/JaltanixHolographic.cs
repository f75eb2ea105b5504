/*
 * Adds a holographic sight attachment by cloning the game's red dot attachment and sights through
 * Harmony patches. After GameInfo.Awake, Register appends the cloned AttachmentInfo to the global
 * attachment list and builds one hidden display template. Before Attachments.InitAttachments, Add
 * clones a weapon's first red dot sight into a hidden holographic variant with its own price.
 * Housing hides a cloned sight's stock visuals, builds a procedural housing around its canvas and
 * swaps in a generated ring-and-dot reticle. Project suppresses native red dot positioning for
 * marked sights, and materials, the sprite and the bundle are static caches created on first use.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TORTENEX.DLC.JALTANIX.Core;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    internal static class JaltanixHolographic
    {
        /// <summary>
        /// Cloned attachment shared by every holographic sight; Add and Register compare against
        /// this instance to avoid adding it twice.
        /// </summary>
        internal static AttachmentInfo Info;
        /// <summary>
        /// Template sight kept under a hidden root that survives scene loads; it is built at most
        /// once.
        /// </summary>
        internal static Transform Display;
        /// <summary>
        /// Shared by every housing and created lazily in Housing, so a material Unity has destroyed
        /// is recreated on the next call.
        /// </summary>
        static Material housing, trim, glass, rubber, reticleMaterial;
        static Sprite reticleSprite;
        static AssetBundle reticleAssets;
        /// <summary>
        /// Searches the whole hierarchy, including inactive children and the sight itself, and
        /// returns the first transform with the exact name; it throws rather than returning null
        /// when none matches.
        /// </summary>
        internal static Transform RailSeat(Sight sight)
        {
            foreach (Transform child in sight.GetComponentsInChildren<Transform>(true))
                if (child.name == "Rail seating surface") return child;
            throw new InvalidOperationException("JALTANIX holo rail seating surface missing");
        }
        /// <summary>
        /// Scales the price by 1.75 and rounds up to a step that grows with the magnitude of the
        /// input, e.g. 1234 gives 2159.5, step 100, ceiling 22, result 2200; 50 gives 87.5, step 1,
        /// result 88.
        /// </summary>
        internal static int Price(int sightPrice)
        {
            int step = sightPrice >= 100000 ? 5000 : sightPrice >= 10000 ? 1000 : sightPrice >= 1000 ? 100 : sightPrice >= 100 ? 10 : 1;
            return (int)(Math.Ceiling(sightPrice * 1.75 / step) * step);
        }
        /// <summary>
        /// Register runs after GameInfo.Awake, Add runs before the original InitAttachments so the
        /// new sight is already in the list it reads, and Project can skip SetRedDotPos by
        /// returning false.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(GameInfo), "Awake"), postfix: new HarmonyMethod(typeof(JaltanixHolographic), "Register"));
            harmony.Patch(AccessTools.Method(typeof(Attachments), "InitAttachments"), prefix: new HarmonyMethod(typeof(JaltanixHolographic), "Add"));
            harmony.Patch(AccessTools.Method(typeof(RedDotSight), "SetRedDotPos"), prefix: new HarmonyMethod(typeof(JaltanixHolographic), "Project"));
        }
        /// <summary>
        /// Takes the first loaded attachment whose name contains "Red Dot" in any case, clones it
        /// and renames it; returns false when there is none so every caller quietly does nothing.
        /// </summary>
        static bool Ensure()
        {
            // The bool test uses Unity's destroyed-object check, so a destroyed clone is rebuilt,
            // not reused.
            if (Info) return true;
            AttachmentInfo source = Resources.LoadAll<AttachmentInfo>("Attachments").FirstOrDefault(a => a.name.IndexOf("Red Dot", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!source) return false;
            Info = UnityEngine.Object.Instantiate(source);
            Info.name = "jaltanix.holographic_sight";
            WeaponPack.Write(Info, "_name", "Holographic Sight");
            WeaponPack.Write(Info, "_nameLocalized", JaltanixLocalization.Name(Info.name, "Голографический прицел", "Holographic Sight"));
            WeaponPack.Write(Info, "_descriptionLocalized", JaltanixLocalization.Name(Info.name + ".description", "Защищённое широкое окно. Фиксированная сетка: кольцо и точка.", "Protected wide window with a fixed circle and dot reticle."));
            return true;
        }
        internal static void Register()
        {
            if (!Ensure()) return;
            // Reads a private static list by reflection; the Contains test keeps repeated Awake
            // calls from adding the clone twice.
            var all = (List<AttachmentInfo>)AccessTools.Field(typeof(GameInfo), "_allAttachments").GetValue(null);
            if (!all.Contains(Info))
            {
                // With 255 or more entries already present, registration throws instead of
                // appending.
                if (all.Count >= 255) throw new InvalidOperationException("Attachment index overflow");
                all.Add(Info);
            }
            // The template below is built only on the first successful call; later calls only
            // recheck registration.
            if (Display) return;
            // Uses the first RedDotSight found on any prefab under Resources "Items", including
            // inactive children.
            RedDotSight template = Resources.LoadAll<GameObject>("Items").SelectMany(p => p.GetComponentsInChildren<RedDotSight>(true)).FirstOrDefault();
            if (!template) return;
            GameObject root = new GameObject("JALTANIX holographic display template");
            // The root is deactivated before the copy is instantiated under it, so the copy is
            // never active in the hierarchy.
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, root.transform, false);
            RedDotSight sight = copy.GetComponent<RedDotSight>();
            WeaponPack.Write(sight, "_info", Info);
            copy.AddComponent<JaltanixHolographicMarker>();
            Housing(sight);
            Display = copy.transform;
        }
        /// <summary>
        /// __0 is the weapon being initialised. A weapon that already has a sight with Info is left
        /// alone, so repeated initialisation does not stack clones.
        /// </summary>
        static void Add(Attachments __instance, Weapon __0)
        {
            if (!Ensure()) return;
            var sights = WeaponPack.Read<List<Sight>>(__instance, "_sights");
            if (sights.Any(s => s && s.Info == Info)) return;
            RedDotSight source = sights.OfType<RedDotSight>().FirstOrDefault();
            if (!source) return;
            // The clone shares the source's parent and starts inactive; its cost is derived from
            // the source cost through Price.
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
            copy.name = "JALTANIX Holographic Sight";
            copy.SetActive(false);
            RedDotSight sight = copy.GetComponent<RedDotSight>();
            WeaponPack.Write(sight, "_info", Info);
            WeaponPack.Write(sight, "_cost", Price(source.Cost));
            copy.AddComponent<JaltanixHolographicMarker>();
            Housing(sight);
            JaltanixWeapon jaltanix = __0.GetComponent<JaltanixWeapon>();
            // Only weapon ID 242 with a JaltanixWeapon visual gets the mount fitted to its custom
            // model.
            if (__0.ID == 242 && jaltanix && jaltanix.Visual)
                JaltanixAKOpticMount.Fit(__0, jaltanix.Visual, sight, JaltanixAKOpticMount.Aim(sight));
            sights.Add(sight);
        }
        /// <summary>
        /// Throws when the URP Lit shader cannot be found; the white base map makes the material's
        /// colour come only from _BaseColor.
        /// </summary>
        internal static Material Matte(string name, Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (!shader) throw new InvalidOperationException("Native URP Lit shader unavailable");
            Material result = new Material(shader) { name = name };
            result.SetTexture("_BaseMap", Texture2D.whiteTexture);
            result.SetColor("_BaseColor", color);
            result.SetFloat("_Smoothness", 0.2f);
            result.SetFloat("_Metallic", 0.15f);
            return result;
        }
        /// <summary>
        /// Requires the sight's native canvas and reticle image and throws if either is missing,
        /// before anything is changed.
        /// </summary>
        static void Housing(RedDotSight sight)
        {
            RectTransform canvas = WeaponPack.Read<RectTransform>(sight, "_redDotCanvas");
            Image image = WeaponPack.Read<Image>(sight, "_redDot");
            if (!canvas || !image) throw new InvalidOperationException("Native holographic window unavailable");
            // Every stock renderer and every UI graphic except the reticle image is hidden, so
            // only the built housing and the new reticle remain visible.
            foreach (Renderer stock in sight.GetComponentsInChildren<Renderer>(true)) stock.enabled = false;
            foreach (Graphic other in sight.GetComponentsInChildren<Graphic>(true))
                if (other != image) other.enabled = false;
            // Activates the canvas and each ancestor up to, but not including, the sight root,
            // which may have been hidden in the source.
            for (Transform parent = canvas; parent && parent != sight.transform; parent = parent.parent)
                parent.gameObject.SetActive(true);
            // Housing and trim are created together and tested through housing alone.
            if (!housing)
            {
                housing = Matte("JALTANIX holo charcoal housing", new Color(0.095f, 0.11f, 0.12f, 1f));
                trim = Matte("JALTANIX holo graphite edges", new Color(0.19f, 0.21f, 0.22f, 1f));
            }
            if (!glass)
            {
                glass = new Material(Shader.Find("Sprites/Default")) { name = "JALTANIX holo transparent window", color = new Color(0.36f, 0.62f, 0.68f, 0.075f) };
                glass.mainTexture = Texture2D.whiteTexture;
            }
            // The window is widened to at least 1.2 times its height, e.g. a 100 by 100 canvas
            // gives width 120.
            float height = canvas.rect.height, width = Mathf.Max(canvas.rect.width, height * 1.2f);
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Empty native optic window");
            // A negative z scale mirrors the housing's depth when the canvas faces away from the
            // sight's up axis.
            float outside = Vector3.Dot(canvas.forward, sight.transform.up) >= 0 ? 1 : -1;
            Transform body = new GameObject("Holographic protective housing").transform;
            body.SetParent(canvas, false);
            // The body sits at the canvas centre and is scaled to the window, so the offsets and
            // sizes below are fractions of window width, height and depth.
            body.localPosition = canvas.rect.center;
            body.localScale = new Vector3(width, height, width * outside);
            body.gameObject.AddComponent<JaltanixAttachmentPresentationMarker>();
            JaltanixAttachmentGeometry.Hood(body, housing, sight.gameObject.layer);

            if (!rubber) rubber = Matte("JALTANIX holo lens seal", new Color(0.025f, 0.03f, 0.028f, 1f));
            JaltanixAttachmentGeometry.Bezel(body, rubber, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Lower electronics housing", new Vector3(0f, -0.59f, 0.13f), new Vector3(1.31f, 0.30f, 0.85f), 0.075f, housing, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Battery compartment", new Vector3(0f, -0.56f, 0.66f), new Vector3(1.08f, 0.24f, 0.37f), 0.055f, housing, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Battery end cap", new Vector3(0f, -0.56f, 0.86f), new Vector3(1.08f, 0.235f, 0.045f), 0.025f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Battery locking latch", new Vector3(0f, -0.56f, 0.895f), new Vector3(0.32f, 0.095f, 0.035f), 0.015f, housing, sight.gameObject.layer);
            foreach (float x in new[] { -0.20f, 0.20f })
                JaltanixAttachmentGeometry.Box(body, x < 0 ? "Brightness minus" : "Brightness plus", new Vector3(x, -0.565f, -0.307f), new Vector3(0.17f, 0.090f, 0.028f), 0.025f, rubber, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Minus button marking", new Vector3(-0.20f, -0.565f, -0.325f), new Vector3(0.065f, 0.012f, 0.005f), 0.003f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Plus horizontal marking", new Vector3(0.20f, -0.565f, -0.325f), new Vector3(0.065f, 0.012f, 0.005f), 0.003f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Plus vertical marking", new Vector3(0.20f, -0.565f, -0.325f), new Vector3(0.012f, 0.060f, 0.005f), 0.003f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Rail clamp", new Vector3(0f, -0.79f, 0.20f), new Vector3(1.12f, 0.12f, 0.93f), 0.035f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Box(body, "Rail foot", new Vector3(0f, -0.865f, 0.20f), new Vector3(0.76f, 0.05f, 0.76f), 0.018f, housing, sight.gameObject.layer);
            foreach (float z in new[] { -0.08f, 0.45f })
                JaltanixAttachmentGeometry.Knob(body, new Vector3(0.68f, -0.58f, z), 0.064f, 0.055f, trim, sight.gameObject.layer);
            JaltanixAttachmentGeometry.Pane(body, glass, sight.gameObject.layer);
            body.gameObject.layer = sight.gameObject.layer;
            JaltanixVisualQuality.Holo(body, housing, trim, rubber, sight.gameObject.layer);
            // Runs after every piece exists so that pieces sharing a material can be merged.
            BatchHousing(body);
            // Clips the reticle and any other UI under the canvas to the window rectangle.
            if (!canvas.GetComponent<RectMask2D>()) canvas.gameObject.AddComponent<RectMask2D>();

            if (!reticleSprite) reticleSprite = Reticle();
            if (!reticleMaterial)
            {
                // The bundle is loaded once from the plugin assembly's folder; a missing bundle or
                // shader throws.
                if (!reticleAssets) reticleAssets = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "tortenex_dlc_jaltanix_holo.bundle"));
                Shader shader = reticleAssets ? reticleAssets.LoadAsset<Shader>("Assets/TORTENEX_DLC_JALTANIX/Weapons/JaltanixHoloReticle.shader") : null;
                if (!shader) throw new InvalidOperationException("Missing JALTANIX luminous reticle shader bundle");
                reticleMaterial = new Material(shader) { name = "JALTANIX saturated luminous holo reticle" };
                reticleMaterial.SetColor("_Color", new Color(1f, 0f, 0f, 1f));
                reticleMaterial.SetFloat("_Intensity", 2f);
                reticleMaterial.SetFloat("_AlphaGain", 4f);
            }
            image.material = reticleMaterial;
            image.sprite = reticleSprite;
            image.type = Image.Type.Simple;
            image.preserveAspect = true;
            image.color = Color.white;
            image.raycastTarget = false;
            image.rectTransform.anchorMax = image.rectTransform.anchorMin = new Vector2(.5f, .5f);
            image.rectTransform.pivot = new Vector2(.5f, .5f);
            // The reticle is sized to 26% of the smaller of canvas width and height, e.g. 100 by
            // 80 gives 20.8, and centred in the window.
            image.rectTransform.sizeDelta = Vector2.one * Mathf.Min(canvas.rect.width, height) * .26f;
            image.rectTransform.position = canvas.TransformPoint(canvas.rect.center);
            image.enabled = true;
            // The weapon's renderer list is copied, extended with the housing renderers still
            // enabled after batching, and written back.
            Weapon weaponRoot = sight.GetComponentInParent<Weapon>();
            if (weaponRoot)
            {
                var renderers = new List<Renderer>(WeaponPack.Read<List<Renderer>>(weaponRoot, "_renderers"));
                renderers.AddRange(body.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled));
                WeaponPack.Write(weaponRoot, "_renderers", renderers);
            }
        }

        /// <summary>
        /// Turns off shadows on every piece, then merges pieces that share a material into one mesh
        /// per material and disables the originals. Rail foot and the viewing window are kept as
        /// separate renderers.
        /// </summary>
        static void BatchHousing(Transform body)
        {
            MeshRenderer[] pieces = body.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer r in pieces) { r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; }
            foreach (var group in pieces.Where(p => p.name != "Rail foot" && p.name != "Transparent viewing window").GroupBy(p => p.sharedMaterial))
            {
                MeshRenderer[] members = group.ToArray();
                Mesh mesh = new Mesh { name = "JALTANIX batched holo " + group.Key.name };
                // Each piece is expressed in body space; the batch is parented to the body with an
                // identity local transform, so the merged mesh lands where the pieces were.
                mesh.CombineMeshes(members.Select(p => new CombineInstance { mesh = p.GetComponent<MeshFilter>().sharedMesh, transform = body.worldToLocalMatrix * p.transform.localToWorldMatrix }).ToArray(), true, true);
                var batch = new GameObject("Holo housing batch " + group.Key.name) { layer = members[0].gameObject.layer };
                batch.transform.SetParent(body, false);
                batch.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = batch.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = group.Key;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                foreach (MeshRenderer p in members) p.enabled = false;
            }
        }

        /// <summary>
        /// Draws the reticle from signed distances: a ring of radius 0.310 with half-thickness
        /// 0.0085, a centre dot of radius 0.014, and four bars from 0.30 to 0.370 along the axes
        /// with half-width 0.004, all in texture fractions.
        /// </summary>
        static Sprite Reticle()
        {
            Texture2D tex = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "JALTANIX holographic circle dot", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[512 * 512];
            for (int yy = 0; yy < 512; yy++)
            {
                for (int xx = 0; xx < 512; xx++)
                {
                    // Pixel centres are mapped to -0.5..0.5, so the texture centre is the origin.
                    float u = (xx + .5f) / 512 - .5f, v = (yy + .5f) / 512 - .5f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    float ring = Mathf.Min(Mathf.Abs(radius - .310f) - .0085f, radius - .014f);
                    float bar = Mathf.Min(Mathf.Max(Mathf.Abs(u) - .004f, Mathf.Max(.30f - Mathf.Abs(v), Mathf.Abs(v) - .370f)),
                        Mathf.Max(Mathf.Abs(v) - .004f, Mathf.Max(.30f - Mathf.Abs(u), Mathf.Abs(u) - .370f)));
                    // Distance is converted to pixels. Coverage fades over about one pixel and
                    // alpha over about two, e.g. a pixel on the edge has distance 0, grey 128 and
                    // alpha 255, while one fully inside the shape has grey 255.
                    float distance = Mathf.Min(ring, bar) * 512f;
                    float coverage = Mathf.Clamp01(.5f - distance);
                    float glow = Mathf.Clamp01(1.5f - distance);
                    byte c = (byte)Mathf.RoundToInt(coverage * 255f);
                    px[yy * 512 + xx] = new Color32(c, c, c, (byte)Mathf.RoundToInt(glow * 255f));
                }
            }
            // Apply also makes the texture non-readable, freeing its CPU copy.
            tex.SetPixels32(px); tex.Apply(false, true);
            // At 512 pixels per unit the sprite is one unit wide, with a centred pivot and a
            // full-rectangle mesh.
            return Sprite.Create(tex, new Rect(0, 0, 512, 512), new Vector2(.5f, .5f), 512, 0, SpriteMeshType.FullRect);
        }
        /// <summary>
        /// Returns false for marked sights so Harmony skips the native SetRedDotPos; other sights
        /// run it normally.
        /// </summary>
        internal static bool Project(RedDotSight __instance) => !__instance.GetComponent<JaltanixHolographicMarker>();
    }
}
