/*
 * FishNet broadcast packing an object's state, attack, phase, five timers and three Vector3
 * points; UnityEngine supplies Vector3.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;
internal struct LuminousPose:IBroadcast {public int Object,Target,Serial; public byte State,Attack,Phase; public float Elapsed,Duration,Remaining,Pattern,InkRemaining; public Vector3 Aim,Origin,InkAt; }
