/*
 * Holds stateless rules that pick an attack code from an id, distance, cycle and previous attack,
 * give warning, strike and recovery times, and test whether a target at a given distance and
 * elapsed time is hit. The music rules map an id to a track name, priority and gain, and flag
 * obsolete clip names. LuminousMusicTransition alone keeps state: each Step call takes the wanted
 * track, fades the level to zero before switching, then fades it back up.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using HarmonyLib;
using BepInEx.Logging;
namespace TORTENEX.DLC.JALTANIX.Content.Island8 {
/// <summary>
/// RingHit models a ring growing outward at RingSpeed. For id 128 at 1 second, the radius is 23, so
/// only distances between 21.2 and 24.8 hit. FanHit passes where the angle offset times three lies
/// near a zero of sine.
/// </summary>
internal static class LuminousMiniRules { internal static byte Choose(int id,float distance,int cycle,byte previous){if(id==128)return distance>23f?(byte)4:previous==3?(byte)5:(byte)3;if(id==129)return distance>19f?(byte)0:previous==1?(byte)3:(byte)1;return distance>32f&&cycle%3==2?(byte)4:distance<15f&&previous!=1?(byte)1:(byte)0;} internal static float Reach(int id){return id==129?38:id==128?48:42;} internal static float Warning(int id,byte attack,bool enraged){return(attack==4?1.45f:id==128?1.4f:1.2f)*(enraged?0.85f:1);} internal static float Strike(byte attack){return attack==5?1.15f:attack==4?1.1f:attack==3?1.65f:attack==1?1.25f:1.6f;} internal static float Recovery(bool enraged){return enraged?0.8f:1.2f;} internal static float ChargeSpeed(int id,bool enraged){return(id==129?26:24)*(enraged?1.12f:1);} internal static float RingSpeed(int id){return id==128?23:25;} internal static bool RingHit(float distance,float elapsed,int id){return elapsed>0.12f&&elapsed<1.6f&&Math.Abs(distance-elapsed*RingSpeed(id))<1.8f;} internal static bool BurstHit(float distance,float elapsed){return elapsed>=0.16f&&elapsed<=0.52f&&distance<6f;} internal static bool FanHit(float distance,float angle,float rotation,float elapsed){return elapsed>0.18f&&elapsed<0.8f&&distance<22f&&Math.Abs(Math.Sin((angle-rotation)*3f))<0.42;} internal static bool SampleMarker(LuminousProgress q){return q!=null&&(q.Accepted&1)!=0&&(q.Investigations&1)==0&&(q.Completed&1)==0;} }
internal static class LuminousMusicRules {
  internal static string Track(byte id){switch(id){case 128:return"MiniMoonlit";case 129:case 130:return "MiniAcceleration";case 131:return "KrakenMetal";default:return null;}}
  internal static int Priority(byte id){return id==131?2:id>=128&&id<=130?1:0;} internal static float Gain(string track){return track=="KrakenMetal"?0.41543204f:track=="MiniMoonlit"?0.4183117f:track=="MiniAcceleration"?0.3047895f:0f;} internal static bool Obsolete(string clip){return !string.IsNullOrEmpty(clip)&&(clip.StartsWith("BossFight",StringComparison.Ordinal)||clip=="KrakenTheme"||clip=="Island8Battle");}
}
/// <summary>
/// Each second of input moves Level by 1/1.2. With a 0.6 second step, a differing track drops Level
/// from 1 to 0.5 and then to 0. At zero it switches Track and returns true, and later calls raise
/// Level again.
/// </summary>
internal sealed class LuminousMusicTransition{internal string Track;internal float Level;internal bool Suppress;internal bool Step(string desired,float seconds){Suppress=desired!=null||Track!=null;float step=Math.Max(0,seconds)/1.2f;if(Track!=desired){Level=Math.Max(0,Level-step);if(Level==0){Track=desired;Suppress=desired!=null;return true;}}else Level=desired==null?0:Math.Min(1,Level+step);return false;}}
}
