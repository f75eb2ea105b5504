// Stand-in for the game's island and spawn managers (Assembly-CSharp): the shapes the compatibility patcher checks.
using UnityEngine;

public class IslandManager : MonoBehaviour
{
    private static int _totalIslands = 6;
    public static int TotalIslands { get => _totalIslands; set => _totalIslands = value; }
    public static bool IsMainIsland(byte island) => island == 0;
}

public class OnlineIslandManager : MonoBehaviour
{
    public static bool TeleportPlayers;
    public static bool TeleportBoats;
    public byte LastSpawnedIsland;
    public bool LastSpawnForced;
    public static void ToggleTeleportPlayers(bool players, bool boats) { TeleportPlayers = players; TeleportBoats = boats; }
    public void SpawnIsland(byte island, bool force, Player requester, Vector2? position) { LastSpawnedIsland = island; LastSpawnForced = force; }
}

public class SpawnManager : MonoBehaviour
{
    private static Transform _mainPlayerSpawnPoint;
    private static Transform _mainBoatSpawnPoint;
    private static Vector3 _mainSpawnPos;
    private static Quaternion _boatRot = new Quaternion(0f, 0f, 0f, 1f);
    public static Vector3 MainSpawnPos => _mainSpawnPos;
    public static Quaternion _boatSpawnRot => _boatRot;
    public void SetSpawnPoints() { }
    public static bool TryGetInitialPlayerSpawn(out Vector3 position, out float rotation) { position = _mainSpawnPos; rotation = 0f; return _mainPlayerSpawnPoint != null; }
}
