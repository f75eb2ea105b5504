/*
 * Places a casino once the island is ready. After two seconds it waits, up to 45 real-time seconds
 * in total, for a GrillBox on the island and for the Island4 scene to unload. It then finds clear
 * ground for both anchors and hands them to RustwaterVanillaFacilities in casino-only mode. The
 * payout patches pass slot machine payment, roll-finish and destroy events to JaltanixSkinRewards.
 */
using System.Collections;
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Weapons;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal sealed class FrostboundCasino:MonoBehaviour
{
    private IEnumerator Start()
    {
        yield return new WaitForSeconds(2f);
        FrostboundPack pack=FrostboundPack.Instance;
        // Both waits share this one deadline; when it passes, setup goes ahead anyway.
        float until=Time.realtimeSinceStartup+45f;
        while(pack!=null&&pack.Island&&!pack.Island.GetComponentInChildren<GrillBox>()&&Time.realtimeSinceStartup<until)yield return null;
        while(SceneManager.GetSceneByName("Island4").isLoaded&&Time.realtimeSinceStartup<until)yield return null;
        if(pack==null||!pack.Island)yield break;
        Transform nell; Transform gun;
        // Place Nell beside the Eira anchor; the gun goes five metres to its right.
        if(!Anchor(pack,"JALTANIX_Roulette_Spawn",pack.Position("Eira"),out nell)||!Anchor(pack,"JALTANIX_SlotMachine_Spawn",nell.position+nell.right*5f,out gun)){Debug.LogError("[JALTANIX Island7 casino] No supported clear location");yield break;}
        RustwaterVanillaFacilities casino=gameObject.AddComponent<RustwaterVanillaFacilities>();casino.CasinoOnly=true;casino.Island=pack.Island;casino.Nell=nell;casino.Gun=gun;casino.Plaza=nell;
    }
    private static bool Anchor(FrostboundPack pack,string name,Vector3 near,out Transform marker)
    {
        marker=null;
        // Searches 48 points: rings of 4, 8, 12 and 16 metres, twelve directions 30 degrees apart.
        // A point is skipped when no floor is found, the floor is within 0.25 above water, or
        // level geometry fills a 4.8 by 2.5 by 4.8 metre box centred 1.4 metres up; the first
        // clear point gets a marker parented to the island and turned 180 degrees.
        for(int ring=1;ring<=4;ring++)for(int i=0;i<12;i++){Vector3 c=near+Quaternion.Euler(0f,i*30f,0f)*Vector3.forward*(ring*4f);RaycastHit hit;if(!RustwaterPlacement.Floor(pack.Island,c,out hit)||hit.point.y<=WaterManager.WaterHeight+.25f)continue;c.y=hit.point.y;if(Physics.CheckBox(c+Vector3.up*1.4f,new Vector3(2.4f,1.25f,2.4f),Quaternion.identity,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore))continue;marker=new GameObject(name).transform;marker.SetParent(pack.Island,false);marker.position=c;marker.rotation=Quaternion.Euler(0f,180f,0f);return true;}
        return false;
    }
}
internal static class FrostboundCasinoPayout
{
    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(SlotMachine),"OnTriggerStay"),prefix:new HarmonyMethod(typeof(FrostboundCasinoPayout),nameof(Payment)){priority=Priority.First});
        h.Patch(AccessTools.Method(typeof(SlotMachine),"OnRollFinished"),postfix:new HarmonyMethod(typeof(FrostboundCasinoPayout),nameof(Finish)));
        h.Patch(AccessTools.Method(typeof(SlotMachine),"OnDestroy"),prefix:new HarmonyMethod(typeof(FrostboundCasinoPayout),nameof(Destroyed)));
    }
    private static bool Host=>Server.Instance&&Server.Instance.IsServerInitialized;
    private static bool Payment(SlotMachine __instance,Collider other)
    {
        // Machines not tied to an island keep the game's handling.
        if(JaltanixSkinRewards.Island(__instance)==0)return true;
        Item item=ItemManager.Get(other);if(!item)return true;
        if(item.IsDestroying||item.IsDeinitializing)return false;byte id=item.ID;
        // For these IDs, returning false skips the machine's handling entirely.
        if(id>=214&&id<=219||id>=228&&id<=231||id==235||id==236||id==238)return false;
        Transform target=SlotMachine.SlotDestroyTarget;
        if(!item.Rig||!target||Vector3.Distance(item.Rig.worldCenterOfMass,target.position)>1.25f)return false;
        // Only the host, on an idle machine, pays for an unheld item that is a dead creature
        // marked IsDrip or a quest item; everything else falls through to the game.
        if(Host&&!SlotMachine.IsRolling&&!item.Holder&&(!item.Creature||(item.Creature.IsDead&&item.Creature.IsDrip))&&(item.Creature||item.IsQuestItem))return JaltanixSkinRewards.PreparePayment(__instance,item);
        return true;
    }
    private static void Finish(SlotMachine __instance)=>JaltanixSkinRewards.Finish(__instance);
    private static void Destroyed(SlotMachine __instance)=>JaltanixSkinRewards.Destroyed(__instance);
    internal static void Reset(){JaltanixSkinRewards.Reset();}
}
