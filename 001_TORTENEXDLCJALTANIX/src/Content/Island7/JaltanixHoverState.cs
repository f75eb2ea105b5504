/*
 * Harmony patches take over the item hover label whenever the looked-at transform lies in one of
 * four named scenes. Set stores a JaltanixHoverState on the ItemUI object the first time it is
 * needed, and that state snapshots the label's layout. Set then writes rich-text markup and a
 * fixed centred layout to the label and sets several private ItemUI fields by reflection. Update
 * re-formats only when the raw text changes, while Hide and ForceHide put the snapshot back.
 * Capture must run before Restore, because Restore writes back whatever Capture stored, and the
 * Active flag decides whether Restore does anything.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    /// <summary>
    /// Kept per ItemUI. Active is true only between a Set that took over the label and the next
    /// Restore.
    /// </summary>
    internal sealed class JaltanixHoverState : MonoBehaviour
    {
        internal TextMeshProUGUI Text;
        internal Transform Target;
        internal string Raw;
        internal string Formatted;
        internal bool Active;

        private Vector2 anchorMin, anchorMax, pivot, size, position;
        private float font, spacing;
        private bool autoSize;
        private TextAlignmentOptions alignment;

        /// <summary>
        /// Called once, right after the component is added in Set, so the snapshot holds the
        /// label's layout from before any takeover.
        /// </summary>
        internal void Capture(TextMeshProUGUI text)
        {
            Text = text;
            RectTransform r = text.rectTransform;
            anchorMin = r.anchorMin;
            anchorMax = r.anchorMax;
            pivot = r.pivot;
            size = r.sizeDelta;
            position = r.anchoredPosition;
            font = text.fontSize;
            spacing = text.lineSpacing;
            autoSize = text.enableAutoSizing;
            alignment = text.alignment;
        }

        /// <summary>
        /// Anchors go to the parent's centre and the pivot to the top-centre. The 760 by 260 box
        /// therefore hangs down from a point 65 units below that centre, with fixed 26-point
        /// top-aligned text.
        /// </summary>
        internal void Present()
        {
            RectTransform r = Text.rectTransform;
            Vector2 center = new Vector2(.5f, .5f);
            r.anchorMax = center;
            r.anchorMin = center;
            r.pivot = new Vector2(.5f, 1f);
            r.sizeDelta = new Vector2(760f, 260f);
            r.anchoredPosition = new Vector2(0f, -65f);
            r.localScale = Vector3.one;
            Text.enableAutoSizing = false;
            Text.fontSize = 26f;
            Text.lineSpacing = 8f;
            Text.alignment = TextAlignmentOptions.Top;
        }

        /// <summary>
        /// Does nothing unless a takeover is active and the label still exists. Clearing Target and
        /// Raw keeps a later Set with the same arguments from being taken as already shown.
        /// </summary>
        internal void Restore()
        {
            if (!Active || !Text) return;
            RectTransform r = Text.rectTransform;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.sizeDelta = size;
            r.anchoredPosition = position;
            Text.fontSize = font;
            Text.lineSpacing = spacing;
            Text.enableAutoSizing = autoSize;
            Text.alignment = alignment;
            Active = false;
            Target = null;
            Raw = Formatted = null;
        }
    }

    internal static class JaltanixHoverUI
    {
        /// <summary>
        /// LeanTween is found by type name, using its cancel overload that takes a GameObject.
        /// </summary>
        private static readonly MethodInfo Cancel = AccessTools.Method(AccessTools.TypeByName("LeanTween"), "cancel", new System.Type[] { typeof(GameObject) });

        internal static void Install(Harmony h)
        {
            // A prefix that returns false skips the game's method. ForceHide is a postfix, so it
            // runs after the game's own force-hide.
            h.Patch(AccessTools.Method(typeof(ItemUI), "SetLookAtText"), prefix: new HarmonyMethod(typeof(JaltanixHoverUI), "Set"));
            h.Patch(AccessTools.Method(typeof(ItemUI), "UpdateLookAtText"), prefix: new HarmonyMethod(typeof(JaltanixHoverUI), "Update"));
            h.Patch(AccessTools.Method(typeof(ItemUI), "HideLookAtText"), prefix: new HarmonyMethod(typeof(JaltanixHoverUI), "Hide"));
            h.Patch(AccessTools.Method(typeof(ItemUI), "ForceHideLookAtText"), postfix: new HarmonyMethod(typeof(JaltanixHoverUI), "ForceHide"));
        }

        private static bool JaltanixTarget(Transform t)
        {
            return t && (t.gameObject.scene.name == "JALTANIX_Island_06" || t.gameObject.scene.name == "JALTANIX_Island_07" || t.gameObject.scene.name == "JALTANIX_Island_08" || t.gameObject.scene.name == "JALTANIX_Island_09");
        }

        /// <summary>
        /// Text that is not a store bait is split at its first newline, e.g. "Rod\nCheap" becomes
        /// "&lt;b&gt;Rod&lt;/b&gt;\n&lt;size=22&gt;Cheap&lt;/size&gt;". Text with no newline is
        /// bolded whole, and null or empty text is returned unchanged.
        /// </summary>
        private static string Layout(Transform target, string raw)
        {
            BaitPurchasable b = target ? target.GetComponentInParent<BaitPurchasable>() : null;
            BaitInfo bait = b ? TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Read<BaitInfo>(b, "_bait") : null;
            // Store baits whose name starts with "jaltanix." replace the game text entirely. The cost
            // is formatted with group separators, e.g. 12500 becomes "$12,500".
            if (bait && bait.name.StartsWith("jaltanix.")) return "<b>" + bait.NameLocalized.GetLocalizedString() + "</b>\n<size=22>" + bait.Description + "</size>\n$" + bait.Cost.ToString("N0") + "\n" + SpriteManager.GetPickUpInput();

            if (string.IsNullOrEmpty(raw)) return raw;
            int split = raw.IndexOf('\n');
            if (split >= 0) return "<b>" + raw.Substring(0, split) + "</b>\n<size=22>" + raw.Substring(split + 1) + "</size>";
            return "<b>" + raw + "</b>";
        }

        /// <summary>
        /// __0 is the hover text and __1 the target. For a target outside those scenes, any earlier
        /// takeover is undone and the game's method runs.
        /// </summary>
        private static bool Set(ItemUI __instance, string __0, Transform __1)
        {
            JaltanixHoverState state = __instance.GetComponent<JaltanixHoverState>();
            if (!JaltanixTarget(__1))
            {
                if (state) state.Restore();
                return true;
            }
            if (!state)
            {
                state = __instance.gameObject.AddComponent<JaltanixHoverState>();
                state.Capture(TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Read<TextMeshProUGUI>(__instance, "_lookingAtText"));
            }
            // A repeat call with the same target and text while the flag still reads as showing
            // leaves the label alone.
            if (state.Active && state.Target == __1 && state.Raw == __0 && TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Read<bool>(__instance, "_isShowingLookAtText")) return false;
            state.Target = __1;
            state.Raw = __0;
            state.Formatted = Layout(__1, __0);
            state.Active = true;
            // Pending tweens on the label object are cancelled before it is forced to opaque white
            // and laid out.
            Cancel.Invoke(null, new object[] { state.Text.gameObject });
            state.Text.color = Color.white;
            state.Text.SetText(state.Formatted);
            state.Present();
            // These private fields are written by reflection to match a label that is already
            // shown, with no target and zero offset.
            TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Write(__instance, "_lookAtTarget", null);
            TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Write(__instance, "_textOffset", Vector3.zero);
            TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Write(__instance, "_isShowingLookAtText", true);
            TORTENEX.DLC.JALTANIX.Content.Weapons.WeaponPack.Read<DripText>(__instance, "_dripText").SetDrip(false);
            return false;
        }

        /// <summary>
        /// Only an active takeover is intercepted. The target comes from the state because this
        /// call gets only text.
        /// </summary>
        private static bool Update(ItemUI __instance, string __0)
        {
            JaltanixHoverState state = __instance.GetComponent<JaltanixHoverState>();
            if (!state || !state.Active) return true;
            if (state.Raw != __0)
            {
                state.Raw = __0;
                state.Formatted = Layout(state.Target, __0);
                state.Text.SetText(state.Formatted);
            }
            return false;
        }

        /// <summary>
        /// The caller may pass either the raw or the formatted text. In that case the argument
        /// becomes the label's current text before the game's method runs, and the layout is
        /// restored.
        /// </summary>
        private static void Hide(ItemUI __instance, ref string __0)
        {
            JaltanixHoverState state = __instance.GetComponent<JaltanixHoverState>();
            if (state && state.Active && (__0 == state.Raw || __0 == state.Formatted))
            {
                __0 = state.Text.text;
                state.Restore();
            }
        }

        private static void ForceHide(ItemUI __instance)
        {
            JaltanixHoverState state = __instance.GetComponent<JaltanixHoverState>();
            if (state) state.Restore();
        }
    }
}
