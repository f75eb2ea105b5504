/*
 * Restyles NPCs with ID 203 to 205 on Start. It puts a coat material on the outfit renderer, hangs
 * two trim-coloured cubes under the "Body" transform, and binds each text label to a localized
 * name chosen by ID. Both materials are created per instance and released in OnDestroy.
 */
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Core;
using TMPro;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

/// <summary>Native-rig outfit and accessories for Island 7 NPC instances.</summary>
internal sealed class FrostboundNpcPresentation : MonoBehaviour
{
    private Material coat, trim;
    private TMP_Text[] labels;
    private NPC npc;
    private void Start()
    {
        npc = GetComponent<NPC>();
        if (!npc || npc.ID < 203 || npc.ID > 205) return;
        transform.rotation = Quaternion.Euler(0, 180, 0);
        // If the shader is missing, the method stops here, so labels are not bound either.
        var shader = Shader.Find("JALTANIX/FrostboundLit"); if (!shader) return;
        coat = new Material(shader); trim = new Material(shader);
        coat.SetColor("_Tint", npc.ID == 203 ? new Color(.12f,.36f,.46f) : npc.ID == 204 ? new Color(.42f,.22f,.12f) : new Color(.83f,.88f,.86f));
        trim.SetColor("_Tint", npc.ID == 203 ? new Color(.9f,.56f,.16f) : npc.ID == 204 ? new Color(.73f,.65f,.48f) : new Color(.16f,.56f,.64f));
        var outfit = FaunaPack.Read<SkinnedMeshRenderer>(npc, "_outfit");
        if (outfit) {
            // Every material slot gets the coat, so the slot count stays the same.
            outfit.sharedMaterials = outfit.sharedMaterials.Select(_ => coat).ToArray();
            var spine = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Body");
            if (spine) {
                // Collar width is 55% of the outfit bounds width but never under .4: a width of
                // 1.0 gives .55, and a width of .6 gives .4.
                var b = outfit.bounds; var c = b.center; var width = Mathf.Max(.4f,b.size.x*.55f);
                Accessory(spine, c+Vector3.up*b.size.y*.32f, new Vector3(width,.14f,.38f), "Polar collar");
                Accessory(spine, c+transform.forward*.24f+Vector3.up*.13f, new Vector3(.2f,.27f,.08f), npc.ID == 205 ? "Research badge" : "Polar scarf");
            }
        }
        labels = GetComponentsInChildren<TMP_Text>(true);
        foreach (var label in labels) JaltanixLocalizedLabel.Bind(label, () => npc.ID == 203
            ? JaltanixLocalization.Resolve("npc.eira","Эйра","Eira")
            : npc.ID == 204
            ? JaltanixLocalization.Resolve("npc.holt","Холт","Holt")
            : JaltanixLocalization.Resolve("npc.lynn","Доктор Линн","Dr. Lynn"));
    }
    private void Accessory(Transform bone, Vector3 world, Vector3 size, string label)
    {
        var item = GameObject.CreatePrimitive(PrimitiveType.Cube); item.name = label;
        // Destroy only runs at frame end, so the collider is disabled first to keep it inert until
        // then.
        var collider = item.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
        item.transform.position = world; item.transform.rotation = transform.rotation;
        // Parenting keeps the world pose just set, so the cube follows the bone from there.
        item.transform.localScale = size; item.transform.SetParent(bone, true);
        item.GetComponent<Renderer>().sharedMaterial = trim;
    }
    /// <summary>
    /// Materials made with new are not freed with the object, so each instance destroys its own.
    /// </summary>
    private void OnDestroy() { if (coat) Destroy(coat); if (trim) Destroy(trim); }
}
