/*
 * Drives one guardian each tick as a small state machine. Warning tracks the aim and then launches
 * a breach. Strike advances the breach, deals damage and then enters Recovery. Any other state
 * chases the target from a side offset that alternates with fishSequence, and picks the next
 * attack once the range and nextAttack timer allow.
 */
using UnityEngine;
using TORTENEX.DLC.JALTANIX.Progression;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    sealed class TempestRayBrain:TempestGuardianBrain
    {
        internal override void Tick()
        {
            if (Actor.ApproachBlocked()) return;
            if (Actor.State==TempestBrain.Warning)
            {
                Actor.TrackTell(.4f); Actor.Steer(TempestActor.Horizontal(Actor.aim-Actor.rig.position)*8f,45); Actor.Face(Actor.aim-Actor.rig.position,170);
                if (Actor.Elapsed>=Actor.duration){Actor.trailStart=Actor.Mouth;Actor.trailEnd=Actor.aim;Actor.LaunchBreach(Actor.Attack==1?31:48,.28f);}
                return;
            }
            if (Actor.State==TempestBrain.Strike)
            {
                if(!Actor.AdvanceBreach())return; Actor.DamageFish(Actor.Attack==1?1:0,Actor.d.Heavy,0); if(Actor.Attack==2){Actor.trailEnd=Actor.Mouth;Actor.trailUntil=Time.time+1.8f;}
                if(Actor.Elapsed>=Actor.duration){Actor.nextAttack=Time.time+.3f;Actor.Enter(TempestBrain.Recovery,Actor.Attack==1?1.15f:.4f);}return;
            }
            var dir=TempestActor.Horizontal(Actor.TargetPoint-Actor.rig.position); var side=Vector3.Cross(dir,Vector3.up)*(Actor.fishSequence%2==0?1:-1); if(Actor.State!=TempestBrain.Chase)Actor.Enter(TempestBrain.Chase,.65f);
            Actor.aim=Actor.TargetPoint; var r=Actor.TargetRange; var goal=Actor.WaterPoint(Actor.TargetPoint-dir*17f+side*(r>40?9:17)); Actor.Swim(goal,32);
            // Within 19 units and after a different attack, it picks 1; otherwise it picks 2 after
            // attack 0, else 0. Example: range 25 after attack 0 picks 2.
            if(r<57&&Actor.Elapsed>=.65f&&Time.time>=Actor.nextAttack){int a=r<19&&Actor.lastAttack!=1?1:Actor.lastAttack==0?2:0;Actor.PrepareFish(a,a==1?1.1f:.85f);return;}
            Actor.AvoidStall();
        }
    }
}
