using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna
{
internal static class SharkSawProjectiles
{
static readonly MethodInfo Hit=AccessTools.Method(typeof(ProjectileManager),"Hit");
// SharkSaw has a small non-trigger body. The native non-trigger sphere cast misses it
// from the side while a trigger cast also produces stale ghost/floor hits on Submergence 2.
// For this explicit boss target, cast against its native collider layer and accept only real
// targets beyond the owner; this does not affect ordinary weapon scanning.
static bool Find(Projectile p,ProjectileType type,out RaycastHit nearest)
{
nearest=default(RaycastHit);
// Only player shots at boss 232 take this path; everything else returns false and runs the native
// scan.
if(p.FromNpc||!p.Owner||!BossManager.Boss||BossManager.Boss.ID!=232)return false;
var water=UnityEngine.LayerMask.NameToLayer("Water");
var mask=(int)GameInfo.ProjectileHitLayer;
// Water is taken out of the mask so the surface cannot stop the cast before the boss.
if(water>=0)mask&=~(1<<water);
var hits=Physics.SphereCastAll(p.Position,type.WidthRadius,p.Velocity.normalized,100f,mask,QueryTriggerInteraction.Collide);
Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
foreach(var rayHit in hits)
{
var item=ItemManager.Get(rayHit.collider);
if(item&&item.Holder==p.Owner)continue;
// Only the nearest non-owner hit counts: if it is anything other than the boss, the native scan
// handles the projectile.
if(item&&item.ID==232){nearest=rayHit;return true;}
return false;
}
return false;
}
internal static void Install(Harmony patch)
{
patch.Patch(AccessTools.Method(typeof(ProjectileManager),"UpdateProjectileScan"),prefix:new HarmonyMethod(typeof(SharkSawProjectiles),nameof(Scan)));
patch.Patch(AccessTools.Method(typeof(ProjectileManager),"HitScan"),prefix:new HarmonyMethod(typeof(SharkSawProjectiles),nameof(Hitscan)));
}
static bool Scan(ProjectileManager __instance,Projectile projectile,ProjectileType type)
{
if(!Find(projectile,type,out var hit))return true;
var catchup=1f+projectile.CatchingUpToDo*FaunaPack.Read<float>(__instance,"_catchUpSpeed");
// Hits only within this physics step's travel, scaled up for catch-up steps; anything farther
// waits for a later step while the native scan is still skipped.
if(hit.distance<=projectile.Velocity.magnitude*catchup*Time.fixedDeltaTime)Hit.Invoke(__instance,new object[]{projectile,type,hit});
return false;
}
static bool Hitscan(ProjectileManager __instance,Projectile projectile,ProjectileType type,ref float __result)
{
if(!Find(projectile,type,out var hit))return true;
Hit.Invoke(__instance,new object[]{projectile,type,hit});
__result=hit.distance;
return false;
}
}
}
