/*
 * Interface reporting whether the current side is server, client or host.
 */
namespace TORTENEX.DLC.JALTANIX.Networking;

public interface INetworkContext { bool IsServer { get; } bool IsClient { get; } bool IsHost { get; } }
