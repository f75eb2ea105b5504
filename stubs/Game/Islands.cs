// Stand-in for the game's islands, water and spawns (Assembly-CSharp): island table and scene loading, online island state, spawn points.
using System.Collections;
using System.Collections.Generic;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using UnityEngine.SceneManagement;

public class IslandInfo : ScriptableObject
{
    public string SceneName = "";
    public Vector3 IslandPosition;
    public bool IsMiniIsland;
}

public class Island : MonoBehaviour
{
    public static Island CurIsland { get; set; }
    public static Vector3 IslandPos { get; set; }
    public static float IslandSize { get; set; }
    private float _islandSize = 150f;
    private void Awake() { CurIsland = this; IslandPos = transform.position; IslandSize = _islandSize; }
    private void OnDestroy() { if (CurIsland == this) CurIsland = null; }
}

public class IslandManager : MonoBehaviour
{
    private static int _totalIslands = 6;
    private static readonly List<IslandInfo> _islands = new List<IslandInfo>();
    private static int _builtIslands;
    private static byte _loadedIsland;
    public static int TotalIslands { get => _totalIslands; set => _totalIslands = value; }
    public static bool IsInitialized { get; private set; }
    public static bool IsLoading { get; private set; }
    public static IslandManager Instance { get; private set; }
    public static bool IsMainIsland(byte island) { var info = GetIslandInfo(island); return info != null && !info.IsMiniIsland; }
    public static bool IsMiniIsland(byte island) { var info = GetIslandInfo(island); return info != null && info.IsMiniIsland; }
    public static IslandInfo GetIslandInfo(int index) => index >= 0 && index < _islands.Count ? _islands[index] : null;
    public static void AddIsland(IslandInfo info) => _islands.Add(info);
    // The game's build holds the scenes of the islands it has at its start; an island added later has none there.
    private void Awake() { Instance = this; _builtIslands = _islands.Count; }
    public void LoadIsland(byte island) { var info = GetIslandInfo(island); if (info != null && !IsLoading) StartCoroutine(Load(island, info)); }
    private IEnumerator Load(byte island, IslandInfo info)
    {
        IsLoading = true; IsInitialized = false;
        // The island left goes first, whoever loaded its scene.
        var left = SceneManager.GetSceneByName(GetIslandInfo(_loadedIsland).SceneName);
        if (left.IsValid() && left.isLoaded)
        {
            yield return SceneManager.UnloadSceneAsync(left);
            if (ItemManager.Instance) ItemManager.Instance.OnIslandUnloaded(_loadedIsland);
        }
        _loadedIsland = island;
        if (island < _builtIslands)
        {
            yield return SceneManager.LoadSceneAsync(info.SceneName, LoadSceneMode.Additive);
            IsInitialized = true;
        }
        IsLoading = false;
    }
}

