// Stand-in for the game's boats, boat motors and networked rigidbody sync (Assembly-CSharp).
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

/// <summary>
/// Boat enables only the motor chosen by a synced index and, while it has a driver, pushes its
/// rigidbody forward by that motor's force, capped at _maxVelocity. RigidbodySync lets one side
/// simulate the physics: the server-side simulator buoys float points that are under the water
/// height and stores its pose, while non-simulating sides copy the last received pose each fixed
/// step.
/// </summary>
public class Boat : NetworkBehaviour
{
    public List<BoatMotor> _motors = new List<BoatMotor>();
    public BoatMotor _curMotor;
    public float _maxVelocity = 12f;
    public SkinPreset _skinPreset;
    public Renderer _skinRenderer;
    public Rigidbody HiddenPhysicsRig;
    public Transform VisualBoat;
    public readonly SyncVar<byte> _motorIndex = new SyncVar<byte>();
    public readonly SyncVar<byte> _curSkin = new SyncVar<byte>();
    public readonly SyncVar<Player> _driver = new SyncVar<Player>();
    public byte ID => 0;
    public byte MotorIndex => _motorIndex.Value;
    public byte CurSkin => _curSkin.Value;
    public Player Driver => _driver.Value;
    public Player Holder => Driver;
    public SkinPreset SkinPreset => _skinPreset;

    private void Awake()
    {
        BoatManager.Boat = this;
        if (!HiddenPhysicsRig) HiddenPhysicsRig = GetComponent<Rigidbody>();
        if (HiddenPhysicsRig) HiddenPhysicsRig.useGravity = false; // the hull rides the surface: no buoyancy is rebuilt here, so no gravity either
        _curSkin.OnChange += OnSkinChange;
        _motorIndex.OnChange += (prev, next, asServer) => ApplyMotor(next);
        ApplyMotor(MotorIndex);
    }
    private void ApplyMotor(byte index)
    {
        for (int i = 0; i < _motors.Count; i++) if (_motors[i]) _motors[i].gameObject.SetActive(i == index);
        _curMotor = index < _motors.Count ? _motors[index] : null;
    }
    public void ServerSetMotor(byte index) => _motorIndex.Value = index;
    public void ServerSetSkin(byte to) => _curSkin.Value = to;
    private void OnSkinChange(byte prev, byte next, bool asServer) { }
    private void FixedUpdate()
    {
        if (!HiddenPhysicsRig || !_curMotor || !Driver) return;
        HiddenPhysicsRig.AddForce(transform.forward * _curMotor.Force);
        var v = HiddenPhysicsRig.linearVelocity;
        if (v.magnitude > _maxVelocity) HiddenPhysicsRig.linearVelocity = v.normalized * _maxVelocity;
    }
}

public class BoatManager : NetworkBehaviour
{
    public static Boat Boat { get; set; }
}

public class BoatMotor : MonoBehaviour
{
    public float Force { get; private set; } = 100f;
    public Transform[] VisualPropellers { get; private set; } = new Transform[0];
    public Transform Propeller;
}

public class RigidbodySync : NetworkBehaviour
{
    public Rigidbody _rig;
    public bool _isInitialized;
    public bool _isFrozen;
    public bool _isFloating;
    public readonly SyncVar<NetworkConnection> _syncedSimulator = new SyncVar<NetworkConnection>();
    private Vector3 _receivedPos;
    private Quaternion _receivedRot = Quaternion.identity;
    public bool IsSimulatedLocal { get; private set; }

    private void Awake() { _rig = GetComponent<Rigidbody>(); _isInitialized = true; }
    public override void OnStartServer() { ToggleSimulation(true); }
    public void ToggleSimulation(bool isLocal)
    {
        IsSimulatedLocal = isLocal;
        if (_rig) _rig.isKinematic = !isLocal || _isFrozen;
    }
    public void StartSimulateLocal(Vector3 velocity = default, Quaternion angularVelocity = default)
    {
        ToggleSimulation(true);
        if (_rig && !_rig.isKinematic) _rig.linearVelocity = velocity;
    }
    public void Freeze(bool frozen, bool asServer = true) { _isFrozen = frozen; if (_rig) _rig.isKinematic = frozen || !IsSimulatedLocal; }
    public void ServerSetIsFloating(bool floating) => _isFloating = floating;
    public void ServerSetSyncedSimulator(NetworkConnection conn) { _syncedSimulator.Value = conn; ToggleSimulation(conn == null || conn == LocalConnection || IsServerInitialized && conn == NetworkConnection.Empty); }
    public void ServerSetPosRot(NetworkConnection conn, Vector3 pos, Quaternion rot, bool floating, float[] jointAngles, Quaternion[] jointRots)
    {
        if (IsSimulatedLocal) return;
        _receivedPos = pos; _receivedRot = rot; _isFloating = floating;
        ApplyReceivedPosRot();
    }
    public void SendPosRotToObservers() { _receivedPos = transform.position; _receivedRot = transform.rotation; }
    public void ApplyReceivedPosRot() { transform.position = _receivedPos; transform.rotation = _receivedRot; }
    public void TickUpdate() { if (IsSimulatedLocal && IsServerInitialized) { Float(); SendPosRotToObservers(); } else if (!IsSimulatedLocal) ApplyReceivedPosRot(); }
    // The simulating side rescues an item that fell under the level and buoys it at its float points under water.
    private void Float()
    {
        var item = GetComponent<Item>();
        if (!item || !_rig || _rig.isKinematic) return;
        if (DazedUtils.TryMoveItemFromUnderLevel(item)) { _rig.linearVelocity = Vector3.zero; return; }
        foreach (var info in item.FloatInfos)
            if (info != null && info.Point && info.Point.position.y < WaterManager.GetWaterHeight(info.Point.position)) _rig.AddForceAtPosition(Vector3.up * info.Force, info.Point.position);
    }
    private void FixedUpdate() { if (_isInitialized && IsSpawned) TickUpdate(); }
}
