/*
 * Runs this island's hooked fish and boss creatures. On the server, FixedUpdate picks a target,
 * advances a timed combat state machine, moves the rigidbody kinematically and checks each
 * action's hit zones against players. On every peer, LateUpdate animates bones, audio and
 * procedural warning and attack meshes from the same action, start time and target point. The
 * server broadcasts a FrostboundPose every quarter second, and Receive writes it into the client's
 * copy, turning remaining times into local clock values so both sides draw matching telegraphs.
 * Register must run before poses can be read; Shutdown undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Managing;
using FishNet.Serializing;
using FishNet.Transporting;
using TORTENEX.DLC.JALTANIX.Core;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;

/// <summary>
/// In FixedUpdate, creature IDs up to 208 only get hooked-fish impulses, while 209–213 run the
/// server brain. The byte field action selects both the hit zone in Attack and the visuals in
/// Cosmetics, so the two must stay in step for every action number.
/// </summary>
internal sealed class FrostboundActor : MonoBehaviour
{
    /// <summary>
    /// Brain states are sent as a byte, and Receive rejects values above 19, the last member.
    /// Appending or reordering members changes what clients decode.
    /// </summary>
    internal enum CombatState : byte
    {
        Idle, AcquireTarget, Chase, Position, Telegraph, Attack, Cooldown, Recover,
        Dead, FlyingCircle, BreathSetup, Breath, ShardVolley, DiveSetup, Dive, Land,
        GroundCombat, GroundAttack, GroundTelegraph, TakeOff
    }

    /// <summary>
    /// Holds one per-instance copy of an eel mesh: Rest keeps the undeformed vertices, and Current
    /// is the scratch buffer written back each frame.
    /// </summary>
    private sealed class EelShape
    {
        internal Mesh Mesh;
        internal Vector3[] Rest;
        internal Vector3[] Current;
        internal Transform Part;
    }

    /// <summary>
    /// Every enabled or started actor, used by Receive to find a pose's owner by ObjectId and by
    /// DiagnosticTick. Entries are removed in OnDestroy and all at once in Shutdown.
    /// </summary>
    internal static readonly HashSet<FrostboundActor> Live = new HashSet<FrostboundActor>();
    private static NetworkManager net;
    internal Creature Creature;
    internal Player CaughtBy;
    /// <summary>
    /// Client-side unscaled time of the last accepted pose. LocalEncounter treats the encounter as
    /// live for 2 seconds after it.
    /// </summary>
    internal float EncounterReceived = -1f;
    internal int EncounterTarget = -1;
    public bool Temporary;
    /// <summary>
    /// born starts the minion lifetime; minionAttack is the next time a minion may hit.
    /// encounterSeconds and encounterReceived let EncounterAge keep counting between poses.
    /// </summary>
    private float born, minionAttack, encounterSeconds, encounterReceived;
    private Rigidbody rig; private Rigidbody[] bodies; private Transform body, tail, left, right, jaw; private Transform[] legs;
    private Vector3 home, targetPoint, origin, direction;
    /// <summary>
    /// action is the pose running now (0 roam, 1 telegraph, 2 and up attacks), next is the attack
    /// queued behind a telegraph, and phase is the health band from FixedUpdate.
    /// </summary>
    private Player target; private byte action, next, phase = 1;
    private float encounterStarted = -1f;
    /// <summary>
    /// started and duration time the current action, and Attack and LateUpdate measure elapsed time
    /// from started. stateUntil ends the current brain state, and lastMeaningful feeds Watchdog.
    /// </summary>
    private float started, duration = 3f, sendAt, targetAt, minionsUntil, encounterAt, diagnosticBorn = -1f, lastBrainTick = -1f, lastMovement = -1f, lastAttack = -1f, stateUntil, lastMeaningful;
    private bool dead, hit;
    /// <summary>
    /// wingDamage builds toward a forced landing, flightStep counts air attacks since takeoff, and
    /// groundStep counts ground attacks since landing.
    /// </summary>
    private int cycle, wingDamage, flightStep, groundStep;
    private float groundedUntil;
    private AudioSource sound;
    /// <summary>
    /// Last action whose sound was played; 255 forces a sound on the first action seen.
    /// </summary>
    private byte heard = 255;
    private bool heardDeath;
    private float nextFishKick;
    private int fishKick;
    private Transform[] shoal;
    private Renderer[] streaks;
    private MaterialPropertyBlock streakProperties;
    /// <summary>
    /// Bit N marks decorative floe N, for N from 0 to 11, as broken; it is synced to clients inside
    /// the pose.
    /// </summary>
    private ushort brokenFloes;
    private readonly Vector3[] hazards = new Vector3[3];
    private readonly float[] hazardUntil = new float[3];
    private Transform breath;
    private Transform[] eelSegments;
    private MeshFilter[] groundedMeshes;
    private EelShape[] eelShapes;
    private readonly List<GameObject> effects = new List<GameObject>();
    /// <summary>
    /// Action the current effect objects were built for; 255 forces a rebuild.
    /// </summary>
    private byte effectAction = 255;
    private float effectStarted = -1f;
    private readonly List<Mesh> effectMeshes = new List<Mesh>();
    private readonly List<Material> effectMaterials = new List<Material>();
    /// <summary>
    /// Players already damaged by the current action. Enter clears it, so each action hits a player
    /// at most once, except for the bite reset in Attack.
    /// </summary>
    private readonly HashSet<Player> victims = new HashSet<Player>();
    private Material fxMaterial;
    private CombatState state = CombatState.Idle;
    private bool serverReady, stuckWarned, checkedOnce, initializedBrain;
    internal int BrainTicks;
    private string tickGate = "Start pending";
    private float poseAt;
    private Vector3 diagnosticStart, appliedPosition, beforeMove, lastProgressPosition;
    private int moveRequests, reconciliations;
    internal const float BreathLength = 38f;

    /// <summary>
    /// On the server, age is measured from the first tick with a target. Elsewhere it is the last
    /// received encounter age plus the unscaled time since it arrived: 12 s received at unscaled
    /// time 100 reads 13.5 at 101.5.
    /// </summary>
    internal float EncounterAge => encounterStarted >= 0f && Creature && Creature.IsServerInitialized
        ? Mathf.Max(0f, Time.time - encounterStarted)
        : Mathf.Max(0f, encounterSeconds + Time.unscaledTime - encounterReceived);

    internal void WingDamage(int damage)
    {
        // Each hit is capped at 10000, so at least three hits are needed to reach the 25000
        // threshold. Three hits of 9000 make 27000, which triggers the landing and discards the
        // extra.
        wingDamage += Math.Min(damage, 10000);
        if (wingDamage >= 25000)
        {
            wingDamage = 0;
            // While groundedUntil is in the future, WyvernTick keeps the actor out of the air and
            // blocks takeoff after ground attacks.
            groundedUntil = Time.time + 9f;
            SetState(CombatState.Land, 1.5f);
        }
    }

    internal static void Register(NetworkManager manager)
    {
        net = manager;
        // The reader below must consume fields in exactly this order and with these types, or
        // every later field in the pose decodes wrongly.
        GenericWriter<FrostboundPose>.SetWrite((w, p) =>
        {
            w.WriteInt32(p.Object); w.WriteInt32(p.EncounterTarget); w.WriteUInt8Unpacked(p.Action); w.WriteUInt8Unpacked(p.Next); w.WriteUInt8Unpacked(p.Phase); w.WriteUInt8Unpacked(p.Brain);
            w.WriteSingle(p.Elapsed); w.WriteSingle(p.Duration); w.WriteSingle(p.Minions); w.WriteVector3(p.Target);
            w.WriteVector3(p.Origin); w.WriteUInt16(p.Floes); w.WriteVector3(p.H0); w.WriteVector3(p.H1); w.WriteVector3(p.H2); w.WriteSingle(p.T0); w.WriteSingle(p.T1); w.WriteSingle(p.T2);
            w.WriteSingle(p.EncounterSeconds);
        });
        GenericReader<FrostboundPose>.SetRead(r => new FrostboundPose
        {
            Object = r.ReadInt32(), EncounterTarget = r.ReadInt32(), Action = r.ReadUInt8Unpacked(), Next = r.ReadUInt8Unpacked(), Phase = r.ReadUInt8Unpacked(),
            Brain = r.ReadUInt8Unpacked(), Elapsed = r.ReadSingle(), Duration = r.ReadSingle(), Minions = r.ReadSingle(), Target = r.ReadVector3(),
            Origin = r.ReadVector3(), Floes = r.ReadUInt16(), H0 = r.ReadVector3(), H1 = r.ReadVector3(), H2 = r.ReadVector3(),
            T0 = r.ReadSingle(), T1 = r.ReadSingle(), T2 = r.ReadSingle(), EncounterSeconds = r.ReadSingle()
        });
        // Poses are only received through the client manager. Server instances ignore them in
        // Receive because they produce the authoritative values.
        net.ClientManager.RegisterBroadcast<FrostboundPose>(Receive);
        FrostbiteSystem.Register(manager);
    }

    private static void Receive(FrostboundPose p, Channel channel)
    {
        // Linear search of Live by network object id; unknown ids and server-side copies are
        // dropped.
        FrostboundActor b = Live.FirstOrDefault(x => x && x.Creature && x.Creature.ObjectId == p.Object);
        // Range checks keep corrupt packets out: actions above 11 have no hit zone or visual,
        // Brain above 19 is past the last CombatState, and Duration must lie in (0, 20] because it
        // divides elapsed time in Dive and BreathHeading.
        if (!b || b.Creature.IsServerInitialized || p.Action > 11 || p.Next > 11 ||
            p.Phase > 3 || p.Brain > 19 || p.Duration <= 0f || p.Duration > 20f || float.IsNaN(p.Elapsed) || float.IsNaN(p.EncounterSeconds)) return;
        b.EncounterTarget = p.EncounterTarget; b.EncounterReceived = Time.unscaledTime;
        b.encounterSeconds = Mathf.Max(0f, p.EncounterSeconds);
        b.encounterReceived = Time.unscaledTime;
        b.action = p.Action; b.next = p.Next; b.phase = p.Phase; b.state = (CombatState)p.Brain;
        // Elapsed time is turned back into a local start time, so started = now − 0.8 for an
        // Elapsed of 0.8, and animations continue mid-action instead of restarting.
        b.started = Time.time - Mathf.Clamp(p.Elapsed, 0f, 30f); b.duration = p.Duration; b.targetPoint = p.Target;
        // Remaining durations are sent instead of absolute times because server and client clocks
        // differ. They are clamped, here to 14 s and below to 8 s, before being added to the local
        // Time.time.
        b.origin = p.Origin; b.minionsUntil = Time.time + Mathf.Clamp(p.Minions, 0f, 14f);
        b.brokenFloes = p.Floes; b.hazards[0] = p.H0; b.hazards[1] = p.H1; b.hazards[2] = p.H2;
        b.hazardUntil[0] = Time.time + Mathf.Clamp(p.T0, 0f, 8f); b.hazardUntil[1] = Time.time + Mathf.Clamp(p.T1, 0f, 8f); b.hazardUntil[2] = Time.time + Mathf.Clamp(p.T2, 0f, 8f);
    }

    private void Start()
    {
        // Start runs after OnEnable and replaces the rigidbody found there with Creature.Rig. home
        // stays fixed as the centre for leashing, wandering and target search.
        Creature = GetComponent<Creature>(); rig = Creature.Rig; bodies = GetComponentsInChildren<Rigidbody>(true); home = transform.position; born = Time.time;
        Transform visual = transform.Find("FrostboundVisual"); body = visual.Find("Body");
        Transform[] parts = visual.GetComponentsInChildren<Transform>();
        tail = parts.FirstOrDefault(t => t.name == "Tail");
        left = parts.FirstOrDefault(t => t.name == "LeftWing");
        right = parts.FirstOrDefault(t => t.name == "RightWing");
        jaw = parts.FirstOrDefault(t => t.name == "Jaw");
        // Legs are children named exactly "Leg" plus one digit, such as Leg0 to Leg9; the last
        // digit sets swing direction in LateUpdate.
        legs = parts.Where(t => t.name.Length == 4 && t.name.StartsWith("Leg") && char.IsDigit(t.name[3])).ToArray();
        fxMaterial = visual.GetComponentInChildren<Renderer>().sharedMaterial;
        groundedMeshes = visual.GetComponentsInChildren<MeshFilter>();
        // Enter seeds timing and origin, then AcquireTarget starts the brain. Only IDs from 209 up
        // get an audio source, which LateUpdate relies on for its sound branch.
        Live.Add(this); Enter(0, 3f); SetState(CombatState.AcquireTarget, 0.1f); initializedBrain = true; if (Creature.ID >= 209) sound = FrostboundAudio.Source(gameObject);
        if (Creature.ID == 205)
        {
            shoal = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                // Each shoal copy clones the whole visual at 45% scale, and its colliders are
                // destroyed so the cosmetic fish cannot collide with anything.
                shoal[i] = Instantiate(visual, transform, false); shoal[i].name = "Snow Herring shoal cosmetic"; shoal[i].localScale = Vector3.one * 0.45f;
                foreach (Collider c in shoal[i].GetComponentsInChildren<Collider>()) Destroy(c);
            }
        }
        if (Creature.ID == 208)
        {
            streaks = visual.GetComponentsInChildren<Renderer>().Where(r => r.name == "AuroraStreak").ToArray();
            streakProperties = new MaterialPropertyBlock();
        }
        // ID 213 uses a home 15 units lower, and home.y is the fallback ground height in Move when
        // no surface is found.
        if (Creature.ID == 213) home -= Vector3.up * 15f;
        breath = parts.FirstOrDefault(x => x.name == "BreathOrigin");
        if (Creature.ID == 207)
            eelSegments = parts.Where(x => x.name.StartsWith("EelSegment", StringComparison.Ordinal)).ToArray();
        if (Creature.ID == 207)
            eelShapes = visual.GetComponentsInChildren<MeshFilter>().Select(f =>
            {
                // The shared mesh is replaced by a per-instance copy so vertex deformation in
                // LateUpdate does not change other users of the asset. OnDestroy destroys these
                // copies.
                Mesh m = Instantiate(f.sharedMesh); f.sharedMesh = m;
                return new EelShape { Mesh = m, Rest = m.vertices, Current = new Vector3[m.vertexCount], Part = f.transform };
            }).ToArray();
    }

    private void Enter(byte value, float seconds)
    {
        // Starting an action resets the hit bookkeeping, forces a pose broadcast on the next
        // LateUpdate by zeroing sendAt, and records the launch position used by projectiles,
        // spikes and arcs.
        action = value; duration = seconds; started = Time.time; victims.Clear(); hit = false; sendAt = 0f; origin = transform.position;
        if (target)
        {
            // Only roaming (0) and telegraph (1) sample the target's position. Attacks entered
            // later keep the point marked during the telegraph, so the damage lands where the
            // warning was drawn.
            if (value <= 1)
            {
                targetPoint = target.Transform.position;
                if (value == 1 && Creature.ID == 212 && (next == 4 || next == 9))
                {
                    Vector3 velocity = target.Rigidbody.linearVelocity; velocity.y = 0f;
                    // ID 212 leads a moving target before a snowball (4) or spikes (9). Velocity
                    // (6,0,8) clamps to length 9 as (5.4,0,7.2), and ×1.15 moves the aim by
                    // (6.21,0,8.28).
                    targetPoint += Vector3.ClampMagnitude(velocity, 9f) * (next == 4 ? 1.15f : 0.6f);
                }
            }
            // A flat unit heading used by charges, bursts and cones. If the target point sits on
            // the origin horizontally, Normalize yields a zero vector.
            direction = targetPoint - origin; direction.y = 0f; direction.Normalize();
        }
    }

    private void FixedUpdate()
    {
        // Each tickGate value records where this tick stopped, for DiagnosticStatus.
        tickGate = "missing/destroying creature";
        if (!Creature || Creature.IsDestroying) return;
        // Fish IDs take this path on every peer, and FishMotion itself checks whether the body is
        // simulated locally.
        if (Creature.ID <= 208) { FishMotion(); return; }
        tickGate = "client presentation only";
        if (!Creature.IsServerInitialized) return;
        tickGate = "dead";
        if (Creature._hp.Value <= 0)
        {
            // dead latches so the Dead state and the quest kill count happen once. Temporary
            // minions are not counted.
            if (!dead) { dead = true; SetState(CombatState.Dead, 0f); if (!Temporary) FrostboundQuests.Killed(Creature); }
            return;
        }
        // On the first server tick the target timer is cleared so Acquire searches at once.
        if (!serverReady)
        {
            serverReady = true; targetAt = 0f;
            SetState(CombatState.AcquireTarget, 0.1f);
        }
        Acquire();
        // Encounter age starts at the first tick with a target and is not reset when the target is
        // lost.
        if (target && encounterStarted < 0f) encounterStarted = Time.time;
        Watchdog();
        tickGate = "simulation not ready";
        if (!FrostboundSimulation.Ensure(Creature)) return;
        ObserveMovement();
        tickGate = "running";
        FaunaBossPhysics.Stabilize(rig, bodies);
        if (Temporary) { MinionTick(); return; }
        float now = Time.time;
        // Encounter quest progress is reported at most once a second. ratio is current over
        // maximum health for the phase choice.
        if (now >= encounterAt) { encounterAt = now + 1f; FrostboundQuests.Encounter(Creature); } float ratio = (float)Creature._hp.Value / Creature.MaxHp;
        // ID 213: ratio above 0.65 is phase 1, above 0.3 phase 2, otherwise 3, so 400/1000 = 0.4
        // gives phase 2. ID 212 splits at 0.6 into two phases; others stay in phase 1.
        phase = Creature.ID == 213 ?
            (byte)(ratio > 0.65f ? 1 : ratio > 0.3f ? 2 : 3) :
            Creature.ID == 212 ? (byte)(ratio > 0.6f ? 1 : 2) : (byte)1;
        // The brain runs before Move so a state change this tick moves with its new speed. Attack
        // then tests the moved position, using the same elapsed time.
        BrainTick();
        Move(now, now - started);
        if (state == CombatState.Attack || state == CombatState.Breath || state == CombatState.ShardVolley ||
            state == CombatState.Dive || state == CombatState.GroundAttack) Attack(now - started);
        // During ID 211's charge, any floe marker within 8 units sets its bit. Substring(15) skips
        // the "DecorativeFloe_" prefix, and this loop only ever sets bits.
        if (Creature.ID == 211 && action == 2)
            foreach (KeyValuePair<string, Transform> marker in FrostboundPack.Instance.Markers)
                if (marker.Key.StartsWith("DecorativeFloe_", StringComparison.Ordinal) && int.TryParse(marker.Key.Substring(15), out int index) &&
                    index < 12 && marker.Value && Vector3.Distance(marker.Value.position, transform.position) < 8f) brokenFloes |= (ushort)(1 << index);
    }

    private void FishMotion()
    {
        // Kicks apply only while hooked, alive, simulated on this peer, non-kinematic and past the
        // cadence timer.
        if (Creature._hp.Value <= 0 || !Creature.AttachedRod || !Creature.RigidbodySync.IsSimulatedLocal || rig.isKinematic || Time.time < nextFishKick) return;
        // Maps IDs 204–207 to table rows 0–3, and anything else to the default row.
        int index = Creature.ID - 204;
        float ratio = (float)Creature._hp.Value / FrostboundDefinitions.Get(Creature.ID).Hp;
        // The default row speeds up as health falls: above 0.65 kicks every 1.1 s with force 2.7,
        // and between 0.3 and 0.65 every 0.55 s with force 4.2. Row 1 strengthens to 3.6 below 20%
        // health.
        float cadence = index switch { 3 => .35f, 2 => .65f, 1 => .8f, 0 => .24f, _ => ratio > .65f ? 1.1f : ratio > .3f ? .55f : .8f };
        float force = index switch { 3 => 2.5f, 2 => 4f, 1 => ratio < .2f ? 3.6f : 1.3f, 0 => 1.6f, _ => ratio > .65f ? 2.7f : ratio > .3f ? 4.2f : 3.2f };
        nextFishKick = Time.time + cadence; fishKick++;
        // Row 3 sweeps ±70° on a sine. The others step the heading 137° (row 0) or 83° per kick,
        // so successive pulls change direction.
        float heading = index == 3 ? Mathf.Sin(Time.time * 3f) * 70f : fishKick * (index == 0 ? 137 : 83);
        Vector3 direction = Quaternion.Euler(0f, heading, 0f) * transform.right;
        rig.AddForce(direction * force, ForceMode.VelocityChange);
        // Torque flips sign on alternate kicks so the fish twists back and forth rather than
        // spinning one way.
        rig.AddTorque(transform.up * (fishKick % 2 == 0 ? 1 : -1) * force * .7f, ForceMode.VelocityChange);
    }

    private void MinionTick()
    {
        // Pickup is disabled every tick, and a minion is destroyed when killed or 12 s after
        // Start.
        FaunaPack.Write(Creature, "_canPickUp", false);
        if (Creature._hp.Value <= 0 || Time.time - born > 12f) { Creature.DestroyItem(0, 255); return; }
        FaunaBossPhysics.Stabilize(rig, bodies);
        if (!FrostboundSimulation.Ensure(Creature)) return;
        Player player = FaunaPack.Nearest(home, 50f);
        Vector3 delta = (player ? player.Transform.position : home) - transform.position; delta.y = 0f;
        // The current floor height (home.y when none is found) is the reference for accepting the
        // next step.
        float targetHeight = FrostboundGrounding.Place(Creature, transform.position, out Vector3 current) ? current.y : home.y;
        // Velocity is zeroed and the minion is moved 3 units a second toward the nearest player
        // within 50 of home, or back toward home.
        rig.useGravity = false; rig.linearVelocity = Vector3.zero; Vector3 step = rig.position + delta.normalized * 3f * Time.fixedDeltaTime;
        // A step is taken only onto a surface within 1 unit of the current floor height, so
        // minions stop at ledges instead of climbing or dropping.
        if (FrostboundGrounding.Place(Creature, step, out Vector3 surface) && Mathf.Abs(surface.y - targetHeight) < 1f)
            rig.MovePosition(surface);
        // Contact damage of 8 within 2.5 units, at most once every 2 seconds.
        if (player && delta.magnitude < 2.5f && Time.time >= minionAttack) { minionAttack = Time.time + 2f; Hit(player, 8, false); }
    }

    /// <summary>
    /// Chooses the next attack action. cycle is incremented before each call, so the first pick
    /// uses cycle 1.
    /// </summary>
    private byte Pick()
    {
        if (Creature.ID == 209) return 2;
        // cycle 1 and 2 give charge 2, and cycle 3 gives action 7.
        if (Creature.ID == 210) return (byte)(cycle % 3 == 0 ? 7 : 2);
        if (Creature.ID == 211) return 2;
        if (Creature.ID == 212)
        {
            // In phase 2, minion summons (10) take priority on multiples of 4 if the 12 s cooldown
            // has passed, so cycle 12 summons rather than bursts; multiples of 3 give the burst
            // (11).
            if (phase == 2 && cycle % 4 == 0 && Time.time >= minionsUntil) return 10;
            if (phase == 2 && cycle % 3 == 0) return 11;
            return new byte[] { 4, 9, 5 }[cycle % 3];
        }
        // Any ID not handled above rotates these tables by cycle, with the six-entry one used from
        // phase 2 on.
        if (phase == 1) return new byte[] { 3, 2, 4 }[cycle % 3];
        return new byte[] { 3, 6, 7, 8, 9, 2 }[cycle % 6];
    }

    /// <summary>
    /// Computes one kinematic step from the rigidbody's position, then applies it with
    /// MovePosition. Physics velocity is zeroed so only this path moves the body.
    /// </summary>
    private void Move(float now, float t)
    {
        Vector3 start = rig.position;
        Vector3 to = (target ? target.Transform.position : home) - start; to.y = 0f;
        float speed = 0f;
        // Roaming speed per ID; every other action except charge and the special cases below
        // stands still.
        if (action == 0) speed = Creature.ID == 209 ? 2.2f : Creature.ID == 210 ? 3.5f : Creature.ID == 211 ? 6f : Creature.ID == 212 ? 1.7f : 4f;
        Vector3 desired = to.sqrMagnitude > .01f ? to.normalized : transform.forward;
        // With no target the actor circles home at radius 8, one lap about every 31 s (2π / 0.2).
        if (!target && action == 0) { desired = home + new Vector3(Mathf.Sin(now * .2f) * 8f, 0f, Mathf.Cos(now * .2f) * 8f) - start; desired.y = 0f; }
        // While positioning, the actor holds still, except ID 212 walks in at 2.8 when more than
        // 10 away.
        if (target && state == CombatState.Position) speed = Creature.ID == 212 && to.magnitude > 10f ? 2.8f : 0f;
        // A charge runs along the heading locked in Enter, and the slower turn rate below keeps it
        // from tracking the target mid-charge.
        if (action == 2) { desired = direction; speed = Creature.ID == 209 ? 10 : Creature.ID == 210 ? 18 : Creature.ID == 211 ? 24 : 28; }
        if (state == CombatState.Cooldown) speed = 0f;
        // ID 210's action 7 lunges at 8 units a second for its first 0.3 s, then holds.
        if (Creature.ID == 210 && action == 7) speed = t < .3f ? 8 : 0;
        // Leash: beyond the per-ID radius from home, any movement is replaced by walking straight
        // back at 4.
        float boundary = Creature.ID == 213 ? 25 : Creature.ID == 212 ? 26 : Creature.ID == 211 ? 65 : 60; Vector3 arena = start - home; arena.y = 0f;
        if (arena.magnitude > boundary) { desired = -arena.normalized; speed = 4f; }
        desired.y = 0f; desired.Normalize();
        if (desired.sqrMagnitude > .01f)
            rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Quaternion.LookRotation(desired),
                action == 2 ? 25f * Time.fixedDeltaTime : 120f * Time.fixedDeltaTime));
        rig.useGravity = false; rig.angularVelocity = Vector3.zero; rig.linearDamping = 0; rig.linearVelocity = Vector3.zero;
        Vector3 requested = start + desired * speed * Time.fixedDeltaTime;
        if (Creature.ID == 212 && action == 5)
        {
            Vector3 final = targetPoint - origin; final.y = 0f;
            // ID 212's leap slides from origin toward the target point, capped at 12 units, over
            // 0.65 s. A target 20 away gives 12, so at t = 0.325 it is 6 along.
            requested = origin + Vector3.ClampMagnitude(final, 12f) * Mathf.Clamp01(t / .65f);
        }
        if (Creature.ID == 211)
        {
            // ID 211 roams a 35 by 9 ellipse around home. Steps not over water are refused, and
            // height is pinned below the water surface with a slow bob.
            if (action == 0) { desired = home + new Vector3(Mathf.Sin(now * .12f) * 35f, 0f, Mathf.Cos(now * .12f) * 9f) - start; desired.y = 0f; requested = start + desired.normalized * speed * Time.fixedDeltaTime; }
            if (!FrostboundGrounding.Water(requested, 3f)) requested = start;
            // Telegraph and charge rise to 1.6 below the surface; every other action stays 3
            // below.
            requested.y = WaterManager.WaterHeight - ((action == 1 || action == 2) ? 1.6f : 3f) + Mathf.Sin(now * .45f) * .35f;
        }
        else if (Creature.ID == 213)
        {
            bool flying = IsFlying;
            // The floor below the requested point sets flight height; without one, home is used.
            if (!FrostboundGrounding.Place(Creature, requested, out Vector3 grounded)) grounded = home;
            // In flying states the target height is 14 units above the floor, swinging ±2.
            float flightHeight = grounded.y + (flying ? 14f + Mathf.Sin(now * 1.4f) * 2f : 0f);
            // A dive lowers the height from the launch height to 1 above the floor over the
            // state's duration.
            if (state == CombatState.Dive) flightHeight = Mathf.Lerp(origin.y, grounded.y + 1f, Mathf.Clamp01(t / duration));
            if (state == CombatState.FlyingCircle)
            {
                Vector3 route = home + new Vector3(Mathf.Sin(now * .42f) * 18f, 0f, Mathf.Cos(now * .42f) * 14f) - start; route.y = 0f;
                // While circling, the route follows an 18 by 14 ellipse around home at 9 units a
                // second, replacing the chase step.
                requested = start + route.normalized * 9f * Time.fixedDeltaTime;
            }
            // Vertical change is limited to 14 units a second and never goes below the floor.
            requested.y = Mathf.Max(grounded.y, Mathf.MoveTowards(start.y, flightHeight, 14f * Time.fixedDeltaTime));
        }
        else
        {
            // A walker with no floor under itself skips moving and enters Recover for a second.
            if (!FrostboundGrounding.Place(Creature, start, out Vector3 current)) { SetState(CombatState.Recover, 1f); return; }
            // Steps with no floor or a height change over 1.2 are refused, which keeps walkers
            // from stepping off cliffs or onto ledges.
            if (!FrostboundGrounding.Place(Creature, requested, out Vector3 ground) || Mathf.Abs(ground.y - current.y) > 1.2f) requested = current;
            else requested = ground;
            // ID 212's leap adds a vertical arc peaking 4 units up at t = 0.325.
            if (Creature.ID == 212 && action == 5 && t < .65f) requested.y += Mathf.Sin(t / .65f * Mathf.PI) * 4f;
            if (speed > 0f)
            {
                BoxCollider collider = FrostboundGrounding.Body(Creature);
                // A box cast of the body collider, shrunk to 85% and lifted 0.15, checks the path
                // ahead. Surfaces with normal.y below 0.65 (steeper than about 49°) count as walls
                // and cancel the step.
                if (collider && Physics.BoxCast(collider.bounds.center + Vector3.up * .15f, collider.bounds.extents * .85f, desired,
                    out RaycastHit block, Quaternion.identity, speed * Time.fixedDeltaTime + .1f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
                    && block.normal.y < .65f) requested = current;
            }
        }
        // These values let ObserveMovement on the next tick tell whether the requested move
        // actually happened.
        beforeMove = start;
        appliedPosition = requested;
        moveRequests++;
        rig.MovePosition(requested);
    }

    private void Attack(float t)
    {
        lastAttack = Time.time;
        // Action 10 only summons minions in BrainTick and deals no damage.
        if (action == 10) return;
        foreach (Player player in PlayerManager.AlivePlayers)
            if (player && !victims.Contains(player) && player.Vitals.Health > 0)
            {
                // Most zones use flat distance plus a separate height limit.
                Vector3 delta = player.Transform.position - transform.position; float flat = new Vector2(delta.x, delta.z).magnitude;
                bool hit = false; int damage = 25; bool cold = false;
                // The charge hits within 3 flat units (ID 209) or 6.
                if (action == 2) { hit = flat < (Creature.ID == 209 ? 3 : 6) && Mathf.Abs(delta.y) < 5f; damage = Creature.ID == 209 ? 12 : Creature.ID == 210 ? 32 : 38; }
                // The breath starts damaging after 0.25 s and tests chest height against the cone
                // in InBreath.
                if (action == 3) { hit = t > .25f && InBreath(player.Transform.position + Vector3.up, t); damage = phase == 3 ? 35 : 25; cold = true; }
                if (action == 4)
                {
                    // Each shard is live from its launch delay until 1.55 s after it. ID 213 fires
                    // five with radius 1.8, and the others fire one with 2.4.
                    for (int shard = 0; shard < (Creature.ID == 213 ? 5 : 1); shard++)
                        if (t >= shard * .12f && t <= 1.55f + shard * .12f && Vector3.Distance(player.Transform.position + Vector3.up, Projectile(shard, t)) < (Creature.ID == 213 ? 1.8f : 2.4f)) hit = true;
                    // ID 212's snowball also splashes within 4 of the landing point between 1.45
                    // and 1.8 s.
                    if (Creature.ID == 212 && t >= 1.45f && t <= 1.8f && Vector3.Distance(player.Transform.position, targetPoint) < 4f) hit = true;
                    damage = 30; cold = true;
                }
                // The shockwave ring grows 20 units a second after 0.65 s and stops at 24 (t =
                // 1.85). At t = 1.15 it is 10 wide, hitting flat distances 8–12; the first 0.15 s
                // also hits anyone within 4.
                if (action == 5) { float reach = ShockRadius(t); hit = t > .65f && reach < 24f && Mathf.Abs(delta.y) < 6f && (Mathf.Abs(flat - reach) < 2f || (t < .8f && flat < 4f)); damage = 32; }
                // The tail sweep only hits players where dot < 0.3, more than about 72.5° off the
                // facing, so players in front are spared.
                if (action == 6) { hit = t > .35f && flat < 13f && Mathf.Abs(delta.y) < 5f && Vector3.Dot(transform.forward, delta.normalized) < .3f; damage = 28; }
                // The bite needs the player within about 60° of facing (dot > 0.5) and 8 units.
                if (action == 7) { hit = t > .3f && flat < 8f && Mathf.Abs(delta.y) < 6f && Vector3.Dot(transform.forward, delta.normalized) > .5f; damage = 24; }
                // The gust covers 18 units in a cone of about 72.5°; its knockback is raised in
                // Hit.
                if (action == 8) { hit = t > .5f && flat < 18f && Mathf.Abs(delta.y) < 7f && Vector3.Dot(transform.forward, delta.normalized) > .3f; damage = 15; }
                if (action == 9)
                {
                    for (int lane = 0; lane < SpikeLanes; lane++)
                    {
                        // Each lane's spike front starts 4 out and advances 4 units every 0.24 s,
                        // so t = 0.5 gives floor(2.08) = 2 and a front 12 units out.
                        Vector3 spike = origin + SpikeHeading(lane) * (4f + Mathf.Floor(t / .24f) * 4f);
                        if (new Vector2(player.Transform.position.x - spike.x, player.Transform.position.z - spike.z).magnitude < 2.8f &&
                            Mathf.Abs(player.Transform.position.y - origin.y) < 8f) hit = true;
                    }
                    damage = 24; cold = true;
                }
                if (action == 11)
                {
                    // The burst ring expands 19 units a second from t = 0.35 and stops at 24
                    // (about t = 1.61). Players inside the two angular gaps of BurstGap are
                    // skipped.
                    float reach = Mathf.Max(0f, (t - .35f) * 19f);
                    hit = t > .35f && reach <= 24f && Mathf.Abs(flat - reach) < 2.4f && Mathf.Abs(delta.y) < 6f && !BurstGap(delta);
                    damage = 25; cold = true;
                }
                // Breath line-of-sight is traced from the mouth, and everything else from 2 units
                // above the pivot.
                Vector3 head = action == 3 ? Mouth : transform.position + Vector3.up * 2f;
                // Level geometry between the source and the player's chest blocks the hit, and the
                // player stays out of victims so a later tick can still hit them.
                if (hit && !Physics.Linecast(head, player.Transform.position + Vector3.up, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                { victims.Add(player); Hit(player, damage, cold); }
            }
        // The field hit, not the loop's local, lets the bite reset once per action: after 0.85 s
        // victims are cleared so the second snap can hit the same players.
        if (action == 7 && t > .85f && !hit) { hit = true; victims.Clear(); }
    }

    private void Hit(Player p, int damage, bool cold)
    {
        // Knockback points away from the actor on the horizontal plane: 18 units for the gust (8)
        // and 8 for everything else, plus 3 upward.
        Vector3 knock = p.Transform.position - transform.position; knock.y = 0f;
        Server.Instance.RpcLogic___HitPlayer___2449261505(p, damage, knock.normalized * (action == 8 ? 18 : 8) + Vector3.up * 3, p.Transform.position, 3, null);
        // Landing a hit counts as progress for Watchdog.
        lastMeaningful = Time.time;
        if (cold) FrostbiteSystem.Apply(p);
    }

    private Vector3 Projectile(int shard, float elapsed)
    {
        // Each shard starts 0.12 s after the previous one and takes 1.5 s to arrive.
        float t = Mathf.Clamp01((elapsed - shard * .12f) / 1.5f);
        // The launch point is above origin (6 for ID 213, 4 otherwise), and the aim is 1 above the
        // target point.
        Vector3 start = origin + Vector3.up * (Creature.ID == 213 ? 6 : 4), finish = targetPoint + Vector3.up - start;
        // ID 213 fans the five shards at −16, −8, 0, 8 and 16 degrees.
        if (Creature.ID == 213) finish = Quaternion.Euler(0f, (shard - 2) * 8, 0f) * finish;
        // Linear travel plus a sine bump gives an arc peaking mid-flight, 1 unit high for ID 213
        // and 3 for the others.
        return start + finish * t + Vector3.up * Mathf.Sin(t * Mathf.PI) * (Creature.ID == 213 ? 1f : 3f);
    }

    private void LateUpdate()
    {
        // Server copies of IDs 209–213 publish simulation state every 0.1 s, independently of the
        // pose broadcast below.
        if (Creature && Creature.ID >= 209 && Creature.ID <= 213 && Creature.IsServerInitialized && Time.time >= poseAt)
        { poseAt = Time.time + .1f; FrostboundSimulation.Publish(Creature); }
        if (!Creature || !body) return;
        if (Creature.IsServerInitialized && Creature.ID >= 209 && net && Time.time >= sendAt)
        {
            // Poses go out every 0.25 s, and Enter forces an immediate one on each new action. The
            // channel is unreliable, so clients keep the last pose until a newer one arrives.
            sendAt = Time.time + .25f;
            // Remaining times are sent relative to now; Receive adds them to the client's own
            // clock.
            net.ServerManager.Broadcast(new FrostboundPose {
                Object = Creature.ObjectId, EncounterTarget = EncounterActive ? target.ObjectId : -1,
                Action = action, Next = next, Phase = phase, Brain = (byte)state, Elapsed = Time.time - started, Duration = duration,
                EncounterSeconds = encounterStarted >= 0f ? Mathf.Max(0f, Time.time - encounterStarted) : 0f, Target = targetPoint,
                Origin = origin, Minions = Mathf.Max(0f, minionsUntil - Time.time), Floes = brokenFloes,
                H0 = hazards[0], H1 = hazards[1], H2 = hazards[2], T0 = Mathf.Max(0f, hazardUntil[0] - Time.time),
                T1 = Mathf.Max(0f, hazardUntil[1] - Time.time), T2 = Mathf.Max(0f, hazardUntil[2] - Time.time)}, true, Channel.Unreliable);
        }
        bool alive = Creature._hp.Value > 0;
        float t = Time.time - started;
        // Shared oscillator for tails, legs and wings: 9 rad/s for fish IDs, 4 for bosses.
        float beat = Mathf.Sin(Time.time * (Creature.ID <= 208 ? 9 : 4));
        if (shoal != null)
            for (int i = 0; i < shoal.Length; i++)
            {
                // The shoal only shows while the fish is alive, hooked and not yet held.
                shoal[i].gameObject.SetActive(alive && Creature.AttachedRod && !Creature.HasBeenHeld);
                shoal[i].localPosition = new Vector3(Mathf.Sin(Time.time * 1.2f + i * 2.1f) * (1.4f + i * .2f), -.2f, Mathf.Cos(Time.time * 1.2f + i * 2.1f) * 1.5f);
            }
        if (streaks != null)
        {
            float pulse = .5f + .5f * Mathf.Sin(Time.time * .5f);
            streakProperties.SetColor("_Tint", Color.Lerp(new Color(.12f, .65f, .5f), new Color(.2f, .42f, .68f), pulse));
            streakProperties.SetFloat("_Emission", .45f + pulse * .15f);
            foreach (Renderer streak in streaks) streak.SetPropertyBlock(streakProperties);
        }
        if (sound)
        {
            // The death voice plays once. Otherwise a sound plays whenever the action number
            // changes, including back to roaming if a clip exists for it.
            if (!alive && !heardDeath) { heardDeath = true; AudioClip death = FrostboundAudio.Voice(Creature.ID, true); if (death) sound.PlayOneShot(death, .7f); }
            else if (alive && heard != action) { heard = action; AudioClip effect = FrostboundAudio.Attack(Creature.ID, action); if (effect) sound.PlayOneShot(effect, action == 3 ? .45f : .65f); }
        }
        if (tail) tail.localRotation = Creature.ID == 211 ? Quaternion.Euler(alive ? beat * 12f : 0, 0, 0) :
            Quaternion.Euler(0, alive ? beat * (action == 6 ? 60 : 12) : 0, 0);
        if (eelShapes != null)
            foreach (EelShape shape in eelShapes)
            {
                for (int i = 0; i < shape.Rest.Length; i++)
                {
                    // Each vertex is taken into body space so the wave follows the body's length
                    // (z) regardless of how the mesh part is placed.
                    Vector3 spine = body.InverseTransformPoint(shape.Part.TransformPoint(shape.Rest[i]));
                    // Lateral swing is a wave along z whose amplitude is 0 for z ≥ 2.75 and full
                    // (0.28) for z ≤ −2.75. At z = 0 the factor is 0.5, giving 0.14.
                    spine.x += alive ? Mathf.Sin(Time.time * 4f - spine.z * 1.8f) * Mathf.Clamp01((2.75f - spine.z) / 5.5f) * .28f : 0f;
                    // The deformed point is taken back into the part's local space before being
                    // written to the mesh.
                    shape.Current[i] = shape.Part.InverseTransformPoint(body.TransformPoint(spine));
                }
                shape.Mesh.vertices = shape.Current; shape.Mesh.RecalculateBounds();
            }
        if (eelSegments != null) for (int i = 0; i < eelSegments.Length; i++)
        {
            Vector3 p = eelSegments[i].localPosition;
            p.x = alive ? Mathf.Sin(Time.time * 4f + i * .55f) * .07f : 0;
            eelSegments[i].localPosition = p;
        }
        // Wings flap with beat for ID 213 and sway slowly with action time for others. Shard
        // volleys add a pitch stroke, and dead wings fold to ±55°.
        if (left) left.localRotation = Quaternion.Euler(action == 4 ? -35f * Mathf.Sin(t * Mathf.PI) : 0f, 0, alive ? (Creature.ID == 213 ? beat * 28f : Mathf.Sin(t) * 15f) : 55f);
        if (right) right.localRotation = Quaternion.Euler(action == 4 ? -35f * Mathf.Sin(t * Mathf.PI) : 0f, 0, alive ? (Creature.ID == 213 ? -beat * 28f : -Mathf.Sin(t) * 15f) : -55f);
        if (jaw) jaw.localRotation = Quaternion.Euler(action == 3 ? 25f : action == 7 ? Mathf.Abs(beat) * 40f : 0f, 0, 0);
        // Legs ending in 0 or 3 swing opposite to the rest. ID 210's action 7 raises Leg0 and Leg1
        // in one stroke instead.
        foreach (Transform leg in legs) leg.localRotation = Quaternion.Euler(alive ? ((Creature.ID == 210 && action == 7 && (leg.name == "Leg0" || leg.name == "Leg1")) ? -65f * Mathf.Sin(t * Mathf.PI) : beat * (leg.name.EndsWith("0") || leg.name.EndsWith("3") ? 22 : -22)) : 0f, 0, 0);
        body.localRotation = Quaternion.Euler(Creature.ID == 209 && action == 2 ? 65 : 0, 0, alive ? (Creature.ID == 209 && action == 0 ? beat * 5 : 0) : 75);
        if (alive && Creature.ID >= 209) body.localPosition = Vector3.zero;
        // ID 213 counts as resting when not in a flying state and within 4 units of the floor.
        bool resting = Creature.ID == 213 && !IsFlying &&
            FrostboundGrounding.Place(Creature, transform.position, out Vector3 ground) &&
            transform.position.y - ground.y < 4f;
        if (resting && alive)
        {
            if (left) left.localRotation = Quaternion.Euler(0, 0, -18f + beat * 6f);
            if (right) right.localRotation = Quaternion.Euler(0, 0, 18f - beat * 6f);
        }
        // The floor correction runs for IDs 209, 210 and 212 while alive, and for ID 213 only
        // while resting. ID 211 never gets it.
        if (alive && ((Creature.ID >= 209 && Creature.ID <= 212 || Creature.ID == 213) && Creature.ID != 211 && Creature.ID != 213 || resting))
            FrostboundDisplayGeometry.KeepAboveFloor(body, groundedMeshes);
        if (Creature.ID == 212 && phase >= 2)
        {
            Transform shell = body.Find("SnowShell1");
            // From phase 2 on, ID 212's SnowShell1 eases toward scale (3.5, 3, 3).
            if (shell) shell.localScale = Vector3.Lerp(shell.localScale, new Vector3(3.5f, 3f, 3f), Time.deltaTime * 2f);
        }
        // Phase 3 of ID 213 reveals every ArenaCrack marker; nothing here hides them again.
        if (Creature.ID == 213 && phase >= 3) foreach (KeyValuePair<string, Transform> marker in FrostboundPack.Instance.Markers)
                if (marker.Key.StartsWith("ArenaCrack_", StringComparison.Ordinal) && marker.Value) marker.Value.gameObject.SetActive(true);
        // Floe visibility follows the broken bits, so clients hide the same floes the server
        // recorded.
        if (Creature.ID == 211)
            foreach (KeyValuePair<string, Transform> marker in FrostboundPack.Instance.Markers)
                if (marker.Key.StartsWith("DecorativeFloe_", StringComparison.Ordinal) && marker.Value && int.TryParse(marker.Key.Substring(15), out int index) && index < 12)
                    marker.Value.gameObject.SetActive((brokenFloes & (1 << index)) == 0);
        Cosmetics(t, alive);
    }

    private void OnDestroy()
    {
        Live.Remove(this);
        // Effect objects, meshes and materials are created per action, so they are destroyed here
        // along with the per-instance eel meshes.
        ClearEffects();
        if (eelShapes != null) foreach (EelShape shape in eelShapes) if (shape.Mesh) Destroy(shape.Mesh);
    }

    internal static void Shutdown()
    {
        // Unregisters the handler added in Register and clears Live, so neither outlives the
        // network manager.
        if (net) net.ClientManager.UnregisterBroadcast<FrostboundPose>(Receive);
        net = null; Live.Clear(); FrostbiteSystem.Shutdown();
    }

    /// <summary>
    /// The shard-volley telegraph counts as flying because WyvernTick only reaches it from
    /// FlyingCircle. Land, GroundCombat and the ground states do not count.
    /// </summary>
    private bool IsFlying => state == CombatState.Telegraph && next == 4 || state == CombatState.TakeOff ||
        state == CombatState.FlyingCircle || state == CombatState.BreathSetup || state == CombatState.Breath ||
        state == CombatState.ShardVolley || state == CombatState.DiveSetup || state == CombatState.Dive;

    private void SetState(CombatState value, float seconds, byte pose = 0)
    {
        // Only a real change of state counts as progress for Watchdog; re-entering the same state
        // does not.
        if (state != value) lastMeaningful = Time.time;
        // The action duration is kept at least 0.05 s because Dive and BreathHeading divide by it.
        // stateUntil uses the raw seconds, so zero means the state can end on the next tick.
        state = value; stateUntil = Time.time + seconds; Enter(pose, Mathf.Max(.05f, seconds));
    }

    private void Acquire()
    {
        if (target)
        {
            // A target that is no longer server-initialized, is dead, or has moved over 180 units
            // from home is dropped.
            bool departed = !target.IsServerInitialized;
            if (departed || target.Vitals.Health <= 0 ||
                Vector3.Distance(home, target.Transform.position) > 180f) target = null;
        }
        // While a target is held, the search repeats every 0.35 s; losing the target searches at
        // once. Each search replaces the target with whoever is nearest home at that moment.
        if (Time.time < targetAt && target) return; targetAt = Time.time + .35f;
        target = FaunaPack.Nearest(home, 180f);
        // Losing the target sends the brain to AcquireTarget unless it is already idle or
        // acquiring.
        if (!target && state != CombatState.AcquireTarget && state != CombatState.Idle)
            SetState(CombatState.AcquireTarget, .35f);
    }

    private void Watchdog()
    {
        // Moving more than 0.4 units (squared 0.16) since the last mark counts as progress.
        if ((transform.position - lastProgressPosition).sqrMagnitude > .16f) { lastProgressPosition = transform.position; lastMeaningful = Time.time; }
        // With no target, the idle time never builds up, so Watchdog cannot trigger.
        if (!target) { lastMeaningful = Time.time; return; }
        if (Time.time - lastMeaningful <= 5f) return;
        if (!stuckWarned)
        {
            stuckWarned = true;
            // The warning is logged only once per actor; stuckWarned is not reset here.
            bool grounded = Creature.ID != 211 && FrostboundGrounding.Place(Creature, transform.position, out Vector3 ground) && Mathf.Abs(transform.position.y - ground.y) < 1f;
            Debug.LogWarning("[JALTANIX AI recover] actor=" + Creature.ID + " object=" + Creature.ObjectId +
                " state=" + state + " phase=" + phase + " target=" + target.ObjectId + " distance=" + Vector3.Distance(transform.position, target.Transform.position).ToString("F1") +
                " IsServerInitialized=" + Creature.IsServerInitialized + " velocity=" + rig.linearVelocity + " grounded=" + grounded + " flying=" + IsFlying + " kinematic=" + rig.isKinematic);
        }
        // After 5 s without progress: force a new target search, re-ensure the simulation and drop
        // into Recover, which BrainTick turns back into Chase or TakeOff.
        targetAt = 0f; FrostboundSimulation.Ensure(Creature); SetState(CombatState.Recover, .4f); lastMeaningful = Time.time;
    }

    private void BrainTick()
    {
        BrainTicks++; lastBrainTick = Time.time;
        if (!target)
        {
            // Without a target the brain idles in one-second steps.
            if (Time.time >= stateUntil) SetState(CombatState.Idle, 1f);
            return;
        }
        if (state == CombatState.Idle || state == CombatState.AcquireTarget || state == CombatState.Recover)
        { SetState(Creature.ID == 213 ? CombatState.TakeOff : CombatState.Chase, Creature.ID == 213 ? 1.8f : 1f); return; }
        if (Creature.ID == 213) { WyvernTick(); return; }
        float distance = Vector3.Distance(transform.position, target.Transform.position);
        if (state == CombatState.Chase)
        {
            // Chase ends as soon as the target is within the per-ID engage range, without waiting
            // for stateUntil.
            float engage = Creature.ID == 212 ? 32f : Creature.ID == 211 ? 50f : Creature.ID == 210 ? 24f : 16f;
            if (distance <= engage) SetState(CombatState.Position, Creature.ID == 212 ? .8f : .3f);
            return;
        }
        if (Time.time < stateUntil) return;
        switch (state)
        {
            // The attack chosen here is stored in next, while the telegraph runs as action 1,
            // which locks the target point in Enter.
            case CombatState.Position: cycle++; next = Pick(); SetState(CombatState.Telegraph, next == 2 ? 1.2f : 1.6f, 1); break;
            case CombatState.Telegraph:
                // The attack runs as pose next, keeping the telegraph's target point. ID 209 runs
                // Position 0.3 s, Telegraph 1.2, Attack 1.6, Cooldown 2, then Chase 0.5.
                SetState(CombatState.Attack, next == 9 ? 2.4f : next == 4 || next == 5 ? 2.2f : 1.6f, next);
                // Minions spawn on entering a summon attack, at most once every 12 s.
                if (next == 10 && Time.time >= minionsUntil) { FrostboundPack.Instance.SpawnMinions(transform.position); minionsUntil = Time.time + 12f; }
                break;
            case CombatState.Attack: SetState(CombatState.Cooldown, phase == 2 ? 1.3f : 2f); break;
            // Cooldown and any other timed-out state return to Chase.
            default: SetState(CombatState.Chase, .5f); break;
        }
    }

    private void WyvernTick()
    {
        // A forced landing interrupts flight at once, except mid-dive, where the dive's own Land
        // follows.
        if (Time.time < groundedUntil && IsFlying && state != CombatState.Dive)
        { SetState(CombatState.Land, 1.5f); return; }
        if (Time.time < stateUntil) return;
        switch (state)
        {
            // Each takeoff resets the air attack count, and phase 3 circles for less time.
            case CombatState.TakeOff: flightStep = 0; SetState(CombatState.FlyingCircle, phase == 3 ? 1.2f : 2f); break;
            case CombatState.FlyingCircle:
                // Air order: first a breath, then in phase 1 a shard volley, then a dive. In
                // phases 2 and 3 the breath is followed straight by the dive.
                if (flightStep == 0) { next = 3; SetState(CombatState.BreathSetup, 1.5f, 1); }
                else if (flightStep == 1 && phase == 1) { next = 4; SetState(CombatState.Telegraph, 1.3f, 1); }
                else { next = 2; SetState(CombatState.DiveSetup, 1.6f, 1); }
                break;
            case CombatState.BreathSetup: SetState(CombatState.Breath, phase == 3 ? 2.8f : 2.4f, 3); break;
            // Telegraph is only entered with next 4 here, so the GroundAttack branch covers any
            // other value.
            case CombatState.Telegraph: if (next == 4) SetState(CombatState.ShardVolley, 2.2f, 4); else SetState(CombatState.GroundAttack, 2.2f, next); break;
            case CombatState.GroundTelegraph: SetState(CombatState.GroundAttack, 2.2f, next); break;
            // Breath and volley each count as one air attack before circling again.
            case CombatState.Breath: case CombatState.ShardVolley: flightStep++; SetState(CombatState.FlyingCircle, phase == 3 ? 1f : 1.8f); break;
            case CombatState.DiveSetup: SetState(CombatState.Dive, 1.6f, 2); break;
            case CombatState.Dive: SetState(CombatState.Land, 1.2f); break;
            case CombatState.Land: groundStep = 0; SetState(CombatState.GroundCombat, .6f); break;
            case CombatState.GroundCombat:
                Vector3 to = target.Transform.position - transform.position; to.y = 0f;
                // Ground attacks rotate through tail, bite, gust and spikes.
                next = new byte[] { 6, 7, 8, 9 }[groundStep % 4];
                // The tail sweep needs the target within 13 and not in front (dot ≤ 0.3),
                // otherwise spikes are used.
                if (next == 6 && (to.magnitude > 13f || Vector3.Dot(transform.forward, to.normalized) > .3f)) next = 9;
                // A bite from more than 8 away becomes a shard volley instead.
                if (next == 7 && to.magnitude > 8f) next = 4;
                SetState(CombatState.GroundTelegraph, phase == 3 ? 1f : 1.4f, 1); break;
            case CombatState.GroundAttack:
                groundStep++;
                // Takeoff needs one ground attack in phase 1 or four later, and the forced-landing
                // timer must have run out.
                if (groundStep >= (phase == 1 ? 1 : 4) && Time.time >= groundedUntil) SetState(CombatState.TakeOff, 1.8f);
                else SetState(CombatState.GroundCombat, phase == 3 ? .6f : 1.3f);
                break;
            default: SetState(CombatState.TakeOff, 1.8f); break;
        }
    }

    /// <summary>
    /// True while the actor holds a target and is alive, which is only meaningful on the server.
    /// </summary>
    internal bool EncounterActive => target && Creature && Creature._hp.Value > 0;
    internal bool LocalEncounter(Player player)
    {
        if (!player || !enabled || !Creature || Temporary || Creature._hp.Value <= 0 ||
            Creature.IsDestroying) return false;
        // Clients treat the encounter as active if a pose naming a target arrived within the last
        // 2 unscaled seconds.
        bool active = Creature.IsServerInitialized ?
            EncounterActive : Time.unscaledTime - EncounterReceived < 2f && EncounterTarget >= 0;
        // Players count within 80 units of IDs 212 and up, and within 60 of the others.
        return active && Vector3.Distance(transform.position, player.Transform.position) <
            (Creature.ID >= 212 ? 80f : 60f);
    }

    private void OnEnable()
    {
        Creature = GetComponent<Creature>();
        rig = GetComponent<Rigidbody>();
        // OnEnable runs before Start and again after each re-enable. Live is a set, so adding
        // twice is harmless, and OnDestroy removes the entry.
        Live.Add(this);
    }

    private string DiagnosticStatus()
    {
        Creature c = Creature; RigidbodySync s = c.RigidbodySync;
        return "ID=" + c.ID + " ObjectId=" + c.ObjectId + " server=" + c.IsServerInitialized +
            " client=" + c.IsClientInitialized + " owner=" + c.Owner + " IsOwner=" + c.IsOwner +
            " RigidbodySync initialized=" + (s && FaunaPack.Read<bool>(s, "_isInitialized")) +
            " simulated local=" + (s && s.IsSimulatedLocal) + " kinematic=" + (rig ? rig.isKinematic.ToString() : "missing") +
            " frozen=" + (s && FaunaPack.Read<bool>(s, "_isFrozen")) + " brain enabled=" + initializedBrain +
            " actor enabled=" + enabled + " state=" + state + " target=" + (target ? target.ObjectId.ToString() : "null") +
            " BrainTicks=" + BrainTicks + " movement=" + (transform.position - diagnosticStart) +
            " moveRequests=" + moveRequests + " reconciliation=" + reconciliations + " tick gate=" + tickGate;
    }

    internal static void DiagnosticTick()
    {
        if (!Plugin.RuntimeDiagnostics) return;
        // Iterates a copy of Live, skipping minions, fish IDs and actors not yet spawned on the
        // network.
        foreach (FrostboundActor actor in Live.ToArray())
        {
            if (!actor || !actor.Creature || actor.Creature.ID < 209 || actor.Creature.ID > 213 || actor.Temporary) continue;
            Creature c = actor.Creature;
            if (!c.IsServerInitialized && !c.IsClientInitialized) continue;
            if (actor.diagnosticBorn < 0f)
            {
                // Starts a per-actor diagnostic clock and records the start position for the
                // movement figure.
                actor.diagnosticBorn = Time.unscaledTime; actor.diagnosticStart = actor.transform.position;
                Debug.Log("[JALTANIX AI INIT] " + actor.DiagnosticStatus() + " position=" + actor.transform.position + " scene=" + actor.gameObject.scene.name);
            }
            // The check runs exactly once, 2 unscaled seconds after the init log.
            if (actor.checkedOnce || Time.unscaledTime - actor.diagnosticBorn < 2f) continue;
            actor.checkedOnce = true;
            Debug.Log("[JALTANIX AI CHECK] " + actor.DiagnosticStatus() + " last BrainTick time=" + actor.lastBrainTick +
                " last movement time=" + actor.lastMovement + " last attack time=" + actor.lastAttack);
            if (!c.IsServerInitialized) continue;
            // Reasons are tested in order and the first match is reported. A dead actor reports
            // nothing, and three or more reconciliations count as a conflict.
            string reason = c._hp.Value <= 0 ? null : !actor.enabled || !actor.initializedBrain ? "brain disabled/not initialized" :
                actor.BrainTicks == 0 ? "BrainTick is not executing" : !actor.target ? "no target" :
                actor.reconciliations >= 3 ? "position reconciliation conflict" : actor.lastMovement < 0 ? "movement not applied" : null;
            if (reason != null) Debug.LogWarning("[JALTANIX AI FAILURE] " + reason + " " + actor.DiagnosticStatus());
        }
    }

    private void ObserveMovement()
    {
        // Compares the rigidbody's current position with the one before the last MovePosition
        // issued by Move.
        if (moveRequests <= 0) return;
        Vector3 actual = rig.position;
        // Any actual change over 1 mm (squared 1e-6) records the time of last movement.
        if ((actual - beforeMove).sqrMagnitude > .000001f) lastMovement = Time.time;
        // A request of over 1 cm that left the body where it was counts as one reconciliation.
        if ((appliedPosition - beforeMove).sqrMagnitude > .0001f && (actual - beforeMove).sqrMagnitude < .000001f)
            reconciliations++;
    }

    private Vector3 Mouth => breath ? breath.position : transform.position + Vector3.up * 5f;
    /// <summary>
    /// The breath heading sweeps from −14° to +14° yaw over the action's duration, around the line
    /// from the mouth to 1 above the target point.
    /// </summary>
    private Vector3 BreathHeading(float t) => Quaternion.Euler(0f, Mathf.Lerp(-14f, 14f, Mathf.Clamp01(t / duration)), 0f) * (targetPoint + Vector3.up - Mouth).normalized;
    internal bool InBreath(Vector3 point, float t)
    {
        Vector3 delta = point - Mouth, heading = BreathHeading(t);
        // A cone test: the point must be 0–38 units along the heading and within 0.55 + 0.14·d of
        // its axis, so d = 20 gives 3.35. At full length the radius is 5.87, the widest vapor
        // mesh.
        float d = Vector3.Dot(delta, heading); return d >= 0f && d <= BreathLength && (delta - heading * d).magnitude <= .55f + d * .14f;
    }
    /// <summary>
    /// Three lanes for ID 213 or from phase 2, otherwise one.
    /// </summary>
    private int SpikeLanes => Creature.ID == 213 || phase >= 2 ? 3 : 1;
    /// <summary>
    /// With three lanes, the headings are −18°, 0° and +18° around the flat line from origin to
    /// target point.
    /// </summary>
    private Vector3 SpikeHeading(int lane) { Vector3 d = targetPoint - origin; d.y = 0f; return Quaternion.Euler(0f, SpikeLanes == 1 ? 0 : (lane - 1) * 18, 0f) * d.normalized; }
    private static float ShockRadius(float t) => Mathf.Max(0f, (t - .65f) * 20f);
    /// <summary>
    /// Two gaps in the burst ring, each ±16° wide, centred 45° and −135° from the locked heading.
    /// Telegraph and Cosmetics draw around the same gaps.
    /// </summary>
    private bool BurstGap(Vector3 delta) { float angle = Vector3.SignedAngle(direction, delta, Vector3.up); return Mathf.Abs(Mathf.DeltaAngle(angle, 45f)) < 16f || Mathf.Abs(Mathf.DeltaAngle(angle, -135f)) < 16f; }

    private void ClearEffects()
    {
        // Destroys every effect object, then the meshes and materials made for them, and empties
        // each list for the next action.
        foreach (GameObject effect in effects) if (effect) Destroy(effect); effects.Clear();
        foreach (Mesh mesh in effectMeshes) if (mesh) Destroy(mesh); effectMeshes.Clear();
        foreach (Material material in effectMaterials) if (material) Destroy(material); effectMaterials.Clear();
    }
    private Material EffectMaterial(Color color, bool vapor = false)
    {
        FrostboundPack pack = FrostboundPack.Instance;
        // Vapor materials copy the pack's effect material when one exists, and every other effect
        // copies the creature's own renderer material.
        Material source = vapor && pack.EffectMaterial ? pack.EffectMaterial : fxMaterial;
        Material m = new Material(source);
        // The colour is set on whichever tint property the source shader has. The copy is tracked
        // so ClearEffects can destroy it.
        if (m.HasProperty("_Tint")) m.SetColor("_Tint", color);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_Emission")) m.SetFloat("_Emission", .6f);
        effectMaterials.Add(m); return m;
    }
    private GameObject MeshEffect(string name, Mesh mesh, Material material)
    {
        // Effect objects are created in world space with no parent and are positioned directly by
        // Cosmetics.
        GameObject o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        o.GetComponent<MeshFilter>().sharedMesh = mesh; o.GetComponent<Renderer>().sharedMaterial = material; effects.Add(o); return o;
    }
    private Mesh Mesh(Vector3[] vertices, int[] triangles)
    {
        // Every generated mesh is registered for destruction in ClearEffects, including meshes
        // shared by several effect objects.
        Mesh m = new Mesh { vertices = vertices, triangles = triangles };
        m.RecalculateNormals(); m.RecalculateBounds(); effectMeshes.Add(m); return m;
    }
    private Mesh Shard()
    {
        // A four-point diamond with an apex 1 up and 0.25 down, built from eight triangles.
        return Mesh(new[]{new Vector3(-.5f,0,0),new Vector3(0,0,.5f),new Vector3(.5f,0,0),new Vector3(0,0,-.5f),Vector3.up,Vector3.down*.25f},
            new[]{0,4,1,1,4,2,2,4,3,3,4,0,1,5,0,2,5,1,3,5,2,0,5,3});
    }
    private Mesh Snowball()
    {
        // Six latitude rings of 12 vertices each. The first and last rings collapse onto the
        // poles, and 5 × 12 quads give 120 triangles.
        Vector3[] v = new Vector3[72]; List<int> t = new List<int>();
        for (int ring = 0; ring < 6; ring++)
            for (int i = 0; i < 12; i++)
            {
                float yaw = i * Mathf.PI / 6f, pitch = Mathf.Lerp(-Mathf.PI / 2f, Mathf.PI / 2f, ring / 5f);
                v[ring * 12 + i] = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Sin(yaw) * Mathf.Cos(pitch)) * .5f;
                if (ring < 5)
                {
                    int a = ring * 12 + i, b = ring * 12 + (i + 1) % 12;
                    t.AddRange(new[] { a, b, a + 12, b, b + 12, a + 12 });
                }
            }
        return Mesh(v, t.ToArray());
    }
    private Mesh Stream(float radius)
    {
        // A 14-sided open cone along +Z, radius 0.5 at the mouth end and radius at BreathLength,
        // with two triangles per side (84 indices).
        Vector3[] vertices = new Vector3[28]; int[] triangles = new int[84];
        for (int i = 0; i < 14; i++)
        {
            float angle = i * Mathf.PI * 2f / 14f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            vertices[i] = direction * .5f; vertices[i + 14] = direction * radius + Vector3.forward * BreathLength;
            int next = (i + 1) % 14, offset = i * 6;
            triangles[offset] = i; triangles[offset + 1] = next; triangles[offset + 2] = i + 14;
            triangles[offset + 3] = next; triangles[offset + 4] = next + 14; triangles[offset + 5] = i + 14;
        }
        return Mesh(vertices, triangles);
    }
    private Vector3 Ground(Vector3 point)
    {
        // Effects sit 0.12 above the floor, or on the water surface when no floor is found.
        return FrostboundGrounding.Floor(point, out RaycastHit hit) ? hit.point + Vector3.up * .12f :
            new Vector3(point.x, WaterManager.WaterHeight + .12f, point.z);
    }
    private void Fracture(Vector3 from, Vector3 to, float width, Material mat, string name)
    {
        // A ribbon of nine samples between the two points, each raised onto the ground.
        Vector3[] v = new Vector3[18]; List<int> t = new List<int>(); Vector3 forward = (to - from).normalized;
        Vector3 side = Vector3.Cross(Vector3.up, forward) * width;
        for (int i = 0; i < 9; i++)
        {
            // Samples shift half a width left and right alternately, so the ribbon zigzags like a
            // crack.
            Vector3 point = Ground(Vector3.Lerp(from, to, i / 8f)) + side * (i % 2 == 0 ? -.5f : .5f);
            v[i * 2] = point - side; v[i * 2 + 1] = point + side;
            // Each step after the first adds two triangles joining the previous pair of edge
            // vertices to the current pair.
            if (i > 0) { int o = i * 2; t.AddRange(new[] { o - 2, o, o - 1, o - 1, o, o + 1 }); }
        }
        MeshEffect(name, Mesh(v, t.ToArray()), mat);
    }
    private void Arc(Vector3 centre, Vector3 forward, float radius, float start, float end, Material mat, string name)
    {
        Vector3[] v = new Vector3[34]; List<int> t = new List<int>();
        for (int i = 0; i < 17; i++)
        {
            // Seventeen samples across the angle range. Each has an inner edge 0.65 inward and an
            // outer edge raised alternately 0.6 and 1.2 for a jagged crest.
            float angle = Mathf.Lerp(start, end, i / 16f);
            Vector3 d = Quaternion.Euler(0f, angle, 0f) * forward;
            Vector3 p = Ground(centre + d * radius);
            v[i * 2] = p - d * .65f; v[i * 2 + 1] = p + d * .65f + Vector3.up * (i % 2 == 0 ? .6f : 1.2f);
            // Each quad is emitted in both windings so the arc shows from either side.
            if (i > 0) { int o = i * 2; t.AddRange(new[] { o - 2, o, o - 1, o - 1, o, o + 1, o - 1, o, o - 2, o + 1, o, o - 1 }); }
        }
        MeshEffect(name, Mesh(v, t.ToArray()), mat);
    }
    private void Telegraph(Material mat)
    {
        // Spike warnings run 36 units along each lane.
        if (next == 9) { for (int lane = 0; lane < SpikeLanes; lane++) Fracture(origin, origin + SpikeHeading(lane) * 36f, .22f, mat, "Ice fracture warning"); return; }
        // The breath warning is a 10-unit line across the target point, at right angles to the
        // actor's facing.
        if (next == 3) { Vector3 p = Ground(targetPoint); Fracture(p - transform.right * 5f, p + transform.right * 5f, .3f, mat, "Breath frost sweep warning"); return; }
        if (next == 4 || next == 5 || next == 2)
        {
            Vector3 p = Ground(targetPoint);
            // Two crossing strokes mark the impact point with an X, and a charge adds a trail from
            // origin.
            Fracture(p - new Vector3(2, 0, 2), p + new Vector3(2, 0, 2), .28f, mat, "Frozen impact marker");
            Fracture(p - new Vector3(2, 0, -2), p + new Vector3(2, 0, -2), .28f, mat, "Frozen impact marker");
            if (next == 2) Fracture(origin, targetPoint, .4f, mat, "Snow charge trail warning");
        }
        else if (next == 11) { for (int i = 0; i < 8; i++) { float y = i * 45; if (!BurstGap(Quaternion.Euler(0, y, 0) * direction)) Fracture(origin + Quaternion.Euler(0, y, 0) * direction * 5f, origin + Quaternion.Euler(0, y, 0) * direction * 21f, .25f, mat, "Burst fracture safe gaps"); } }
        else if (next == 6) Arc(origin, transform.forward, 10f, 75f, 285f, mat, "Tail rear frost arc");
        else if (next == 8) { Fracture(origin, origin + Quaternion.Euler(0, -65, 0) * direction * 18f, .25f, mat, "Wing cone warning"); Fracture(origin, origin + Quaternion.Euler(0, 65, 0) * direction * 18f, .25f, mat, "Wing cone warning"); }
        else if (next == 7) Fracture(origin, origin + direction * 7f, .6f, mat, "Bite warning");
    }
    private void Cosmetics(float t, bool alive)
    {
        // Fish IDs have no attack effects.
        if (Creature.ID < 209) return;
        if (!alive) { if (effects.Count > 0) ClearEffects(); effectAction = 255; return; }
        bool moving = action == 5 || action == 11;
        // Effects are rebuilt when the action or its start time changes. Shockwave and burst rings
        // are rebuilt every frame because their radius grows.
        if (effectAction != action || effectStarted != started || moving)
        {
            ClearEffects(); effectAction = action; effectStarted = started;
            Material mat = EffectMaterial(new Color(.52f, .88f, 1f));
            if (action == 1) Telegraph(mat);
            else if (action == 3)
            {
                // The three vapor cones use alpha colours on the vapor material. Their indices 0–2
                // are relied on in the breath update below.
                MeshEffect("Ice Breath cyan inner stream", Stream(3.1f), EffectMaterial(new Color(.25f, .9f, 1f, .30f), true));
                MeshEffect("Ice Breath white frost mist", Stream(4.4f), EffectMaterial(new Color(.95f, 1f, 1f, .12f), true));
                MeshEffect("Ice Breath pale blue vapor", Stream(5.87f), EffectMaterial(new Color(.65f, .83f, 1f, .08f), true));
                // All 36 crystals share one shard mesh and material.
                Mesh m = Shard(); for (int i = 0; i < 36; i++) MeshEffect("Ice Breath moving crystal", m, mat);
            }
            else if (action == 4) {
                Mesh m = Creature.ID == 213 ? Shard() : Snowball();
                // ID 212's snowball is effect 0, and its eight spray pieces follow as effects 1–8.
                for (int i = 0; i < (Creature.ID == 213 ? 5 : 1); i++) MeshEffect(Creature.ID == 213 ? "Ice shard volley" : "Heavy snowball", m, EffectMaterial(Creature.ID == 213 ? new Color(.55f, .9f, 1f) : Color.white));
                if (Creature.ID == 212)
                {
                    Mesh spray = Shard();
                    for (int i = 0; i < 8; i++) MeshEffect("Snowball impact spray", spray, mat);
                }
            }
            else if (action == 9) { Mesh m = Shard(); for (int spike = 0; spike < SpikeLanes; spike++) for (int i = 0; i < 10; i++) MeshEffect("Ice spike", m, mat); }
            else if (action == 5 && t >= .65f && ShockRadius(t) < 24f)
            {
                // Four 84° arcs at 90° steps leave small breaks in the ring at the shockwave
                // radius.
                for (int i = 0; i < 4; i++) Arc(transform.position, Vector3.forward, ShockRadius(t), i * 90 + 3, i * 90 + 87, mat, "Moving snow shockwave");
            }
            else if (action == 11 && t > .35f && (t - .35f) * 19f < 24f)
            {
                // The two arcs span 61–209° and 241–389°, leaving 32° gaps centred at 225° (−135°)
                // and 45°, as in BurstGap.
                Arc(origin, direction, (t - .35f) * 19f, 61, 209, mat, "Frost burst safe-gap wave");
                Arc(origin, direction, (t - .35f) * 19f, 241, 389, mat, "Frost burst safe-gap wave");
            }
            else if (action == 6) Arc(origin, transform.forward, 10f, 75f, 285f, mat, "Tail ice sweep");
            else if (action == 8) Fracture(origin, origin + direction * 18f, 2f, mat, "Wing snow gust");
        }
        // The breath runs every frame: cones stay at the mouth, and crystals spiral along the
        // heading.
        if (action == 3)
        {
            Quaternion aim = Quaternion.LookRotation(BreathHeading(t));
            for (int i = 0; i < effects.Count; i++)
            {
                GameObject effect = effects[i]; effect.transform.rotation = aim;
                if (i < 3) effect.transform.position = Mouth;
                else
                {
                    // Crystals travel 23 units a second and wrap at 38, spaced 38/36 apart.
                    // Crystal 3 at t = 1 is 23 units out.
                    float length = (t * 23f + (i - 3) * BreathLength / 36f) % BreathLength;
                    // Crystals orbit at 70% of the hit cone's radius at their distance, so they
                    // stay inside the damage zone.
                    float angle = (i - 3) * 2.4f + t * 2f, radius = (.55f + length * .14f) * .7f;
                    effect.transform.position = Mouth + aim * new Vector3(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius, length);
                    effect.transform.localScale = new Vector3(.16f, .16f, .65f);
                }
            }
            return;
        }
        if (action == 4)
        {
            for (int i = 0; i < effects.Count; i++)
            {
                GameObject effect = effects[i];
                if (Creature.ID == 212 && i > 0)
                {
                    // Spray pieces fan out at 45° steps from the landing point, moving from 1 to 4
                    // units and shrinking to nothing between 1.45 and 1.8 s.
                    float p = Mathf.Clamp01((t - 1.45f) / .35f);
                    effect.SetActive(t >= 1.45f && t <= 1.8f);
                    effect.transform.position = Ground(targetPoint) + Quaternion.Euler(0f, i * 45, 0f) * Vector3.forward * (1f + p * 3f) + Vector3.up * Mathf.Sin(p * Mathf.PI);
                    effect.transform.localScale = Vector3.one * (1f - p);
                }
                else
                {
                    // Projectile visuals stay 0.1 s longer than their 1.55 s hit window.
                    effect.SetActive(t >= i * .12f && t <= 1.65f + i * .12f);
                    effect.transform.position = Projectile(i, t);
                    effect.transform.localScale = Creature.ID == 213 ? new Vector3(.8f, 2.7f, .8f) : Vector3.one * 3.8f;
                    Vector3 heading = Projectile(i, t + .01f) - Projectile(i, t);
                    // Shards are turned along their flight by the next step's direction, then
                    // pitched 90° so the apex leads. Snowballs just tumble.
                    if (Creature.ID == 213) { if (heading.sqrMagnitude > .000001f) effect.transform.rotation = Quaternion.LookRotation(heading) * Quaternion.Euler(90f, 0, 0); }
                    else effect.transform.rotation = Quaternion.Euler(t * 80f, t * 40f, 0f);
                }
            }
        }
        else if (action == 9)
            for (int i = 0; i < effects.Count; i++)
            {
                // Effects are laid out ten per lane. Spike k stands 4 + 4k out and grows 16 units
                // a second from k × 0.24 s, capped at 4.5, keeping pace with the front that Attack
                // tests.
                int point = i % 10, lane = i / 10;
                float height = Mathf.Clamp((t - point * .24f) * 16f, 0f, 4.5f);
                GameObject effect = effects[i]; effect.SetActive(height > 0f);
                effect.transform.position = Ground(origin + SpikeHeading(lane) * (4 + point * 4)); effect.transform.localScale = new Vector3(2f, height, 2f);
            }
    }
}
