/*
 * Makes the server the only physics simulator for selected creatures. Controlled picks them, and
 * the RigidbodySync patches then skip the normal simulation start, simulator handoff, remote pose
 * writes and tick update for those creatures, plus received-pose reconciliation on the server.
 * Ensure readies a creature for server simulation, and Publish sends its pose to observers.
 */
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Content.Island9;
using System.Reflection;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal static class FrostboundSimulation
{
    private static readonly MethodInfo Toggle = AccessTools.Method(typeof(RigidbodySync),"ToggleSimulation");
    private static readonly MethodInfo Send = AccessTools.Method(typeof(RigidbodySync),"SendPosRotToObservers");
    internal static void Publish(Creature c)
    {
        if(c&&c.IsServerInitialized&&Controlled(c.RigidbodySync))Send.Invoke(c.RigidbodySync,null);
    }
    internal static bool Controlled(RigidbodySync sync)
    {
        Creature c=sync?sync.GetComponent<Creature>():null;
        if(TempestActor.Free(c)||TempestActor.OwnsDeath(c)||NativeFishCombat.Free(c))return true;
        // && binds tighter than ||, so creatures 209 to 213 qualify while alive, not being
        // destroyed and not held, regardless of the boss check.
        return c&&LuminousDefinitions.Boss(c.ID)&&LuminousActor.Free(c)
            ||(c&&c.ID>=209&&c.ID<=213&&c._hp.Value>0&&!c.IsDestroying&&!c.SyncedHolder);
    }
    internal static bool Ensure(Creature c)
    {
        // A dead creature is accepted only when TempestActor owns its death.
        if(!c||!c.IsServerInitialized||c.IsDeinitializing||c._hp.Value<=0&&!TempestActor.OwnsDeath(c))return false;
        RigidbodySync sync=c.RigidbodySync;if(!sync||!FaunaPack.Read<bool>(sync,"_isInitialized"))return false;
        if(FaunaPack.Read<bool>(sync,"_isFrozen"))sync.Freeze(false,false);
        sync.ServerSetIsFloating(false);
        // The toggle passes through ToggleGuard, which keeps isLocal true here on the server.
        if(!sync.IsSimulatedLocal||c.Rig.isKinematic)Toggle.Invoke(sync,new object[]{true});
        // Creatures outside NativeFishCombat float without gravity and can only turn about the
        // vertical axis.
        if(!NativeFishCombat.Contains(c.ID)){c.Rig.useGravity=false;c.Rig.constraints=RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationZ;}
        // Tells the caller whether server simulation actually took hold.
        return sync.IsSimulatedLocal&&!c.Rig.isKinematic;
    }
    internal static void Install(Harmony patch)
    {
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"StartSimulateLocal"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(Start)));
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"ToggleSimulation"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(ToggleGuard)));
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"ServerSetSyncedSimulator"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(Simulator)));
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"ServerSetPosRot"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(RemotePose)));
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"TickUpdate"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(NativeTick)));
        patch.Patch(AccessTools.Method(typeof(RigidbodySync),"ApplyReceivedPosRot"),prefix:new HarmonyMethod(typeof(FrostboundSimulation),nameof(Reconcile)));
        NativeFishCombat.Install(patch);
    }
    private static bool Start(RigidbodySync __instance)
    {
        if(!Controlled(__instance))return true;
        // Clients skip the original without simulating, so they never start local simulation for
        // these creatures.
        if(__instance.IsServerInitialized)Ensure(__instance.GetComponent<Creature>());
        return false;
    }
    private static void ToggleGuard(RigidbodySync __instance,ref bool isLocal)
    {
        // Sets isLocal to whether this is the server, so a client can never switch to local
        // simulation.
        if(Controlled(__instance))isLocal=__instance.IsServerInitialized;
    }
    private static bool Simulator(RigidbodySync __instance)=>!Controlled(__instance);
    private static bool RemotePose(RigidbodySync __instance)=>!Controlled(__instance);
    private static bool NativeTick(RigidbodySync __instance)=>!Controlled(__instance);
    /// <summary>
    /// The server ignores received poses for its own creatures; clients still apply them.
    /// </summary>
    private static bool Reconcile(RigidbodySync __instance)=>!Controlled(__instance)||!__instance.IsServerInitialized;
}
