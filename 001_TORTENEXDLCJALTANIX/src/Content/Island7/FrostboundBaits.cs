/*
 * Turns bait items 214 and 215 into bait stock and sets catch odds. The Harmony patches make a
 * server pickup grant one bait through the quest system and destroy the world item. They also keep
 * these items out of the player's hand, pad the owned-bait list before a purchase, and swap the
 * hook's mesh for the pack's model. The odds class gives per-zone weights out of 10000 and rolls
 * encounter creatures 209 to 211.
 */
using FishNet.Object;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Island7;
internal static class FrostboundBaitOdds
{
    internal static int[] Normal(int zone,byte bait,float nativeRareFraction)
    {int[] odds=bait==215?new[]{zone==0?3:zone==1?12:zone==2?16:22,zone==0?3:zone==1?16:zone==2?18:18,zone==0?4:zone==1?30:zone==2?26:28,zone==0?68:8,zone==0?22:zone==1?34:zone==2?32:24}:new[]{zone==0?20:zone==1?38:zone==2?42:60,zone==0?15:zone==1?33:zone==2?31:32,zone==0?20:zone==1?25:zone==2?23:8,zone==0?44:0,zone==0?1:zone==1?4:zone==2?4:0};for(int i=0;i<5;i++)odds[i]*=100;if(bait!=215&&odds[4]>0){int moved=Mathf.Clamp(Mathf.CeilToInt(nativeRareFraction*10000f)-odds[4],0,odds[0]);odds[4]+=moved;odds[0]-=moved;}return odds;}
    internal static int[] Encounters(byte bait)=>bait==215?new[]{1600,1200,1000}:new[]{400,400,400};
    /// <summary>
    /// Walks the weights as cumulative bands: with bait 215 a roll of 2000 passes 1600, falls
    /// inside the next 1200 and returns 210; rolls at or above the total return 0.
    /// </summary>
    internal static byte RollEncounter(byte bait,int roll){int[] odds=Encounters(bait);for(int i=0;i<3;i++){roll-=odds[i];if(roll<0)return (byte)(209+i);}return 0;}
    /// <summary>
    /// Checks are ordered, so a point inside both the cave and lake radii counts as cave.
    /// </summary>
    internal static int Zone(FrostboundPack pack,Vector3 position) => Vector3.Distance(position,pack.Position("FishCave"))<27f?0:Vector3.Distance(position,pack.Position("FishLake"))<58f?1:Vector3.Distance(position,pack.Position("FishOffshore"))<65f?2:3;
}
internal static class FrostboundBaits
{
    internal static bool Token(Item item)=>item&&(item.ID==214||item.ID==215);
    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(Item),"SetSyncedHolder"),prefix:new HarmonyMethod(typeof(FrostboundBaits),nameof(Collect)));
        h.Patch(AccessTools.Method(typeof(Item),"PickUp"),prefix:new HarmonyMethod(typeof(FrostboundBaits),nameof(Pickup)){priority=800});
        h.Patch(AccessTools.Method(typeof(PlayerHolding),"SetHeldItem"),prefix:new HarmonyMethod(typeof(FrostboundBaits),nameof(Held)));
        h.Patch(AccessTools.Method(typeof(Bait),"SetBaitInfo"),postfix:new HarmonyMethod(typeof(FrostboundBaits),nameof(Visual)){after=new[]{"jaltanix.tortenex.dlc.fauna"}});
        h.Patch(AccessTools.Method(typeof(PlayerInventory),"ServerBoughtBait"),prefix:new HarmonyMethod(typeof(FrostboundBaits),nameof(OwnedSlots)));
    }
    /// <summary>
    /// Token items skip the game's pickup; only a local call that also sends to the server asks the
    /// server to set the holder.
    /// </summary>
    private static bool Pickup(Item __instance,Player player,bool calledFromLocal,bool sendToServer){if(!Token(__instance))return true;if(player&&calledFromLocal&&sendToServer)Server.Instance.SetItemHolder(__instance,player,player.Holding.HeldItem);return false;}
    internal static bool Collect(Item __instance,Player newHolder)
    {
        if(!Token(__instance)||!newHolder||!__instance.IsServerInitialized)return true;
        if(newHolder.Vitals.Health<=0||(__instance.SyncedHolder&&__instance.SyncedHolder!=newHolder))return false;
        // The marker component stops a repeat call, made before destruction completes, from
        // granting a second bait.
        if(__instance.GetComponent<FrostboundBaitToken>()) return false;
        __instance.gameObject.AddComponent<FrostboundBaitToken>();FrostboundQuests.GiveBait(newHolder,__instance.ID,1);__instance.DestroyItem(0,255);return false;
    }
    /// <summary>
    /// Returning false skips SetHeldItem for these items, so they never become the held item.
    /// </summary>
    private static bool Held(Item item) => !Token(item);
    private static void OwnedSlots(PlayerInventory __instance,byte index){while(__instance._ownedBaits.Count<index)__instance._ownedBaits.Add(0);}
    private static void Visual(Bait __instance)
    {
        FrostboundPack pack=FrostboundPack.Instance;if(pack==null||!pack.Ready)return;byte id=0;
        foreach(var pair in pack.Baits)if(pair.Value==__instance.Info){id=pair.Key;break;}
        // ID 0 means the bait info is not one of the pack's, so any earlier model is removed and
        // the native mesh restored.
        FrostboundHookModel model=__instance.GetComponent<FrostboundHookModel>();if(id==0){if(model)model.Clear();return;}
        if(!model)model=__instance.gameObject.AddComponent<FrostboundHookModel>();model.Apply(id);
    }
}
internal sealed class FrostboundBaitToken:MonoBehaviour{}
internal sealed class FrostboundHookModel:MonoBehaviour
{
    private GameObject model;private Renderer native;private byte current;
    internal void Apply(byte id)
    {
        if(current==id&&model){model.SetActive(true);if(native)native.enabled=false;return;}
        Clear();current=id;MeshFilter filter=FaunaPack.Read<MeshFilter>(GetComponent<Bait>(),"_meshFilter");if(!filter) return;native=filter.GetComponent<Renderer>();native.enabled=false;
        Transform source=FrostboundPack.Instance.Templates[id].transform.Find("FrostboundVisual");model=Instantiate(source.gameObject,filter.transform,false);model.name="JALTANIX hook bait "+id;model.transform.localPosition=Vector3.zero;model.transform.localRotation=Quaternion.identity;model.transform.localScale=Vector3.one;
        foreach(Collider collider in model.GetComponentsInChildren<Collider>(true))Destroy(collider);foreach(Renderer renderer in model.GetComponentsInChildren<Renderer>(true))renderer.enabled=true;
        // Fits the longest bounds axis to 0.30 units and recentres: a mesh 1.5 units long scales
        // by 0.2 and shifts by minus its centre times 0.2.
        Mesh mesh=FrostboundPack.Instance.Templates[id].Mesh;float max=Mathf.Max(mesh.bounds.size.x,Mathf.Max(mesh.bounds.size.y,mesh.bounds.size.z));float scale=.30f/Mathf.Max(.01f,max);model.transform.localScale=Vector3.one*scale;model.transform.localPosition=-mesh.bounds.center*scale;model.SetActive(true);
    }
    internal void Clear(){if(model)Destroy(model);model=null;current=0;if(native)native.enabled=true;}
    private void OnDestroy()=>Clear();
}
