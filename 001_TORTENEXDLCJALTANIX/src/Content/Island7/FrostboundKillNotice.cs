/*
 * Holds two local-player presentation components for the JALTANIX islands. FrostboundKillNotice
 * lives beside PlayerKillScore. Its Show wipes that component's private queue, fields and bonus
 * rows through reflection and lazily builds one centred TextMeshPro label on the PlayerUI main
 * canvas. Its Update animates the label for 3.8 seconds, clearing it and the native state early on
 * death, scene change or leaving the islands. FrostboundEncounterMusic patches MusicManager with
 * Harmony, picks a battle clip from the local encounter's creature ID and crossfades its own
 * AudioSource against the native looping and one-shot sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    // Kill notification shown on the JALTANIX islands.  The player's native kill
    // score queue is cleared while the local scene is an JALTANIX island.
    internal sealed class FrostboundKillNotice : MonoBehaviour
    {
        /// <summary>
        /// Looked up once by type name; Cancel stops the LeanTween tweens running on the given
        /// GameObject.
        /// </summary>
        static readonly MethodInfo CancelTween = AccessTools.Method(
            AccessTools.TypeByName("LeanTween"), "cancel", new[] { typeof(GameObject) });
        static void Cancel(GameObject go) => CancelTween.Invoke(null, new object[] { go });
        GameObject root;
        CanvasGroup group;
        TextMeshProUGUI text;
        float started;
        long score;
        string killedName, details, multiplier, scene, observedScene;
        bool showing, wasJaltanix;
        PlayerKillScore owner;
        void Awake() { owner = GetComponent<PlayerKillScore>(); }

        /// <summary>
        /// True only when the current island has finished loading and its scene is one of the four
        /// JALTANIX island scenes named below.
        /// </summary>
        internal static bool InJaltanixIsland
        {
            get
            {
                var island = Island.CurIsland;
                if (!island || IslandManager.IsLoading) return false;
                string scene = island.gameObject.scene.name;
                return scene == "JALTANIX_Island_06" || scene == "JALTANIX_Island_07" ||
                    scene == "JALTANIX_Island_08" || scene == "JALTANIX_Island_09";
            }
        }

        internal void Show(PlayerKillScore source, string killed, int worth, float factor,
            List<Bonus> bonuses)
        {
            owner = source;
            // Native state is reset before anything is drawn so its routines stop before this
            // popup starts; without a built, active root nothing is shown.
            ResetNative();
            Clear();
            if (!root) Build();
            if (!root || !root.activeInHierarchy) return;
            if (float.IsNaN(factor) || float.IsInfinity(factor)) factor = 1f;

            // Example: worth 500 and factor 1.5 give 750; a negative worth gives 0, and results
            // past int.MaxValue, such as 2,000,000,000 at factor 2, are capped at 2,147,483,647.
            score = Math.Max(0L, Math.Min(int.MaxValue, (long)((double)Math.Max(0, worth) * factor)));
            killedName = LocalizationManager.KilledLocalized.GetLocalizedString() + " " +
                Safe(killed);
            // At most the first four bonus names are listed, separated by bullets.
            details = string.Join(" • ", bonuses.Take(4).Select(b => Safe(b.Name)).ToArray());
            // Factor 1.5 becomes "1.50x", written with the current culture's decimal separator.
            multiplier = factor.ToString("0.00", CultureInfo.CurrentCulture) + "x";
            // observedScene is set too, so the next Update sees no scene change and doesn't clear
            // the fresh popup.
            observedScene = scene = Island.CurIsland.gameObject.scene.name;
            wasJaltanix = true;
            started = Time.unscaledTime;
            showing = true;
            group.alpha = 0f;
            Draw(0f);
        }

        /// <summary>
        /// Angle brackets become single guillemets so names can't open rich-text tags in the label;
        /// null becomes empty.
        /// </summary>
        static string Safe(string s) { return (s ?? "").Replace("<", "‹").Replace(">", "›"); }

        void ResetNative()
        {
            if (!owner) return;
            owner.StopAllCoroutines();
            // The private queue's own Clear is found and invoked through reflection, whatever
            // collection type the field holds.
            var queue = AccessTools.Field(typeof(PlayerKillScore), "_killScoreQueue").GetValue(owner);
            AccessTools.Method(queue.GetType(), "Clear").Invoke(queue, null);
            foreach (var field in new[] { "_curKillScore", "_worthRoutine" })
                FaunaPack.Write(owner, field, null);
            foreach (var field in new[] { "_curScore", "_targetScore" })
                FaunaPack.Write(owner, field, 0f);
            FaunaPack.Write(owner, "_baseScore", 0);
            FaunaPack.Write(owner, "_bonusIndex", 0);
            FaunaPack.Write(owner, "_multiplier", 1f);

            // The main row is appended to the bonus rows and null rows are skipped; each row is
            // stopped, untweened, blanked, rescaled to 1 and hidden.
            foreach (var row in FaunaPack.Read<List<BonusScoreRow>>(owner, "_bonusRows")
                .Concat(new[] { FaunaPack.Read<BonusScoreRow>(owner, "_mainBonusScoreRow") }))
            {
                if (!row) continue;
                row.StopAllCoroutines();
                Cancel(row.gameObject);
                row.transform.localScale = Vector3.one;
                foreach (var label in row.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    Cancel(label.gameObject);
                    label.text = "";
                    label.transform.localScale = Vector3.one;
                }
                row.gameObject.SetActive(false);
            }

            var multiplierText = FaunaPack.Read<TextMeshProUGUI>(owner, "_multiplierText");
            if (multiplierText)
            {
                Cancel(multiplierText.gameObject);
                multiplierText.text = "";
                multiplierText.transform.localScale = Vector3.one;
            }
        }

        void Build()
        {
            // When the UI singleton, its main canvas or any label with a font is missing, nothing
            // is built, root stays null and Show does nothing.
            var ui = (PlayerUI)AccessTools.Field(typeof(PlayerUI), "_instance").GetValue(null);
            if (!ui) return;
            var parent = FaunaPack.Read<CanvasGroup>(ui, "_mainCanvas");
            var source = ui.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(x => x.font);
            if (!parent || !source) return;
            root = new GameObject("JALTANIX kill notification", typeof(RectTransform), typeof(CanvasGroup));
            var r = (RectTransform)root.transform;
            r.SetParent(parent.transform, false);
            // Anchored at the horizontal centre, 72% of the way up the canvas, as a 600 by 90 box
            // that doesn't block clicks.
            r.anchorMin = r.anchorMax = new Vector2(.5f, .72f);
            r.sizeDelta = new Vector2(600f, 90f);
            r.anchoredPosition = Vector2.zero;
            group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = group.interactable = false;
            text = root.AddComponent<TextMeshProUGUI>();
            text.font = source.font;
            text.fontSize = 22;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(.78f, .94f, 1f);
            text.raycastTarget = false;
        }

        void Draw(float progress)
        {
            // Example: score 750 at progress 0.5 shows "+375"; N0 adds group separators, and the
            // bonus line is set in a smaller size.
            long current = (long)((double)score * progress);
            text.text = multiplier + "\n+" + current.ToString("N0") + "  " +
                killedName + "\n<size=15>" + details + "</size>";
        }

        void Update()
        {
            string currentScene = Island.CurIsland ? Island.CurIsland.gameObject.scene.name : "";
            bool jaltanix = InJaltanixIsland;
            // A scene change or entering or leaving an JALTANIX island, seen while on or just off one,
            // clears both this popup and the native queue.
            if ((jaltanix || wasJaltanix) && (currentScene != observedScene || jaltanix != wasJaltanix))
            {
                Clear();
                ResetNative();
            }
            observedScene = currentScene;
            wasJaltanix = jaltanix;
            if (!showing) return;
            var player = Player.LocalPlayer;
            // Death, leaving JALTANIX, a scene change, hidden UI or an inactive root ends the popup and
            // clears the native state too.
            if (!player || !player.IsClientInitialized || player.Vitals.Health <= 0 ||
                !InJaltanixIsland || Island.CurIsland.gameObject.scene.name != scene ||
                PlayerUI.UIDisabled || !root || !root.activeInHierarchy)
            {
                Clear();
                ResetNative();
                return;
            }
            // Example timeline: the count eases out over 0.65 s, so at t 0.325 the linear 0.5
            // becomes 0.75. Alpha rises over 0.15 s and falls over the last 0.65 s, from 3.15 to
            // 3.8, while scale grows from 0.94 to 1 over 0.2 s.
            float t = Time.unscaledTime - started;
            // Normal expiry clears only the popup and leaves the native state as Show left it.
            if (t >= 3.8f) { Clear(); return; }
            float p = Mathf.Clamp01(t / .65f); p = 1f - (1f - p) * (1f - p);
            Draw(p);
            group.alpha = Mathf.Min(Mathf.Clamp01(t / .15f), Mathf.Clamp01((3.8f - t) / .65f));
            root.transform.localScale = Vector3.one * Mathf.Lerp(.94f, 1f, Mathf.Clamp01(t / .20f));
        }

        /// <summary>
        /// Blanks the popup but keeps root for reuse by the next Show.
        /// </summary>
        void Clear()
        {
            showing = false;
            score = 0;
            killedName = details = multiplier = scene = "";
            if (text) text.text = "";
            if (group) group.alpha = 0f;
            if (root) root.transform.localScale = Vector3.one;
        }

        void OnDisable()
        {
            bool reset = showing || wasJaltanix || InJaltanixIsland;
            Clear();
            if (reset) ResetNative();
        }

        void OnDestroy()
        {
            // The root sits under the UI canvas, not this object, so it has to be destroyed
            // explicitly.
            if (root) Object.Destroy(root);
        }
    }

    // Plays the battle theme of the local player's highest-ranked active
    // encounter and fades the native music sources out while it plays.
    [DefaultExecutionOrder(10000)]
    internal sealed class FrostboundEncounterMusic : MonoBehaviour
    {
        /// <summary>
        /// The most recently awakened component; the static patches and AmbienceGain act only
        /// through it.
        /// </summary>
        static FrostboundEncounterMusic instance;
        AudioSource music, loop, shot;
        MusicManager manager;
        Harmony patch;
        AudioClip super, warden, wyvern;
        float mix, level, loopVolume = 1f, shotVolume = 1f;

        /// <summary>
        /// 1 with no instance, falling to 0 as encounter music fully fades in; for example, mix
        /// 0.25 gives 0.75.
        /// </summary>
        internal static float AmbienceGain =>
            instance ? 1f - instance.mix : 1f;

        internal static string TrackFor(byte id)
        {
            // IDs 209 to 211 share one track; any other ID has none.
            switch (id)
            {
                case 209: case 210: case 211: return "SuperCreatureBattle";
                case 212: return "FrostWardenBattle";
                case 213: return "IceWyvernBattle";
                default: return null;
            }
        }

        void Awake()
        {
            instance = this;
            var pack = FrostboundPack.Instance;
            super = pack.MusicClip(TrackFor(209));
            warden = pack.MusicClip(TrackFor(212));
            wyvern = pack.MusicClip(TrackFor(213));
            // Missing clips throw before the AudioSource and patches are created, so a failed
            // Awake installs no patches.
            if (!super || !warden || !wyvern)
                throw new InvalidOperationException("Island7 encounter music missing from production bundle");
            music = gameObject.AddComponent<AudioSource>();
            music.playOnAwake = false;
            music.loop = true;
            music.spatialBlend = 0f;
            music.volume = 0f;
            patch = new Harmony("jaltanix.tortenex.dlc.island7.music");
            patch.Patch(AccessTools.Method(typeof(MusicManager), "UpdateLoopingVolume"),
                postfix: new HarmonyMethod(typeof(FrostboundEncounterMusic), "LoopVolume"));
            // A Harmony prefix returning false skips the original method, so NativeTheme can
            // suppress these calls.
            patch.Patch(AccessTools.Method(typeof(MusicManager), "PlayMusic",
                new[] { typeof(string), typeof(string), typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(FrostboundEncounterMusic), "NativeTheme"));
            patch.Patch(AccessTools.Method(typeof(MusicManager), "StopMusic"),
                prefix: new HarmonyMethod(typeof(FrostboundEncounterMusic), "NativeTheme"));
        }

        // Skips the native boss minigame themes while a boss with ID 212 or
        // 213 is active.
        static bool NativeTheme(string clip)
        {
            // False only when an instance exists, the boss ID is 212 or 213, and the requested
            // clip is one of the two native boss themes.
            return !instance || !BossManager.Boss || BossManager.Boss.ID < 212 ||
                BossManager.Boss.ID > 213 ||
                (clip != "BossFightMini" && clip != "BossFight1");
        }

        /// <summary>
        /// Stores the requested looping volume as the baseline LateUpdate scales and restores, and
        /// scales it by 1 minus mix; for example, 0.8 at mix 0.5 becomes 0.4.
        /// </summary>
        static void LoopVolume(MusicManager __instance, ref float to)
        {
            if (!instance || instance.manager != __instance) return;
            instance.loopVolume = to;
            to *= 1f - instance.mix;
        }

        void LateUpdate()
        {
            var player = Player.LocalPlayer;
            var pack = FrostboundPack.Instance;
            // No living local player, no started network client or not being in the pack's scene
            // stops encounter music and gives native volumes back.
            if (!player || player.Vitals.Health <= 0 || pack == null || !pack.Net ||
                !pack.Net.IsClientStarted || !pack.CurrentScene)
            {
                ResetPlayback();
                return;
            }

            var active = (MusicManager)AccessTools.Field(typeof(MusicManager), "_instance").GetValue(null);
            // When the MusicManager singleton changes, the old sources get their volumes back
            // first. The new sources' current volumes then become the baseline, and this source
            // takes the looping source's mixer group.
            if (active != manager)
            {
                Restore();
                manager = active;
                loop = manager ? FaunaPack.Read<AudioSource>(manager, "_musicSourceLooping") : null;
                shot = manager ? FaunaPack.Read<AudioSource>(manager, "_musicSourceOneShot") : null;
                if (loop) { loopVolume = loop.volume; music.outputAudioMixerGroup = loop.outputAudioMixerGroup; }
                if (shot) shotVolume = shot.volume;
            }

            // The live actor with the highest ID from 209 to 213 that is in an encounter with the
            // local player wins.
            var boss = FrostboundActor.Live
                .Where(a => a && a.Creature && a.Creature.ID >= 209 && a.Creature.ID <= 213 &&
                    a.LocalEncounter(player))
                .OrderByDescending(a => a.Creature.ID)
                .FirstOrDefault();
            AudioClip want = boss
                ? boss.Creature.ID == 213 ? wyvern :
                    boss.Creature.ID == 212 ? warden : super
                : null;

            // A full fade from 0 to 1 takes 1.5 unscaled seconds.
            float step = Time.unscaledDeltaTime / 1.5f;
            // A different clip first fades out to zero, then swaps and starts. Switching between
            // two battle clips takes up to 3 s while mix stays at 1, so native music stays ducked.
            if (music.clip != want)
            {
                level = Mathf.MoveTowards(level, 0f, step);
                if (level == 0f)
                {
                    music.Stop();
                    music.clip = want;
                    if (want) music.Play();
                }
            }
            else level = Mathf.MoveTowards(level, want ? 1f : 0f, step);

            mix = Mathf.MoveTowards(mix, want ? 1f : 0f, step);
            music.volume = .78f * level;
            if (loop) loop.volume = loopVolume * (1f - mix);
            if (shot) shot.volume = shotVolume * (1f - mix);
        }

        void Restore()
        {
            if (loop) loop.volume = loopVolume;
            if (shot) shot.volume = shotVolume;
        }

        void ResetPlayback()
        {
            // Native volumes are restored only if some fade had been applied.
            if (mix > 0f || level > 0f) { Restore(); mix = level = 0f; }
            if (music) { music.Stop(); music.clip = null; }
        }

        void OnDisable() { ResetPlayback(); }

        internal static void Shutdown()
        {
            // Playback is reset before the component is destroyed, so native volumes return at
            // once.
            if (instance) { instance.ResetPlayback(); Object.Destroy(instance); }
        }

        void OnDestroy()
        {
            ResetPlayback();
            // UnpatchSelf removes only patches made under this component's Harmony ID; instance is
            // cleared only if it still points here.
            if (patch != null) patch.UnpatchSelf();
            if (instance == this) instance = null;
        }
    }

}
