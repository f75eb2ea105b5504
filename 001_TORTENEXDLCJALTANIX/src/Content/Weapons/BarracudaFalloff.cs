/*
 * Applies distance falloff to the damage of projectiles from weapon 240. A transpiler on the
 * nine-parameter AddProjectile and AddProjectiles tags each new Projectile in a weak table. A
 * prefix on ProjectileManager.Hit swaps in the reduced damage for tagged projectiles, and a
 * finalizer restores the original value afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
internal static class BarracudaFalloff
{
sealed class Shot{}
/// <summary>
/// Weak keys let an entry disappear once its projectile is collected; Shot is only a marker.
/// </summary>
static readonly ConditionalWeakTable<Projectile,Shot> shots=new ConditionalWeakTable<Projectile,Shot>();
struct HitState{internal bool Changed;internal int Damage;}

internal static void Install(Harmony harmony)
{
// Single throws unless exactly one nine-parameter method has this name.
foreach(var name in new[]{"AddProjectile","AddProjectiles"})
harmony.Patch(typeof(ProjectileManager).GetMethods(AccessTools.all).Single(m=>m.Name==name&&m.GetParameters().Length==9),transpiler:new HarmonyMethod(typeof(BarracudaFalloff),nameof(Capture)));
// Prefix/finalizer must share the same method invocation so the private ordinary Hit runs only once.
harmony.Patch(AccessTools.Method(typeof(ProjectileManager),"Hit"),prefix:new HarmonyMethod(typeof(BarracudaFalloff),nameof(Hit)),finalizer:new HarmonyMethod(typeof(BarracudaFalloff),nameof(Restore)));
}
static IEnumerable<CodeInstruction> Capture(IEnumerable<CodeInstruction> instructions)
{
var sites=0;
foreach(var instruction in instructions)
{
yield return instruction;
var constructor=instruction.operand as System.Reflection.ConstructorInfo;
if(instruction.opcode!=OpCodes.Newobj||constructor==null||constructor.DeclaringType!=typeof(Projectile))continue;
sites++;
// Projectile is already on the evaluation stack here; AddProjectile parameter 2 is its WeaponInfo.
yield return new CodeInstruction(OpCodes.Dup);
yield return new CodeInstruction(OpCodes.Ldarg_2);
yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(BarracudaFalloff),nameof(Track)));
}
// Checked after the whole method is emitted: any count other than one constructor fails the patch.
if(sites!=1)throw new InvalidOperationException("Barracuda projectile capture changed: expected one constructor");
}
static void Track(Projectile projectile,WeaponInfo info)
{
if(info!=null&&info.Weapon&&info.Weapon.ID==240)shots.Add(projectile,new Shot());
}
static void Hit(Projectile projectile,RaycastHit hit,out HitState __state)
{
__state=default(HitState);
if(projectile==null||!shots.TryGetValue(projectile,out _))return;
__state=new HitState{Changed=true,Damage=projectile.Damage};
// E.g. damage 100 at 25 m: 0.45 - 7×0.33/14 = 0.285, and 28.5 floors to 28.
projectile.Damage=BarracudaDamageRules.AtDistance(projectile.Damage,Vector3.Distance(projectile.SpawnPos,hit.point));
}
/// <summary>
/// A finalizer runs even if Hit throws, so the temporary damage never persists; untracked hits keep
/// Changed false and are left alone.
/// </summary>
static void Restore(Projectile projectile,HitState __state){if(__state.Changed)projectile.Damage=__state.Damage;}
}
}
