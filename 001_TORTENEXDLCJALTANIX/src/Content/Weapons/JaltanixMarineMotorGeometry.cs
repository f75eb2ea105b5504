/*
 * Builds a procedural outboard motor model for one of four tiers out of generated box, cylinder
 * and ring meshes, and provides a component that lets a weapon fire once per physical click.
 * Create sets the static root and the seven-entry material array, and every part helper (Block,
 * Pipe, Hose, Torus, Bolt) depends on both through MeshObject, which parents each part under root
 * and records its mesh in owned. After the housing and engine parts exist, Batch merges them into
 * one mesh per material and destroys the separate parts, and the propeller is built afterwards so
 * it stays a separate rotatable group. JaltanixSemiAuto binds to the left-click input action,
 * calls the weapon's Shoot by reflection with a permit flag raised, and exposes that flag through
 * ConsumePermit.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
public static class JaltanixMarineMotorGeometry {
    /// <summary>
    /// Meshes made since the last clear: Batch destroys these, and Create empties the list at the
    /// end without destroying, so the propeller meshes made after Batch survive.
    /// </summary>
    private static readonly List<Mesh> owned = [];
    /// <summary>
    /// Both fields are overwritten by every Create call and read by MeshObject and Batch, so the
    /// part helpers only work while a Create call is running.
    /// </summary>
    private static GameObject root;
    private static Material[] materials;
    public static GameObject Create(int tier, Shader shader) { return Create(tier, shader, null); }
    /// <summary>
    /// A null or destroyed material fails Unity's bool conversion and throws; otherwise each of the
    /// seven materials is copied from it, keeping its shader.
    /// </summary>
    public static GameObject Create(int tier, Material material) { return material ? Create(tier, material.shader, material) : throw new ArgumentNullException(nameof(material)); }
    private static GameObject Create(int tier, Shader shader, Material source) {
        // tier indexes this four-name array, so only 0 to 3 are accepted; any other value throws
        // here before anything else is built.
        root = new(new[] { "Rustjaw V8", "Frostbite Turbo", "Leviathan Drive", "Tempest Heart" }[tier]);
        var tint = tier switch { 0 => new Color(.48f, .14f, .055f), 1 => new Color(.12f, .47f, .61f), 2 => new Color(.025f, .24f, .22f), _ => new Color(.28f, .18f, .43f) };
        // Material index is the mat argument used by every part: 0 cast iron, 1 machined steel, 2
        // tier-tinted enamel, 3 copper, 4 rubber, 5 fasteners, 6 glass; each colour is written to
        // whichever of _Tint, _BaseColor or _Color the shader has, rubber and glass get zero
        // metallic, and smoothness is .20 for rubber, .34 for enamel and .48 otherwise.
        materials = new[] { new Color(.075f, .085f, .095f), new Color(.34f, .37f, .39f), tint, new Color(.55f, .30f, .12f), new Color(.015f, .020f, .025f), new Color(.64f, .67f, .64f), tier == 3 ? new Color(.43f, .66f, .95f) : new Color(.42f, .68f, .63f) }.Select((c, i) => { var m = source ? new Material(source) : new Material(shader); m.name = root.name + " / " + new[] { "cast iron", "machined steel", "enamel", "copper", "rubber", "fasteners", "instrument glass" }[i]; if (m.HasProperty("_Tint")) { m.SetColor("_Tint", c); } if (m.HasProperty("_BaseColor")) { m.SetColor("_BaseColor", c); } if (m.HasProperty("_Color")) { m.SetColor("_Color", c); } if (m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", i is 4 or 6 ? 0 : .72f); } if (m.HasProperty("_Smoothness")) { m.SetFloat("_Smoothness", i == 4 ? .20f : i == 2 ? .34f : .48f); } return m; }).ToArray();
        // Mirrored transom clamp at x = -0.22 and x = 0.22, each with a jaw, pad, screw along z
        // and a crosswise handle.
        foreach (var side in new float[] { -.22f, .22f }) { Block("Transom jaw", new(side, -.1f, .2f), new(.065f, .38f, .14f), 1); Block("Clamp pad", new(side, -.04f, .29f), new(.095f, .12f, .035f), 4); Pipe("Clamp screw", new(side, -.06f, .11f), new(side, -.06f, .34f), .022f, 5, null, 16); Pipe("Clamp handle", new(side - .06f, -.06f, .34f), new(side + .06f, -.06f, .34f), .013f, 1, null, 16); }
        // Block returns its GameObject, so the skeg is tilted 12 degrees about x after it is
        // placed.
        Pipe("Tilt hinge", new(-.29f, -.14f, .08f), new(.29f, -.14f, .08f), .052f, 1, null, 16); Block("Drive leg", new(0, -.49f, -.035f), new(.15f, .69f, .18f), 0); Block("Anti ventilation plate", new(0, -.69f, -.06f), new(.43f, .035f, .39f), 1); Pipe("Gearcase", new(0, -.83f, -.29f), new(0, -.83f, .15f), .09f, 1, null, 16); Block("Skeg", new(0, -.98f, -.02f), new(.035f, .26f, .19f), 0).transform.localRotation = Quaternion.Euler(12, 0, 0);
        Block("Engine bed", new(0, .02f, 0), new(.58f, .12f, .47f), 1);
        // Only the engine block differs by tier; tier 3 reaches Tempest through the else branch.
        if (tier == 0) { V8(); } else if (tier == 1) { Turbo(); } else if (tier == 2) { Leviathan(); } else { Tempest(); }
        Hose("Fuel line", [new(.24f, .02f, .08f), new(.30f, .18f, .16f), new(.31f, .32f, .15f)], .016f, 4);
        foreach (var x in new float[] { -.24f, .24f }) { foreach (var z in new float[] { -.18f, .18f }) { Bolt(new(x, .085f, z)); } }
        // Merging happens before the propeller exists, so the hub and blades are not folded into
        // the static per-material meshes.
        Batch(root.transform);
        var pivot = new GameObject("Propeller"); pivot.transform.SetParent(root.transform, false); pivot.transform.localPosition = new(0, -.83f, -.32f);
        Pipe("Propeller hub", new(0, -.83f, -.37f), new(0, -.83f, -.27f), .052f, 5, pivot.transform, 16);
        // Blades sit .115 from the hub axis at 0, 120 and 240 degrees; for i = 1, sin 120° ≈ .866
        // gives x ≈ .0996 and cos 120° = -.5 gives y ≈ -.8875, and z roll is 24, -96 and -216
        // degrees.
        for (var i = 0; i < 3; i++) { var a = i * 120 * Mathf.Deg2Rad; Block("Swept propeller blade", new(Mathf.Sin(a) * .115f, -.83f + Mathf.Cos(a) * .115f, -.32f), new(.10f, .20f, .026f), 5, pivot.transform).transform.rotation = Quaternion.Euler(0, 23, -i * 120 + 24); }
        // Part positions above were given in root space but are local to the pivot; subtracting
        // the pivot offset (0, -.83, -.32) brings them back around the hub so the pivot can spin
        // the propeller in place.
        foreach (Transform part in pivot.transform) { part.localPosition -= pivot.transform.localPosition; }
        owned.Clear(); return root;
    }
    private static void V8() { Block("Crankcase", new(0, .24f, -.02f), new(.36f, .29f, .43f), 0); foreach (var side in new[] { -1, 1 }) { var cover = Block("V8 rocker cover", new(side * .18f, .39f, -.03f), new(.16f, .15f, .48f), 2); cover.transform.localRotation = Quaternion.Euler(0, 0, -side * 24); for (var c = 0; c < 4; c++) { var z = -.2f + c * .115f; Pipe("Exhaust header", new(side * .20f, .29f, z), new(side * .31f, .15f, z + .04f), .027f, 3, null, 16); Pipe("Spark plug lead", new(side * .12f, .47f, z), new(side * .055f, .30f, z), .008f, 4, null, 16); Bolt(new(side * .18f, .48f, z)); } Pipe("Water cooled exhaust", new(side * .30f, .13f, -.23f), new(side * .30f, .13f, .24f), .045f, 0, null, 16); }
        Block("Intake plenum", new(0, .48f, -.01f), new(.13f, .13f, .30f), 1); Pipe("Air intake", new(0, .55f, -.03f), new(0, .64f, -.03f), .09f, 0, null, 16); Block("Timing belt guard", new(0, .23f, -.28f), new(.27f, .30f, .055f), 2); for (var i = 0; i < 5; i++) { Block("Guard cooling slot", new(0, .12f + i * .045f, -.313f), new(.17f, .016f, .012f), 4); } }
    private static void Turbo() { Block("Inline block", new(0, .25f, 0), new(.31f, .33f, .42f), 0); Block("Ceramic cold cowl", new(0, .47f, 0), new(.44f, .17f, .49f), 2); for (var i = 0; i < 8; i++) { Block("Intercooler fin", new(0, .13f + i * .033f, -.27f), new(.37f, .012f, .055f), 1); } Torus("Turbo compressor", new(-.24f, .33f, 0), .105f, .034f, 1, Quaternion.Euler(0, 90, 0)); Pipe("Compressor intake", new(-.34f, .33f, 0), new(-.24f, .33f, 0), .055f, 0, null, 16); Hose("Charge pipe", [new(-.24f, .43f, 0), new(-.24f, .57f, .10f), new(0, .57f, .10f)], .037f, 1); foreach (var y in new float[] { -.14f, .14f }) { for (var c = 0; c < 4; c++) { Bolt(new(y, .56f, -.17f + c * .11f)); } } Block("Heat shield", new(.23f, .26f, .03f), new(.045f, .25f, .35f), 5); for (var i = 0; i < 5; i++) { Block("Shield perforation", new(.255f, .18f + i * .04f, .03f), new(.009f, .014f, .24f), 4); } }
    private static void Leviathan() { Block("Marine reduction housing", new(0, .24f, 0), new(.49f, .35f, .49f), 2); foreach (var side in new[] { -1, 1 }) { Pipe("Pressure cylinder", new(side * .29f, .16f, -.19f), new(side * .29f, .16f, .22f), .074f, 1, null, 16); foreach (var z in new float[] { -.15f, .17f }) { Torus("Cylinder collar", new(side * .29f, .16f, z), .078f, .013f, 5, Quaternion.identity); } Hose("Braided cooling hose", [new(side * .29f, .22f, -.10f), new(side * .30f, .53f, -.10f), new(side * .15f, .58f, -.05f)], .023f, 4); } Block("Sealed upper manifold", new(0, .48f, 0), new(.39f, .17f, .40f), 0); for (var i = 0; i < 6; i++) { Block("Cast cooling rib", new(0, .17f + i * .045f, -.28f), new(.42f, .017f, .055f), 1); } Pipe("Gauge bezel", new(0, .46f, -.23f), new(0, .46f, -.27f), .065f, 5, null, 16); Pipe("Gauge glass", new(0, .46f, -.273f), new(0, .46f, -.279f), .052f, 6, null, 16); for (var i = 0; i < 4; i++) { Bolt(new((i % 2 == 0 ? -1 : 1) * .18f, .58f, (i < 2 ? -1 : 1) * .17f)); } }
    private static void Tempest() { Block("Storm shield casting", new(0, .28f, 0), new(.49f, .40f, .47f), 0); foreach (var side in new[] { -1, 1 }) { Pipe("Induction core", new(side * .24f, .23f, -.20f), new(side * .24f, .23f, .20f), .085f, 1, null, 16); for (var i = 0; i < 12; i++) { Torus("Copper induction winding", new(side * .24f, .23f, -.18f + i * .032f), .09f, .009f, 3, Quaternion.identity); } Block("Insulated coil shield", new(side * .34f, .25f, 0), new(.045f, .28f, .47f), 2); for (var i = 0; i < 4; i++) { Pipe("Shield fastener", new(side * .34f, .14f + i * .075f, -.18f), new(side * .36f, .14f + i * .075f, -.18f), .012f, 5, null, 16); } } Block("Armored crown", new(0, .54f, 0), new(.40f, .12f, .44f), 2); Pipe("Ceramic terminal", new(0, .60f, 0), new(0, .75f, 0), .045f, 5, null, 16); for (var i = 0; i < 4; i++) { Torus("Terminal insulator", new(0, .61f + i * .030f, 0), .055f, .012f, 6, Quaternion.Euler(90, 0, 0)); } for (var i = 0; i < 5; i++) { Block("Front intake louvre", new(0, .19f + i * .058f, -.26f), new(.31f, .026f, .04f), 1); } }
    /// <summary>
    /// Six sides make the short cylinder a hex prism standing on point p.
    /// </summary>
    private static void Bolt(Vector3 p) { Pipe("Hex captive bolt", p, p + Vector3.up * .018f, .015f, 5, null, 6); }
    private static GameObject Block(string name, Vector3 p, Vector3 size, int mat, Transform parent = null) {
        // Bevel width is 16% of the smallest dimension, for example a .065 × .38 × .14 jaw gives b
        // = .0104.
        var b = Mathf.Min(size.x, size.y, size.z) * .16f; var vs = new List<Vector3>(); var ts = new List<int>();
        // Four octagon rings along z with chamfered corners: the two end rings are shrunk by half
        // the bevel in x and y, so the box edges come out bevelled; 32 vertices in total.
        for (var level = 0; level < 4; level++) { var z = level == 0 ? -size.z / 2 : level == 1 ? -size.z / 2 + b : level == 2 ? size.z / 2 - b : size.z / 2; var hx = size.x / 2 - (level is 0 or 3 ? b * .5f : 0); var hy = size.y / 2 - (level is 0 or 3 ? b * .5f : 0); foreach (var p2 in new[] { new Vector2(-hx + b, -hy), new(hx - b, -hy), new(hx, -hy + b), new(hx, hy - b), new(hx - b, hy), new(-hx + b, hy), new(-hx, hy - b), new(-hx, -hy + b) }) { vs.Add(new(p2.x, p2.y, z)); } }
        // Three bands of eight quads form the sides (48 triangles), then each end is a
        // six-triangle fan from vertex 0 and vertex 24, wound in opposite directions so both caps
        // face outward.
        for (var r = 0; r < 3; r++) { for (var c = 0; c < 8; c++) { var a = r * 8 + c; var d = r * 8 + (c + 1) % 8; ts.AddRange(new[] { a, d, a + 8, d, d + 8, a + 8 }); } } for (var c = 1; c < 7; c++) { ts.AddRange(new[] { 0, c + 1, c, 24, 24 + c, 24 + c + 1 }); }
        return MeshObject(name, vs, ts, p, Quaternion.identity, mat, parent);
    }
    /// <summary>
    /// Two rings of the given sides are centred on the origin along local z, the mesh is placed at
    /// the midpoint of a and b, and LookRotation turns local z onto the a-to-b direction; end caps
    /// are fans from the first vertex of each ring.
    /// </summary>
    private static void Pipe(string name, Vector3 a, Vector3 b, float radius, int mat, Transform parent = null, int sides = 16) { var vs = new List<Vector3>(); var ts = new List<int>(); float length = Vector3.Distance(a, b); for (int r = 0; r < 2; r++) { for (int c = 0; c < sides; c++) { float s = c * Mathf.PI * 2 / sides; vs.Add(new(Mathf.Cos(s) * radius, Mathf.Sin(s) * radius, (r - .5f) * length)); } } for (int c = 0; c < sides; c++) { int d = (c + 1) % sides; ts.AddRange(new[] { c, d, c + sides, d, d + sides, c + sides }); } for (int c = 1; c < sides - 1; c++) { ts.AddRange(new[] { 0, c + 1, c, sides, sides + c, sides + c + 1 }); } MeshObject(name, vs, ts, (a + b) / 2, Quaternion.LookRotation((b - a).normalized), mat, parent); }
    /// <summary>
    /// One straight pipe per pair of neighbouring points, so n points give n - 1 segments and fewer
    /// than two give none.
    /// </summary>
    private static void Hose(string name, Vector3[] p, float radius, int material) { for (int i = 1; i < p.Length; i++) { Pipe(name, p[i - 1], p[i], radius, material, null, 16); } }
    /// <summary>
    /// A 24 × 8 grid of ring and tube angles whose indices wrap with modulo, giving 384 triangles;
    /// the ring lies in the local xy plane, so a rotation is needed to face it another way, and the
    /// part is always parented to root.
    /// </summary>
    private static void Torus(string name, Vector3 p, float radius, float tube, int mat, Quaternion rotation) { var vs = new List<Vector3>(); var ts = new List<int>(); for (int a = 0; a < 24; a++) { for (int b = 0; b < 8; b++) { float u = a * Mathf.PI * 2 / 24, v = b * Mathf.PI * 2 / 8; vs.Add(new(Mathf.Cos(u) * (radius + Mathf.Cos(v) * tube), Mathf.Sin(u) * (radius + Mathf.Cos(v) * tube), Mathf.Sin(v) * tube)); } } for (int a = 0; a < 24; a++) { for (int b = 0; b < 8; b++) { int v = a * 8 + b, w = (a + 1) % 24 * 8 + b, x = a * 8 + (b + 1) % 8, y = (a + 1) % 24 * 8 + (b + 1) % 8; ts.AddRange(new[] { v, w, x, x, w, y }); } } MeshObject(name, vs, ts, p, rotation, mat, null); }
    private static GameObject MeshObject(string name, List<Vector3> vertices, List<int> triangles, Vector3 position, Quaternion rotation, int material, Transform parent) {
        // UVs are a planar projection (x + z, y + z) × 2 and all vertex colours are white; the
        // mesh goes into owned so Batch can destroy it.
        var mesh = new Mesh { name = name }; mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.SetUVs(0, vertices.Select(v => new Vector2(v.x + v.z, v.y + v.z) * 2f).ToList()); mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); owned.Add(mesh);
        // Without a parent the part goes under root.
        var o = new GameObject(name); o.transform.SetParent(parent ? parent : root.transform, false); o.transform.localPosition = position; o.transform.localRotation = rotation; o.AddComponent<MeshFilter>().sharedMesh = mesh; o.AddComponent<MeshRenderer>().sharedMaterial = materials[material]; return o;
    }
    private static void Batch(Transform holder) {
        // All part filters under the holder, collected once so they can be both merged and
        // destroyed.
        var filters = holder.GetComponentsInChildren<MeshFilter>();
        foreach (var material in materials) {
            // Parts are grouped by reference to the shared material instance assigned in
            // MeshObject.
            var same = filters.Where(f => f.GetComponent<Renderer>().sharedMaterial == material).ToArray();
            if (same.Length == 0) { continue; }
            // 32-bit indices let a merged mesh exceed 65535 vertices.
            var mesh = new Mesh { name = holder.name + " " + material.name, indexFormat = IndexFormat.UInt32 };
            // Each part's transform is expressed in holder space so the merged mesh sits correctly
            // as a child of holder with identity transform; all inputs fold into a single submesh.
            mesh.CombineMeshes(same.Select(f => new CombineInstance { mesh = f.sharedMesh, transform = holder.worldToLocalMatrix * f.transform.localToWorldMatrix }).ToArray(), true, true);
            var o = new GameObject(material.name); o.transform.SetParent(holder, false); o.AddComponent<MeshFilter>().sharedMesh = mesh; o.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        // The original part objects and their meshes are destroyed at once, leaving only the
        // merged per-material children.
        foreach (var f in filters) { UnityEngine.Object.DestroyImmediate(f.gameObject); } foreach (var m in owned) { UnityEngine.Object.DestroyImmediate(m); } owned.Clear();
    }
}
public sealed class JaltanixSemiAuto : MonoBehaviour {
    private Weapon _weapon;
    private UnityEngine.InputSystem.InputAction _action;
    /// <summary>
    /// True only after the button has been seen released, so holding the click cannot fire again.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Raised only for the duration of the reflected Shoot call.
    /// </summary>
    private bool _permit;
    public void Equip() {
        Detach(); _weapon = GetComponent<Weapon>();
        // Non-local holders or a missing input source leave _action null, so a later Press retries
        // Equip.
        if (!_weapon.Holder || !_weapon.Holder.Owner.IsLocalClient || GameInfo.Input == null) { return; }
        // If the click is already held while equipping, the weapon stays disarmed until release.
        _action = GameInfo.Input.actions["PlayerLeftClick"]; _armed = !PhysicalHeld();
        // Detach at the start removes any earlier Release subscription, so repeated Equip calls do
        // not stack handlers.
        _action.canceled += Release; ClearVanillaRequest();
    }
    private bool PhysicalHeld() {
        // With no bound action the button counts as held, which blocks firing and arming.
        if (_action == null) { return true; }
        foreach (var control in _action.controls) { if (control is UnityEngine.InputSystem.Controls.ButtonControl button && button.isPressed) { return true; } }
        return false;
    }
    private void Release(UnityEngine.InputSystem.InputAction.CallbackContext context) { _armed = !PhysicalHeld(); ClearVanillaRequest(); }
    public void Press(UnityEngine.InputSystem.InputAction.CallbackContext context) {
        // The first press without a bound action only binds and does not shoot.
        if (_action == null) { Equip(); return; }
        // Fires only on the performed phase of the bound action, while armed and with a button
        // control physically pressed.
        if (!context.performed || context.action != _action || !_armed || !PhysicalHeld()) { return; }
        _armed = false; ClearVanillaRequest(); _permit = true;
        // AccessTools.Method finds the method by name even if it is not public; finally lowers the
        // permit even when Shoot throws.
        try { AccessTools.Method(typeof(Weapon), "Shoot").Invoke(_weapon, null); }
        finally { _permit = false; }
    }
    /// <summary>
    /// Read-and-clear, so only one check during a Shoot call sees true.
    /// </summary>
    public bool ConsumePermit() { var permitted = _permit; _permit = false; return permitted; }
    private void ClearVanillaRequest() { if (_weapon == null) { return; } WeaponPack.Write(_weapon, "_holdingFireInput", false); WeaponPack.Write(_weapon, "_queuedShoot", false); }
    public void Detach() { if (_action != null) { _action.canceled -= Release; } _action = null; _armed = false; _permit = false; ClearVanillaRequest(); }
    private void OnDisable() { Detach(); }
    private void OnEnable() { Equip(); }
    /// <summary>
    /// Losing focus disarms; regaining it arms only if no button is held.
    /// </summary>
    private void OnApplicationFocus(bool focused) { _armed = focused && !PhysicalHeld(); _permit = false; }
}
