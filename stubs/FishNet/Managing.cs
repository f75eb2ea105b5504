// Stand-in for FishNet's managers (FishNet.Managing.*): one NetworkManager running server and client in one process (host mode).
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Count > 0 ? NetworkManager.Instances[0] : null;
        public static ServerManager ServerManager => NetworkManager?.ServerManager;
        public static ClientManager ClientManager => NetworkManager?.ClientManager;
        public static TimeManager TimeManager => NetworkManager?.TimeManager;
        public static SceneManager SceneManager => NetworkManager?.SceneManager;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
        public static bool IsClientStarted => NetworkManager != null && NetworkManager.IsClientStarted;
        public static bool IsHostStarted => NetworkManager != null && NetworkManager.IsHostStarted;
        public static bool IsOffline => NetworkManager == null || NetworkManager.IsOffline;
    }
}

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();
        public static IReadOnlyList<NetworkManager> Instances => _instances;

        public ServerManager ServerManager { get; }
        public ClientManager ClientManager { get; }
        public TimeManager TimeManager { get; }
        public SceneManager SceneManager { get; }
        public PrefabObjects SpawnablePrefabs { get; set; }
        private readonly Dictionary<ushort, PrefabObjects> _runtimeSpawnablePrefabs = new Dictionary<ushort, PrefabObjects>();
        internal readonly Dictionary<int, NetworkObject> Spawned = new Dictionary<int, NetworkObject>();
        private readonly List<Action> _pending = new List<Action>();

        public NetworkManager()
        {
            ServerManager = new ServerManager(this); ClientManager = new ClientManager(this); TimeManager = new TimeManager(this); SceneManager = new SceneManager(this);
        }

        public bool IsServerStarted => ServerManager.Started;
        public bool IsClientStarted => ClientManager.Started;
        public bool IsHostStarted => IsServerStarted && IsClientStarted;
        public bool IsOffline => !IsServerStarted && !IsClientStarted;

        public NetworkObject GetSpawned(int objectId) => Spawned.TryGetValue(objectId, out var nob) ? nob : null;

        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (spawnableCollectionId == 0)
            {
                if (SpawnablePrefabs == null && createIfMissing) SpawnablePrefabs = PrefabObjects.Create(typeof(T), 0);
                return SpawnablePrefabs as T;
            }
            if (!_runtimeSpawnablePrefabs.TryGetValue(spawnableCollectionId, out var found) && createIfMissing)
                _runtimeSpawnablePrefabs[spawnableCollectionId] = found = PrefabObjects.Create(typeof(T), spawnableCollectionId);
            return found as T;
        }

        internal void Enqueue(Action delivery) { lock (_pending) _pending.Add(delivery); }

        internal void Deliver()
        {
            Action[] batch;
            lock (_pending) { batch = _pending.ToArray(); _pending.Clear(); }
            foreach (var delivery in batch) try { delivery(); } catch (Exception e) { Debug.LogException(e); }
        }

        private void Awake() { if (!_instances.Contains(this)) _instances.Add(this); }
        /// <summary>
        /// Each frame first runs every broadcast queued since the last frame, then advances ticks.
        /// Messages never reach a transport: one sent during a frame, or from a handler inside
        /// Deliver, arrives at the next Update at the earliest. A handler that throws is logged,
        /// and the rest of the batch still runs.
        /// </summary>
        private void Update() { Deliver(); TimeManager.Advance(Time.deltaTime); }
        private void OnDestroy()
        {
            if (ClientManager.Started) ClientManager.StopConnection();
            if (ServerManager.Started) ServerManager.StopConnection(true);
            _instances.Remove(this);
        }

        internal static byte[] Serialize<T>(T message) { var w = new PooledWriter(); w.Write(message); return w.GetBuffer(); }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        private readonly Dictionary<Type, bool> _requireAuthentication = new Dictionary<Type, bool>();
        private int _nextObjectId;
        internal ServerManager(NetworkManager networkManager) { NetworkManager = networkManager; }
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<ServerConnectionStateArgs> OnServerConnectionState;
        public event Action<NetworkConnection, RemoteConnectionStateArgs> OnRemoteConnectionState;

        public bool StartConnection()
        {
            if (Started) return false;
            // Starting and Started both fire inside this call, with no transport, while FishNet
            // raises them as its transport reports each state.
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Starting, 0));
            Started = true;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Started, 0));
            return true;
        }

        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started) return false;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopping, 0));
            foreach (var nob in NetworkManager.Spawned.Values.ToArray()) Despawn(nob);
            foreach (var conn in Clients.Values.ToArray()) Kick(conn);
            Started = false;
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        /// <summary>
        /// Takes no kick reason, unlike FishNet. Kicking the host's own client stops the local
        /// client connection instead of removing it directly.
        /// </summary>
        public void Kick(NetworkConnection conn)
        {
            if (conn == null || !Clients.ContainsKey(conn.ClientId)) return;
            if (conn.IsLocalClient) NetworkManager.ClientManager.StopConnection();
            else RemoveClient(conn);
        }

        internal void AddClient(NetworkConnection conn)
        {
            // Every client counts as authenticated the moment it joins, as in FishNet when no
            // authenticator is set.
            Clients[conn.ClientId] = conn; conn.IsAuthenticated = true;
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Started, conn.ClientId, 0));
        }

        internal void RemoveClient(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId)) return;
            conn.Disconnecting = true;
            // Objects the client owned stay spawned and only lose their owner, while FishNet
            // despawns them unless the object is set to prevent despawn on disconnect.
            foreach (var nob in conn.Objects.ToArray()) GiveOwnership(nob, null);
            OnRemoteConnectionState?.Invoke(conn, new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, conn.ClientId, 0));
            conn.IsAuthenticated = false;
        }

        public void RegisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler, bool requireAuthentication = true) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
            _requireAuthentication[typeof(T)] = requireAuthentication;
        }

        public void UnregisterBroadcast<T>(Action<NetworkConnection, T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        internal void Receive<T>(NetworkConnection sender, byte[] bytes, Channel channel)
        {
            if (!Started || !_handlers.TryGetValue(typeof(T), out var list) || list.Count == 0) return;
            if (_requireAuthentication.TryGetValue(typeof(T), out var auth) && auth && !sender.IsAuthenticated) return;
            foreach (Action<NetworkConnection, T, Channel> handler in list.ToArray())
                handler(sender, new PooledReader(new ArraySegment<byte>(bytes), NetworkManager).Read<T>(), channel);
        }

        public void Broadcast<T>(NetworkConnection connection, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started || connection == null || !Clients.ContainsKey(connection.ClientId) || requireAuthenticated && !connection.IsAuthenticated) return;
            var bytes = NetworkManager.Serialize(message);
            NetworkManager.Enqueue(() => NetworkManager.ClientManager.Receive<T>(connection, bytes, channel));
        }

        public void Broadcast<T>(T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            foreach (var conn in Clients.Values.ToArray()) Broadcast(conn, message, requireAuthenticated, channel);
        }

        /// <summary>
        /// Sends to every client and ignores networkObject, while FishNet sends only to that
        /// object's observers.
        /// </summary>
        public void Broadcast<T>(NetworkObject networkObject, T message, bool requireAuthenticated = true, Channel channel = Channel.Reliable) where T : struct, IBroadcast =>
            Broadcast(message, requireAuthenticated, channel);

        public void Spawn(GameObject go, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default)
        {
            var nob = go != null ? go.GetComponent<NetworkObject>() : null;
            if (nob == null) { Debug.LogError("GameObject " + (go != null ? go.name : "null") + " cannot be spawned because it does not have a NetworkObject."); return; }
            Spawn(nob, ownerConnection, scene);
        }

        public void Spawn(NetworkObject networkObject, NetworkConnection ownerConnection = null, UnityEngine.SceneManagement.Scene scene = default)
        {
            if (networkObject == null || networkObject.IsSpawned) return;
            if (!Started) { Debug.LogWarning("Cannot spawn " + networkObject.name + ": the server is not active."); return; }
            if (scene.IsValid() && networkObject.transform.parent == null) UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(networkObject.gameObject, scene);
            // Ids only count up and are never handed out again, while FishNet takes ids from a
            // cache that reuses freed ones.
            networkObject.ObjectId = _nextObjectId++;
            networkObject.NetworkManager = NetworkManager;
            networkObject.Owner = ownerConnection ?? NetworkConnection.Empty;
            ownerConnection?.Objects.Add(networkObject);
            NetworkManager.Spawned[networkObject.ObjectId] = networkObject;
            networkObject.NetworkBehaviours = networkObject.CollectBehaviours();
            networkObject.IsServerInitialized = true;
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStartNetwork();
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStartServer();
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnOwnershipServer(NetworkConnection.Empty);
            foreach (var conn in Clients.Values.ToArray()) foreach (var nb in networkObject.NetworkBehaviours) nb.OnSpawnServer(conn);
            if (NetworkManager.ClientManager.Started) NetworkManager.ClientManager.StartObject(networkObject);
        }

        public void Despawn(GameObject go, DespawnType? despawnType = null) => Despawn(go != null ? go.GetComponent<NetworkObject>() : null, despawnType);

        /// <summary>
        /// Pool here only skips the Destroy call: the object stays active in the scene with no pool
        /// to take it back, while FishNet deactivates it and stores it for reuse.
        /// </summary>
        public void Despawn(NetworkObject networkObject, DespawnType? despawnType = null) => Deinitialize(networkObject, (despawnType ?? DespawnType.Destroy) == DespawnType.Destroy);

        internal void Deinitialize(NetworkObject networkObject, bool destroy)
        {
            if (networkObject is null || !networkObject.IsServerInitialized || networkObject.IsDeinitializing) return;
            networkObject.IsDeinitializing = true;
            if (networkObject.IsClientInitialized) NetworkManager.ClientManager.StopObject(networkObject);
            foreach (var conn in Clients.Values.ToArray()) foreach (var nb in networkObject.NetworkBehaviours) nb.OnDespawnServer(conn);
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStopServer();
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStopNetwork();
            networkObject.IsServerInitialized = false;
            NetworkManager.Spawned.Remove(networkObject.ObjectId);
            networkObject.Owner.Objects.Remove(networkObject);
            networkObject.IsDeinitializing = false;
            if (destroy) UnityEngine.Object.Destroy(networkObject.gameObject);
        }

        internal void GiveOwnership(NetworkObject networkObject, NetworkConnection newOwner)
        {
            if (networkObject == null || !networkObject.IsServerInitialized) return;
            var previous = networkObject.Owner;
            newOwner ??= NetworkConnection.Empty;
            if (previous == newOwner) return;
            previous.Objects.Remove(networkObject);
            networkObject.Owner = newOwner;
            newOwner.Objects.Add(networkObject);
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnOwnershipServer(previous);
            if (networkObject.IsClientInitialized) foreach (var nb in networkObject.NetworkBehaviours) nb.OnOwnershipClient(previous);
        }
    }
}

