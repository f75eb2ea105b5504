/*
 * FishNet request broadcast with an action byte, an unsigned sequence number and a string key.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousRequest : IBroadcast { public byte Action; public uint Sequence; public string Key; }
