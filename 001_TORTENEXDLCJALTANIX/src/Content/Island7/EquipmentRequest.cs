/*
 * FishNet broadcast pair for equipment: a request carrying action, slot, sequence number and
 * expected item, and a reply carrying player equipment state and a message.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal struct EquipmentRequest : IBroadcast { public byte Action, Slot; public uint Sequence; public int ExpectedItem; }
internal struct EquipmentReply : IBroadcast { public int Player; public bool Backpack, Armor, Krill; public byte Level, ArmorTier; public int Current, Max; public string Message; }
