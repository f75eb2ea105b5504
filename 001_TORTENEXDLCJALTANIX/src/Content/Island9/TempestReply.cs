/*
 * FishNet broadcast carrying an npc byte, a text string, and weapon and ammo integers.
 */
using FishNet.Broadcast;
namespace TORTENEX.DLC.JALTANIX.Content.Island9;
internal struct TempestReply:IBroadcast{public byte Npc;public string Text;public int Weapon,Ammo;}
