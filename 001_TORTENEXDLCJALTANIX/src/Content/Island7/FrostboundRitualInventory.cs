/*
 * Serializable record of a version number and a pending blood count.
 */
using FishNet.Object;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island7{
[System.Serializable]public sealed class FrostboundRitualInventory{public int Version;public int PendingBlood;}
}
