/*
 * FishNet broadcast carrying an object id, an action byte and elapsed and duration timing.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

internal struct ShrimpPose : IBroadcast {
    public int Object;
    public byte Action;
    public float Elapsed, Duration;
}
