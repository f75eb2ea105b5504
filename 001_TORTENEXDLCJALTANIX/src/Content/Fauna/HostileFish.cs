/*
 * Turns selected fish creatures into server-driven attackers that chase, leap at and bite players.
 * Each creature gets a motor whose constructor saves its original physics settings and registers
 * it in a static map keyed by its RigidbodySync. Tick is then run each physics step and drives a
 * state machine: circle home, chase the nearest player, wind up, leap on a ballistic arc solved by
 * HostileFishTuning.TryLaunch, recover, and hop back to water if stranded. A shared per-player
 * reservation table spaces out leaps by different fish at the same player, and Release or Dispose
 * put the saved physics settings back.
 */
using System;
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    /// <summary>
    /// One motor per creature. It holds that creature's saved rigidbody, child-body and joint
    /// settings so that Release can undo what Activate changes.
    /// </summary>
    internal sealed class HostileFishMotor
    {
        /// <summary>
        /// Swim circles home with no target, Chase closes in, Prepare is the wind-up before a jump,
        /// Leap is airborne, Recover follows a leap or landing, and Return hops a stranded fish
        /// back toward water.
        /// </summary>
        internal enum Motion
        {
            Swim,
            Chase,
            Prepare,
            Leap,
            Recover,
            Return
        }

        /// <summary>
        /// Filled by the constructor and emptied by Dispose, so TryGet can find a motor from only
        /// its RigidbodySync.
        /// </summary>
        private static readonly Dictionary<RigidbodySync, HostileFishMotor> motors
            = new Dictionary<RigidbodySync, HostileFishMotor>();
        /// <summary>
        /// Maps a target player's ObjectId to the time before which no other fish may reserve an
        /// attack on that player.
        /// </summary>
        private static readonly Dictionary<int, float> groupReady
            = new Dictionary<int, float>();

        private readonly Creature fish;
        private readonly Rigidbody rig;
        private readonly RigidbodySync sync;
        private readonly FishAttackProfile profile;
        /// <summary>
        /// Includes inactive children and the root rigidbody itself. The two bool arrays below
        /// share its indices.
        /// </summary>
        private readonly Rigidbody[] bodies;
        private readonly bool[] extraGravity;
        private readonly bool[] extraKinematic;
        /// <summary>
        /// These three arrays line up by index, so jointConnections[i] is what Release reattaches
        /// to joints[i].
        /// </summary>
        private readonly HingeJoint[] joints;
        private readonly Rigidbody[] jointBodies;
        private readonly Rigidbody[] jointConnections;
        /// <summary>
        /// Collider used to place the mouth, size the bite radius and cast the ground test. It may
        /// be null, and every use checks for that.
        /// </summary>
        private readonly Collider core;
        private readonly bool coreTrigger;
        private readonly Vector3 mouthLocal;
        private readonly Vector3 home;
        private readonly float biteRadius;
        private readonly float originalDamping;
        private readonly float originalAngularDamping;
        private readonly RigidbodyConstraints originalConstraints;
        private readonly CollisionDetectionMode originalDetection;
        private readonly bool originalGravity;
        /// <summary>
        /// Preallocated buffers for the NonAlloc queries in Contact, so at most 16 hits are
        /// examined per query.
        /// </summary>
        private readonly RaycastHit[] sweep = new RaycastHit[16];
        private readonly Collider[] overlaps = new Collider[16];
        /// <summary>
        /// Mouth position from the previous tick. It is the start of each sweep and the origin of
        /// the line-of-sight test in Touch.
        /// </summary>
        private Vector3 previousMouth;
        /// <summary>
        /// Last in-water position seen outside Leap and Return. Recover swims back to it, and
        /// FindWater falls back to it.
        /// </summary>
        private Vector3 lastWater;
        private Vector3 returnPoint;
        private Vector3 launchOrigin;
        private Vector3 launchAim;
        private Player target;
        /// <summary>
        /// started and until form the state timer written by Set. Tick and Flight compare Time.time
        /// against until.
        /// </summary>
        private float started;
        private float until;
        /// <summary>
        /// Next time Acquire runs, which throttles retargeting to every 0.3 seconds.
        /// </summary>
        private float acquireAt;
        private float nextAttackAt;
        private float returnAt;
        private float flightTime;
        private bool active;
        /// <summary>
        /// True once this leap has dealt damage or can no longer do so. Touch refuses to hit while
        /// it is set.
        /// </summary>
        private bool struck;
        /// <summary>
        /// Set when a return hop is launched, so the first grounded tick afterwards schedules the
        /// pause before the next hop.
        /// </summary>
        private bool returnHop;

        internal Motion State { get; private set; }
        internal Player Target => target;
        internal Vector3 Aim => launchAim;
        internal Vector3 Origin => launchOrigin;
        internal float Elapsed => Time.time - started;
        /// <summary>
        /// Floored at 0.05 so callers dividing by it never get zero.
        /// </summary>
        internal float Duration => Mathf.Max(0.05F, until - started);
        internal bool Active => active;
        internal int AttackCycles;
        internal int DamageHits;
        internal bool IsFree => Free(fish);

        /// <summary>
        /// The fish must have a tuned ID, be alive, not be in teardown, and not be held, in an
        /// inventory, on a rod or carried by a bird. Tick releases the motor whenever this fails.
        /// </summary>
        internal static bool Free(Creature c)
        {
            return c && HostileFishTuning.Contains(c.ID) && c._hp.Value > 0 &&
                !c.IsDestroying && !c.IsDeinitializing && !c.SyncedHolder &&
                !c.IsInInventory && !c.AttachedRod && !c.BirdHolder;
        }

        internal static bool TryGet(RigidbodySync s, out HostileFishMotor motor)
        {
            motor = null;
            return s && motors.TryGetValue(s, out motor);
        }

        /// <summary>
        /// Reads home and all original settings before anything is changed, because Activate only
        /// runs later from Tick. profile stays null for an untuned ID, but Tick stops at Free
        /// before using it.
        /// </summary>
        internal HostileFishMotor(Creature creature)
        {
            fish = creature;
            rig = creature.Rig;
            sync = creature.RigidbodySync;
            profile = HostileFishTuning.Get(creature.ID);
            home = rig.position;
            lastWater = home;
            returnPoint = home;
            originalDamping = rig.linearDamping;
            originalAngularDamping = rig.angularDamping;
            originalConstraints = rig.constraints;
            originalDetection = rig.collisionDetectionMode;
            originalGravity = rig.useGravity;
            bodies = creature.GetComponentsInChildren<Rigidbody>(true);
            extraGravity = new bool[bodies.Length];
            extraKinematic = new bool[bodies.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                extraGravity[i] = bodies[i].useGravity;
                extraKinematic[i] = bodies[i].isKinematic;
            }
            Fish f = creature as Fish;
            // Only Fish instances have hinge joints. Any other creature gets empty arrays, so the
            // joint loops do nothing.
            joints = f ? f._joints.ToArray() : new HingeJoint[0];
            jointBodies = new Rigidbody[joints.Length];
            jointConnections = new Rigidbody[joints.Length];
            for (int i = 0; i < joints.Length; i++)
                if (joints[i])
                {
                    jointBodies[i] = joints[i].GetComponent<Rigidbody>();
                    jointConnections[i] = joints[i].connectedBody;
                }
            // Picks the first non-null collider as a fallback, but a hull collider with one of the
            // listed names replaces it and ends the search.
            foreach (Collider collider in FaunaPack.Read<Collider[]>(creature, "_worldColliders"))
            {
                if (!collider) continue;
                if (!core) core = collider;
                if (collider.name == "Luminous hit BodyHull" ||
                    collider.name == "Luminous hit EelBody" ||
                    collider.name == "Luminous hit RayBody")
                {
                    core = collider;
                    break;
                }
            }
            if (core)
            {
                coreTrigger = core.isTrigger;
                MeshCollider mesh = core as MeshCollider;
                BoxCollider box = core as BoxCollider;
                // Takes local-space bounds from the mesh or box shape. Any other collider type is
                // treated as a unit cube around its origin.
                Bounds b = mesh && mesh.sharedMesh ? mesh.sharedMesh.bounds :
                    box ? new Bounds(box.center, box.size) : new Bounds(Vector3.zero, Vector3.one);
                // Places the mouth 80% of the way from the centre to the front face along local z.
                // For example, extents.z 0.5 puts it 0.4 forward of centre.
                Vector3 mouth = core.transform.TransformPoint(b.center +
                    Vector3.forward * b.extents.z * 0.8F);
                // Stored relative to the creature root, so Mouth can rebuild it from the rigidbody
                // pose each step.
                mouthLocal = creature.transform.InverseTransformPoint(mouth);
                // Example: extents.x 0.4 at scale 1 gives 0.26. A wide body at 2.0 gives 1.3,
                // which is clamped to 0.85.
                biteRadius = Mathf.Clamp(b.extents.x * core.transform.lossyScale.x * 0.65F, 0.18F, 0.85F);
            }
            else
            {
                mouthLocal = Vector3.forward * 0.5F;
                biteRadius = 0.3F;
            }
            // Registering the same sync again replaces the earlier motor in the map.
            motors[sync] = this;
        }

        private Vector3 Mouth => rig.position + rig.rotation * mouthLocal;

        /// <summary>
        /// Zero damping keeps the velocity steering and the ballistic launch speeds from being
        /// slowed by drag. Tick reapplies it every step.
        /// </summary>
        internal void ApplyDamping()
        {
            if (active && !rig.isKinematic)
            {
                rig.linearDamping = 0F;
                rig.angularDamping = 0F;
            }
        }

        /// <summary>
        /// Rotation is frozen so physics cannot spin the fish, which leaves MoveRotation in Rotate
        /// as the only thing that turns it. Child bodies become kinematic and joints are detached
        /// so the fish moves as one rigid body.
        /// </summary>
        private void Activate()
        {
            active = true;
            rig.constraints = RigidbodyConstraints.FreezeRotationX |
                RigidbodyConstraints.FreezeRotationY |
                RigidbodyConstraints.FreezeRotationZ;
            rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rig.interpolation = RigidbodyInterpolation.Interpolate;
            for (int i = 0; i < bodies.Length; i++)
            {
                if (!bodies[i] || bodies[i] == rig) continue;
                bodies[i].useGravity = false;
                if (!bodies[i].isKinematic) bodies[i].isKinematic = true;
            }
            for (int i = 0; i < joints.Length; i++)
            {
                if (!joints[i]) continue;
                joints[i].useMotor = false;
                if (jointBodies[i] != rig) joints[i].connectedBody = null;
            }
            if (core) core.isTrigger = false;
            // Stagger adds between 0 and 0.35 seconds, so the first attack can come 0.35 to 0.70
            // seconds after activation.
            nextAttackAt = Time.time + 0.35F + HostileFishTuning.Stagger(fish.ObjectId, 0);
            Set(Motion.Swim, 0.1F);
            previousMouth = Mouth;
        }

        /// <summary>
        /// The active flag makes repeat calls harmless. Setting struck blocks any hit still pending
        /// from the current leap.
        /// </summary>
        internal void Release()
        {
            if (!active) return;
            active = false;
            target = null;
            struck = true;
            if (rig)
            {
                rig.useGravity = originalGravity;
                rig.constraints = originalConstraints;
                rig.collisionDetectionMode = originalDetection;
                rig.linearDamping = originalDamping;
                rig.angularDamping = originalAngularDamping;
            }
            for (int i = 0; i < joints.Length; i++)
                if (joints[i]) joints[i].connectedBody = jointConnections[i];
            for (int i = 0; i < bodies.Length; i++)
            {
                if (!bodies[i] || bodies[i] == rig) continue;
                bodies[i].useGravity = extraGravity[i];
                bodies[i].isKinematic = extraKinematic[i];
            }
            if (core) core.isTrigger = coreTrigger;
        }

        internal void Dispose()
        {
            Release();
            if (!ReferenceEquals(sync, null)) motors.Remove(sync);
            // Reservations are dropped once no motors remain, so stale entries do not outlive
            // every fish.
            if (motors.Count == 0) groupReady.Clear();
        }

        private void Set(Motion state, float seconds)
        {
            State = state;
            started = Time.time;
            until = started + seconds;
        }

        /// <summary>
        /// Runs only on the server, once per fixed step, because steering divides by
        /// Time.fixedDeltaTime. Leap and Return handle themselves first, and any dry state becomes
        /// Recover. In water, Recover swims back, then targeting picks Swim or Chase.
        /// </summary>
        internal void Tick()
        {
            if (!fish || !fish.IsServerInitialized)
                return;
            if (!Free(fish))
            {
                Release();
                return;
            }
            // If the motor is not yet active, or the body is not simulated locally or is
            // kinematic, FrostboundSimulation.Ensure must succeed or this tick is skipped.
            if (!active || !sync.IsSimulatedLocal || rig.isKinematic)
                if (!FrostboundSimulation.Ensure(fish))
                    return;
            if (!active)
                Activate();
            ApplyDamping();
            // Clears any spin each step, so rotation only comes from Rotate.
            rig.angularVelocity = Vector3.zero;
            float now = Time.time;
            bool grounded = Grounded();
            // With the water surface at 0, a fish at y 0.1 counts as wet and one at 0.2 does not.
            // Standing on ground never counts as wet.
            bool wet = rig.position.y < WaterManager.WaterHeight + 0.15F && !grounded;
            if (wet && State != Motion.Leap && State != Motion.Return) lastWater = rig.position;

            // Leap and Return run their own logic whether wet or dry.
            if (State == Motion.Leap) { Flight(wet, grounded); return; }
            if (State == Motion.Return) { Return(wet, grounded); return; }
            // A fish out of water falls under gravity in Recover. After the recovery time it
            // starts hopping home, but only once it is on the ground.
            if (!wet)
            {
                rig.useGravity = true;
                if (State != Motion.Recover) Set(Motion.Recover, profile.Recovery);
                if (now >= until && grounded) BeginReturn();
                Rotate(rig.linearVelocity);
                return;
            }
            rig.useGravity = false;
            // After splashdown, swims slowly toward lastWater at a quarter of chase speed, then
            // returns to chasing.
            if (State == Motion.Recover)
            {
                Swim(lastWater, profile.Chase * 0.25F, false);
                if (now >= until) Set(Motion.Chase, 0.1F);
                return;
            }

            if (now >= acquireAt)
            {
                acquireAt = now + 0.3F;
                Acquire();
            }
            if (!target)
            {
                if (State != Motion.Swim) Set(Motion.Swim, 1F);
                // Circles home at a radius of 5, one lap taking about 30 seconds (2π / 0.21).
                Swim(home + new Vector3(Mathf.Sin(now * 0.21F) * 5F, 0F,
                    Mathf.Cos(now * 0.21F) * 5F), profile.Chase * 0.45F, false);
                return;
            }
            Vector3 delta = target.Transform.position - rig.position;
            float flat = Flat(delta);
            // During the wind-up it creeps nose-down toward the player. If Launch fails when the
            // timer ends, it goes back to a short Chase.
            if (State == Motion.Prepare)
            {
                Swim(target.Transform.position, profile.Chase * 0.12F, true);
                if (now >= until && !Launch()) Set(Motion.Chase, 0.2F);
                return;
            }
            if (State != Motion.Chase) Set(Motion.Chase, 0.1F);
            Swim(target.Transform.position, profile.Chase, false);
            Vector3 towardHorizontal = delta;
            towardHorizontal.y = 0F;
            // All of these must hold: the cooldown is over, the player is within Range
            // horizontally and at most MaxRise above, the fish is no deeper than 0.7 below the
            // surface, and it faces the player within about 49° (cos 0.65). The launch path must
            // be clear. Reserve comes last because it writes groupReady.
            if (now >= nextAttackAt && flat <= profile.Range && delta.y <= profile.MaxRise &&
                rig.position.y >= WaterManager.WaterHeight - 0.7F &&
                Vector3.Dot(fish.transform.forward, towardHorizontal.normalized) > 0.65F &&
                ClearLaunch() && Reserve())
            {
                // Provisional values for the wind-up. Launch overwrites both.
                launchAim = target.Transform.position;
                launchOrigin = rig.position;
                Set(Motion.Prepare, profile.Prepare);
            }
        }

        /// <summary>
        /// Picks the nearest living, initialised player within the profile's Acquire radius,
        /// comparing squared distances. Players more than 180 from home are ignored. The target is
        /// null when none qualify.
        /// </summary>
        private void Acquire()
        {
            target = null;
            float range = profile.Acquire * profile.Acquire;
            foreach (Player player in PlayerManager.AlivePlayers)
            {
                if (!player || !player.IsServerInitialized || player.Vitals.Health <= 0) continue;
                if ((player.Transform.position - home).sqrMagnitude > 180F * 180F) continue;
                float d = (player.Transform.position - rig.position).sqrMagnitude;
                if (d < range) { range = d; target = player; }
            }
        }

        /// <summary>
        /// Example: Prepare 0.24 plus spacing 0.28 means the next fish cannot reserve the same
        /// player for 0.52 seconds. A reservation is kept even if the launch that follows fails.
        /// </summary>
        private bool Reserve()
        {
            int id = target.ObjectId;
            float ready;
            if (groupReady.TryGetValue(id, out ready) && Time.time < ready) return false;
            groupReady[id] = Time.time + profile.Prepare + profile.GroupSpacing;
            return true;
        }

        /// <summary>
        /// Requires 1.1 of open headroom above the fish on the level layer.
        /// </summary>
        private bool ClearLaunch()
        {
            return !Physics.Linecast(rig.position, rig.position + Vector3.up * 1.1F,
                (int)GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Steers by matching velocity. The heading turns by at most Turn degrees per second, and
        /// pack fish wobble up to ±12° with a phase set by ObjectId. Depth is Depth below the
        /// surface, or 0.32 below it when a target exists and the goal is within Range + 5. A wall
        /// ahead deflects the heading along it and cuts speed to 55%.
        /// </summary>
        private void Swim(Vector3 goal, float speed, bool preparing)
        {
            Vector3 intent = goal - rig.position; intent.y = 0F;
            Vector3 wished = intent.sqrMagnitude > 0.1F ? intent.normalized : fish.transform.forward;
            if (!preparing && profile.Archetype == FishArchetype.Pack)
                wished = Quaternion.Euler(0F, Mathf.Sin(Time.time * 2F + fish.ObjectId) * 12F, 0F) * wished;
            wished = Vector3.RotateTowards(FlatDirection(fish.transform.forward), wished,
                profile.Turn * Mathf.Deg2Rad * Time.fixedDeltaTime, 0F);
            float targetY = target && Flat(intent) < profile.Range + 5F
                ? WaterManager.WaterHeight - 0.32F : WaterManager.WaterHeight - profile.Depth;
            RaycastHit blocked;
            if (Physics.Raycast(rig.position + Vector3.up * 0.2F, wished, out blocked,
                    Mathf.Max(1.2F, speed * 0.35F), (int)GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
            {
                wished = Vector3.ProjectOnPlane(wished, blocked.normal); wished.y = 0F;
                // When heading straight into a wall leaves almost no sliding direction, the fish
                // turns along the wall, to a side picked by ObjectId parity.
                if (wished.sqrMagnitude < 0.1F)
                    wished = Vector3.Cross(blocked.normal, Vector3.up) * (fish.ObjectId % 2 == 0 ? 1F : -1F);
                wished.Normalize(); speed *= 0.55F;
            }
            Vector3 desired = wished * speed;
            // Vertical speed is 4 times the depth error, capped at 0.65 × Chase. Example: Chase
            // 6.2 caps it at about 4.03, and being 0.5 too deep gives 2 upward.
            desired.y = Mathf.Clamp((targetY - rig.position.y) * 4F,
                -profile.Chase * 0.65F, profile.Chase * 0.65F);
            // Computes the acceleration that would reach the desired velocity in one step.
            // Example: an error of 2 with dt 0.02 gives 100, which is clamped to Acceleration
            // (14.88 for Chase 6.2).
            Vector3 force = (desired - rig.linearVelocity) / Time.fixedDeltaTime;
            rig.AddForce(Vector3.ClampMagnitude(force, profile.Acceleration), ForceMode.Acceleration);
            Rotate(preparing ? FlatDirection(intent) + Vector3.down * 0.3F : rig.linearVelocity);
        }

        /// <summary>
        /// Solves the arc three times, because the mouth offset depends on the fish's facing at
        /// arrival, and that facing depends on the solved velocity. Each pass aims the mouth rather
        /// than the body centre at the player. The Leap timer gets 0.65 seconds beyond the flight
        /// time as a margin.
        /// </summary>
        private bool Launch()
        {
            if (!target || target.Vitals.Health <= 0 || !ClearLaunch()) return false;
            Vector3 position = rig.position, targetVelocity = target.Rigidbody.linearVelocity;
            FishLaunch solved = new FishLaunch();
            float gravity = Mathf.Abs(Physics.gravity.y);
            Vector3 offset = rig.rotation * mouthLocal;
            for (int i = 0; i < 3; i++)
            {
                Vector3 destination = target.Transform.position - position - offset;
                if (!HostileFishTuning.TryLaunch(profile, destination.x, destination.y, destination.z,
                    targetVelocity.x, targetVelocity.z, gravity, out solved)) return false;
                // Velocity at the end of the flight is (X, Y − g·t, Z), so the offset is rotated
                // to that descending pose.
                offset = Along(new Vector3(solved.X, solved.Y - gravity * solved.Time, solved.Z)) * mouthLocal;
            }
            launchOrigin = Mouth;
            launchAim = target.Transform.position + new Vector3(solved.LeadX, 0F, solved.LeadZ);
            flightTime = solved.Time;
            struck = false;
            AttackCycles++;
            returnHop = false;
            Set(Motion.Leap, solved.Time + 0.65F);
            previousMouth = Mouth;
            rig.useGravity = true;
            // Velocity is set directly, not added as a force, so the arc follows the solution
            // exactly under gravity with zero damping.
            rig.linearVelocity = new Vector3(solved.X, solved.Y, solved.Z);
            return true;
        }

        /// <summary>
        /// Bites can land from HitStart until HitTail past the planned flight time. previousMouth
        /// is updated after Contact, so each sweep covers exactly one step. The leap ends on
        /// landing after 0.12 seconds with no strong upward speed, on falling back into water after
        /// the flight time, or on timeout.
        /// </summary>
        private void Flight(bool wet, bool grounded)
        {
            rig.useGravity = true;
            Rotate(rig.linearVelocity);
            if (!struck && Elapsed >= profile.HitStart && Elapsed <= flightTime + profile.HitTail)
                Contact();
            previousMouth = Mouth;
            if ((Elapsed > 0.12F && grounded && rig.linearVelocity.y < 1F) ||
                (wet && Elapsed >= flightTime && rig.linearVelocity.y < 0F) ||
                Time.time >= until)
            {
                struck = true;
                nextAttackAt = Time.time + profile.Cooldown +
                    HostileFishTuning.Stagger(fish.ObjectId, AttackCycles);
                Set(Motion.Recover, profile.Recovery);
            }
        }

        /// <summary>
        /// Speeds under 0.2 (0.04 squared) leave rotation unchanged, which avoids jitter when
        /// nearly still.
        /// </summary>
        private void Rotate(Vector3 velocity)
        {
            if (velocity.sqrMagnitude < 0.04F) return;
            rig.MoveRotation(Quaternion.RotateTowards(rig.rotation, Along(velocity),
                profile.Turn * 1.5F * Time.fixedDeltaTime));
        }

        /// <summary>
        /// When horizontal speed is below 0.05, adds 0.05 along the current facing so LookRotation
        /// never gets a purely vertical direction. For example, velocity (0, −3, 0) gives a
        /// nose-down pitch just short of 90° that keeps the old heading.
        /// </summary>
        private Quaternion Along(Vector3 velocity)
        {
            if (Flat(velocity) < 0.05F)
            {
                Vector3 f = FlatDirection(fish.transform.forward);
                velocity.x = f.x * 0.05F; velocity.z = f.z * 0.05F;
            }
            return Quaternion.LookRotation(velocity.normalized, Vector3.up);
        }

        /// <summary>
        /// Casts down from the core's centre just past its bottom. The hit only counts on slopes
        /// with normal.y above 0.4 and on surfaces no more than 0.25 below the water level, so
        /// submerged seabed is not ground.
        /// </summary>
        private bool Grounded()
        {
            if (!core) return false;
            Bounds b = core.bounds;
            RaycastHit hit;
            return Physics.Raycast(b.center, Vector3.down, out hit,
                b.extents.y + 0.18F, (int)GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) &&
                hit.normal.y > 0.4F && hit.point.y >= WaterManager.WaterHeight - 0.25F;
        }

        /// <summary>
        /// The sweep catches players passed between steps at leap speed, and the overlap catches
        /// players already touching the mouth. Both loops stop once a hit sets struck.
        /// </summary>
        private void Contact()
        {
            Vector3 mouth = Mouth, movement = mouth - previousMouth;
            float distance = movement.magnitude;
            if (distance > 0.001F)
            {
                int c = Physics.SphereCastNonAlloc(previousMouth, biteRadius, movement / distance,
                    sweep, distance, (int)GameInfo.PlayerLayers, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < c && !struck; i++) Touch(sweep[i].collider, sweep[i].point);
            }
            int o = Physics.OverlapSphereNonAlloc(mouth, biteRadius, overlaps,
                (int)GameInfo.PlayerLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < o && !struck; i++) Touch(overlaps[i], overlaps[i].ClosestPoint(mouth));
        }

        /// <summary>
        /// Deals one hit per leap. A level-layer line from the previous mouth position to the
        /// contact point blocks bites through walls.
        /// </summary>
        private void Touch(Collider collider, Vector3 point)
        {
            if (!collider || !fish.IsServerInitialized || !Free(fish) || struck) return;
            Player player = PlayerManager.GetPlayerFromBodyPart(collider.transform);
            if (!player || !player.IsServerInitialized || player.Vitals.Health <= 0) return;
            if (Physics.Linecast(previousMouth, point, (int)GameInfo.LevelLayer,
                QueryTriggerInteraction.Ignore)) return;
            struck = true;
            DamageHits++;
            // Knockback is 30% of the fish's velocity capped at 6, plus 1 upward. At speed 20 that
            // gives 6 along the flight plus 1 up.
            Vector3 force = Vector3.ClampMagnitude(rig.linearVelocity * 0.3F, 6F) + Vector3.up;
            Server.Instance.RpcLogic___HitPlayer___2449261505(player, profile.Damage, force,
                point, (byte)WeaponID.EnemyFishHit, null);
        }

        /// <summary>
        /// Waits 0.2 seconds before the first hop. The Return state's own timer is not read by
        /// Return.
        /// </summary>
        private void BeginReturn()
        {
            struck = true;
            returnHop = false;
            returnAt = Time.time + 0.2F;
            Set(Motion.Return, 1F);
            FindWater();
        }

        /// <summary>
        /// Tests 60 points on rings of radius 2, 8, 14, 20 and 26 at 30° steps. A point is rejected
        /// when a downward ray finds level geometry no more than 0.7 below the water surface,
        /// meaning land or shallows. A ray that finds nothing leaves the point valid. The nearest
        /// valid point wins, with lastWater as the fallback.
        /// </summary>
        private void FindWater()
        {
            float best = float.MaxValue;
            Vector3 result = lastWater;
            for (int ring = 0; ring < 5; ring++)
                for (int step = 0; step < 12; step++)
                {
                    float angle = step * Mathf.PI / 6F, distance = 2F + ring * 6F;
                    Vector3 candidate = rig.position + new Vector3(
                        Mathf.Sin(angle) * distance, 0F, Mathf.Cos(angle) * distance);
                    candidate.y = WaterManager.WaterHeight - 0.35F;
                    RaycastHit hit;
                    if (Physics.Raycast(new Vector3(candidate.x,
                        Mathf.Max(rig.position.y + 2F, WaterManager.WaterHeight + 2F), candidate.z),
                        Vector3.down, out hit, 80F, (int)GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) &&
                        hit.point.y >= WaterManager.WaterHeight - 0.7F) continue;
                    float score = (candidate - rig.position).sqrMagnitude;
                    if (score < best) { best = score; result = candidate; }
                }
            returnPoint = result;
        }

        /// <summary>
        /// Hops across land toward water. Airborne it only turns to face its motion. On landing it
        /// brakes horizontally, and after the pause it launches a hop toward a freshly found water
        /// point. Falling into water ends the return with a half-length Recover.
        /// </summary>
        private void Return(bool wet, bool grounded)
        {
            rig.useGravity = true;
            if (wet && rig.linearVelocity.y <= 0F)
            {
                lastWater = rig.position;
                rig.useGravity = false;
                Set(Motion.Recover, profile.Recovery * 0.5F);
                return;
            }
            if (!grounded) { Rotate(rig.linearVelocity); return; }
            // The first grounded tick after a hop sets the next pause to 0.55 seconds plus
            // stagger.
            if (returnHop)
            {
                returnHop = false;
                returnAt = Time.time + 0.55F + HostileFishTuning.Stagger(fish.ObjectId, AttackCycles);
            }
            Vector3 velocity = rig.linearVelocity;
            rig.AddForce(new Vector3(-velocity.x * 7F, 0F, -velocity.z * 7F), ForceMode.Acceleration);
            if (Time.time < returnAt) return;
            FindWater();
            Vector3 direction = FlatDirection(returnPoint - rig.position);
            // Horizontal speed is 1.4 × distance, capped at 5, so water 2 away gives 2.8. The
            // upward speed is 5.5. The 1.2-second wait keeps the fish from hopping again before it
            // leaves the ground.
            rig.linearVelocity = direction * Mathf.Min(5F, Flat(returnPoint - rig.position) * 1.4F) +
                Vector3.up * 5.5F;
            returnHop = true;
            returnAt = Time.time + 1.2F;
        }

        /// <summary>
        /// Horizontal length, ignoring y.
        /// </summary>
        private static float Flat(Vector3 v) { return Mathf.Sqrt(v.x * v.x + v.z * v.z); }
        /// <summary>
        /// Falls back to world forward when the vector is almost vertical.
        /// </summary>
        private static Vector3 FlatDirection(Vector3 v)
        {
            v.y = 0F;
            return v.sqrMagnitude > 0.001F ? v.normalized : Vector3.forward;
        }
    }

    /// <summary>
    /// Per-species tuning, read as the motor uses it: Chase is a speed, Range and Acquire are
    /// distances, Prepare, Recovery and Cooldown are seconds, Turn is degrees per second, and Depth
    /// is the cruise distance below the surface.
    /// </summary>
    internal sealed class FishAttackProfile
    {
        internal readonly byte Id;
        internal readonly FishArchetype Archetype;
        internal readonly int Damage;
        internal readonly float Chase, Range, LaunchSpeed, ArcHeight, Lead;
        internal readonly float Prepare, Recovery, Cooldown, Turn, Depth, Acquire;
        internal readonly float Acceleration, GroupSpacing;
        /// <summary>
        /// These three are the same for every species. HitStart and HitTail are seconds and bound
        /// the bite window.
        /// </summary>
        internal readonly float MaxRise = 9F, HitStart = 0.04F, HitTail = 0.14F;

        internal FishAttackProfile(byte id, FishArchetype archetype, int damage, float chase, float range,
            float launch, float arc, float lead, float prepare, float recovery, float cooldown,
            float turn, float depth, float acquire)
        {
            Id = id; Archetype = archetype; Damage = damage; Chase = chase; Range = range;
            LaunchSpeed = launch; ArcHeight = arc; Lead = lead; Prepare = prepare; Recovery = recovery;
            Cooldown = cooldown; Turn = turn; Depth = depth; Acquire = acquire;
            // Acceleration limit is derived as 2.4 × Chase, so Chase 6.2 gives 14.88.
            Acceleration = chase * 2.4F;
            GroupSpacing = id >= 204 ? 0.28F : 0.32F;
        }
    }

    internal static class HostileFishTuning
    {
        /// <summary>
        /// Argument order matches the FishAttackProfile constructor.
        /// </summary>
        private static FishAttackProfile P(byte id, FishArchetype a, int damage, float chase, float range,
            float speed, float arc, float lead, float prepare, float recovery, float cooldown,
            float turn, float depth, float acquire)
        {
            return new FishAttackProfile(id, a, damage, chase, range, speed, arc, lead, prepare,
                recovery, cooldown, turn, depth, acquire);
        }

        /// <summary>
        /// Get indexes this table by id − 204, so entries must stay in consecutive ID order.
        /// </summary>
        internal static readonly FishAttackProfile[] Island7 = new[]
        {
            P(204, FishArchetype.Pack, 5, 6.2F, 4.2F, 13F, 0.30F, 0.10F, 0.24F, 0.65F, 1.6F, 220F, 0.65F, 36F),
            P(205, FishArchetype.Pack, 7, 5.6F, 4.8F, 13F, 0.45F, 0.12F, 0.32F, 0.80F, 2.2F, 200F, 0.75F, 42F),
            P(206, FishArchetype.Fast, 13, 8.2F, 7.0F, 19F, 0.38F, 0.17F, 0.30F, 0.80F, 3.4F, 190F, 1.10F, 48F),
            P(207, FishArchetype.Ambush, 10, 6.4F, 6.2F, 18F, 0.55F, 0.15F, 0.38F, 1.00F, 2.5F, 180F, 1.50F, 54F),
            P(208, FishArchetype.Heavy, 17, 7.0F, 7.5F, 16F, 1.15F, 0.15F, 0.48F, 1.15F, 3.8F, 145F, 0.90F, 60F)
        };

        /// <summary>
        /// Indexed by id − 120, so entries must stay in consecutive ID order.
        /// </summary>
        internal static readonly FishAttackProfile[] Island8 = new[]
        {
            P(120, FishArchetype.Fast, 7, 9.0F, 7.5F, 21F, 0.36F, 0.20F, 0.26F, 0.70F, 1.7F, 220F, 0.8F, 65F),
            P(121, FishArchetype.Fast, 10, 10.2F, 8.0F, 23F, 0.40F, 0.24F, 0.24F, 0.72F, 1.9F, 235F, 0.85F, 65F),
            P(122, FishArchetype.Ambush, 18, 7.6F, 7.6F, 23F, 0.52F, 0.22F, 0.34F, 1.05F, 2.2F, 190F, 1.4F, 65F),
            P(123, FishArchetype.Fast, 14, 10.5F, 8.8F, 24F, 0.60F, 0.22F, 0.30F, 0.85F, 2.1F, 200F, 0.9F, 65F),
            P(124, FishArchetype.Heavy, 23, 7.3F, 8.2F, 18F, 1.45F, 0.18F, 0.55F, 1.45F, 2.7F, 115F, 1.2F, 65F),
            P(125, FishArchetype.Ambush, 24, 7.9F, 8.0F, 23F, 0.85F, 0.24F, 0.42F, 1.20F, 2.4F, 160F, 1.6F, 65F),
            P(126, FishArchetype.Heavy, 24, 6.8F, 7.8F, 16F, 1.65F, 0.17F, 0.62F, 1.65F, 3.1F, 100F, 1.4F, 65F),
            P(127, FishArchetype.Heavy, 24, 7.4F, 8.5F, 18F, 1.25F, 0.20F, 0.50F, 1.35F, 2.6F, 130F, 1.1F, 95F)
        };

        /// <summary>
        /// Must cover exactly the ranges Get handles, or Free would accept a fish whose profile is
        /// null.
        /// </summary>
        internal static bool Contains(byte id)
        {
            return (id >= 204 && id <= 208) || (id >= 120 && id <= 127);
        }

        internal static FishAttackProfile Get(byte id)
        {
            if (id >= 204 && id <= 208) return Island7[id - 204];
            if (id >= 120 && id <= 127) return Island8[id - 120];
            return null;
        }

        /// <summary>
        /// Deterministic per fish and per attack cycle, from 0 up to but not including 0.35
        /// seconds. Example: objectId 1, cycle 0 gives 397 % 1009 = 397, so about 0.138 seconds.
        /// </summary>
        internal static float Stagger(int objectId, int cycle)
        {
            uint value = unchecked((uint)(objectId * 397 ^ cycle * 7919));
            float fraction = (value % 1009u) / 1009F;
            return fraction * 0.35F;
        }

        /// <summary>
        /// Adds lead of Lead seconds of player motion, with player speed capped at 9. Example: vx
        /// 12 is scaled by 0.75, and Lead 0.1 gives 0.9. It then picks an upward speed that peaks
        /// ArcHeight above the target and uses the descending root of the flight time. It fails
        /// when the time falls outside 0.1–4 seconds or the horizontal speed exceeds LaunchSpeed.
        /// </summary>
        internal static bool TryLaunch(FishAttackProfile p, float dx, float dy, float dz, float vx, float vz,
            float gravity, out FishLaunch launch)
        {
            launch = new FishLaunch();
            if (p == null || !Finite(dx) || !Finite(dy) || !Finite(dz) || !Finite(vx) || !Finite(vz) ||
                !Finite(gravity) || gravity < 0.1F || dy > p.MaxRise)
                return false;
            float speed = (float)Math.Sqrt(vx * vx + vz * vz);
            float fraction = speed > 9F ? 9F / speed : 1F;
            launch.LeadX = vx * fraction * p.Lead;
            launch.LeadZ = vz * fraction * p.Lead;
            dx += launch.LeadX;
            dz += launch.LeadZ;
            // Example: g 9.81, dy 0, ArcHeight 0.3 gives Y ≈ 2.43 and Time ≈ 0.49. A dx of 4 then
            // needs X ≈ 8.1, which is within a LaunchSpeed of 13.
            launch.Y = (float)Math.Sqrt(2F * gravity * (Math.Max(0F, dy) + p.ArcHeight));
            launch.Time = (launch.Y + (float)Math.Sqrt(Math.Max(0F, launch.Y * launch.Y - 2F * gravity * dy))) / gravity;
            launch.X = dx / launch.Time;
            launch.Z = dz / launch.Time;
            return launch.Time > 0.1F && launch.Time < 4F &&
                launch.X * launch.X + launch.Z * launch.Z <= p.LaunchSpeed * p.LaunchSpeed;
        }

        /// <summary>
        /// Rejects NaN and both infinities before any square root or division uses the input.
        /// </summary>
        private static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }
    }
}