namespace FishNet.Managing.Client
{
    public class ClientManager
    {
        private readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();
        internal ClientManager(NetworkManager networkManager) { NetworkManager = networkManager; }
        public NetworkManager NetworkManager { get; }
        public bool Started { get; private set; }
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        public bool StartConnection()
        {
            if (Started) return false;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Starting, 0));
            var server = NetworkManager.ServerManager;
            // The client joins only the server in this same NetworkManager, with no transport or
            // address. If that server is stopped, the client raises Stopped and returns false.
            // Otherwise it takes the lowest id no client holds: with ids 0 and 2 in use, it gets
            // 1.
            if (!server.Started) { OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0)); return false; }
            int id = 0;
            while (server.Clients.ContainsKey(id)) id++;
            Connection = new NetworkConnection(NetworkManager, id);
            Clients[id] = Connection;
            Started = true;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Started, 0));
            server.AddClient(Connection);
            foreach (var nob in NetworkManager.Spawned.Values.ToArray()) StartObject(nob);
            return true;
        }

        public bool StopConnection()
        {
            if (!Started) return false;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopping, 0));
            foreach (var nob in NetworkManager.Spawned.Values.ToArray()) StopObject(nob);
            var conn = Connection;
            NetworkManager.ServerManager.RemoveClient(conn);
            Clients.Remove(conn.ClientId);
            Started = false;
            Connection = NetworkConnection.Empty;
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(LocalConnectionState.Stopped, 0));
            return true;
        }

        internal void StartObject(NetworkObject networkObject)
        {
            if (networkObject.IsClientInitialized) return;
            networkObject.IsClientInitialized = true;
            if (!networkObject.IsServerInitialized) foreach (var nb in networkObject.NetworkBehaviours) nb.OnStartNetwork();
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStartClient();
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnOwnershipClient(NetworkConnection.Empty);
        }

        internal void StopObject(NetworkObject networkObject)
        {
            if (!networkObject.IsClientInitialized) return;
            foreach (var nb in networkObject.NetworkBehaviours) nb.OnStopClient();
            networkObject.IsClientInitialized = false;
        }

        public void RegisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (!_handlers.TryGetValue(typeof(T), out var list)) _handlers[typeof(T)] = list = new List<Delegate>();
            if (!list.Contains(handler)) list.Add(handler);
        }

        public void UnregisterBroadcast<T>(Action<T, Channel> handler) where T : struct, IBroadcast
        {
            if (_handlers.TryGetValue(typeof(T), out var list)) list.Remove(handler);
        }

        internal void Receive<T>(NetworkConnection target, byte[] bytes, Channel channel)
        {
            // Only the current local connection receives, so a message queued for a connection
            // that has since stopped is dropped.
            if (!Started || target != Connection || !_handlers.TryGetValue(typeof(T), out var list)) return;
            foreach (Action<T, Channel> handler in list.ToArray())
                handler(new PooledReader(new ArraySegment<byte>(bytes), NetworkManager).Read<T>(), channel);
        }

        public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : struct, IBroadcast
        {
            if (!Started) return;
            var bytes = NetworkManager.Serialize(message);
            var sender = Connection;
            NetworkManager.Enqueue(() => NetworkManager.ServerManager.Receive<T>(sender, bytes, channel));
        }
    }
}

