/*
 * FishNet broadcast sharing an elapsed time float and a Bloom flag.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousWorldClock : IBroadcast { public float Elapsed; public bool Bloom; }
