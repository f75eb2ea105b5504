/*
 * Keeps quest progress shared across a networked session and holds helpers for spawn records, item
 * displays, prices and hub assets. JaltanixSharedQuests.Tick receives the current network manager;
 * when that manager changes, it registers the snapshot serializers and the client broadcast
 * handler. On the server, it serializes the world's SharedQuests to JSON at most every 0.5
 * seconds, and only when marked dirty or when the world instance changed. It broadcasts reliably
 * on a change or every 5 seconds, and clients keep the parsed result in Snapshot. Migrate folds
 * older per-player progress into one shared Progress at world version 3.
 */
using FishNet;
using FishNet.Serializing;
using FishNet.Transporting;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Progression
{
    using static RustwaterProgression;

    /// <summary>
    /// Version 0 means no scene was ever captured, so Resolve falls back to the legacy scene name.
    /// </summary>
    [System.Serializable]
    public sealed class JaltanixSavedSpawnRecord
    {
        public int Version;
        public string Scene;
        /// <summary>
        /// Only the four scenes JALTANIX_Island_06 to 09 count as custom.
        /// </summary>
        public static bool IsCustom(string scene) { return scene == "JALTANIX_Island_06" || scene == "JALTANIX_Island_07" || scene == "JALTANIX_Island_08" || scene == "JALTANIX_Island_09"; }
        public string Resolve(string legacyScene)
        {
            // Version 0 with legacy "JALTANIX_Island_07" returns that name, while Version 1 with
            // an empty Scene returns null.
            string value = Version > 0 ? Scene : legacyScene;
            return IsCustom(value) ? value : null;
        }
        /// <summary>
        /// A call with ready false leaves an earlier capture in place. A non-custom scene is stored
        /// as an empty string with Version 1, so Resolve then returns null instead of the legacy
        /// scene.
        /// </summary>
        public void Capture(string scene, bool ready)
        {
            if (!ready) return;
            Version = 1;
            Scene = IsCustom(scene) ? scene : "";
        }
    }

    internal static class JaltanixSharedQuests
    {
        /// <summary>
        /// Public instance fields are cached once, for the field-by-field merge in Migrate.
        /// </summary>
        private static readonly FieldInfo[] ProgressFields = typeof(Progress).GetFields(BindingFlags.Public | BindingFlags.Instance);
        private static readonly FieldInfo[] FrostFields = typeof(FrostboundProgress).GetFields(BindingFlags.Public | BindingFlags.Instance);
        private static FishNet.Managing.NetworkManager net;
        private static World sentWorld;
        /// <summary>
        /// This is the last JSON sent; comparing against it keeps a re-serialization with the same
        /// content from counting as a change.
        /// </summary>
        private static string serialized;
        private static bool dirty = true;
        private static float refreshAt, heartbeatAt;
        internal static Progress Snapshot { get; private set; }
        /// <summary>
        /// Without this flag, edits inside the same world object are not re-serialized, and
        /// heartbeats keep resending the old JSON.
        /// </summary>
        internal static void Changed() { dirty = true; }

        internal static void Tick(FishNet.Managing.NetworkManager manager)
        {
            if (!manager) return;
            // Shutdown unregisters the handler from the old manager and clears the cached state
            // before the new manager is wired.
            if (net != manager)
            {
                Shutdown();
                net = manager;
                // The snapshot travels on the wire as one string.
                GenericWriter<JaltanixQuestSnapshot>.SetWrite((w, p) => w.WriteString(p.State));
                GenericReader<JaltanixQuestSnapshot>.SetRead(r => new JaltanixQuestSnapshot { State = r.ReadStringAllocated() });
                net.ClientManager.RegisterBroadcast<JaltanixQuestSnapshot>(Receive);
            }
            // When neither side runs, all caches reset, so the next session begins with a fresh
            // serialization and an immediate send.
            if (!net.IsClientStarted && !net.IsServerStarted)
            {
                Snapshot = null;
                sentWorld = null;
                serialized = null;
                dirty = true;
                return;
            }
            // Only the server broadcasts, and it refreshes at most twice per second.
            if (!net.IsServerStarted || Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + .5f;
            var world = CurrentWorld();
            if (world == null || world.SharedQuests == null) return;
            bool changed = false;
            if (dirty || !ReferenceEquals(sentWorld, world))
            {
                string next = JsonConvert.SerializeObject(world.SharedQuests);
                // A replaced world instance counts as a change even when its JSON matches.
                changed = next != serialized || !ReferenceEquals(sentWorld, world);
                serialized = next;
                sentWorld = world;
                dirty = false;
            }
            // The 5 second heartbeat resends the current state, so a client that missed a
            // broadcast still receives it.
            if (changed || Time.unscaledTime >= heartbeatAt)
            {
                heartbeatAt = Time.unscaledTime + 5f;
                net.ServerManager.Broadcast(new JaltanixQuestSnapshot { State = serialized }, true, Channel.Reliable);
            }
        }

        private static void Receive(JaltanixQuestSnapshot reply, Channel channel)
        {
            // Empty payloads and payloads over 8192 characters are dropped before parsing.
            if (string.IsNullOrEmpty(reply.State) || reply.State.Length > 8192) return;
            var value = JsonConvert.DeserializeObject<Progress>(reply.State);
            // A payload that lacks Frostbound or does not hold exactly 8 Fish entries is ignored,
            // and the previous Snapshot stays.
            if (value == null || value.Frostbound == null || value.Fish == null || value.Fish.Length != 8) return;
            Snapshot = value;
        }

        internal static void Shutdown()
        {
            if (net) net.ClientManager.UnregisterBroadcast<JaltanixQuestSnapshot>(Receive);
            net = null; Snapshot = null; sentWorld = null; serialized = null; dirty = true;
            // Zeroed timers let the first server tick after re-registration refresh and broadcast
            // at once.
            refreshAt = heartbeatAt = 0f;
        }

        internal static void Migrate(World world)
        {
            if (world.Players == null) world.Players = new List<Progress>();
            if (world.Foregrips == null) world.Foregrips = new List<JaltanixGripSave>();
            JaltanixVerticalForegrip.Migrate(world);
            // A version 3 world with shared quests only gets missing sub-progress filled and
            // Frostbound migrated, with no merge.
            if (world.SharedQuests != null && world.Version >= 3)
            {
                if (world.SharedQuests.Frostbound == null) world.SharedQuests.Frostbound = new FrostboundProgress();
                if (world.SharedQuests.Luminous == null) world.SharedQuests.Luminous = new LuminousProgress();
                FrostboundQuestRules.Migrate(world.SharedQuests.Frostbound);
                return;
            }
            // Every known party slot is an equal initial contribution. Personal
            // slot and HUD unlocks stay personal; other flags are joined and
            // counters take the largest value.
            var source = world.SharedQuests ?? new Progress { Frostbound = new FrostboundProgress() };
            if (source.Frostbound == null) source.Frostbound = new FrostboundProgress();
            // Each stored player's progress is merged into source. Integers take the maximum, and
            // booleans are OR-ed except the three personal unlock flags.
            foreach (var remote in world.Players)
            {
                if (remote == null) continue;
                foreach (var field in ProgressFields)
                {
                    if (field.FieldType == typeof(int)) field.SetValue(source, System.Math.Max((int)field.GetValue(source), (int)field.GetValue(remote)));
                    else if (field.FieldType == typeof(bool) && field.Name != "Slot8Unlocked" && field.Name != "Slot9Unlocked" && field.Name != "AmmoHudUnlocked")
                        field.SetValue(source, (bool)field.GetValue(source) || (bool)field.GetValue(remote));
                }
                if (remote.Fish != null)
                    for (int i = 0; i < System.Math.Min(source.Fish.Length, remote.Fish.Length); i++) source.Fish[i] = System.Math.Max(source.Fish[i], remote.Fish[i]);
                if (remote.Frostbound != null)
                {
                    FrostboundQuestRules.Migrate(remote.Frostbound);
                    foreach (var field in FrostFields)
                    {
                        if (field.FieldType == typeof(bool)) field.SetValue(source.Frostbound, (bool)field.GetValue(source.Frostbound) || (bool)field.GetValue(remote.Frostbound));
                        else if (field.FieldType == typeof(int))
                        {
                            int a = (int)field.GetValue(source.Frostbound), b = (int)field.GetValue(remote.Frostbound);
                            // FishMask, Hunts and Greeted are OR-ed as bit sets, while other
                            // counters take the maximum. For example, a 5 and b 3 give 7 rather
                            // than 5.
                            field.SetValue(source.Frostbound, field.Name == "FishMask" || field.Name == "Hunts" || field.Name == "Greeted" ? a | b : System.Math.Max(a, b));
                        }
                    }
                }
            }
            if (source.Luminous == null) source.Luminous = new LuminousProgress();
            FrostboundQuestRules.Migrate(source.Frostbound);
            world.SharedQuests = source;
            // Setting Version to 3 makes later calls take the early branch and skip this merge.
            world.Version = 3;
        }
    }

    // Builds a static display from the meshes of an item's spawnable prefab;
    // only the inert model is copied.
    internal static class RustwaterDisplay
    {
        internal static void Bind(Transform root, Transform nell, Transform gun)
        {
            // Items 227 and 220 are placed by offsets along nell's right and forward axes, plus
            // height.
            Add(227, root, nell.position + nell.right * -2f + nell.forward * 1.6f + Vector3.up * 1.15f, 1.5f, Quaternion.Euler(0f, 60f, 90f));
            Add(220, root, nell.position + nell.right * -3.3f + Vector3.up * .8f, 1.0f, Quaternion.Euler(0f, 30f, 90f));
        }
        /// <summary>
        /// Returns null when the id has no spawnable prefab. A weapon's Visual is copied when
        /// present, and otherwise the whole prefab.
        /// </summary>
        internal static Transform Add(byte id, Transform root, Vector3 pos, float size, Quaternion rot)
        {
            var prefab = GameInfo.GetSpawnable(id);
            if (!prefab) return null;
            var weapon = prefab.GetComponent<TORTENEX.DLC.JALTANIX.Content.Weapons.JaltanixWeapon>();
            var visual = weapon && weapon.Visual ? weapon.Visual : prefab.transform;
            var holder = new GameObject("JALTANIX actual item display " + id).transform;
            holder.SetParent(root, false); holder.position = pos; holder.rotation = rot;
            var model = new GameObject("Display meshes").transform; model.SetParent(holder, false);
            Bounds? baked = null;
            // Preserve each source model's local transform, including non-uniform
            // scale. The baked bounds below scale the whole display so that its
            // largest side matches the display target.
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers and renderers with no mesh are skipped. A skinned mesh is
                // copied to a plain MeshRenderer.
                if (!renderer.enabled) continue;
                var skinned = renderer as SkinnedMeshRenderer;
                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) continue;
                var copy = new GameObject(renderer.name).transform;
                copy.SetParent(model, false);
                copy.localPosition = visual.InverseTransformPoint(renderer.transform.position);
                copy.localRotation = Quaternion.Inverse(visual.rotation) * renderer.transform.rotation;
                var rs = renderer.transform.lossyScale; var vs = visual.lossyScale;
                copy.localScale = new Vector3(rs.x / vs.x, rs.y / vs.y, rs.z / vs.z);
                copy.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                var b = mesh.bounds;
                // All eight corners of each mesh's bounds are carried into model space to grow the
                // combined bounds.
                foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
                {
                    var point = model.InverseTransformPoint(copy.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(sx, sy, sz))));
                    if (baked == null) baked = new Bounds(point, Vector3.zero); else { var grown = baked.Value; grown.Encapsulate(point); baked = grown; }
                }
            }
            if (baked != null)
            {
                // The largest side is floored at 0.01 so the division stays finite. For example,
                // size 1.5 and largest 0.5 give factor 3, and the center is shifted by -center × 3
                // so the display sits centered on the holder.
                float largest = Mathf.Max(.01f, Mathf.Max(baked.Value.size.x, Mathf.Max(baked.Value.size.y, baked.Value.size.z)));
                float factor = size / largest; model.localScale = Vector3.one * factor;
                model.localPosition = -baked.Value.center * factor;
            }
            return holder;
        }
    }

    internal static class RustwaterEconomy
    {
        internal const int Pocket8 = 265000, Pocket9 = 575000;
        /// <summary>
        /// True only while the current island's scene is JALTANIX_Island_06.
        /// </summary>
        internal static bool Active { get { return Island.CurIsland && Island.CurIsland.gameObject.scene.name == "JALTANIX_Island_06"; } }
        internal static int WeaponPrice(byte id)
        {
            // Ids other than 240 and 241 return -1.
            switch (id) { case 241: return 750000; case 240: return 550000; default: return -1; }
        }
        /// <summary>
        /// Takes 88% and rounds to the nearest 5000, with midpoints going away from zero. For
        /// example, 100000 gives 17.6 units, rounded to 18, so 90000. Non-positive prices return
        /// unchanged, and a result outside the int range throws OverflowException.
        /// </summary>
        internal static int EquipmentPrice(int price) { return price > 0 ? checked((int)System.Math.Round(price * .88 / 5000.0, System.MidpointRounding.AwayFromZero) * 5000) : price; }
    }

    // Loads the hub presentation materials and meshes from the bundle beside
    // the assembly.
    internal static class RustwaterHubAssets
    {
        private static AssetBundle _bundle;
        internal static Material Wood, Steel, Trim, Accent;
        internal static Mesh Plank, Table;
        internal static void Load()
        {
            // The loader returns early only when the bundle and all six assets are loaded, so a
            // partial load is retried.
            if (_bundle && Wood && Steel && Trim && Accent && Plank && Table) return;
            // The bundle file is expected in the same folder as this assembly.
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(RustwaterHubAssets).Assembly.Location), "tortenex_dlc_jaltanix_hub.bundle"));
            if (!_bundle)
            {
                UnityEngine.Debug.Log("[JALTANIX hub] presentation bundle path: " + path);
                _bundle = AssetBundle.LoadFromFile(path);
            }
            // A bundle that fails to load throws here, and Get throws for any missing named asset.
            if (!_bundle) throw new System.InvalidOperationException("Missing JALTANIX hub presentation bundle: " + path);
            Wood = Get<Material>("HubWood"); Steel = Get<Material>("HubSteel");
            Trim = Get<Material>("HubTrim"); Accent = Get<Material>("HubAccent");
            // The plank mesh passes through RustwaterFurniture.UnitPlank before it is stored.
            Plank = RustwaterFurniture.UnitPlank(Get<Mesh>("HubPlank"));
            Table = Get<Mesh>("RouletteTable");
            UnityEngine.Debug.Log("[JALTANIX hub] presentation assets loaded: HubWood HubSteel HubTrim HubAccent HubPlank RouletteTable");
        }
        private static T Get<T>(string name) where T : UnityEngine.Object
        {
            var value = _bundle.LoadAsset<T>(name);
            if (!value) throw new System.InvalidOperationException("Missing hub asset " + name);
            return value;
        }
        internal static Mesh OriginalMesh(string name)
        {
            Load();
            if (name == "Table") return Table;
            // The three bet model names are remapped. For example, "BetRedModel" loads
            // "NativeRedBet", and other names get the "Native" prefix directly.
            if (name == "BetBlackModel") name = "BlackBet"; if (name == "BetRedModel") name = "RedBet"; if (name == "BetGreenModel") name = "GreenBet";
            return _bundle.LoadAsset<Mesh>("Native" + name);
        }
    }
}
