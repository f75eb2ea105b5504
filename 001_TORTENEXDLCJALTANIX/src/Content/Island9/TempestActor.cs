/*
 * Runs server-side control of the island's tempest creatures, broadcasts their state, and draws
 * the matching animation and warning effects on every machine. Each actor takes over its
 * creature's rigidbody, picks a target player and moves through states such as Reposition, Chase,
 * Warning, Strike and Recovery. The dragon has its own flying, landing and death state machine;
 * fish use breach leaps and a return-to-water path. Each Enter sends a reliable TempestPose, and
 * LateUpdate resends the pose unreliably every 0.1 s. Clients apply poses in Receive, so Register
 * must run before any pose arrives, and Shutdown undoes it and clears the shared static state.
 */
using FishNet.Connection;
using FishNet.Serializing;
using FishNet.Transporting;
using System;
using System.Collections.Generic;
using System.Linq;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using UnityEngine;
using UnityEngine.UI;
namespace TORTENEX.DLC.JALTANIX.Content.Island9;
/// <summary>
/// One component per tempest creature. Only the server instance simulates in FixedUpdate; every
/// instance renders through Present, using the replicated state, attack, aim, origin and end.
/// </summary>
internal sealed class TempestActor : MonoBehaviour
{
    /// <summary>
    /// Registry of started actors: added at the end of Start, removed in OnDestroy, emptied by
    /// Shutdown. Receive and Alive search it linearly.
    /// </summary>
    internal static readonly HashSet<TempestActor> Live = new();
    /// <summary>
    /// Per-target attack lock keyed by the player's ObjectId; the value is the time until which no
    /// other fish may commit an attack on that player (set 0.18 s ahead in OrdinaryCombat).
    /// </summary>
    private static readonly Dictionary<int, float> pressure = new();
    /// <summary>
    /// Set by Register. Publish sends nothing until it is set and the server has started.
    /// </summary>
    private static FishNet.Managing.NetworkManager net;
    internal Creature Creature;
    internal Player EngagedBy;
    internal byte Attack;
    /// <summary>
    /// Attack phase, 1 to 3. The dragon uses all three; other bosses use 1 and 2. Receive rejects
    /// values outside 1..3.
    /// </summary>
    internal byte Phase = 1;
    internal TempestBrain State;
    internal TempestDefinition d;
    /// <summary>
    /// Length of the current state in seconds. Enter clamps it to 0.05..20, and Fraction divides by
    /// it.
    /// </summary>
    internal float duration = 1f;
    internal Rigidbody rig;
    private Rigidbody[] bodies;
    private Player target;
    /// <summary>
    /// origin, aim and end describe the committed attack line (start, target point, point beyond
    /// the target) and are replicated. home is the spawn point. lastWater is the last submerged,
    /// unobstructed position, used as a fallback.
    /// </summary>
    internal Vector3 home, aim, origin, end, previous, lastWater, reposition, lastProgress, lastTarget, targetVelocity, flightVelocity, committedForward;
    /// <summary>
    /// started is when the current state began. born is the spawn time for the boss time limit.
    /// scan and send throttle target search and unreliable publishing. received is the client's
    /// unscaled time of the last accepted pose.
    /// </summary>
    internal float started, born, scan, send, received, progressAt, targetAt, nextAttack;
    internal int cycle, serial;
    /// <summary>
    /// Client-side copy of the server's remaining boss time. Remaining counts it down from the
    /// moment of receipt.
    /// </summary>
    internal float remaining = 1800f;
    /// <summary>
    /// Starts at -1 so that the first pose, with serial 0 or higher, passes the stale-serial check
    /// in Receive.
    /// </summary>
    internal int lastReceived = -1, lastAttack = -1;
    /// <summary>
    /// observedAlive turns true once the creature has been seen alive, so Death fires only on a
    /// live-to-dead transition. controlled tracks whether the rigidbody settings are currently
    /// overridden. ready is set at the end of Start.
    /// </summary>
    private bool dead, observedAlive, ready, controlled;
    /// <summary>
    /// Original rigidbody settings captured in Start and put back by Release.
    /// </summary>
    private float oldDamping, oldAngularDamping;
    private bool oldGravity;
    private RigidbodyConstraints oldConstraints;
    private CollisionDetectionMode oldDetection;
    private Transform visual;
    private float bodyRadius;
    private Vector3 mouthLocal;
    private Transform mouthSocket, dragonBody;
    private Transform[] neckRig, tailRig, wingRig, wingElbows, wingTips, hindRig, clawSockets;
    private Transform[] claws = new Transform[0];
    private Vector3 dragonBodyRest;
    private Quaternion dragonBodyRotation;
    private Quaternion[] neckRest, tailRest, wingRest, elbowRest, tipRest, hindRest;
    private Vector3 arena, attackFacing;
    private float orbitAngle;
    /// <summary>
    /// aerialCasts and groundCasts count dragon attacks since the last landing or takeoff and
    /// decide when to switch. phaseSeen lets DragonTick react once to each phase change.
    /// </summary>
    private int aerialCasts, phaseSeen, groundCasts;
    private Collider[] dragonContact;
    /// <summary>
    /// Keys (player ObjectId * 16 + pulse) already damaged during the current Strike. Each target
    /// is hit at most once per pulse; Enter(Strike) clears the set.
    /// </summary>
    private readonly HashSet<int> victims = new();
    /// <summary>
    /// Per attack index, the time before which ChooseDragon skips that attack.
    /// </summary>
    private readonly float[] cooldowns = new float[10];
    private Vector3 deathVelocity;
    internal float trailUntil;
    private float returnHop;
    internal int fishSequence;
    private bool lodged;
    /// <summary>
    /// Dragon ground attack waiting for its approach Reposition to finish; -1 when none is pending.
    /// </summary>
    private int groundPlan = -1;
    /// <summary>
    /// dragonUsed holds the last use time of each attack. dragonRecent holds the last three
    /// attacks, newest first, and -1 marks an empty slot.
    /// </summary>
    private readonly float[] dragonUsed = new float[10];
    private readonly int[] dragonRecent = new[] { -1, -1, -1 };
    internal bool fishLeap;
    internal Vector3 trailStart, trailEnd;
    private Collider[] contactHulls;
    private MeshFilter sawRostrum;
    internal Vector3 breachEntry;
    private TempestGuardianBrain guardianBrain;
    /// <summary>
    /// The server measures a 1800 s limit from born. Clients extrapolate from the last received
    /// value with unscaled time. Example: a pose with remaining 100 received at unscaled time 50
    /// reads 90 at time 60. Both results are floored at 0.
    /// </summary>
    internal float Remaining => Creature && Creature.IsServerInitialized ? Mathf.Max(0, 1800 - (Time.time - born)) : Mathf.Max(0, remaining - Time.unscaledTime + received);
    /// <summary>
    /// The creature counts as free only when it exists, is a tempest creature, has hp above zero,
    /// is not being destroyed or deinitialized, and is not held, in an inventory, on a rod or
    /// carried by a bird. Simulation and effects stop otherwise.
    /// </summary>
    internal static bool Free(Creature c) => c && TempestDefinitions.Creature(c.ID) && c._hp.Value > 0 && !c.IsDestroying && !c.IsDeinitializing && !c.SyncedHolder && !c.IsInInventory && !c.AttachedRod && !c.BirdHolder;
    /// <summary>
    /// True if any live registered actor has this creature ID, hp above zero and is not being
    /// destroyed.
    /// </summary>
    internal static bool Alive(byte id) => Live.Any(a => a && a.Creature && a.Creature.ID == id && a.Creature._hp.Value > 0 && !a.Creature.IsDestroying);
    /// <summary>
    /// A local player is in this encounter only while the boss is free, has left Patrol, and the
    /// player is alive and within 150 m of the boss's home.
    /// </summary>
    internal bool LocalEncounter(Player p)
        => Free(Creature) && TempestDefinitions.Encounter(Creature.ID)
            && p && p.Vitals.Health > 0 && State != TempestBrain.Patrol
            && Vector3.Distance(p.Transform.position, home) < 150;

