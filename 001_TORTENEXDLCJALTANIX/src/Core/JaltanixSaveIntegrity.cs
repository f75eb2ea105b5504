/*
 * Guards server saving with a Harmony prefix on SaveManager.SaveServer(bool) that returns false,
 * which skips the save, whenever a listed weapon item does not resolve to a Weapon. Install
 * patches once, CanSave checks the items, and Reject logs each new reason once.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Core;

/// <summary>
/// Blocks server saves while any JALTANIX weapon is unavailable, so an existing save is not overwritten
/// without that content.
/// </summary>
internal static class JaltanixSaveIntegrity
{
    private static Harmony guard;
    private static string lastFailure;

    internal static void Install()
    {
        // A second call returns here, so the prefix is applied only once.
        if (guard != null) return;
        guard = new Harmony("jaltanix.save.content.integrity");
        guard.Patch(AccessTools.Method(typeof(SaveManager), "SaveServer", new[] { typeof(bool) }),
            new HarmonyMethod(typeof(JaltanixSaveIntegrity), nameof(CanSave)) { priority = 800 });
    }

    private static bool CanSave()
    {
        // With no current server save, saving proceeds without any check.
        if (SaveManager.CurServerSave is null) return true;
        try
        {
            foreach (byte id in new byte[] { 240, 241, 242, 243, 244, 245, 246 })
                if (!(GameInfo.GetSpawnable(id) is Weapon)) return Reject("JALTANIX weapon definition " + id + " is unavailable");
            // Clearing the stored reason after a passing check means a later failure with the same
            // reason gets logged again.
            lastFailure = null;
            return true;
        }
        catch (Exception e)
        {
            return Reject("content catalog is unavailable: " + e.GetType().Name);
        }
    }

    private static bool Reject(string reason)
    {
        if (lastFailure != reason)
        {
            lastFailure = reason;
            UnityEngine.Debug.LogError("[JALTANIX save protection] Save blocked because " + reason + ". Existing save preserved. Fix mod initialization and restart before saving.");
        }
        return false;
    }
}
