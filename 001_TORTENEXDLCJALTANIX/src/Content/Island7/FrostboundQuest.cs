/*
 * Declares byte-backed enums for dialogue lines and quest steps, plus two FishNet broadcasts: a
 * quest reply and frostbite stacks with remaining time.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal enum FrostboundLine : byte { Greeting, Offer, Accepted, Progress, Missing, Complete, Post, Decline, Locked }
internal enum FrostboundQuest : byte { FirstHole, ThickIce, BigTracks, Warden, ColdCore, Heart, Recovery }
/// <summary>
/// Every field is a byte, so each value ranges from 0 to 255.
/// </summary>
internal struct FrostboundQuestReply : IBroadcast { public byte Npc, Quest, Line, Fish, Hunts, Flags, Stages; }
internal struct FrostbiteState : IBroadcast { public byte Stacks; public float Remaining; }
