/*
 * Adds hostile behaviour to a Creature by running a HostileFishMotor each physics step and copying
 * its counters into public fields. On the server it also publishes the fish to
 * FrostboundSimulation at throttled intervals while Free holds, and it disposes the motor on
 * destroy.
 */
using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7
{
    internal sealed class JaltanixIsland7FishHostility : MonoBehaviour
    {
        private Creature fish;
        private HostileFishMotor motor;
        private float sendAt;
        internal int AttackCycles;
        internal int DamageHits;

        /// <summary>
        /// True for creature IDs 204 through 208 inclusive, and only when the motor's own Free
        /// check also passes.
        /// </summary>
        internal static bool Free(Creature c)
        {
            return c && c.ID >= 204 && c.ID <= 208 && HostileFishMotor.Free(c);
        }

        private void Start()
        {
            fish = GetComponent<Creature>();
            motor = new HostileFishMotor(fish);
        }

        private void FixedUpdate()
        {
            // FixedUpdate can run before Start has created the motor.
            if (motor == null) return;
            motor.Tick();
            AttackCycles = motor.AttackCycles;
            DamageHits = motor.DamageHits;
        }

        private void LateUpdate()
        {
            if (fish && fish.IsServerInitialized && Free(fish) && Time.time >= sendAt)
            {
                // A 0.05 s gap allows at most 20 publishes per second.
                sendAt = Time.time + 0.05f;
                FrostboundSimulation.Publish(fish);
            }
        }

        private void OnDestroy()
        {
            if (motor != null) motor.Dispose();
        }
    }
}
