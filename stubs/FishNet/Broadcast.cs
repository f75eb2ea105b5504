// Stand-in for FishNet's broadcast marker (FishNet.Broadcast).
namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}
