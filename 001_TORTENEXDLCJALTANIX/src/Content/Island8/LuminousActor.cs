/*
 * Runs the behaviour and visuals of glowing sea creatures, with the server simulating and clients
 * mirroring the result. On the server, FixedUpdate picks a target and steps a Brain state machine,
 * moving the rigidbody and testing hits; ID 131 runs the Kraken routines and IDs 128–130 run the
 * Mini routines. For boss creatures, LateUpdate broadcasts a LuminousPose about every 0.1 s.
 * Receive checks each pose and copies it into the matching actor in the static Live set. On every
 * instance, LateUpdate turns state, Attack, started, duration, aim and origin into telegraph
 * lines, glow and limb animation. Register must run before poses flow, and Shutdown undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8
{
    /// <summary>
    /// Each instance joins Live in Start and leaves it in OnDestroy. On the server it drives the
    /// creature; on a client it mostly shows the last pose it accepted.
    /// </summary>
    internal sealed class LuminousActor : MonoBehaviour
    {
        /// <summary>
        /// States travel as a byte, and Receive rejects any value above Reposition. A state added
        /// after Reposition must move that bound too.
        /// </summary>
        private enum Brain : byte { Patrol, Chase, Telegraph, Strike, Recover, Reposition }
        /// <summary>
        /// On the Kraken path the phase comes from health (above 65% gives 1, above 30% gives 2,
        /// otherwise 3), and the Mini path uses 2 below half health. Receive only accepts 1 to 3.
        /// </summary>
        internal byte Phase = 1;
        /// <summary>
        /// Length in seconds of the current state. Receive rejects poses whose value is zero or
        /// less, or above 20.
        /// </summary>
        private float duration = 1f;
        /// <summary>
        /// Client copy of the lifetime left, clamped to 0..1800 on receipt and counted down from
        /// received in Remaining.
        /// </summary>
        private float remaining = 1800f;
        /// <summary>
        /// Serial of the newest accepted pose. Starting at -1 lets the first broadcast through
        /// whatever its serial.
        /// </summary>
        private int lastPose = -1;
        /// <summary>
        /// Holds who has already been hit in the current strike. Strike and MiniStrike store player
        /// object ids, while KrakenHit stores ObjectId*16+pulse so each pulse can land once. Enter
        /// clears it on every state change; KrakenEnter clears it only when a strike starts.
        /// </summary>
        private readonly HashSet<int> victims = new HashSet<int>();
        /// <summary>
        /// Last state whose warning sound was handled. 255 matches no Brain value, so the first
        /// state seen always counts as a change.
        /// </summary>
        private byte heard = 255;
        /// <summary>
        /// Time before which ChooseKraken skips each of the nine Kraken attacks.
        /// </summary>
        private readonly float[] krakenCooldown = new float[9];
        /// <summary>
        /// Time each Kraken attack was last chosen. SetupKraken sets every entry to -100 so the
        /// freshness bonus in ChooseKraken starts at its cap.
        /// </summary>
        private readonly float[] krakenUsed = new float[9];
        /// <summary>
        /// The last three Kraken attacks, newest first; ChooseKraken penalises entries 0 and 1.
        /// </summary>
        private readonly int[] krakenRecent = { -1, -1, -1 };
        /// <summary>
        /// Manager stored by Register. LateUpdate and KrakenEnter broadcast through it, and
        /// Shutdown unregisters through it.
        /// </summary>
        private static NetworkManager net;

        /// <summary>
        /// Receive scans this set linearly for the actor whose creature has the pose's object id.
        /// </summary>
        internal static readonly HashSet<LuminousActor> Live = new HashSet<LuminousActor>();
        internal Creature Creature;
        /// <summary>
        /// Seeded as the target when the server simulation first runs, and used by KrakenTick as a
        /// fallback target.
        /// </summary>
        internal Player EngagedBy;
        internal byte Attack;
        /// <summary>
        /// Counts attacks begun (each Telegraph on the main and Mini paths, each Kraken choice).
        /// DamageHits counts hits that were applied.
        /// </summary>
        internal int AttackCycles;
        internal int DamageHits;
        private Brain state;
        private LuminousDefinition definition;
        private Rigidbody rig;
        private Rigidbody[] bodies;
        private Player target;
        /// <summary>
        /// home is the leash anchor fixed in Start. aim and origin are the locked strike point and
        /// the position where the state began. heading is the flat direction from origin to aim.
        /// </summary>
        private Vector3 home, aim, origin, heading;
        /// <summary>
        /// started marks the current state's start, acquire the next retarget time, send the next
        /// pose broadcast, and received the unscaled time the last pose arrived.
        /// </summary>
        private float born, started, acquire, send, received;
        private int cycle, poseSerial;
        /// <summary>
        /// dead makes RecordDeath report only once. observedAlive stops a creature that was never
        /// seen with positive health from reporting a kill.
        /// </summary>
        private bool dead, startedServer, observedAlive;
        private Transform visual, body;
        private Transform[] tentacles, segments, wings;
        private Vector3[] rests;
        private Vector3 bodyRest;
        private float pattern;
        private Renderer[] glows;
        private MaterialPropertyBlock properties;
        private LineRenderer danger;
        private LineRenderer[] extraDanger;
        private GameObject mist;
        private AudioSource voice;
        private Transform[][] arms, armGlow, suckers;
        private Collider[][] armHits;
        /// <summary>
        /// Kraken target tracking: the previous sampled position, an estimated velocity clamped to
        /// 10, and the ink pool centre.
        /// </summary>
        private Vector3 krakenPreviousTarget, krakenVelocity, inkAt;
        /// <summary>
        /// krakenTracked is when the last position sample was taken, and stationary adds 0.25 s for
        /// each slow sample. inkUntil ends the ink pool and inkTick schedules its next damage tick.
        /// </summary>
        private float krakenTracked, stationary, inkUntil, inkTick;
        private LineRenderer surge, inkCircle;
        private int inkPulse;
        /// <summary>
        /// Mini prediction state: the last sampled target position, a smoothed flat velocity, and
        /// the creature position at the previous strike step.
        /// </summary>
        private Vector3 lastTargetPosition, targetVelocity, previousStrikePosition;
        private Player trackedTarget;
        private Transform jaw;
        private Quaternion[] segmentRotations;

        /// <summary>
        /// Time left before despawn. The server computes 1800 minus the time since born: with born
        /// at 100 and the time now 400, that is 1500. Clients use the last broadcast value minus
        /// the unscaled time since it arrived. Both results are floored at zero.
        /// </summary>
        internal float Remaining
        {
            get
            {
                return Creature && Creature.IsServerInitialized
                    ? Mathf.Max(0f, 1800f - (Time.time - born))
                    : Mathf.Max(0f, remaining - (Time.unscaledTime - received));
            }
        }

        /// <summary>
        /// True only for a live luminous creature that is not being torn down, held, stored in an
        /// inventory or attached to a rod. Server simulation and pose broadcasts stop while this is
        /// false.
        /// </summary>
        internal static bool Free(Creature c)
        {
            return c && LuminousDefinitions.Creature(c.ID) && c._hp.Value > 0 &&
                !c.IsDestroying && !c.IsDeinitializing &&
                !c.SyncedHolder && !c.IsInInventory && !c.AttachedRod;
        }
        /// <summary>
        /// Checks every item in ItemManager on each call for a server-initialized creature of this
        /// id with positive health.
        /// </summary>
        internal static bool Alive(byte id) { return ItemManager.Items.Values.Any(i => i && i.ID == id && i.IsServerInitialized && !i.IsDestroying && i.Creature && i.Creature._hp.Value > 0); }
        /// <summary>
        /// Proximity test for a live boss within 160 m of the player. Unlike MusicEncounter it
        /// ignores state and the player's health.
        /// </summary>
        internal bool LocalEncounter(Player p)
        {
            return Creature && LuminousDefinitions.Boss(Creature.ID) && Creature._hp.Value > 0 && !Creature.IsDestroying &&
                p && Vector3.Distance(p.Transform.position, transform.position) < 160f;
        }
        /// <summary>
        /// Stricter than LocalEncounter: the creature must be free, client-initialized and out of
        /// Patrol, the player alive, and the distance under 180 m.
        /// </summary>
        internal bool MusicEncounter(Player p)
        {
            return Free(Creature) && Creature.IsClientInitialized && state != Brain.Patrol && p && p.Vitals.Health > 0 &&
                Vector3.Distance(p.Transform.position, transform.position) < 180f && LuminousDefinitions.Boss(Creature.ID);
        }

        /// <summary>
        /// Installs the FishNet serializers for LuminousPose and the client handler. The writer and
        /// reader must keep the same field order and types, or every later field is misread.
        /// </summary>
        internal static void Register(NetworkManager manager)
        {
            net = manager;
            GenericWriter<LuminousPose>.SetWrite((w, p) =>
            {
                w.WriteInt32(p.Object); w.WriteInt32(p.Target); w.WriteUInt8Unpacked(p.State); w.WriteUInt8Unpacked(p.Attack); w.WriteUInt8Unpacked(p.Phase);
                w.WriteSingle(p.Elapsed); w.WriteSingle(p.Duration); w.WriteSingle(p.Remaining); w.WriteSingle(p.Pattern); w.WriteVector3(p.Aim); w.WriteVector3(p.Origin); w.WriteInt32(p.Serial);
                w.WriteSingle(p.InkRemaining); w.WriteVector3(p.InkAt);
            });
            GenericReader<LuminousPose>.SetRead(r => new LuminousPose
            {
                Object = r.ReadInt32(), Target = r.ReadInt32(), State = r.ReadUInt8Unpacked(), Attack = r.ReadUInt8Unpacked(), Phase = r.ReadUInt8Unpacked(), Elapsed = r.ReadSingle(), Duration = r.ReadSingle(),
                Remaining = r.ReadSingle(), Pattern = r.ReadSingle(), Aim = r.ReadVector3(), Origin = r.ReadVector3(), Serial = r.ReadInt32(), InkRemaining = r.ReadSingle(), InkAt = r.ReadVector3()
            });
            // Only the client manager gets a handler, so a pure server never runs Receive.
            net.ClientManager.RegisterBroadcast<LuminousPose>(Receive);
        }
        /// <summary>
        /// Applies a broadcast pose to the local actor. A host's own server-initialized creature is
        /// skipped, and so is anything out of range or non-finite. A lower serial is dropped as
        /// stale. A repeated serial is dropped when its Elapsed lags the local clock by over 0.15
        /// s: with the state started 2 s ago locally, Elapsed 1.8 is rejected and 1.9 is kept.
        /// </summary>
        private static void Receive(LuminousPose p, Channel channel)
        {
            LuminousActor actor = Live.FirstOrDefault(a => a && a.Creature && a.Creature.ObjectId == p.Object);
            if (!actor || actor.Creature.IsServerInitialized || p.State > (byte)Brain.Reposition || p.Attack > 8 || p.Phase < 1 || p.Phase > 3 ||
                p.Duration <= 0f || p.Duration > 20f || float.IsNaN(p.Elapsed) || float.IsNaN(p.Remaining) ||
                p.Serial < actor.lastPose || (p.Serial == actor.lastPose && p.Elapsed + .15f < Time.time - actor.started) || !ValidPose(p)) return;
            // Ink end time is rebuilt on the local clock from the remaining seconds sent.
            actor.lastPose = p.Serial; actor.inkAt = p.InkAt; actor.inkUntil = Time.time + p.InkRemaining;
            // started is back-dated by the server's elapsed time so local animations stay in phase
            // with the server's timing.
            actor.state = (Brain)p.State; actor.Attack = p.Attack; actor.Phase = p.Phase; actor.started = Time.time - Mathf.Clamp(p.Elapsed, 0f, 20f); actor.duration = p.Duration;
            // heading is recomputed from aim and origin and not sent, which keeps it consistent
            // with the two vectors received.
            actor.aim = p.Aim; actor.origin = p.Origin; actor.heading = (p.Aim - p.Origin).normalized; actor.remaining = Mathf.Clamp(p.Remaining, 0f, 1800f); actor.pattern = p.Pattern; actor.received = Time.unscaledTime;
            // Mini creatures only use flat headings, matching MiniAim on the server.
            if (actor.Mini) { actor.heading.y = 0f; actor.heading.Normalize(); }
        }
        private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        private static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        /// <summary>
        /// Rejects NaN or infinite fields and a negative Elapsed. InkRemaining must stay between 0
        /// and 5, the length of the pool the server creates.
        /// </summary>
        private static bool ValidPose(LuminousPose p)
        {
            return Finite(p.Duration) && Finite(p.Elapsed) && p.Elapsed >= 0f && Finite(p.Remaining) &&
                Finite(p.Pattern) && Finite(p.Aim) && Finite(p.Origin) && Finite(p.InkAt) && Finite(p.InkRemaining) &&
                p.InkRemaining >= 0f && p.InkRemaining <= 5f;
        }
        /// <summary>
        /// Snapshot of the current state for broadcasting. Elapsed is measured from started and
        /// InkRemaining is floored at zero once the pool ends.
        /// </summary>
        private LuminousPose Pose()
        {
            return new LuminousPose
            {
                Object = Creature.ObjectId, Target = target ? target.ObjectId : -1, Serial = poseSerial,
                State = (byte)state, Attack = Attack, Phase = Phase, Elapsed = Time.time - started, Duration = duration,
                Remaining = Remaining, Pattern = pattern, Aim = aim, Origin = origin, InkAt = inkAt,
                InkRemaining = Mathf.Max(0f, inkUntil - Time.time)
            };
        }

        /// <summary>
        /// Builds the visual links and the telegraph lines. The order matters: danger must exist
        /// before extraDanger and before SetupKraken, because both copy its material, and tentacles
        /// must be collected before SetupKraken reads them. Enter(Patrol) at the end raises
        /// poseSerial from zero before any broadcast.
        /// </summary>
        private void Start()
        {
            Creature = GetComponent<Creature>();
            observedAlive = Creature._hp.Value > 0;
            if (observedAlive) dead = false;
            definition = LuminousDefinitions.Get(Creature.ID);
            rig = Creature.Rig;
            bodies = GetComponentsInChildren<Rigidbody>(true);
            home = transform.position; born = Time.time;
            visual = transform.Find("LuminousVisual");
            body = visual.Find("Body");
            // Creatures without a Body child bob and sway the whole visual root.
            if (!body) body = visual;
            bodyRest = body.localPosition;
            Transform[] all = visual.GetComponentsInChildren<Transform>(true);
            // Child lookups match names exactly (ordinal prefix or equality), so renamed children
            // silently drop out of the animation.
            tentacles = all.Where(t => t.name.StartsWith("TentacleRoot", StringComparison.Ordinal)).ToArray();
            segments = all.Where(t => t.name.StartsWith("Segment", StringComparison.Ordinal)).ToArray();
            rests = segments.Select(t => t.localPosition).ToArray();
            wings = all.Where(t => t.name == "LeftWing" || t.name == "RightWing").ToArray();
            // Only renderers with Glow, Lure or Scar in their name receive the emission block.
            glows = visual.GetComponentsInChildren<Renderer>(true).Where(r => r.name.Contains("Glow") || r.name.Contains("Lure") || r.name.Contains("Scar")).ToArray();
            properties = new MaterialPropertyBlock();
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 1f; voice.minDistance = 8f; voice.maxDistance = 170f; voice.rolloffMode = AudioRolloffMode.Linear; voice.playOnAwake = false;
            GameObject dangerGo = new GameObject("Attack telegraph"); dangerGo.transform.SetParent(transform, false);
            // 49 points make the closed 48-segment circle drawn by Circle.
            danger = dangerGo.AddComponent<LineRenderer>(); danger.useWorldSpace = true; danger.loop = true; danger.widthMultiplier = .22f; danger.positionCount = 49;
            danger.sharedMaterial = glows.FirstOrDefault()?.sharedMaterial ?? visual.GetComponentInChildren<Renderer>().sharedMaterial; danger.enabled = false;
            // ID 131 gets three extra lines so it can draw up to four circles; the other creatures
            // get two, enough for the three-line fan.
            extraDanger = new LineRenderer[Creature.ID == 131 ? 3 : 2];
            for (int i = 0; i < extraDanger.Length; i++)
            {
                GameObject go = new GameObject("Additional attack telegraph"); go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>(); line.useWorldSpace = true; line.loop = true; line.widthMultiplier = .22f;
                line.sharedMaterial = danger.sharedMaterial; line.enabled = false; extraDanger[i] = line;
            }
            if (Mini) { danger.generateLightingData = true; foreach (LineRenderer e in extraDanger) e.generateLightingData = true; }
            // Only IDs 125 and 131 get a mist. If the pack has no AbyssMist visual, mist stays
            // null and every use checks it first.
            if (Creature.ID == 125 || Creature.ID == 131)
            {
                GameObject inkVisual = LuminousPack.Instance.Visual("AbyssMist");
                if (inkVisual) { mist = Instantiate(inkVisual, transform, false); mist.SetActive(false); }
            }
            Live.Add(this);
            Enter(Brain.Patrol, 1f);
            if (Creature.ID == 131) SetupKraken();
        }
        /// <summary>
        /// Starts a state for the main and Mini paths. Resetting send to zero forces a broadcast on
        /// the next LateUpdate, and raising poseSerial makes clients drop older poses. On Telegraph
        /// the aim locks onto the target, or 10 m ahead without one. PickAttack runs before pattern
        /// is computed, so pattern uses the already-advanced cycle: a cycle of 3 with Attack 1
        /// gives 141.
        /// </summary>
        private void Enter(Brain value, float seconds)
        {
            state = value; started = Time.time; duration = seconds; origin = transform.position; victims.Clear();
            send = 0f; poseSerial++;
            if (value == Brain.Telegraph)
            {
                aim = target ? target.Transform.position : origin + transform.forward * 10f;
                heading = aim - origin; heading.y = 0f; heading.Normalize();
                Attack = PickAttack(); pattern = cycle * (Attack == 1 ? 47 : 37); AttackCycles++;
            }
            // MiniEnter runs after the common reset and may replace the duration just set.
            if (Mini) MiniEnter(value);
        }
        /// <summary>
        /// Chooses the next attack index and advances cycle for most creatures. Mini creatures
        /// return first through LuminousMiniRules. ID 127 alternates 0 and 3 (cycle 0 gives 0,
        /// cycle 1 gives 3), and ID 123 always returns 1 without advancing cycle.
        /// </summary>
        private byte PickAttack()
        {
            int id = Creature.ID;
            if (Mini) return LuminousMiniRules.Choose(id, target ? Flat(target.Transform.position - transform.position) : 0f, cycle++, Attack);
            if (id == 131)
            {
                // Each phase walks its own list in order, wrapping with the modulo. Phase must be
                // 1 to 3 or the index goes out of range.
                byte[][] plans = { new byte[] { 0, 1, 2, 3 }, new byte[] { 4, 5, 1, 6, 2 }, new byte[] { 2, 5, 6, 1, 0, 4, 3 } };
                return plans[Phase - 1][cycle++ % plans[Phase - 1].Length];
            }
            if (id == 128) return (byte)(cycle++ % 2 == 0 ? 3 : 5);
            if (id == 129) return (byte)(cycle++ % 3 == 0 ? 3 : 1);
            if (id == 130) return (byte)(cycle++ % 2 == 0 ? 0 : 1);
            if (id == 127) return (byte)(cycle++ % 2 == 0 ? 0 : 3);
            if (id == 123) return 1;
            return 0;
        }

        /// <summary>
        /// Marks the creature dead so RecordDeath never reports this corpse as a kill.
        /// </summary>
        internal void IgnoreSpawnedCorpse() { dead = true; }
        /// <summary>
        /// Reports a kill once, and only on the server.
        /// </summary>
        internal void RecordDeath(Creature creature)
        {
            if (dead || !creature || !creature.IsServerInitialized) return;
            dead = true; LuminousQuests.Killed(creature);
        }

        /// <summary>
        /// Server-side tick. Death is reported only for creatures once seen alive. Ordinary
        /// creatures stop after that bookkeeping. The first free tick restarts the lifetime clock
        /// and takes EngagedBy as target, and IDs 128 and up despawn when Remaining reaches zero.
        /// </summary>
        private void FixedUpdate()
        {
            if (!Creature || !Creature.IsServerInitialized || Creature.IsDestroying) return;
            if (Creature._hp.Value <= 0)
            {
                if (observedAlive) RecordDeath(Creature);
                return;
            }
            observedAlive = true;
            if (LuminousDefinitions.Ordinary(Creature.ID)) return;
            if (!Free(Creature)) return;
            if (!startedServer) { startedServer = true; born = Time.time; target = EngagedBy; }
            if (Creature.ID >= 128 && Remaining <= 0f)
            {
                Creature.DestroyItem(0, 255);
                return;
            }
            // The tick stops whenever FrostboundSimulation.Ensure returns false, before any
            // physics or AI runs.
            if (!Island7.FrostboundSimulation.Ensure(Creature)) return;
            Fauna.FaunaBossPhysics.Stabilize(rig, bodies);
            if (Creature.ID == 131) { KrakenTick(); return; }
            if (Mini) { MiniTick(); return; }
            float now = Time.time;
            // Retargets every 0.3 s within 95 m for ID 127, 160 m for 128 and up, and 65 m
            // otherwise. A target more than 180 m from home is dropped, which acts as a leash.
            if (now >= acquire)
            {
                acquire = now + .3f;
                float r = Creature.ID == 127 ? 95 : Creature.ID >= 128 ? 160 : 65;
                target = FaunaPack.Nearest(transform.position, r);
                if (target && Vector3.Distance(home, target.Transform.position) > 180f) target = null;
            }
            float health = (float)Creature._hp.Value / Creature.MaxHp;
            Phase = Creature.ID == 131 ? (byte)(health > .65f ? 1 : health > .3f ? 2 : 3) : (byte)1;
            // Without a target the creature returns to Patrol and keeps drifting around home.
            if (!target) { if (state != Brain.Patrol) Enter(Brain.Patrol, 1f); Move(); return; }
            if (state == Brain.Patrol) Enter(Brain.Chase, 1f);
            float d = Flat(target.Transform.position - transform.position);
            // Chase turns into Telegraph by distance, not time, so Chase has no timeout. The other
            // states advance when their duration runs out: Telegraph into Strike, Strike into
            // Recover (2.6 s for ID 122, 1.8 s otherwise), and Recover back into Chase.
            if (state == Brain.Chase && d < (Creature.ID == 131 ? 160f : Creature.ID >= 128 ? 28f : definition.Size + 8f))
                Enter(Brain.Telegraph, definition.Telegraph * (Phase == 3 ? .8f : 1f));
            else if (now - started >= duration)
            {
                if (state == Brain.Telegraph) Enter(Brain.Strike, Creature.ID == 131 ? 2.2f : Creature.ID >= 128 ? 1.7f : 1.1f);
                else if (state == Brain.Strike) Enter(Brain.Recover, Creature.ID == 131 ? Phase == 3 ? 1.4f : 2.4f : Creature.ID == 122 ? 2.6f : 1.8f);
                else if (state == Brain.Recover) Enter(Brain.Chase, 1f);
            }
            Move();
            if (state == Brain.Strike) Strike(Time.time - started);
        }
        /// <summary>
        /// Horizontal distance only: (3, 10, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 p) { return new Vector2(p.x, p.z).magnitude; }
        /// <summary>
        /// Read from the pack on every access, not cached.
        /// </summary>
        private Vector3 Arena { get { return LuminousPack.Instance.Position("AbyssPlatform"); } }

        /// <summary>
        /// Kinematic-style movement. It steps with MovePosition, then zeroes velocity and disables
        /// gravity each tick so physics never builds momentum. Patrol circles home at radius 8 m
        /// with a period of about 31 s. Telegraph crawls at 0.2 m/s. Strike dashes along the locked
        /// heading, and ID 123 sweeps it from -55° to 55° over the strike. In Recover, ID 122 backs
        /// away at full speed. Beyond 155 m from home, an 8 m/s return overrides everything else.
        /// </summary>
        private void Move()
        {
            if (Creature.ID == 131) { rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; rig.MovePosition(home); return; }
            Vector3 d = (target ? target.Transform.position : home + new Vector3(Mathf.Sin(Time.time * .2f) * 8f, 0f, Mathf.Cos(Time.time * .2f) * 8f)) - rig.position; d.y = 0f;
            Vector3 want = d.normalized; float speed = definition.Speed * .55f;
            if (state == Brain.Telegraph) speed = .2f;
            if (state == Brain.Strike) { want = heading; speed = definition.Speed * (Creature.ID == 124 ? 1.8f : 1.5f); }
            if (Creature.ID == 123 && state == Brain.Strike) want = Quaternion.Euler(0f, Mathf.Lerp(-55f, 55f, (Time.time - started) / duration), 0f) * heading;
            if (state == Brain.Recover) { speed = Creature.ID == 122 ? definition.Speed : 1f; want = Creature.ID == 122 ? -heading : want; }
            if (Creature.ID == 121 || Creature.ID == 130) if (state == Brain.Chase) want = Quaternion.Euler(0f, Creature.ID == 130 ? 65f : Mathf.Sin(Time.time * 3f) * 65f, 0f) * want;
            if (Creature.ID == 128) { speed = state == Brain.Chase ? 2.4f : .6f; want = Quaternion.Euler(0f, 80f, 0f) * want; }
            if (Flat(rig.position - home) > 155f) { want = (home - rig.position).normalized; speed = 8f; }
            Vector3 next = rig.position + want * speed * Time.fixedDeltaTime;
            // Height target: the target's height plus 0.6, kept from 4 below to 7 above the water.
            // Without a target it sits 1.1 below the water. The ground raycast never lets it drop
            // under terrain plus a quarter of its size, and vertical speed is at least 3 m/s.
            float h = WaterManager.WaterHeight - 1.1f;
            if (target) h = Mathf.Clamp(target.Transform.position.y + .6f, WaterManager.WaterHeight - 4f, WaterManager.WaterHeight + 7f);
            if ((Creature.ID == 129 || Creature.ID == 130) && state == Brain.Recover) h = WaterManager.WaterHeight - 7f;
            if (Creature.ID == 128) h = WaterManager.WaterHeight + 2f;
            if (Physics.Raycast(next + Vector3.up * 20f, Vector3.down, out RaycastHit hit, 50f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) h = Mathf.Max(h, hit.point.y + definition.Size * .25f);
            next.y = Mathf.MoveTowards(rig.position.y, h, Mathf.Max(3f, speed) * Time.fixedDeltaTime);
            // When level geometry blocks the step, the creature stays in place and only turns.
            if (!Physics.Linecast(rig.position, next, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) rig.MovePosition(next);
            rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; rig.useGravity = false;
            // Turn rate in degrees per second: 45 for ID 124, 55 for 126, and 190 for the rest.
            if (want.sqrMagnitude > .01f) rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Quaternion.LookRotation(want), Time.fixedDeltaTime * (Creature.ID == 124 ? 45 : Creature.ID == 126 ? 55 : 190)));
        }
        /// <summary>
        /// Hit test for one fixed step of a strike. Each player can be hit at most once per strike
        /// through victims. The generic hit is melee reach size*0.55+1.7 after 0.12 s, so size 4
        /// gives 3.9 m.
        /// </summary>
        private void Strike(float elapsed)
        {
            foreach (Player p in PlayerManager.AlivePlayers)
            {
                if (!p || p.Vitals.Health <= 0 || victims.Contains(p.ObjectId)) continue;
                Vector3 pTarget = p.Transform.position; Vector3 diff = pTarget - transform.position; float d = Flat(diff);
                bool hit = false; int damage = definition.Damage;
                if (Creature.ID == 131)
                {
                    float ring = Flat(pTarget - aim); float arenaDistance = Flat(pTarget - Arena);
                    Vector3 arenaOffset = pTarget - Arena;
                    // Signed offset from the arena centre along the axis rotated by pattern
                    // degrees. The sweeping band in Attack 1 compares against it.
                    float lane = Vector3.Dot(arenaOffset, Quaternion.Euler(0f, pattern, 0f) * Vector3.right);
                    if (Attack == 0) hit = elapsed > .42f && elapsed < .8f && ring < 5.5f;
                    else if (Attack == 1) hit = elapsed > .4f && elapsed < 1.4f && Mathf.Abs(lane - (elapsed - .8f) * 18f) < 3.3f && arenaDistance < 29f;
                    else if (Attack == 2) { int pulse = elapsed > 1.15f ? 1 : 0; hit = ((elapsed > .3f && elapsed < .65f) || (elapsed > 1.25f && elapsed < 1.6f)) && Flat(pTarget - (aim + Vector3.right * pulse * 9f)) < 5f; damage = (int)(damage * .85f); }
                    else if (Attack == 3) { float reach = elapsed * 20f; hit = reach < 36f && Mathf.Abs(arenaDistance - reach) < 2f && Mathf.Abs(pTarget.y - Arena.y) < 3f; damage = 38; }
                    else if (Attack == 4) { hit = elapsed > .6f && ring < 7f; damage = 34; }
                    else if (Attack == 5) { float rayAngle = Mathf.Atan2(arenaOffset.x, arenaOffset.z) * Mathf.Rad2Deg; hit = elapsed > .65f && arenaDistance < 32f && Mathf.Abs(Mathf.DeltaAngle(rayAngle, pattern + Mathf.Round((rayAngle-pattern)/120f)*120f)) < 17f; damage = 46; }
                    else if (Attack == 6)
                    {
                        hit = elapsed > 1.2f && ring < 5f; damage = 42;
                        // During the first second, players between 9 and 28 m from the arena are
                        // pulled inward with zero damage.
                        if (arenaDistance < 28f && elapsed < 1f && arenaDistance > 9f) { Vector3 rayPush = Arena - pTarget; Server.Instance.RpcLogic___HitPlayer___2449261505(p, 0, rayPush.normalized * .35f, Vector3.zero, 0, null); }
                    }
                    // Players more than 42 m from the arena or 7 m off its height are never hit by
                    // these attacks.
                    if (arenaDistance > 42f || Mathf.Abs(pTarget.y - Arena.y) > 7f) hit = false;
                }
                else if (Attack == 3)
                {
                    // An expanding ring that grows at 16 m/s (12 for ID 128) with a 1.7 m
                    // tolerance and stops at 24 m, so it lasts 1.5 s, or 2 s for 128.
                    float reach = elapsed * (Creature.ID == 128 ? 12 : 16);
                    hit = reach < 24f && Mathf.Abs(d - reach) < 1.7f && Mathf.Abs(diff.y) < 6f;
                }
                else if (Creature.ID == 128 && Attack == 5)
                {
                    float angle = Mathf.Atan2(diff.x, diff.z);
                    // sin(3θ) is zero every 60°, so |sin 3θ| < 0.35 leaves six narrow spokes about
                    // 6.8° either side.
                    hit = elapsed > .5f && d < 13f && Mathf.Abs(Mathf.Sin(angle * 3f)) < .35f && Mathf.Abs(diff.y) < 7f;
                }
                else
                {
                    float strikeReach = definition.Size * .55f + 1.7f;
                    hit = elapsed > .12f && d < strikeReach && Mathf.Abs(diff.y) < definition.Size * .5f + 3f;
                    if (Creature.ID == 123 || Creature.ID == 129 || Creature.ID == 130)
                        if (Attack == 1) hit = elapsed > .3f && d < definition.Size * .9f && Mathf.Abs(diff.y) < 5f;
                }
                // Line of sight through level geometry is required, except for ID 131.
                if (hit && (Creature.ID == 131 || !Physics.Linecast(transform.position, pTarget + Vector3.up * .5f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)))
                {
                    victims.Add(p.ObjectId); DamageHits++;
                    Vector3 push = diff; push.y = 0f;
                    // Knockback points away from the creature: 5 horizontal plus 1.5 up.
                    Server.Instance.RpcLogic___HitPlayer___2449261505(p, damage, push.normalized * 5f + Vector3.up * 1.5f, pTarget, 3, null);
                }
            }
        }
        /// <summary>
        /// Scales incoming damage. Mini creatures take 18% more while recovering. IDs 124 and 126
        /// take 55% from hits near their front: local z above size*0.15 and |x| below size*0.25, so
        /// 40 becomes 22. ID 131 takes 12% more in Recover and 10% less in Telegraph. Every scaled
        /// path returns at least 1, so a hit of 1 scaled to 0 still counts.
        /// </summary>
        internal int DamageReceived(int damage, Vector3 hit)
        {
            if (Mini) return Math.Max(1, (int)(damage * (state == Brain.Recover ? 1.18f : 1f)));
            if (Creature.ID == 124 || Creature.ID == 126)
            {
                Vector3 local = transform.InverseTransformPoint(hit);
                if (local.z > definition.Size * .15f && Mathf.Abs(local.x) < definition.Size * .25f) return Math.Max(1, (int)(damage * .55f));
            }
            if (Creature.ID == 131) return Math.Max(1, (int)(damage * (state == Brain.Recover ? 1.12f : state == Brain.Telegraph ? .9f : 1f)));
            return damage;
        }

        /// <summary>
        /// Runs on every instance. Only the server sends boss poses, over the unreliable channel; a
        /// lost pose is replaced 0.1 s later, or at once after a state change because Enter clears
        /// send.
        /// </summary>
        private void LateUpdate()
        {
            if (!Creature || !visual) return;
            bool alive = Creature._hp.Value > 0;
            float elapsed = Time.time - started;
            if (LuminousDefinitions.Boss(Creature.ID) && Creature.IsServerInitialized && Free(Creature) && Time.time >= send)
            { send = Time.time + .1f; Island7.FrostboundSimulation.Publish(Creature); net.ServerManager.Broadcast(Pose(), true, Channel.Unreliable); }
            if (Creature.ID == 131) { KrakenVisual(alive); return; }
            // Emission swings between 1.1 and 2.5 while telegraphing, sits at 0.9 in Recover and
            // 0.45 otherwise, and gains 0.25 per phase above 1. A dead creature glows at 0.15.
            float pulse = state == Brain.Telegraph ? 1.8f + Mathf.Sin(elapsed * 18f) * .7f : state == Brain.Recover ? .9f : .45f;
            properties.SetFloat("_Emission", alive ? pulse + (Phase - 1) * .25f : .15f);
            foreach (Renderer r in glows) r.SetPropertyBlock(properties);
            // Segments sway by 2.5% of the creature's size. For ID 130, AnimateBoneEel overwrites
            // them right after.
            for (int i = 0; i < segments.Length; i++) segments[i].localPosition = rests[i] + Vector3.right * (alive ? Mathf.Sin(Time.time * 4f + i * .5f) * definition.Size * .025f : 0f);
            if (Creature.ID == 130) AnimateBoneEel(alive, elapsed);
            // Even and odd wings mirror each other with a ±20° flap and rest at 35° when dead.
            for (int i = 0; i < wings.Length; i++) wings[i].localRotation = Quaternion.Euler(0f, 0f, (i % 2 == 0 ? 1 : -1) * (alive ? Mathf.Sin(Time.time * 3f) * 20f : 35f));
            // Tentacles are spread evenly around the body. Idle pitch sways ±9°, Telegraph pulls
            // back 35°, and Strike adds a half-sine lash of up to 58° over 0.6 s. Dead tentacles
            // droop at 55°.
            for (int i = 0; i < tentacles.Length; i++)
            {
                float reach = alive ? Mathf.Sin(Time.time * 1.2f + i) * 9f : 55f;
                if (state == Brain.Telegraph) reach -= 35f;
                if (state == Brain.Strike) reach += Mathf.Sin(Mathf.Clamp01(elapsed / .6f) * Mathf.PI) * 58f;
                tentacles[i].localRotation = Quaternion.Euler(reach, i * 360f / tentacles.Length, 0f);
            }
            if (Creature.ID == 131) body.localPosition = bodyRest + Vector3.up * (alive ? (Phase - 1) * 3.8f : 0f);
            if (mist)
            {
                // For ID 125 the mist follows the creature at scale 3.5 while it telegraphs or
                // strikes.
                bool visible = alive && ((Creature.ID == 125 && (state == Brain.Telegraph || state == Brain.Strike)) || (Creature.ID == 131 && Attack == 4 && state == Brain.Strike));
                mist.SetActive(visible);
                if (visible) { mist.transform.position = Creature.ID == 131 ? new Vector3(aim.x, Arena.y + 1f, aim.z) : transform.position; mist.transform.localScale = Vector3.one * (Creature.ID == 131 ? 7f : 3.5f); }
            }
            // Extra lines are hidden every frame and shown again only by the branches that draw
            // them this frame.
            foreach (LineRenderer e in extraDanger) e.enabled = false;
            if (Mini) { MiniVisuals(alive, elapsed); return; }
            // Shown while telegraphing, and during ring strikes so the growing ring stays visible.
            danger.enabled = alive && (state == Brain.Telegraph || (state == Brain.Strike && (Attack == 3 || (Creature.ID == 131 && Attack == 1))));
            if (danger.enabled)
            {
                Vector3 center = Creature.ID == 131 ? (Attack == 3 || Attack == 1 || Attack == 5 ? Arena : aim) : (Attack == 3 ? transform.position : aim);
                // These radii mirror the hit tests in Strike: the ring grows at the same 16 or 12
                // m/s and the melee circle uses size*0.55+1.7. Changing one without the other
                // makes the warning lie.
                float radius = Creature.ID == 131 ? (Attack == 3 ? (state == Brain.Strike ? elapsed * 20f : 36f) : Attack == 1 || Attack == 5 ? 26f : Attack == 4 ? 7f : Attack == 2 ? 5f : 5.5f) : Attack == 3 ? (state == Brain.Strike ? elapsed * (Creature.ID == 128 ? 12 : 16) : 24f) : definition.Size * .55f + 1.7f;
                Circle(danger, center, radius);
                if (Creature.ID == 131)
                {
                    if (Attack == 1)
                    {
                        Vector3 right = Quaternion.Euler(0f, pattern, 0f) * Vector3.right;
                        Vector3 forward = Quaternion.Euler(0f, pattern, 0f) * Vector3.forward;
                        bool striking = state == Brain.Strike;
                        float halfWidth = striking ? 3.3f : 12.3f;
                        Vector3 leading = Arena + Vector3.up * .18f + right * (striking ? (elapsed - .8f) * 18f : 1.8f);
                        // The band is drawn as a four-point rectangle. Circle later restores 49
                        // points.
                        danger.positionCount = 4;
                        danger.SetPositions(new[] { leading - right * halfWidth - forward * 29f, leading + right * halfWidth - forward * 29f, leading + right * halfWidth + forward * 29f, leading - right * halfWidth + forward * 29f });
                    }
                    else if (Attack == 2) { extraDanger[0].enabled = true; Circle(extraDanger[0], aim + Vector3.right * 9f, 5f); }
                    else if (Attack == 5)
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            LineRenderer line = i == 0 ? danger : extraDanger[i - 1]; line.enabled = true;
                            line.positionCount = 3; Vector3 hub = Arena + Vector3.up * .18f;
                            line.SetPositions(new[] { hub, hub + Quaternion.Euler(0f, pattern + i * 120 - 17f, 0f) * Vector3.forward * 32f, hub + Quaternion.Euler(0f, pattern + i * 120 + 17f, 0f) * Vector3.forward * 32f });
                        }
                    }
                }
            }
            // The warning plays once per state change, and only while alive. A dead creature
            // leaves heard unchanged.
            byte current = (byte)state;
            if (alive && heard != current)
            {
                heard = current;
                if (state == Brain.Telegraph) { AudioClip clip = LuminousPack.Instance.Audio(Creature.ID == 131 ? "KrakenWarning" : "CreatureWarning"); if (clip) voice.PlayOneShot(clip, Creature.ID == 131 ? .8f : .35f); }
            }
        }
        /// <summary>
        /// Point 48 lands on point 0's angle, which closes the loop. Every point is raised 0.15 m
        /// above the centre to sit clear of the surface.
        /// </summary>
        private static void Circle(LineRenderer line, Vector3 center, float radius)
        {
            line.positionCount = 49;
            for (int i = 0; i < 49; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, .15f, Mathf.Sin(angle) * radius));
            }
        }
        private void OnDestroy() { Live.Remove(this); }
        /// <summary>
        /// Unregisters the handler and forgets the manager and all actors, so Register must run
        /// again before any poses flow.
        /// </summary>
        internal static void Shutdown() { if (net) net.ClientManager.UnregisterBroadcast<LuminousPose>(Receive); net = null; Live.Clear(); }

        /// <summary>
        /// For each tentacle root it gathers the arm links, glow links and suckers by exact name,
        /// plus the colliders under the arms that KrakenDamage tests. Setting krakenUsed to -100
        /// gives every attack the full freshness score on its first choice.
        /// </summary>
        private void SetupKraken()
        {
            arms = new Transform[tentacles.Length][]; armGlow = new Transform[tentacles.Length][]; suckers = new Transform[tentacles.Length][]; armHits = new Collider[tentacles.Length][];
            for (int i = 0; i < tentacles.Length; i++)
            {
                Transform[] parts = tentacles[i].GetComponentsInChildren<Transform>(true);
                arms[i] = parts.Where(t => t.name == "TentacleArm").ToArray();
                armGlow[i] = parts.Where(t => t.name == "TentacleGlow").ToArray();
                suckers[i] = parts.Where(t => t.name == "Sucker").ToArray();
                armHits[i] = arms[i].Select(a => a.GetComponentInChildren<Collider>()).Where(c => c).ToArray();
            }
            surge = KrakenLine("Visible ocean surge", 1.8f); inkCircle = KrakenLine("Abyss ink boundary", .35f);
            for (int i = 0; i < krakenUsed.Length; i++) krakenUsed[i] = -100f;
        }
        /// <summary>
        /// Copies danger's material, so it needs Start to have created danger first.
        /// </summary>
        private LineRenderer KrakenLine(string name, float width)
        {
            GameObject go = new GameObject(name); go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>(); line.useWorldSpace = true; line.sharedMaterial = danger.sharedMaterial; line.widthMultiplier = width; line.enabled = false; return line;
        }
        /// <summary>
        /// Unlike Enter, it keeps origin and clears victims only when a strike starts. It also
        /// broadcasts the pose at once instead of waiting for LateUpdate.
        /// </summary>
        private void KrakenEnter(Brain value, float seconds)
        {
            state = value; started = Time.time; duration = seconds; send = 0f; poseSerial++;
            if (value == Brain.Strike) victims.Clear();
            if (net && net.IsServerStarted) net.ServerManager.Broadcast(Pose());
        }
        /// <summary>
        /// Server-side Kraken tick. Retargeting every 0.25 s searches 110 m around the arena and
        /// falls back to EngagedBy. Velocity comes from two samples of the same target: 1.5 m in
        /// 0.25 s gives 6 m/s, capped at 10. Each sample under 1 m/s adds 0.25 to stationary, and
        /// any faster one resets it.
        /// </summary>
        private void KrakenTick()
        {
            rig.useGravity = false; rig.linearDamping = 0f; rig.angularDamping = 0f;
            rig.constraints = RigidbodyConstraints.FreezeRotation; rig.angularVelocity = Vector3.zero;
            if (Time.time >= acquire)
            {
                acquire = Time.time + .25f; Player before = target;
                target = FaunaPack.Nearest(Arena, 110f);
                if (!target && EngagedBy && EngagedBy.Vitals.Health > 0 && Vector3.Distance(EngagedBy.Transform.position, Arena) < 110f) target = EngagedBy;
                if (target)
                {
                    Vector3 p = target.Transform.position;
                    krakenVelocity = before == target && Time.time > krakenTracked ? Vector3.ClampMagnitude((p - krakenPreviousTarget) / (Time.time - krakenTracked), 10f) : Vector3.zero;
                    stationary = krakenVelocity.magnitude < 1f ? stationary + .25f : 0f; krakenPreviousTarget = p; krakenTracked = Time.time;
                }
            }
            // For example, 50% health gives phase 2.
            float health = (float)Creature._hp.Value / Creature.MaxHp; Phase = health > .65f ? (byte)1 : health > .3f ? (byte)2 : (byte)3;
            TickInk();
            // Arcs toward aim, dipping 10 m below home at the midpoint. Velocity is steered at up
            // to 24 m/s² toward a capped 14 m/s.
            if (state == Brain.Reposition)
            {
                float e = Mathf.Clamp01((Time.time - started) / duration);
                Vector3 arc = aim; arc.y = home.y - Mathf.Sin(e * Mathf.PI) * 10f;
                Vector3 toPoint = arc - rig.position; rig.linearVelocity = Vector3.MoveTowards(rig.linearVelocity, Vector3.ClampMagnitude(toPoint * 2f, 14f), 24f * Time.fixedDeltaTime);
                if (Time.time - started >= duration) KrakenEnter(Brain.Recover, .8f);
                return;
            }
            rig.linearVelocity = Vector3.MoveTowards(rig.linearVelocity, Vector3.zero, 25f * Time.fixedDeltaTime);
            // During a strike the arms are posed and transforms synced first, so ClosestPoint sees
            // this step's collider positions. A finished Attack 4 leaves a 5 s ink pool at aim.
            // Strikes run to the end even if the target is lost.
            if (state == Brain.Strike) { PoseKraken(); Physics.SyncTransforms(); KrakenDamage(); if (Time.time - started >= duration) { if (Attack == 4) { inkAt = aim; inkUntil = Time.time + 5f; inkTick = 0f; inkPulse = 0; } KrakenEnter(Brain.Recover, Attack == 8 ? 4.2f : Attack == 2 ? 1.6f : Attack == 7 ? 2.1f : 1.25f); } return; }
            if (!target) { if (state != Brain.Patrol) KrakenEnter(Brain.Patrol, 1f); return; }
            if (state == Brain.Telegraph)
            {
                // The aim follows the target for the first 40% of the telegraph, then freezes so
                // the warning matches the hit.
                if ((Time.time - started) / duration < .4f) { aim = KrakenAim(); heading = aim - origin; heading.y = 0f; heading.Normalize(); }
                // The cooldown starts when the strike begins: 34 s for attack 8, 13 for 7, 14 for
                // 4, 8 for 2, 7 for 3, and 4 for the rest.
                if (Time.time - started >= duration) { krakenCooldown[Attack] = Time.time + (Attack == 8 ? 34 : Attack == 7 ? 13 : Attack == 4 ? 14 : Attack == 2 ? 8 : Attack == 3 ? 7 : 4); KrakenEnter(Brain.Strike, Attack == 8 ? 5.8f : Attack == 7 ? 4.2f : Attack == 2 ? 2.7f : Attack == 3 ? 2.6f : Attack == 4 ? 1.1f : Attack == 5 ? 1.1f : 1.6f); }
                return;
            }
            // Once Recover ends (or from Chase or Patrol) a new attack is chosen at once.
            if (state == Brain.Recover && Time.time - started < duration) return;
            Attack = ChooseKraken(); krakenRecent[2] = krakenRecent[1]; krakenRecent[1] = krakenRecent[0]; krakenRecent[0] = Attack; krakenUsed[Attack] = Time.time;
            // pattern alternates +1 and -1 and sets which way the lane sweep travels.
            origin = rig.position; aim = KrakenAim(); heading = aim - origin; heading.y = 0f; heading.Normalize(); pattern = cycle++ % 2 == 0 ? 1 : -1; AttackCycles++;
            // Attack 6 has no telegraph. It moves the Kraken to a point 48 m from the arena,
            // rotated 65° from its current bearing.
            if (Attack == 6) { Vector3 away = (rig.position - Arena).normalized; aim = Arena + Quaternion.Euler(0f, pattern * 65f, 0f) * away * 48f; aim.y = home.y; krakenCooldown[6] = Time.time + 16f; KrakenEnter(Brain.Reposition, 4f); return; }
            KrakenEnter(Brain.Telegraph, Attack == 8 ? 2.5f : Attack == 5 ? 1.05f : Attack == 4 ? 1.35f : Attack == 7 ? 1.65f : 1.6f);
        }
        /// <summary>
        /// Leads the target by 0.23 s of velocity, capped at 2 m (10 m/s would give 2.3, clamped to
        /// 2). The point is raised 0.7 m and kept within 68 m of the arena horizontally.
        /// </summary>
        private Vector3 KrakenAim()
        {
            Vector3 point = target.Transform.position + Vector3.up * .7f + Vector3.ClampMagnitude(krakenVelocity * .23f, 2f);
            Vector3 offset = point - Arena; offset.y = 0f; offset = Vector3.ClampMagnitude(offset, 68f);
            return new Vector3(Arena.x + offset.x, point.y, Arena.z + offset.z);
        }
        /// <summary>
        /// Scores each ready attack allowed in this phase and takes the highest. Freshness is 0.38
        /// per second since last use, capped at 16. Repeating the last or second-last pick costs 32
        /// or 10, and distance adds per-attack bonuses. For example, attack 1 unused for 20 s with
        /// the target 30 m away scores 7.6+12 = 19.6. Ties keep the lower index, and if everything
        /// is on cooldown the result is 0.
        /// </summary>
        private byte ChooseKraken()
        {
            float distance = Flat(target.Transform.position - rig.position); float ring = Flat(target.Transform.position - Arena);
            int best = 0; float bestScore = float.MinValue;
            for (byte i = 0; i < 9; i++)
            {
                if (Time.time < krakenCooldown[i]) continue;
                if (Phase == 1 && (i == 2 || i == 4 || i == 6 || i == 7 || i == 8)) continue;
                if (Phase == 2 && (i == 7 || i == 8)) continue;
                float score = Mathf.Min(16f, (Time.time - krakenUsed[i]) * .38f);
                if (i == krakenRecent[0]) score -= 32f; if (i == krakenRecent[1]) score -= 10f;
                if (i == 5) score += stationary > 1f ? 12 : distance < 60f ? 3 : 0;
                if (i == 1) score += distance < 43f ? 12 : -6;
                if (i == 0) score += distance < 56f ? 5 : 0;
                if (i == 2) score += distance < 60f ? 8 : 0;
                if (i == 3) score += distance > 50f || ring > 28f || krakenVelocity.magnitude > 3f ? 10 : 3;
                if (i == 6) score += distance > 65f || ring > 36f ? 18 : -3;
                if (i == 7) score += distance > 48f ? 9 : 3;
                if (i == 8) score += Phase == 3 ? 12 : 0;
                if (score > bestScore) { bestScore = score; best = i; }
            }
            return (byte)best;
        }
        /// <summary>
        /// Spreads impact points sideways from the aim line in 7 m steps: n=0 is aim, 1 is +7, 2 is
        /// -7, 3 is +14 and 4 is -14.
        /// </summary>
        private Vector3 StrikePoint(int n) { Vector3 side = Vector3.Cross((aim - origin).normalized, Vector3.up); return aim + side * (n == 0 ? 0f : ((n % 2 == 0 ? -1 : 1) * ((n + 1) / 2)) * 7f); }
        /// <summary>
        /// Damage window for each arm during a strike. pulse returns the arm index so KrakenHit
        /// counts each arm's slam separately. With Attack 7, arm 2 is live from 2.35 to 2.72 s.
        /// </summary>
        private bool ArmWindow(int i, out int pulse)
        {
            pulse = 0;
            if (state != Brain.Strike) return false;
            float e = Time.time - started;
            if (Attack == 0 || Attack == 1 || Attack == 5) return i == 0 && e > (Attack == 5 ? .2f : .45f) && e < (Attack == 5 ? .65f : 1.2f);
            if (Attack == 2) { pulse = i; return i < 2 && e > .45f + i * 1.2f && e < 1f + i * 1.2f; }
            if (Attack == 7) { pulse = i; return i < 4 && e > .65f + i * .85f && e < 1.02f + i * .85f; }
            if (Attack == 8) { pulse = i; return i < 4 && e > 1.4f + i * .95f && e < 1.82f + i * .95f; }
            return false;
        }
        /// <summary>
        /// Bends each arm along a quadratic curve from root to tip. Idle tips circle 26 m out at
        /// 45° spacing and bob on the water. The local target here is the arm tip, not the tracked
        /// player. During a slam the tip height falls from 14 to 0 over 0.5 s, stays down until
        /// 1.05 s, then rises toward 6.
        /// </summary>
        private void PoseKraken()
        {
            if (arms == null) return;
            float e = Time.time - started; bool alive = Creature._hp.Value > 0; bool telegraph = state == Brain.Telegraph; bool strike = state == Brain.Strike;
            for (int a = 0; a < arms.Length; a++)
            {
                tentacles[a].localRotation = Quaternion.identity; Vector3 root = tentacles[a].position;
                Vector3 rest = root + Quaternion.Euler(0f, a * 45 + Time.time * 2f, 0f) * Vector3.forward * 26f; rest.y = WaterManager.WaterHeight + Mathf.Sin(Time.time * 1.4f + a) * 2f;
                bool active = (Attack == 0 || Attack == 1 || Attack == 5) && a == 0 || Attack == 2 && a < 2 || ((Attack == 7 || Attack == 8) && a < 4);
                Vector3 target = rest; float lift = 6f;
                if (alive && active && (telegraph || strike || state == Brain.Recover))
                {
                    Vector3 impact = StrikePoint(a);
                    float delay = Attack == 2 ? a * 1.2f : Attack == 7 ? a * .85f : Attack == 8 ? .75f + a * .95f : 0f;
                    // p counts from this arm's own delay. It is held at -1 during the telegraph,
                    // so the tip hangs raised, and at 2 otherwise, so it sits lifted after the
                    // slam.
                    float p = strike ? e - delay : telegraph ? -1f : 2f;
                    float height = p < 0 ? 14f : p < .5f ? Mathf.Lerp(14f, 0f, Mathf.SmoothStep(0f, 1f, p / .5f)) : p < 1.05f ? 0f : Mathf.Lerp(0f, 6f, Mathf.Clamp01(p - 1.05f));
                    target = impact + Vector3.up * height; lift = 10f;
                    if (Attack == 1 || (Attack == 2 && a == 1))
                    {
                        // The lane tip sweeps from -12 to 12 sideways, mirrored by the sign of
                        // pattern.
                        Vector3 side = Vector3.Cross((aim - origin).normalized, Vector3.up); float lane = (telegraph ? -12f : Mathf.Lerp(-12f, 12f, Mathf.Clamp01((p - .25f) / .85f))) * pattern;
                        target = impact + side * lane + Vector3.up * (telegraph ? 8f : p < .45f ? Mathf.Lerp(8f, 0f, p / .45f) : 0f); lift = 5f;
                    }
                    if (Attack == 5)
                    {
                        Vector3 radial = (aim - root).normalized;
                        target = impact - radial * (telegraph ? 15f : Mathf.Lerp(15f, -5f, Mathf.Clamp01(p / .4f))); lift = 2f;
                    }
                    // In Recover the tip eases from just above the impact back to rest over the
                    // state's duration.
                    if (state == Brain.Recover) target = Vector3.Lerp(impact + Vector3.up * 4f, rest, Mathf.Clamp01(e / duration));
                }
                if (!alive) target.y = WaterManager.WaterHeight - 2f;
                Vector3 mid = Vector3.Lerp(root, target, .48f) + Vector3.up * lift; Vector3 prev = root;
                for (int k = 0; k < arms[a].Length; k++)
                {
                    // t runs from 1/n to 1 so the last link ends exactly on the tip. Width tapers
                    // from 3.4 to 0.88 over the first six links, and Lerp's clamp keeps later
                    // links at 0.88.
                    float t = (k + 1f) / arms[a].Length; Vector3 next = (1 - t) * (1 - t) * root + 2 * (1 - t) * t * mid + t * t * target;
                    SetArmLink(arms[a][k], prev, next, Mathf.Lerp(3.4f, .88f, k / 6f));
                    if (k < armGlow[a].Length) SetArmLink(armGlow[a][k], prev + Vector3.up * .6f, next + Vector3.up * .6f, .17f);
                    // Two suckers per link, offset ±0.6 m on world x and 0.55 m below the link
                    // midpoint.
                    for (int side = 0; side < 2; side++) { int index = k * 2 + side; if (index < suckers[a].Length) suckers[a][index].position = (prev + next) * .5f + Vector3.down * .55f + Vector3.right * (side == 0 ? -.6f : .6f); }
                    prev = next;
                }
            }
            body.localPosition = bodyRest + Vector3.up * (alive ? Mathf.Sin(Time.time * .8f) * .5f : 0f);
        }
        /// <summary>
        /// Puts the link at a, points its Y axis at b, and scales Y to the distance.
        /// </summary>
        private static void SetArmLink(Transform link, Vector3 a, Vector3 b, float width)
        {
            link.position = a; link.rotation = Quaternion.FromToRotation(Vector3.up, b - a); link.localScale = new Vector3(width, (b-a).magnitude, width);
        }
        /// <summary>
        /// An arm hits a player when one of its enabled colliders comes within 0.6 m (0.36 squared)
        /// of the player's chest during that arm's window. The surge is a band 32 m wide and 2.2 m
        /// thick that starts 30 m behind aim and moves at 26 m/s, so it passes aim after about 1.15
        /// s and stops at 2.6 s.
        /// </summary>
        private void KrakenDamage()
        {
            float e = Time.time - started;
            foreach (Player p in PlayerManager.AlivePlayers)
            {
                if (!p || p.Vitals.Health <= 0) continue;
                Vector3 at = p.Transform.position + Vector3.up;
                for (int a = 0; a < armHits.Length; a++)
                {
                    if (!ArmWindow(a, out int pulse)) continue;
                    if (armHits[a].Any(c => c && c.enabled && (c.ClosestPoint(at) - at).sqrMagnitude < .36f))
                        KrakenHit(p, Attack == 1 ? 300 : Attack == 2 ? 340 : Attack == 5 ? 380 : Attack == 8 ? 600 : Attack == 7 ? 460 : 420, at, pulse);
                }
                if (Attack == 3 || Attack == 8)
                {
                    if (e <= (Attack == 8 ? .2f : 0f) || e >= 2.6f) continue;
                    Vector3 center = SurgeCenter(e); Vector3 dir = KrakenForward();
                    Vector3 offset = at - center;
                    if (Mathf.Abs(Vector3.Dot(offset, dir)) < 1.1f && Mathf.Abs(Vector3.Dot(offset, Vector3.Cross(dir, Vector3.up))) < 16f && Mathf.Abs(offset.y) < 2.1f)
                        KrakenHit(p, Attack == 8 ? 400 : 260, center + Vector3.up, 8);
                }
            }
        }
        private Vector3 KrakenForward() { Vector3 f = aim - origin; f.y = 0f; return f.sqrMagnitude > .1f ? f.normalized : Vector3.forward; }
        private Vector3 SurgeCenter(float e) { Vector3 c = aim - KrakenForward() * 30f + KrakenForward() * (e * 26f); c.y = aim.y - .2f; return c; }
        /// <summary>
        /// The key ObjectId*16+pulse lets arms 0–3 and the surge (pulse 8) each hit a player once
        /// per strike. Blocked line of sight from the source cancels the hit without recording it.
        /// </summary>
        private void KrakenHit(Player p, int damage, Vector3 from, int pulse)
        {
            int key = p.ObjectId * 16 + pulse;
            if (victims.Contains(key) || Physics.Linecast(from, p.Transform.position + Vector3.up, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) return;
            victims.Add(key); DamageHits++;
            Server.Instance.RpcLogic___HitPlayer___2449261505(p, damage, (p.Transform.position - rig.position).normalized * 3f + Vector3.up, p.Transform.position, (byte)3, null);
        }
        /// <summary>
        /// Deals 60 damage, with no knockback, every second to players within 5.5 m of the ink
        /// centre who have line of sight. The pool lasts 5 s, and because inkTick starts at 0 the
        /// first tick lands at once.
        /// </summary>
        private void TickInk()
        {
            if (Time.time >= inkUntil || Time.time < inkTick) return; inkTick = Time.time + 1f; inkPulse++;
            foreach (Player p in PlayerManager.AlivePlayers)
                if (p && p.Vitals.Health > 0 && Vector3.Distance(p.Transform.position + Vector3.up, inkAt) < 5.5f && !Physics.Linecast(inkAt, p.Transform.position + Vector3.up, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                    Server.Instance.RpcLogic___HitPlayer___2449261505(p, 60, Vector3.zero, p.Transform.position, 3, null);
        }
        /// <summary>
        /// Drawn on every instance from the shared state, and rebuilt each frame after hiding every
        /// line. Telegraphs show a 2.2 m ring at aim, or 5.5 m for the ink attack.
        /// </summary>
        private void KrakenVisual(bool alive)
        {
            PoseKraken(); danger.enabled = false; foreach (LineRenderer line in extraDanger) line.enabled = false; surge.enabled = false; inkCircle.enabled = false;
            float e = Time.time - started; bool telegraph = state == Brain.Telegraph; bool strike = state == Brain.Strike;
            properties.SetFloat("_Emission", alive ? telegraph ? 1.7f : state == Brain.Recover ? .35f : .7f : .1f);
            foreach (Renderer r in glows) r.SetPropertyBlock(properties);
            if (!alive) { if (mist) mist.SetActive(false); return; }
            if (telegraph && heard != (byte)state) { AudioClip clip = LuminousPack.Instance.Audio("KrakenWarning"); if (clip) voice.PlayOneShot(clip, .8f); }
            heard = (byte)state;
            if (telegraph)
            {
                danger.enabled = true; Circle(danger, aim, Attack == 4 ? 5.5f : 2.2f);
            }
            // Each arm's circle disappears once its contact time passes. These times must match
            // the window starts in ArmWindow.
            if ((Attack == 7 || Attack == 8 || Attack == 2) && (telegraph || strike))
                for (int i = 0; i < (Attack == 2 ? 2 : 4); i++)
                {
                    LineRenderer line = i == 0 ? danger : extraDanger[i - 1];
                    float contactTime = Attack == 2 ? .45f + i * 1.2f : Attack == 7 ? .65f + i * .85f : 1.4f + i * .95f;
                    line.enabled = telegraph || e < contactTime;
                    if (line.enabled) Circle(line, StrikePoint(i), 2.2f);
                }
            // 25 points span the same ±16 m as the surge hit test, rippling while the strike runs.
            if ((Attack == 3 || Attack == 8) && (telegraph || (strike && e < 2.6f)))
            {
                surge.enabled = true; surge.loop = false; surge.positionCount = 25;
                Vector3 c = SurgeCenter(strike ? e : 0f); Vector3 side = Vector3.Cross(KrakenForward(), Vector3.up);
                for (int i = 0; i < 25; i++) surge.SetPosition(i, c + side * ((i / 24f) * 32f - 16f) + Vector3.up * (strike ? Mathf.Sin(i * .7f + e * 9f) * .6f : 0f));
            }
            // Clients know about the ink through the inkUntil and inkAt values copied from each
            // pose.
            bool inkLive = Time.time < inkUntil; if (inkLive) { inkCircle.enabled = true; Circle(inkCircle, inkAt, 5.5f); }
            if (mist) { mist.SetActive(inkLive); if (inkLive) { mist.transform.position = inkAt; mist.transform.localScale = Vector3.one * 5.5f; } }
        }


        private bool Mini { get { return Creature && Creature.ID >= 128 && Creature.ID <= 130; } }
        /// <summary>
        /// The telegraph's duration comes from LuminousMiniRules, replacing the 1 s passed to
        /// Enter. The start position is recorded for the swept charge test.
        /// </summary>
        private void MiniEnter(Brain value)
        {
            if (value == Brain.Strike) previousStrikePosition = rig.position;
            if (value == Brain.Telegraph) { duration = LuminousMiniRules.Warning(Creature.ID, Attack, Phase > 1); MiniAim(); pattern = cycle * 47 % 360; }
        }
        /// <summary>
        /// A charge leads the target by its distance divided by the charge speed, kept within 0.15
        /// to 0.65 s; 20 m at 40 m/s gives 0.5 s. Other attacks lead by 0.3 s, and the offset is
        /// capped at 6 m.
        /// </summary>
        private void MiniAim()
        {
            if (!target) return;
            float prediction = Attack == 0 ? Mathf.Clamp(Flat(target.Transform.position - rig.position) / LuminousMiniRules.ChargeSpeed(Creature.ID, Phase > 1), .15f, .65f) : .3f;
            aim = target.Transform.position + Vector3.ClampMagnitude(targetVelocity * prediction, 6f);
            heading = aim - origin; heading.y = 0f; heading = heading.sqrMagnitude > .01f ? heading.normalized : transform.forward;
        }
        /// <summary>
        /// Dead targets, and targets more than 175 m from home, are dropped at once. Retargeting
        /// every 0.35 s happens only in Patrol or Chase, and switches only to a player at least 12
        /// m closer, so the creature does not flip between two players.
        /// </summary>
        private void MiniTick()
        {
            float now = Time.time;
            if (!target || target.Vitals.Health <= 0 || Vector3.Distance(home, target.Transform.position) > 175f) { target = null; trackedTarget = null; }
            if (now >= acquire)
            {
                acquire = now + .35f;
                if (!target || state == Brain.Patrol || state == Brain.Chase)
                {
                    Player chosen = FaunaPack.Nearest(transform.position, 165f);
                    if (chosen && Vector3.Distance(home, chosen.Transform.position) < 175f && (!target || Vector3.Distance(chosen.Transform.position, transform.position) + 12f < Vector3.Distance(target.Transform.position, transform.position))) target = chosen;
                }
            }
            if (target)
            {
                Vector3 raw = target.Transform.position;
                if (trackedTarget != target) { trackedTarget = target; targetVelocity = Vector3.zero; lastTargetPosition = raw; }
                // A raw per-step velocity, flattened. Samples over 30 m/s are treated as zero, and
                // the rest are capped at 12 and blended in at 25%.
                Vector3 sample = (raw - lastTargetPosition) / Time.fixedDeltaTime; sample.y = 0f;
                // A disconnect/reconnect or level teleport is not a charge cue.
                targetVelocity = Vector3.Lerp(targetVelocity, sample.sqrMagnitude > 900f ? Vector3.zero : Vector3.ClampMagnitude(sample, 12f), .25f);
                lastTargetPosition = raw;
            }
            Phase = (byte)(Creature._hp.Value < Creature.MaxHp * .5f ? 2 : 1);
            if (!target) { if (state != Brain.Patrol) Enter(Brain.Patrol, 1f); MiniMove(); return; }
            if (state == Brain.Patrol) Enter(Brain.Chase, 1f);
            // Telegraph also needs the target within 4 m vertically, so a creature does not wind
            // up at a player far above or below.
            if (state == Brain.Chase && Flat(target.Transform.position - rig.position) < LuminousMiniRules.Reach(Creature.ID) && Mathf.Abs(target.Transform.position.y - rig.position.y) < 4f) Enter(Brain.Telegraph, 1f);
            else if (now - started >= duration)
            {
                if (state == Brain.Telegraph) Enter(Brain.Strike, LuminousMiniRules.Strike(Attack));
                else if (state == Brain.Strike) Enter(Brain.Recover, LuminousMiniRules.Recovery(Phase > 1));
                else if (state == Brain.Recover) Enter(Brain.Chase, 1f);
            }
            // Re-aims only during the first 45% of the telegraph, then holds so the warning
            // matches the strike.
            if (state == Brain.Telegraph && now - started < duration * .45f) MiniAim();
            if (state == Brain.Strike) { MiniStrike(now - started, previousStrikePosition, rig.position); previousStrikePosition = rig.position; }
            MiniMove();
        }
        /// <summary>
        /// Patrol speed is min(5, distance), so the creature slows as it reaches home. Near a
        /// chased target it swerves 12°–28°, with the side set by the parity of cycle. Telegraph
        /// stands still facing heading. Strike charges only for Attack 0, and Attack 1 sweeps its
        /// facing from -60° to 60°. Beyond 160 m from home it returns at 10 m/s.
        /// </summary>
        private void MiniMove()
        {
            // Do not hunt the player's current position: lead it during the chase.
            Vector3 goal = target ? target.Transform.position + Vector3.ClampMagnitude(targetVelocity * .35f, 4f) : home;
            Vector3 d = goal - rig.position; d.y = 0f; float distance = d.magnitude; d = d.normalized;
            float speed = state == Brain.Patrol ? Mathf.Min(5f, distance) : definition.Speed * (Phase > 1 ? 1.16f : 1f);
            if (state == Brain.Chase && distance < 24f) { float swerve = Creature.ID == 128 ? 28 : Creature.ID == 130 ? 18 : 12; d = Quaternion.Euler(0f, cycle % 2 == 0 ? swerve : -swerve, 0f) * d; }
            if (state == Brain.Telegraph) { speed = 0f; d = heading; }
            if (state == Brain.Strike) { speed = Attack == 0 ? LuminousMiniRules.ChargeSpeed(Creature.ID, Phase > 1) : 0f; d = heading; }
            if (state == Brain.Strike && Attack == 1) d = Quaternion.Euler(0f, Mathf.Lerp(-60f, 60f, Mathf.Clamp01((Time.time - started) / duration)), 0f) * heading;
            if (state == Brain.Recover) { speed = definition.Speed * .38f; d = Quaternion.Euler(0f, cycle % 2 == 0 ? 65f : -65f, 0f) * d; }
            if (Flat(rig.position - home) > 160f) { d = (home - rig.position).normalized; d.y = 0f; speed = 10f; }
            Vector3 next = rig.position + d * speed * Time.fixedDeltaTime;
            // Height follows the target plus 0.8, kept from 5 below to 8 above the water, and
            // stays above floor plus 1.2. It is frozen during Telegraph and Strike and changes at
            // 8 m/s.
            float groundY = target ? Mathf.Clamp(target.Transform.position.y + .8f, WaterManager.WaterHeight - 5f, WaterManager.WaterHeight + 8f) : WaterManager.WaterHeight + 1f;
            if (Creature.ID == 128) groundY += 1.4f;
            if (Physics.Raycast(next + Vector3.up * 18f, Vector3.down, out RaycastHit floor, 40f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) groundY = Mathf.Max(groundY, floor.point.y + 1.2f);
            if (state == Brain.Telegraph || state == Brain.Strike) groundY = rig.position.y;
            next.y = Mathf.MoveTowards(rig.position.y, groundY, 8f * Time.fixedDeltaTime);
            if (!Physics.Linecast(rig.position, next, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) rig.MovePosition(next);
            else if (state == Brain.Chase || state == Brain.Recover)
            {
                // A single blocked rock should not trap a valid creature into
                // endlessly hammering one invalid path.
                Vector3 sideways = Quaternion.Euler(0f, cycle % 2 == 0 ? 70f : -70f, 0f) * d;
                Vector3 alternate = rig.position + sideways * speed * Time.fixedDeltaTime; alternate.y = next.y;
                if (!Physics.Linecast(rig.position, alternate, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) rig.MovePosition(alternate);
            }
            rig.linearVelocity = Vector3.zero; rig.angularVelocity = Vector3.zero; rig.useGravity = false;
            if (d.sqrMagnitude > .01f) rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Quaternion.LookRotation(d), Time.fixedDeltaTime * (state == Brain.Strike ? 240 : 150)));
        }
        /// <summary>
        /// Shapes are measured from origin, which Enter set at the start of the strike. The burst
        /// traces line of sight from aim, and the other attacks from the creature.
        /// </summary>
        private void MiniStrike(float elapsed, Vector3 previous, Vector3 current)
        {
            foreach (Player p in PlayerManager.AlivePlayers)
            {
                if (!p || p.Vitals.Health <= 0 || victims.Contains(p.ObjectId)) continue;
                Vector3 at = p.Transform.position; Vector3 d = at - origin; float ring = Flat(d); bool hit = false;
                if (Attack == 3) hit = LuminousMiniRules.RingHit(ring, elapsed, Creature.ID) && Mathf.Abs(d.y) < 5f;
                else if (Attack == 4) hit = LuminousMiniRules.BurstHit(Flat(at - aim), elapsed) && Mathf.Abs(at.y - aim.y) < 4f;
                else if (Attack == 5) hit = LuminousMiniRules.FanHit(ring, Mathf.Atan2(d.x, d.z), pattern * Mathf.Deg2Rad, elapsed) && Mathf.Abs(d.y) < 6f;
                else if (Attack == 1) hit = elapsed > .22f && elapsed < .85f && ring < (Creature.ID == 130 ? 13 : 11) && Mathf.Abs(d.y) < 5f;
                else if (Attack == 0)
                {
                    // A swept capsule from the previous to the current tip position.
                    Vector3 offset = heading * (Creature.ID == 130 ? 6f : 3f);
                    Vector3 start = previous + offset, end = current + offset, segment = end - start;
                    // Projects the player onto the swept segment and clamps to its ends. A step
                    // shorter than 0.01 m is treated as a point at its start.
                    float along = segment.sqrMagnitude > .0001f ? Mathf.Clamp01(Vector3.Dot(at - start, segment) / segment.sqrMagnitude) : 0f;
                    Vector3 closest = start + segment * along;
                    hit = elapsed > .08f && Flat(at - closest) < (Creature.ID == 130 ? 3f : 4f) && Mathf.Abs(at.y - closest.y) < 4f;
                }
                Vector3 sourceForLine = Attack == 4 ? aim + Vector3.up : transform.position;
                if (hit && !Physics.Linecast(sourceForLine, at + Vector3.up * .6f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                {
                    victims.Add(p.ObjectId); DamageHits++;
                    // Phase 2 adds 12%, rounded: 25 becomes 28.
                    int damage = Mathf.RoundToInt(definition.Damage * (Phase > 1 ? 1.12f : 1f));
                    Vector3 push = at - transform.position; push.y = 0f;
                    Server.Instance.RpcLogic___HitPlayer___2449261505(p, damage, push.normalized * 6f + Vector3.up * 1.5f, at, 3, null);
                }
            }
        }
        /// <summary>
        /// The charge rectangle matches the hit capsule: it starts 3 m ahead (6 for ID 130), is 8 m
        /// wide (6 for 130), and its length is charge speed times strike duration. The fan draws
        /// three lines of opposite ±8.3° wedges 60° apart, six 22 m spokes in all. The ring shows
        /// 1.6 s of growth while warning.
        /// </summary>
        private void MiniVisuals(bool alive, float elapsed)
        {
            danger.enabled = alive && (state == Brain.Telegraph || state == Brain.Strike);
            if (danger.enabled)
            {
                if (Attack == 0)
                {
                    Vector3 flat = heading; flat.y = 0f; flat.Normalize(); Vector3 side = Vector3.Cross(Vector3.up, flat) * (Creature.ID == 130 ? 3f : 4f);
                    Vector3 start = origin + flat * (Creature.ID == 130 ? 6f : 3f) + Vector3.up * .15f, end = start + flat * LuminousMiniRules.ChargeSpeed(Creature.ID, Phase > 1) * LuminousMiniRules.Strike(Attack);
                    danger.positionCount = 4; danger.SetPositions(new[] { start - side, end - side, end + side, start + side });
                }
                else if (Attack == 5)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        LineRenderer line = i == 0 ? danger : extraDanger[i - 1]; line.enabled = true;
                        Vector3 hub = origin + Vector3.up * .15f; line.positionCount = 6;
                        Vector3 leftRay = Quaternion.Euler(0f, pattern + i * 60 - 8.3f, 0f) * Vector3.forward * 22f;
                        Vector3 rightRay = Quaternion.Euler(0f, pattern + i * 60 + 8.3f, 0f) * Vector3.forward * 22f;
                        line.SetPositions(new[] { hub, hub + leftRay, hub + rightRay, hub, hub - leftRay, hub - rightRay });
                    }
                }
                else Circle(danger, Attack == 4 ? aim : origin, Attack == 3 ? (state == Brain.Strike ? elapsed * LuminousMiniRules.RingSpeed(Creature.ID) : LuminousMiniRules.RingSpeed(Creature.ID) * 1.6f) : Attack == 4 ? 6f : Creature.ID == 130 ? 13f : 11f);
            }
            byte current = (byte)state;
            if (alive && heard != current)
            {
                heard = current;
                if (state == Brain.Telegraph) { AudioClip clip = LuminousPack.Instance.Audio("CreatureWarning"); if (clip) voice.PlayOneShot(clip, .55f); }
            }
        }
        /// <summary>
        /// Caches rest rotations and the jaw on first use. The wave lags 0.55 rad per segment and
        /// grows toward the tail, quickening during strikes. The jaw opens 22° in Telegraph and 32°
        /// in Strike.
        /// </summary>
        private void AnimateBoneEel(bool alive, float elapsed)
        {
            if (segmentRotations == null) { segmentRotations = new Quaternion[segments.Length]; for (int i = 0; i < segments.Length; i++) segmentRotations[i] = segments[i].localRotation; jaw = visual.Find("Body/Segment0/LowerJaw"); }
            float frequency = state == Brain.Strike ? 7f : 3.2f;
            for (int i = 0; i < segments.Length; i++)
            {
                float wave = alive ? Mathf.Sin(Time.time * frequency - i * .55f) : 0f;
                segments[i].localPosition = rests[i] + Vector3.right * wave * (.1f + i * .035f);
                segments[i].localRotation = segmentRotations[i] * Quaternion.Euler(0f, wave * (3f + i * .7f), 0f);
            }
            if (jaw) jaw.localRotation = Quaternion.Euler(alive ? state == Brain.Telegraph ? 22f : state == Brain.Strike ? 32f : 9f + Mathf.Sin(elapsed * 3f) * 3f : 18f, 0f, 0f);
        }
    }
}