namespace FishNet.Managing.Timing
{
    public class TimeManager
    {
        private double _elapsed;
        internal TimeManager(NetworkManager networkManager) { NetworkManager = networkManager; }
        public NetworkManager NetworkManager { get; }
        public ushort TickRate { get; set; } = 30;
        public double TickDelta => 1d / TickRate;
        public uint Tick { get; private set; }

        internal void Advance(float deltaTime)
        {
            // Ticks come from frame time and only while the server or client runs. At 30 ticks a
            // second, a 0.05 s frame adds one tick and keeps about 0.0167 s for the next frame.
            if (NetworkManager.IsOffline) return;
            _elapsed += deltaTime;
            while (_elapsed >= TickDelta)
            {
                _elapsed -= TickDelta;
                Tick++;
            }
        }
    }
}

namespace FishNet.Managing.Scened
{
    public class SceneManager
    {
        internal SceneManager(NetworkManager networkManager) { NetworkManager = networkManager; }
        public NetworkManager NetworkManager { get; }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects : ScriptableObject
    {
        public ushort CollectionId { get; internal set; }
        public List<NetworkObject> Prefabs { get; } = new List<NetworkObject>();
        public NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < Prefabs.Count ? Prefabs[id] : null;
        public void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null || checkForDuplicates && Prefabs.Contains(networkObject)) return;
            Prefabs.Add(networkObject);
            if (initializeAdded) { networkObject.PrefabId = (ushort)(Prefabs.Count - 1); networkObject.SpawnableCollectionId = CollectionId; }
        }
        public void Clear() => Prefabs.Clear();

        internal static PrefabObjects Create(Type type, ushort collectionId)
        {
            var created = (PrefabObjects)ScriptableObject.CreateInstance(type);
            created.CollectionId = collectionId;
            return created;
        }
    }

    public class SinglePrefabObjects : PrefabObjects { }
}
