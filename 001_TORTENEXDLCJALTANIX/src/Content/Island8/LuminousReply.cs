/*
 * FishNet broadcast carrying two strings, an inventory and a message.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousReply:IBroadcast {public string Inventory;public string Message; }
