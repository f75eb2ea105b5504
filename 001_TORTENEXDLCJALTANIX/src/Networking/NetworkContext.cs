/*
 * Reports FishNet server, client and host state. The state is read only when exactly one
 * NetworkManager instance exists.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Networking {
public sealed class NetworkContext:INetworkContext{
 /// <summary>
 /// With zero or several managers this returns null, so all three flags read false.
 /// </summary>
 static NetworkManager Manager{get{IReadOnlyList<NetworkManager> managers=NetworkManager.Instances;return managers.Count==1?managers[0]:null;}}
 public bool IsServer=>Manager!=null&&Manager.IsServerStarted;
 public bool IsClient=>Manager!=null&&Manager.IsClientStarted;
 public bool IsHost=>Manager!=null&&Manager.IsHostStarted;
}
}
