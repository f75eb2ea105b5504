/*
 * FishNet broadcast with a container index byte and a long Ready value.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousContainerOpen : IBroadcast { public byte Index; public long Ready; }
