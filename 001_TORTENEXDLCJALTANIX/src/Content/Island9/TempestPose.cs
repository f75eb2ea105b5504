/*
 * FishNet broadcast of state, attack, phase, four timers and five Vector3 points, two of them for
 * a trail.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9;
internal struct TempestPose:IBroadcast{public int Object,Serial;public byte State,Attack,Phase;public float Elapsed,Duration,Remaining,TrailRemaining;public Vector3 Aim,Origin,End,TrailStart,TrailEnd;}
