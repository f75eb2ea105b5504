/*
 * Attaches a floating objective cue, made of a small diamond and a localized label, to interaction
 * points that carry certain quest markers, and enables each point only while its objective is
 * current. Bind adds the component for supported markers only. Start builds the visuals once.
 * Update then calls Active at most every 0.2 seconds to switch the cue, the label and the collider
 * by quest state and player distance. For island 9 points, Start also spawns an objective model
 * and passes its meshes to the Interactable outline list through reflection.
 */
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using TORTENEX.DLC.JALTANIX.Content;
using TORTENEX.DLC.JALTANIX.Core;
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression
{
    internal sealed class JaltanixQuestPointCue : MonoBehaviour
    {
        private string key, title;
        private bool tempest;
        private GameObject cue;
        private TMPro.TextMeshPro label;
        private Material material;
        private Collider trigger;
        private float refresh;

        /// <summary>
        /// Start reads key, title and tempest, so these must be set here before the component's
        /// first frame. Unsupported markers get no component at all.
        /// </summary>
        internal static void Bind(Purchasable point, string marker, string caption, bool island9)
        {
            if (!Supports(marker, island9))
                return;
            var cue = point.gameObject.AddComponent<JaltanixQuestPointCue>();
            cue.key = marker;
            cue.title = caption;
            cue.tempest = island9;
        }

        /// <summary>
        /// Points not on island 9 accept a fixed set of five markers. Island 9 points accept any
        /// entry of JaltanixTempestObjectiveVisual.Markers.
        /// </summary>
        private static bool Supports(string key, bool nine)
        {
            if (!nine)
                return key == "SonarConsole" || key == "LanternTrace" || key == "MantaTrace" || key == "BoneTrace" || key == "BeaconSocket";
            return Array.IndexOf(JaltanixTempestObjectiveVisual.Markers, key) >= 0;
        }

        private void Start()
        {
            trigger = GetComponent<Collider>();
            // This material is created per component and released in OnDestroy.
            material = new Material(Shader.Find("Sprites/Default"));
            material.color = new Color(1f, .74f, .25f, .9f);
            cue = new GameObject("Active objective cue " + key);
            cue.transform.SetParent(transform, false);
            var diamond = new GameObject("Small interaction diamond").AddComponent<LineRenderer>();
            diamond.transform.SetParent(cue.transform, false);
            diamond.useWorldSpace = false;
            diamond.loop = true;
            diamond.positionCount = 4;
            diamond.widthMultiplier = .045f;
            diamond.sharedMaterial = material;
            // Four looped points form a diamond 0.44 units wide, spanning local heights 0.95 to
            // 1.55.
            diamond.SetPositions(new[] { new Vector3(0, 1.55f, 0), new Vector3(.22f, 1.25f, 0), new Vector3(0, .95f, 0), new Vector3(-.22f, 1.25f, 0) });
            var text = new GameObject("Objective label");
            text.transform.SetParent(cue.transform, false);
            text.transform.localPosition = Vector3.up * 2f;
            label = text.AddComponent<TMPro.TextMeshPro>();
            label.fontSize = 2.6f;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.color = new Color(1f, .84f, .5f);
            label.outlineWidth = .18f;
            label.outlineColor = new Color32(8, 16, 25, 255);
            label.rectTransform.sizeDelta = new Vector2(12f, 2.5f);
            label.raycastTarget = false;
            // The text comes from a callback. DragonSocket has its own text pair, other island 9
            // markers use TempestQuests.PointText, and all other points use
            // LuminousWorkbench.PointLabel with the caption.
            JaltanixLocalizedLabel.Bind(label, () => tempest
                ? key == "DragonSocket" ? TempestServices.T("Печать призыва бури — призвать Дракона", "Stormcall Seal — summon the Dragon") : TempestQuests.PointText(key)
                : LuminousWorkbench.PointLabel(key, title));
            if (tempest)
            {
                var visual = JaltanixTempestObjectiveVisual.Create(transform, key, JaltanixSalvageVisuals.Prefab(165), JaltanixSalvageVisuals.Prefab(166));
                var renderers = visual.GetComponentsInChildren<MeshRenderer>(true);
                var models = new GameObject[renderers.Length];
                for (int i = 0; i < renderers.Length; i++) models[i] = renderers[i].gameObject;
                // The private "_modelsToOutline" field of Interactable is replaced so the spawned
                // model's meshes take part in the point's outline.
                AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(GetComponent<Purchasable>(), models);
            }
            // refresh starts at 0, so this first call evaluates Active at once and sets the cue
            // and trigger state before the first frame.
            Update();
        }

        private bool Active()
        {
            if (tempest)
            {
                var q = TempestState.Get();
                if (q == null) return false;
                int current = TempestQuests.Current(q);
                // Stage current counts as hot only while it is below 7 and its bit in Accepted is
                // set. For example, current 2 tests mask 4.
                bool hot = current < 7 && (q.Accepted & 1 << current) != 0;
                if (key == "DragonSocket")
                    return q.Restored == 15 && (q.Kills[4] > 0 || hot && current == 6) && !TempestActor.Alive(164);
                if (!hot) return false;
                int surveyIndex = Array.IndexOf(new[] { "SurveyCourt", "SurveyWall", "SurveyChannel", "RestorePump" }, key);
                // Survey points apply only in stage 0, each until its Survey bit is set. For
                // example, SurveyWall is index 1 and tests mask 2.
                if (surveyIndex >= 0) return current == 0 && (q.Survey & 1 << surveyIndex) == 0;
                int beacon = Array.IndexOf(new[] { "HarborAnchor", "ChannelAnchor", "KeepAnchor", "DeepAnchor" }, key);
                int[] required = { 1, 0, 2, 3 };
                // Anchors map to stages 1 to 4, and each needs a kill from its required slot. For
                // example, ChannelAnchor has beacon 1, so it needs stage 2, Kills[0] > 0 and
                // Restored bit 2 clear.
                return beacon >= 0 && current == beacon + 1 && q.Kills[required[beacon]] > 0 && (q.Restored & 1 << beacon) == 0;
            }
            var luminous = LuminousWorkbench.Progress(null);
            if (luminous == null) return false;
            // Each marker maps to a quest bit: Sonar 2, Lantern 3, Manta 6, Bone 7, and any other
            // marker 9.
            int stage = key == "SonarConsole" ? 2 : key == "LanternTrace" ? 3 : key == "MantaTrace" ? 6 : key == "BoneTrace" ? 7 : 9;
            // After any kraken kill, BeaconSocket skips the accepted and completed checks and
            // stays active while actor 131 is not alive.
            if (key == "BeaconSocket" && luminous.KrakenKills > 0) return !LuminousActor.Alive(131);
            if ((luminous.Accepted & (1 << stage)) == 0 || (luminous.Completed & (1 << stage)) != 0) return false;
            // Each trace stays active until its own Investigations bit (2, 4 or 8) is set, and the
            // sonar point until the sonar is online.
            return key == "SonarConsole" ? !luminous.SonarOnline : key == "LanternTrace" ? (luminous.Investigations & 2) == 0 : key == "MantaTrace" ? (luminous.Investigations & 4) == 0 : key == "BoneTrace" ? (luminous.Investigations & 8) == 0 : !LuminousActor.Alive(131);
        }

        private void Update()
        {
            if (!cue) return;
            var p = Player.LocalPlayer;
            // With no local player, the distance is MaxValue, which hides the cue and label, yet
            // the trigger still follows Active.
            float distance = p ? Vector3.Distance(p.Transform.position, transform.position) : float.MaxValue;
            if (Time.unscaledTime >= refresh)
            {
                refresh = Time.unscaledTime + .2f;
                bool active = Active();
                // The cue shows within 90 units and the label within 35, while the trigger ignores
                // distance.
                cue.SetActive(active && distance < 90f);
                if (trigger) trigger.enabled = active;
                label.gameObject.SetActive(active && distance < 35f);
            }
            Camera view = Camera.main;
            // Facing the camera runs every frame, outside the 0.2 second throttle, so the cue
            // never lags the view.
            if (view && cue.activeSelf) cue.transform.rotation = view.transform.rotation;
        }

        private void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
}
