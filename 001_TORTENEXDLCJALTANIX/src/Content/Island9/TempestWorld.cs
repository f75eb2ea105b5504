/*
 * Runs the island's living world on each client and, when hosting, its spawning. Start adds rain
 * and sea-spray particles and a TempestWeather component. Update keeps the rain and spray with the
 * local player. Every half second it removes salvage objects whose shared state is consumed. On
 * the server it also, every 18 seconds, spawns ordinary fish near players and tries the first
 * nearby unspawned encounter. TryBaitGuardian is the bait-triggered summon path, and GuardianDied
 * sets the two-minute cooldown.
 */
using System.Linq;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal sealed class TempestWorld : MonoBehaviour
    {
        private TempestPack pack;
        private float spawn, refresh;
        /// <summary>
        /// One flag per salvage index 0 to 23, so each salvage object is hidden and destroyed only
        /// once.
        /// </summary>
        private readonly bool[] removed = new bool[24];
        /// <summary>
        /// Indexed by id - 160. Once an encounter is summoned or proximity-spawned successfully,
        /// proximity spawning skips it for this component's life.
        /// </summary>
        private readonly bool[] encounterSpawned = new bool[4];
        private readonly float[] guardianReady = new float[4];
        private ParticleSystem rain, mist;
        private Material rainMat;
        private float started;
        private void Start()
        {
            // The first server spawn pass waits 12 seconds after start.
            pack = TempestPack.Instance; started = Time.time; spawn = Time.time + 12f;
            CreateWeather();
            gameObject.AddComponent<TempestWeather>();
        }
        private void CreateWeather()
        {
            rainMat = new Material(Shader.Find("Sprites/Default")) { color = new Color(.55f, .7f, .84f, .25f) };
            rain = Particles("Storm rain", 900, .05f, 1.8f, 35);
            var shape = rain.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(75, 3, 75);
            var vel = rain.velocityOverLifetime; vel.enabled = true; vel.x = new ParticleSystem.MinMaxCurve(5f); vel.y = new ParticleSystem.MinMaxCurve(-28f); vel.z = new ParticleSystem.MinMaxCurve(3f);
            mist = Particles("Passing sea spray", 70, 4f, 6f, 0);
            shape = mist.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(80, 3, 80);
            vel = mist.velocityOverLifetime; vel.enabled = true; vel.x = new ParticleSystem.MinMaxCurve(4); vel.y = new ParticleSystem.MinMaxCurve(.2f); vel.z = new ParticleSystem.MinMaxCurve(1);
            rain.Play(); mist.Play();
        }
        private ParticleSystem Particles(string name, int maximum, float size, float life, float speed)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.maxParticles = maximum; main.startLifetime = life; main.startSize = size; main.startSpeed = speed; main.startColor = new Color(.55f, .7f, .85f, .2f); main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The rate fills 60% of the particle cap at steady state; e.g. 900 particles living
            // 1.8 s give 300 per second. For rain, Update later overrides this rate.
            var emission = ps.emission; emission.rateOverTime = maximum / life * .6f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = rainMat;
            return ps;
        }
        private void Update()
        {
            if (!pack.CurrentScene) return;
            var local = Player.LocalPlayer;
            // weather swings between 0.35 and 1 with a sine period of about 182 seconds (29 times
            // 2 pi), scaling rain up to 350 particles per second.
            float weather = .35f + .65f * (.5f + .5f * Mathf.Sin((Time.time - started) / 29f));
            if (local)
            {
                bool indoor = Vector3.Distance(local.Transform.position, pack.Position("Hub")) < 52f;
                var emission = rain.emission; emission.rateOverTime = indoor ? 0 : 350f * weather;
                // Rain falls from a box 24 units above the local player, and spray sits just above
                // the water surface under them.
                rain.transform.position = local.Transform.position + Vector3.up * 24f;
                mist.transform.position = new Vector3(local.Transform.position.x, WaterManager.WaterHeight + 1f, local.Transform.position.z);
            }
            // Everything below runs at most twice per second.
            if (Time.time < refresh) return;
            refresh = Time.time + 0.5f;
            var q = TempestState.Get();
            // A salvage slot is removed once the Island8 salvage rules report its SalvageReady
            // value as consumed; both possible object names are looked up.
            if (q != null) for (int i = 0; i < removed.Length; i++) if (!removed[i] && q.SalvageReady.TryGetValue("Salvage" + i, out var next) && Island8.LuminousSalvageRules.Consumed(next))
                {
                    // Deactivating first hides the object at once, because Destroy only takes
                    // effect at the end of the frame.
                    removed[i] = true; foreach (var n in new[] { transform.Find("Stormbreak Archipelago/SalvageContainer" + i.ToString("00")), transform.Find("Tempest Salvage" + i) }) if (n) { n.gameObject.SetActive(false); Destroy(n.gameObject); }
                }
            // Spawning happens only on the server.
            if (!pack.Net.IsServerStarted || Time.time < spawn) return;
            spawn = Time.time + 18; var players = PlayerManager.AlivePlayers.Where(TempestServices.Valid).ToArray(); if (players.Length == 0) return;
            // Ordinary fish are added only while fewer than 8 free ordinary actors are live.
            if (TempestActor.Live.Count(a => a && TempestDefinitions.Ordinary(a.Creature.ID) && TempestActor.Free(a.Creature)) < 8)
            {
                // Candidates are fish points 0 to 9 within 90 units of a valid player whose
                // species (First + i) is not already alive; one is chosen at random.
                var nearby = Enumerable.Range(0, 10).Where(i => players.Any(p => Vector3.Distance(p.Transform.position, pack.Position("Fish" + i)) < 90f) && !TempestActor.Alive((byte)(TempestDefinitions.First + i))).ToArray();
                if (nearby.Length > 0) { int i = nearby[UnityEngine.Random.Range(0, nearby.Length)]; pack.Spawn((byte)(TempestDefinitions.First + i), pack.Position("Fish" + i)); }
            }
            // Only the first encounter point within 45 units of a player is tried per pass. Its
            // flag is set only if the spawn is server-initialized, so a failed spawn is retried 18
            // seconds later.
            if (!HasEncounter()) for (int i = 0; i < 4; i++) if (players.Any(p => Vector3.Distance(p.Transform.position, pack.Position("Encounter" + i)) < 45f) && !encounterSpawned[i]) { var fish = pack.Spawn((byte)(160 + i), pack.Position("Encounter" + i)); encounterSpawned[i] = fish && fish.IsServerInitialized; break; }
        }
        /// <summary>
        /// An encounter is active when a boss is set, or when any encounter-id item has health
        /// above zero and is not being destroyed or deinitialized.
        /// </summary>
        internal static bool HasEncounter() => BossManager.Boss || ItemManager.Items.Values.Any(i => i && i.Creature && TempestDefinitions.Encounter(i.ID) && i.Creature._hp.Value > 0 && !i.IsDestroying && !i.IsDeinitializing);
        /// <summary>
        /// Only ids from Ray to Crownmaw get the 120-second cooldown, stored at index id - Ray.
        /// </summary>
        internal void GuardianDied(byte id) { if (id >= TempestDefinitions.Ray && id <= TempestDefinitions.Crownmaw) guardianReady[id - TempestDefinitions.Ray] = Time.time + 120f; }
        internal bool TryBaitGuardian(Player player, byte id, Vector3 bait, out string reason)
        {
            reason = ""; var quest = TempestState.Get();
            // Bit 1 of Completed must be set before any guardian can be baited.
            if (!pack.Net.IsServerStarted || !TempestServices.Valid(player) || !TempestState.Access || quest == null || (quest.Completed & 1) == 0)
            { reason = TempestServices.T("Сначала заверши исследование крепости и восстановление помпы.", "Complete the fortress survey and pump quest first."); return false; }
            if (id < TempestDefinitions.Ray || id > TempestDefinitions.Crownmaw) { reason = TempestServices.T("Здесь нет штормового стража. Ищи канал, гавань, затопленную крепость или внешнюю глубину.", "No guardian here. Fish the channel, harbor, flooded keep or outer deep."); return false; }
            if (HasEncounter()) { reason = TempestServices.T("Бой со стражем уже идёт. Наживка сохранена.", "An encounter is already active. Bait preserved."); return false; }
            // Also refused while a dead guardian of this id still lies in the world, neither held
            // nor in an inventory.
            if (Time.time < guardianReady[id - 160] || ItemManager.Items.Values.Any(i => i && i.ID == id && i.Creature && i.Creature._hp.Value <= 0 && !i.IsDestroying && !i.SyncedHolder && !i.IsInInventory))
            { reason = TempestServices.T("Страж ещё не вернулся. Забери добычу и дай воде успокоиться.", "The guardian has not returned. Collect its remains and let the water settle."); return false; }
            Vector3 position = pack.Position("Encounter" + (id - 160));
            // Only the Eel follows the bait: when the cast lands more than 65 units from its
            // point, it rises 7 units below the bait instead.
            if (id == TempestDefinitions.Eel && Vector3.Distance(position, bait) > 65f) position = bait + Vector3.down * 7f;
            // Keeps the spawn below the surface by at least 10 for Crownmaw, 6 for Eel and 2
            // otherwise; e.g. an Eel point at water height + 3 moves to water height - 6.
            position.y = Mathf.Min(position.y, WaterManager.WaterHeight - (id == TempestDefinitions.Crownmaw ? 10f : id == TempestDefinitions.Eel ? 6f : 2f));
            // A 2-unit sphere test against level geometry rejects spawns inside terrain.
            if (Physics.CheckSphere(position, 2f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            { reason = TempestServices.T("Место входа перекрыто. Забрось в открытую воду.", "The entry is obstructed. Cast into open water."); return false; }
            var boss = pack.Spawn(id, position);
            // A spawn that is not server-initialized or is already dead is destroyed again, and
            // the bait is kept.
            if (!boss || !boss.IsServerInitialized || !boss.Creature || boss.Creature._hp.Value <= 0)
            { if (boss) boss.DestroyItem((byte)0, 255); reason = TempestServices.T("Призыв не удался. Наживка сохранена.", "Summon failed. Bait preserved."); return false; }
            // Success records the summoner, blocks proximity spawning for this slot and starts the
            // 120-second cooldown.
            boss.GetComponent<TempestActor>().EngagedBy = player; encounterSpawned[id - 160] = true; guardianReady[id - 160] = Time.time + 120f; return true;
        }
        private void OnDestroy() { if (rainMat) Destroy(rainMat); }
    }
}
