// Stand-in for FishNet's networked objects (FishNet.Object): NetworkObject, NetworkBehaviour and the RPC attributes.
using System;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// These attributes only mark methods, and nothing rewrites calls here. A marked method simply
    /// runs locally when called, while FishNet's code generation turns RPC calls into network
    /// messages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; public bool RunLocally; }
    [AttributeUsage(AttributeTargets.Method)] public class ObserversRpcAttribute : Attribute { public bool ExcludeOwner; public bool BufferLast; public bool RunLocally; public bool ExcludeServer; }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { public bool RunLocally; public bool ValidateTarget = true; }
    /// <summary>
    /// No guard is added, so a [Server] or [Client] member runs on any side, unlike FishNet, which
    /// checks before the body runs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)] public class ClientAttribute : Attribute { public bool RequireOwnership; }

    public enum DespawnType : byte { Destroy = 0, Pool = 1 }

    public class NetworkObject : MonoBehaviour
    {
        [field: NonSerialized] public int ObjectId { get; internal set; } = -1;
        public ushort PrefabId { get; internal set; } = ushort.MaxValue;
        public ushort SpawnableCollectionId { get; internal set; }
        [field: NonSerialized] public NetworkConnection Owner { get; internal set; } = NetworkConnection.Empty;
        public int OwnerId => Owner.IsValid ? Owner.ClientId : -1;
        [field: NonSerialized] public NetworkManager NetworkManager { get; internal set; }
        [field: NonSerialized] public NetworkBehaviour[] NetworkBehaviours { get; internal set; } = Array.Empty<NetworkBehaviour>();
        public bool IsSpawned => IsServerInitialized || IsClientInitialized;
        [field: NonSerialized] public bool IsServerInitialized { get; internal set; }
        [field: NonSerialized] public bool IsClientInitialized { get; internal set; }
        public bool IsHostInitialized => IsServerInitialized && IsClientInitialized;
        [field: NonSerialized] public bool IsDeinitializing { get; internal set; }
        public bool IsServer => IsServerInitialized;
        public bool IsClient => IsClientInitialized;
        public bool IsHost => IsHostInitialized;
        public bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public bool IsHostStarted => NetworkManager != null && NetworkManager.IsHostStarted;
        public bool IsOffline => !IsSpawned;
        public bool IsOwner => IsClientInitialized && Owner.IsValid && Owner.IsLocalClient;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public NetworkConnection LocalConnection => NetworkManager?.ClientManager.Connection ?? NetworkConnection.Empty;
        public void GiveOwnership(NetworkConnection newOwner) => NetworkManager?.ServerManager.GiveOwnership(this, newOwner);
        public void RemoveOwnership() => GiveOwnership(null);
        public void Despawn(DespawnType? despawnType = null) => NetworkManager?.ServerManager.Despawn(this, despawnType);

        internal NetworkBehaviour[] CollectBehaviours()
        {
            var found = GetComponentsInChildren<NetworkBehaviour>(true).Where(nb => nb.GetComponentInParent<NetworkObject>(true) == this).ToArray();
            for (int i = 0; i < found.Length; i++) { found[i]._networkObject = this; found[i].ComponentIndex = (byte)i; }
            return found;
        }

        private void OnDestroy() { if (IsServerInitialized && !IsDeinitializing) NetworkManager.ServerManager.Deinitialize(this, false); }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] internal NetworkObject _networkObject;
        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : _networkObject = GetComponentInParent<NetworkObject>(true);
        [field: NonSerialized] public byte ComponentIndex { get; internal set; }
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public NetworkConnection Owner => NetworkObject != null ? NetworkObject.Owner : NetworkConnection.Empty;
        public int OwnerId => NetworkObject != null ? NetworkObject.OwnerId : -1;
        public NetworkManager NetworkManager => NetworkObject?.NetworkManager;
        public ServerManager ServerManager => NetworkManager?.ServerManager;
        public ClientManager ClientManager => NetworkManager?.ClientManager;
        public TimeManager TimeManager => NetworkManager?.TimeManager;
        public NetworkConnection LocalConnection => NetworkObject != null ? NetworkObject.LocalConnection : NetworkConnection.Empty;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsHostInitialized => NetworkObject != null && NetworkObject.IsHostInitialized;
        public bool IsDeinitializing => NetworkObject != null && NetworkObject.IsDeinitializing;
        public bool IsServer => IsServerInitialized;
        public bool IsClient => IsClientInitialized;
        public bool IsHost => IsHostInitialized;
        public bool IsServerStarted => NetworkObject != null && NetworkObject.IsServerStarted;
        public bool IsClientStarted => NetworkObject != null && NetworkObject.IsClientStarted;
        public bool IsHostStarted => NetworkObject != null && NetworkObject.IsHostStarted;
        public bool IsOffline => !IsSpawned;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public void GiveOwnership(NetworkConnection newOwner) => NetworkObject?.GiveOwnership(newOwner);
        public void RemoveOwnership() => NetworkObject?.RemoveOwnership();
        public void Despawn(DespawnType? despawnType = null) => NetworkObject?.Despawn(despawnType);

        public virtual void OnStartNetwork() { }
        public virtual void OnStopNetwork() { }
        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnOwnershipServer(NetworkConnection prevOwner) { }
        public virtual void OnOwnershipClient(NetworkConnection prevOwner) { }
        public virtual void OnSpawnServer(NetworkConnection connection) { }
        public virtual void OnDespawnServer(NetworkConnection connection) { }
    }
}
