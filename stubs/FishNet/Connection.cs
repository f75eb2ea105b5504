// Stand-in for FishNet's connections (FishNet.Connection): one object per client, shared by server and client sides in host mode.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public static readonly NetworkConnection Empty = new NetworkConnection(null, -1);
        public NetworkConnection(NetworkManager networkManager, int clientId) { NetworkManager = networkManager; ClientId = clientId; }
        public NetworkManager NetworkManager { get; }
        public int ClientId { get; }
        public bool IsValid => ClientId >= 0;
        public bool IsAuthenticated { get; internal set; }
        public bool Disconnecting { get; internal set; }
        public bool IsLocalClient => IsValid && NetworkManager != null && NetworkManager.ClientManager.Connection == this;
        public bool IsHost => IsLocalClient && NetworkManager.IsServerStarted;
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        /// <summary>
        /// Gives only the id, while FishNet's connection text also carries the client's address.
        /// </summary>
        public override string ToString() => "Id [" + ClientId + "]";
    }
}
