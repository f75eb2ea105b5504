/*
 * FishNet request of an action byte and a sequence number, and a state reply with a message and
 * four flags.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Progression;
internal struct ServiceRequest:IBroadcast{public byte Action;public uint Sequence;}
internal struct ServiceState:IBroadcast{public string Message;public bool HasHudState,HudUnlocked,HasGuideState,GuideVisible;}
