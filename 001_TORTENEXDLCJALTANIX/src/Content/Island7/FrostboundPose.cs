/*
 * Single FishNet broadcast bundling an object's action, phase, timers and several positions;
 * UnityEngine is imported only for Vector3.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal struct FrostboundPose:IBroadcast {public int Object,EncounterTarget; public byte Action,Next,Phase,Brain; public ushort Floes; public float Elapsed,Duration,Minions,T0,T1,T2,EncounterSeconds; public Vector3 Target,Origin,H0,H1,H2; }