    /// <summary>
    /// Installs FishNet custom serializers for TempestPose and subscribes the client handler. The
    /// reader must consume fields in exactly the order the writer emits them, or every later field
    /// is misread.
    /// </summary>
    internal static void Register(FishNet.Managing.NetworkManager value)
    {
        net = value;
        // Field order: ids, three bytes, three floats, three vectors, then the trail data. Any
        // change must be mirrored in the reader below.
        GenericWriter<TempestPose>.SetWrite((w, p) =>
        {
            w.WriteInt32(p.Object); w.WriteInt32(p.Serial);
            w.WriteUInt8Unpacked(p.State); w.WriteUInt8Unpacked(p.Attack); w.WriteUInt8Unpacked(p.Phase);
            w.WriteSingle(p.Elapsed); w.WriteSingle(p.Duration); w.WriteSingle(p.Remaining);
            w.WriteVector3(p.Aim); w.WriteVector3(p.Origin); w.WriteVector3(p.End);
            w.WriteSingle(p.TrailRemaining); w.WriteVector3(p.TrailStart); w.WriteVector3(p.TrailEnd);
        });
        GenericReader<TempestPose>.SetRead(r => new TempestPose
        {
            Object = r.ReadInt32(), Serial = r.ReadInt32(), State = r.ReadUInt8Unpacked(),
            Attack = r.ReadUInt8Unpacked(), Phase = r.ReadUInt8Unpacked(), Elapsed = r.ReadSingle(),
            Duration = r.ReadSingle(), Remaining = r.ReadSingle(), Aim = r.ReadVector3(),
            Origin = r.ReadVector3(), End = r.ReadVector3(), TrailRemaining = r.ReadSingle(),
            TrailStart = r.ReadVector3(), TrailEnd = r.ReadVector3()
        });
        // Poses arrive as server-to-client broadcasts, not as RPCs on the creature's network
        // object.
        net.ClientManager.RegisterBroadcast<TempestPose>(Receive);
    }
    /// <summary>
    /// Client handler that copies an accepted pose into the matching actor so Present animates the
    /// same attack as the server.
    /// </summary>
    private static void Receive(TempestPose p, Channel channel)
    {
        var actor = Live.FirstOrDefault(x => x && x.Creature && x.Creature.ObjectId == p.Object);
        // Rejects a pose when no actor matches, when this machine already simulates the actor,
        // when the serial is older than the last accepted one, when byte fields are out of range
        // (Attack above 9 would overrun the 10-entry per-attack arrays), or when any timing or
        // position is non-finite or out of range.
        if (!actor || actor.Creature.IsServerInitialized || p.Serial < actor.lastReceived || p.State > 11 || p.Attack > 9 || p.Phase < 1 || p.Phase > 3 || !Finite(p.Duration) || p.Duration <= 0 || p.Duration > 20 || !Finite(p.Elapsed) || p.Elapsed < 0 || !Finite(p.Remaining) || !Finite(p.Aim) || !Finite(p.Origin) || !Finite(p.End)) return;
        // An unreliable repeat of the current state is dropped if it lags the local clock by more
        // than 0.15 s. Example: local elapsed 1.0 and packet elapsed 0.8 gives 0.95 < 1.0, so the
        // packet is ignored rather than rewinding the animation.
        if (p.Serial == actor.lastReceived && p.Elapsed + 0.15f < Time.time - actor.started) return;
        if (!Finite(p.TrailRemaining) || p.TrailRemaining < 0 || p.TrailRemaining > 2 || !Finite(p.TrailStart) || !Finite(p.TrailEnd)) return;
        // serial is copied as well so Present's heardSerial check plays the warning sound once per
        // replicated state.
        actor.lastReceived = actor.serial = p.Serial;
        actor.State = (TempestBrain)p.State; actor.Attack = p.Attack; actor.Phase = p.Phase;
        // started is back-computed so that the local Elapsed matches the server's elapsed time
        // when the pose was sent.
        actor.started = Time.time - Mathf.Clamp(p.Elapsed, 0, 20); actor.duration = p.Duration;
        actor.aim = p.Aim; actor.origin = p.Origin; actor.end = p.End; actor.remaining = p.Remaining;
        actor.received = Time.unscaledTime;
        actor.trailStart = p.TrailStart; actor.trailEnd = p.TrailEnd;
        // The trail stays live for the remaining time the server reported, counted on the local
        // clock.
        actor.trailUntil = Time.time + p.TrailRemaining;
    }
    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    private static bool Finite(Vector3 v) => Finite(v.x) && Finite(v.y) && Finite(v.z);
    /// <summary>
    /// Caches the creature, its definition and rigidbodies, captures the rigidbody settings for
    /// Release, computes the collision radius and mouth offset, builds the effects, then registers
    /// the actor and marks it ready.
    /// </summary>
    private void Start()
    {
        Creature = GetComponent<Creature>(); d = TempestDefinitions.Get(Creature.ID); rig = Creature.Rig; bodies = GetComponentsInChildren<Rigidbody>(true);
        // Home, the water fallback and the stall checkpoint all start at the spawn position.
        home = lastWater = lastProgress = rig.position; born = Time.time; observedAlive = Creature._hp.Value > 0;
        oldDamping = rig.linearDamping; oldAngularDamping = rig.angularDamping; oldGravity = rig.useGravity;
        oldConstraints = rig.constraints; oldDetection = rig.collisionDetectionMode;
        visual = transform.Find("TempestVisual");
        // Collision radius: the dragon uses 2.5 (CacheDragonRig later raises it to 3.1), encounter
        // bosses 1.3, and others Size * 0.1 clamped to 0.22..0.65. Example: Size 4 gives 0.4; Size
        // 10 gives 0.65.
        bodyRadius = d.ItemId == TempestDefinitions.Dragon ? 2.5f : TempestDefinitions.Encounter(d.ItemId) ? 1.3f : Mathf.Clamp(d.Size * .1f, .22f, .65f);
        // The mouth offset is stored in the actor's local space. It comes from the LowerJaw bone
        // when present, otherwise a point Size * 0.4 ahead.
        var jaw = visual.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "LowerJaw"); mouthLocal = jaw ? transform.InverseTransformPoint(jaw.position) : Vector3.forward * d.Size * .4f;
        // Jawless fish take the front face of the rostrum mesh bounds, or of CoreHull when there
        // is no rostrum. First requires a CoreHull mesh filter in that case.
        if (!jaw && !Dragon) { var fs = visual.GetComponentsInChildren<MeshFilter>(); var m = fs.FirstOrDefault(f => f.name is "Serrated rostrum" or "Needle rostrum") ?? fs.First(f => f.name == "CoreHull"); var b = m.sharedMesh.bounds; mouthLocal = transform.InverseTransformPoint(m.transform.TransformPoint(b.center + Vector3.forward * b.extents.z)); }
        guardianBrain = GetComponent<TempestGuardianBrain>(); if (guardianBrain) guardianBrain.Actor = this;
        // The first attack is staggered by ObjectId. Example: ObjectId 13 gives 13 % 5 = 3, so the
        // first attack comes 0.45 + 0.24 = 0.69 s after start.
        SetupPresentation(); Live.Add(this); ready = true; nextAttack = Time.time + .45f + Creature.ObjectId % 5 * .08f;
    }
    /// <summary>
    /// Marks the actor as already dead so a later Death call does nothing.
    /// </summary>
    internal void Restored() => dead = true;
    /// <summary>
    /// Server-only and at most once. Gives up the rigidbody, notifies the world and state, and
    /// starts the dragon's six-second death sequence.
    /// </summary>
    internal void Death()
    {
        var c = Creature ? Creature : GetComponent<Creature>();
        if (dead || !c || !c.IsServerInitialized) return;
        dead = true; Release();
        TempestPack.Instance.Island?.GetComponent<TempestWorld>()?.GuardianDied(c.ID);
        TempestState.Kill(c.ID);
        if (Dragon) BeginDragonDeath();
    }
    internal static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    /// <summary>
    /// Flattens to the XZ plane and normalizes. Near-vertical or zero input returns world forward
    /// so callers always get a usable direction.
    /// </summary>
    internal static Vector3 Horizontal(Vector3 v) { v.y = 0; return v.sqrMagnitude > .001f ? v.normalized : Vector3.forward; }
    internal float Elapsed => Time.time - started;
    /// <summary>
    /// Progress through the current state, 0..1.
    /// </summary>
    internal float Fraction => Mathf.Clamp01(Elapsed / duration);
    private bool Boss => TempestDefinitions.Encounter(d.ItemId);
    private bool Dragon => d != null && d.ItemId == TempestDefinitions.Dragon;
    /// <summary>
    /// The dragon's mouth socket wins, then the jaw bone, then the offset stored in Start.
    /// </summary>
    internal Vector3 Mouth => mouthSocket ? mouthSocket.position : jawBone ? jawBone.position : transform.TransformPoint(mouthLocal);
    /// <summary>
    /// Every state change resets the timer, clamps the duration, increments serial and zeroes send,
    /// so the next LateUpdate also republishes. It then sends the new state reliably.
    /// </summary>
    internal void Enter(TempestBrain state, float seconds)
    {
        State = state; started = Time.time; duration = Mathf.Clamp(seconds, .05f, 20f); serial++; send = 0;
        if (state == TempestBrain.Strike)
        {
            // A new strike starts with no victims, and the previous mouth and claw positions are
            // seeded from the current pose.
            victims.Clear(); previous = Mouth;
            for (var i = 0; i < claws.Length; i++) if (claws[i]) clawPrevious[i] = ClawTip(i);
        }
        Publish(Channel.Reliable);
    }
    /// <summary>
    /// Runs only on a started server with a spawned creature. Broadcast with true restricts
    /// delivery to authenticated clients.
    /// </summary>
    private void Publish(Channel channel)
    {
        if (!net || !net.IsServerStarted || !Creature || !Creature.IsSpawned) return;
        FrostboundSimulation.Publish(Creature);
            net.ServerManager.Broadcast(new TempestPose
        {
            Object = Creature.ObjectId, Serial = serial, State = (byte)State, Attack = Attack, Phase = Phase,
            Elapsed = Elapsed, Duration = duration, Remaining = Remaining,
            Aim = aim, Origin = origin, End = end,
            TrailStart = trailStart, TrailEnd = trailEnd,
            TrailRemaining = Mathf.Max(0, trailUntil - Time.time)
        }, true, channel);
    }
    /// <summary>
    /// Retargets at most every 0.25 s. Hostile kinds and bosses pick the nearest valid player
    /// within the leash from home (145 dragon, 185 boss, 125 other) and more than 48 m from the
    /// hub.
    /// </summary>
    private void Acquire()
    {
        if (Time.time < scan) return;
        scan = Time.time + .25f;
        var prior = target;
        // The current target gets a distance bonus (12 for the dragon, 24 otherwise), so a switch
        // needs a clearly closer player. Example: prior at 30 m scores 6, another at 20 m scores
        // 20, so the prior stays.
        target = TempestDefinitions.Hostile(d.ItemId) || Boss ? PlayerManager.AlivePlayers.Where(p => TempestServices.Valid(p)
            && Vector3.Distance(home, p.Transform.position) < (Dragon ? 145 : Boss ? 185 : 125)
            && Vector3.Distance(p.Transform.position, TempestPack.Instance.Position("Hub")) > 48)
            .OrderBy(p => Vector3.Distance(rig.position, p.Transform.position) - (p == prior ? (Dragon ? 12 : 24) : 0)).FirstOrDefault() : null;
        // When no one qualifies, the player recorded in EngagedBy is chased while within 120 m of
        // home.
        if (!target && EngagedBy && TempestServices.Valid(EngagedBy) && Vector3.Distance(home, EngagedBy.Transform.position) < 120)
            target = EngagedBy;
        if (target)
        {
            // Velocity is estimated from movement since the previous scan of the same target and
            // capped at 9 m/s. Example: 2 m in 0.25 s gives 8 m/s. A new target starts at zero.
            targetVelocity = prior == target && Time.time > targetAt ? Vector3.ClampMagnitude((target.Transform.position - lastTarget) / (Time.time - targetAt), 9) : Vector3.zero;
            lastTarget = target.Transform.position; targetAt = Time.time;
        }
    }
    /// <summary>
    /// Server tick. It handles death or release, takes control, reapplies rigidbody overrides,
    /// tracks water and target, updates phase, then hands off to the dragon or fish logic.
    /// </summary>
    private void FixedUpdate()
    {
        if (!ready || !Creature.IsServerInitialized) return;
        // A creature that is no longer free stops being simulated, except a dying dragon, which
        // keeps running its fall.
        if (!Free(Creature))
        {
            // Any death, whatever the damage source, routes through Death() once.
            if (Creature._hp.Value <= 0 && observedAlive) Death();
            if (Dragon && State == TempestBrain.Dying) { DragonDeathTick(); return; }
            Release(); return;
        }
        observedAlive = true;
        // Skips the tick whenever FrostboundSimulation.Ensure reports false.
        if (!FrostboundSimulation.Ensure(Creature)) return;
        if (!controlled)
        {
            // First controlled tick: reset the stall tracker and move to the nearest usable water
            // point before doing anything else.
            controlled = true; progressAt = Time.time; lastProgress = rig.position; reposition = WaterPoint(rig.position);
            Enter(TempestBrain.Reposition, .8f);
        }
        // The overrides are reapplied every tick, so anything else that changes these rigidbody
        // settings is overwritten on the next step.
        FaunaBossPhysics.Stabilize(rig, bodies);
        rig.constraints = RigidbodyConstraints.FreezeRotation;
        rig.linearDamping = rig.angularDamping = 0; rig.angularVelocity = Vector3.zero;
        rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // A boss whose 1800 s timer has run out is destroyed.
        if (Boss && Remaining <= 0) { Creature.DestroyItem(0, 255); return; }
        // lastWater only updates while the body is under the surface and its sphere clears level
        // geometry.
        if (rig.position.y < WaterManager.WaterHeight - .3f && !Physics.CheckSphere(rig.position, bodyRadius, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) lastWater = rig.position;
        Acquire();
        // Dragon phase follows hp fraction: above 0.7 is 1, above 0.35 is 2, else 3. Example: 5000
        // of 10000 hp gives 0.5, so phase 2. Other bosses enter phase 2 below half hp.
        Phase = Dragon ? ((float)Creature._hp.Value / d.Hp > .7f ? (byte)1 : (float)Creature._hp.Value / d.Hp > .35f ? (byte)2 : (byte)3) : Boss && Creature._hp.Value < d.Hp * .5f ? (byte)2 : (byte)1;
        if (Dragon) { DragonTick(); return; }
        FishTick();
    }
    private void EnterPatrol()
    {
        if (State != TempestBrain.Patrol) Enter(TempestBrain.Patrol, 1f);
        // Circles 7 m around home at 0.26 rad/s and 35% speed. Adding ObjectId to the angle
        // spreads creatures around the circle.
        var t = Time.time * .26f + Creature.ObjectId; Swim(WaterPoint(home + new Vector3(Mathf.Sin(t) * 7, 0, Mathf.Cos(t) * 7)), d.Speed * .35f);
    }
    /// <summary>
    /// Restores the saved rigidbody settings once, and only if they were overridden.
    /// </summary>
    private void Release()
    {
        if (!controlled || !rig) return;
        controlled = false; rig.useGravity = oldGravity; rig.linearDamping = oldDamping; rig.angularDamping = oldAngularDamping;
        rig.constraints = oldConstraints; rig.collisionDetectionMode = oldDetection;
    }
    /// <summary>
    /// Disables gravity and moves velocity toward the wanted value by at most acceleration * dt.
    /// Example: acceleration 22 at dt 0.02 changes velocity by at most 0.44 m/s per step.
    /// </summary>
    internal void Steer(Vector3 velocity, float acceleration)
    {
        rig.useGravity = false; rig.linearVelocity = Vector3.MoveTowards(rig.linearVelocity, velocity, acceleration * Time.fixedDeltaTime);
    }
    internal void Face(Vector3 direction, float degrees)
    {
        // Near-zero directions are ignored so LookRotation never gets a degenerate vector.
        if (direction.sqrMagnitude > .02f) rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Quaternion.LookRotation(direction.normalized, Vector3.up), degrees * Time.fixedDeltaTime));
    }
    private bool Clear(Vector3 from, Vector3 to) => !Physics.Linecast(from, to, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
    /// <summary>
    /// Pins the point to a per-kind depth below the surface (10 for 163, 6 for 162, otherwise 1.2).
    /// If that overlaps level geometry it tries 4 rings of 12 points at 5, 10, 15 and 20 m, each
    /// ring rotated by ObjectId % 30 degrees. It falls back to lastWater.
    /// </summary>
    internal Vector3 WaterPoint(Vector3 wanted)
    {
        wanted.y = WaterManager.WaterHeight - (d.ItemId == 163 ? 10 : d.ItemId == 162 ? 6 : 1.2f);
        if (!Physics.CheckSphere(wanted, bodyRadius + .4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) return wanted;
        for (var r = 1; r <= 4; r++) for (var i = 0; i < 12; i++)
            {
                var p = wanted + Quaternion.Euler(0, i * 30 + Creature.ObjectId % 30, 0) * Vector3.forward * r * 5;
                if (!Physics.CheckSphere(p, bodyRadius + .5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) return p;
            }
        return lastWater;
    }
    internal void Swim(Vector3 at, float speed)
    {
        // Phase-2 fish bosses swim 18% faster.
        if (Boss && !Dragon && Phase == 2) speed *= 1.18f; var delta = at - rig.position; var m = delta.magnitude; var w = m > .1f ? delta / m : Vector3.zero;
        // Looks ahead half a second of travel, at least 2 m.
        var reach = Mathf.Max(2, speed * .5f);
        if (Physics.SphereCast(rig.position, bodyRadius, w, out var hit, reach, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
        {
            // When blocked, the heading slides along the wall plus 0.4 of the wall normal, at 70%
            // speed. A nearly head-on wall picks a side by ObjectId parity.
            var p = Vector3.ProjectOnPlane(w, hit.normal); if (p.sqrMagnitude < .15f) p = Vector3.Cross(hit.normal, Vector3.up) * (Creature.ObjectId % 2 == 0 ? 1 : -1);
            w = (p.normalized + hit.normal * .4f).normalized; speed *= .7f;
            // If the deflected path is also blocked, the fish goes straight up when deeper than 2
            // m below the surface, otherwise straight down.
            if (Physics.SphereCast(rig.position, bodyRadius, w, out hit, reach * .5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            { w = Vector3.up * (rig.position.y < WaterManager.WaterHeight - 2 ? 1 : -1); }
        }
        // Kind 160 turns at most 1.2 rad/s while moving faster than 4 m/s, so it sweeps wide arcs.
        if (!Dragon && d.ItemId == 160) { if (rig.linearVelocity.magnitude > 4 && w.sqrMagnitude > .1f) w = Vector3.RotateTowards(rig.linearVelocity.normalized, w, 1.2f * Time.fixedDeltaTime, 0); }
        // Speed is capped at twice the remaining distance so the fish eases in rather than
        // overshooting.
        Steer(w * Mathf.Min(speed, m * 2), speed * 3); Face(w, Dragon ? 75 : 150);
    }
    /// <summary>
    /// Moving 1.3 m from the checkpoint counts as progress. 2.3 s without progress triggers a
    /// reposition.
    /// </summary>
    internal void AvoidStall()
    {
        if (Vector3.Distance(rig.position, lastProgress) > 1.3f) { lastProgress = rig.position; progressAt = Time.time; }
        if (Time.time - progressAt > 2.3f) { progressAt = Time.time; BeginReposition(); }
    }
    /// <summary>
    /// Fish restart their setup. The other branch picks a point around the target (or home),
    /// rotated by an angle whose sign alternates with cycle.
    /// </summary>
    private void BeginReposition()
    {
        if (!Dragon) { BeginFishSetup(); return; }
        cycle++; var center = target ? target.Transform.position : home; var offset = Horizontal(rig.position - center);
        var angle = (cycle % 2 == 0 ? 1 : -1) * (d.ItemId == 159 ? 95f : 65f);
        reposition = WaterPoint(center + Quaternion.Euler(0, angle, 0) * offset * (d.ItemId == 163 ? 29f : d.ItemId == 162 ? 25f : Boss ? 27 : 14));
        Enter(TempestBrain.Reposition, Boss ? 3.5f : 2.2f); nextAttack = Time.time + .65f;
    }
    /// <summary>
    /// Distance from p to segment ab. Example: p (0,1,5), a at the origin, b (0,0,10) gives u 0.5
    /// and distance 1. A zero-length segment measures to a.
    /// </summary>
    internal static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) { var ab = b - a; var u = ab.sqrMagnitude < .001f ? 0 : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude); return Vector3.Distance(p, a + ab * u); }
    /// <summary>
    /// Scales incoming damage for bosses by hit location in local space and by state; non-bosses
    /// pass through unchanged.
    /// </summary>
    internal int Incoming(int damage, Vector3 at)
    {
        if (d == null || !Boss) return damage; var m = 1d; var local = transform.InverseTransformPoint(at);
        if (Dragon) m = State == TempestBrain.Recovery ? 1.35 : 1;
        else if (d.ItemId == 160) m = local.y < .3f && State == TempestBrain.Recovery ? 1.5 : local.y > .3f ? .7 : 1;
        else if (d.ItemId == 161) m = State == TempestBrain.Recovery ? lodged ? 1.4 : 1.15 : local.z < d.Size * .25f ? .75 : 1;
        else if (d.ItemId == 163) m = local.z > d.Size * .2f ? State == TempestBrain.Recovery ? 1.45 : 1 : .7;
        else if (State == TempestBrain.Recovery) m = 1.25;
        // The scaled result is kept between 1 and int.MaxValue, so even a zero hit does 1.
        return (int)Math.Max(1, Math.Min(int.MaxValue, damage * m));
    }
    private void LateUpdate()
    {
        if (!ready) return;
        // The server sends unreliable pose refreshes at 10 Hz while the creature is free or the
        // dragon's death is still playing. Every instance renders each frame.
        if ((Free(Creature) || DeathPresentationPending) && Creature.IsServerInitialized && Time.time >= send) { send = Time.time + .1f; Publish(Channel.Unreliable); }
        Present();
    }
    private void OnDisable() { Release(); HidePresentation(); }
    private void OnDestroy()
    {
        Release(); Live.Remove(this); DisposePresentation();
    }
    /// <summary>
    /// Unsubscribes the pose handler and clears all static state, so Register must run again before
    /// the next session.
    /// </summary>
    internal static void Shutdown()
    {
        if (net) net.ClientManager.UnregisterBroadcast<TempestPose>(Receive);
        net = null; Live.Clear(); pressure.Clear();
    }

    /// <summary>
    /// Finds the dragon's named joints and records their rest poses for AnimateDragon. First
    /// requires every joint, and an AttackTip under each claw, to exist.
    /// </summary>
    private void CacheDragonRig()
    {
        var joints = visual.GetComponentsInChildren<Transform>(true);
        Func<string, Transform> joint = name => joints.First(t => t.name == name);
        dragonBody = joint("Body"); dragonBodyRest = dragonBody.localPosition; dragonBodyRotation = dragonBody.localRotation;
        mouthSocket = joint("MouthSocket");
        neckRig = Enumerable.Range(0, 5).Select(i => joint("Neck" + i)).ToArray();
        tailRig = Enumerable.Range(0, 8).Select(i => joint("Tail" + i)).ToArray();
        wingRig = new[] { joint("LeftWing"), joint("RightWing") };
        wingElbows = new[] { joint("LeftWingElbow"), joint("RightWingElbow") };
        wingTips = new[] { joint("LeftWingTip"), joint("RightWingTip") };
        claws = new[] { joint("LeftClaw"), joint("RightClaw") };
        clawSockets = claws.Select(c => c.GetComponentsInChildren<Transform>().First(t => t.name == "AttackTip")).ToArray();
        hindRig = new[] { joint("LeftHindLeg"), joint("RightHindLeg") };
        neckRest = neckRig.Select(t => t.localRotation).ToArray(); tailRest = tailRig.Select(t => t.localRotation).ToArray();
        wingRest = wingRig.Select(t => t.localRotation).ToArray(); elbowRest = wingElbows.Select(t => t.localRotation).ToArray();
        tipRest = wingTips.Select(t => t.localRotation).ToArray(); hindRest = hindRig.Select(t => t.localRotation).ToArray();
        // clawPrevious is seeded here because the strike logic reads claw tips from the first
        // strike on.
        clawRests = claws.Select(t => t.localRotation).ToArray(); clawPrevious = claws.Select((c, i) => ClawTip(i)).ToArray();
        bodyRadius = 3.1f;
    }
    // Shared easing: SmoothStep over a clamped input.
    private static float Stroke(float x) => Mathf.SmoothStep(0, 1, Mathf.Clamp01(x));
    /// <summary>
    /// Rebuilds the dragon pose from rest rotations each call. t is state progress, and the flags
    /// select telegraph, strike or recovery poses for the current Attack.
    /// </summary>
    private void AnimateDragon(bool free, float t, bool tell, bool strike, bool recovery)
    {
        if (!dragonBody) return;
        var now = Time.time;
        var dead = State == TempestBrain.Dying;
        // Counts as aerial in any flight state, or when more than 17 m above the arena.
        var aerial = State == TempestBrain.Takeoff || State == TempestBrain.Flight || State == TempestBrain.Landing || rig.position.y > Arena.y + 17;
        var beat = State == TempestBrain.Takeoff ? Mathf.Sin(Elapsed * 6) : Mathf.Sin(now * 3.8f);
        var wing = State == TempestBrain.Takeoff ? 36f : State == TempestBrain.Landing ? 23f : 18f;
        // Banks in proportion (0.18) to the yaw angle toward the arena center, capped at 22
        // degrees.
        var flightBank = aerial ? Mathf.Clamp(Vector3.SignedAngle(Horizontal(transform.forward), Horizontal(Arena - rig.position), Vector3.up) * .18f, -22, 22) : 0;
        // Attack 4's bite is one sine hump over t 0.1..0.85. It lowers the body and pitches neck
        // and head.
        var bite = strike && Attack == 4 ? Mathf.Sin(Mathf.Clamp01((t - .1f) / .75f) * Mathf.PI) : 0f;
        var breath = (tell || strike) && Attack == 1 ? 1f : 0f;
        dragonBody.localPosition = dragonBodyRest + Vector3.up * (free ? Mathf.Sin(now * 1.7f) * .12f - bite * .8f : 0);
        dragonBody.localRotation = dragonBodyRotation * Quaternion.Euler(aerial ? Mathf.Sin(now * 1.4f) * 2 : 0, 0, dead ? Mathf.Lerp(0, -18, Stroke(t)) : flightBank);
        for (var i = 0; i < neckRig.Length; i++)
        {
            var aimYaw = free ? Mathf.Sin(now * 1.4f + i * .45f) * 1.5f : 0f;
            if (tell)
            {
                var local = transform.InverseTransformPoint(aim);
                // While telegraphing, each of the five neck joints takes a fifth of the yaw toward
                // aim. The total turn is limited to 25 degrees.
                aimYaw += Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -25, 25) / 5;
            }
            var pitch = bite * 7 + breath * 4 + (tell && Attack == 4 ? -4 * t : 0) + (dead ? 7 * Stroke(t) : 0);
            neckRig[i].localRotation = neckRest[i] * Quaternion.Euler(pitch, aimYaw, 0);
        }
        if (headBone) { headBone.localPosition = headPosition; headBone.localRotation = headRest * Quaternion.Euler(bite * 12 + (tell && Attack == 1 ? -10 * t : 0), 0, 0); }
        if (jawBone) jawBone.localRotation = jawRest * Quaternion.Euler(dead ? 26 : tell ? Mathf.Lerp(6, Attack == 4 ? 46 : 30, t) : strike && Attack == 4 ? Mathf.Lerp(48, 0, Stroke((t - .28f) / .32f)) : strike && Attack == 1 ? 35 : recovery && Attack == 4 ? 28 : 5 + Mathf.Sin(now * 1.7f), 0, 0);
        for (var s = 0; s < 2; s++)
        {
            var side = s == 0 ? -1 : 1;
            var lift = 0f;
            if (tell && (Attack == 3 || Attack == 5 || Attack == 8)) lift = -65 * Stroke(t);
            if (strike && (Attack == 3 || Attack == 5 || Attack == 8))
            {
                // Attack 5 swings the claws one after the other, the second starting 1.3 s later.
                // Attack 8 starts at t 0.25 and moves 1.5 times faster.
                var local = Attack == 5 ? Elapsed - s * 1.3f : Attack == 8 ? (t - .25f) * 1.5f : Elapsed;
                lift = local < 0 ? -50 : Mathf.Lerp(-65, 48, Stroke((local - .15f) / .7f));
                if (Attack == 3 && s == 1) lift = 12;
            }
            if (recovery) lift = Mathf.Lerp(35, 0, Stroke(t));
            var strikeProgress = Attack == 5 ? Mathf.Clamp01((Elapsed - s * 1.3f) / 1.3f) : t;
            claws[s].localRotation = clawRests[s] * Quaternion.Euler(lift + (aerial ? 25 : 0), 0, -side * (strike && (Attack == 3 || Attack == 5) ? Mathf.Sin(strikeProgress * Mathf.PI) * 35 : 0));
            hindRig[s].localRotation = hindRest[s] * Quaternion.Euler(aerial ? 40 : free ? Mathf.Sin(now * 2 + s) * 3 : 0, 0, side * (aerial ? 12 : 0));
            var wingGather = aerial ? 0f : 36f;
            var wingBeat = aerial ? beat * wing : -12f;
            // Because | binds tighter than &&, this reads as (tell or strike) and Attack 6: the
            // wings rise for the wing blast, then sweep down.
            if (tell | strike && Attack == 6) { wingGather = 0; wingBeat = tell ? Mathf.Lerp(-12, 46, Stroke(t)) : Mathf.Lerp(46, -38, Stroke(t * 1.8f)); }
            if (dead) { wingGather = Mathf.Lerp(0, 50, Stroke(t)); wingBeat = -25 * t; }
            wingRig[s].localRotation = wingRest[s] * Quaternion.Euler(0, side * wingGather, side * wingBeat);
            wingElbows[s].localRotation = elbowRest[s] * Quaternion.Euler(0, side * (aerial ? Mathf.Sin(now * 3.8f - .6f) * 8 : 38), side * (aerial ? Mathf.Sin(now * 3.8f - .45f) * 12 : 8));
            wingTips[s].localRotation = tipRest[s] * Quaternion.Euler(0, side * (aerial ? Mathf.Sin(now * 3.8f - 1) * 9 : 32), side * (aerial ? Mathf.Sin(now * 3.8f - .8f) * 16 : 5));
        }
        for (var i = 0; i < tailRig.Length; i++)
        {
            var yaw = free ? Mathf.Sin(now * 1.8f - i * .45f) * 3.4f : 0f;
            if (tell && Attack == 7) yaw -= Stroke(t) * 10;
            if (strike && Attack == 7) yaw += Mathf.Lerp(-10, 13, Stroke((t - .1f) / .7f));
            tailRig[i].localRotation = tailRest[i] * Quaternion.Euler((tell || strike) && Attack == 7 ? -6 : aerial ? 2 : -1.4f, yaw, 0);
        }
    }
    /// <summary>
    /// The arena position is looked up once and cached; Vector3.zero means not yet fetched.
    /// </summary>
    private Vector3 Arena => arena == Vector3.zero ? arena = TempestPack.Instance.Position("DragonsCrown") : arena;
    /// <summary>
    /// True for the first six seconds of Dying. During that time the server keeps publishing, and
    /// OwnsDeath reports the death as still playing.
    /// </summary>
    internal bool DeathPresentationPending => State == TempestBrain.Dying && Elapsed < 6;
    internal static bool OwnsDeath(Creature c)
    {
        var a = c && c.ID == TempestDefinitions.Dragon ? c.GetComponent<TempestActor>() : null;
        return a && a.DeathPresentationPending;
    }
    /// <summary>
    /// Dragon state machine run each server tick.
    /// </summary>
    private void DragonTick()
    {
        // A phase change forces a takeoff, unless an attack is currently being telegraphed or
        // struck.
        if (phaseSeen != Phase) { phaseSeen = Phase; if (State != TempestBrain.Strike && State != TempestBrain.Warning) BeginTakeoff(); }
        if (State == TempestBrain.Strike) { DragonStrike(); return; }
        if (!target)
        {
            // With no target the dragon orbits slowly.
            if (State != TempestBrain.Flight) Enter(TempestBrain.Flight, 4);
            Orbit(15); return;
        }
        if (State == TempestBrain.Warning)
        {
            // During the tell it glides if airborne (faster with a climb for attack 9), otherwise
            // hovers. Aim follows the target only for the first 35%, so the last part of the tell
            // shows a fixed lane.
            if (rig.position.y > Arena.y + 16) Glide(Attack == 9 ? 12 : 7, Attack == 9 ? 5 : 0); else Steer(Vector3.zero, 22);
            if (Fraction < .35f) { aim = target.Transform.position + Vector3.up + Vector3.ClampMagnitude(targetVelocity * .25f, 2.5f); end = aim + Horizontal(aim - origin) * 24; }
            Face(aim - Mouth, 55); if (Elapsed >= duration) CommitDragon(); return;
        }
        if (State == TempestBrain.Recovery)
        {
            if (rig.position.y > Arena.y + 16) Glide(12, -1.5f);
            else Steer(Vector3.zero, 25);
            if (Elapsed < duration) return;
            // After recovery it lands after a dive attack (0, 8, 9) or once airborne attacks reach
            // the phase limit (1, 2 or 3). Otherwise it chases on the ground while below the limit
            // of 3 ground attacks in phase 1 or 2 later, or takes off.
            if (Attack == 9 || Attack == 0 || Attack == 8 || aerialCasts >= (Phase == 3 ? 3 : Phase == 2 ? 2 : 1)) BeginLanding();
            else if (rig.position.y < Arena.y + 16 && groundCasts < (Phase == 1 ? 3 : 2)) Enter(TempestBrain.Chase, 3);
            else BeginTakeoff();
            return;
        }
        if (State == TempestBrain.Takeoff)
        {
            FlyTo(reposition, 22, 22);
            // Takeoff ends at 32 m above the arena or after 4.5 s. orbitAngle is set from the
            // current bearing so Orbit continues from where the dragon is.
            if (rig.position.y >= Arena.y + 32 || Elapsed > 4.5f) { orbitAngle = Mathf.Atan2(rig.position.z - Arena.z, rig.position.x - Arena.x); Enter(TempestBrain.Flight, Phase == 1 ? 2.5f : 1.8f); }
            return;
        }
        if (State == TempestBrain.Flight)
        {
            Orbit(Phase == 1 ? 20 : Phase == 2 ? 24 : 28);
            // 255 means no aerial attack is allowed yet, so it orbits for another second and asks
            // again.
            if (Elapsed >= duration) { var a = ChooseDragon(true); if (a == 255) Enter(TempestBrain.Flight, 1); else PrepareDragon(a); }
            return;
        }
        if (State == TempestBrain.Landing)
        {
            FlyTo(reposition, 12, 22);
            // Arriving within 3.5 m resets both cast counters and starts a chase. Failing to
            // arrive within 7 s leads to another takeoff.
            if (Vector3.Distance(rig.position, reposition) < 3.5f) { aerialCasts = groundCasts = 0; Enter(TempestBrain.Chase, 3); }
            else if (Elapsed > 7) BeginTakeoff();
            return;
        }
        if (State == TempestBrain.Reposition && groundPlan >= 0)
        {
            FlyTo(reposition, 8, 18); Face(Horizontal(aim - rig.position), 65);
            if (Vector3.Distance(rig.position, reposition) < 1.2f || Elapsed >= 2)
            { var a = (byte)groundPlan; groundPlan = -1; PrepareDragon(a); }
            return;
        }
        if (State == TempestBrain.Chase)
        {
            var delta = target.Transform.position - rig.position; var range = Flat(delta);
            // Keeps 9 m short of the target at arena height + 6.2, clamped inside the arena
            // radius.
            var dragonWanted = ClampArena(target.Transform.position - Horizontal(delta) * 9); dragonWanted.y = Arena.y + 6.2f;
            FlyTo(dragonWanted, 6, 12); Face(Horizontal(delta), 65);
            if (range < 12 || Elapsed >= 2.4f)
            {
                var a = ChooseDragon(false);
                if (a == 255) BeginTakeoff();
                else if (a == 3 || a == 4 || a == 5)
                { groundPlan = a; aim = target.Transform.position; reposition = ClampArena(aim - Horizontal(delta) * (a == 4 ? 15.5f : 7.5f)); reposition.y = Arena.y + 6.2f; Enter(TempestBrain.Reposition, 2); return; }
                else PrepareDragon(a);
            }
            return;
        }
        BeginLanding();
    }
    /// <summary>
    /// Limits a point to 36 m horizontally from the arena center and sets it to arena height.
    /// </summary>
    private Vector3 ClampArena(Vector3 p) { var horizontal = p - Arena; horizontal.y = 0; horizontal = Vector3.ClampMagnitude(horizontal, 36); return Arena + horizontal; }
    private void BeginTakeoff()
    {
        var away = Horizontal(rig.position - Arena);
        // The takeoff goal lies 42 m from the arena center, 50 degrees around from the dragon's
        // bearing, at 38 m height (46 m in phase 3).
        reposition = Arena + Quaternion.Euler(0, 50, 0) * away * 42 + Vector3.up * (Phase == 3 ? 46 : 38);
        groundCasts = 0; Enter(TempestBrain.Takeoff, 4.5f);
    }
    private void BeginLanding()
    {
        var aim = target ? target.Transform.position : Arena; var inward = Horizontal(aim - rig.position);
        // Lands 18 m short of the target on the line toward it, at arena height + 6.2.
        reposition = ClampArena(aim - inward * 18); reposition.y = Arena.y + 6.2f;
        Enter(TempestBrain.Landing, 7f);
    }
    private void Glide(float speed, float rise)
    {
        // Keeps the current horizontal heading, or the facing when nearly stopped.
        var heading = Horizontal(rig.linearVelocity.sqrMagnitude > 1 ? rig.linearVelocity : transform.forward);
        Steer(heading * speed + Vector3.up * rise, 16); Face(rig.linearVelocity, 45);
    }
    private void FlyTo(Vector3 at, float speed, float acceleration)
    {
        var delta = at - rig.position;
        // Speed is capped at 1.5 times the remaining distance. Example: 4 m away at speed 22 asks
        // for 6 m/s.
        var wanted = delta.normalized * Mathf.Min(speed, delta.magnitude * 1.5f);
        if (wanted.sqrMagnitude > .1f && Physics.SphereCast(rig.position, bodyRadius, wanted.normalized, out var hit, Mathf.Max(4, rig.linearVelocity.magnitude * .5f), GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
        { wanted = Vector3.ProjectOnPlane(wanted, hit.normal) + hit.normal * 3; if (hit.normal.y < .6f) wanted += Vector3.up * speed * .5f; }
        var current = rig.linearVelocity;
        // Above 4 m/s the heading turns at most 65 degrees per second, which gives wide turns.
        if (current.magnitude > 4 && wanted.magnitude > 4) wanted = Vector3.RotateTowards(current, wanted, 65 * Mathf.Deg2Rad * Time.fixedDeltaTime, acceleration * Time.fixedDeltaTime);
        Steer(wanted, acceleration); Face(rig.linearVelocity, 65);
    }
    private void Orbit(float speed)
    {
        // Ellipse of 43 by 39 m around the arena at 35 + 3 * Phase m height, bobbing ±4 m. The
        // angle advances by speed / 43 rad per second.
        orbitAngle += Time.fixedDeltaTime * speed / 43; var p = Arena + new Vector3(Mathf.Cos(orbitAngle) * 43, 35 + Phase * 3 + Mathf.Sin(orbitAngle * 2) * 4, Mathf.Sin(orbitAngle) * 39);
        FlyTo(p, speed, 24);
    }
    /// <summary>
    /// Returns the highest-scoring allowed attack or 255. Filters cover cooldown, the last attack,
    /// the air/ground split, phase gates and range or facing limits. Score grows 0.5 per second
    /// since last use up to 18, minus 9 for the second-last attack, plus per-attack bonuses.
    /// </summary>
    private byte ChooseDragon(bool aerial)
    {
        var distance = Vector3.Distance(Mouth, target.Transform.position + Vector3.up);
        var facing = Vector3.Dot(Horizontal(target.Transform.position - rig.position), Horizontal(transform.forward));
        var best = -1; var bestScore = float.MinValue;
        for (var i = 0; i < 10; i++)
        {
            if (Time.time < cooldowns[i] || i == dragonRecent[0]) continue;
            if (aerial && i is >= 3 and <= 7) continue;
            if (!aerial && i is 0 or 8 or 9) continue;
            if (Phase == 1 && i is 2 or 5 or 8 or 9) continue;
            if (Phase < 3 && i == 9) continue;
            var range = Flat(target.Transform.position - rig.position);
            if (i == 4 && (distance > 16 || facing < .4f)) continue;
            if (i == 3 && range > 13) continue;
            if (i == 5 && range > 14) continue;
            if (i == 6 && range > 30) continue;
            if (i == 7 && (range > 25 || facing > .2f)) continue;
            // Example: an attack unused for 20 s scores 10 before bonuses; after 36 s it reaches
            // the cap of 18.
            var score = Mathf.Min(18, (Time.time - dragonUsed[i]) * .5f);
            if (i == dragonRecent[1]) score -= 9;
            if (i == 1) score += distance > 24 ? 8 : 1;
            if (i == 2) score += targetVelocity.magnitude < 2 ? 8 : 3;
            if (i == 4) score += 9;
            if (i == 6) score += distance < 12 ? 10 : 1;
            if (i == 7) score += 10;
            if (i == 9) score += 13;
            if (i == 8) score += Phase > 1 ? 6 : 0;
            if (score > bestScore) { best = i; bestScore = score; }
        }
        return best >= 0 ? (byte)best : byte.MaxValue;
    }
    private void PrepareDragon(byte attack)
    {
        Attack = attack; lastAttack = attack; cycle++;
        // Shifts the history so dragonRecent[0] is now this attack and is skipped by the next
        // choice.
        dragonRecent[2] = dragonRecent[1]; dragonRecent[1] = dragonRecent[0]; dragonRecent[0] = attack;
        dragonUsed[attack] = Time.time;
        // Aim leads the target by a quarter second of velocity, capped at 2.5 m, and sits 1 m
        // above the feet.
        origin = rig.position; aim = target.Transform.position + Vector3.up + Vector3.ClampMagnitude(targetVelocity * .25f, 2.5f);
        attackFacing = Horizontal(aim - origin);
        end = aim + attackFacing * 24;
        // Telegraph length per attack: 3 s for 9, 2 s for dives, 2.2 for breath, 2.3 for
        // lightning, 1.45 for bite, 1.5 otherwise.
        Enter(TempestBrain.Warning, attack == 9 ? 3 : attack is 0 or 8 ? 2f : attack == 1 ? 2.2f : attack == 2 ? 2.3f : attack == 4 ? 1.45f : 1.5f);
    }
    /// <summary>
    /// Locks the attack at the end of the tell: final origin and direction, cooldown, strike
    /// length, and dive velocity for diving attacks.
    /// </summary>
    private void CommitDragon()
    {
        origin = rig.position;
        committedForward = (aim - Mouth).normalized;
        attackFacing = Horizontal(aim - origin);
        // Breath runs 68 m along the locked mouth-to-aim direction.
        if (Attack == 1) end = origin + committedForward * 68;
        cooldowns[Attack] = Time.time + (Attack == 9 ? 38 : Attack is 0 or 8 ? 11 : Attack == 1 ? 10 : Attack == 2 ? 12 : Attack == 5 ? 9 : Attack is 6 or 7 ? 8 : 5);
        var t = Attack == 9 ? 6 : Attack is 0 or 8 ? 1.9f : Attack == 1 ? 2.7f : Attack == 2 ? 3.2f : Attack == 5 ? 2.6f : Attack == 6 ? 1.5f : Attack == 7 ? 1.8f : Attack == 3 ? 1.3f : 1.25f;
        // Dive velocity aims 5 m above the target, to arrive in 1.15 s, capped at 55 m/s. Example:
        // a point 46 m away needs 40 m/s.
        if (Attack is 0 or 8 or 9) { flightVelocity = Vector3.ClampMagnitude((aim + Vector3.up * 5 - origin) / 1.15f, 55); end = aim + attackFacing * 24; }
        Enter(TempestBrain.Strike, t);
        // Attacks 0, 1, 2, 8 and 9 count as aerial casts; the others count as ground casts.
        if (Attack is 0 or 1 or 2 or 8 or 9) aerialCasts++; else groundCasts++;
    }
    private Vector3 BreathDirection(float t)
    {
        var forward = State == TempestBrain.Warning ? (aim - Mouth).normalized : (end - origin).normalized;
        // Breath sweeps from -18 to +18 degrees of yaw across the strike.
        return Quaternion.AngleAxis(Mathf.Lerp(-18, 18, Mathf.Clamp01(t)), Vector3.up) * (forward.sqrMagnitude > .1f ? forward : transform.forward);
    }
    private Vector3 LightningPoint(int index)
    {
        var across = Vector3.Cross(Horizontal(aim - origin), Vector3.up);
        // Three strike points 10 m apart, laid across the attack line and centered on aim.
        return aim + across * (index - 1) * 10;
    }
    /// <summary>
    /// Attack 9 counts as a dive only between 2.8 and 4.8 s into the strike.
    /// </summary>
    private bool IsDive => Attack is 0 or 8 || (Attack == 9 && Elapsed >= 2.8f && Elapsed < 4.8f);
    private void DragonStrike()
    {
        var t = Fraction; var local = Elapsed;
        if (IsDive)
        {
            // Attack 9's dive uses its own 2 s window for progress.
            var diveT = Attack == 9 ? (local - 2.8f) / 2f : t;
            var descent = flightVelocity;
            // Attack 9 aims its dive from the current position during the first 1.5 fixed steps
            // after 2.8 s, capped at 58 m/s.
            if (Attack == 9 && local < 2.8f + Time.fixedDeltaTime * 1.5f) flightVelocity = descent = Vector3.ClampMagnitude((aim + Vector3.up * 5 - rig.position) / 1.1f, 58);
            // After 65% of the dive, the dragon pulls up, climbing at 4 to 22 m/s as diveT goes
            // from 0.65 to 1.
            if (diveT > .65f) descent = Horizontal(flightVelocity) * 30 + Vector3.up * Mathf.Lerp(4f, 22f, (diveT - .65f) / .35f);
            // Contact with terrain ends the dive at once and moves to Recovery.
            if (Physics.SphereCast(rig.position, bodyRadius, descent.normalized, out var ground, Mathf.Max(1, descent.magnitude * .08f), GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            { Steer(Vector3.zero, 160); Enter(TempestBrain.Recovery, Attack == 9 ? 6 : 4); return; }
            Steer(descent, 90); Face(rig.linearVelocity, 120);
        }
        else if (Attack == 9) Glide(10, local < 2.8f ? 1 : 5);
        else if (rig.position.y > Arena.y + 16) { Glide(7, 0); if (Attack == 1) Face(BreathDirection(t), 38); }
        else { Steer(Vector3.zero, 35); if (Attack != 7) Face(attackFacing, 45); }
        // Poses the rig and syncs transforms before the contact tests so hit colliders match this
        // tick's animation.
        Animate(true, t, false, true, false); Physics.SyncTransforms();
        foreach (var p in PlayerManager.AlivePlayers)
        {
            if (!TempestServices.Valid(p)) continue;
            var player = p.Transform.position + Vector3.up;
            if (IsDive && DragonTouch(player, Attack == 8 ? 3 : 0)) Hit(p, Attack == 9 ? 1600 : 1400, Mouth, 7);
            if (Attack == 1 && t > .1f && t < .94f)
            {
                var dir = BreathDirection(t); var offset = player - Mouth; var along = Vector3.Dot(offset, dir);
                // Breath is a cone along the sweep: 0 to 68 m long, with radius 0.7 + 0.055 per
                // metre. Example: 2.9 m wide at 40 m.
                if (along > 0 && along < 68 && Vector3.Cross(offset, dir).magnitude < .7f + along * .055f) Hit(p, 1100, Mouth, 0);
            }
            if (Attack == 2 || Attack == 9)
                for (var i = 0; i < 3; i++)
                {
                    // Each bolt strikes for 0.2 s at its own delay. Each bolt index is a separate
                    // pulse, so one player can be hit by each bolt.
                    var delay = Attack == 9 ? .45f + i * .8f : .55f + i * .85f;
                    if (local < delay || local > delay + .2f) continue;
                    var point = LightningPoint(i);
                    if (Flat(player - point) < 2.8f && Mathf.Abs(player.y - point.y) < 6) Hit(p, Attack == 9 ? 1400 : 1200, point + Vector3.up * 25, i);
                }
            if (Attack is 3 or 5)
            {
                if (t > .15f)
                {
                    // Attack 5 switches to the second claw after 1.3 s; each claw is live from 0.3
                    // to 0.95 s into its swipe.
                    var idx = Attack == 5 && local > 1.3f ? 1 : 0;
                    var part = Attack == 5 ? local - idx * 1.3f : local;
                    if (part > .3f && part < .95f && DragonTouch(player, 3, idx)) Hit(p, 650, Mouth, idx);
                }
            }
            if (Attack == 4 && t > .28f && t < .72f && DragonTouch(player, 4)) Hit(p, 1400, Mouth, 0);
            if (Attack == 7 && t > .22f && t < .86f && DragonTouch(player, 7)) Hit(p, 900, rig.position, 0);
            if (Attack == 6 && t > .25f)
            {
                var direction = Horizontal(aim - origin); var offset = player - rig.position;
                var along = Vector3.Dot(offset, direction); var forward = (t - .25f) * 40f;
                // The shockwave front moves out at 40 m/s from t 0.25. It hits within ±2 m of the
                // front and 9 m either side of the line.
                if (along > 0 && Mathf.Abs(along - forward) < 2 && Vector3.Cross(offset, direction).magnitude < 9) Hit(p, 500, rig.position + Vector3.up, 0);
            }
        }
        previous = Mouth; for (var i = 0; i < claws.Length; i++) if (claws[i]) clawPrevious[i] = ClawTip(i);
        // Recovery length depends on the attack, from 1.8 s up to 6 s after attack 9.
        if (Elapsed >= duration) Enter(TempestBrain.Recovery, Attack == 9 ? 6 : Attack is 0 or 8 ? 4 : Attack == 1 ? 3.1f : Attack == 2 ? 2.5f : Attack == 4 ? 2.6f : Attack == 5 ? 2.8f : 1.8f);
    }
    /// <summary>
    /// Looks for "Tempest hit" colliders on the filtered body part near the point. It samples three
    /// heights 0.55 m apart; while diving it also samples up to one fixed step ahead along
    /// velocity. A match within 0.5 m counts as contact.
    /// </summary>
    private bool DragonTouch(Vector3 at, int part, int side = -1)
    {
        // The collider list is built on first use and reused after that.
        dragonContact ??= visual.GetComponentsInChildren<Collider>(true).Where(c => c.name == "Tempest hit").ToArray();
        foreach (var c in dragonContact)
        {
            if (!c.enabled) continue;
            var t = c.transform.parent; var name = t.name;
            if (part == 0 && name != "Hull_Chest" && name != "Hull_Skull" && name != "Hull_Jaw") continue;
            if (part == 4 && name != "Hull_Skull" && name != "Hull_Jaw") continue;
            if (part == 7 && !name.StartsWith("Hull_Tail", StringComparison.Ordinal)) continue;
            if (part == 3)
            {
                // Claw parts are found by walking up to a LeftClaw or RightClaw ancestor.
                // Colliders under neither are skipped.
                var root = t; while (root && root != visual && root.name != "LeftClaw" && root.name != "RightClaw") root = root.parent;
                if (!root || root == visual) continue;
                if (side >= 0 && root.name != (side == 0 ? "LeftClaw" : "RightClaw")) continue;
            }
            var velocity = IsDive ? rig.linearVelocity * Time.fixedDeltaTime : Vector3.zero;
            for (var j = 0; j < 3; j++) for (var vertical = -1; vertical <= 1; vertical++)
                {
                    var sample = at + Vector3.up * vertical * .55f + velocity * (j * .5f);
                    if ((c.ClosestPoint(sample) - sample).sqrMagnitude < .25f) return true;
                }
        }
        return false;
    }
    private void BeginDragonDeath()
    {
        if (!ready) return;
        // Keeps the velocity at death so the fall starts from the dragon's current motion.
        deathVelocity = rig.linearVelocity;
        Enter(TempestBrain.Dying, 6);
    }
    private void DragonDeathTick()
    {
        if (!DeathPresentationPending) return;
        if (!FrostboundSimulation.Ensure(Creature)) return;
        rig.useGravity = true; rig.constraints = RigidbodyConstraints.FreezeRotation; rig.linearDamping = 0;
        // Over the first 0.6 s, velocity blends toward a slow forward drift of 6 m/s with a 4 m/s
        // sink.
        if (Elapsed < .6f) rig.linearVelocity = Vector3.Lerp(deathVelocity, Horizontal(deathVelocity) * 6 + Vector3.down * 4, Elapsed / .6f);
        // Within 6.5 m of ground, the body brakes at 35 m/s² and gravity is turned off so it
        // settles rather than bounces.
        if (Physics.Raycast(rig.position, Vector3.down, out _, 6.5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
        { rig.linearVelocity = Vector3.MoveTowards(rig.linearVelocity, Vector3.zero, 35 * Time.fixedDeltaTime); rig.useGravity = false; }
        // Rolls toward a slumped pose at 30 degrees per second.
        rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Quaternion.LookRotation(Horizontal(transform.forward)) * Quaternion.Euler(8, 0, -24), 30 * Time.fixedDeltaTime));
    }

    /// <summary>
    /// Attacks for which the fish is drawn with a lane: attack 0, kind 160's attack 2, and all of
    /// kind 163's.
    /// </summary>
    private bool FishMoving => Attack is 0 || (d.ItemId == 160 && Attack == 2) || d.ItemId == 163;
    internal bool InWater => rig.position.y < WaterManager.WaterHeight - .25f;
    internal float TargetRange => target ? Flat(target.Transform.position - rig.position) : 999;
    internal Vector3 TargetPoint => target.Transform.position + Vector3.up;
    /// <summary>
    /// Fish tick order: trail damage, returning to water, recovery, then target loss or stranding,
    /// then combat through the guardian brain if present or OrdinaryCombat.
    /// </summary>
    private void FishTick()
    {
        FishTrail();
        if (State == TempestBrain.ReturnWater) { ReturnFish(); return; }
        if (State == TempestBrain.Recovery)
        {
            RecoverFish();
            if (Elapsed < duration) return;
            // When recovery ends in water, the tick continues into the checks below in the same
            // step.
            if (!InWater) BeginReturn(); else Enter(TempestBrain.Chase, .1f);
        }
        if (!target && State != TempestBrain.Strike && State != TempestBrain.Warning)
        { if (!InWater) BeginReturn(); else EnterPatrol(); return; }
        // Out of water, outside an attack, the fish heads back to the water.
        if (State != TempestBrain.Strike && State != TempestBrain.Warning && !InWater) { BeginReturn(); return; }
        if (guardianBrain) guardianBrain.Tick(); else OrdinaryCombat();
    }
    private void OrdinaryCombat()
    {
        // A pending reposition takes over the tick until its timer runs out.
        if (ApproachBlocked()) return;
        if (State == TempestBrain.Warning)
        {
            // The aim can still shift during the first 38% of the tell, while the fish brakes and
            // turns hard toward it.
            TrackTell(.38f); Steer(Vector3.zero, 75); Face(aim - rig.position, 220);
            // Launch speed is 1.9 times base speed, or 2.25 for kind 152, plus 0.22 s of
            // follow-through.
            if (Elapsed >= duration) LaunchBreach(d.Speed * (d.ItemId == 152 ? 2.25f : 1.9f), .22f);
            return;
        }
        if (State == TempestBrain.Strike)
        {
            if (!AdvanceBreach()) return;
            DamageFish(0, d.Heavy, 0);
            if (Elapsed >= duration) Enter(TempestBrain.Recovery, d.ItemId == 152 ? .28f : d.ItemId == 153 ? .5f : d.ItemId == 154 ? .65f : d.ItemId == 159 ? .8f : d.Recovery);
            return;
        }
        var range = TargetRange;
        var side = Horizontal(TargetPoint - rig.position);
        // Circling radius and approach distance differ by kind. across is the sideways axis, and
        // its direction alternates with ObjectId parity.
        var radius = d.ItemId == 155 ? 10 : d.ItemId == 157 ? 8 : d.ItemId == 153 ? 5 : d.ItemId is 152 or 150 ? 4 : 1;
        var across = Vector3.Cross(side, Vector3.up) * (Creature.ObjectId % 2 == 0 ? 1 : -1);
        var advance = d.ItemId == 154 || d.ItemId == 157 ? 17f : d.ItemId == 158 || d.ItemId == 151 ? 4 : 7;
        // The fish holds station at a water point on the near side of the target, weaving sideways
        // on a sine of time.
        var wanted = WaterPoint(TargetPoint - side * advance + across * Mathf.Sin(Time.time * 1.5f + Creature.ObjectId) * radius);
        if (d.ItemId == 156) wanted.y = WaterManager.WaterHeight - 5;
        Swim(wanted, d.Speed * 1.35f);
        // Only one fish per target may commit an attack within a short interval.
        var engageRange = d.ItemId == 151 || d.ItemId == 158 ? 17f : d.ItemId == 156 ? 22 : 42f;
        if (range < engageRange && Time.time >= nextAttack && Mathf.Abs(TargetPoint.y - rig.position.y) < 24)
        {
            // Another fish has claimed this target within the last 0.18 s, so this one waits.
            if (pressure.TryGetValue(target.ObjectId, out var busyUntil) && Time.time < busyUntil) return;
            pressure[target.ObjectId] = Time.time + .18f;
            // Kind 159 alternates attacks 0 and 1. Tell lengths for some kinds are fixed, others
            // come from the definition.
            PrepareFish(d.ItemId == 159 && fishSequence % 2 == 1 ? 1 : 0, d.ItemId == 152 ? .45f : d.ItemId == 153 ? .65f : d.ItemId == 154 ? .8f : d.ItemId == 159 ? .85f : d.Warning);
        }
        else AvoidStall();
    }
    private void BeginFishSetup()
    {
        // Enter(Chase, 0.1) is immediate, and nextAttack allows a new attack 0.12 s later.
        cycle++; Enter(TempestBrain.Chase, .1f);
        nextAttack = Time.time + .12f;
    }
    /// <summary>
    /// Starts a fish telegraph. The aim leads the target by 0.32 s of velocity, capped at 3.5 m.
    /// The breach entry depth depends on kind. The lane extends 12 m past aim for bosses and 5 m
    /// otherwise. Phase 2 shortens the tell by 18%.
    /// </summary>
    internal void PrepareFish(int attack, float tell)
    {
        fishSequence++; Attack = (byte)attack; lastAttack = attack;
        origin = rig.position; aim = TargetPoint + Vector3.ClampMagnitude(targetVelocity * .32f, 3.5f);
        breachEntry = BreachWaterPoint(aim, d.ItemId == 163 ? 9 : d.ItemId == 162 ? 5 : 1.2f);
        committedForward = Horizontal(aim - origin); end = aim + committedForward * (Boss ? 12 : 5);
        lodged = false;
        fishLeap = false;
        Enter(TempestBrain.Warning, tell * (Phase == 2 ? .82f : 1));
    }
    /// <summary>
    /// Re-aims during the tell until the given fraction, after which the lane stays fixed.
    /// </summary>
    internal void TrackTell(float lockFraction)
    {
        if (target && Fraction < lockFraction)
        { aim = TargetPoint + Vector3.ClampMagnitude(targetVelocity * .32f, 3.5f); end = aim + Horizontal(aim - origin) * (Boss ? 12 : 5); }
    }
    /// <summary>
    /// Commits a fish leap. It strikes in place when already touching the target, backs off when no
    /// ballistic solution exists, and moves sideways when the arc hits terrain. Otherwise it
    /// launches with gravity.
    /// </summary>
    internal bool LaunchBreach(float speed, float followThrough)
    {
        origin = rig.position; committedForward = (aim - Mouth).normalized;
        // Flight time is distance over speed, clamped to 0.22..1.65 s.
        var travelTime = Mathf.Clamp(Vector3.Distance(Mouth, aim) / speed, .22f, 1.65f);
        if (aim.y > WaterManager.WaterHeight + 2)
            travelTime = Mathf.Max(travelTime, Mathf.Sqrt(2 * Mathf.Max(0, aim.y - origin.y) / Mathf.Abs(Physics.gravity.y)) + .22f);
        // Offset passed to the trajectory solver as the mouth-to-body distance; zero for kind
        // 160's attack 1.
        var snout = d.ItemId == 160 && Attack == 1 ? 0 : Vector3.Distance(rig.position, Mouth);
        if (target && PhysicalFishContact(TargetPoint, 0))
        {
            // Already in contact with the target: strike in place without leaping.
            fishLeap = false; Enter(TempestBrain.Strike, .55f); return true;
        }
        if (!TempestTrajectory.Solve(origin, aim, snout, travelTime, Physics.gravity, out flightVelocity))
        {
            // With no solution, the fish backs off 7 m and tries again after a short reposition.
            reposition = WaterPoint(origin - Horizontal(aim - origin) * 7);
            Enter(TempestBrain.Reposition, .55f); return false;
        }
        var point = origin;
        for (var i = 1; i <= 12; i++)
        {
            // Checks the predicted arc in 12 straight segments for terrain.
            var time = travelTime * i / 12; var next = origin + flightVelocity * time + Physics.gravity * (.5f * time * time);
            if (!Clear(point, next))
            {
                cycle++;
                // A blocked arc moves the fish 12 m to one side, the side alternating with cycle,
                // and delays the next attack by 0.7 s.
                reposition = WaterPoint(origin + Vector3.Cross(Horizontal(aim - origin), Vector3.up) * (cycle % 2 == 0 ? 12 : -12));
                Enter(TempestBrain.Reposition, .7f); nextAttack = Time.time + .7f; return false;
            }
            point = next;
        }
        fishLeap = true;
        Enter(TempestBrain.Strike, travelTime + followThrough);
        // The fish launches with gravity on and is turned so its mouth leads along the velocity.
        rig.useGravity = true; rig.linearVelocity = flightVelocity; rig.MoveRotation(FishFlightRotation(flightVelocity));
        return true;
    }
    /// <summary>
    /// Finds an underwater launch point below focus with a clear column up to above the target, at
    /// least 8 m above the surface. Failing that, it searches 5 rings (6 to 30 m) on the creature's
    /// side, alternating left and right in 30 degree steps.
    /// </summary>
    internal Vector3 BreachWaterPoint(Vector3 focus, float depth)
    {
        var at = WaterPoint(focus); at.y = WaterManager.WaterHeight - depth;
        var up = Mathf.Max(focus.y + bodyRadius + 5, WaterManager.WaterHeight + 8);
        if (Clear(at, new Vector3(at.x, up, at.z))) return at;
        var side = Horizontal(rig.position - focus);
        for (var r = 1; r <= 5; r++) for (var i = 0; i < 12; i++)
            {
                var rotated = (i % 2 == 0 ? 1 : -1) * (i / 2) * 30;
                var point = focus + Quaternion.Euler(0, rotated, 0) * side * (r * 6);
                point.y = WaterManager.WaterHeight - depth; var top = new Vector3(point.x, up, point.z);
                // A candidate must clear terrain, have a clear vertical column, and have a clear
                // line across to above the focus.
                if (!Physics.CheckSphere(point, bodyRadius + .5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) && Clear(point, top) && Clear(top, new Vector3(focus.x, up, focus.z))) return point;
            }
        return WaterPoint(lastWater);
    }
    private Quaternion FishFlightRotation(Vector3 velocity)
    {
        var lift = transform.InverseTransformPoint(Mouth);
        // Looks along the velocity, then corrects by the mouth's local offset so the mouth, not
        // the body axis, points along the path.
        return Quaternion.LookRotation(velocity.sqrMagnitude > .01f ? velocity.normalized : transform.forward, Vector3.up) * (lift.sqrMagnitude > .001f ? Quaternion.FromToRotation(lift.normalized, Vector3.forward) : Quaternion.identity);
    }
    /// <summary>
    /// Returns true while repositioning so the caller skips its other logic for this tick. When the
    /// timer ends it switches to Chase.
    /// </summary>
    internal bool ApproachBlocked()
    {
        if (State != TempestBrain.Reposition) return false;
        Swim(reposition, d.Speed * 1.3f);
        if (Elapsed >= duration) Enter(TempestBrain.Chase, .1f);
        return true;
    }
    /// <summary>
    /// Returns false when the leap hit terrain, after moving to Recovery. Non-leaping strikes brake
    /// in water or fall on land and always continue.
    /// </summary>
    internal bool AdvanceBreach()
    {
        if (!fishLeap) { if (InWater) Steer(Vector3.zero, 60); else rig.useGravity = true; return true; }
        rig.useGravity = true; rig.MoveRotation(FishFlightRotation(rig.linearVelocity));
        var wall = default(RaycastHit);
        var velocity = rig.linearVelocity;
        var step = Mathf.Max(.2f, velocity.magnitude * Time.fixedDeltaTime);
        // Sweeps the body sphere one physics step ahead, at least 0.2 m.
        var hit = velocity.sqrMagnitude > 1 && Physics.SphereCast(rig.position, bodyRadius, velocity.normalized, out wall, step, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        if (!hit && d.ItemId == 161 && velocity.sqrMagnitude > 1)
        {
            if (!sawRostrum) sawRostrum = visual.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Serrated rostrum");
            // Sweep the rostrum tip as well, so a thin piling is not skipped at speed.
            var bounds = sawRostrum.sharedMesh.bounds;
            var tip = sawRostrum.transform.TransformPoint(bounds.center + Vector3.forward * bounds.extents.z);
            hit = Physics.SphereCast(tip - velocity * Time.fixedDeltaTime, 0.35f, velocity.normalized, out wall, step * 2, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        }
        if (!hit) return true;
        // Kind 161 counts as lodged only when it hits a "Dock piling" collider within 3.2 m of one
        // of the three bollards. Lodging means a 3.2 s recovery and more damage taken.
        lodged = d.ItemId == 161 && wall.collider.name.StartsWith("Dock piling", StringComparison.Ordinal) && Enumerable.Range(0, 3).Any(i => Flat(wall.point - TempestPack.Instance.Position("Bollard" + i)) < 3.2f);
        rig.linearVelocity = Vector3.zero;
        Enter(TempestBrain.Recovery, lodged ? 3.2f : Boss ? .8f : .45f);
        return false;
    }
    private void RecoverFish()
    {
        if (InWater) { Steer(Vector3.zero, 35); return; }
        rig.useGravity = true;
        // On land the fish keeps vertical velocity but limits horizontal speed to 9 m/s, or zero
        // when lodged.
        var v = rig.linearVelocity; var h = Horizontal(v) * Mathf.Min(Flat(v), lodged ? 0 : 9); rig.linearVelocity = new Vector3(h.x, v.y, h.z);
    }
    private void BeginReturn()
    {
        // The first hop is allowed after 0.15 s.
        reposition = WaterPoint(lastWater); Enter(TempestBrain.ReturnWater, 3); returnHop = Time.time + .15f;
    }
    private void ReturnFish()
    {
        if (InWater) { Enter(TempestBrain.Chase, .1f); nextAttack = Time.time + .1f; return; }
        rig.useGravity = true;
        // Steers horizontally toward the water point at up to 15 m/s (18 for bosses), easing in
        // near the point, while gravity keeps working.
        var v = rig.linearVelocity; var h = Vector3.MoveTowards(new Vector3(v.x, 0, v.z), Horizontal(reposition - rig.position) * Mathf.Min(Boss ? 18 : 15, Flat(reposition - rig.position) * 3), 35 * Time.fixedDeltaTime);
        rig.linearVelocity = new Vector3(h.x, v.y, h.z); Face(rig.linearVelocity, 220);
        // When grounded and the hop timer allows, the fish hops at 6 m/s upward, at most every
        // 0.85 s.
        if (Time.time >= returnHop && Physics.Raycast(rig.position, Vector3.down, out _, bodyRadius + 1, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
        { returnHop = Time.time + .85f; rig.linearVelocity = new Vector3(h.x, 6, h.z); }
        if (Elapsed >= duration)
        {
            cycle++;
            // If the 3 s runs out, a new target is picked 8 m from lastWater, rotated 65 degrees
            // further each try.
            reposition = WaterPoint(lastWater + Quaternion.Euler(0, cycle * 65, 0) * Vector3.forward * 8); Enter(TempestBrain.ReturnWater, 3);
        }
    }
    /// <summary>
    /// Poses the model for the current strike, syncs transforms, then damages every valid player
    /// touching the given part.
    /// </summary>
    internal void DamageFish(int part, int damage, int pulse = 0)
    {
        Animate(true, Fraction, false, true, false); Physics.SyncTransforms();
        foreach (var p in PlayerManager.AlivePlayers) if (TempestServices.Valid(p) && PhysicalFishContact(p.Transform.position + Vector3.up, part)) Hit(p, damage, Mouth, pulse);
    }
    /// <summary>
    /// Fish version of the contact test. part 0 means any hull; 1 to 4 filter by hull parent name.
    /// Sampling and the 0.5 m threshold match DragonTouch.
    /// </summary>
    private bool PhysicalFishContact(Vector3 at, int part)
    {
        contactHulls ??= visual.GetComponentsInChildren<Collider>(true).Where(c => c.gameObject.name == "Tempest hit").ToArray();
        foreach (var hull in contactHulls)
        {
            if (!hull || !hull.enabled) continue;
            var name = hull.transform.parent.name;
            if (part == 1 && !name.Contains("ray wing")) continue;
            if (part == 2 && name != "Serrated rostrum") continue;
            if (part == 3 && name != "CoreHull" && name != "Body segment" && name != "Eel jaw") continue;
            if (part == 4 && name != "Open lower jaw" && name != "CoreHull") continue;
            var velocity = rig.linearVelocity * Time.fixedDeltaTime;
            for (var i = 0; i < 3; i++) for (var j = 0; j < 3; j++)
                {
                    var point = at + Vector3.up * (j - 1) * .55f + velocity * (i * .5f);
                    if ((hull.ClosestPoint(point) - point).sqrMagnitude < .25f) return true;
                }
        }
        return false;
    }
    private void FishTrail()
    {
        // Only kind 160 leaves a trail, and only until trailUntil.
        if (d.ItemId != 160 || Time.time >= trailUntil) return;
        foreach (var p in PlayerManager.AlivePlayers) if (TempestServices.Valid(p))
                for (var i = 0; i < 3; i++)
                {
                    var point = TrailPoint(i);
                    // Each player is hit by at most one trail point per tick. Pulse 3 keeps trail
                    // hits apart from other attacks in victims.
                    if (Vector3.Distance(p.Transform.position + Vector3.up, point) < 2.2f) { Hit(p, d.Damage, point, 3); break; }
                }
    }
    /// <summary>
    /// Trail points at 20%, 50% and 80% between trailStart and trailEnd.
    /// </summary>
    private Vector3 TrailPoint(int i) => Vector3.Lerp(trailStart, trailEnd, .2f + i * .3f);
    internal void Hit(Player p, int damage, Vector3 from, int pulse)
    {
        // Example key: ObjectId 7 with pulse 2 gives 114. It holds for pulse values below 16.
        var key = p.ObjectId * 16 + pulse; if (victims.Contains(key)) return;
        // Terrain between the damage source and the player's chest blocks the hit, and the player
        // is not marked as hit.
        var target = p.Transform.position + Vector3.up; if (!Clear(from, target)) return;
        // Knockback is 4 m/s horizontally away from the source plus 1 upward.
        victims.Add(key); Server.Instance.RpcLogic___HitPlayer___2449261505(p, damage, Horizontal(target - from) * 4 + Vector3.up, target, 3, null);
    }

    /// <summary>
    /// Fish joints animated from their rest rotation and position, matched by index to rests and
    /// restPositions.
    /// </summary>
    private UnityEngine.Transform[] animated;
    private UnityEngine.Quaternion[] rests, clawRests;
    private UnityEngine.Vector3[] clawPrevious;
    private UnityEngine.Vector3[] restPositions;
    private UnityEngine.Transform jawBone, headBone, lure;
    private UnityEngine.Quaternion jawRest, headRest;
    private UnityEngine.Vector3 headPosition;
    private UnityEngine.LineRenderer warning, breath;
    private UnityEngine.LineRenderer[] marks, bolts;
    private UnityEngine.Material ink, electric;
    private UnityEngine.AudioSource voice;
    /// <summary>
    /// Serial of the last telegraph whose sound was played, so each Warning plays its cue once.
    /// </summary>
    private int heardSerial = -1;
    private UnityEngine.Light charge;
    /// <summary>
    /// Caches animated joints and rest poses and builds the effect objects: lane, three marks,
    /// three bolts, breath line, mouth light and audio source. It then caches the dragon rig.
    /// </summary>
    private void SetupPresentation()
    {
        var joints = visual.GetComponentsInChildren<Transform>(true);
        animated = joints.Where(t => t.name == "Tail" || t.name == "LeftFin" || t.name == "RightFin" || t.name == "LeftWing" || t.name == "RightWing" || t.name.StartsWith("Segment", StringComparison.Ordinal)).ToArray();
        rests = animated.Select(t => t.localRotation).ToArray(); restPositions = animated.Select(t => t.localPosition).ToArray();
        jawBone = joints.FirstOrDefault(t => t.name == "LowerJaw"); if (jawBone) jawRest = jawBone.localRotation;
        headBone = joints.FirstOrDefault(t => t.name == "DragonHead");
        if (headBone) { headRest = headBone.localRotation; headPosition = headBone.localPosition; }
        lure = joints.FirstOrDefault(t => t.name == "Lure");
        // The two materials are created per actor and destroyed in DisposePresentation.
        ink = new Material(Shader.Find("Sprites/Default")) { color = new Color(.5f, .78f, 1, .8f) };
        electric = new Material(Shader.Find("Sprites/Default")) { color = new Color(.55f, .85f, 1, .8f) };
        warning = Line("Committed attack lane", .18f, ink);
        marks = new UnityEngine.LineRenderer[3]; bolts = new UnityEngine.LineRenderer[3];
        for (var i = 0; i < 3; i++) { marks[i] = Line("Storm tell " + i, .16f, ink); bolts[i] = Line("Visible electrical strike " + i, .3f, electric); }
        breath = Line("Directional storm breath", 1.2f, electric);
        // The breath line widens from 1.2 to 8 by default; Present resizes the end to the actual
        // range.
        breath.startWidth = 1.2f; breath.endWidth = 8; var source = new GameObject("Mouth storm charge"); source.transform.SetParent(transform, false);
        charge = source.AddComponent<Light>(); charge.color = new Color(.35f, .7f, 1); charge.range = 12; charge.intensity = 0; charge.shadows = LightShadows.None;
        voice = gameObject.AddComponent<AudioSource>(); voice.playOnAwake = false; voice.spatialBlend = 1; voice.minDistance = 8; voice.maxDistance = 120;
        if (Dragon) CacheDragonRig();
    }
    /// <summary>
    /// Regroups the dragon's front leg and talon meshes under a new pivot joint per side so each
    /// claw can rotate as one.
    /// </summary>
    private void BuildClawPivots()
    {
        var body = visual.Find("Body"); if (!body) return;
        claws = new Transform[2]; clawRests = new Quaternion[2]; clawPrevious = new Vector3[2];
        // Front leg and talon meshes of each side are moved under a new pivot joint.
        var legMeshes = body.GetComponentsInChildren<MeshFilter>(true).Where(f => f.name == "Dragon folded leg" || f.name == "Hooked talon").ToArray();
        for (var side = 0; side < 2; side++)
        {
            var sx = side == 0 ? -1 : 1;
            var pivot = new GameObject(side == 0 ? "Left foreclaw joint" : "Right foreclaw joint").transform;
            pivot.SetParent(body, false);
            pivot.localPosition = new Vector3(sx * .9f, -.5f, 1f);
            foreach (var f in legMeshes)
            {
                var b = f.sharedMesh.bounds;
                // A mesh goes to a side when its bounds center is in front (z above 0) and on that
                // side of x.
                if (b.center.z <= 0 || Mathf.Sign(b.center.x) != sx) continue;
                f.transform.SetParent(pivot, true);
            }
            claws[side] = pivot; clawRests[side] = pivot.localRotation; clawPrevious[side] = ClawTip(side);
        }
    }
    /// <summary>
    /// Uses the AttackTip socket when present, otherwise the claw joint's own position.
    /// </summary>
    private Vector3 ClawTip(int i) => clawSockets == null || i >= clawSockets.Length || !clawSockets[i] ? claws[i].position : clawSockets[i].position;
    private UnityEngine.LineRenderer Line(string name, float width, UnityEngine.Material material)
    {
        var g = new GameObject(name); g.transform.SetParent(transform, false); var l = g.AddComponent<LineRenderer>();
        // Lines start hidden and use world-space points, so Present can place them directly.
        l.sharedMaterial = material; l.useWorldSpace = true; l.widthMultiplier = width; l.enabled = false; l.numCapVertices = 2; return l;
    }
    private static void Circle(UnityEngine.LineRenderer line, Vector3 center, float radius)
    {
        // 49 points over 48 segments close the circle on the horizontal plane.
        line.enabled = true; line.loop = true; line.positionCount = 49;
        for (var i = 0; i < 49; i++) { var a = i * Mathf.PI * 2 / 48; line.SetPosition(i, center + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius); }
    }
    private void Lane()
    {
        // Lane half-width is 5 for the dragon, 2.4 for bosses and 0.9 otherwise. It is drawn flat
        // 0.75 m below aim height.
        var side = Vector3.Cross(Horizontal(end - origin), Vector3.up) * (Dragon ? 5 : Boss ? 2.4f : .9f);
        var a = origin; var b = end; a.y = b.y = aim.y - .75f;
        warning.enabled = true; warning.widthMultiplier = .18f; warning.loop = true; warning.positionCount = 4;
        warning.SetPositions(new[] { a - side, b - side, b + side, a + side });
    }
    private void Arc(UnityEngine.LineRenderer line, Vector3 from, Vector3 to, int seed, float width)
    {
        line.enabled = true; line.loop = false; line.widthMultiplier = width; line.positionCount = 13;
        for (var i = 0; i < 13; i++)
        {
            var u = i / 12f; var p = Vector3.Lerp(from, to, u);
            // Inner points jitter by up to 0.4 m. A seed that changes with time makes the bolt
            // flicker.
            if (i > 0 && i < 12) p += new Vector3(Mathf.Sin(i * 3.7f + seed), Mathf.Cos(i * 2.1f + seed), Mathf.Sin(i * 5.3f + seed)) * .4f;
            line.SetPosition(i, p);
        }
    }
    /// <summary>
    /// Hides every effect each frame, then turns on only what the current state and attack need.
    /// Clients get the same visuals from replicated fields alone.
    /// </summary>
    private void Present()
    {
        var free = Free(Creature);
        var t = Fraction; var tell = free && State == TempestBrain.Warning; var strike = free && State == TempestBrain.Strike; var recovery = free && State == TempestBrain.Recovery;
        Animate(free, t, tell, strike, recovery); HidePresentation();
        // In the first 3 s of death, the mouth charge and an upward bolt fade out.
        if (Dragon && State == TempestBrain.Dying && Elapsed < 3)
        {
            charge.transform.position = Mouth; charge.intensity = 4f * (1 - Elapsed / 3f);
            Arc(bolts[0], Mouth, Mouth + Vector3.up * 8f, (int)(Elapsed * 4f), .2f * (1 - Elapsed / 3f));
        }
        if (!free) return;
        if (tell && heardSerial != serial) { heardSerial = serial; var clip = LuminousPack.Instance?.Audio("TidalWarning"); if (clip) { voice.pitch = Dragon ? 0.7f : d.ItemId == 152 ? 1.4f : 0.9f; voice.PlayOneShot(clip, Dragon ? 0.8f : 0.45f); } }
        if (Dragon)
        {
            // The mouth glows during breath and lightning tells, getting brighter with t, and
            // stays lit during the breath itself.
            charge.transform.position = Mouth; charge.intensity = tell && (Attack is 1 or 2) ? 1 + t * 7f : strike && Attack == 1 ? 5f : 0;
            if (Attack is 0 or 8 or 9 && (tell || strike)) Lane();
            if (Attack == 1 && (tell || strike))
            {
                var dir = BreathDirection(strike ? t : 0); var range = 68f;
                // The breath is drawn only up to the first terrain hit, at most 68 m.
                if (Physics.Raycast(Mouth, dir, out var wall, range, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) range = wall.distance;
                if (tell) Arc(bolts[0], Mouth, Mouth + transform.up * 1.8f, (int)(Elapsed * 9), .18f);
                else
                {
                    breath.enabled = true; breath.loop = false; breath.positionCount = 2; breath.SetPositions(new[] { Mouth, Mouth + dir * range });
                    breath.endWidth = 1.2f + range * .11f; Arc(bolts[0], Mouth, Mouth + dir * range, (int)(Elapsed * 16), .35f);
                }
            }
            if (Attack is 2 or 9 && (tell || strike))
                for (var i = 0; i < 3; i++)
                {
                    var delay = Attack == 9 ? .45f + i * .8f : .55f + i * .85f; var point = LightningPoint(i); point.y -= .8f;
                    // Strike markers show during the tell and until each bolt's delay. Each bolt
                    // is drawn from 40 m above for 0.25 s.
                    if (tell || Elapsed < delay) Circle(marks[i], point, 2.8f);
                    if (strike && Elapsed >= delay && Elapsed < delay + .25f) Arc(bolts[i], point + Vector3.up * 40, point, (int)(Elapsed * 15) + i, .65f);
                }
            if (Attack == 6 && (tell || strike))
            {
                // The shockwave front is drawn 28 m out during the tell, then moves at the same 40
                // m/s the damage check uses.
                var direction = Horizontal(aim - origin); var lateral = Vector3.Cross(direction, Vector3.up); var waveFront = rig.position + direction * (tell ? 28 : Mathf.Max(0, t - .25f) * 40);
                waveFront.y = aim.y; warning.enabled = true; warning.loop = false; warning.positionCount = 17; warning.widthMultiplier = tell ? .2f : 1.2f;
                for (var i = 0; i < 17; i++) warning.SetPosition(i, waveFront + lateral * (i / 16f * 18 - 9) + Vector3.up * Mathf.Sin(i * .7f + Elapsed * 6) * .4f);
            }
            if (Attack == 9 && tell)
            { charge.intensity = 6; Arc(bolts[0], rig.position + Vector3.up * 26, Mouth, (int)(Elapsed * 8), .45f); }
            return;
        }
        if (tell && (FishMoving || (d.ItemId == 160 && Attack == 1))) Lane();
        // Kind 160's trail: circles during the tell along origin to aim, then circles with
        // crackling arcs at the live trail points.
        if (d.ItemId == 160 && ((Attack == 2 && tell) || Time.time < trailUntil))
            for (var i = 0; i < 3; i++) { var point = tell ? Vector3.Lerp(origin, aim, .2f + i * .3f) : TrailPoint(i); if (tell) Circle(marks[i], point, 1.8f); else { Circle(marks[i], point, 1.8f); Arc(bolts[i], point - Vector3.right * 1.8f, point + Vector3.right * 1.8f, (int)(Elapsed * 12) + i, .22f); } }
        if (d.ItemId == 162 && Attack == 2 && tell) Circle(warning, aim, 16.8f);
        // Kind 162's attack 5 draws two expanding rings 0.8 s apart, growing 14 m per second for
        // 1.2 s.
        if (d.ItemId == 162 && Attack == 5 && strike)
            for (var i = 0; i < 2; i++) { var elapsed = Elapsed - i * .8f; if (elapsed >= 0 && elapsed <= 1.2f) { Circle(marks[i], end, elapsed * 14); Arc(bolts[i], end, end + Vector3.up * 2, (int)(Elapsed * 12) + i, .15f); } }
        if (d.ItemId == 161 && Attack == 1 && tell)
        { var side = Horizontal(aim - origin); warning.enabled = true; warning.loop = false; warning.positionCount = 25; for (var i = 0; i < 25; i++) warning.SetPosition(i, rig.position + Quaternion.AngleAxis(-65 + i * 135f / 24, Vector3.up) * side * Vector3.Distance(rig.position, Mouth)); }
        if (d.ItemId == 160 && Attack == 1 && tell) Circle(warning, aim - Vector3.up * .8f, 6);
        if ((d.ItemId is 163 or 153 or 156) && tell) { charge.transform.position = lure ? lure.position : Mouth; charge.intensity = 2 + t * 4; }
        if (d.ItemId is 162 or 153)
        {
            if (State == TempestBrain.Stalk || (tell && Attack == 0))
            {
                // Ripple rings on the surface above the aim point.
                var top = aim; top.y = WaterManager.WaterHeight + .12f;
                Circle(marks[0], top, 1.8f + Mathf.Sin(Elapsed * 8) * .45f);
                Circle(marks[1], top, 3.3f + Mathf.Sin(Elapsed * 7) * .5f);
            }
        }
        if (d.ItemId == 163 && (State == TempestBrain.Stalk || tell))
        {
            var top = rig.position; top.y = WaterManager.WaterHeight + .2f; charge.transform.position = top; charge.intensity = 4 + Mathf.Sin(Elapsed * 5);
            Circle(marks[0], top, .9f); Arc(bolts[0], lure ? lure.position : Mouth, top, 2, .07f);
        }
    }
    /// <summary>
    /// Dispatches the dragon to AnimateDragon. Fish poses are built from rest values: banking, fins
    /// and wings, body segments, jaw, head and claws.
    /// </summary>
    private void Animate(bool free, float t, bool tell, bool strike, bool recovery)
    {
        if (Dragon) { AnimateDragon(free, t, tell, strike, recovery); return; }
        var now = Time.time; var lunge = 0f;
        if (d.ItemId == 160 || d.ItemId == 155)
        {
            // Kinds 160 and 155 bank by half the yaw angle between velocity and aim, capped at 28
            // degrees, except while attacking or recovering.
            var bank = free && State != TempestBrain.Recovery && !tell && !strike ? Mathf.Clamp(Vector3.SignedAngle(rig.linearVelocity, aim - rig.position, Vector3.up) * .5f, -28, 28) : 0;
            visual.localRotation = Quaternion.Euler(0, 0, -bank);
        }
        for (var i = 0; i < animated.Length; i++)
        {
            var t0 = animated[i]; if (!t0) continue;
            var beat = free ? Mathf.Sin(now * (Dragon ? 3.6f : d.ItemId == 152 ? 10 : 5) + i * .65f) : 0;
            t0.localPosition = restPositions[i];
            if (Dragon && t0.name.StartsWith("Segment", StringComparison.Ordinal) && int.TryParse(t0.name.Substring(7), out var segment))
                t0.localPosition += new Vector3(0, -2.4f, .8f) * lunge * (segment + 1) / 5;
            if (t0.name == "LeftWing" || t0.name == "RightWing")
            {
                var side = t0.name == "LeftWing" ? -1 : 1;
                var amount = Dragon ? State == TempestBrain.Landing ? 12 : State == TempestBrain.Takeoff ? 40 : 28 : 18;
                // Kind 160's attack 1 raises the wings to 65 degrees in the tell, slams them to
                // -55 in the strike, then eases back. Other kinds flap with beat.
                var pitch = d.ItemId == 160 && Attack == 1 ? tell ? Mathf.Lerp(0, 65, t) : strike ? Mathf.Lerp(65, -55, Mathf.Clamp01((t - .15f) / .6f)) : recovery ? -40 * (1 - t) : beat * amount : beat * amount + (tell ? 15 : 0);
                t0.localRotation = rests[i] * Quaternion.Euler(0, 0, side * pitch);
            }
            else if (t0.name.StartsWith("Segment", StringComparison.Ordinal) && d.ItemId == 162 && (Attack == 1 && tell || Attack == 4 && strike))
            {
                var bit = t0.name.Substring(7); if (!int.TryParse(bit, out var index)) index = 0;
                // For kind 162, segments fan out along an arc, 0.31 rad per segment index, scaled
                // by tell progress.
                var progress = tell ? t : 1; var angle = index * .31f; var angled = new Vector3((1 - Mathf.Cos(angle)) * 1.4f, restPositions[i].y, 1.4f - Mathf.Sin(angle) * 1.4f);
                t0.localPosition = Vector3.Lerp(restPositions[i], angled, progress);
                t0.localRotation = rests[i] * Quaternion.Euler(0, -angle * Mathf.Rad2Deg * progress, 0);
            }
            else if (t0.name.StartsWith("Segment", StringComparison.Ordinal))
            {
                if (!int.TryParse(t0.name.Substring(7), out var order)) order = 0;
                // A travelling wave runs along the segments, faster during strikes. Sideways shift
                // grows with segment order up to the fourth segment.
                var wave = free ? Mathf.Sin(now * (strike ? 10 : 6) - order * .65f) : 0;
                t0.localPosition = restPositions[i] + Vector3.right * wave * .16f * Mathf.Min(1, order * .3f);
                t0.localRotation = rests[i] * Quaternion.Euler(0, wave * 22, 0);
            }
            else t0.localRotation = rests[i] * Quaternion.Euler(0, beat * (d.ItemId == 161 ? strike ? 28 : 20 : 15), 0);
        }
        if (jawBone)
        {
            // Jaw opening: the tell opens toward 38 degrees (64 for kind 163), the strike snaps it
            // shut, and recovery hangs it open.
            var mouth = d.ItemId == 163 ? tell ? Mathf.Lerp(8, 64, t) : strike ? Mathf.Lerp(64, -3, Mathf.Clamp01((t - .35f) / .45f)) : recovery ? 42 * (1 - t) : 7 : tell ? Mathf.Lerp(5, 38, t) : strike ? Mathf.Lerp(40, 2, Mathf.Clamp01((t - .35f) / .4f)) : recovery ? 23 : 4;
            jawBone.localRotation = jawRest * Quaternion.Euler(free ? mouth : 0, 0, 0);
        }
        if (headBone) { headBone.localRotation = headRest * Quaternion.Euler(tell && Attack == 4 ? -12 * t : lunge * 18, 0, 0); headBone.localPosition = headPosition + new Vector3(0, -2.4f, .8f) * lunge; }
        for (var i = 0; i < claws.Length; i++) if (claws[i])
            {
                var z = tell && Attack == 3 ? Mathf.Lerp(0, -60, t) : strike && Attack == 3 ? Mathf.Lerp(-60, 55, Mathf.Clamp01((t - .15f) / .65f)) : 15;
                claws[i].localRotation = clawRests[i] * Quaternion.Euler(z, 0, (i == 0 ? -1 : 1) * (strike && Attack == 3 ? Mathf.Sin(t * Mathf.PI) * 25 : 0));
            }
    }
    private void HidePresentation()
    {
        // Each effect is checked before use, so this is safe to call before SetupPresentation has
        // run, as OnDisable may.
        if (warning) warning.enabled = false; if (breath) breath.enabled = false;
        if (marks != null) foreach (var l in marks) if (l) l.enabled = false; if (bolts != null) foreach (var l in bolts) if (l) l.enabled = false;
        if (charge) charge.intensity = 0;
    }
    private void DisposePresentation()
    {
        // Only the two materials created per actor are destroyed here.
        if (ink) Destroy(ink); if (electric) Destroy(electric);
    }
}
