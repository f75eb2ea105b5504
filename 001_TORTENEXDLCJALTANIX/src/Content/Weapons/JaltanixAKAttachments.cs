using System;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
internal static class JaltanixAKAttachments
{
// Always use vanilla's resident attachment assets: their Item IDs belong to the
// immutable pack, while newly allocated pack IDs do not exist in a live game.
internal static AKMuzzle Kind(BarrelAttachment barrel)
{
// Index from the weapon's attachment state; an out-of-range index throws from the list.
if(!barrel)throw new InvalidOperationException("Missing AK native barrel");
var info=barrel.Info;
if(!info)return AKMuzzle.Stock;
if(info==Resources.Load<AttachmentInfo>("attachments/Compensator"))return AKMuzzle.Compensator;
if(info==Resources.Load<AttachmentInfo>("attachments/Suppressor"))return AKMuzzle.Suppressor;
// Unknown attachments throw, so a new muzzle type must be added here explicitly.
throw new InvalidOperationException("Unsupported AK AttachmentInfo: "+info.name);
}
internal static AKMuzzle Current(Weapon weapon)
{
var index=(int)weapon.Attachments.BarrelAttachment;
var barrels=WeaponPack.Read<System.Collections.Generic.List<BarrelAttachment>>(weapon.Attachments,"_barrelAttachments");
return Kind(barrels[index]);
}
internal static float Scale(AKMuzzle kind)
{
switch(kind)
{
// Vertical recoil scale; stock stays at 1.
case AKMuzzle.Suppressor:return .22f;
case AKMuzzle.Compensator:return .40f;
default:return 1f;
}
}
internal static float Horizontal(AKMuzzle kind)
{
switch(kind)
{
case AKMuzzle.Suppressor:return .28f;
case AKMuzzle.Compensator:return .45f;
default:return 1f;
}
}
// Spread multipliers are deliberately below base; suppressor remains dispersive, not accurate.
internal static float Spread(AKMuzzle kind)
{
switch(kind)
{
case AKMuzzle.Suppressor:return .60f;
case AKMuzzle.Compensator:return .40f;
default:return 1f;
}
}
// A zero-XP pack weapon has no vanilla Attachments.AttachedAttachments, so no native looping SFX exists.
// Keep the native muzzle exclusive and add only the explicit stock/suppressed/compensated effect.
internal static string Fire(AKMuzzle kind)
{
return kind==AKMuzzle.Suppressor?"AK_FireSuppressed":"AK_Fire";
}
}
}
