/*
 * Runs a shared island clock: the server counts time since Start, derives a bloom flag from it and
 * broadcasts both every 0.25 s, while clients adopt the received value and extrapolate it with
 * unscaled time. From that clock every peer phases a 70-second tide cycle and a 53-second
 * toxic-cloud cycle shifted by 29 seconds, playing warnings and animating visuals; only the server
 * deals hazard damage, pulls swimmers and spawns wild fauna. Explore applies marker interactions
 * to per-player progress bits. The other types feed native wave settings to shaders, disable atoll
 * water colliders, and build normalized kraken loot visuals with floor placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

using static TORTENEX.DLC.JALTANIX.Content.Island8.LuminousDefinitions;

using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
namespace TORTENEX.DLC.JALTANIX.Content.Island8;

internal sealed class LuminousWorld : MonoBehaviour
{
    /// <summary>
    /// Checked only in SpawnFauna: nothing spawns once six free ordinary actors are alive, and a
    /// species drops out of the pool once one free actor of it is alive.
    /// </summary>
    private const int WildFishPopulationLimit = 6;
    private const int WildFishPerSpeciesLimit = 1;
    internal static bool Bloom;
    /// <summary>
    /// Single active instance, used by the static Receive callback and checked by OnDestroy.
    /// </summary>
    private static LuminousWorld live;
    private LuminousPack pack;
    /// <summary>
    /// started is the server's Time.time at Start; elapsed and received hold the last broadcast
    /// clock and the unscaled time it arrived; send is the next broadcast time.
    /// </summary>
    private float started, elapsed, received, send;
    private float spawnAt;
    private float currentAt, coralAt;
    /// <summary>
    /// Cycle indices of the last cleared hit sets and last played warnings; -1 makes cycle 0 count
    /// as new.
    /// </summary>
    private int lastTide = -1, lastToxic = -1, tideSound = -1, toxicSound = -1;
    /// <summary>
    /// One set per cycle holds both events: ObjectId marks damage dealt and -ObjectId-1 marks the
    /// warning sent, so id 0 maps to 0 and -1 without colliding.
    /// </summary>
    private readonly HashSet<int> tideHits = []; private readonly HashSet<int> toxicHits = [];
    private AudioSource warning; private Transform tide, cloud; private Renderer[] bloomCoral; private MaterialPropertyBlock block;

    private void Start()
    {
        pack = LuminousPack.Instance; live = this; started = Time.time; spawnAt = Time.time + 25f;
        block = new MaterialPropertyBlock(); gameObject.AddComponent<LuminousSurface>();
        // The writer and reader must keep the same field order, a single followed by a boolean, or
        // clients decode garbage.
        GenericWriter<LuminousWorldClock>.SetWrite((w, p) => { w.WriteSingle(p.Elapsed); w.WriteBoolean(p.Bloom); });
        GenericReader<LuminousWorldClock>.SetRead(r => new LuminousWorldClock { Elapsed = r.ReadSingle(), Bloom = r.ReadBoolean() });
        pack.Net.ClientManager.RegisterBroadcast<LuminousWorldClock>(Receive);
        warning = Source("TidalWarning", false, 0.65f); warning.spatialBlend = 1f; warning.minDistance = 12f; warning.maxDistance = 90f;
        tide = pack.Markers["TideVisual"]; cloud = pack.Markers["ToxicVisual"];
        Transform sampleColony = LuminousBloomMarker.FindColony(pack);
        // Renderers under the sample colony are left out, so the emission pulse in Update never
        // overrides them.
        bloomCoral = pack.Island.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("BloomCoral", StringComparison.Ordinal)
            && (!sampleColony || !r.transform.IsChildOf(sampleColony))).ToArray();
    }
    /// <summary>
    /// Looping sources start at once when the clip loads; one-shot sources are returned idle for
    /// PlayOneShot.
    /// </summary>
    private AudioSource Source(string clip, bool loop, float volume) { var o = new GameObject(clip); o.transform.SetParent(transform, false); var s = o.AddComponent<AudioSource>(); s.clip = pack.Audio(clip); s.loop = loop; s.volume = volume; s.playOnAwake = false; if (loop && s.clip) s.Play(); return s; }
    /// <summary>
    /// A host ignores broadcasts because it computes its own clock; NaN or negative values are
    /// dropped so the extrapolated clock cannot go invalid.
    /// </summary>
    private static void Receive(LuminousWorldClock c, Channel channel) { if (!live || live.pack.Net.IsServerStarted || float.IsNaN(c.Elapsed) || c.Elapsed < 0f) return; live.elapsed = c.Elapsed; live.received = Time.unscaledTime; Bloom = c.Bloom; }
    /// <summary>
    /// Example: a client that received 100 at unscaled time 50 reads 100.3 at 50.3. The server
    /// counts scaled time, clients unscaled.
    /// </summary>
    private float Clock => pack.Net.IsServerStarted ? Time.time - started : elapsed + Time.unscaledTime - received;

    private void Update()
    {
        if (!pack.CurrentScene) return;
        float c = Clock;
        LuminousProgress progress = LuminousWorkbench.Progress(null);
        // Bloom holds for the first 45 s of every 150 s (c = 160 gives 10, so bloom), or while bit
        // 1 is accepted but not completed.
        if (pack.Net.IsServerStarted) { Bloom = (c % 150f) < 45f || (progress != null && (progress.Accepted & 1) != 0 && (progress.Completed & 1) == 0); if (Time.time >= send) { send = Time.time + 0.25f; pack.Net.ServerManager.Broadcast(new LuminousWorldClock { Elapsed = c, Bloom = Bloom }, true, Channel.Unreliable); }
            // Integer Range excludes 11, so the next spawn comes 45–55 s later in bloom and 60–70
            // s otherwise.
            Hazards(c); if (Time.time >= spawnAt) { spawnAt = Time.time + (Bloom ? 45 : 60) + UnityEngine.Random.Range(0, 11); SpawnFauna(); }
        }
        // The 29-second shift desynchronizes the hazards: at c = 14 the toxic phase is already 43.
        float tideTime = c % 70f, toxicTime = (c + 29f) % 53f;
        // The cycle index lets the warning sound once per wave while the 58–62 window spans many
        // frames; c = 128 gives phase 58 in cycle 1.
        if (tideTime is >= 58f and < 62f && tideSound != (int)(c / 70f)) { tideSound = (int)(c / 70f); warning.transform.position = pack.Position("TidalZone"); warning.PlayOneShot(pack.Audio("TidalWarning")); }
        if (toxicTime is >= 43f and < 47f && toxicSound != (int)((c + 29f) / 53f)) { toxicSound = (int)((c + 29f) / 53f); warning.transform.position = pack.Position("ToxicCoral"); warning.PlayOneShot(pack.Audio("ToxicWarning")); }
        // The wave appears from 58 to 65 and slides 14 units per second along z; it sits low until
        // 62 and then rises, so at 64 z is -57.
        if (tide) { tide.gameObject.SetActive(tideTime is >= 58f and < 65f); tide.localPosition = new Vector3(-202f, tideTime < 62f ? .1f : 1.5f, -85f + (tideTime - 62f) * 14f); }
        // The cloud grows from 1 toward 2 over 43–47, then jumps to 5 until it hides at 51.
        if (cloud) { cloud.gameObject.SetActive(toxicTime is >= 43f and < 51f); cloud.localScale = Vector3.one * (toxicTime < 47f ? 1f + (toxicTime - 43f) * .25f : 5f); }
        // Throttled to ten updates a second; bloom emission pulses between 1.0 and 1.6, otherwise
        // it stays at 0.22.
        if (Time.time >= coralAt) { coralAt = Time.time + .1f; block.SetFloat("_Emission", Bloom ? 1.3f + Mathf.Sin(c * 2f) * .3f : .22f); foreach (var r in bloomCoral) r.SetPropertyBlock(block); }
        if (pack.Markers.TryGetValue("SonarActive", out Transform sonar) && sonar) sonar.gameObject.SetActive(progress != null && progress.SonarOnline);
        // The tentacle shows only in the last 7 s of each 95-second cycle, and only while the
        // sonar is online and Kraken is not alive.
        if (pack.Markers.TryGetValue("DistantTentacle", out Transform tentacle) && tentacle) tentacle.gameObject.SetActive(progress != null && progress.SonarOnline && !LuminousActor.Alive(Kraken) && c % 95f > 88f);
    }

    private void Hazards(float clock)
    {
        // These indices and phases must match those in Update so server hits line up with client
        // visuals and sounds.
        int tideWave = (int)(clock / 70f), toxicCloud = (int)((clock + 29f) / 53f);
        float tideTime = clock % 70f, toxicTime = (clock + 29f) % 53f;
        // Clearing the sets at a new cycle lets each player be warned once and hit once per wave
        // or cloud.
        if (tideWave != lastTide) { lastTide = tideWave; tideHits.Clear(); } if (toxicCloud != lastToxic) { lastToxic = toxicCloud; toxicHits.Clear(); }
        foreach (Player p in PlayerManager.AlivePlayers)
        {
            if (!LuminousWorkbench.ValidPlayer(p)) continue;
            float dt = Vector3.Distance(p.Transform.position, pack.Position("TidalZone")), dc = Vector3.Distance(p.Transform.position, pack.Position("ToxicCoral"));
            // The warning window is 0.4 s wide, so one frame in range is enough and the set
            // prevents repeats.
            if (tideTime is >= 58f and < 58.4f && dt < 28f && tideHits.Add(-p.ObjectId - 1)) LuminousWorkbench.Send(p, LuminousWorkbench.Text("Вода отступает. Приливная волна — отойди на высокий берег!", "The water retreats. Tidal surge — move to higher ground!"));
            // Only players within 14 units and below zone height plus 2.5 take the hit, pushed
            // forward and upward.
            if (tideTime is >= 62f and < 63.5f && dt < 14f && p.Transform.position.y < pack.Position("TidalZone").y + 2.5f && tideHits.Add(p.ObjectId)) Island7.JaltanixPlayerEquipment.Environmental(() => Server.Instance.RpcLogic___HitPlayer___2449261505(p, 6, Vector3.forward * 8f + Vector3.up * 2f, p.Transform.position, 0, null));
            if (toxicTime is >= 43f and < 43.4f && dc < 16f && toxicHits.Add(-p.ObjectId - 1)) LuminousWorkbench.Send(p, LuminousWorkbench.Text("Коралл ярко вспыхнул. Отойди от облака!", "The coral flares brightly. Step away from the cloud!"));
            if (toxicTime is >= 47f and < 51f && dc < 7f && toxicHits.Add(p.ObjectId)) Island7.JaltanixPlayerEquipment.Environmental(() => Server.Instance.RpcLogic___HitPlayer___2449261505(p, 8, Vector3.zero, Vector3.zero, 0, null));
        }
        // The current runs every 0.5 s, independent of the hazard cycles.
        if (Time.time < currentAt) return; currentAt = Time.time + .5f;
        // Delta points from the player toward this object, so players in the 72–145 horizontal
        // ring at the water surface get a zero-damage push inward.
        foreach (Player p in PlayerManager.AlivePlayers) if (LuminousWorkbench.ValidPlayer(p)) { Vector3 delta = transform.position - p.Transform.position; delta.y = 0f; float d = delta.magnitude; if (d > 72f && d < 145f && p.Transform.position.y < WaterManager.WaterHeight + .4f) Island7.JaltanixPlayerEquipment.Environmental(() => Server.Instance.RpcLogic___HitPlayer___2449261505(p, 0, delta.normalized * .45f, Vector3.zero, 0, null)); }
    }

    private void SpawnFauna()
    {
        // Fauna spawns only for alive valid players; with none, nothing spawns.
        if (LuminousActor.Live.Count(a => a && a.Creature && Ordinary(a.Creature.ID) && LuminousActor.Free(a.Creature)) >= WildFishPopulationLimit) return; Player[] players = PlayerManager.AlivePlayers.Where(LuminousWorkbench.ValidPlayer).ToArray(); if (players.Length == 0) return;
        // A species qualifies if some player is within 130 of its habitat marker and it is under
        // the per-species limit; id 125 is excluded while Kraken is alive.
        bool kraken = LuminousActor.Alive(Kraken); byte[] allowed = OrdinaryIds.Where(id => (id != 125 || !kraken) && players.Any(p => Vector3.Distance(p.Transform.position, pack.Position("Fauna" + Habitat(id))) < 130f) && LuminousActor.Live.Count(a => a && a.Creature && a.Creature.ID == id && LuminousActor.Free(a.Creature)) < WildFishPerSpeciesLimit).ToArray();
        // During bloom, 45% of spawns are restricted to the fixed subset, unless none of it
        // qualifies.
        if (allowed.Length == 0) return; if (Bloom && UnityEngine.Random.value < .45f) { byte[] night = allowed.Where(id => id is 120 or 121 or 125 or 144 or 145).ToArray(); if (night.Length > 0) allowed = night; }
        // Integer Range gives offsets of -6 to 5 on x and z around the habitat marker.
        byte choose = allowed[UnityEngine.Random.Range(0, allowed.Length)]; Vector3 pos = pack.Position("Fauna" + Habitat(choose)); pack.Spawn(choose, pos + new Vector3(UnityEngine.Random.Range(-6, 6), 0f, UnityEngine.Random.Range(-6, 6)));
    }

    /// <summary>
    /// Returns true when the interaction took effect. The marker must exist and the player must be
    /// within 5 units. Salvage keys return the container result without Commit; the other known
    /// keys commit progression on success.
    /// </summary>
    internal static bool Explore(Player p, string key)
    {
        LuminousPack pack = LuminousPack.Instance; if (pack == null || !pack.Markers.TryGetValue(key, out Transform marker) || !marker || !LuminousWorkbench.Near(p, key, 5f)) return false;
        LuminousProgress progress = LuminousWorkbench.Progress(p); LuminousInventory inventory = LuminousWorkbench.Inventory(p); if (progress == null || inventory == null) return false;
        // The suffix after "Salvage" is the container index, so "Salvage3" opens container 3;
        // out-of-range or non-numeric suffixes fail.
        if (key.StartsWith("Salvage", StringComparison.Ordinal)) { if (!int.TryParse(key.Substring(7), out int nest) || nest is < 0 or >= LuminousSalvageRules.ContainerCount) return false; return LuminousContainers.TryOpen(p, nest); }
        if (key == "BloomSample") { if (!Bloom) { LuminousWorkbench.Send(p, LuminousWorkbench.Text("Риф пока спокоен. Дождись цветения.", "The reef is quiet. Wait for the bloom.")); return false; }
            // The sample is granted only the first time, guarded by bit 1; later visits still show
            // the message and commit.
            if ((progress.Investigations & 1) == 0) { progress.Investigations |= 1; inventory.Add("sample", 1); } LuminousWorkbench.Send(p, LuminousWorkbench.Text("В пробе мерцает ритм, похожий на дыхание.", "The sample flickers with a rhythm like breathing."));
        } else if (key == "SonarConsole") { if (progress.SonarOnline) return false; if ((progress.Salvaged & 4) == 0 || (progress.Crafted & 2) == 0 || inventory.Count("sensor") < 1) { LuminousWorkbench.Send(p, LuminousWorkbench.Text("Нужен новый датчик: сначала разбери сонар и изготовь его на верстаке.", "A new sensor is required: strip a sonar and craft the replacement at the workbench.")); return false; } inventory.Add("sensor", -1); progress.SonarOnline = true; LuminousWorkbench.Send(p, LuminousWorkbench.Text("Сонар включён. Размер цели превышает шкалу.", "Sonar online. Target exceeds the scale."));
        } else if (key == "LanternTrace") { progress.Investigations |= 2; LuminousWorkbench.Send(p, LuminousWorkbench.Text("Следы обрываются у воды. Под ней загорается огонёк.", "The tracks stop at the water. A light wakes beneath it."));
        } else if (key == "MantaTrace") { if (!progress.SonarOnline) return false; progress.Investigations |= 4; LuminousWorkbench.Send(p, LuminousWorkbench.Text("Широкая тень. Кораллы срезаны одним взмахом.", "A broad shadow. The coral was cut by a single sweep."));
        } else if (key == "BoneTrace") { progress.Investigations |= 8; LuminousWorkbench.Send(p, LuminousWorkbench.Text("Сегменты тёплые. И только что сдвинулись.", "The segments are warm. And they just moved."));
        } else return false; RustwaterProgression.Commit(); return true;
    }
    /// <summary>
    /// Only the live instance clears live and Bloom, so destroying a stale instance cannot reset a
    /// newer one.
    /// </summary>
    private void OnDestroy() { if (pack?.Net) pack.Net.ClientManager.UnregisterBroadcast<LuminousWorldClock>(Receive); if (live == this) { live = null; Bloom = false; } }
}
internal sealed class LuminousSurface : MonoBehaviour
{
    private UnityEngine.Material nativeWater; private float scale; private UnityEngine.Renderer[] surfaces;
    private void Start()
    {
        // The water manager is reached by reflection; without one the component disables itself
        // and LateUpdate never runs.
        var manager = (WaterManager)HarmonyLib.AccessTools.Field(typeof(WaterManager), "_instance").GetValue(null); if (!manager) { enabled = false; return; }
        nativeWater = FaunaPack.Read<Material>(manager, "_waterMat");
        // The main water's x scale multiplies every wave height in Wave.
        scale = FaunaPack.Read<Transform>(manager, "_mainWater").localScale.x;
        surfaces = LuminousPack.Instance.Island.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.name == "AbyssWater" || r.name == "TurquoiseLagoon").ToArray();
    }
    private Vector4 Wave(int i)
    {
        // Packs one native wave into a vector: direction in x and z scaled by frequency, then
        // gradient speed, then height times scale.
        Vector3 d = ((Vector3)nativeWater.GetVector("_Wave_Direction_" + i)).normalized * nativeWater.GetFloat("_Wave_Frequency_" + i);
        return new Vector4(d.x, d.z, nativeWater.GetFloat("_Gradient_Speed_" + i), nativeWater.GetFloat("_Wave_Height_" + i) * scale);
    }
    private void LateUpdate()
    {
        if (!nativeWater) return;
        Shader.SetGlobalVector("_JaltanixWave1", Wave(1)); Shader.SetGlobalVector("_JaltanixWave2", Wave(2));
        // Adding the native wave offset keeps the shader time in phase with the native water.
        float offset = (float)HarmonyLib.AccessTools.Field(typeof(WaterManager), "_waveOffset").GetValue(null);
        Shader.SetGlobalVector("_JaltanixWater", new Vector4(Time.time + offset, scale, WaterManager.WaterHeight, 0f));
        // The island water surfaces render only while the camera is above the local water height;
        // a missing camera hides them.
        var cam = GameInfo.CurCamera; bool inside = cam && cam.transform.position.y > WaterManager.GetWaterHeight(cam.transform.position);
        foreach (var r in surfaces) if (r) r.enabled = inside;
    }
}
public static class LuminousWaterCollisionRules
{
    public static bool Surface(string name) { return name == "AbyssWater" || name == "TurquoiseLagoon"; }
    /// <summary>
    /// Disables every enabled collider on rendered AbyssWater or TurquoiseLagoon meshes under
    /// LuminousAtoll and returns the count; it returns 0 with no island or atoll, and on repeat
    /// calls.
    /// </summary>
    public static int Apply(Transform island)
    {
        int n = 0; Transform a = island ? island.Find("LuminousAtoll") : null; if (!a) return 0;
        foreach (var f in a.GetComponentsInChildren<MeshFilter>(true)) if (Surface(f.name) && f.GetComponent<Renderer>() != null)
            foreach (var c in f.GetComponents<Collider>()) if (c.enabled) { c.enabled = false; ++n; } return n;
    }
}
public static class LuminousKrakenGeometry
{
    public static GameObject Create(GameObject kraken, bool arm, out Mesh icon)
    {
        if (!kraken) throw new ArgumentNullException("kraken");
        var o = new GameObject("LuminousVisual");
        var b = new GameObject("Body").transform;
        b.SetParent(o.transform, false);
        if (arm)
        {
            var root = kraken.transform.Find("TentacleRoot0");
            if (!root) throw new InvalidOperationException("Kraken tentacle hierarchy missing");
            // Cast enumerates direct children only: arm and glow pieces skip 3 and take 2, suckers
            // skip 6 and take 4.
            foreach (string name in new[] { "TentacleArm", "TentacleGlow", "Sucker" })
                foreach (Transform child in root.Cast<Transform>().Where(t => t.name == name).Skip(name == "Sucker" ? 6 : 3).Take(name == "Sucker" ? 4 : 2))
                    UnityEngine.Object.Instantiate(child.gameObject, b, false);
        }
        else
        {
            var mantle = kraken.transform.Find("Body/AbyssMantle");
            if (!mantle) throw new InvalidOperationException("Kraken mantle hierarchy missing");
            UnityEngine.Object.Instantiate(mantle.gameObject, b, false);
        }
        MeshFilter[] parts = b.GetComponentsInChildren<MeshFilter>(true);
        if (parts.Length == 0) throw new InvalidOperationException("Empty Kraken fragment");
        // The first-vertex flag keeps a default Bounds from wrongly encapsulating the origin.
        Bounds bounds = default; bool first = true;
        foreach (var f in parts) foreach (var v in f.sharedMesh.vertices)
        {
            Vector3 local = o.transform.InverseTransformPoint(f.transform.TransformPoint(v));
            if (first) { bounds = new Bounds(local, Vector3.zero); first = false; }
            else bounds.Encapsulate(local);
        }
        float extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // The largest extent becomes 2.4 for an arm or 1.8 for a mantle; an arm 6 units long gets
        // scale 0.4 and is recentered on o.
        float scale = (arm ? 2.4f : 1.8f) / extent;
        b.localScale = Vector3.one * scale;
        b.localPosition = -bounds.center * scale;
        icon = new Mesh { name = arm ? "Kraken tentacle section" : "Kraken mantle chunk" };
        icon.CombineMeshes(parts.Select(f => new CombineInstance { mesh = f.sharedMesh,
            transform = o.transform.worldToLocalMatrix * f.transform.localToWorldMatrix }).ToArray(), true, true);
        icon.RecalculateBounds();
        return o;
    }
    public static Vector3 Offset(int slot)
    {
        if (slot < 0 || slot >= 6) throw new ArgumentOutOfRangeException("slot");
        // A 3×2 grid 4 units apart: slot % 3 gives x of -4, 0 or 4; slots 0–2 sit at z -4 and
        // slots 3–5 at z 4, so slot 4 gives (0, 0, 4).
        return new Vector3((slot % 3 - 1) * 4, 0f, (slot / 3 == 0 ? -1 : 1) * 4);
    }
    public static Vector3 Ground(Vector3 near, Vector3 arena, int levelMask)
    {
        // Rays run from 12 above to 16 below near, nearest first; the first near-flat hit within 3
        // units of the arena height wins, otherwise it throws.
        foreach (RaycastHit hit in Physics.RaycastAll(near + Vector3.up * 12f, Vector3.down, 28f, levelMask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            if (hit.normal.y > .8f && Mathf.Abs(hit.point.y - arena.y) < 3f) return hit.point;
        throw new InvalidOperationException("No safe Kraken loot floor at " + near);
    }
}
