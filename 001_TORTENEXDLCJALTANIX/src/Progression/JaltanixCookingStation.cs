/*
 * Turns a native grill object into a metal brazier standing on an island. Assemble first finds a
 * level, clear spot through SupportedPoint. It then hides the native meshes and extra colliders,
 * reshapes the native cooking trigger, builds the brazier from pieces and adds a prompt object.
 * Install patches every GrillBox.OnTriggerStay with CanCook, which acts only on grills under a
 * JaltanixCookingStation, the component Assemble adds last. Cooking itself stays with the native
 * trigger, and JaltanixCookingPrompt only shows hover text and a chat hint.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression;

// Cooking appliance built around the native GrillBox trigger. The native renderers are hidden
// and a metal brazier is built in their place; some items are kept from cooking on it.
internal sealed class JaltanixCookingStation : MonoBehaviour
{
    /// <summary>
    /// Call this before stations are used. The prefix runs for every GrillBox, which is why CanCook
    /// first checks for a station parent.
    /// </summary>
    internal static void Install(Harmony patch)
    {
        patch.Patch(AccessTools.Method(typeof(GrillBox), "OnTriggerStay"),
            new HarmonyMethod(typeof(JaltanixCookingStation), nameof(CanCook)));
    }

    /// <summary>
    /// Harmony prefix: returning false skips the native cooking tick for this collider; returning
    /// true lets it run. Grills without a JaltanixCookingStation parent are never affected.
    /// </summary>
    static bool CanCook(GrillBox __instance, Collider other)
    {
        // GetComponentInParent also checks the grill's own object.
        if (!__instance.GetComponentInParent<JaltanixCookingStation>()) return true;
        var item = ItemManager.Get(other);
        // Colliders that ItemManager.Get does not resolve to an item fall through to the native
        // tick.
        if (!item) return true;
        // The blocked IDs are 209 to 219 except 211, 228 to 231, and 233, 235, 236 and 237. For
        // these the native cooking tick is skipped on this station.
        if ((item.ID >= 209 && item.ID <= 219 && item.ID != 211) ||
            item.ID == 233 || item.ID == 237 ||
            (item.ID >= 228 && item.ID <= 231) || item.ID == 235 || item.ID == 236) return false;
        return true;
    }

    internal static void Assemble(GameObject nativeRoot, Transform island, Vector3 desired, Quaternion rotation)
    {
        // Keep the cooking trigger, particles and sounds owned by the native object.
        RustwaterHubAssets.Load();
        // Inactive children are searched too. A missing GrillBox or BoxCollider throws before
        // nativeRoot is changed, and so does a failed SupportedPoint on the next lines.
        var brazier = nativeRoot.GetComponentInChildren<GrillBox>(true);
        if (!brazier) throw new InvalidOperationException("Native cooking trigger missing");
        var trigger = brazier.GetComponent<BoxCollider>();
        if (!trigger) throw new InvalidOperationException("Native GrillBox collider missing");
        Vector3 position = SupportedPoint(island, desired, rotation);
        nativeRoot.transform.SetPositionAndRotation(position, rotation);
        nativeRoot.transform.localScale = Vector3.one;
        // Particle renderers stay on so the native fire and smoke still show.
        foreach (var renderer in nativeRoot.GetComponentsInChildren<Renderer>(true))
            if (!(renderer is ParticleSystemRenderer)) renderer.enabled = false;
        // This runs before the brazier is built, so the surface collider added below is not
        // disabled.
        foreach (var collider in nativeRoot.GetComponentsInChildren<Collider>(true))
            if (collider != trigger) collider.enabled = false;
        // A GrillBox on a child is moved to the root's origin with unit scale. The trigger center
        // and size set next are then measured in root space.
        if (brazier.transform != nativeRoot.transform)
        {
            brazier.transform.SetParent(nativeRoot.transform, false);
            brazier.transform.localPosition = Vector3.zero;
            brazier.transform.localRotation = Quaternion.identity;
            brazier.transform.localScale = Vector3.one;
        }
        // The trigger spans heights 0.99 to 1.49, covering the grate top (about 1.16) and the
        // space above it, so items lying on the grate are inside it.
        trigger.center = new Vector3(0f, 1.24f, 0f);
        trigger.size = new Vector3(1.9f, 0.5f, 1.08f);
        trigger.isTrigger = true;
        trigger.enabled = true;
        var visual = new GameObject("Metal brazier and cooking grate").transform;
        visual.SetParent(nativeRoot.transform, false);
        var steel = RustwaterHubAssets.Steel;
        var trim = RustwaterHubAssets.Trim;
        foreach (float x in new[] { -0.76f, 0.76f }) foreach (float z in new[] { -0.4f, 0.4f })
        {
            Piece(visual, "Steel leg", new Vector3(x, .45f, z), new Vector3(.10f, .9f, .10f), steel);
            Piece(visual, "Foot plate", new Vector3(x, .025f, z), new Vector3(.22f, .05f, .20f), trim);
        }
        Piece(visual, "Coal tray", new Vector3(0f, .85f, 0f), new Vector3(1.8f, .09f, 1.05f), steel);
        foreach (float z in new[] { -.52f, .52f }) Piece(visual, "Brazier wall", new Vector3(0f, .98f, z), new Vector3(1.9f, .24f, .07f), steel);
        foreach (float x in new[] { -.92f, .92f }) Piece(visual, "Brazier end", new Vector3(x, .98f, 0f), new Vector3(.07f, .24f, 1.06f), steel);
        foreach (float z in new[] { -.52f, .52f }) Piece(visual, "Grate frame", new Vector3(0f, 1.14f, z), new Vector3(1.94f, .07f, .07f), trim);
        // The bars sit at x = (i - 9) * 0.10, which runs from -0.9 to 0.9 in 0.10 steps.
        for (int i = 0; i < 19; i++) Piece(visual, "Cooking grate bar", new Vector3((i - 9) * 0.10f, 1.14f, 0f), new Vector3(.035f, .055f, 1.02f), trim);
        // i % 5 gives columns from -0.62 to 0.62 in 0.31 steps, and i / 5 gives rows at -0.29, 0
        // and 0.29, just above the coal tray.
        for (int i = 0; i < 15; i++) Piece(visual, "Charcoal", new Vector3((i % 5 - 2) * .31f, .94f, (i / 5 - 1) * .29f), new Vector3(.26f, .13f, .22f), steel);
        Piece(visual, "Lower brace", new Vector3(0f, .25f, .4f), new Vector3(1.62f, .07f, .07f), trim);
        foreach (float x in new[] { -1.02f, 1.02f }) Piece(visual, "Carry handle", new Vector3(x, 1.06f, 0f), new Vector3(.15f, .07f, .45f), trim);
        // The slab's top is at 1.1625, just under the bar tops, so dropped items rest inside the
        // cooking trigger.
        var surface = visual.gameObject.AddComponent<BoxCollider>();
        surface.center = new Vector3(0f, 1.135f, 0f);
        surface.size = new Vector3(1.83f, .055f, 1.02f);
        visual.gameObject.layer = RustwaterFurniture.StructuralLayer;
        // The particle systems are read from the GrillBox's private fields. Systems on a separate
        // object are moved under the root at 0.96 height and 0.45 scale, while missing ones or
        // ones on the grill or root object are left alone.
        foreach (var name in new[] { "_grillParticles", "_smokeParticles" })
        {
            var particles = Content.Fauna.FaunaPack.Read<ParticleSystem>(brazier, name);
            if (particles && particles.transform != brazier.transform && particles.transform != nativeRoot.transform)
            {
                particles.transform.SetParent(nativeRoot.transform, false);
                particles.transform.localPosition = new Vector3(0f, .96f, 0f);
                particles.transform.localScale = Vector3.one * .45f;
            }
        }
        // Only leaf objects with no collider or particle system are moved, to 1 m above the root
        // in world space.
        foreach (var sound in nativeRoot.GetComponentsInChildren<AudioSource>(true))
            if (sound.transform != nativeRoot.transform && sound.transform != brazier.transform &&
                !sound.GetComponent<Collider>() && !sound.GetComponent<ParticleSystem>() && sound.transform.childCount == 0)
                sound.transform.position = nativeRoot.transform.TransformPoint(new Vector3(0f, 1f, 0f));
        // The object stays inactive until SetActive(true) below. The prompt's Awake and OnEnable
        // therefore run only after its collider, text target and outline list are written.
        var input = new GameObject("Cooking interaction");
        input.SetActive(false);
        input.transform.SetParent(nativeRoot.transform, false);
        input.layer = 21;
        input.tag = "Interactable";
        var col = input.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 1.17f, -0.56f);
        col.size = new Vector3(1.65f, 0.18f, 0.16f);
        col.isTrigger = true;
        var prompt = input.AddComponent<JaltanixCookingPrompt>();
        Content.Fauna.FaunaPack.Write(prompt, "_interactCol", col);
        Content.Fauna.FaunaPack.Write(prompt, "_textTarget", visual);
        Content.Fauna.FaunaPack.Write(prompt, "_modelsToOutline", new GameObject[0]);
        input.SetActive(true);
        // This is added last, so CanCook starts filtering only after assembly has finished without
        // throwing.
        nativeRoot.AddComponent<JaltanixCookingStation>();
        Debug.Log("[JALTANIX cooking] Physical brazier grounded: " + nativeRoot.name + " at " + position + " native trigger=" + brazier.name);
    }

    static void Piece(Transform root, string name, Vector3 position, Vector3 size, Material material) => RustwaterFurniture.Piece(root, name, position, size, material);

    // A ragged or blocked location rejects the appliance rather than floating it.
    internal static Vector3 SupportedPoint(Transform island, Vector3 near, Quaternion rotation)
    {
        // The candidates are tried in order: the desired point, then 2 m forward, back, right and
        // left in the appliance's own frame.
        foreach (var offset in new[] { Vector3.zero, Vector3.forward * 2f, Vector3.back * 2f,
            Vector3.right * 2f, Vector3.left * 2f })
        {
            var probe = near + rotation * offset; float low = float.MaxValue, high = float.MinValue; int hits = 0;
            // Each of the four corners (x ±1, z ±0.65) must find floor more than 0.2 above the
            // water height.
            foreach (float x in new[] { -1f, 1f }) foreach (float z in new[] { -0.65f, 0.65f })
                if (RustwaterPlacement.Floor(island, probe + rotation * new Vector3(x, 0f, z), out var hit) && hit.point.y > WaterManager.WaterHeight + 0.2f)
                { low = Mathf.Min(low, hit.point.y); high = Mathf.Max(high, hit.point.y); hits++; }
            // Hits at 1.00, 1.10, 1.20 and 1.25 give a spread of 0.25 and pass. A missed corner or
            // a spread over 0.30 skips the candidate.
            if (hits != 4 || high - low > 0.30f) continue;
            probe.y = high;
            // The box is centered 0.8 up with half-height 0.7, so it spans 0.1 to 1.5 above the
            // highest corner and clears the floor just measured. Only colliders under the island
            // block a candidate.
            if (!Physics.OverlapBox(probe + Vector3.up * 0.8f, new Vector3(1.04f, 0.7f, 0.65f), rotation,
                    GameInfo.LevelLayer, QueryTriggerInteraction.Ignore).Any(c => c.transform.IsChildOf(island))) return probe;
        }
        throw new InvalidOperationException("No clear supported cooking location near " + near);
    }
}

internal sealed class JaltanixCookingPrompt : Interactable
{
    static string Label() => Content.Island7.FrostboundQuests.Text(
        "Жаровня\nПоложите рыбу на решётку. Заберите, когда приготовится.",
        "Grill\nPlace fish on the grate. Pick it up when cooked.") + "\n" + SpriteManager.GetPickUpInput();
    public override void Hover() { base.Hover(); PlayerUI.SetLookAtText(Label(), TextTarget); }
    public override void UnHover() { PlayerUI.HideLookAtText(Label()); base.UnHover(); }
    public override void Interact(Player player)
    {
        // Interactions by any other player do nothing.
        if (player == Player.LocalPlayer)
            ChatManager.ChatMessage(Content.Island7.FrostboundQuests.Text(
                "Опустите рыбу на решётку обычной кнопкой броска. Готовится сам предмет — заберите его вовремя.",
                "Drop the fish onto the grate using the normal drop control. Pick it up before it burns."));
    }
}
