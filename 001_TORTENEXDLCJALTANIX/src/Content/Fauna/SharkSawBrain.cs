/*
 * Drives a saw-nosed predator creature in water. A static setup step puts a custom model on an
 * item and hides the item's stock visuals, colliders, animators and joint motors. It rebuilds one
 * trigger pickup box and six solid hurtbox zones from the model's visible bounds, and finds the
 * saw and tail transforms by name. At runtime FixedUpdate runs only on a server-initialized,
 * locally simulated body: it picks the nearest player, steps a chase/prepare/dive/ram/saw/recover
 * state machine, and turns the result into rigidbody velocity and rotation. Static raycast helpers
 * test for land, blocked paths and clear breach arcs. Update animates the saw, tail and motor
 * sound on clients.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
    internal sealed class SharkSawBrain : MonoBehaviour
    {
        /// <summary>
        /// Walks from `from` toward the target in 0.5-unit flat steps and stops at the first sample
        /// over land. If land starts closer than 4 units, or no sample is over land, it returns
        /// false and `point` stays at the target. Otherwise the point lies 8 units past the first
        /// land sample, capped at the target, at the target's height. Example: target 30 away,
        /// first land at 12, so the point is 20 along the line.
        /// </summary>
        static bool ShoreAttackPoint(Vector3 from, Vector3 target, float water, out Vector3 point)
        {
            point=target; var dir=target-from; dir.y=0f; float distance=dir.magnitude; if(distance<1f) return false; dir/=distance;
            // The loop runs to distance+0.5, but Min clamps each sample, so the last samples sit
            // on the target itself.
            for(float p=0f;p<=distance+0.5f;p+=0.5f) if(TargetOnLand(from+dir*Mathf.Min(p,distance),water))
            {
                if(p<4f) return false;
                point=from+dir*Mathf.Min(distance,p+8f); point.y=target.y; return true;
            }
            return false;
        }
        /// <summary>
        /// Sweeps a sphere between successive samples of the breach arc, height 22t-11t², which
        /// peaks at 11 units when t=1. It moves forward at `speed` per unit of t. This is the curve
        /// FixedUpdate flies during a breach ram, since its vertical speed 22-22t is this arc's
        /// slope. Any blocked segment fails the whole arc.
        /// </summary>
        static bool BreachClear(Vector3 from, Vector3 direction, float speed, float water)
        {
            var previous=from;
            // The 1.201 bound lets the last sample near t=1.2 pass even after float rounding over
            // 24 additions.
            for(float i=0.05f;i<=1.201f;i+=0.05f)
            {
                var candidate=from+direction*speed*i+Vector3.up*(22f*i-11f*i*i);
                var delta=candidate-previous;
                if(PathBlocked(previous,delta,delta.magnitude)) return false;
                previous=candidate;
            }
            return true;
        }
        enum State { Chase, PrepareRam, Dive, Ram, Saw, Recover }
        /// <summary>
        /// `_until` ends the current timed phase, and `_nextRam`, `_nextBreach` and `_nextHit` are
        /// cooldown times. `_lastTarget` keeps the last seen player position after the target is
        /// lost.
        /// </summary>
        Creature _creature; Rigidbody _rig; Rigidbody[] _bodies; Player _target; State _state; Vector3 _lastTarget, _ramDirection;
        Vector3 _previousPosition; float _nextTarget, _until, _nextRam, _nextHit, _nextSimulation, _stuckTime, _ramStart, _diveDeadline;
        bool _ramBreach, _shoreRam;
        /// <summary>
        /// Shore-ram waypoints: the point to land on, where the ram started, and the backing-off
        /// point the shark first swims to.
        /// </summary>
        Vector3 _attackPoint, _launchPoint, _stagingPoint;
        float _ramSpeed, _nextBreach;
        [SerializeField] Transform _saw, _tail; [SerializeField] AudioSource _motor; [SerializeField] Vector3 _sawRest;
        /// <summary>
        /// `_avoidDirection` is a sidestep heading reused until `_avoidUntil`, so the avoidance
        /// choice does not flip every physics step.
        /// </summary>
        [SerializeField] Quaternion _tailRestRotation; float _visualSpeed, _movementCheckAt, _rescueAt, _avoidUntil; Vector3 _avoidDirection;
        /// <summary>
        /// Configure must run before Start and Update, because it assigns the saw, tail, rest pose
        /// and motor fields that they read.
        /// </summary>
        internal static void Configure(Item item, GameObject prefab, AudioClip sound)
        {
            if(!item) throw new ArgumentNullException("item"); if(!prefab) throw new ArgumentNullException("prefab");
            // Collect the stock renderers before the custom model is added so only they get hidden later.
            var stockRenderers=item.GetComponentsInChildren<Renderer>(true);
            // The model is parented with an identity local transform, so its bounds line up with
            // the item root.
            var model=UnityEngine.Object.Instantiate(prefab,item.transform,false);
            if(!model) throw new InvalidOperationException("Failed to instantiate SharkSaw visual prefab"); model.name="SharkSaw custom visible model";
            model.transform.localPosition=Vector3.zero;
            model.transform.localRotation=Quaternion.identity;
            model.transform.localScale=Vector3.one;
            foreach(var t in model.GetComponentsInChildren<Transform>(true)) if(t&&t.gameObject) t.gameObject.layer=item.gameObject.layer;
            var renderers=new List<Renderer>(); foreach(var r in model.GetComponentsInChildren<Renderer>(true)) if(r) renderers.Add(r);
            // A model with no renderers is destroyed before throwing, so no invisible child is
            // left on the item.
            if(renderers.Count==0) { UnityEngine.Object.Destroy(model); throw new InvalidOperationException("SharkSaw prefab contains no renderers"); }
            // SafeWrite only logs a failure, so these renderer and mesh fields are best-effort
            // while the collider reads below throw.
            SafeWrite(item,"_renderers",renderers);
            SafeWrite(item,"_skinRenderers",new List<Renderer>());
            // Prefer the body mesh for the item's own mesh slot; fall back to the first mesh found.
            MeshFilter bodyMesh=null; foreach(var f in model.GetComponentsInChildren<MeshFilter>(true))
                if(f&&f.sharedMesh) { if(!bodyMesh) bodyMesh=f; var n=(f.name??string.Empty).ToLowerInvariant();
                    if(n.Contains("massive predator hull")||n=="body"||n.StartsWith("body")) { bodyMesh=f; break; } }
            if(bodyMesh&&bodyMesh.sharedMesh) SafeWrite(item,"_mesh",bodyMesh.sharedMesh);
            SafeWrite(item,"_inventoryMeshScale",0.3f);
            // An existing brain is reused, so running Configure twice does not add a second
            // component.
            var brain=item.GetComponent<SharkSawBrain>(); if(!brain) brain=item.gameObject.AddComponent<SharkSawBrain>();
            if(!brain) throw new InvalidOperationException("Could not attach SharkSawBrain");
            // For each part the first transform, in hierarchy order, whose lowercased name matches
            // wins; later matches are ignored.
            foreach(var t in model.GetComponentsInChildren<Transform>(true)) if(t&&t!=model.transform)
            {
                var n=(t.name??string.Empty).ToLowerInvariant();
                if(!brain._tail&&(n.Contains("tail")||n.Contains("caudal"))) brain._tail=t;
                if(!brain._saw&&(n.Contains("saw")||n.Contains("chain")||n.Contains("sprocket")||n.Contains("mechanical skull housing"))) brain._saw=t;
            }
            // These rest poses are the base that Update adds its flutter offset and tail swing to
            // each frame.
            if(brain._saw) brain._sawRest=brain._saw.localPosition;
            if(brain._tail) brain._tailRestRotation=brain._tail.localRotation;
            // The motor starts silent and not playing; Update starts it and sets volume and pitch.
            brain._motor=model.GetComponent<AudioSource>(); if(!brain._motor) brain._motor=model.AddComponent<AudioSource>();
            if(brain._motor)
            {
                brain._motor.playOnAwake=false; brain._motor.clip=sound; brain._motor.loop=true; brain._motor.spatialBlend=1f;
                brain._motor.minDistance=4f; brain._motor.maxDistance=55f; brain._motor.rolloffMode=AudioRolloffMode.Linear; brain._motor.volume=0f;
            }
            var worldColliders=FaunaPack.Read<Collider[]>(item,"_worldColliders")??new Collider[0];
            var pickup=FaunaPack.Read<Collider>(item,"_pickUpCollider"); if(!pickup) throw new InvalidOperationException("SharkSaw native pickup collider missing");
            // The old collider set is passed to ItemManager.Remove before it is disabled; the
            // rebuilt zone set is passed to ItemManager.Add further down with the same pickup.
            ItemManager.Remove(item,pickup,worldColliders);
            foreach(var c in worldColliders) if(c) c.enabled=false;
            foreach(var c in item.GetComponentsInChildren<Collider>(true)) if(c&&c!=pickup) c.enabled=false;
            Bounds visible;
            // If no usable bounds are found, a fixed box about 7.2 long centred slightly behind
            // the origin stands in.
            if(!TryVisibleBounds(item.transform,renderers,out visible)) visible=new Bounds(new Vector3(0f,0f,-0.35f),new Vector3(2.5f,1.9f,7.2f));
            var hit=pickup as BoxCollider; if(!hit) throw new InvalidOperationException("SharkSaw pickup collider is not BoxCollider");
            hit.center=visible.center;
            // Each axis grows by 18% with a floor. Example: visible size 2 x 1.5 x 8 gives 2.4
            // (floor) x 1.77 x 9.44.
            hit.size=new Vector3(Mathf.Max(2.4f,visible.size.x*1.18f),Mathf.Max(1.7f,visible.size.y*1.18f),Mathf.Max(7f,visible.size.z*1.18f));
            hit.isTrigger=true; hit.enabled=true; hit.gameObject.layer=LayerMask.NameToLayer("Item");
            // Split the visible length into consecutive hurtbox zones from tail to saw.
            var effectCollisions=new List<Collider>(); string[] names={"Tail","Rear body","Main body","Front body","Head","Saw"};
            // The six zones split the length evenly. Example: z from -4 to 4 gives a step of about
            // 1.33, with zone i centred at -4+1.33*(i+0.5).
            float z0=visible.min.z, zStep=(visible.max.z-z0)/names.Length;
            int itemPartLayer=LayerMask.NameToLayer("ItemPart");
            // NameToLayer returns -1 when no layer has that name, so the zones then take the
            // item's layer.
            for(int i=0;i<names.Length;i++) { var zone=new GameObject("SharkSaw "+names[i]+" hurtbox"){layer=itemPartLayer>=0?itemPartLayer:item.gameObject.layer,tag="Item"};
                zone.transform.SetParent(item.transform,false); var b=zone.AddComponent<BoxCollider>(); b.center=new Vector3(visible.center.x,visible.center.y,z0+zStep*(i+0.5f));
                // Zone depth is 1.24 steps, so neighbouring zones overlap and leave no gap along
                // the body.
                b.size=new Vector3(Mathf.Max(2.4f,visible.size.x*1.18f),Mathf.Max(1.7f,visible.size.y*1.18f),Mathf.Max(0.9f,zStep*1.24f));
                // Solid zones that exclude level, player and boat layers, so they take hits
                // without pushing against terrain, players or boats.
                b.isTrigger=false; b.excludeLayers=GameInfo.LevelLayer|GameInfo.PlayerLayers|GameInfo.BoatLayer; effectCollisions.Add(b); }
            FaunaPack.Write(item,"_worldColliders",effectCollisions.ToArray());
            ItemManager.Add(item,pickup,effectCollisions.ToArray());
            FaunaBossCorpse.Configure(item);
            Debug.Log("[TORTENEX DLC JALTANIX] SharkSaw hurtboxes rebuilt from visible bounds center="+visible.center+" size="+visible.size+"; hitscan="+hit.size+"; projectile zones="+effectCollisions.Count);
            if(stockRenderers!=null) foreach(var r in stockRenderers) if(r) r.enabled=false;
            // Hide stock animators and joint motors; the custom model's own animator stays.
            foreach(var a in item.GetComponentsInChildren<Animator>(true)) if(a&&a.gameObject!=model) a.enabled=false;
            foreach(var h in item.GetComponentsInChildren<HingeJoint>(true)) if(h) h.useMotor=false;
            FaunaBossPhysics.Configure(item);
        }
        /// <summary>
        /// Collects the eight corners of each non-particle renderer's mesh bounds, moves them into
        /// the root's local space and grows one box around them. It fails when there are no points
        /// or the box's squared size is at most 0.01, roughly under 0.1 across.
        /// </summary>
        static bool TryVisibleBounds(Transform root,List<Renderer> renderers,out Bounds total)
        {
            total=default(Bounds); bool hasAny=false;
            foreach(var renderer in renderers) if(renderer&&!(renderer is ParticleSystemRenderer))
            {
                Bounds local; var tr=renderer.transform;
                var filter=renderer.GetComponent<MeshFilter>(); var skinned=renderer as SkinnedMeshRenderer;
                if(filter&&filter.sharedMesh) local=filter.sharedMesh.bounds;
                else if(skinned&&skinned.sharedMesh) local=skinned.sharedMesh.bounds;
                else {
                    // Without a mesh, fall back to the renderer's world bounds.
                    var b=renderer.bounds;
                    // World bounds are axis-aligned in world space, so these corners can overstate
                    // a rotated part's extent.
                    foreach(var sx in new[]{-1f,1f}) foreach(var sy in new[]{-1f,1f}) foreach(var sz in new[]{-1f,1f})
                    { var pointR=root.InverseTransformPoint(b.center+Vector3.Scale(b.extents,new Vector3(sx,sy,sz)));
                      if(!hasAny) { total=new Bounds(pointR,Vector3.zero); hasAny=true; } else total.Encapsulate(pointR); }
                    continue;
                }
                foreach(var sx in new[]{-1f,1f}) foreach(var sy in new[]{-1f,1f}) foreach(var sz in new[]{-1f,1f})
                {
                    var point=tr.TransformPoint(local.center+Vector3.Scale(local.extents,new Vector3(sx,sy,sz)));
                    var pointR=root.InverseTransformPoint(point);
                    if(!hasAny) { total=new Bounds(pointR,Vector3.zero); hasAny=true; } else total.Encapsulate(pointR);
                }
            }
            return hasAny&&total.size.sqrMagnitude>0.01f;
        }
        /// <summary>
        /// Tries 18 candidates in order, at ranges 4.5, 6.5 and 8.5, rotated 0, ±55, ±110 and 180
        /// degrees from the direction away from `awayFrom`. Each candidate sits 4 below the water
        /// surface. It is skipped if a capsule there overlaps level geometry, or if level geometry
        /// lies within 7 below a point just above the water. The first free one is returned.
        /// </summary>
        bool TryEmergencyRescue(Vector3 pos, Vector3 awayFrom, float water, out Vector3 rescue)
        {
            // If the shark sits on the point to flee from, the direction away is taken as straight
            // behind it.
            var away=pos-awayFrom; away.y=0f; if(away.sqrMagnitude<0.01f) away=-base.transform.forward; away.Normalize();
            float[] ranges={4.5f,6.5f,8.5f}; float[] angles={0f,55f,-55f,110f,-110f,180f};
            foreach(var range in ranges) foreach(var angle in angles)
            {
                var dir=Quaternion.Euler(0f,angle,0f)*away; var candidate=pos+dir*range; candidate.y=water-4f;
                if(Physics.CheckCapsule(candidate-dir*3f,candidate+dir*3f,1.5f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) continue;
                RaycastHit hit;
                if(Physics.Raycast(new Vector3(candidate.x,water+.2f,candidate.z),Vector3.down,out hit,7f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) continue;
                rescue=candidate; return true;
            }
            rescue=Vector3.zero; return false;
        }
        /// <summary>
        /// Turns a failed field write into a warning, so Configure keeps going when an optional
        /// field cannot be set.
        /// </summary>
        static void SafeWrite(Item item,string field,object value)
        {
            try { FaunaPack.Write(item,field,value); }
            catch(Exception ex) { Debug.LogWarning("[TORTENEX DLC JALTANIX] SharkSaw optional field "+field+" skipped: "+ex.GetType().Name+" "+ex.Message); }
        }
        void Start()
        {
            // Without a Creature or rigidbody the fields stay null, and FixedUpdate's guard then
            // skips every step.
            _creature=GetComponent<Creature>(); if(!_creature) return;
            _rig=_creature.Rig; _bodies=GetComponentsInChildren<Rigidbody>(true); if(!_rig) return;
            // The first plain ram is held off for one second after start.
            _previousPosition=transform.position; _lastTarget=transform.position; _nextRam=Time.time+1f;
            // Route the motor through the mixer group of another audio source on this creature.
            foreach(var source in GetComponentsInChildren<AudioSource>(true))
                if(_motor && source!=_motor && source.outputAudioMixerGroup) { _motor.outputAudioMixerGroup=source.outputAudioMixerGroup; break; }
        }
        /// <summary>
        /// Searches three rings at radius 22, 25 and 28 around the anchor, in eight 45-degree steps
        /// starting from the player's facing. A candidate must be 18 to 32 from the player, have no
        /// level geometry from 100 above the water down to 7 below it, fit a capsule clear of level
        /// geometry, and be in line of sight from the anchor.
        /// </summary>
        internal static bool TrySpawnPosition(Player player,Vector3 anchor,out Vector3 position)
        {
            if(!player) { position=Vector3.zero; return false; }
            var forward=player.Transform.forward; forward.y=0f; if(forward.sqrMagnitude<0.01f) forward=Vector3.forward; forward.Normalize();
            // An anchor farther than 35 from the player is replaced by the player's position, so
            // the ring distances still fall in the 18-32 band.
            if(Vector3.Distance(anchor,player.Transform.position)>35f) anchor=player.Transform.position;
            for(int ring=0;ring<3;ring++) for(int step=0;step<8;step++)
            {
                var dir=Quaternion.Euler(0f,step*45f,0f)*forward; var candidate=anchor+dir*(22f+ring*3f); candidate.y=WaterManager.WaterHeight-4f;
                var playerDistance=Vector3.Distance(candidate,player.Transform.position);
                if(playerDistance<18f||playerDistance>32f) continue;
                RaycastHit shore; if(Physics.Raycast(new Vector3(candidate.x,WaterManager.WaterHeight+100f,candidate.z),Vector3.down,out shore,107f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) continue;
                if(Physics.CheckCapsule(candidate-dir*3.8f,candidate+dir*3.8f,1.7f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) continue;
                var from=anchor; from.y=candidate.y;
                if(Physics.Linecast(from,candidate,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) continue;
                position=candidate; return true;
            }
            position=Vector3.zero; return false;
        }
        /// <summary>
        /// Probes 5.5 units at 82 degrees to each side and returns the open one. When both are open
        /// it takes the side more aligned with `toward`; when both are blocked it turns straight
        /// back.
        /// </summary>
        static Vector3 ClearSide(Vector3 pos,Vector3 forward,Vector3 toward)
        {
            var left=Quaternion.Euler(0f,-82f,0f)*forward; var right=Quaternion.Euler(0f,82f,0f)*forward;
            var leftBlocked=PathBlocked(pos,left,5.5f); var rightBlocked=PathBlocked(pos,right,5.5f);
            if(leftBlocked&&!rightBlocked) return right.normalized; if(rightBlocked&&!leftBlocked) return left.normalized;
            if(!leftBlocked&&!rightBlocked) return (Vector3.Dot(left,toward)>=Vector3.Dot(right,toward)?left:right).normalized;
            return (-forward).normalized;
        }
        static bool PathBlocked(Vector3 from,Vector3 direction,float distance)
        {
            // A near-zero direction or a distance of 0.05 or less counts as unblocked, so zero
            // moves never report a hit.
            if(direction.sqrMagnitude<.01f||distance<=.05f) return false; RaycastHit hit;
            return Physics.SphereCast(from+Vector3.up*1.15f,.72f,direction.normalized,out hit,distance,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// The ray starts 5 above the water and reaches 2.5 below it, and any hit higher than 1.4
        /// below the surface counts as land. Example: with water at 0, ground at -1 is land and
        /// ground at -2 is not.
        /// </summary>
        static bool TargetOnLand(Vector3 target,float water)
        {
            RaycastHit shore;
            return Physics.Raycast(new Vector3(target.x,water+5f,target.z),Vector3.down,out shore,7.5f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)&&shore.point.y>water-1.4f;
        }
        void FixedUpdate()
        {
            // Steering runs only while the creature is alive and server-initialized, on server or
            // host.
            if(!_creature||!_rig||!_creature.RigidbodySync||!_creature.IsServerInitialized||_creature.IsDestroying||_creature._hp.Value<=0) return;
            FaunaBossPhysics.Stabilize(_rig,_bodies);
            float now=Time.time, dt=Time.fixedDeltaTime, water=WaterManager.WaterHeight;
            if(now>=_nextSimulation)
            {
                // Every half second it asks for local simulation again, and below it skips the
                // step until that simulation is active.
                _nextSimulation=now+.5f;
                if(!_creature.RigidbodySync.IsSimulatedLocal) _creature.RigidbodySync.StartSimulateLocal(default,default);
            }
            if(!_creature.RigidbodySync.IsSimulatedLocal||_rig.isKinematic) return;
            // Retargets every 0.25 s, or at once when the target is missing or dead, to the
            // nearest player within 180.
            if(now>=_nextTarget||!_target||_target.Vitals.Health<=0) { _nextTarget=now+.25f; _target=FaunaPack.Nearest(transform.position,180f); }
            var pos=_rig.position;
            if(_target) _lastTarget=_target.Transform.position;
            Vector3 aim=_lastTarget-pos; aim.y=0f; float distance=aim.magnitude;
            Vector3 waterDir=distance>.1f?aim/distance:transform.forward; waterDir.y=0f; waterDir.Normalize();
            // The look-ahead is the target distance plus 5, capped at 14, so a close target does
            // not make distant walls count.
            bool blocked=PathBlocked(pos,waterDir,Mathf.Min(distance+5,14f));
            bool shoreTarget=_target&&TargetOnLand(_lastTarget,water);
            // Saw and Recover return to Chase once their time is up. After a shore ram the shark
            // must also be back at least 0.5 under the surface and not over land.
            if((_state==State.Recover||_state==State.Saw)&&now>=_until&&(!_shoreRam||(pos.y<water-.5f&&!TargetOnLand(pos,water)))) { _state=State.Chase; _shoreRam=false; }
            // Breach setup needs a target within 30, the breach cooldown done and a clear path.
            // The staging point lies 24 beyond the attack point on the shark's side, 1.1 under the
            // surface.
            if(_state==State.Chase&&_target&&distance<=30f&&now>=_nextBreach&&!blocked)
            {
                _shoreRam=shoreTarget; _launchPoint=pos; _attackPoint=_lastTarget;
                // On failure ShoreAttackPoint leaves the attack point on the target's own
                // position.
                if(shoreTarget) ShoreAttackPoint(pos,_lastTarget,water,out _attackPoint);
                var away=pos-_attackPoint; away.y=0f; away.Normalize(); _stagingPoint=_attackPoint+away*24f; _stagingPoint.y=water-1.1f;
                _state=State.PrepareRam; _until=now+.25f; _diveDeadline=now+5f; _nextBreach=now+6.5f; _nextRam=now+3.2f;
            }
            // A plain ram fires when the shark faces within about 28 degrees of the target (cosine
            // 0.88): speed 21 for 0.7 s, with no breach.
            if(_state==State.Chase&&_target&&distance<26f&&!blocked&&now>=_nextRam&&Vector3.Dot(transform.forward,waterDir)>.88f)
            { _state=State.Ram; _shoreRam=false; _ramBreach=false; _ramDirection=waterDir; _ramSpeed=21f; _ramStart=now; _until=now+.7f; _nextRam=now+3.2f; }
            // During the shore run-up, distance and direction refer to the attack point, not the
            // player.
            if(_shoreRam&&(_state==State.PrepareRam||_state==State.Dive)) { aim=_attackPoint-pos;aim.y=0f;distance=aim.magnitude;waterDir=aim.normalized; }
            // PrepareRam lasts at least 0.25 s. A shore ram also waits until the shark is 22 or
            // more from the attack point, and gives up to Recover if the 5 s dive deadline passes
            // first.
            if(_state==State.PrepareRam&&now>=_until) { if(!_shoreRam||distance>=22f) { _state=State.Dive;_until=now+.5f;_diveDeadline=now+2.5f; } }
            if(_state==State.PrepareRam&&now>_diveDeadline) { _state=State.Recover;_until=now+2f; }
            if(_state==State.Dive&&now>=_until)
            {
                // Shore ram speed is distance/1.2 clamped to 8..28, so the jump covers the gap in
                // about the 1.2 time units of the checked arc. Example: 24 away gives 20.
                _ramDirection=waterDir; _ramSpeed=_shoreRam?Mathf.Clamp(distance/1.2f,8f,28f):22f;
                // The ram launches only when facing within about 14 degrees (cosine 0.97) and at
                // least 3 under the surface. A shore ram also needs the breach arc clear of level
                // geometry.
                if((!_shoreRam&&blocked)||now>_diveDeadline) { _state=State.Recover; _until=now+1f; }
                else if(Vector3.Dot(transform.forward,waterDir)>=0.97f&&pos.y<=water-3f&&(!_shoreRam||BreachClear(pos,waterDir,_ramSpeed,water)))
                { _state=State.Ram; _launchPoint=pos; _ramStart=now; _until=now+1.65f; _ramBreach=true; }
            }
            if(_state==State.Ram&&now>=_until) { _state=State.Recover; _until=now+1.1f; }
            var move=waterDir; float speed=_target?12.5f:5f;
            bool landAhead=TargetOnLand(pos,water);
            // The default depth is 1.1 under the surface while hunting, or 2 when idle. Over land,
            // or with a target on land, it follows the ground at 1.05 above it with a stronger
            // gain of 6. Example: 1 unit below the wanted height gives a climb of 6.
            float desiredY=_target?water-1.1f:water-2f;
            if((shoreTarget||landAhead))
            {
                RaycastHit ground;
                if(Physics.Raycast(pos+Vector3.up*8f,Vector3.down,out ground,24f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)&&ground.point.y>water-2f)
                    desiredY=ground.point.y+1.05f;
            }
            float vertical=Mathf.Clamp((desiredY-pos.y)*(shoreTarget||landAhead?6:2),-8,8);
            if(_state==State.PrepareRam) { move=-waterDir; speed=8f; vertical=Mathf.Clamp((water-1.1f-pos.y)*3f,-4f,6f); }
            // The shore run-up backs away toward the staging point rather than straight away from
            // the attack point.
            if(_state==State.PrepareRam&&_shoreRam) { move=_stagingPoint-pos; move.y=0f; move.Normalize(); speed=8f; }
            if(_state==State.Dive) { speed=1f; vertical=Mathf.Clamp((water-3.5f-pos.y)*4f,-7f,3f); }
            if(_state==State.Recover) { speed=12f; vertical=Mathf.Clamp((water-1.1f-pos.y)*3f,-7f,6f); }
            // After a shore ram the shark heads back to where it launched, or straight away from
            // the attack point once it is almost there.
            if(_state==State.Recover&&_shoreRam) { move=_launchPoint-pos; move.y=0f; if(move.sqrMagnitude>.1f) move.Normalize(); else move=-waterDir; }
            if(_state==State.Saw) speed=4f;
            // A shore ram is capped at 5 times the remaining forward distance to the landing
            // point, so it slows to a stop there. Example: 2 units left caps it at 10.
            if(_state==State.Ram) { move=_ramDirection; speed=_ramSpeed; if(_shoreRam) { var landing=_attackPoint-pos; landing.y=0f; speed=Mathf.Min(speed,Mathf.Max(0,Vector3.Dot(landing,_ramDirection))*5f); }
                // Breach vertical speed falls from 22 at launch by 22 per second, the same arc
                // BreachClear tested. The move direction is tilted up by that speed over max(8,
                // speed).
                vertical=_ramBreach?22f-22f*(now-_ramStart):Mathf.Clamp((water-1f-pos.y)*3f,-4f,4f); if(_ramBreach) { move=(move+Vector3.up*(vertical/Mathf.Max(8,speed))).normalized; } }
            // `waterAhead` is true when level geometry lies within 6 below the shark's height at a
            // point 6 ahead.
            bool waterAhead=Physics.Raycast(pos+waterDir*6f+Vector3.up*8f,Vector3.down,14f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore);
            // While chasing or sawing, a blocked path, or geometry ahead when the target is not on
            // land, swaps to a held sidestep at speed 7.
            if((_state==State.Chase||_state==State.Saw)&&(blocked||(!shoreTarget&&waterAhead)))
            { if(now>=_avoidUntil) { _avoidDirection=ClearSide(pos,waterDir,aim); _avoidUntil=now+1.2f; } move=_avoidDirection; speed=7f; }
            // A blocked path turns aside; a blocked ram is abandoned.
            if(PathBlocked(pos,move,(_state==State.Ram&&_shoreRam?1:6)+speed*dt))
            { if(now>=_avoidUntil) { _avoidDirection=ClearSide(pos,move,aim); _avoidUntil=now+1.2f; } move=_avoidDirection; speed=5f;
                vertical=Mathf.Clamp((water-1.1f-pos.y)*3f,-3f,6f); if(_state==State.Ram) { _state=State.Recover;_until=now+1.2f; } }
            // Only the ram keeps a vertical tilt in its heading; every other state steers flat.
            if(_state!=State.Ram) { move.y=0f; move.Normalize(); }
            // After a shore ram, climb clear of the terrain below.
            RaycastHit shoreBelow;
            if(_state==State.Recover&&_shoreRam&&Physics.Raycast(pos+Vector3.up*10f,Vector3.down,out shoreBelow,30f,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)&&shoreBelow.point.y>water-2f)
                vertical=Mathf.Max(vertical,Mathf.Clamp((shoreBelow.point.y+2f-pos.y)*5f,-2f,8f));
            // Turning is limited to 100 degrees per second in Ram and 110 otherwise.
            var want=Quaternion.RotateTowards(_rig.rotation,Quaternion.LookRotation(move,Vector3.up),(_state==State.Ram?100:110)*dt);
            var heading=want*Vector3.forward; heading.y=0f; heading.Normalize();
            // Speed scales with how well the heading matches the wanted move, from 0.15 when
            // turned 90 degrees or more up to 1 when aligned. Example: 60 degrees off gives a
            // factor of 0.575.
            speed*=Mathf.Lerp(.15f,1f,Mathf.Clamp01(Vector3.Dot(heading,new Vector3(move.x,0f,move.z).normalized)));
            // A shore-ram recovery holds still until it faces within 60 degrees of its way back.
            if(_state==State.Recover&&_shoreRam&&Vector3.Dot(heading,move)<.5f) speed=0f;
            var velocity=heading*speed+Vector3.up*vertical;
            // Keep the shark under the surface when it is over open water.
            if(_state!=State.Ram&&pos.y>water-.3f&&!shoreTarget&&!landAhead && !(_state==State.Recover&&_shoreRam)) velocity.y=-5f;
            // Gravity and damping are switched off, so the velocity set below is the whole motion.
            _rig.angularVelocity=Vector3.zero; _rig.useGravity=false; _rig.linearDamping=0f; _rig.MoveRotation(want);
            var horizontal=_rig.linearVelocity; horizontal.y=0f; var desiredHorizontal=velocity; desiredHorizontal.y=0f;
            // Horizontal speed changes by at most 100 per second in a ram and 24 otherwise, so
            // turns and stops are smoothed.
            horizontal=Vector3.MoveTowards(horizontal,desiredHorizontal,(_state==State.Ram?100:24)*dt);
            // In a ram the vertical speed is set directly so the breach follows its arc exactly;
            // other states ease toward it.
            var verticalVelocity=_state==State.Ram?vertical:Mathf.MoveTowards(_rig.linearVelocity.y,velocity.y,(_state==State.Recover?80:24)*dt);
            _rig.linearVelocity=horizontal+Vector3.up*verticalVelocity;
            if(_target) TrySawHit(_target,_target.Transform.position);
            // Once a second, count how long the shark has barely moved while hunting; after three checks turn it aside.
            if(now>=_movementCheckAt)
            {
                // Less than 0.5 units of flat movement in a second, with a target, counts as a
                // stuck second; any real move resets the count.
                var step=pos-_previousPosition; step.y=0f; _stuckTime=_target&&step.sqrMagnitude<.25f?_stuckTime+1:0; _previousPosition=pos; _movementCheckAt=now+1f;
                // The turn-aside rescue runs at most once every 4 seconds and pushes the shark
                // backward at 4.
                if(_stuckTime>=3&&now>=_rescueAt)
                {
                    _avoidDirection=ClearSide(pos,waterDir,aim);
                    if(_avoidDirection.sqrMagnitude<.01f) _avoidDirection=-transform.forward;
                    _avoidUntil=now+2f;
                    _state=State.Chase;
                    _rig.linearVelocity=-transform.forward*4f;
                    _stuckTime=0f; _rescueAt=now+4f;
                    Debug.Log("[TORTENEX DLC JALTANIX] SharkSaw local anti-stuck turn; no teleport");
                }
            }
            // More than 10 under the surface while hunting a target that is not on land triggers a
            // move to a nearby open-water spot.
            if((pos.y<water-10f)&&_creature.HasTarget&&!shoreTarget)
            {
                Vector3 rescue;
                if(TryEmergencyRescue(pos,_target?_target.Transform.position:transform.position,water,out rescue))
                {
                    try { MinimapHandler.instance.RescueCreature(false); } catch(Exception e) { Debug.LogWarning("[TORTENEX DLC JALTANIX] SharkSaw RescueCreature failed: "+e.Message); }
                    transform.position=rescue; _rig.position=rescue;
                    // Every child collider, the hurtbox zones included, is moved onto the Item
                    // layer.
                    foreach(var c in GetComponentsInChildren<Collider>(true)) if(c) c.gameObject.layer=LayerMask.NameToLayer("Item");
                    _stuckTime=0; Debug.Log("[TORTENEX DLC JALTANIX] SharkSaw emergency water rescue");
                }
            }
        }
        /// <summary>
        /// Damages a player whose position lies in a box in front of the nose in the shark's local
        /// space: 0.4 to 5.2 forward, within 1.6 sideways and 1.8 vertically. It runs only on the
        /// server, at most once per 1.2 s.
        /// </summary>
        internal void TrySawHit(Player player,Vector3 point)
        {
            if(!_creature||!_creature.IsServerInitialized||_creature._hp.Value<=0||!player||player.Vitals.Health<=0||Time.time<_nextHit) return;
            var local=transform.InverseTransformPoint(player.Transform.position);
            if(local.z<0.4f||local.z>5.2f||Mathf.Abs(local.x)>1.6f||Mathf.Abs(local.y)>1.8f) return;
            // The saw only hits in close contact in front of the nose and never through terrain.
            if(Physics.Linecast(transform.position,point,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)) return;
            _nextHit=Time.time+1.2f; var push=player.Transform.position-transform.position; push.y=0; if(push.sqrMagnitude<.01f) push=transform.forward;
            // Deals 36 damage and pushes the player 16 away horizontally and 6 upward.
            Server.Instance.HitPlayer(player,36,push.normalized*16f+Vector3.up*6f,point,3);
            // A hit briefly slows a non-ramming shark to saw speed for 0.35 s; a ram keeps its own
            // timing.
            if(_state!=State.Ram){_state=State.Saw;_until=Time.time+.35f;}
        }
        void Update()
        {
            if(!_creature||!_motor) return;
            // Sound and animation run only on client-initialized, living creatures; otherwise the
            // motor stops and nothing moves.
            var audible=_creature.IsClientInitialized&&!_creature.IsDestroying&&_creature._hp.Value>0;
            if(audible&&!_motor.isPlaying) _motor.Play(); if(!audible) { if(_motor.isPlaying) _motor.Stop(); return; }
            // Smooths the displayed speed at rate 8, so short spikes do not toggle the near state.
            _visualSpeed=Mathf.Lerp(_visualSpeed,_creature.FakeWorldVelocity.magnitude,Time.deltaTime*8f);
            // Fast or close to a player: louder motor, stronger saw flutter and faster tail beat.
            var proxPlayer=Player.LocalPlayer;
            bool near=_visualSpeed>24f||(_target&&Vector3.Distance(transform.position,_target.Transform.position)<5f)
                ||(proxPlayer!=null&&Vector3.Distance(transform.position,proxPlayer.Transform.position)<5f);
            float flutter=near?0.028f:0.005f;
            // The saw jitters at two fast, unrelated rates around its rest position, about 0.028
            // units when near and 0.005 otherwise.
            if(_saw) _saw.localPosition=_sawRest+new Vector3(Mathf.Sin(Time.time*137f)*flutter,Mathf.Sin(Time.time*111f)*flutter,0);
            // The tail swings 13 degrees at 15 rad/s when near, or 7 degrees at 8 rad/s otherwise,
            // around its rest rotation.
            if(_tail) _tail.localRotation=_tailRestRotation*Quaternion.Euler(0f,Mathf.Sin(Time.time*(near?15:8))*(near?13:7),0f);
            _motor.pitch=near?1.18f:0.92f; _motor.volume=near?0.28f:0.08f;
        }
        /// <summary>
        /// Stops the looping motor so it does not keep playing while the component is disabled.
        /// </summary>
        void OnDisable() { if(_motor) _motor.Stop(); }
    }
}
