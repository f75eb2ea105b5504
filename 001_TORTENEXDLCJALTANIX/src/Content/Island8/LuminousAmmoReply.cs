/*
 * FishNet broadcast pairing an integer weapon with an integer ammo count.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousAmmoReply : IBroadcast { public int Weapon, Ammo; }
