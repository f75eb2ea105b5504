/*
 * Declares a three-value muzzle enum and two FishNet broadcasts: grip ownership and equip state,
 * and four cosmetic integers.
 */
using FishNet.Broadcast;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal enum AKMuzzle { Stock, Compensator, Suppressor }
internal struct JaltanixGripReply : IBroadcast { public int Item; public bool Owned; public bool Equipped; }
internal struct JaltanixCosmeticOwnership : IBroadcast { public int A,B,C,D; }
