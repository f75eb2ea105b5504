/*
 * Starts the mod under BepInEx. Awake validates compatibility, installs the save guard and the
 * sign and boat hooks, starts the core runtime, then starts each content pack as optional, and
 * Update drives the packs every frame. The static _owner lets only the first Plugin instance
 * initialize and clean up. A pack that fails to start is set to null, so the null checks in Update
 * skip it. Any exception in Awake is logged, may disable the loader, and triggers Cleanup.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TORTENEX.DLC.JALTANIX.Core;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "jaltanix.tortenex.dlc";
    public const string Name = "TORTENEX DLC JALTANIX";
    public const string Version = "1.0.2";
    public const string LoaderVersion = "1.0.2";
    private static Plugin _owner;

    private CoreRuntime _runtime;
    private WeaponPack _weapons;
    private NewJaltanixWeaponPack _newWeapons;
    private FaunaPack _fauna;
    private TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundPack _frostbound;
    private TORTENEX.DLC.JALTANIX.Content.Island8.LuminousPack _luminous;
    private TORTENEX.DLC.JALTANIX.Content.Island9.TempestPack _tempest;
    internal static bool RuntimeDiagnostics;

    private void Awake()
    {
        // A later instance returns here and does nothing, and Cleanup likewise ignores calls from
        // any instance that is not the owner.
        if (_owner != null) return;
        _owner = this;
        var logger = new CoreLog(Logger);
        bool compatibilityValidated = false;
        try
        {
            JaltanixIslandCompatibility.Validate();
            JaltanixApiTargets.Validate();
            // This is set only after both checks pass, so the catch block can tell a validation
            // failure from a later one.
            compatibilityValidated = true;
            // Existing worlds must remain loadable: block only actual saving,
            // not world loading, while content/mod startup is unavailable.
            JaltanixSaveIntegrity.Install();
            RuntimeDiagnostics = Config.Bind("Debug", "Island7RuntimeDiagnostics", false, "Log detailed actor runtime diagnostics.").Value;
            JaltanixPaintedSigns.Install();
            JaltanixBoatMotors.Install();
            _runtime = new CoreRuntime(logger);
            _runtime.Start();
            logger.Info("Core " + Version + " loaded");
            _weapons = new WeaponPack(_runtime.Content, Config);
            if (!_runtime.StartOptional(_weapons)) _weapons = null;
            _newWeapons = new NewJaltanixWeaponPack();
            if (!_runtime.StartOptional(_newWeapons)) _newWeapons = null;
            _fauna = new FaunaPack(_runtime.Content, Config);
            if (!_runtime.StartOptional(_fauna)) _fauna = null;
            _frostbound = new TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundPack(_runtime.Content);
            if (!_runtime.StartOptional(_frostbound)) _frostbound = null;
            _luminous = new TORTENEX.DLC.JALTANIX.Content.Island8.LuminousPack(_runtime.Content);
            if (!_runtime.StartOptional(_luminous)) _luminous = null;
            _tempest = new TORTENEX.DLC.JALTANIX.Content.Island9.TempestPack(_runtime.Content);
            if (!_runtime.StartOptional(_tempest)) _tempest = null;
        }
        catch (Exception e)
        {
            logger.Error("Core initialization failed", e);
            // The unsupported loader is disabled only when validation itself threw; a failure
            // after validation leaves it enabled.
            if (!compatibilityValidated) JaltanixIslandCompatibility.DisableUnsupportedLoader();
            Cleanup();
        }
    }
    private void OnDestroy() => Cleanup();
    private void Update()
    {
        if (_weapons != null) _weapons.TryRegister();
        if (_newWeapons != null) _newWeapons.TryRegister();
        if (_fauna != null) _fauna.Update();
        // The foregrip and skin-reward ticks take the Frostbound pack's Net as input, so they run
        // only while that pack is present.
        if (_frostbound != null) { _frostbound.Tick(); JaltanixVerticalForegrip.Tick(_frostbound.Net); JaltanixSkinRewards.Tick(_frostbound.Net); }
        if (_luminous != null) _luminous.Tick();
        if (_tempest != null) _tempest.Tick();
        // Boat motors tick every frame, whichever packs started.
        JaltanixBoatMotors.Tick();
    }
    private void Cleanup()
    {
        if (_owner != this) return;
        JaltanixVerticalForegrip.Shutdown();
        JaltanixPaintedSigns.Shutdown();
        JaltanixBoatMotors.Shutdown();
        JaltanixSkinRewards.Shutdown();
        // The finally block clears every reference and releases ownership even if disposing the
        // runtime throws.
        try { _runtime?.Dispose(); }
        finally { _weapons = null; _newWeapons = null; _fauna = null; _frostbound = null; _luminous = null; _tempest = null; _runtime = null; _owner = null; }
    }
}
