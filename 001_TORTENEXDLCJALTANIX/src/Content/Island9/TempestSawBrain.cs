/*
 * Drives the saw guardian each tick through a warning, strike and recovery cycle, with approach
 * and attack choice in between. sawCharges counts finished strikes and alternates the breach
 * argument, the wind-up time and when a cartwheel comes.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal sealed class TempestSawBrain : TempestGuardianBrain
    {
        private int sawCharges;
        internal override void Tick()
        {
            if (Actor.ApproachBlocked()) return;
            if (Actor.State == TempestBrain.Warning)
            {
                Actor.TrackTell(0.30f); Actor.Steer(Vector3.zero, 85f); Actor.Face(Actor.aim - Actor.rig.position, 240f);
                if (Actor.Elapsed >= Actor.duration)
                {
                    // A cartwheel close to the aim locks its horizontal heading and strikes
                    // without leaping; anything else breaches.
                    if (Actor.Attack == 1 && Vector3.Distance(Actor.Mouth, Actor.aim) < 10f) { Actor.fishLeap = false; Actor.committedForward = TempestActor.Horizontal(Actor.aim - Actor.rig.position); Actor.Enter(TempestBrain.Strike, 1.05f); }
                    else Actor.LaunchBreach(sawCharges % 2 == 1 ? 49 : 42, Actor.Attack == 1 ? 0.65f : 0.28f);
                }
                return;
            }
            if (Actor.State == TempestBrain.Strike)
            {
                // Nothing below runs on a tick where AdvanceBreach returns false.
                if (!Actor.AdvanceBreach()) return;
                if (Actor.Attack == 1 && (!Actor.fishLeap || Actor.Elapsed >= Actor.duration - 0.65f))
                {
                    if (Actor.InWater) Actor.Steer(Vector3.zero, 90f);
                    // When leaping, the sweep spans the last 0.65 s: at duration 1.05 and Elapsed
                    // 0.6 it is about 0.31, which turns the facing to near -23 degrees.
                    float sweepFraction = Actor.fishLeap ? (Actor.Elapsed - Actor.duration + 0.65f) / .65f : Actor.Fraction;
                    Actor.Face(Quaternion.AngleAxis(Mathf.Lerp(-65f, 70f, Mathf.Clamp01(sweepFraction)), Vector3.up) * TempestActor.Horizontal(Actor.aim - Actor.origin), 330f);
                }
                Actor.DamageFish(2, Actor.Attack == 1 ? Actor.d.Damage : Actor.d.Heavy, 0);
                if (Actor.Elapsed >= Actor.duration)
                {
                    // Each finished strike advances the counter that alternates later attacks.
                    sawCharges++;
                    Actor.nextAttack = Time.time + 0.15f;
                    Actor.Enter(TempestBrain.Recovery, Actor.Attack == 1 ? 0.85f : 0.38f);
                }
                return;
            }
            float range = Actor.TargetRange
                ;
            Vector3 lead = TempestActor.Horizontal(Actor.TargetPoint - Actor.rig.position);
            Actor.Swim(Actor.WaterPoint(Actor.TargetPoint - lead * (range < 20f ? 6f : 18f)), 31f);
            if (range < 58f && Time.time >= Actor.nextAttack)
            {
                // A cartwheel never follows another cartwheel; it comes under range 22 or when
                // sawCharges is 2, 5, 8 and so on.
                bool cartwheel = Actor.lastAttack != 1 && (range < 22f || sawCharges % 3 == 2);
                Actor.PrepareFish(cartwheel ? 1 : 0, cartwheel ? 1.05f : sawCharges % 2 == 1 ? 0.7f : 1f);
            }
            else Actor.AvoidStall();
        }
    }
}