public class OnlineIslandManager : NetworkBehaviour
{
    public static bool TeleportPlayers;
    public static bool TeleportBoats;
    private readonly SyncVar<byte> _maxIslandUnlocked = new SyncVar<byte>(1);
    private readonly SyncVar<byte> _curIsland = new SyncVar<byte>(0);
    public static OnlineIslandManager Instance { get; private set; }
    public static byte ActiveIsland => Instance ? Instance._curIsland.Value : (byte)0;
    public static byte CurIsland => ActiveIsland;
    public static byte MaxIslandUnlocked => Instance ? Instance._maxIslandUnlocked.Value : (byte)1;
    private void Awake() => Instance = this;
    public static void ToggleTeleportPlayers(bool players, bool boats) { TeleportPlayers = players; TeleportBoats = boats; }
    public override void OnStartServer()
    {
        base.OnStartServer();
        var save = SaveManager.CurServerSave;
        if (save != null) _maxIslandUnlocked.Value = System.Math.Max((byte)1, save.MaxIsland);
        SpawnIsland(save != null ? save.SpawnedIsland : (byte)0, true, null, null);
    }
    public void SpawnIsland(byte islandIndex, bool force, Player requester, Vector2? position)
    {
        if (!gameObject || !IsServerInitialized || IslandManager.GetIslandInfo(islandIndex) == null || !force && islandIndex >= _maxIslandUnlocked.Value) return;
        _curIsland.Value = islandIndex;
        var save = SaveManager.CurServerSave;
        if (save != null) { save.SpawnedIsland = islandIndex; save.HasMiniIsland = position.HasValue; save.MiniIslandPosition = position ?? Vector2.zero; }
        if (IslandManager.Instance) { IslandManager.Instance.LoadIsland(islandIndex); StartCoroutine(Teleport()); }
    }
    private IEnumerator Teleport()
    {
        Vector3 position;
        while (IslandManager.IsLoading || !SpawnManager.TryGetInitialPlayerSpawn(out position, out _)) yield return null;
        if (TeleportPlayers) foreach (var player in PlayerManager.Players) if (player) player.transform.position = position;
        if (TeleportBoats && BoatManager.Boat) BoatManager.Boat.transform.SetPositionAndRotation(SpawnManager.BoatSpawnPosition, SpawnManager._boatSpawnRot);
        TeleportPlayers = TeleportBoats = false;
    }
    public void UnlockIsland(byte island)
    {
        if (!IsServerInitialized || island <= _maxIslandUnlocked.Value) return;
        _maxIslandUnlocked.Value = island;
        if (SaveManager.CurServerSave != null) SaveManager.CurServerSave.MaxIsland = island;
    }
}

public class SpawnManager : MonoBehaviour
{
    private static Transform _mainPlayerSpawnPoint;
    private static Transform _mainBoatSpawnPoint;
    private static Vector3 _mainSpawnPos;
    private static Quaternion _boatRot = new Quaternion(0f, 0f, 0f, 1f);
    public static Vector3 MainSpawnPos => _mainSpawnPos;
    public static Quaternion _boatSpawnRot => _boatRot;
    public static Vector3 BoatSpawnPosition => _mainBoatSpawnPoint ? _mainBoatSpawnPoint.position : _mainSpawnPos;
    private void Awake() => SetSpawnPoints();
    public void SetSpawnPoints()
    {
        var player = transform.Find("PlayerSpawnPoint");
        var boat = transform.Find("BoatSpawnPoint");
        if (player) { _mainPlayerSpawnPoint = player; _mainSpawnPos = player.position; }
        if (boat) { _mainBoatSpawnPoint = boat; _boatRot = boat.rotation; }
    }
    public static bool TryGetInitialPlayerSpawn(out Vector3 position, out float rotation)
    {
        position = _mainPlayerSpawnPoint ? _mainPlayerSpawnPoint.position : _mainSpawnPos;
        rotation = _mainPlayerSpawnPoint ? _mainPlayerSpawnPoint.eulerAngles.y : 0f;
        return _mainPlayerSpawnPoint && IslandManager.IsInitialized;
    }
    public static Vector3 GetPlayerSpawnPos(Vector3 deathPosition) => _mainPlayerSpawnPoint ? _mainPlayerSpawnPoint.position : _mainSpawnPos;
}

public class WaterManager : MonoBehaviour
{
    private static WaterManager _instance;
    private static float _waveOffset;
    public static float WaterHeight { get; set; }
    private Material _waterMat;
    private Transform _mainWater;
    private void Awake() { _instance = this; _waveOffset = Random.Range(0f, 100f); }
    public static float GetWaterHeight(Vector3 position)
    {
        var mat = _instance ? _instance._waterMat : null;
        if (!mat) return WaterHeight;
        float height = WaterHeight, scale = _instance._mainWater ? _instance._mainWater.localScale.x : 1f;
        for (int i = 1; i <= 2; i++)
        {
            Vector3 d = ((Vector3)mat.GetVector("_Wave_Direction_" + i)).normalized * mat.GetFloat("_Wave_Frequency_" + i);
            height += mat.GetFloat("_Wave_Height_" + i) * scale * Mathf.Sin(d.x * position.x + d.z * position.z + (Time.time + _waveOffset) * mat.GetFloat("_Gradient_Speed_" + i));
        }
        return height;
    }
}
