/*
 * Keeps a flock of up to nine custom birds alive around an island and flies them on the server.
 * The FrostboundPetrels spawner fills nine slots at four fixed centres offset from its own
 * transform, and it respawns dead slots after a long delay. A Harmony prefix on
 * BirdManager.SimulateBird takes over every bird with ID 237 from the stock simulation and calls
 * FrostboundPetrelActor.ServerTick instead. ServerTick runs a timed flight state machine and
 * steers each bird toward a destination that depends on its state, with sphere casts to avoid the
 * level. The actor's Update runs on each peer for death cleanup, calls and wing flapping, and on
 * clients that are not the server it eases the bird toward the server pose.
 */
using System.Collections.Generic;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

internal sealed class FrostboundPetrelActor : MonoBehaviour
{
    /// <summary>
    /// Maintained by OnEnable and OnDisable; ServerTick counts the other members in Notice, Circle
    /// or Dive so a patrolling bird joins an attack only while fewer than two others are engaged.
    /// </summary>
    internal static readonly HashSet<FrostboundPetrelActor> Live = [];
    internal enum Flight { Patrol, Notice, Circle, Dive, Rise, Retreat, Perch, Takeoff }
    internal Vector3 Home, Perch;
    internal int Index;
    internal float NextAggro;
    private Bird bird;
    private Transform left, right;
    private AudioSource voice;
    private Player target;
    private Vector3 strike, previous;
    /// <summary>
    /// deadAt below zero means death has not been seen yet; until is the end time of the current
    /// state; callAt is the time of the next ambient call.
    /// </summary>
    private float deadAt = -1f, until, callAt;
    private int previousHp;
    internal Flight State { get; private set; }
    private void Awake () { bird = GetComponent<Bird>(); Transform v = transform.Find("FrostboundVisual"); if (v) { left = v.Find("LeftWing"); right = v.Find("RightWing"); } voice = FrostboundAudio.Source(gameObject); voice.maxDistance = 90f; voice.minDistance = 5f; }
    private void OnEnable () { Live.Add(this); }
    private void OnDisable () { Live.Remove(this); }
    /// <summary>
    /// The first ambient call is staggered by index, so index 3 first calls after 15 + 15 = 30 s.
    /// </summary>
    private void Start () { previous = transform.position; previousHp = bird._hp.Value; callAt = Time.time + 15f + Index * 5f; }
    private void Call (float pitch, float volume) { AudioClip clip = FrostboundPack.Instance.SoundClip("PetrelCall"); if (!clip) return; voice.pitch = pitch; voice.PlayOneShot(clip, volume); }
    private void Update()
    {
        if (!bird) return;
        if (bird._hp.Value <= 0)
        {
            if (deadAt < 0f) { deadAt = Time.time; Call(0.65f, 0.28f); }
            // Only the server removes the corpse, 300 s after death, and only if it has not been
            // held.
            if (bird.IsServerInitialized && !bird.HasBeenHeld && Time.time - deadAt > 300f) bird.DestroyItem();
            return;
        }
        // The baseline moves only when hp drops, so each loss of hp plays one hurt call.
        if (previousHp > bird._hp.Value) { Call(1.3f, 0.2f); previousHp = bird._hp.Value; }
        if (!bird.IsServerInitialized && bird.IsClientInitialized)
        {
            Vector3 serverPose = bird.ServerPos;
            // A zero server pose is skipped. Otherwise the bird moves at most 24 units per second,
            // and its facing follows the distance moved since the last frame.
            if (serverPose != Vector3.zero) transform.position = Vector3.MoveTowards(transform.position, serverPose, 24f * Time.deltaTime);
            Face(transform.position - previous, Time.deltaTime);
        }
        previous = transform.position;
        if (left && right)
        {
            // Wings beat in the active states, or whenever the slow sine is above -0.25; the rest
            // of the time the bird glides.
            bool up = State == Flight.Dive || State == Flight.Rise || State == Flight.Takeoff || State == Flight.Notice || Mathf.Sin(Time.time * 0.25f + Index) > -0.25f;
            // Perched wings hold at 64°, beating wings swing ±32°, and gliding wings sway ±4°; the
            // right wing mirrors the left.
            float angle = State == Flight.Perch ? 64f : up ? Mathf.Sin((Time.time + Index * 0.7f) * 11f) * 32f : Mathf.Sin(Time.time + Index) * 4f;
            left.localRotation = Quaternion.Euler(0f, 0f, angle);
            right.localRotation = Quaternion.Euler(0f, 0f, -angle);
        }
        // Later calls repeat every 28 s plus 3 s per index, so index 2 calls every 34 s.
        if (Time.time > callAt) { callAt = Time.time + 28f + Index * 3f; Call(1f, 0.09f); }
    }
    /// <summary>
    /// Ignores near-zero motion so the bird does not snap to a random heading, and turns at most
    /// 300° per second.
    /// </summary>
    private void Face (Vector3 velocity, float dt) { if (velocity.sqrMagnitude < 0.0001f) return; Quaternion q = Quaternion.LookRotation(velocity.normalized, Vector3.up); transform.rotation = Quaternion.RotateTowards(transform.rotation, q, 300f * dt); }
    private void Enter (Flight state, float duration) { State = state; until = Time.time + duration; }
    internal void ServerTick()
    {
        // Home is assigned by the spawner after Spawn, so a zero Home skips the tick. dt is capped
        // at 0.05 s so a frame hitch cannot cause one large jump.
        if (Home == Vector3.zero || !bird.IsServerInitialized || bird._hp.Value <= 0) return;
        float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
        Vector3 current = transform.position;
        // The target is dropped when it is no longer initialized, is dead, or is more than 92
        // units from Home.
        if (target && (!target.IsServerInitialized || target.Vitals.Health <= 0 || Vector3.Distance(target.Transform.position, Home) > 92f)) target = null;
        // Losing the target mid-attack sends the bird to Retreat; Patrol, Perch and Takeoff do not
        // need one, and a bird already in Retreat keeps its timer.
        if (target == null && State != Flight.Patrol && State != Flight.Perch && State != Flight.Takeoff && State != Flight.Retreat) Enter(Flight.Retreat, 2f);
        if (State == Flight.Patrol && now >= NextAggro)
        {
            Player found = FaunaPack.Nearest(Home, 68f);
            int busy = 0;
            foreach (FrostboundPetrelActor other in Live) if (other && other != this && (other.State == Flight.Notice || other.State == Flight.Circle || other.State == Flight.Dive)) busy++;
            // Notice lasts 0.65 s plus 0.06 s per index; for index 4 that is 0.89 s.
            if (found && busy < 2) { target = found; Enter(Flight.Notice, 0.65f + Index * 0.06f); Call(1.1f, 0.25f); }
            else NextAggro = now + Random.Range(3f, 7f);
        }
        if (State == Flight.Notice && now >= until) Enter(Flight.Circle, 1.4f + Index * 0.1f);
        // The dive aims at a point one unit above where the target stands when circling ends, and
        // the point does not follow the target afterwards.
        if (State == Flight.Circle && now >= until) { if (target) { strike = target.Transform.position + Vector3.up; Enter(Flight.Dive, 2.4f); Call(1.4f, 0.35f); } else Enter(Flight.Retreat, 2f); }
        if (State == Flight.Dive && now >= until) Enter(Flight.Rise, 1.8f);
        if (State == Flight.Rise && now >= until) Enter(Flight.Retreat, 2.2f);
        // Only Retreat clears the target and delays the next search by 5 to 8 s.
        if (State == Flight.Retreat && now >= until) { target = null; NextAggro = now + Random.Range(5f, 8f); Enter(Flight.Patrol, 0f); }
        float phase = now * 0.24f + Index * 1.7f;
        // Patrol orbits Home on a 17 by 14 ellipse with a 2-unit bob, and each index is offset by
        // 1.7 rad so birds spread out.
        Vector3 destination = Home + new Vector3(Mathf.Cos(phase) * 17f, Mathf.Sin(phase * 0.7f) * 2.0f, Mathf.Sin(phase) * 14f);float speed = 15f;
        if ((State == Flight.Notice || State == Flight.Circle) && target) { destination = target.Transform.position + new Vector3(Mathf.Cos(phase) * 9f, 12f, Mathf.Sin(phase) * 9f); speed = 18f; }
        if (State == Flight.Dive) { destination = strike; speed = 33f; }
        if (State == Flight.Rise || State == Flight.Retreat) { destination = Home + Vector3.up * 13f; speed = 23f; }
        // Only indices 5 and up perch, and only while the slow sine tops 0.93; a perch lasts 4 s
        // and is followed by a 2 s takeoff.
        if (State == Flight.Patrol && Index >= 5 && Mathf.Sin(now * 0.06f + Index) > 0.93f) { destination = Perch; Enter(Flight.Perch, 4f); }
        if (State == Flight.Perch) { destination = Perch; speed = 7f; if (now >= until) Enter(Flight.Takeoff, 2f); }
        if (State == Flight.Takeoff) { destination = Home + Vector3.up * 11f; speed = 18f; if (now >= until) Enter(Flight.Patrol, 0f); }
        // Keeps the destination 4 units above the floor and 6 above the water, or 0.65 and 1.2
        // while diving; perching skips the floor check.
        if (State != Flight.Perch && FrostboundGrounding.Floor(destination, out RaycastHit floor)) destination.y = Mathf.Max(destination.y, floor.point.y + (State == Flight.Dive ? 0.65f : 4f));
        destination.y = Mathf.Max(destination.y, WaterManager.WaterHeight + (State == Flight.Dive ? 1.2f : 6f));
        Vector3 direction = destination - current;
        if (direction.sqrMagnitude < 0.01f) return;
        direction.Normalize();
        // An obstacle within 5 units tilts the heading upward by up to 2 rad per second.
        if (Physics.SphereCast(current, 0.55f, direction, out RaycastHit ahead, 5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) direction = Vector3.RotateTowards(direction, Vector3.up, 2f * dt, 0).normalized;
        Vector3 next = current + direction * speed * dt;
        // The step is skipped, leaving the bird in place, if a slightly thinner cast hits
        // something within this frame's travel.
        if (!Physics.SphereCast(current, 0.48f, direction, out ahead, speed * dt, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) transform.position = next;
        Face(transform.position - current, dt);
        // A hit needs the bird within 2.1 units of the point above the target and a clear line to
        // the target; the bird then rises for 1.8 s and deals 24 damage with knockback.
        if (State == Flight.Dive && target && Vector3.Distance(transform.position, target.Transform.position + Vector3.up) < 2.1f && !Physics.Linecast(current, target.Transform.position, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
        {
            State = Flight.Rise; until = now + 1.8f; JaltanixBirdStealing.TryHeld(bird, target); Call(1.45f, 0.4f); Server.Instance.HitPlayer(target, 24, direction * 6f + Vector3.up * 2f, transform.position, 3);
        }
        bird.SetAnimState(State == Flight.Dive ? (byte)2 : State == Flight.Perch ? (byte)4 : (byte)1); bird.SetSpeed(speed);
    }
}
internal sealed class FrostboundPetrels : MonoBehaviour
{
    /// <summary>
    /// Cluster centres are offsets from the spawner's position.
    /// </summary>
    private static readonly Vector3[] Centres = [new(-115f, 19f, -163f), new(105f, 22f, -160f), new(-45f, 22f, 20f), new(53f, 35f, 69f)];
    private readonly Bird[] birds = new Bird[9];
    private readonly float[] next = new float[9];
    private readonly bool[] dead = new bool[9];
    internal static void Install (Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(BirdManager), "SimulateBird"), prefix: new HarmonyMethod(typeof(FrostboundPetrels), nameof(Simulate)));
    }

    private static bool Simulate(Bird bird)
    {
        // Birds of other IDs fall through to the original method. Returning false skips the stock
        // simulation for every ID 237 bird, including ticks where no actor runs.
        if (bird.ID != 237) return true;
        FrostboundPetrelActor actor = bird.GetComponent<FrostboundPetrelActor>();
        // The flight tick is skipped on any frame where JaltanixBirdStealing.Tick returns true for this
        // bird.
        if (actor && bird.IsServerInitialized && bird._hp.Value > 0 && !JaltanixBirdStealing.Tick(bird)) actor.ServerTick();
        return false;
    }
    /// <summary>
    /// The first spawns are staggered by 2.5 s per slot after an initial 3 s.
    /// </summary>
    private void Start () { for (int i = 0; i < next.Length; i++) next[i] = Time.time + 3f + i * 2.5f; }
    private void Update()
    {
        FrostboundPack pack = FrostboundPack.Instance;
        if (pack == null || !pack.Ready || !pack.Island || !pack.Net.IsServerStarted) return;
        int alive = 0;
        foreach (Bird bird in birds) if (bird && bird._hp.Value > 0 && !bird.IsDestroying) alive++;
        for (int i = 0; i < birds.Length; i++)
        {
            Bird bird = birds[i];
            if (bird && bird._hp.Value > 0 && !bird.IsDestroying) { dead[i] = false; continue; }
            // The first frame a slot's bird is seen dead or destroying starts a respawn delay of
            // 600 to 840 s.
            if (bird && !dead[i]) { dead[i] = true; next[i] = Time.time + Random.Range(600f, 840f); }
            if (Time.time < next[i] || alive >= 9) continue;
            // Slots 0–3 go in pairs to clusters 0 and 1, slots 4–6 to cluster 2, and slots 7–8 to
            // cluster 3. For example, i = 5 gives cluster 2, slot 1, which is 3 units along x.
            int cluster = i < 4 ? i / 2 : i < 7 ? 2 : 3, slot = i < 4 ? i % 2 : i < 7 ? i - 4 : i - 7;
            Vector3 sky = transform.position + Centres[cluster] + new Vector3(slot * 3f, 0, 0);
            if (FrostboundGrounding.Floor(sky, out RaycastHit hit)) sky.y = Mathf.Max(sky.y, hit.point.y + 8f);
            sky.y = Mathf.Max(sky.y, WaterManager.WaterHeight + 9f);
            // A blocked spawn point is retried 30 s later.
            if (Physics.CheckSphere(sky, 1.5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) { next[i] = Time.time + 30f; continue; }
            Bird spawned = (Bird)pack.Spawn(237, sky);
            FrostboundPetrelActor actor = spawned.GetComponent<FrostboundPetrelActor>();
            actor.Home = sky; actor.Perch = sky + new Vector3(5f, 0, 3); actor.Index = i; actor.NextAggro = Time.time + 8f + i * 3f;
            // MaxValue stops respawning until a death sets a new timer.
            birds[i] = spawned; dead[i] = false; alive++; next[i] = float.MaxValue;
        }
    }
    /// <summary>
    /// Removes the spawned birds that are still alive when the spawner is destroyed.
    /// </summary>
    private void OnDestroy () { foreach (Bird bird in birds) if (bird && !bird.IsDestroying) bird.DestroyItem(); }
}
