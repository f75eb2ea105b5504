/*
 * Runs a large boss creature's server-side combat behaviour and animates its claws and tail on
 * every peer. Configure hides the host item's own visuals, builds a prefab visual and five trigger
 * hit zones, chains presentation, physics and corpse setup, then attaches the brain. On the
 * server, the brain runs a timed action state machine each physics step: it picks a target, steers
 * a rigidbody over ground found by downward raycasts, and damages players inside regions set per
 * action. Every Enter call pushes the action to the presentation component, which broadcasts it
 * four times a second. Non-server instances receive it through Receive, and Register must run
 * before any broadcast is sent or received.
 */
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    /// <summary>
    /// Server-side behaviour. Actions chain through Enter with fixed durations, and distance,
    /// cooldown and stuck checks in FixedUpdate can cut an action short.
    /// </summary>
    internal sealed class ColossalShrimpBrain : MonoBehaviour
    {
        /// <summary>
        /// Declaration order is significant: the byte value of each action is sent to clients,
        /// where 3, 4, 5 and 6 are read as Windup, Claw, Charge and Tail.
        /// </summary>
        private enum Action { Intro, Approach, Circle, Windup, Claw, Charge, Tail, Dive, Emerge, Slam, Recover }
        private Creature _creature;
        private Rigidbody _rig;
        private Player _target;
        private Rigidbody[] _bodies;
        private Action _action;
        /// <summary>
        /// Ranges from 1 to 3 and is recomputed from hit points each physics step.
        /// </summary>
        private int _phase = 1;
        /// <summary>
        /// Its parity picks which side the next unstick sidestep turns toward.
        /// </summary>
        private int _rescues;
        /// <summary>
        /// Time at which the current action expires and the switch in FixedUpdate picks the next
        /// one.
        /// </summary>
        private float _until;
        private float _nextTarget;
        private float _nextSample;
        /// <summary>
        /// Counts consecutive one-second samples in which the creature barely moved while trying to
        /// move fast.
        /// </summary>
        private float _stuck;
        private float _rescueAt;
        private float _attackStart;
        private Vector3 _arena;
        private Vector3 _lastPosition;
        /// <summary>
        /// Heading frozen when a Claw or Windup starts, so the following Charge runs straight
        /// rather than tracking the target.
        /// </summary>
        private Vector3 _lockedDirection;
        private float _nextClose;
        private float _nextCharge;
        private float _nextRetreat;
        private float _unstickUntil;
        private Vector3 _unstickDirection;
        private float _nextAvoid;
        private Vector3 _avoidDirection;
        /// <summary>
        /// Set by ReleasedFromRod and consumed on the next FixedUpdate, which repositions the
        /// creature near this player.
        /// </summary>
        private Player _caughtPlayer;
        /// <summary>
        /// Players already damaged by the current action; Enter clears it, so one action hits a
        /// given player at most once.
        /// </summary>
        private readonly HashSet<Player> _hit = new HashSet<Player>();
        internal int Phase => _phase;

        /// <summary>
        /// Throws before touching the item when the prefab is missing. The original renderers,
        /// colliders and animators are switched off and hinge motors stopped, so only the
        /// instantiated prefab shows; its renderers and the new zones are then handed to
        /// FaunaPack.Write under the item's field names.
        /// </summary>
        internal static void Configure(Item item, GameObject prefab)
        {
            if (!prefab) throw new System.InvalidOperationException("Missing ColossalShrimp.prefab");
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var animator in item.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (var joint in item.GetComponentsInChildren<HingeJoint>(true)) joint.useMotor = false;
            var visual = Object.Instantiate(prefab, item.transform, false);
            visual.name = "Colossal Shrimp visual";
            var renderers = new List<Renderer>(visual.GetComponentsInChildren<Renderer>(true));
            FaunaPack.Write(item, "_renderers", renderers);
            FaunaPack.Write(item, "_skinRenderers", new List<Renderer>());
            var zones = new List<Collider>();
            // Boxes are in item-local space, with the claws mirrored on x. The presentation later
            // finds the claw and tail zones by these exact names, so renaming them breaks the
            // reparenting.
            AddZone(item, zones, "Body", new Vector3(0, 0, -2), new Vector3(3.8f, 2.3f, 7));
            AddZone(item, zones, "Head", new Vector3(0, .3f, 2), new Vector3(3.3f, 2.4f, 2.9f));
            AddZone(item, zones, "LeftClaw", new Vector3(-3.5f, .2f, 4.4f), new Vector3(2.1f, 1.5f, 4));
            AddZone(item, zones, "RightClaw", new Vector3(3.5f, .2f, 4.4f), new Vector3(2.1f, 1.5f, 4));
            AddZone(item, zones, "Tail", new Vector3(0, -.2f, -6.5f), new Vector3(4, 1, 2));
            FaunaPack.Write(item, "_worldColliders", zones.ToArray());
            // Resized to the same box as the Body zone and made a trigger; this is skipped when
            // the pickup collider is not a BoxCollider.
            var main = FaunaPack.Read<Collider>(item, "_pickUpCollider") as BoxCollider;
            if (main)
            {
                main.center = new Vector3(0, 0, -2);
                main.size = new Vector3(3.8f, 2.3f, 7);
                main.isTrigger = true;
            }
            // Must come after AddZone and the prefab instantiation, because the presentation
            // reparents those renderers and zone colliders by name.
            ColossalShrimpPresentation.Configure(item);
            FaunaBossPhysics.Configure(item);
            FaunaBossCorpse.Configure(item);
            item.gameObject.AddComponent<ColossalShrimpBrain>();
        }

        /// <summary>
        /// Makes a child on the item's layer holding a trigger box, and appends it to the list
        /// passed in.
        /// </summary>
        private static void AddZone(Item item,List<Collider> result,string name,Vector3 center,Vector3 size)
        {
            var zone = new GameObject("Shrimp " + name + " hit zone");
            zone.transform.SetParent(item.transform,false);
            zone.transform.localPosition = center;
            zone.layer = item.gameObject.layer;
            var box = zone.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
            result.Add(box);
        }

        /// <summary>
        /// Starts with a 3 second Intro. The first retreat may not happen before 10 seconds and the
        /// first charge before 4. The arena marker is the steering goal whenever no player is
        /// targeted.
        /// </summary>
        private void Start()
        {
            _creature = GetComponent<Creature>(); _rig = _creature.Rig;
            _arena = FaunaPack.Instance.Marker("JALTANIX_ColossalShrimp_ArenaCenter");
            _lastPosition = transform.position; Enter(Action.Intro, 3);
            _nextRetreat = Time.time + 10; _nextCharge = Time.time + 4;
            _bodies = GetComponentsInChildren<Rigidbody>(true);
        }

        /// <summary>
        /// Resets the expiry time, the attack start used by the damage delay and the Emerge arc,
        /// and the hit set. It then forwards the action and duration to the presentation component
        /// on the same object, which must exist.
        /// </summary>
        private void Enter(Action action, float duration)
        {
            _action = action; _until = Time.time + duration; _attackStart = Time.time; _hit.Clear();
            GetComponent<ColossalShrimpPresentation>().SetServerAction((byte)action, duration);
        }

        /// <summary>
        /// Sweeps a 1.3 radius sphere from 1.5 above the point. A hit counts as blocking unless it
        /// is a walkable slope (normal.y of at least .55) and ground at the end lies within
        /// distance*1.5+.35 vertically. Example: distance 4, a ramp with normal.y .8 and ground 5 m
        /// higher gives a limit of 6.35, so the path is not blocked.
        /// </summary>
        private bool Blocked(Vector3 point,Vector3 direction,float distance)
        {
            return Physics.SphereCast(point + Vector3.up * 1.5f, 1.3f, direction, out var hit, distance,
                GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
                && !(hit.normal.y >= .55f && Ground(point + direction * distance, out var next)
                && Mathf.Abs(next.y - point.y) <= distance * 1.5f + .35f);
        }
        /// <summary>
        /// Casts 100 m down from 35 above the point. It fails on no hit, on surfaces steeper than
        /// normal.y .55, or on hits more than .4 below the water height, and then leaves grounded
        /// at the input point. On success it returns a height 1.3 above the hit.
        /// </summary>
        internal static bool Ground(Vector3 point, out Vector3 grounded)
        {
            grounded = point; if (!Physics.Raycast(point + Vector3.up * 35, Vector3.down, out var hit, 100, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) || hit.normal.y < .55f || hit.point.y < WaterManager.WaterHeight - .4f) return false;
            grounded = hit.point + Vector3.up * 1.3f; return true;
        }
        /// <summary>
        /// True exactly when Ground succeeds, that is, on walkable land not under the water line.
        /// </summary>
        private bool Deep(Vector3 point)
        {
            return Ground(point, out _);
        }
        /// <summary>
        /// Tries turns of growing size, alternating sides, and returns the first one clear for 10 m
        /// with ground 10 m out. It returns zero when every turn fails, and the caller then drops
        /// planar motion and only holds height.
        /// </summary>
        private Vector3 Avoid(Vector3 position,Vector3 wanted)
        {
            foreach (var angle in new[] { 45f, -45f, 85f, -85f, 135f, -135f, 180f })
            {
                var turned = Quaternion.Euler(0, angle, 0) * wanted;
                if (!Blocked(position, turned, 10) && Deep(position + turned * 10)) return turned;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Accepts the target's sprint speed only between 1 and 30 exclusive. With no target, an
        /// out-of-range value or a lookup exception, it returns 7.5.
        /// </summary>
        private float TargetSprintSpeed()
        {
            try
            {
                if (_target && _target.Movement)
                {
                    float speed = FaunaPack.Read<float>(_target.Movement, "_sprintSpeed");
                    if (speed > 1f && speed < 30f) return speed;
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogWarning("[JALTANIX] Shrimp sprint-speed lookup fallback: " + exc.GetType().Name);
            }
            return 7.5f;
        }

        /// <summary>
        /// Runs only on the server for a live creature that is not being destroyed and not on a
        /// rod.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_creature || !_rig || !_creature.IsServerInitialized || _creature._hp.Value <= 0 || _creature.IsDestroying) return;
            if (_creature.AttachedRod) return;
            // When no combat point is found, it returns and retries next step with _caughtPlayer
            // kept. On success it teleports, zeroes velocity, retakes local simulation, targets
            // that player and plays a short Intro.
            if (_caughtPlayer)
            {
                if (!TryCombatPoint(_caughtPlayer, out var safe)) return;
                _rig.position = safe; transform.position = safe;
                _rig.linearVelocity = Vector3.zero; _rig.angularVelocity = Vector3.zero;
                _creature.RigidbodySync.StartSimulateLocal(default, default);
                _target = _caughtPlayer; _caughtPlayer = null;
                _lastPosition = safe; _stuck = 0; Enter(Action.Intro, 1.2f);
            }
            // When the position is NaN, infinite or 50 m below the arena, it snaps to ground at
            // the arena centre and skips this step. If the arena has no ground, nothing moves and
            // the check repeats next step.
            var hazardPosition = _rig.position;
            if (float.IsNaN(hazardPosition.x) || float.IsNaN(hazardPosition.y) || float.IsNaN(hazardPosition.z)
                || float.IsInfinity(hazardPosition.x) || float.IsInfinity(hazardPosition.y)
                || float.IsInfinity(hazardPosition.z) || hazardPosition.y < _arena.y - 50)
            {
                if (Ground(_arena, out var recovery))
                {
                    _rig.position = recovery;
                    _rig.linearVelocity = Vector3.zero;
                    Debug.LogWarning("[JALTANIX] Shrimp invalid-world recovery: " + hazardPosition);
                }
                return;
            }
            FaunaBossPhysics.Stabilize(_rig, _bodies);
            float now = Time.time, dt = Time.fixedDeltaTime;
            _ = WaterManager.WaterHeight;
            if (!_creature.RigidbodySync.IsSimulatedLocal) _creature.RigidbodySync.StartSimulateLocal(default, default);
            // Kinematic bodies get no steering or attacks.
            if (_rig.isKinematic) return;
            // Example: 150000 hp gives phase 2; exactly 215000 also gives phase 2; 100000 gives
            // phase 3.
            int phase = _creature._hp.Value > 215000 ? 1 : (_creature._hp.Value > 100000 ? 2 : 3);
            if (phase != _phase) { _phase = phase; Debug.Log("[TORTENEX DLC JALTANIX] Colossal Shrimp phase " + phase); }
            // Retargets every .35 s to the nearest player at any range. A null result makes the
            // creature steer toward the arena.
            if (now >= _nextTarget) { _nextTarget = now + .35f; _target = FaunaPack.Nearest(transform.position, float.MaxValue); }
            Vector3 position = _rig.position, toTarget = (_target ? _target.Transform.position : _arena) - position; toTarget.y = 0;
            float distance = toTarget.magnitude;
            // Within .1 m of the goal, the current facing stands in for a direction.
            Vector3 toward = distance > .1f ? toTarget / distance : transform.forward;
            // These distance triggers run before the timer switch, so they can cut Approach or
            // Circle short. Claw needs range under 10 and has a 2.3 s cooldown.
            if (_action == Action.Approach && distance < 10 && now >= _nextClose) { _lockedDirection = toward; _nextClose = now + 2.3f; Enter(Action.Claw, .8f); }
            if (distance > 18 && _action == Action.Circle) Enter(Action.Approach, 10);
            // Within 18 m, every 10 to 16 s, it backs off in Circle, which expires into Slam;
            // moving beyond 18 m ends Circle early.
            if (distance < 18 && (_action == Action.Approach || _action == Action.Recover) && now >= _nextRetreat)
            { _nextRetreat = now + Random.Range(10f, 16f); Enter(Action.Circle, 1.4f); }
            // A charge needs 12 m or more of range, the cooldown elapsed, a clear sweep up to 16 m
            // and ground 10 m ahead. Phase 3 shortens the next cooldown from 5-8 s to 4-6 s.
            if (_action == Action.Approach && distance >= 12 && now >= _nextCharge && !Blocked(position, toward, Mathf.Min(distance, 16)) && Deep(position + toward * 10))
            { _lockedDirection = toward; _nextCharge = now + Random.Range(_phase == 3 ? 4f : 5f, _phase == 3 ? 6f : 8f); Enter(Action.Windup, .8f); }
            // Expiry chain: Windup to Charge to Recover, Circle or Emerge to Slam, and Claw to
            // Tail only in phase 3. Recover and Intro return to an Approach of 8-12 s.
            if (now >= _until) switch (_action)
                {
                    case Action.Intro: case Action.Recover: Enter(Action.Approach, Random.Range(8f, 12f)); break;
                    case Action.Approach: Enter(Action.Approach, 10); break;
                    case Action.Circle: Enter(Action.Slam, 1); break;
                    case Action.Windup: Enter(Action.Charge, 1.25f); break;
                    case Action.Dive: Enter(Action.Emerge, 1.2f); break;
                    case Action.Emerge: Enter(Action.Slam, 1); break;
                    case Action.Charge: Enter(Action.Recover, .95f); break;
                    case Action.Claw: if (_phase == 3) Enter(Action.Tail, .9f); else Enter(Action.Recover, .8f); break;
                    default: Enter(Action.Recover, .8f); break;
                }
            float targetSprint = TargetSprintSpeed();
            // Example with the 7.5 fallback: the chase runs at 6 in phase 1 and 6.75 in phase 3,
            // and a phase 3 charge runs at 22.5.
            float chaseSpeed = targetSprint * (_phase == 3 ? .90f : (_phase == 2 ? .85f : .80f));
            Vector3 desired = toward; float planarSpeed = chaseSpeed;
            // Stands still but turns toward the locked heading when one is set.
            if (_action == Action.Intro || _action == Action.Windup)
            { planarSpeed = 0; desired = _lockedDirection.sqrMagnitude > .1f ? _lockedDirection : toward; }
            // Faces away from the target and walks off at 4.
            if (_action == Action.Circle) { desired = -toward; planarSpeed = 4; }
            if (_action == Action.Charge)
            {
                desired = _lockedDirection;
                planarSpeed = targetSprint * (_phase == 3 ? 3.0f : 2.6f);
            }
            if (_action == Action.Claw || _action == Action.Tail || _action == Action.Slam) planarSpeed = 5;
            if (_action == Action.Recover) planarSpeed = 1.5f;
            if (_action == Action.Dive) planarSpeed = 3;
            if (_action == Action.Emerge) planarSpeed = 3;
            // Looks ahead 4 m plus one step. The avoid direction is recomputed at most every .35 s
            // and reused in between. A charge that meets an obstacle ends at once in Recover.
            if (Blocked(position, desired, 4 + planarSpeed * dt) || !Deep(position + desired * 5))
            {
                if (now >= _nextAvoid)
                {
                    _avoidDirection = Avoid(position, desired);
                    _nextAvoid = now + .35f;
                }
                desired = _avoidDirection;
                if (_action == Action.Charge) { Enter(Action.Recover, .95f); planarSpeed = 0; }
            }
            // For the first 1.6 s of an unstick it only turns toward the sidestep, then moves at 3
            // for the last second.
            if (now < _unstickUntil) { desired = _unstickDirection; planarSpeed = now < _unstickUntil - 1 ? 0 : 3; }
            bool hasGround = Ground(position, out var ground);
            // Lets the target height climb at most 1.2 m per probe. Example: ground at 10 and
            // ground ahead at 11.5 give 11.2.
            if (hasGround && planarSpeed > 0 && Ground(position + desired * Mathf.Max(.8f, planarSpeed * dt), out var aheadGround))
                ground.y = Mathf.Max(ground.y, Mathf.Min(aheadGround.y, ground.y + 1.2f));
            // Without ground below, only the vertical correction runs.
            if (!hasGround)
            { planarSpeed = 0; desired = Vector3.zero; }
            float groundY = hasGround ? ground.y : position.y;
            if (_action == Action.Dive) groundY -= .4f;
            // Emerge lifts along a sine arc that peaks 2.5 m up at .6 s.
            if (_action == Action.Emerge) groundY += Mathf.Sin(Mathf.Clamp01((now - _attackStart) / 1.2f) * Mathf.PI) * 2.5f;
            if (desired.sqrMagnitude > .01f)
            {
                // A turn rate of 12 degrees per second keeps a charge nearly straight.
                float turnSpeed = _action == Action.Charge ? 12f : 155f;
                var wanted = Quaternion.LookRotation(desired, Vector3.up);
                var rotation = Quaternion.RotateTowards(_rig.rotation, wanted, turnSpeed * dt);
                _rig.MoveRotation(rotation);
                Vector3 forward = rotation * Vector3.forward;
                // Scaling forward speed by alignment stops sideways drift while the body is still
                // turning.
                float alignment = Mathf.Clamp01(Vector3.Dot(forward, desired));
                // The vertical spring has gain 8 and is clamped to between -12 and 14. Example: 1
                // m below the target height gives 8 m/s upward.
                Vector3 wantedVelocity = forward * (planarSpeed * alignment)
                    + Vector3.up * Mathf.Clamp((groundY - position.y) * 8, -12f, 14f);
                _rig.linearVelocity = Vector3.MoveTowards(_rig.linearVelocity, wantedVelocity,
                    (_action == Action.Charge ? 60 : 25) * dt);
            }
            else _rig.linearVelocity = Vector3.MoveTowards(_rig.linearVelocity,
                Vector3.up * Mathf.Clamp((groundY - position.y) * 8, -12f, 14f), 25 * dt);
            // Gravity stays off because the spring above holds the height. Angular velocity is
            // zeroed so only MoveRotation turns the body.
            _rig.useGravity = false; _rig.linearDamping = 0; _rig.angularVelocity = Vector3.zero;
            // Damage starts .25 s into an action and is suppressed during an unstick. The values
            // are 28 for Claw, 42 for Charge, 30 for Tail and 45 for Slam.
            if (now - _attackStart > .25f)
            {
                int hurt = _action == Action.Claw ? 28 : (_action == Action.Charge ? 42 : (_action == Action.Tail ? 30 : (_action == Action.Slam ? 45 : 0)));
                if (hurt > 0 && now >= _unstickUntil)
                    foreach (var player in PlayerManager.AlivePlayers)
                        if (player && !_hit.Contains(player))
                        {
                            // Regions in creature-local space: Tail covers z from -8 to 1 with |x|
                            // under 6, Slam a 10 m radius, and Claw or Charge z from 1 to 9 with
                            // |x| under 5. All require |y| under 5 and clear line of sight through
                            // level geometry.
                            var local = transform.InverseTransformPoint(player.Transform.position);
                            if (((_action == Action.Tail && local.z < 1 && local.z > -8 && Mathf.Abs(local.x) < 6)
                                || (_action == Action.Slam && local.sqrMagnitude < 100)
                                || (_action != Action.Tail && _action != Action.Slam && local.z > 1 && local.z < 9 && Mathf.Abs(local.x) < 5))
                                && Mathf.Abs(local.y) < 5 && !Physics.Linecast(position, player.Transform.position, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                            {
                                // A charge ends on its first hit. The knockback is 18 horizontally
                                // away from the creature plus 7 upward.
                                _hit.Add(player); if (_action == Action.Charge) Enter(Action.Recover, .95f);
                                Vector3 direction = player.Transform.position - position; direction.y = 0;
                                Server.Instance.HitPlayer(player,hurt,direction.normalized*18+Vector3.up*7,
                                    player.Transform.position,(byte)3,null);
                            }
                        }
            }
            // Samples once per second: under .5 m of horizontal movement while a target exists and
            // speed exceeds 4 counts as stuck. Four such samples, with 6 s since the last rescue,
            // trigger a sidestep alternating between +70 and -70 degrees.
            if (now >= _nextSample)
            {
                Vector3 moved = position - _lastPosition; moved.y = 0;
                _stuck = (moved.sqrMagnitude < .25f && _target && planarSpeed > 4) ? _stuck + 1 : 0;
                _lastPosition = position; _nextSample = now + 1;
                if (_stuck >= 4 && now > _rescueAt)
                {
                    _unstickDirection = Avoid(position, Quaternion.Euler(0, _rescues++ % 2 == 0 ? 70 : -70, 0) * toward);
                    _unstickUntil = now + 2.6f; _rescueAt = now + 6; _stuck = 0; Enter(Action.Approach, 10);
                }
            }
        }
        /// <summary>
        /// Only the server records the player; the move happens on the next FixedUpdate.
        /// </summary>
        internal void ReleasedFromRod(Player player)
        {
            if (player && GetComponent<Creature>().IsServerInitialized) _caughtPlayer = player;
        }
        /// <summary>
        /// Searches rings at 14, 19, 24 and 29 m around the player, with 16 spokes 22.5 degrees
        /// apart, and returns the first match, nearest ring first. A spot needs ground at its
        /// centre and at four corners at ±4 x and ±6 z, a height spread of at most 1.2, no level
        /// geometry in a body-sized box and no live player within 10 m.
        /// </summary>
        internal static bool TryCombatPoint(Player player, out Vector3 point)
        {
            point = Vector3.zero; if (!player) return false;
            for (int ring = 0; ring < 4; ring++) for (int spoke = 0; spoke < 16; spoke++)
            {
                var candidate = player.Transform.position + Quaternion.Euler(0, spoke * 22.5f, 0) * Vector3.forward * (14 + ring * 5);
                if (!Ground(candidate, out var ground)) continue;
                bool level = true; float lowest = ground.y, highest = ground.y;
                foreach (var offset in new[] { new Vector3(-4, 0, -6), new Vector3(4, 0, -6), new Vector3(-4, 0, 6), new Vector3(4, 0, 6) })
                {
                    if (!Ground(candidate + offset, out var sample)) { level = false; break; }
                    lowest = Mathf.Min(lowest, sample.y); highest = Mathf.Max(highest, sample.y);
                }
                if (!level || highest - lowest > 1.2f || Physics.CheckBox(
                    ground, new Vector3(4.8f, 1.15f, 7.5f), Quaternion.identity,
                    GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
                    || System.Linq.Enumerable.Any(PlayerManager.AlivePlayers, p => p && Vector3.Distance(p.Transform.position, ground) < 10)) continue;
                point = ground;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Animates claw and tail pivots from an action byte and its start time. The server sets these
    /// through SetServerAction, and other peers set them from broadcasts.
    /// </summary>
    internal sealed class ColossalShrimpPresentation : MonoBehaviour
    {
        /// <summary>
        /// Set by Register and cleared by Shutdown. Without it, nothing is broadcast.
        /// </summary>
        private static NetworkManager _manager;
        /// <summary>
        /// Maps network object ids to live instances so that incoming broadcasts reach the right
        /// creature.
        /// </summary>
        private static readonly Dictionary<int, ColossalShrimpPresentation> Live = new Dictionary<int, ColossalShrimpPresentation>();
        private Transform _left, _right, _tail;
        private Creature _creature;
        private NetworkObject _network;
        private byte _action;
        private float _started, _duration, _nextSend;
        /// <summary>
        /// The write and read lambdas must keep the same field order: int, byte, float, float.
        /// </summary>
        internal static void Register(NetworkManager manager)
        {
            _manager = manager;
            GenericWriter<ShrimpPose>.SetWrite((w, p) => { w.WriteInt32(p.Object); w.WriteUInt8Unpacked(p.Action); w.WriteSingle(p.Elapsed); w.WriteSingle(p.Duration); });
            GenericReader<ShrimpPose>.SetRead(r => new ShrimpPose { Object = r.ReadInt32(), Action = r.ReadUInt8Unpacked(), Elapsed = r.ReadSingle(), Duration = r.ReadSingle() });
            manager.ClientManager.RegisterBroadcast<ShrimpPose>(Receive);
        }
        internal static void Shutdown()
        {
            if (_manager) _manager.ClientManager.UnregisterBroadcast<ShrimpPose>(Receive);
            _manager = null;
            Live.Clear();
        }
        /// <summary>
        /// Ignores unknown or destroyed ids and the server's own instance. It rejects action bytes
        /// above 11, NaN elapsed values and durations outside (0, 10]. The start time is back-dated
        /// by the reported elapsed time, clamped to 0-10, so the animation phase matches the
        /// server's.
        /// </summary>
        private static void Receive(ShrimpPose pose, Channel channel)
        {
            if (!Live.TryGetValue(pose.Object, out var shrimp) || !shrimp || shrimp._creature.IsServerInitialized) return;
            if (pose.Action > 11 || float.IsNaN(pose.Elapsed) || pose.Duration <= 0 || pose.Duration > 10) return;
            shrimp._action = pose.Action; shrimp._started = Time.time - Mathf.Clamp(pose.Elapsed, 0, 10); shrimp._duration = pose.Duration;
        }
        /// <summary>
        /// Positions are in item-local space. Claw renderers go to the left or right pivot by the
        /// side of their bounds centre, and reparenting keeps world positions, so nothing jumps
        /// visually.
        /// </summary>
        internal static void Configure(Item item)
        {
            var left = new GameObject("Shrimp Left claw pivot").transform; left.SetParent(item.transform, false); left.localPosition = new Vector3(-2.1f, .1f, 1.8f);
            var right = new GameObject("Shrimp Right claw pivot").transform; right.SetParent(item.transform, false); right.localPosition = new Vector3(2.1f, .1f, 1.8f);
            var tail = new GameObject("Shrimp Tail pivot").transform; tail.SetParent(item.transform, false); tail.localPosition = new Vector3(0, 0, -4.8f);
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.name.StartsWith("Claw ")) renderer.transform.SetParent(item.transform.InverseTransformPoint(renderer.bounds.center).x < 0 ? left : right, true);
                if (renderer.name.StartsWith("Tail fan")) renderer.transform.SetParent(tail, true);
            }
            foreach (var collider in item.GetComponentsInChildren<Collider>(true))
            {
                if (collider.name == "Shrimp LeftClaw hit zone") collider.transform.SetParent(left, true);
                if (collider.name == "Shrimp RightClaw hit zone") collider.transform.SetParent(right, true);
                if (collider.name == "Shrimp Tail hit zone") collider.transform.SetParent(tail, true);
            }
            item.gameObject.AddComponent<ColossalShrimpPresentation>();
        }
        /// <summary>
        /// Pivots are found by the names given in Configure, and the instance is registered under
        /// its network object id.
        /// </summary>
        private void Start()
        {
            _creature = GetComponent<Creature>(); _network = GetComponent<NetworkObject>();
            _left = transform.Find("Shrimp Left claw pivot"); _right = transform.Find("Shrimp Right claw pivot"); _tail = transform.Find("Shrimp Tail pivot");
            Live[_network.ObjectId] = this;
        }
        /// <summary>
        /// Setting _nextSend to 0 forces a broadcast on the next LateUpdate, so clients see action
        /// changes without waiting the full .25 s.
        /// </summary>
        internal void SetServerAction(byte action, float duration)
        {
            _action = action; _started = Time.time; _duration = duration; _nextSend = 0;
        }
        /// <summary>
        /// On the server, it broadcasts the pose every .25 s over the unreliable channel.
        /// </summary>
        private void LateUpdate()
        {
            if (!_creature || !_left) return;
            if (_creature.IsServerInitialized && _manager && Time.time >= _nextSend)
            {
                _nextSend = Time.time + .25f;
                _manager.ServerManager.Broadcast(new ShrimpPose { Object = _network.ObjectId, Action = _action, Elapsed = Time.time - _started, Duration = _duration }, true, Channel.Unreliable);
            }
            // t is progress from 0 to 1, with a floor of .1 s on the duration to avoid dividing by
            // zero.
            float t = Mathf.Clamp01((Time.time - _started) / Mathf.Max(.1f, _duration));
            // Windup (3) closes the claws smoothly and reaches forward, Claw (4) reopens them with
            // a reach arc, and Charge (5) holds full reach. Example: at t=.5, Tail (6) swings 55
            // degrees; other actions get a ±3 degree idle sway.
            float claw = _action == 3 ? Mathf.SmoothStep(0, 1, t) : (_action == 4 ? 1 - Mathf.SmoothStep(0, 1, t) : 0);
            float reach = _action == 3 ? Mathf.SmoothStep(0, 1, t) : (_action == 5 ? 1 : (_action == 4 ? Mathf.Sin(t * Mathf.PI) : 0));
            float tail = _action == 6 ? Mathf.Sin(t * Mathf.PI) * 55 : Mathf.Sin(Time.time * 2) * 3;
            // Dead creatures hold slightly opened claws with no reach or tail swing.
            if (_creature._hp.Value <= 0) { claw = -.5f; reach = 0; tail = 0; }
            _left.localRotation = Quaternion.Euler(-30 * claw, 45 * reach, -8 * claw);
            _right.localRotation = Quaternion.Euler(-30 * claw, -45 * reach, 8 * claw);
            _tail.localRotation = Quaternion.Euler(0, tail, 0);
        }
        /// <summary>
        /// Removes the entry only when it still points to this instance, so a newer object
        /// registered under the same id stays.
        /// </summary>
        private void OnDestroy() { if (_network && Live.TryGetValue(_network.ObjectId, out var shrimp) && shrimp == this) Live.Remove(_network.ObjectId); }
    }
}
