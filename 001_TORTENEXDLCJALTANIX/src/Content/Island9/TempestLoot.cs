/*
 * Keeps the dragon and its six fragment items out of players' hands until a dead dragon has been
 * replaced by fragments on the DragonsCrown arena floor. Install adds Harmony patches that block
 * pickup of the dragon and of pending fragments, spare fragments from water destruction and carry
 * fragment weight through saves. On the server, FixedUpdate retries every two seconds after death
 * and spawns the missing fragments with the dragon's float values, and each fragment records this
 * loot as its Batch. Once all six are confirmed, Complete is set and Finish enables the fragments,
 * disables the corpse and destroys it, which ends each fragment's Pending state.
 */
using System;
using System.Linq;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using HarmonyLib;
using TORTENEX.DLC.JALTANIX.Content.Fauna;
using TORTENEX.DLC.JALTANIX.Progression;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9 {
  internal sealed class TempestLoot : MonoBehaviour {
    private readonly Item[] pieces = new Item[6];
    private Creature creature; private float retry; internal bool Complete;
    internal static bool Fragment(byte id)=> TempestDefinitions.Fragment(id);
    internal static void Install(Harmony patch) {
      patch.Patch(AccessTools.PropertyGetter(typeof(Item), "CanPickUp"), postfix: new HarmonyMethod(typeof(TempestLoot), "Pickup"));
      patch.Patch(AccessTools.Method(typeof(Item), "PickUp"), prefix: new HarmonyMethod(typeof(TempestLoot), "LocalPickup"));
      // Pickup requests that reach the server are checked as well, not only the local property and
      // method.
      patch.Patch(AccessTools.Method(typeof(Server), "RpcLogic___SetItemHolder___3876263354"), prefix: new HarmonyMethod(typeof(TempestLoot), "Holder"));
      patch.Patch(AccessTools.Method(typeof(Item), "DestroyByWater"), prefix: new HarmonyMethod(typeof(TempestLoot), "Water"));
      patch.Patch(AccessTools.Method(typeof(SaveManager), "ItemToSavedItem"), postfix: new HarmonyMethod(typeof(TempestLoot), "Saved"));
      patch.Patch(AccessTools.Method(typeof(Item), "LoadFromSave"), postfix: new HarmonyMethod(typeof(TempestLoot), "Restored"));
    }
    /// <summary>
    /// Postfix that turns the game's answer to false for the dragon and for fragments whose batch
    /// is not complete.
    /// </summary>
    static void Pickup(Item __instance, ref bool __result) { if (__instance.ID==TempestDefinitions.Dragon || (Fragment(__instance.ID) && __instance.GetComponent<TempestFragment>().Pending)) __result=false; }
    static bool Blocked(Item item)=> item && (item.ID==TempestDefinitions.Dragon || (Fragment(item.ID) && item.GetComponent<TempestFragment>().Pending));
    /// <summary>
    /// Prefix that blocks only locally initiated calls; other calls run the original method.
    /// </summary>
    static bool LocalPickup(Item __instance,bool calledFromLocal)=> !calledFromLocal || !Blocked(__instance);
    static bool Holder(Server __instance,Item __0,Player __1) {
      if(!__1 || !Blocked(__0))return true;
      // Before refusing, the server sends the rejection to the requesting player's owner, along
      // with the item that player is holding.
      if(__instance.IsServerInitialized)AccessTools.Method(typeof(Server),"TargetReconcileRejectedItemPickup").Invoke(__instance,new object[]{__1.Owner,__0,__1.Holding.HeldItem});
      return false;
    }
    /// <summary>
    /// Returning false skips DestroyByWater for every fragment.
    /// </summary>
    static bool Water(Item __instance)=> !Fragment(__instance.ID);
    static void Saved(Item __1,SavedItem __result) {
      // Copies the fragment's randomized weight into the saved Weight field, and Restored reads it
      // back.
      if(__1 && __result!=null && Fragment(__1.ID))__result.Weight=__1.RandomizedWeight;
    }
    static void Restored(Item __instance,SavedItem savedItem) {
      if (savedItem==null || !Fragment(__instance.ID))return;
      float weight=savedItem.Weight, multiplier=savedItem.KillScoreMultiplier;
      // NaN, infinite, zero or negative saved values load as 1, so a saved weight of -2 becomes 1.
      __instance.Read<SyncVar<float>>("_syncedRandomWeight").Value=float.IsNaN(weight)||float.IsInfinity(weight)||weight<=0?1:weight;
      __instance.Read<SyncVar<float>>("_killScoreMultiplier").Value=float.IsNaN(multiplier)||float.IsInfinity(multiplier)||multiplier<=0?1:multiplier;
    }

    /// <summary>
    /// A fragment saves only once its batch is complete, and the dragon saves only while its loot
    /// is incomplete. Other items, and a dragon without this component, always save.
    /// </summary>
    internal static bool CanSave(Item item) {
      if(Fragment(item.ID))return !item.GetComponent<TempestFragment>().Pending;
      TempestLoot loot=item.ID==TempestDefinitions.Dragon?item.GetComponent<TempestLoot>():null;
      return !loot || !loot.Complete;
    }
    void Start()=> creature=GetComponent<Creature>();
    void FixedUpdate() {
      // Runs only on the server, after hp reaches 0, while nobody holds the corpse and the
      // two-second retry delay has passed.
      if (!creature || !creature.IsServerInitialized || creature._hp.Value>0 || creature.IsDestroying || creature.SyncedHolder || creature.IsInInventory || Time.unscaledTime<retry)return;
      // This return comes before retry is set, so the check repeats each physics step until the
      // death presentation ends.
      TempestActor actor=GetComponent<TempestActor>(); if(actor!=null&&actor.DeathPresentationPending)return;
      retry=Time.unscaledTime+2; var pack=TempestPack.Instance; if(pack==null||!pack.Ready||!pack.CurrentScene)return;
      try {
        // A pass that already completed but failed inside Finish only repeats Finish.
        if(Complete){Finish();return;}
        var floor=new Vector3[6]; var arena=pack.Position("DragonsCrown");
        // All six floor points are resolved before any spawn, so a missing floor throws and
        // nothing new spawns this pass.
        for(int i=0;i<6;i++)floor[i]=Ground(arena+Offset(i),arena);
        // Only empty or destroyed slots are filled, so confirmed pieces from earlier passes are
        // kept.
        for(int i=0;i<6;i++)if(!pieces[i]) {
          byte id=TempestDefinitions.DragonParts[i];
          // Each piece is turned 57 degrees per slot; slot 2, for example, faces 114 degrees.
          var piece=UnityEngine.Object.Instantiate(pack.Templates[id],floor[i]+Vector3.up*1.8f,Quaternion.Euler(0,i*57,0));
          foreach(string weight in new[]{"_syncedRandomWeight","_cookness","_bettingMultiplier","_killScoreMultiplier"})
            piece.Read<SyncVar<float>>(weight).Value=creature.Read<SyncVar<float>>(weight).Value;
          var fragment=piece.GetComponent<TempestFragment>(); fragment.Batch=this;
          // Pieces spawn non-interactable, and Finish turns interaction on.
          piece.Read<SyncVar<bool>>("_isInteractable").Value=false;
          try {
            pack.Net.ServerManager.Spawn(piece.gameObject);
            if(!piece.IsServerInitialized)throw new InvalidOperationException("Dragon fragment spawn not confirmed");
            pieces[i]=piece; fragment.Home=floor[i]; fragment.HasHome=true;
            piece.RigidbodySync.StartSimulateLocal();
            var body=piece.Rig; body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; body.useGravity=true;
            Vector3 dir=Offset(i).normalized;
            // Each piece is nudged outward along its slot offset and slightly downward.
            body.linearVelocity=dir*0.65f+Vector3.down*0.4f; body.angularVelocity=Vector3.up*0.25f;
          } catch {
            // An unconfirmed piece is destroyed and a spawned one keeps its slot. Rethrowing ends
            // this pass so the next retry fills the rest.
            if(!piece.IsServerInitialized)Destroy(piece.gameObject);
            else pieces[i]=piece;
            throw;
          }
        }
        // Completion requires every slot to hold a server-initialized piece.
        if(pieces.Any(p=>!p || !p.IsServerInitialized)) return;
        Complete=true; Finish();
      } catch (Exception ex) {
        Debug.LogWarning("[JALTANIX Dragon loot] Retaining confirmed slots; retrying incomplete spawn or cleanup: "+ex.Message);
      }
    }
    void Finish() {
      foreach(var piece in pieces)if(piece)piece.Read<SyncVar<bool>>("_isInteractable").Value=true;
      // The corpse is made unpickable and its colliders are disabled before progression is
      // committed and the corpse is destroyed.
      creature.Write("_canPickUp",false);
      foreach(var c in creature.GetComponentsInChildren<Collider>(true))c.enabled=false;
      RustwaterProgression.Commit();
      creature.DestroyItem();
    }
    /// <summary>
    /// The offsets form a 3 by 2 grid: x is -10, 0 or 10 from i%3 and z is -9 or 3 from i/3, so i=4
    /// gives (0,0,3).
    /// </summary>
    internal static Vector3 Offset(int i)=>new Vector3(-10+i%3*10,0,-9+i/3*12);
    internal static Vector3 Ground(Vector3 near,Vector3 arena) {
      // Throws unless the point lies within 45 on x and 35 on z of the arena, and a 15-long ray
      // cast from 10 above arena height hits level geometry with normal y of at least 0.65.
      if(Mathf.Abs(near.x-arena.x)>45||Mathf.Abs(near.z-arena.z)>35||!Physics.Raycast(new Vector3(near.x,arena.y+10,near.z),Vector3.down,out var hit,15,GameInfo.LevelLayer,QueryTriggerInteraction.Ignore)||hit.normal.y<0.65f)
        throw new InvalidOperationException("Dragon loot floor missing");
      return hit.point;
    }
  }
}
