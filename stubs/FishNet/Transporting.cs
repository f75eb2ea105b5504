// Stand-in for FishNet's transport types (FishNet.Transporting): channels and connection states.
namespace FishNet.Transporting
{
    /// <summary>
    /// Transport channel and connection-state enums, plus event-argument structs that only hold the
    /// values given to their constructors.
    /// </summary>
    public enum Channel : byte { Reliable = 0, Unreliable = 1 }
    public enum LocalConnectionState : byte { Stopped, Starting, Started, Stopping }
    public enum RemoteConnectionState : byte { Stopped, Started }

    public struct RemoteConnectionStateArgs
    {
        public RemoteConnectionState ConnectionState;
        public int ConnectionId;
        public int TransportIndex;
        public RemoteConnectionStateArgs(RemoteConnectionState connectionState, int connectionId, int transportIndex) { ConnectionState = connectionState; ConnectionId = connectionId; TransportIndex = transportIndex; }
    }

    public struct ServerConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ServerConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
    }

    public struct ClientConnectionStateArgs
    {
        public LocalConnectionState ConnectionState;
        public int TransportIndex;
        public ClientConnectionStateArgs(LocalConnectionState connectionState, int transportIndex) { ConnectionState = connectionState; TransportIndex = transportIndex; }
    }
}
