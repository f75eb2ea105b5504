/*
 * FishNet broadcast carrying a point byte and an unsigned sequence number.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal struct FrostboundRitualRequest : IBroadcast { public byte Point; public uint Sequence; }
