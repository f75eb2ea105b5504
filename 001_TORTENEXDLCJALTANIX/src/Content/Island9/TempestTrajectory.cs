/*
 * Computes a launch vector from origin toward aim. The offset is adjusted by half of gravity times
 * seconds squared, and its length minus snout is spread over seconds. Gravity times seconds is
 * then subtracted. Fails with a zero vector when seconds is not positive or the adjusted distance
 * is within snout + 0.05.
 */
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    internal static class TempestTrajectory
    {
        internal static bool Solve(Vector3 origin, Vector3 aim, float snout, float seconds, Vector3 gravity, out Vector3 launch)
        {
            var corrected = aim - origin + gravity * (seconds * seconds * 0.5f);
            float distance = corrected.magnitude;
            if (seconds <= 0 || distance <= snout + 0.05f) { launch = Vector3.zero; return false; }
            launch = corrected / distance * ((distance - snout) / seconds) - gravity * seconds;
            return true;
        }
    }
}
