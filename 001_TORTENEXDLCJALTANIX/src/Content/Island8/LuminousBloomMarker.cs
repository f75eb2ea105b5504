/*
 * Marks the quest coral where a bloom sample is collected. It draws a gold ring, a floating
 * diamond, a pointer and a localized label at the pack's BloomSample position, and tints the
 * nearest BloomColony's renderers with a pulsing gold. Start builds all of this from one copy of
 * the coral's material. LateUpdate rereads progress ten times a second to set visibility, tint and
 * label text. Every frame it also turns the diamond and label to face the main camera and bobs the
 * diamond. Once the lowest bit of progress.Investigations is set, the sample counts as taken and
 * the marker hides.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using HarmonyLib;
using FishNet;
using FishNet.Object;
using FishNet.Transporting;
using FishNet.Managing;
using FishNet.Connection;
using FishNet.Serializing;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Progression;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island8 {
internal sealed class LuminousBloomMarker : MonoBehaviour {
    private static readonly Color Gold = new Color(1f, .72f, .12f);
    /// <summary>
    /// Searches every BloomColony under the island, inactive ones included, and picks the one
    /// nearest BloomSample by squared distance. The result is null if none exists.
    /// </summary>
    internal static Transform FindColony(LuminousPack pack) {
        Vector3 at = pack.Position("BloomSample");
        return pack.Island.GetComponentsInChildren<Transform>(true).Where(t => t.name == "BloomColony").OrderBy(t => (t.position - at).sqrMagnitude).FirstOrDefault();
    }
    private LuminousPack pack;
    private GameObject root;
    private Transform diamond;
    private TextMeshPro label;
    private Renderer[] coral;
    private Material material;
    private MaterialPropertyBlock block;
    private float refresh;
    private Vector3 anchor;
    /// <summary>
    /// The taken state the label text was last built for. The binding's lambda reads it, so it must
    /// change before Refresh is called.
    /// </summary>
    private bool takenLabel;
    private JaltanixLocalizedLabel binding;
    private void Start() {
        pack = LuminousPack.Instance; anchor = pack.Position("BloomSample");
        Transform colony = FindColony(pack);
        // With no colony, coral is empty and Start returns before creating root, so LateUpdate
        // does nothing.
        coral = colony ? colony.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        block = new MaterialPropertyBlock();
        Renderer first = coral.FirstOrDefault();
        if (!first) return;
        // Every line renderer shares this one copied material, which OnDestroy frees.
        material = new Material(first.sharedMaterial); material.name = "Bloom sample quest gold"; material.SetColor("_Tint", Gold);
        material.SetFloat("_Emission", 1.2f); material.SetFloat("_TextureStrength", 0f);
        root = new GameObject("Bloom sample marker"); root.transform.SetParent(transform, false); root.transform.position = anchor;
        LineRenderer ring = Line("Sample coral ring", root.transform, true); ring.positionCount = 49;
        // 49 points make 48 segments. The last point repeats angle 2π, closing the circle of
        // radius 2.3.
        for (int i = 0; i < 49; i++) { float a = i * Mathf.PI * 2f / 48f; ring.SetPosition(i, new Vector3(Mathf.Cos(a) * 2.3f, .18f, Mathf.Sin(a) * 2.3f)); }
        diamond = new GameObject("Quest diamond").transform; diamond.SetParent(root.transform, false); diamond.localPosition = Vector3.up * 5.1f;
        LineRenderer pane = Line("Quest diamond outline", diamond, true); pane.positionCount = 4;
        pane.SetPositions(new[] { new Vector3(0, .85f, 0), new Vector3(.5f, 0, 0), new Vector3(0, -.85f, 0), new Vector3(-.5f, 0, 0) });
        LineRenderer pointer = Line("Sample pointer", root.transform, false); pointer.positionCount = 3;
        pointer.SetPositions(new[] { new Vector3(-.35f, 3.4f, 0), new Vector3(0, 2.95f, 0), new Vector3(.35f, 3.4f, 0) });
        GameObject text = new GameObject("Sample label"); text.transform.SetParent(root.transform, false); text.transform.localPosition = Vector3.up * 6.5f;
        label = text.AddComponent<TextMeshPro>(); label.fontSize = 3.1f; label.alignment = TextAlignmentOptions.Center;
        label.color = Gold; label.outlineWidth = .2f; label.outlineColor = new Color32(15, 20, 30, 255); label.rectTransform.sizeDelta = new Vector2(18f, 3f); label.raycastTarget = false;
        // The lambda is re-evaluated on Refresh, so the text follows takenLabel and the current
        // language.
        binding = JaltanixLocalizedLabel.Bind(label, () => takenLabel ? LuminousWorkbench.Text("ПРОБА ЦВЕТЕНИЯ ВЗЯТА", "BLOOM SAMPLE COLLECTED")
            : LuminousWorkbench.Text("КВЕСТОВЫЙ КОРАЛЛ\nВзять пробу цветения", "QUEST CORAL\nCollect a bloom sample"));
    }
    private LineRenderer Line(string name, Transform parent, bool loop) {
        GameObject child = new GameObject(name); child.transform.SetParent(parent, false);
        LineRenderer line = child.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.useWorldSpace = false; line.loop = loop;
        line.widthMultiplier = .11f; line.generateLightingData = true; line.startColor = line.endColor = Color.white; return line;
    }
    private void LateUpdate() {
        if (!root) return;
        Player p = Player.LocalPlayer; float distance = p ? Vector3.Distance(p.Transform.position, anchor) : float.MaxValue;
        // Progress checks and visibility changes run at most every 0.1 s of unscaled time.
        if (Time.unscaledTime >= refresh) {
            refresh = Time.unscaledTime + .1f;
            LuminousProgress progress = LuminousWorkbench.Progress();
            bool marked = LuminousMiniRules.SampleMarker(progress);
            bool taken = progress != null && (progress.Investigations & 1) != 0;
            // Root is shown only while the scene is current, the marker rule allows it, the sample
            // is not taken and the local player is within 110 units.
            root.SetActive(pack.CurrentScene && marked && !taken && distance < 110f);
            // Emission pulses between 1.0 and 1.4. The block applies only while marked and not
            // taken; passing null restores the shared material.
            block.SetColor("_Tint", Gold); block.SetFloat("_Emission", marked ? 1.2f + Mathf.Sin(Time.time * 3f) * .2f : .45f);
            foreach (Renderer item in coral) if (item) item.SetPropertyBlock(marked && !taken ? block : null);
            if (takenLabel != taken) { takenLabel = taken; binding.Refresh(); }
            // Within the visible root, the label shows inside 85 units when marked and 35
            // otherwise.
            label.gameObject.SetActive(distance < (marked ? 85 : 35));
            diamond.gameObject.SetActive(!taken);
        }
        // This runs every frame, outside the throttle, so facing the camera and the ±0.15 bob stay
        // smooth.
        Camera c = Camera.main; if (c) { diamond.rotation = c.transform.rotation; label.transform.rotation = c.transform.rotation; }
        diamond.localPosition = Vector3.up * (5.1f + Mathf.Sin(Time.time * 2f) * .15f);
    }
    private void OnDestroy() { if (material) Destroy(material); }
}
}
