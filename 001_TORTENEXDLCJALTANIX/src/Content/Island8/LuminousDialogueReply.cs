/*
 * FishNet broadcast of three bytes, npc, quest and line, each ranging from 0 to 255.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousDialogueReply : IBroadcast { public byte Npc, Quest, Line; }
