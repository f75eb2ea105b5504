// Stand-in for the game's run: its first scene, frames, and a FishNet host session with one local player.
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Managing;
using UnityEngine;

namespace JALTANIX.Host
{
    public static class Session
    {
        public static void Frames(int count) { for (int i = 0; i < count; i++) HostLoop.Frame(); }

        /// <summary>The first scene: the game's managers, then frames in the pre-connect window.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Boot(int frames)
        {
            StandInScene.Load();
            Frames(frames);
        }

        /// <summary>Starts server and client in one process, spawns the local player and runs frames.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Player Host(int frames)
        {
            var manager = NetworkManager.Instances.First();
            manager.ServerManager.StartConnection();
            manager.ClientManager.StartConnection();
            Frames(2);
            var player = StandInScene.SpawnLocalPlayer();
            Frames(frames);
            return player;
        }
    }
}
